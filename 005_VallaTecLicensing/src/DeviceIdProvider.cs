/*
 * Builds a device identifier by reading four values, joining them with "|" and hashing the UTF-8
 * string with SHA-256 into lowercase hex. The machine GUID, SID and disk readers catch any error
 * and return a fixed fallback string. The hash is still produced, but it differs from the one made
 * when that source was readable. The install GUID is written under LocalAppData on first use and
 * reused afterwards, so deleting that file changes the hash.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Management;

namespace VallaTec.Licensing;

/// <summary>
/// Calcula um Device ID estável combinando:
/// - MachineGuid (HKLM)
/// - Windows SID do usuário atual (opcional:esta amarrado ao user)
/// - Serial parcial do disco
/// - GUID de instalação (persistido em LocalAppData)
/// Resultado final: SHA-256 hex (64 chars).
/// </summary>
public static class DeviceIdProvider
{
    public static string GetDeviceHash()
    {
        var machineGuid  = ReadMachineGuid();
        var userSid       = ReadWindowsSid();
        var diskHint      = ReadDiskSerialPartial();
        var installGuid   = GetOrCreateInstallGuid();

        // Changing the order of these four values or the separator changes every device hash
        // already issued.
        var raw = string.Join("|", machineGuid, userSid, diskHint, installGuid);
        var bytes = Encoding.UTF8.GetBytes(raw);

        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(bytes);
        // The 32 hash bytes become 64 hex characters, lowercased so callers can compare them
        // ordinally.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string ReadMachineGuid()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString() ?? "no-machine-guid";
        }
        catch { return "no-machine-guid"; }
    }

    private static string ReadWindowsSid()
    {
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            // The SID belongs to the current Windows user, so another user on the same machine
            // gets a different hash.
            return identity?.User?.Value ?? "no-sid";
        }
        catch { return "no-sid"; }
    }

    private static string ReadDiskSerialPartial()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive");
            // Sorting makes the chosen serial independent of the order in which WMI enumerates the
            // drives.
            var serials = searcher.Get()
                .Cast<ManagementObject>()
                .Select(m => m["SerialNumber"]?.ToString()?.Trim())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s!) // cast explícito
                .OrderBy(s => s)
                .ToList();

            if (serials.Count == 0) return "no-disk";
            var first = serials[0];
            // For example, a serial "WD-ABC123456" yields "WD-ABC12", and a serial shorter than
            // eight characters is kept whole.
            return first[..Math.Min(8, first.Length)]; // primeiro 8 chars
        }
        catch { return "no-disk"; }
    }

    private static string GetOrCreateInstallGuid()
    {
        var appData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VallaTec");
        Directory.CreateDirectory(appData);
        var file = Path.Combine(appData, "install.id");

        if (File.Exists(file))
        {
            var existing = File.ReadAllText(file).Trim();
            // Content that does not parse as a GUID falls through and is overwritten with a new
            // GUID, which changes the device hash.
            if (Guid.TryParse(existing, out _)) return existing;
        }

        var guid = Guid.NewGuid();
        var hex = guid.ToString("D", System.Globalization.CultureInfo.InvariantCulture);
        File.WriteAllText(file, hex);
        return hex;
    }
}

/*
 * Builds the version label shown to users. It prefers the App:Version config value, then the
 * assembly's informational version, then its three-part version, and finally a 0.0.0 fallback. The
 * result always gets a leading v unless one is already present.
 */
using System.Reflection;
using Microsoft.Extensions.Configuration;

namespace VallaTec.App.Services;

public static class AppVersionInfo
{
    public static string DisplayLabel(IConfiguration? config = null)
    {
        var version = config?["App:Version"]?.Trim();
        if (string.IsNullOrEmpty(version))
        {
            version = ReadAssemblyVersion();
        }

        if (string.IsNullOrEmpty(version))
        {
            version = "0.0.0";
        }

        // For example, 1.4.2 becomes v1.4.2, while V1.4.2 is returned unchanged.
        return version.StartsWith("v", StringComparison.OrdinalIgnoreCase)
            ? version
            : $"v{version}";
    }

    private static string? ReadAssemblyVersion()
    {
        var assembly = typeof(AppVersionInfo).Assembly;
        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (info is not null)
        {
            return info;
        }

        var version = assembly.GetName().Version;
        return version?.ToString(3);
    }
}

/*
 * Stores one encrypted storage-state JSON string per host and names each file by the lowercase hex
 * SHA-256 of the lowercased host. A hash cannot be turned back into a host, so next to each .bin
 * file a plain-text .host file holds the host name, and ListSaved pairs the two files to list
 * sessions. Load treats a missing or undecryptable file as no session.
 */
using System.Security.Cryptography;
using System.Text;

namespace VallaTec.Session;

/// <summary>
/// 사이트별 세션을 DPAPI(CurrentUser)로 암호화해 저장/로드하는 스토어.
/// 위치: %LOCALAPPDATA%\VallaTec\sessions\{sha256(host)}.bin
/// </summary>
public sealed class SessionStore
{
    private readonly string _root;

    public SessionStore()
    {
        _root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VallaTec", "sessions");
        Directory.CreateDirectory(_root);
    }

    /// <summary>
    /// Host case does not matter here: "Example.com" and "example.com" hash to the same file.
    /// </summary>
    public string PathFor(string host) => Path.Combine(_root, HashHost(host) + ".bin");

    private string MetaPathFor(string host) => Path.Combine(_root, HashHost(host) + ".host");

    public bool Exists(string host) => File.Exists(PathFor(host));

    /// <summary>사전 로그인이 저장돼 있는 호스트 목록 (이름순).</summary>
    public IReadOnlyList<SavedSiteSession> ListSaved()
    {
        var list = new List<SavedSiteSession>();
        if (!Directory.Exists(_root)) return list;
        // An empty .host file, or one without a matching .bin file, is skipped. SavedAt is the
        // .bin file's last write time in UTC.
        foreach (var meta in Directory.GetFiles(_root, "*.host"))
        {
            var host = File.ReadAllText(meta, Encoding.UTF8).Trim();
            if (string.IsNullOrEmpty(host)) continue;
            var hashFile = Path.GetFileNameWithoutExtension(meta);
            var binFile = Path.Combine(_root, hashFile + ".bin");
            if (!File.Exists(binFile)) continue;
            list.Add(new SavedSiteSession(host, File.GetLastWriteTimeUtc(binFile)));
        }
        return list.OrderBy(s => s.Host, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public sealed record SavedSiteSession(string Host, DateTimeOffset SavedAt);

    public void Save(string host, string storageStateJson)
    {
        var plain = Encoding.UTF8.GetBytes(storageStateJson);
        var cipher = DpapiCrypto.Encrypt(plain);
        File.WriteAllBytes(PathFor(host), cipher);
        // The metadata file is written after the ciphertext. If this second write fails, the
        // session still loads but does not appear in ListSaved.
        File.WriteAllText(MetaPathFor(host), host, Encoding.UTF8);
    }

    public string? Load(string host)
    {
        var path = PathFor(host);
        if (!File.Exists(path)) return null;
        try
        {
            var cipher = File.ReadAllBytes(path);
            var plain = DpapiCrypto.Decrypt(cipher);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            // 손상/호환성 문제 시 세션 없는 것으로 간주
            return null;
        }
    }

    public void Delete(string host)
    {
        var p = PathFor(host);
        if (File.Exists(p)) File.Delete(p);
        var m = MetaPathFor(host);
        if (File.Exists(m)) File.Delete(m);
    }

    /// <summary>사전 로그인한 사이트 세션 전부 삭제.</summary>
    public void DeleteAll()
    {
        if (Directory.Exists(_root))
            Directory.Delete(_root, recursive: true);
        // The folder is recreated so that later Save calls still have a directory to write into.
        Directory.CreateDirectory(_root);
    }

    private static string HashHost(string host)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(host.ToLowerInvariant()));
        // Convert.ToHexString returns uppercase hex, so it is lowered here, giving 64 lowercase
        // hex characters.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}

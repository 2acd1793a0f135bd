using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace VallaTec.Licensing;

/// <summary>
/// Verifica se arquivos críticos da instalação estão intactos
/// comparando SHA-256 de cada um contra uma lista de hashes esperados.
/// </summary>
public sealed class IntegrityChecker
{
    public sealed record FileHash(string RelativePath, string Sha256Hex);

    /// <summary>
    /// Caminho real onde os arquivos foram instalados (ex.: C:\Program Files\VallaTec\).
    /// A verificação é relativa a esse dir.
    /// </summary>
    public string CurrentBaseDirectory()
        => Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location ?? AppContext.BaseDirectory)!;

    /// <summary>
    /// Returns false at the first missing or mismatched file. An empty list returns true.
    /// </summary>
    public bool Verify(string baseDir, IEnumerable<FileHash> expected)
    {
        foreach (var item in expected)
        {
            var full = Path.Combine(baseDir, item.RelativePath);
            if (!File.Exists(full)) return false;

            using var fs = File.OpenRead(full);
            var hash = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
            // Lowercasing both sides lets the expected hex be given in either case.
            if (!string.Equals(hash, item.Sha256Hex.ToLowerInvariant(), StringComparison.Ordinal)) return false;
        }
        return true;
    }
}

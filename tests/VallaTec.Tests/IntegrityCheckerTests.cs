/*
 * Checks IntegrityChecker.Verify against SHA-256 hex hashes (Convert.ToHexString gives uppercase).
 * It must pass for an untouched file, fail once bytes are appended, and fail rather than throw for
 * a listed file that doesn't exist.
 */
using System.Security.Cryptography;
using VallaTec.Licensing;
using Xunit;

namespace VallaTec.Tests;

public class IntegrityCheckerTests
{
    [Fact]
    public void Verify_passes_matching_hashes_and_fails_changed_or_missing_files()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "app.dll"), "원본");
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(dir, "app.dll"))));
        var checker = new IntegrityChecker();
        var expected = new[] { new IntegrityChecker.FileHash("app.dll", hash) };

        Assert.True(checker.Verify(dir, expected));

        File.AppendAllText(Path.Combine(dir, "app.dll"), "변조");
        Assert.False(checker.Verify(dir, expected));

        Assert.False(checker.Verify(dir, [new IntegrityChecker.FileHash("missing.dll", hash)]));
    }
}

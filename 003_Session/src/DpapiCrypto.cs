/*
 * Wraps Windows DPAPI in CurrentUser scope with a fixed entropy value, so only the same user
 * account, passing the same entropy, can decrypt the data. The string helpers convert to and from
 * UTF-8 around the byte methods.
 */
using System.Security.Cryptography;
using System.Text;

namespace VallaTec.Session;

/// <summary>DPAPI 현재 사용자 범위 at-rest 암호화.</summary>
public static class DpapiCrypto
{
    /// <summary>
    /// If this value changes, every file written with the old value can no longer be decrypted.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("VallaTec:session:v1");

    public static byte[] Encrypt(byte[] plaintext) =>
        ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser);

    public static byte[] Decrypt(byte[] ciphertext) =>
        ProtectedData.Unprotect(ciphertext, Entropy, DataProtectionScope.CurrentUser);

    public static byte[] EncryptString(string s) => Encrypt(Encoding.UTF8.GetBytes(s));
    public static string DecryptString(byte[] cipher) => Encoding.UTF8.GetString(Decrypt(cipher));
}

/*
 * Keeps one login record (email, refresh token and auto-login flag) as JSON, encrypted with
 * DpapiCrypto, in one file under the user's local app data folder. Save overwrites the file. Load
 * returns null when the file is missing or cannot be decrypted or parsed. Clear deletes it.
 */
using System.Text.Json;

namespace VallaTec.Session;

public sealed class AuthCredentialStore
{
    private readonly string _path;

    public AuthCredentialStore()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VallaTec");
        Directory.CreateDirectory(root);
        // The file name is fixed, so every instance reads and writes the same single record for
        // the current user profile.
        _path = Path.Combine(root, "auth_credentials.bin");
    }

    public sealed class StoredAuth
    {
        [System.Text.Json.Serialization.JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("refresh_token")]
        public string RefreshToken { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("auto_login")]
        public bool AutoLogin { get; set; }
    }

    public void Save(StoredAuth auth)
    {
        var json = JsonSerializer.Serialize(auth);
        var encrypted = DpapiCrypto.EncryptString(json);
        File.WriteAllBytes(_path, encrypted);
    }

    public StoredAuth? Load()
    {
        if (!File.Exists(_path))
            return null;

        // Any failure to read, decrypt or deserialize is caught and reported as no stored login.
        // One example is a file encrypted under a different Windows account.
        try
        {
            var encrypted = File.ReadAllBytes(_path);
            var json = DpapiCrypto.DecryptString(encrypted);
            return JsonSerializer.Deserialize<StoredAuth>(json);
        }
        catch
        {
            return null;
        }
    }

    public void Clear()
    {
        if (File.Exists(_path))
            File.Delete(_path);
    }
}

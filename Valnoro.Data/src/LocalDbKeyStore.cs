/*
 * Gets a database password for one laboratory and stores it encrypted for the current Windows user
 * with DPAPI. The first call generates and saves it, and later calls decrypt the saved file and
 * return the same string.
 */
using System.Security.Cryptography;
using System.Text;

namespace Valnoro.Data;

internal static class LocalDbKeyStore
{
    public static string GetOrCreatePassword(int laboratoryId)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Valnoro",
            "labs",
            laboratoryId.ToString());
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "db.key.enc");
        if (File.Exists(path))
        {
            var protectedBytes = File.ReadAllBytes(path);
            // This throws CryptographicException if a different Windows user tries to decrypt it.
            var raw = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(raw);
        }

        // 32 random bytes become a 44-character Base64 string.
        var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(path, enc);
        return secret;
    }
}

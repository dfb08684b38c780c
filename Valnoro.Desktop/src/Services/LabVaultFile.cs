using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Valnoro.Desktop.Services;

/// <summary>
/// One JSON value per file under LocalApplicationData/Valnoro/labs/{id}, protected with
/// ProtectedData for the current user, as LocalDbKeyStore protects the database key.
/// </summary>
internal static class LabVaultFile
{
    private static string PathOf(int laboratoryId, string fileName)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Valnoro", "labs", laboratoryId.ToString());
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, fileName);
    }

    public static void Write<T>(int laboratoryId, string fileName, T value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        File.WriteAllBytes(PathOf(laboratoryId, fileName),
            ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
    }

    /// <summary>A missing file, or one that another user protected or that was altered, reads as null.</summary>
    public static T? Read<T>(int laboratoryId, string fileName) where T : class
    {
        var path = PathOf(laboratoryId, fileName);
        if (!File.Exists(path))
            return null;
        try
        {
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<T>(bytes);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    public static void Delete(int laboratoryId, string fileName) => File.Delete(PathOf(laboratoryId, fileName));
}

using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Valnoro.Desktop.Services;

/// <summary>
/// This PC's identity towards the server: a uuid and a key pair, made once and kept in
/// LocalApplicationData/Valnoro/device.json, with the private key protected for the current user.
/// </summary>
public static class DeviceIdentity
{
    private sealed record Stored(string Uuid, string PublicKeyPem, string PrivateKeyProtectedBase64);

    public static async Task<(string Uuid, string PublicKeyPem)> LoadOrCreateAsync()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valnoro");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "device.json");
        if (File.Exists(path))
        {
            var stored = JsonSerializer.Deserialize<Stored>(await File.ReadAllTextAsync(path).ConfigureAwait(false));
            if (stored is not null)
                return (stored.Uuid, stored.PublicKeyPem);
        }

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var privateKey = ProtectedData.Protect(key.ExportPkcs8PrivateKey(), null, DataProtectionScope.CurrentUser);
        var created = new Stored(Guid.NewGuid().ToString(), key.ExportSubjectPublicKeyInfoPem(), Convert.ToBase64String(privateKey));
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(created)).ConfigureAwait(false);
        return (created.Uuid, created.PublicKeyPem);
    }
}

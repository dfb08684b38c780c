/*
 * Keeps the license entitlement and refresh token on disk so they can be read back only under the
 * same Windows account. Save protects the entitlement and the token separately with DPAPI and
 * wraps them with branch and server time in a JSON payload. It then protects that payload again,
 * stores it in the local database and also writes the vault files. TryLoad undoes both layers and
 * checks the laboratory id, falling back to the vault files when no seal is stored.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Valnoro.Core;
using Valnoro.Data;

namespace Valnoro.Desktop.Services;

/// <summary>
/// Stores the license and refresh token in SQLite, protected with DPAPI for the current Windows user.
/// </summary>
public static class LicenseSealStore
{
    private sealed class SealedPayload
    {
        public string EntitlementProtectedBase64 { get; set; } = "";
        public string RefreshTokenProtectedBase64 { get; set; } = "";
        public int BranchId { get; set; }
        public DateTime ServerTimeUtc { get; set; }
    }

    public static void Save(LocalDatabase db, int laboratoryId, EntitlementSnapshot entitlement, string refreshToken, int branchId)
    {
        var json = JsonSerializer.Serialize(entitlement);
        var entBytes = System.Text.Encoding.UTF8.GetBytes(json);
        var entProtected = ProtectedData.Protect(entBytes, null, DataProtectionScope.CurrentUser);
        // An empty token is stored as an empty string instead of protected bytes, and TryLoad
        // reads it back as "".
        var tokenProtected = refreshToken == ""
            ? Array.Empty<byte>()
            : ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(refreshToken), null, DataProtectionScope.CurrentUser);

        var payload = new SealedPayload
        {
            EntitlementProtectedBase64 = Convert.ToBase64String(entProtected),
            RefreshTokenProtectedBase64 = tokenProtected.Length == 0 ? "" : Convert.ToBase64String(tokenProtected),
            BranchId = branchId,
            ServerTimeUtc = entitlement.ServerTimeUtc,
        };

        var payloadJson = JsonSerializer.Serialize(payload);
        var payloadBytes = System.Text.Encoding.UTF8.GetBytes(payloadJson);
        var sealed_ = ProtectedData.Protect(payloadBytes, null, DataProtectionScope.CurrentUser);

        db.SaveLicenseSeal(sealed_, entitlement.ServerTimeUtc);
        EntitlementVault.Save(laboratoryId, entitlement);
        // A save with an empty token writes no session file here, and LoadFromFilesOnly returns
        // null without one.
        if (refreshToken != "")
            SessionVault.Save(laboratoryId, refreshToken, branchId);
    }

    /// <summary>Loads the sealed license; falls back to the vault files when no seal is stored.</summary>
    public static (EntitlementSnapshot Entitlement, string RefreshToken, int BranchId)? TryLoad(LocalDatabase db, int laboratoryId)
    {
        try
        {
            var blob = db.TryLoadLicenseSeal(DateTime.MinValue);
            if (blob == null)
                return LoadFromFilesOnly(laboratoryId);

            var raw = ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser);
            var payload = JsonSerializer.Deserialize<SealedPayload>(raw);
            // A payload that deserializes to null is treated as if no seal were stored.
            if (payload == null)
                return LoadFromFilesOnly(laboratoryId);

            var entBytes = ProtectedData.Unprotect(Convert.FromBase64String(payload.EntitlementProtectedBase64), null, DataProtectionScope.CurrentUser);
            var entitlement = JsonSerializer.Deserialize<EntitlementSnapshot>(entBytes);
            // This InvalidOperationException is not a CryptographicException, so it reaches the
            // caller unchanged.
            if (entitlement == null || entitlement.LaboratoryId != laboratoryId)
                throw new InvalidOperationException("Stored license does not match this laboratory.");

            var refresh = "";
            if (payload.RefreshTokenProtectedBase64 != "")
            {
                var tokBytes = ProtectedData.Unprotect(
                    Convert.FromBase64String(payload.RefreshTokenProtectedBase64),
                    null,
                    DataProtectionScope.CurrentUser);
                refresh = System.Text.Encoding.UTF8.GetString(tokBytes);
            }

            return (entitlement, refresh, payload.BranchId);
        }
        catch (CryptographicException)
        {
            // DPAPI with CurrentUser scope cannot unprotect data protected under another Windows
            // account, which is why the message asks for an online sign-in.
            throw new InvalidOperationException("Local license could not be decrypted. Sign in online on this Windows user account.");
        }
    }

    /// <summary>Reads the vault files directly (no SQLite).</summary>
    private static (EntitlementSnapshot Entitlement, string RefreshToken, int BranchId)? LoadFromFilesOnly(int laboratoryId)
    {
        var entitlement = EntitlementVault.Load(laboratoryId);
        var session = SessionVault.Load(laboratoryId);
        if (entitlement == null || session == null)
            return null;
        // Item1 and Item2 are read as token and branch, in the order SessionVault.Save receives
        // them.
        return (entitlement, session.Value.Item1, session.Value.Item2);
    }
}

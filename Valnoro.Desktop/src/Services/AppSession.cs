/*
 * Builds and holds the one active desktop session: an API client carrying the access token, device
 * id and branch, the per-laboratory local database, and a sync coordinator over both. SignInAsync
 * goes online. It authenticates the client, resolves the laboratory, registers the device, applies
 * the entitlement, opens the database, restores the refresh token and branch from the session
 * vault, seals the licence locally, loads the profile and tries a full pull. TryResumeOfflineAsync
 * rebuilds the same session from the last laboratory id and the sealed licence, and refuses once
 * the offline window has passed. Both set the static Current only as their last step, and
 * SignOutLocal clears it along with the stored vaults.
 */
using System.Text.Json;
using Valnoro.ApiClient;
using Valnoro.Core;
using Valnoro.Data;

namespace Valnoro.Desktop.Services;

/// <summary>Logged-in desktop session (API + local SQLite + sync).</summary>
public sealed class AppSession : IDisposable
{
    /// <summary>
    /// Assigned only after sign-in or offline resume has completed every step, so a half-built
    /// session is not published; SignOutLocal resets it to null.
    /// </summary>
    public static AppSession? Current { get; private set; }

    /// <summary>
    /// Api, Db and Sync are assigned by SignInAsync or TryResumeOfflineAsync; a session built any
    /// other way leaves them null despite the non-null type.
    /// </summary>
    public ValnoroApiClient Api { get; private set; } = null!;
    public LocalDatabase Db { get; private set; } = null!;
    public SyncCoordinator Sync { get; private set; } = null!;
    /// <summary>
    /// Created with the session, filled by Apply in both sign-in paths and in SyncNowAsync, and
    /// cleared on sign-out.
    /// </summary>
    public EntitlementGate Gate { get; } = new();
    public string ApiBase { get; private set; } = "";

    public int LaboratoryId { get; private set; }
    public string LaboratoryName { get; set; } = "";
    public string UserName { get; set; } = "";
    public string DeviceUuid { get; private set; } = "";
    /// <summary>
    /// Cleared and refilled by RefreshProfileAsync; HasPermission does an exact, case-sensitive
    /// match against these codes.
    /// </summary>
    public List<string> Permissions { get; } = new();
    /// <summary>Currently selected branch for queue/orders; 0 = all branches.</summary>
    private int _branchId;
    /// <summary>
    /// An empty string, not null, means no refresh token: TryRefreshTokenAsync then makes no call,
    /// and the licence seal stores an empty token.
    /// </summary>
    private string _refreshToken = "";

    /// <summary>
    /// Writing also updates the API client, mapping 0 or any negative id to null so requests carry
    /// no branch. Because the setter touches Api, it must only be written after Api is assigned.
    /// </summary>
    public int BranchId
    {
        get => _branchId;
        set
        {
            _branchId = value;
            Api.SetBranchId(value <= 0 ? null : value);
        }
    }

    public static async Task<AppSession> SignInAsync(string apiBase, LoginResult login, CancellationToken ct = default)
    {
        // The client is created first so that the token and device id can be set on it before any
        // authenticated call.
        var session = new AppSession { Api = new ValnoroApiClient(apiBase), ApiBase = apiBase };

        if (string.IsNullOrEmpty(login.AccessToken))
            throw new InvalidOperationException("Sign-in did not return an access token.");

        session.Api.SetAccessToken(login.AccessToken);
        if (!string.IsNullOrWhiteSpace(login.RefreshToken))
            session._refreshToken = login.RefreshToken!;
        // Loads or creates the device identity; the uuid goes on the client now, and the uuid with
        // the pem is registered with the server below.
        var (uuid, pem) = await DeviceIdentity.LoadOrCreateAsync().ConfigureAwait(false);
        session.DeviceUuid = uuid;
        session.Api.SetDeviceUuid(uuid);

        // A null or non-positive laboratory id in the login result falls back to the profile from
        // GetMeAsync, e.g. LaboratoryId null → 0 → ReadLaboratoryId(me).
        var labId = login.LaboratoryId ?? 0;
        if (labId <= 0)
        {
            var me = await session.Api.GetMeAsync(ct).ConfigureAwait(false);
            labId = JsonElementHelpers.ReadLaboratoryId(me) ?? 0;
        }

        // This check runs before device registration and before any local database is opened, so
        // an unlinked account leaves nothing behind locally.
        if (labId <= 0)
            throw new InvalidOperationException("This account is not linked to a laboratory workspace.");

        session.LaboratoryId = labId;

        await session.Api.RegisterDeviceAsync(uuid, pem, Environment.MachineName, ct).ConfigureAwait(false);
        var entitlement = await session.Api.FetchEntitlementAsync(ct).ConfigureAwait(false);
        session.Gate.Apply(entitlement);
        session.LaboratoryName = entitlement.LaboratoryName;
        // Remembers the laboratory so that TryResumeOfflineAsync can reopen it on a later start.
        DesktopSettings.SaveLastLaboratoryId(labId);

        // The local database is per laboratory, so it can only be opened once labId is known.
        session.Db = LocalDatabase.Open(labId);
        session.Sync = new SyncCoordinator(session.Api, session.Db);

        // The vault from an earlier run supplies a refresh token only when login returned none,
        // and a branch only when the stored one is positive.
        var vaultSession = SessionVault.Load(labId);
        if (vaultSession is not null && session._refreshToken == "")
            session._refreshToken = vaultSession.Value.RefreshToken;
        if (vaultSession is not null && vaultSession.Value.BranchId > 0)
            session.BranchId = vaultSession.Value.BranchId;

        // Seals the entitlement, refresh token and branch into the local database for
        // TryResumeOfflineAsync. The branch saved here is the vault's, before the first-branch
        // default below is applied.
        if (session._refreshToken != "")
            LicenseSealStore.Save(session.Db, labId, entitlement, session._refreshToken, session.BranchId);
        else
            LicenseSealStore.Save(session.Db, labId, entitlement, "", session.BranchId);

        await session.RefreshProfileAsync(ct).ConfigureAwait(false);

        // Full pull on first login: local DB may exist but be empty (branches, tests, etc.)
        try
        {
            // The pull runs before the branch default below, so that the branch list can come from
            // freshly synced data.
            await session.Sync.FullSyncAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // Login should still succeed offline; sync can be retried later.
        }

        // With no branch from the vault, the first active local branch is chosen; if the list is
        // empty (e.g. a new database and a failed sync), BranchId stays 0, meaning all branches.
        if (session.BranchId < 1)
        {
            var branches = session.Db.ListActiveBranches();
            if (branches.Count > 0)
                session.BranchId = branches[0].Id;
        }

        Current = session;
        return session;
    }

    public async Task RefreshProfileAsync(CancellationToken ct = default)
    {
        var me = await Api.GetMeAsync(ct).ConfigureAwait(false);
        // A missing full_name leaves UserName as it was; a JSON null gives "".
        if (me.TryGetProperty("account", out var acc) && acc.TryGetProperty("full_name", out var fn))
            UserName = fn.GetString() ?? "";

        // Cleared before reading, so permissions removed on the server also disappear locally.
        Permissions.Clear();
        JsonElementHelpers.ReadPermissionCodes(me, Permissions);

        // membership may be one object or an array. For an array, the first entry with a non-empty
        // laboratory_name wins, and if none has one the current name is kept.
        if (me.TryGetProperty("membership", out var mem))
        {
            if (mem.ValueKind == JsonValueKind.Object &&
                mem.TryGetProperty("laboratory_name", out var lab) && lab.ValueKind == JsonValueKind.String)
            {
                LaboratoryName = lab.GetString() ?? LaboratoryName;
            }
            else if (mem.ValueKind == JsonValueKind.Array)
            {
                foreach (var m in mem.EnumerateArray())
                {
                    if (m.ValueKind == JsonValueKind.Object &&
                        m.TryGetProperty("laboratory_name", out var lab2) && lab2.ValueKind == JsonValueKind.String)
                    {
                        var name = lab2.GetString();
                        if (!string.IsNullOrEmpty(name))
                        {
                            LaboratoryName = name;
                            break;
                        }
                    }
                }
            }
        }
    }

    public bool HasPermission(string code) => Permissions.Contains(code);

    public async Task SyncNowAsync(CancellationToken ct = default)
    {
        // The token is refreshed first so that the profile and entitlement calls that follow are
        // authenticated.
        await TryRefreshTokenAsync(ct).ConfigureAwait(false);
        await RefreshProfileAsync(ct).ConfigureAwait(false);
        // The entitlement is fetched before the disk checks but applied only after them, so a
        // low-disk abort leaves the gate and the seal unchanged.
        var entitlement = await Api.FetchEntitlementAsync(ct).ConfigureAwait(false);
        // Cleanup runs once, then a second time if free space is still under the 150,000,000-byte
        // threshold.
        DiskMaintenance.CleanupLabTempFiles();
        if (DiskMaintenance.IsCriticallyLowSpace())
            DiskMaintenance.CleanupLabTempFiles();
        // A disk-full failure during compaction becomes a readable InvalidOperationException; any
        // other failure is ignored.
        try
        {
            Db.CompactStorage();
        }
        catch (Exception ex) when (DiskMaintenance.IsDiskFullError(ex))
        {
            throw new InvalidOperationException(DiskMaintenance.DiskFullHelpMessage(), ex);
        }
        catch
        {
            // Compact is optional; disk-full blocks the pull that follows.
        }

        // Stops before the pull if space is still critically low; when free space is unknown (-1),
        // the pull is not blocked.
        if (DiskMaintenance.IsCriticallyLowSpace())
            throw new InvalidOperationException(DiskMaintenance.DiskFullHelpMessage());

        Gate.Apply(entitlement);
        if (_refreshToken != "")
            LicenseSealStore.Save(Db, LaboratoryId, entitlement, _refreshToken, BranchId);
        else
            LicenseSealStore.Save(Db, LaboratoryId, entitlement, "", BranchId);
        await Sync.FullSyncAsync(ct).ConfigureAwait(false);

        // FullSyncAsync can return with outbox rows still unsent. A count above zero is raised as
        // SyncException after the pulled data is already stored locally.
        var pending = Db.PendingOutboxCount();
        if (pending > 0)
        {
            throw new SyncException(
                pending + " local change(s) could not be uploaded yet. "
                + "Check connectivity, then sync again (e.g. register the patient before a queued order).");
        }
    }

    /// <summary>Open the session from cache when the server is unreachable.</summary>
    public static async Task<AppSession?> TryResumeOfflineAsync(string apiBase, CancellationToken ct = default)
    {
        // Returns null without opening anything when no laboratory is remembered, e.g. 0 after
        // SignOutLocal or with no settings file.
        var lastLab = DesktopSettings.LoadLastLaboratoryId();
        if (lastLab < 1)
            return null;

        var session = new AppSession { ApiBase = apiBase, LaboratoryId = lastLab };
        session.Db = LocalDatabase.Open(lastLab);
        // Without a licence seal, or once UtcNow is past OfflineUntilUtc, the just-opened database
        // is disposed before null is returned.
        var seal = LicenseSealStore.TryLoad(session.Db, lastLab);
        if (seal is null)
        {
            session.Db.Dispose();
            return null;
        }

        var (entitlement, refreshToken, branchId) = seal.Value;
        if (DateTime.UtcNow > entitlement.OfflineUntilUtc)
        {
            session.Db.Dispose();
            return null;
        }

        session._refreshToken = refreshToken;
        // Api must exist before BranchId is assigned below, because the BranchId setter pushes the
        // branch onto the client.
        session.Api = new ValnoroApiClient(apiBase);
        session.Gate.Apply(entitlement);
        session.LaboratoryName = entitlement.LaboratoryName;
        session.BranchId = branchId;
        // Only the uuid is needed here; the device is not registered again while resuming.
        var (uuid, _) = await DeviceIdentity.LoadOrCreateAsync().ConfigureAwait(false);
        session.DeviceUuid = uuid;
        session.Api.SetDeviceUuid(uuid);

        // On failure no access token is set and the profile stays "(offline)"; the session still
        // opens. When the refresh succeeds, the profile is loaded as SignInAsync does.
        session.UserName = "(offline)";
        try
        {
            await session.TryRefreshTokenAsync(ct).ConfigureAwait(false);
            await session.RefreshProfileAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // Stay usable offline; the token and profile are refreshed on the next sync.
        }

        // Sync is created after the refresh attempt and uses the same client, which now carries an
        // access token if the refresh worked.
        session.Sync = new SyncCoordinator(session.Api, session.Db);
        Current = session;
        return session;
    }

    /// <summary>Temp preview files + SQLite compaction. Safe during a shift.</summary>
    public static string RunLocalCleanup()
    {
        // Works with or without a session: temp cleanup always runs, compaction only runs when
        // Current is set, and a compaction error becomes part of the message instead of
        // propagating.
        var temp = DiskMaintenance.CleanupLabTempFiles();
        var db = "Database compacted.";
        try
        {
            if (Current is not null)
                Current.Db.CompactStorage();
        }
        catch (Exception ex)
        {
            db = "Database compact skipped: " + ex.Message;
        }

        // Free space is measured on the drive holding local application data. For example, 3 files
        // and 2.5 GB gives "Removed 3 temp preview file(s). Database compacted. 2.5 GB free."
        var free = DiskMaintenance.FormatBytes(
            DiskMaintenance.GetAvailableBytes(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
        return $"Removed {temp} temp preview file(s). {db} {free}.";
    }

    public async Task TryRefreshTokenAsync(CancellationToken ct = default)
    {
        // Makes no call without a refresh token. A failed refresh propagates: SyncNowAsync passes
        // it on, and TryResumeOfflineAsync swallows it.
        if (_refreshToken == "") return;
        var access = await Api.RefreshAccessTokenAsync(_refreshToken, ct).ConfigureAwait(false);
        Api.SetAccessToken(access);
    }

    /// <summary>
    /// Rewrites the local licence seal from the given entitlement with the current refresh token
    /// and branch.
    /// </summary>
    public void PersistLicenseSnapshot(EntitlementSnapshot entitlement)
    {
        if (_refreshToken != "")
            LicenseSealStore.Save(Db, LaboratoryId, entitlement, _refreshToken, BranchId);
        else
            LicenseSealStore.Save(Db, LaboratoryId, entitlement, "", BranchId);
    }

    /// <summary>
    /// Unlike Dispose, this also clears the stored vaults for this lab, forgets it as the last
    /// laboratory (so the next start stays on the sign-in form) and resets Current.
    /// </summary>
    public void SignOutLocal()
    {
        // Storing 0 makes TryResumeOfflineAsync return null on the next start.
        DesktopSettings.SaveLastLaboratoryId(0);
        SessionVault.Clear(LaboratoryId);
        EntitlementVault.Clear(LaboratoryId);
        Gate.Clear();
        // After this the instance cannot be used, because both the database and the client are
        // disposed.
        Db.Dispose();
        Api.Dispose();
        Current = null;
    }

    public void Dispose()
    {
        // Releases the database and client only; Current, the vaults and the remembered laboratory
        // id stay in place, so an offline resume is still possible later.
        Db.Dispose();
        Api.Dispose();
    }
}

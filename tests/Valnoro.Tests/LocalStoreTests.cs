/*
 * Checks the per-lab local store without a server: the licence gate's decisions, the encrypted
 * SQLite database and its protected key file, the sealed licence record, removal of old database
 * archives, and the session and entitlement vaults. Every test that touches disk takes a new lab
 * id from TestEnvironment, so the folders never collide between tests. Gate checks use one fixed
 * instant, so their expiry and offline-deadline comparisons never depend on the real clock.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Valnoro.Core;
using Valnoro.Data;
using Valnoro.Desktop.Services;
using Xunit;

namespace Valnoro.Tests;

public class LocalStoreTests
{
    private static readonly DateTime Now = new(2026, 12, 15, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Only status, end day and offline deadline vary between snapshots; the server time is always
    /// the fixed instant.
    /// </summary>
    private static EntitlementSnapshot Licence(int labId, string status, DateOnly? endsOn, DateTime offlineUntil) => new()
    {
        LaboratoryId = labId,
        LaboratoryName = "City Lab",
        Status = status,
        EndsOn = endsOn,
        ServerTimeUtc = Now,
        OfflineUntilUtc = offlineUntil,
    };

    [Fact]
    public void Gate_allows_writes_only_while_the_licence_does()
    {
        var today = DateOnly.FromDateTime(Now);
        var gate = new EntitlementGate();
        // A gate that has never had a snapshot applied refuses with NoLicense.
        Assert.Equal(EntitlementReason.NoLicense, gate.Evaluate(Now));

        // A trial whose end day is today can still write, so the end day counts as included.
        gate.Apply(Licence(1, "trial", today, Now.AddHours(4)));
        Assert.True(gate.CanWrite(Now));
        // An active licence with no end day can write.
        gate.Apply(Licence(1, "active", null, Now.AddHours(4)));
        Assert.True(gate.CanWrite(Now));

        // An expired status is refused as NotActive even when the end day is still five days away.
        gate.Apply(Licence(1, "expired", today.AddDays(5), Now.AddHours(4)));
        Assert.Equal(EntitlementReason.NotActive, gate.Evaluate(Now));
        gate.Apply(Licence(1, "trial", today.AddDays(-1), Now.AddHours(4)));
        Assert.Equal(EntitlementReason.Ended, gate.Evaluate(Now));
        // An offline deadline one minute in the past refuses writes even while the trial itself
        // runs on.
        gate.Apply(Licence(1, "trial", today.AddDays(5), Now.AddMinutes(-1)));
        Assert.Equal(EntitlementReason.OfflineTooLong, gate.Evaluate(Now));
        Assert.False(gate.CanWrite(Now));

        gate.Apply(Licence(1, "trial", today.AddDays(5), Now.AddHours(4)));
        // Clear drops the applied snapshot, so the gate returns to NoLicense.
        gate.Clear();
        Assert.Equal(EntitlementReason.NoLicense, gate.Evaluate(Now));
        Assert.NotEqual(EntitlementGate.Describe(EntitlementReason.Allowed), EntitlementGate.Describe(EntitlementReason.Ended));
    }

    [Fact]
    public void Encrypted_database_reopens_with_its_key_and_a_changed_key_starts_a_fresh_file()
    {
        var labId = TestEnvironment.NewLocalLabId();
        var folder = TestEnvironment.LabFolder(labId);
        using (var db = LocalDatabase.Open(labId))
            db.UpsertCatalogTest(1, "CBC", "Blood count", 50000, "Haematology", "active");

        // A plain SQLite file begins with the 15-byte "SQLite format 3" header; its absence shows
        // that the file is written encrypted.
        Assert.False(Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(folder, "local.db")), 0, 15) == "SQLite format 3");
        using (var db = LocalDatabase.Open(labId))
            Assert.Equal("CBC", Assert.Single(db.ListActiveTests()).Code);

        // Without the key file, the old database cannot be read, so opening moves it aside as a
        // local.db.legacy-* archive, starts an empty database and records its name, which begins
        // with "local-", in active-db.txt.
        File.Delete(Path.Combine(folder, "db.key.enc"));
        using (var db = LocalDatabase.Open(labId))
            Assert.Empty(db.ListActiveTests());
        Assert.Single(Directory.GetFiles(folder, "local.db.legacy-*"));
        Assert.StartsWith("local-", File.ReadAllText(Path.Combine(folder, "active-db.txt")));
    }

    [Fact]
    public void Licence_seal_round_trips_and_an_altered_seal_is_refused()
    {
        var labId = TestEnvironment.NewLocalLabId();
        var folder = TestEnvironment.LabFolder(labId);
        using (var db = LocalDatabase.Open(labId))
        {
            LicenseSealStore.Save(db, labId, Licence(labId, "trial", new DateOnly(2027, 1, 1), Now.AddHours(4)), "refresh-1", 3);
            var (entitlement, refreshToken, branchId) = LicenseSealStore.TryLoad(db, labId)!.Value;
            Assert.Equal(("trial", new DateOnly(2027, 1, 1), Now.AddHours(4)), (entitlement.Status, entitlement.EndsOn, entitlement.OfflineUntilUtc));
            Assert.Equal(("refresh-1", 3), (refreshToken, branchId));
            // Loading the seal under another lab's id throws instead of returning null.
            Assert.Throws<InvalidOperationException>(() => LicenseSealStore.TryLoad(db, labId + 1));
        }

        // The key file holds the database password protected for the current Windows user, and
        // Unprotect recovers it.
        var password = Encoding.UTF8.GetString(ProtectedData.Unprotect(
            File.ReadAllBytes(Path.Combine(folder, "db.key.enc")), null, DataProtectionScope.CurrentUser));
        // Pooling=False closes the raw connection fully, so the file is released before
        // LocalDatabase opens it again.
        using (var raw = new SqliteConnection($"Data Source={Path.Combine(folder, "local.db")};Password={password};Pooling=False"))
        {
            raw.Open();
            using var cmd = raw.CreateCommand();
            // Overwriting the sealed payload must make the next TryLoad throw with a message
            // containing "modified".
            cmd.CommandText = "UPDATE license_seal SET payload_blob = zeroblob(64)";
            cmd.ExecuteNonQuery();
        }

        using (var db = LocalDatabase.Open(labId))
        {
            var ex = Assert.Throws<InvalidOperationException>(() => LicenseSealStore.TryLoad(db, labId));
            Assert.Contains("modified", ex.Message);
        }
    }

    [Fact]
    public void Clean_up_removes_week_old_database_archives_and_keeps_the_live_database()
    {
        var folder = TestEnvironment.LabFolder(TestEnvironment.NewLocalLabId());
        Directory.CreateDirectory(folder);
        var live = Path.Combine(folder, "local.db");
        var archive = live + ".legacy-1";
        foreach (var file in new[] { live, archive })
        {
            File.WriteAllText(file, "");
            // Both files are dated eight days back, so only the name, not the age, decides which
            // one cleanup keeps.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-8));
        }

        AppSession.RunLocalCleanup();

        Assert.True(File.Exists(live));
        Assert.False(File.Exists(archive));
    }

    [Fact]
    public void Vaults_round_trip_and_a_save_without_branch_keeps_the_saved_one()
    {
        var labId = TestEnvironment.NewLocalLabId();
        SessionVault.Save(labId, "refresh-1", 4);
        // A save without a branch keeps the branch id that was saved before, so the load gives the
        // second token with branch 4.
        SessionVault.Save(labId, "refresh-2");
        Assert.Equal(("refresh-2", 4), SessionVault.Load(labId)!.Value);
        SessionVault.Clear(labId);
        Assert.Null(SessionVault.Load(labId));

        EntitlementVault.Save(labId, Licence(labId, "trial", new DateOnly(2027, 1, 1), Now.AddHours(4)));
        var loaded = EntitlementVault.Load(labId)!;
        Assert.Equal((labId, "City Lab", Now, Now.AddHours(4)), (loaded.LaboratoryId, loaded.LaboratoryName, loaded.ServerTimeUtc, loaded.OfflineUntilUtc));

        File.WriteAllBytes(Path.Combine(TestEnvironment.LabFolder(labId), "entitlement.bin"), new byte[40]);
        // A file that cannot be read as a saved entitlement loads as null instead of throwing.
        Assert.Null(EntitlementVault.Load(labId));
    }
}

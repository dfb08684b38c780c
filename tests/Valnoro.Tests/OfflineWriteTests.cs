/*
 * Shows how patient and doctor writes behave around outages: online they take server ids at once;
 * offline they go into a local outbox and are linked to server ids when the sync pushes. The
 * shared TestServer is stopped and started to make the outage, while the session's local database
 * records the outbox count and the links. Licence refusal from the gate is checked too.
 */
using System.Text.Json;
using Valnoro.Core;
using Valnoro.Desktop.Services;
using Xunit;

namespace Valnoro.Tests;

public class OfflineWriteTests
{
    [Fact]
    public async Task Patients_and_doctors_save_online_or_queue_offline_and_take_server_ids_on_upload()
    {
        var session = await TestLab.SignInAsync();
        var patient = await TestLab.AddPatientAsync("Amna Khan");
        Assert.True(patient.ServerPatientId > 0);
        // An online save gets a server id and an MR- number straight away.
        Assert.StartsWith("MR-", patient.MrId);
        var doctor = await OfflineWriteService.RememberDoctorPreferOnlineAsync("Dr Saleem Akhtar");
        Assert.True(doctor.ServerDoctorId > 0);
        // A cancelled write is not queued to happen later.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => OfflineWriteService.RememberDoctorPreferOnlineAsync("Dr Cancelled", new CancellationToken(true)));
        Assert.Equal(0, session.Db.PendingOutboxCount());

        await TestServer.StopAsync();
        var queuedPatient = await TestLab.AddPatientAsync("Bilal Ahmed");
        var queuedDoctor = await OfflineWriteService.RememberDoctorPreferOnlineAsync("Dr Hina Rauf");
        Assert.Null(queuedPatient.ServerPatientId);
        // Offline, the patient gets a LOC- number and no server id, and the doctor gets no server
        // id; each adds one outbox entry.
        Assert.StartsWith("LOC-", queuedPatient.MrId);
        Assert.Null(queuedDoctor.ServerDoctorId);
        Assert.Equal(2, session.Db.PendingOutboxCount());

        await TestServer.StartAsync();
        await session.Sync.PushAsync();
        Assert.Equal(0, session.Db.PendingOutboxCount());
        // After the push, the server row is linked to the same local row rather than a new one,
        // and the LOC- number is replaced by the server's MR- number.
        var linked = Assert.Single(session.Db.SearchPatients("Bilal"));
        Assert.Equal(queuedPatient.LocalPatientId, linked.LocalId);
        Assert.StartsWith("MR-", linked.MrId);
        var onServer = await session.Api.GetJsonAsync("api/v1/patients?q=Bilal");
        Assert.Equal(linked.ServerId, Assert.Single(LabJson.Array(onServer, "patients")).GetProperty("id").GetInt32());
        Assert.True(session.Db.GetDoctorServerId(queuedDoctor.LocalDoctorId) > 0);

        // The next pull brings the linked doctor back onto its own row.
        await session.SyncNowAsync();
        var doctorRow = Assert.Single(session.Db.ListDoctors("Hina"));
        Assert.Equal((queuedDoctor.LocalDoctorId, session.Db.GetDoctorServerId(queuedDoctor.LocalDoctorId)), (doctorRow.LocalId, doctorRow.ServerId));
    }

    [Fact]
    public async Task Sync_now_pushes_queued_writes_pulls_changes_and_a_second_pull_brings_nothing_new()
    {
        var session = await TestLab.SignInAsync();
        // RegisterPatient queues the patient locally and returns its local id before any upload.
        var queued = OfflineWriteService.RegisterPatient(JsonSerializer.SerializeToElement(new { full_name = "Sana Iqbal", gender = "female" }));
        // A doctor added on another PC reaches this one only through the pull.
        await session.Api.PostJsonAsync("api/v1/doctors", new { full_name = "Dr Elsewhere" });

        await session.SyncNowAsync();

        Assert.Equal(0, session.Db.PendingOutboxCount());
        Assert.NotNull(session.Db.GetPatientServerId(queued.LocalPatientId));
        Assert.Contains(session.Db.ListDoctors(""), d => d.FullName == "Dr Elsewhere");
        var tables = new[] { "patients", "catalog_tests", "branches", "orders", "doctors" };
        // The pull is asked again from each table's saved cursor, so after SyncNowAsync has moved
        // every cursor forward, no table has changes left.
        var again = await session.Api.SyncPullAsync(tables.ToDictionary(t => t, session.Db.GetCursor));
        Assert.All(tables, t => Assert.Equal(0, again.GetProperty("changes").GetProperty(t).GetArrayLength()));
    }

    [Fact]
    public async Task An_ended_trial_comes_back_expired_and_writes_are_refused_with_the_gate_message()
    {
        var session = await TestLab.SignInAsync();
        // The lab's end day is moved back a day in the server's store, and the server then reports
        // the trial as no longer active.
        TestServer.Store.Laboratories.Single(l => l.Id == session.LaboratoryId).EndsOn = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-1);

        await session.SyncNowAsync();

        Assert.False(session.Gate.CanWrite(DateTime.UtcNow));
        var refused = Assert.Throws<InvalidOperationException>(() =>
            OfflineWriteService.RegisterPatient(JsonSerializer.SerializeToElement(new { full_name = "Late Patient" })));
        // The refusal message is exactly the gate's NotActive description, so users see the same
        // text the gate gives.
        Assert.Equal(EntitlementGate.Describe(EntitlementReason.NotActive), refused.Message);
    }
}

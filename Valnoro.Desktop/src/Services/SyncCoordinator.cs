/*
 * Syncs a local database with the API in both directions. PushAsync uploads pending outbox
 * mutations in rounds. Before each round, PrepareReadyOutbox resolves queued orders onto server
 * patient and doctor ids, and accepted results are written back so later rounds can resolve more
 * orders. A rejection throws SyncException. PullAsync sends per-table cursors, upserts the changed
 * patients, orders, catalog tests, branches and doctors, and stores the cursors the server
 * returns. FullSyncAsync pushes before it pulls, so local changes go up before server changes are
 * applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Valnoro.ApiClient;
using Valnoro.Data;
using static Valnoro.ApiClient.JsonElementHelpers;

namespace Valnoro.Desktop.Services;

public sealed class SyncCoordinator
{
    private readonly ValnoroApiClient _api;
    private readonly LocalDatabase _db;

    public SyncCoordinator(ValnoroApiClient api, LocalDatabase db)
    {
        _api = api;
        _db = db;
    }

    public async Task PullAsync(CancellationToken ct = default)
    {
        // At most 50 pages per call. The loop stops early on a page with no changed rows, so a
        // larger backlog continues on the next call.
        for (var page = 0; page < 50; page++)
        {
            if (!await PullOnceAsync(ct).ConfigureAwait(false))
                break;
        }
    }

    /// <returns>True when the server returned changed rows.</returns>
    private async Task<bool> PullOnceAsync(CancellationToken ct)
    {
        // One cursor per table, read from the local store, so the server can return only the rows
        // changed since the last stored cursor.
        var cursors = new Dictionary<string, string>
        {
            ["patients"] = _db.GetCursor("patients"),
            ["catalog_tests"] = _db.GetCursor("catalog_tests"),
            ["branches"] = _db.GetCursor("branches"),
            ["orders"] = _db.GetCursor("orders"),
            ["doctors"] = _db.GetCursor("doctors"),
        };

        var pull = await _api.SyncPullAsync(cursors, ct).ConfigureAwait(false);
        // A response without a "changes" object counts as no changes and ends the pull loop before
        // any cursor is saved.
        if (!pull.TryGetProperty("changes", out var changes) || changes.ValueKind != JsonValueKind.Object)
            return false;

        // Any row in any table sets this, so a page that only changes doctors still requests
        // another page.
        var changed = false;

        foreach (var row in EachObjectProperty(changes, "patients"))
        {
            changed = true;
            var serverId = row.GetProperty("id").GetInt32();
            // A server patient gets the preferred local id "srv-" plus its server id, e.g. server
            // id 42 gives "srv-42".
            _db.UpsertPatientFromServer(
                serverId: serverId,
                preferredLocalId: "srv-" + serverId,
                mrId: row.GetProperty("mr_id").GetString() ?? "",
                fullName: row.GetProperty("full_name").GetString() ?? "",
                gender: row.GetProperty("gender").GetString() ?? "",
                dob: row.TryGetProperty("date_of_birth", out var d) && d.ValueKind != JsonValueKind.Null
                    ? d.GetString()
                    : null,
                city: row.TryGetProperty("city", out var c) && c.ValueKind != JsonValueKind.Null
                    ? c.GetString()
                    : null);
        }

        foreach (var row in EachObjectProperty(changes, "orders"))
        {
            changed = true;
            var serverId = row.GetProperty("id").GetInt32();
            var orderNumber = row.GetProperty("order_number").GetString() ?? "";
            var patientId = row.GetProperty("patient_id").GetInt32();
            var branchId = row.GetProperty("branch_id").GetInt32();
            var status = row.GetProperty("status").GetString() ?? "";
            var patientName = row.GetProperty("patient_name").GetString() ?? "";
            var orderedAt = row.GetProperty("ordered_at").GetString() ?? "";

            // The raw JSON of the whole row is stored along with the extracted columns.
            _db.UpsertSyncedOrder(
                serverId, orderNumber, patientId, branchId, status, patientName, orderedAt, row.GetRawText());
        }

        foreach (var row in EachObjectProperty(changes, "catalog_tests"))
        {
            changed = true;
            _db.UpsertCatalogTest(
                id: row.GetProperty("id").GetInt32(),
                code: row.GetProperty("code").GetString() ?? "",
                name: row.GetProperty("name").GetString() ?? "",
                pricePaisa: row.GetProperty("price_paisa").GetInt32(),
                category: row.GetProperty("category_name").GetString() ?? "",
                status: row.GetProperty("status").GetString() ?? "active");
        }

        foreach (var row in EachObjectProperty(changes, "branches"))
        {
            changed = true;
            _db.UpsertBranch(
                id: row.GetProperty("id").GetInt32(),
                code: row.GetProperty("code").GetString() ?? "",
                name: row.GetProperty("name").GetString() ?? "",
                status: row.GetProperty("status").GetString() ?? "active");
        }

        foreach (var row in EachObjectProperty(changes, "doctors"))
        {
            changed = true;
            _db.UpsertDoctorFromServer(
                serverId: row.GetProperty("id").GetInt32(),
                fullName: row.GetProperty("full_name").GetString() ?? "",
                status: row.GetProperty("status").GetString() ?? "active");
        }

        // Cursors are saved only after every upsert on this page; a null cursor value is stored as
        // "0".
        if (pull.TryGetProperty("cursors", out var serverCursors) && serverCursors.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in serverCursors.EnumerateObject())
                _db.SetCursor(prop.Name, prop.Value.GetString() ?? "0");
        }

        return changed;
    }

    public async Task PushAsync(CancellationToken ct = default)
    {
        // Up to 8 rounds. The outbox is re-read each round, because an accepted patient or doctor
        // can make a held-back order ready for the next round.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var pending = PrepareReadyOutbox();
            if (pending.Count == 0)
                return;

            var mutations = pending
                .Select(row => (object)new
                {
                    // Ids are sent in lowercase, and responses are matched back
                    // case-insensitively, so the stored casing of the id does not matter.
                    client_mutation_id = row.MutationId.ToLowerInvariant(),
                    entity_type = row.EntityType,
                    payload = JsonSerializer.Deserialize<JsonElement>(row.PayloadJson),
                })
                .ToList();

            var response = await _api.SyncPushAsync(mutations, ct).ConfigureAwait(false);
            var acceptedThisRound = false;

            if (response.TryGetProperty("accepted", out var accepted))
            {
                foreach (var item in EachObjectInArray(accepted))
                {
                    acceptedThisRound = true;
                    var clientMutationId = item.TryGetProperty("client_mutation_id", out var cid) && cid.ValueKind == JsonValueKind.String
                        ? cid.GetString() ?? ""
                        : "";
                    var entityType = item.TryGetProperty("entity_type", out var et) && et.ValueKind == JsonValueKind.String
                        ? et.GetString() ?? ""
                        : "";

                    // An id not found among this round's rows is still marked done below, but its
                    // result is not applied.
                    var matched = pending.FirstOrDefault(o =>
                        string.Equals(o.MutationId, clientMutationId, StringComparison.OrdinalIgnoreCase));

                    if (item.TryGetProperty("result", out var result) && matched is not null)
                    {
                        // Results are written back only for these three entity types; other
                        // accepted types are only marked done.
                        if (entityType == "patient.register")
                            ApplyPatientRegisterResult(matched, result);
                        else if (entityType == "doctor.remember")
                            ApplyDoctorRememberResult(matched, result);
                        else if (entityType == "order.place")
                            ApplyOrderPlaceResult(matched, result);
                    }

                    _db.MarkOutboxDone(matched?.MutationId ?? clientMutationId);
                }
            }

            // One rejected item aborts the push with every message joined, after the rows accepted
            // in the same response have already been marked done.
            if (response.TryGetProperty("rejected", out var rejected) && rejected.ValueKind == JsonValueKind.Array && rejected.GetArrayLength() > 0)
            {
                var messages = new List<string>();
                foreach (var item in EachObjectInArray(rejected))
                {
                    var message = item.TryGetProperty("message", out var m) ? m.GetString() ?? "rejected" : "rejected";
                    var entityType = item.TryGetProperty("entity_type", out var et) ? et.GetString() : "";
                    // Each message is prefixed with its entity type when one is given, one line
                    // per rejected item.
                    messages.Add(string.IsNullOrEmpty(entityType) ? message : $"{entityType}: {message}");
                }

                throw new SyncException("Server rejected upload:\n" + string.Join("\n", messages));
            }

            if (!acceptedThisRound)
            {
                // Nothing processed this round (remaining rows are missing their dependency). Stop here
                // rather than spin in place.
                if (_db.PendingOutboxCount() > 0)
                    throw new SyncException("Some local changes are waiting (e.g. an order before the patient finished uploading). Sync again in a moment.");
                // No rows accepted and an empty outbox: the push ends without error.
                return;
            }
        }
    }

    /// <summary>
    /// Prepares each pending outbox row for upload. Order payloads are captured offline with links to the
    /// local patient/doctor rows; once the server has assigned real ids they are resolved into top-level
    /// <c>patient_id</c>/<c>referring_doctor_id</c>. If the patient still has no server id, the order row is
    /// skipped this round. A rewritten payload is stored back in place, so the mutation id stays the same.
    /// </summary>
    private List<OutboxRow> PrepareReadyOutbox()
    {
        var pending = _db.PendingOutbox();
        var ready = new List<OutboxRow>();
        foreach (var row in pending)
        {
            // Only order.place payloads are rewritten; every other row is uploaded exactly as
            // stored.
            if (row.EntityType == "order.place")
            {
                var hydrated = TryHydrateOrderPayload(row.PayloadJson);
                if (hydrated is null)
                    continue;

                // The payload is written back only when hydration changed the text, so later
                // rounds and retries start from the resolved ids under the same mutation id.
                if (!string.Equals(hydrated, row.PayloadJson, StringComparison.Ordinal))
                    _db.UpdateOutboxPayload(row.MutationId, hydrated);

                ready.Add(new OutboxRow(row.MutationId, row.EntityType, hydrated));
                continue;
            }

            ready.Add(row);
        }

        return ready;
    }

    /// <summary>
    /// Builds the upload payload for an <c>order.place</c> row using server ids from SQLite. Returns null when a
    /// needed parent server id is not available yet (keep the mutation queued).
    /// </summary>
    private string? TryHydrateOrderPayload(string payloadJson)
    {
        try
        {
            if (JsonNode.Parse(payloadJson) is not JsonObject obj)
                return null;

            // A patient_id that is missing, null or below 1 counts as unresolved and is looked up
            // through local_patient_id. For example, a local patient linked to server id 17 gets
            // patient_id 17.
            var patientId = obj["patient_id"]?.GetValue<int>() ?? 0;
            if (patientId < 1)
            {
                var localPatientId = obj["local_patient_id"]?.GetValue<string>() ?? "";
                if (localPatientId == "")
                    return null;

                var serverPatientId = _db.GetPatientServerId(localPatientId);
                if (serverPatientId is null or < 1)
                    return null;

                obj["patient_id"] = serverPatientId.Value;
            }

            // The doctor is optional. Without a local doctor id or a linked server id, the order
            // is still sent with referring_doctor_id left as it was.
            var doctorId = obj["referring_doctor_id"]?.GetValue<int>() ?? 0;
            if (doctorId < 1)
            {
                var localDoctorId = obj["local_doctor_id"]?.GetValue<string>() ?? "";
                if (localDoctorId != "")
                {
                    var serverDoctorId = _db.GetDoctorServerId(localDoctorId);
                    if (serverDoctorId is > 0)
                        obj["referring_doctor_id"] = serverDoctorId.Value;
                }
            }

            return obj.ToJsonString();
        }
        catch (JsonException)
        {
            // An unparseable payload is held back like an unresolved one, so the row stays
            // pending.
            return null;
        }
    }

    /// <summary>
    /// Applies a patient.register result to the matching outbox row: binds the real server id and MR id onto
    /// the local patient row.
    /// </summary>
    private void ApplyPatientRegisterResult(OutboxRow outboxRow, JsonElement result)
    {
        if (!result.TryGetProperty("patient", out var patient))
            return;

        // A missing or non-positive server id leaves the local patient unlinked, so orders that
        // depend on it keep waiting.
        var serverId = patient.TryGetProperty("id", out var psid) ? psid.GetInt32() : 0;
        var mrId = patient.TryGetProperty("mr_id", out var mr) ? mr.GetString() ?? "" : "";
        if (serverId < 1)
            return;

        try
        {
            using var payloadDoc = JsonDocument.Parse(outboxRow.PayloadJson);
            var payload = payloadDoc.RootElement;
            // The link is keyed by local_patient_id from the queued payload, the same key that
            // TryHydrateOrderPayload uses to look up the server id.
            if (payload.TryGetProperty("local_patient_id", out var localId))
            {
                var localPatientId = localId.GetString();
                if (!string.IsNullOrEmpty(localPatientId))
                    _db.LinkPatientServerId(localPatientId, serverId, mrId);
            }
        }
        catch (JsonException)
        {
            // Malformed local payload - leave references alone rather than guess.
        }
    }

    /// <summary>
    /// Same as patients: bind the real server id onto the local doctor row so queued orders can reference it.
    /// </summary>
    private void ApplyDoctorRememberResult(OutboxRow outboxRow, JsonElement result)
    {
        // Unlike the patient result, the doctor id is read directly from the top level of the
        // result.
        var serverId = result.TryGetProperty("id", out var did) ? did.GetInt32() : 0;
        if (serverId < 1)
            return;

        try
        {
            using var payloadDoc = JsonDocument.Parse(outboxRow.PayloadJson);
            var payload = payloadDoc.RootElement;
            if (payload.TryGetProperty("local_doctor_id", out var localId))
            {
                var localDoctorId = localId.GetString();
                if (!string.IsNullOrEmpty(localDoctorId))
                    _db.LinkDoctorServerId(localDoctorId, serverId);
            }
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>
    /// Stores the server's copy of an accepted order (id, order number, patient snapshot fields) when the
    /// queued payload carries a client order id.
    /// </summary>
    private void ApplyOrderPlaceResult(OutboxRow outboxRow, JsonElement result)
    {
        if (!result.TryGetProperty("order", out var order))
            return;

        var serverId = order.TryGetProperty("id", out var sid) ? sid.GetInt32() : 0;
        var orderNumber = order.TryGetProperty("order_number", out var onum) ? onum.GetString() ?? "" : "";
        if (serverId < 1)
            return;

        try
        {
            using var payloadDoc = JsonDocument.Parse(outboxRow.PayloadJson);
            var payload = payloadDoc.RootElement;
            // Without a non-empty client_order_id in the queued payload, nothing is stored for the
            // accepted order.
            if (!payload.TryGetProperty("client_order_id", out var localOrderId))
                return;

            var localOrderIdStr = localOrderId.GetString();
            if (string.IsNullOrEmpty(localOrderIdStr))
                return;

            var patientId = order.TryGetProperty("patient_id", out var pid) ? pid.GetInt32() : 0;
            var branchId = order.TryGetProperty("branch_id", out var bid) ? bid.GetInt32() : 0;
            // The status falls back to "paid" when the server's order has none.
            var status = order.TryGetProperty("status", out var st) ? st.GetString() ?? "paid" : "paid";
            var patientName = order.TryGetProperty("patient_name_snapshot", out var pn) ? pn.GetString() ?? "" : "";
            var orderedAt = order.TryGetProperty("ordered_at", out var oa) ? oa.GetString() ?? "" : "";

            // This is the same upsert used for pulled orders, with the server's order JSON stored
            // as raw text.
            _db.UpsertSyncedOrder(serverId, orderNumber, patientId, branchId, status, patientName, orderedAt, order.GetRawText());
        }
        catch (JsonException)
        {
            // Malformed local payload - leave the row alone.
        }
    }

    public async Task FullSyncAsync(CancellationToken ct = default)
    {
        // Push runs first so queued mutations reach the server before the pull downloads its
        // current state.
        await PushAsync(ct).ConfigureAwait(false);
        await PullAsync(ct).ConfigureAwait(false);
    }
}

/// <summary>
/// Thrown by PushAsync when the server rejects any mutation, or when a round accepts nothing while
/// rows are still pending.
/// </summary>
public sealed class SyncException : Exception
{
    public SyncException(string message)
        : base(message)
    {
    }
}

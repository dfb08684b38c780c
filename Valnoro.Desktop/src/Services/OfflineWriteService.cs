/*
 * Records patients, doctors and cash point-of-sale orders so the desk keeps working without a
 * network, using the shared gate, database, API client and sync engine on AppSession.Current. The
 * offline writers check the entitlement gate, write the row to the local database, then queue a
 * JSON payload in the outbox under a fresh idempotency key and an operation name
 * ("patient.register", "doctor.remember", "order.place"). The prefer-online variants POST to the
 * API first and cache the server's record. They fall back to the offline writer only when the
 * failure looks like lost connectivity and the token was not cancelled. TryPushIfOnlineAsync later
 * pushes the outbox and pulls server changes.
 */
using System.Net.Http;
using System.Text.Json;
using Valnoro.ApiClient;
using Valnoro.Core;
using Valnoro.Data;

namespace Valnoro.Desktop.Services;

/// <summary>Offline-first writes: local DB + outbox; online POST when API is reachable.</summary>
public static class OfflineWriteService
{
    /// <summary>
    /// Evaluated against the current UTC time on every call. The offline writers call it before
    /// touching the database, so a lapsed entitlement blocks both the local row and the outbox
    /// entry.
    /// </summary>
    public static bool CanWriteNow()
        => AppSession.Current.Gate.CanWrite(DateTime.UtcNow);

    /// <summary>
    /// ServerPatientId is null for an offline registration. LocalPatientId is "" when the server
    /// created the record.
    /// </summary>
    public sealed record PatientRegisterLocalResult(
        string LocalPatientId,
        int? ServerPatientId,
        string MrId,
        string FullName);

    /// <summary>
    /// ServerDoctorId is null for a doctor created offline. An online result carries "srv-{id}" as
    /// its local id instead of a GUID.
    /// </summary>
    public sealed record DoctorRegisterLocalResult(
        string LocalDoctorId,
        int? ServerDoctorId,
        string FullName);

    /// <summary>Register patient locally (works fully offline).</summary>
    public static PatientRegisterLocalResult RegisterPatient(JsonElement bodyFields)
    {
        if (!CanWriteNow())
        {
            // The exception text comes from describing a fresh gate evaluation, so the user sees
            // why writing is refused.
            throw new InvalidOperationException(
                EntitlementGate.Describe(AppSession.Current.Gate.Evaluate(DateTime.UtcNow)));
        }

        var db = AppSession.Current.Db;
        var localId = Guid.NewGuid().ToString();
        // The idempotency key is a second GUID, separate from the patient's local id, and is
        // stored with the outbox entry.
        var idem = Guid.NewGuid().ToString("D").ToLowerInvariant();

        // A missing full_name becomes "", a missing gender becomes "male", and a missing city
        // stays null.
        var fullName = bodyFields.TryGetProperty("full_name", out var fn) ? fn.GetString() ?? "" : "";
        var gender = bodyFields.TryGetProperty("gender", out var g) ? g.GetString() ?? "male" : "male";
        var city = bodyFields.TryGetProperty("city", out var c) ? c.GetString() : null;

        // The temporary MR number is "LOC-" plus the first eight hex digits of the local GUID in
        // upper case. For example, 3f2a9c1b-… gives "LOC-3F2A9C1B".
        var placeholderMr = "LOC-" + localId.Replace("-", "", StringComparison.Ordinal)[..8].ToUpperInvariant();
        // The queued payload carries the local patient id alongside the fields. Consent and
        // possible-match acknowledgement are always sent as true, and a null city is sent as "".
        var payload = new Dictionary<string, object?>
        {
            ["local_patient_id"] = localId,
            ["full_name"] = fullName,
            ["gender"] = gender,
            ["city"] = city ?? "",
            ["consent"] = true,
            ["acknowledge_possible_match"] = true,
        };
        // Age and mobile are added to the payload only when present and non-blank, and they are
        // trimmed first. They are not written to the local patient row.
        if (bodyFields.TryGetProperty("age_years", out var ageEl))
        {
            var ageText = ageEl.GetString();
            if (!string.IsNullOrWhiteSpace(ageText))
            {
                payload["age_years"] = ageText.Trim();
            }
        }

        if (bodyFields.TryGetProperty("mobile", out var mobileEl))
        {
            var mobile = mobileEl.GetString();
            if (!string.IsNullOrWhiteSpace(mobile))
            {
                payload["mobile"] = mobile.Trim();
            }
        }

        // The patient row is written before the outbox entry, so the returned local id already
        // resolves in the local database.
        db.UpsertPatient(localId, serverId: null, mrId: placeholderMr, fullName, gender, dob: null, city);
        db.EnqueueOutbox(idem, "patient.register", JsonSerializer.Serialize(payload));

        return new PatientRegisterLocalResult(localId, null, placeholderMr, fullName);
    }

    /// <summary>Register patient online first, then cache. Falls back to offline queue if network unavailable.</summary>
    public static async Task<PatientRegisterLocalResult> RegisterPatientPreferOnlineAsync(
        object body,
        CancellationToken ct = default)
    {
        if (!CanWriteNow())
        {
            throw new InvalidOperationException(
                EntitlementGate.Describe(AppSession.Current.Gate.Evaluate(DateTime.UtcNow)));
        }

        try
        {
            var env = await AppSession.Current.Api.PostJsonAsync("api/v1/patients", body, ct: ct)
                .ConfigureAwait(false);
            // The response may wrap the record under "patient" or be the record itself.
            var data = env.TryGetProperty("patient", out var pat) ? pat : env;

            // A missing id yields 0. The record is then not cached, but the result is still
            // returned with ServerPatientId 0.
            var serverId = data.TryGetProperty("id", out var sid) ? sid.GetInt32() : 0;
            var mr = data.TryGetProperty("mr_id", out var mrEl) ? mrEl.GetString() ?? "" : "";
            var fullName = data.TryGetProperty("full_name", out var fnEl) ? fnEl.GetString() ?? "" : "";
            var gender = data.TryGetProperty("gender", out var gEl) ? gEl.GetString() ?? "" : "";
            // A JSON null city is treated the same as an absent one.
            var city = data.TryGetProperty("city", out var cEl) && cEl.ValueKind != JsonValueKind.Null
                ? cEl.GetString()
                : null;

            if (serverId > 0)
            {
                AppSession.Current.Db.UpsertPatientFromServer(serverId, preferredLocalId: null, mr, fullName, gender, null, city);
            }

            return new PatientRegisterLocalResult(
                LocalPatientId: "",
                ServerPatientId: serverId,
                MrId: mr,
                FullName: fullName);
        }
        catch (Exception ex) when (IsOfflineException(ex) && !ct.IsCancellationRequested)
        {
            // Reached only for connectivity-type failures with the token not cancelled. The
            // original request object is serialized to a JsonElement, so the offline path reads
            // the same snake_case fields and applies its own defaults to any that are missing.
            return RegisterPatient(JsonSerializer.SerializeToElement(body));
        }
    }

    public static DoctorRegisterLocalResult RememberDoctor(string rawName)
    {
        if (!CanWriteNow())
        {
            throw new InvalidOperationException(
                EntitlementGate.Describe(AppSession.Current.Gate.Evaluate(DateTime.UtcNow)));
        }

        // Surrounding whitespace is trimmed before both the emptiness check and the name match.
        var name = rawName.Trim();
        if (name == "")
        {
            throw new InvalidOperationException("Enter the doctor's name.");
        }

        var db = AppSession.Current.Db;
        // The first listed doctor matches if its name equals the entry or contains it, ignoring
        // case. A short entry can therefore return an existing longer name. A match returns that
        // doctor and writes nothing.
        foreach (var d in db.ListDoctors(""))
        {
            if (string.Equals(d.FullName, name, StringComparison.OrdinalIgnoreCase)
                || d.FullName.Contains(name, StringComparison.OrdinalIgnoreCase))
            {
                return new DoctorRegisterLocalResult(d.LocalId, d.ServerId, d.FullName);
            }
        }

        var localId = Guid.NewGuid().ToString();
        var idem = Guid.NewGuid().ToString("D").ToLowerInvariant();
        // A new doctor is stored as active with no server id. The outbox payload ties the name to
        // the new local id.
        db.UpsertDoctor(localId, null, name, "active");
        var payload = JsonSerializer.Serialize(new { full_name = name, local_doctor_id = localId });
        db.EnqueueOutbox(idem, "doctor.remember", payload);
        return new DoctorRegisterLocalResult(localId, null, name);
    }

    /// <summary>Register doctor online first, then cache. Falls back to offline queue if network unavailable.</summary>
    public static async Task<DoctorRegisterLocalResult> RememberDoctorPreferOnlineAsync(
        string name,
        CancellationToken ct = default)
    {
        try
        {
            // This path does not consult the entitlement gate. Only the offline fallback through
            // RememberDoctor does.
            var env = await AppSession.Current.Api.PostJsonAsync(
                    "api/v1/doctors",
                    new { full_name = name },
                    ct: ct)
                .ConfigureAwait(false);
            var data = env.TryGetProperty("doctor", out var doc) ? doc : env;
            var serverId = data.TryGetProperty("id", out var sid) ? sid.GetInt32() : 0;
            // If the server omits full_name, the name that was sent is kept.
            var fullName = data.TryGetProperty("full_name", out var fnEl) ? fnEl.GetString() ?? name : name;
            if (serverId > 0)
            {
                AppSession.Current.Db.UpsertDoctorFromServer(serverId, fullName, "active");
            }

            // The local id is synthesised as "srv-{id}". A response without an id yields "srv-0"
            // and ServerDoctorId 0.
            return new DoctorRegisterLocalResult($"srv-{serverId}", serverId, fullName);
        }
        catch (Exception ex) when (IsOfflineException(ex) && !ct.IsCancellationRequested)
        {
            return RememberDoctor(name);
        }
    }

    public sealed record LocalOrderResult(
        string LocalOrderId,
        string OrderNumber,
        string PatientLabel);

    /// <summary>
    /// Money arguments are integer paisa. A patient is identified by a positive server id, a local
    /// id, or both.
    /// </summary>
    public static LocalOrderResult QueuePosOrder(
        int patientServerId,
        string patientLocalId,
        string patientLabel,
        int branchId,
        int[] testIds,
        int discountPaisa,
        int amountPaisa,
        int referringDoctorId,
        string referringDoctorLocalId,
        string referringDoctorName)
    {
        if (!CanWriteNow())
        {
            throw new InvalidOperationException(
                EntitlementGate.Describe(AppSession.Current.Gate.Evaluate(DateTime.UtcNow)));
        }

        // The sale is rejected before anything is written if there are no tests, or if there is
        // neither a server nor a local patient id.
        if (testIds.Length == 0)
        {
            throw new InvalidOperationException("Add at least one test.");
        }

        if (patientServerId < 1 && string.IsNullOrEmpty(patientLocalId))
        {
            throw new InvalidOperationException("Patient must be saved before placing an offline sale.");
        }

        var db = AppSession.Current.Db;
        // The order id is "ord-" plus 16 hex digits. The provisional order number uses its last
        // eight in upper case, for example "ord-0123456789abcdef" gives "PENDING-89ABCDEF".
        var localOrderId = "ord-" + Guid.NewGuid().ToString("N")[..16];
        var idem = Guid.NewGuid().ToString("D").ToLowerInvariant();
        var orderNumber = "PENDING-" + localOrderId[^8..].ToUpperInvariant();

        // Absent server ids are sent as 0 and absent local ids as "". The payment method is always
        // "cash", and client_order_id carries the local order id.
        var body = new Dictionary<string, object?>
        {
            ["client_order_id"] = localOrderId,
            ["patient_id"] = patientServerId > 0 ? patientServerId : 0,
            ["local_patient_id"] = patientLocalId ?? "",
            ["branch_id"] = branchId,
            ["test_ids"] = testIds,
            ["discount_paisa"] = discountPaisa,
            ["amount_paisa"] = amountPaisa,
            ["method"] = "cash",
            ["referring_doctor_id"] = referringDoctorId > 0 ? referringDoctorId : 0,
            ["local_doctor_id"] = referringDoctorLocalId ?? "",
            ["referring_doctor_name"] = referringDoctorName,
        };

        var bodyJson = JsonSerializer.Serialize(body);
        // The local order is keyed to the patient's local id, or to "srv-{id}" when only a server
        // id exists. The status is "pending_sync" and the same JSON body is stored in both places.
        db.EnqueueLocalOrder(localOrderId, orderNumber, string.IsNullOrEmpty(patientLocalId) ? $"srv-{patientServerId}" : patientLocalId,
            branchId, "pending_sync", bodyJson);
        db.EnqueueOutbox(idem, "order.place", bodyJson);

        return new LocalOrderResult(localOrderId, orderNumber, patientLabel);
    }

    /// <summary>Try to sync if online; safe to call and ignore failure.</summary>
    public static async Task TryPushIfOnlineAsync(CancellationToken ct = default)
    {
        try
        {
            // Push runs before pull. If push throws, pull is skipped, and any exception from
            // either step is swallowed, leaving queued rows in place.
            await AppSession.Current.Sync.PushAsync(ct).ConfigureAwait(false);
            await AppSession.Current.Sync.PullAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // Offline — data stays in outbox
        }
    }

    /// <summary>
    /// Public entry to the same connectivity test the fallbacks use.
    /// </summary>
    public static bool LooksLikeOffline(Exception ex) => IsOfflineException(ex);

    private static bool IsOfflineException(Exception ex)
    {
        // Walks the inner-exception chain, so wrapped transport errors count.
        // TaskCanceledException covers timeouts and also a cancelled ct; the callers leave a
        // cancelled ct out of the offline fallback.
        for (var e = ex; e != null; e = e.InnerException)
        {
            // Any exception of these types anywhere in the chain counts as offline.
            if (e is HttpRequestException or TaskCanceledException)
            {
                return true;
            }
        }

        // Only the outermost exception is checked as an ApiException. Codes 0, 502, 503 and 504
        // count as offline, while any other API error propagates to the caller.
        if (ex is ApiException api)
        {
            return api.Code is 0 or 502 or 503 or 504;
        }

        return false;
    }
}

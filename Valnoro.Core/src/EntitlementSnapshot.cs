using System.Globalization;
using System.Text.Json;

namespace Valnoro.Core;

/// <summary>
/// The laboratory's desktop licence as the server last reported it. Plain settable properties, so
/// it round-trips through System.Text.Json with default options for the seal and the vault.
/// </summary>
public sealed class EntitlementSnapshot
{
    public int LaboratoryId { get; set; }
    public string LaboratoryName { get; set; } = "";
    /// <summary>"trial" or "active" allow writes; anything else (e.g. "expired") does not.</summary>
    public string Status { get; set; } = "";
    public string PlanCode { get; set; } = "";
    /// <summary>Last day of the subscription, inclusive; null when the server sent none.</summary>
    public DateOnly? EndsOn { get; set; }
    /// <summary>Server clock when the licence was issued, in UTC. The local seal is ordered by it.</summary>
    public DateTime ServerTimeUtc { get; set; }
    /// <summary>Until then the licence may be used without reaching the server.</summary>
    public DateTime OfflineUntilUtc { get; set; }

    /// <summary>
    /// Reads the API's entitlement object, whose values arrive as boxed JsonElement.
    /// </summary>
    public static EntitlementSnapshot FromApi(Dictionary<string, object?> entitlement, DateTime expiresAt, string laboratoryName)
    {
        string Text(string key) => entitlement.TryGetValue(key, out var v) ? v switch
        {
            JsonElement { ValueKind: JsonValueKind.String } e => e.GetString() ?? "",
            JsonElement { ValueKind: JsonValueKind.Number } e => e.GetRawText(),
            string s => s,
            _ => "",
        } : "";

        return new EntitlementSnapshot
        {
            LaboratoryId = int.TryParse(Text("laboratory_id"), out var id) ? id : 0,
            LaboratoryName = laboratoryName,
            Status = Text("status"),
            PlanCode = Text("plan_code"),
            EndsOn = DateOnly.TryParse(Text("ends_on"), CultureInfo.InvariantCulture, out var ends) ? ends : null,
            ServerTimeUtc = DateTime.TryParse(Text("server_time"), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var serverTime)
                ? serverTime
                : DateTime.UtcNow,
            OfflineUntilUtc = expiresAt.ToUniversalTime(),
        };
    }
}

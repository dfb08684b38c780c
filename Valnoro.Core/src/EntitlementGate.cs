namespace Valnoro.Core;

/// <summary>Why writes are or are not allowed at a given moment.</summary>
public enum EntitlementReason
{
    Allowed,
    NoLicense,
    NotActive,
    Ended,
    OfflineTooLong,
}

/// <summary>
/// The licence check in front of every write. It holds the last snapshot applied from the server
/// (or from the local seal) and allows writes only while that snapshot does.
/// </summary>
public sealed class EntitlementGate
{
    private EntitlementSnapshot? _snapshot;

    public void Apply(EntitlementSnapshot snapshot) => _snapshot = snapshot;

    public void Clear() => _snapshot = null;

    public EntitlementReason Evaluate(DateTime utcNow)
    {
        var s = _snapshot;
        if (s is null)
            return EntitlementReason.NoLicense;
        if (s.Status is not ("trial" or "active"))
            return EntitlementReason.NotActive;
        if (s.EndsOn is { } endsOn && DateOnly.FromDateTime(utcNow) > endsOn)
            return EntitlementReason.Ended;
        // Past the offline window the licence must be checked online again; the next Apply lifts it.
        if (utcNow > s.OfflineUntilUtc)
            return EntitlementReason.OfflineTooLong;
        return EntitlementReason.Allowed;
    }

    public bool CanWrite(DateTime utcNow) => Evaluate(utcNow) == EntitlementReason.Allowed;

    public static string Describe(EntitlementReason reason) => reason switch
    {
        EntitlementReason.Allowed => "Licence valid: sales and results can be saved.",
        EntitlementReason.NotActive => "The subscription is not active. Renew it in the web portal to save sales and results.",
        EntitlementReason.Ended => "The subscription has ended. Renew it in the web portal to save sales and results.",
        EntitlementReason.OfflineTooLong => "Offline too long: connect and sync so the licence can be checked again.",
        _ => "No licence loaded. Sign in online to check this laboratory's subscription.",
    };
}

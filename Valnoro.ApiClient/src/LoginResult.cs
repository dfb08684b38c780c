namespace Valnoro.ApiClient;

/// <summary>
/// A sign-in reply: either session tokens, or a selection token with the workspaces to choose from.
/// </summary>
public sealed class LoginResult
{
    public bool SelectionRequired { get; init; }
    public string? SelectionToken { get; init; }
    public List<MembershipChoice> Memberships { get; init; } = new();
    public string? AccessToken { get; init; }
    public string? RefreshToken { get; init; }
    public int? LaboratoryId { get; init; }
}

public sealed class MembershipChoice
{
    public string MembershipType { get; init; } = "";
    public int MembershipId { get; init; }
    public int? LaboratoryId { get; init; }
    public string Label { get; init; } = "";

    /// <summary>Shown as the item text in the workspace list.</summary>
    public override string ToString() => Label;
}

/*
 * Holds a laboratory sign-up request and the summary that comes back from it. Each request
 * property carries its own JSON name, so renaming a C# property leaves the wire format unchanged.
 */
using System.Text.Json.Serialization;

namespace Valnoro.ApiClient;

/// <summary>Body of <c>POST /api/v1/public/laboratories/register</c>.</summary>
public sealed class LaboratoryRegistrationRequest
{
    /// <summary>
    /// Every property starts as an empty string, so a field the caller never sets is serialized as
    /// "" rather than null.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("city")]
    public string City { get; set; } = "";

    [JsonPropertyName("phone")]
    public string Phone { get; set; } = "";

    [JsonPropertyName("plan_code")]
    public string PlanCode { get; set; } = "";

    [JsonPropertyName("admin_name")]
    public string AdminName { get; set; } = "";

    [JsonPropertyName("admin_email")]
    public string AdminEmail { get; set; } = "";

    [JsonPropertyName("admin_password")]
    public string AdminPassword { get; set; } = "";

    [JsonPropertyName("company_website")]
    public string CompanyWebsite { get; set; } = "";
}

public sealed record LaboratoryRegistrationResult(
    string LaboratoryName,
    string PublicCode,
    string TrialEndsOn,
    string AdminEmail);

/*
 * Holds one subscription plan and builds its label, turning paisa into whole rupees.
 */
namespace Valnoro.ApiClient;

public sealed record PublicPlanOption(
    string Code,
    string Name,
    int PricePaisa,
    int TrialDays)
{
    public string DisplayLabel =>
        $"{Name} · PKR {PricePaisa / 100.0:0}/mo · {TrialDays}-day trial";
}

/*
 * Converts between integer paisa and rupee text with two decimals, using invariant culture.
 */
using System.Globalization;

namespace Valnoro.Desktop.Services;

public static class LabFormat
{
    public static string Rupees(int paisa)
    {
        return ((decimal)paisa / 100).ToString("0.00", CultureInfo.InvariantCulture);
    }

    public static int PaisaFromRupees(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0;
        if (!decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var rupees))
            return 0;
        // "12.345" becomes 1234.5 and rounds away from zero to 1235; text that cannot be parsed
        // gives 0.
        return (int)Math.Round(rupees * 100, MidpointRounding.AwayFromZero);
    }
}

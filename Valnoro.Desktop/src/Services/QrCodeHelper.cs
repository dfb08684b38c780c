/*
 * Encodes text as a PNG QR code wrapped in a data URL, and resolves a path against a base URL,
 * passing absolute http/https URLs through unchanged.
 */
using QRCoder;

namespace Valnoro.Desktop.Services;

public static class QrCodeHelper
{
    public static string DataUrl(string text)
    {
        // Blank input gives "" rather than an image.
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // Each QR module is drawn four pixels wide.
        var png = new PngByteQRCode(data).GetGraphic(4);
        return "data:image/png;base64," + Convert.ToBase64String(png);
    }

    public static string AbsoluteUrl(string baseUrl, string pathOrUrl)
    {
        if (string.IsNullOrWhiteSpace(pathOrUrl))
        {
            return "";
        }

        if (pathOrUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || pathOrUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return pathOrUrl;
        }

        var b = baseUrl.TrimEnd('/');
        // The trailing slash is trimmed from the base, so "B/" with "/p" or "p" both give "B/p".
        return pathOrUrl.StartsWith('/')
            ? b + pathOrUrl
            : b + "/" + pathOrUrl;
    }
}

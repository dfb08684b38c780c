using System.Diagnostics;
using Valnoro.ApiClient;

namespace Valnoro.Desktop.Services;

/// <summary>Open lab web pages in the user's default browser.</summary>
public static class PortalLauncher
{
    public static void OpenLabPage(string relativePath)
    {
        // Trimming both sides yields exactly one slash, so "/x" and "x" both open base/lab/x.
        var baseUrl = ValnoroApiClient.DefaultBaseUrl().TrimEnd('/');
        var path = relativePath.TrimStart('/');
        // UseShellExecute is needed on .NET to open a URL in the default browser.
        Process.Start(new ProcessStartInfo($"{baseUrl}/lab/{path}") { UseShellExecute = true });
    }
}

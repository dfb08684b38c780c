/*
 * Fetches server-generated PDFs, receipt HTML and report HTML and passes them to a save dialog,
 * the default viewer, its print verb, a preview dialog or HtmlPrinter's hidden browser. Every PDF
 * path goes through DownloadPdfBytesAsync, which rejects a body without the %PDF signature and
 * turns a JSON error body into an ApiException before anything reaches disk. Report and receipt
 * HTML comes from ReportHtmlCompiler. HtmlFromEditor turns typed conclusion text into paragraph
 * HTML. The open and print paths write to the system temp folder under a sanitized name, so a
 * second call with the same name overwrites the first file.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Windows;
using Valnoro.ApiClient;
using Valnoro.Core;
using Valnoro.Desktop.Views;
using Microsoft.Win32;

namespace Valnoro.Desktop.Services;

public static class DocumentService
{
    /// <summary>Save final PDF as a separate file.</summary>
    public static async Task SavePdfAsync(ValnoroApiClient api, string relativePath, string fileName)
    {
        // The download is checked before the dialog opens, so an error body or a non-PDF throws
        // and the user is never asked for a path. The dialog then opens on the UI thread.
        var bytes = await DownloadPdfBytesAsync(api, relativePath).ConfigureAwait(true);
        var dialog = new SaveFileDialog { FileName = fileName, Filter = "PDF (*.pdf)|*.pdf" };
        // A cancelled or closed dialog returns without writing, and the downloaded bytes are
        // dropped.
        if (dialog.ShowDialog() != true) return;
        await File.WriteAllBytesAsync(dialog.FileName, bytes).ConfigureAwait(false);
    }

    public static async Task OpenPdfAsync(ValnoroApiClient api, string relativePath, string tempName)
    {
        // Nothing after this await touches WPF objects, so the continuation may run off the UI
        // thread.
        var bytes = await DownloadPdfBytesAsync(api, relativePath).ConfigureAwait(false);
        var path = Path.Combine(Path.GetTempPath(), SanitizeFileName(tempName));
        await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
        // UseShellExecute lets Windows choose the program registered for the file's extension; the
        // call does not wait for that viewer to exit.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>Server-generated PDF report, sent to the default viewer's print command.</summary>
    public static async Task PrintPdfAsync(ValnoroApiClient api, string relativePath, string tempName)
    {
        var bytes = await DownloadPdfBytesAsync(api, relativePath).ConfigureAwait(false);
        var path = Path.Combine(Path.GetTempPath(), SanitizeFileName(tempName));
        await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
        // If the print verb cannot be started, for example because the registered viewer has no
        // print command, the file is opened normally and the user is told to print by hand.
        try
        {
            Process.Start(new ProcessStartInfo(path)
            {
                Verb = "print",
                UseShellExecute = true,
                CreateNoWindow = true
            });
        }
        catch
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            MessageBox.Show(
                "The PDF opened in your default viewer. Use its Print command if nothing printed automatically.",
                "Print PDF",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// A positive invoice_id selects the invoice path, so invoice_id 57 gives
    /// "api/v1/invoices/57/report/pdf". A missing, zero or non-numeric invoice_id falls back to the
    /// order's own id.
    /// </summary>
    public static string ReportPdfRelativePath(JsonElement order)
    {
        var invoiceId = LabJson.Int(order, "invoice_id");
        return invoiceId > 0
            ? $"api/v1/invoices/{invoiceId}/report/pdf"
            : $"api/v1/orders/{LabJson.Int(order, "id")}/report/pdf";
    }

    /// <summary>
    /// Uses invoice_number first, then order_number, then "report". Characters not allowed in file
    /// names become '-', so "INV/0007" yields "INV-0007.pdf".
    /// </summary>
    public static string ReportPdfFileName(JsonElement order)
    {
        var number = LabJson.Text(order, "invoice_number", "");
        if (number == "") number = LabJson.Text(order, "order_number", "");
        if (number == "") number = "report";
        foreach (var c in Path.GetInvalidFileNameChars())
            number = number.Replace(c, '-');
        return $"{number}.pdf";
    }

    /// <summary>Server receipt data compiled into a receipt document.</summary>
    public static async Task<string> GetReceiptHtmlAsync(ValnoroApiClient api, int invoiceId)
    {
        var res = await api.GetJsonAsync($"api/v1/invoices/{invoiceId}/receipt").ConfigureAwait(false);
        return CompileReceipt(res.GetProperty("receipt"));
    }

    /// <summary>Receipt preview — use Print button inside the preview window.</summary>
    public static async Task ShowReceiptPreviewAsync(
        Window owner,
        ValnoroApiClient api,
        int invoiceId,
        string headline,
        string windowTitle = "Receipt preview")
    {
        // ConfigureAwait(true) keeps the continuation on the UI thread, where the dialog must be
        // created and shown.
        var html = await GetReceiptHtmlAsync(api, invoiceId).ConfigureAwait(true);
        var dlg = new ReceiptPreviewDialog { Owner = owner };
        dlg.LoadReceipt(html, headline, windowTitle);
        dlg.ShowDialog();
    }

    public static async Task PrintReceiptAsync(ValnoroApiClient api, int invoiceId)
    {
        // The continuation may run off the UI thread, and HtmlPrinter.Print moves its own work
        // onto the dispatcher.
        var html = await GetReceiptHtmlAsync(api, invoiceId).ConfigureAwait(false);
        HtmlPrinter.Print(html, "Receipt");
    }

    /// <summary>Lab report preview. Optional verifyUrl.</summary>
    public static string CompileReport(JsonElement order, JsonElement pack, string? verifyUrl = null)
    {
        return ReportHtmlCompiler.CompileReport(order, pack, verifyUrl);
    }

    /// <summary>Draft preview patches &lt;text-block&gt; output from editor blocks.</summary>
    public static string CompileReportDraft(JsonElement order, JsonElement pack, IReadOnlyDictionary<int, string> editorTextByItemId)
        => ReportHtmlCompiler.CompileReportDraft(order, pack, editorTextByItemId);

    public static string CompileReceipt(JsonElement receipt)
    {
        return ReportHtmlCompiler.CompileReceipt(receipt);
    }

    /// <summary>Print draft report.</summary>
    public static void PrintReportPack(JsonElement order, JsonElement pack)
    {
        var html = ReportHtmlCompiler.CompileReport(order, pack);
        HtmlPrinter.Print(html, "Report");
    }

    /// <summary>Convert typed conclusion into paragraph HTML.</summary>
    public static string HtmlFromEditor(string text)
    {
        // Trimming first removes leading and trailing blank lines, so no empty <br/> appears at
        // either end of the paragraph.
        var t = text.Trim();
        // A '<' that opens a tag ("<p", "</", "<!") marks the text as HTML already. It is returned
        // as is, with no encoding. A comparison such as "< 70" or "<70" stays plain text.
        if (System.Text.RegularExpressions.Regex.IsMatch(t, "<[A-Za-z/!]"))
            return t;
        // "a & b\nc" becomes "<p>a &amp; b<br/>c</p>". With "\r\n", the "\r" stays before each
        // <br/>.
        var encoded = WebUtility.HtmlEncode(t).Replace("\n", "<br/>", StringComparison.Ordinal);
        return $"<p>{encoded}</p>";
    }

    private static async Task<byte[]> DownloadPdfBytesAsync(ValnoroApiClient api, string relativePath)
    {
        var bytes = await api.DownloadAuthenticatedAsync(relativePath).ConfigureAwait(false);
        ValidatePdfBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// Only bytes that start with the ASCII signature %PDF pass; anything else ends in an
    /// ApiException.
    /// </summary>
    private static void ValidatePdfBytes(byte[] bytes)
    {
        if (bytes.Length >= 4 && bytes[0] == '%' && bytes[1] == 'P' && bytes[2] == 'D' && bytes[3] == 'F')
            return;

        // Only the first 500 bytes are decoded, so a JSON error body longer than that fails to
        // parse and takes the generic status-500 path below.
        var text = System.Text.Encoding.UTF8.GetString(bytes.AsSpan(0, Math.Min(500, bytes.Length)));
        if (text.TrimStart().StartsWith('{'))
        {
            try
            {
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;
                // An upper-case MESSAGE wins over message. For {"message":"Not ready"} the
                // exception carries "Not ready" with status 422.
                var message = root.TryGetProperty("MESSAGE", out var m) ? m.GetString()
                    : root.TryGetProperty("message", out var m2) ? m2.GetString()
                    : null;
                // This ApiException is not a JsonException, so it leaves the try block; only a
                // parse failure is swallowed and falls through to the generic error.
                throw new ApiException(
                    message ?? "The PDF is not available yet. Use Print (HTML) from the preview.",
                    422);
            }
            catch (JsonException) { }
        }

        throw new ApiException(
            "The server did not return a valid PDF. Use Print (HTML) from the report preview instead.", 500);
    }

    /// <summary>
    /// Invalid file-name characters become '_', and a name that is empty or only whitespace becomes
    /// "report.pdf".
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return string.IsNullOrWhiteSpace(name) ? "report.pdf" : name;
    }
}

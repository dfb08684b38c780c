/*
 * Lists the orders returned by the ready-reports endpoint and previews each selected one as report
 * HTML compiled in the app. When an order already has a report, its verification link is fetched
 * first and passed to the compiler. The compiled HTML can be saved or printed directly. The PDF
 * buttons instead fetch a server file through DocumentService and then reload the list. If that
 * fails, they offer to save the HTML instead.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Valnoro.ApiClient;
using Valnoro.Desktop.Services;
using Microsoft.Win32;

namespace Valnoro.Desktop.Views;

public partial class ReportsView : UserControl, IRefreshableView
{
    /// <summary>
    /// Bound to the grid; each Row carries the order id used to find its raw JSON in _orders.
    /// </summary>
    private readonly ObservableCollection<Row> _rows = [];
    private readonly List<JsonElement> _orders = [];
    /// <summary>
    /// Whole response from the last refresh, passed together with each order to the report
    /// compiler.
    /// </summary>
    private JsonElement _pack;
    /// <summary>
    /// Empty means nothing has been compiled yet; the save and print handlers refuse to act in that
    /// state.
    /// </summary>
    private string _previewHtml = "";

    public ReportsView()
    {
        InitializeComponent();
        Grid.ItemsSource = _rows;
        Preview.SetCaption("Report preview");
    }

    public async Task RefreshAsync()
    {
        // Cleared before the await so the buttons cannot act on a preview from the previous list
        // while the reload runs.
        _rows.Clear();
        _orders.Clear();
        _previewHtml = "";
        var data = await AppSession.Current.Api.GetJsonAsync("api/v1/reports/ready");
        _pack = data;
        foreach (var o in LabJson.Array(data, "orders"))
        {
            _orders.Add(o);
            var tests = string.Join(", ",
                LabJson.Array(o, "items").Select(i => LabJson.Text(i, "name", "")));
            // An order that has a report shows its number and revision, e.g. report_number "RPT-7"
            // with revision_no 2 gives "RPT-7 r2".
            var st = LabJson.Int(o, "report_id") > 0
                ? $"{LabJson.Text(o, "report_number")} r{LabJson.Int(o, "revision_no")}"
                : "Ready to print";
            _rows.Add(new Row(
                LabJson.Int(o, "id"),
                LabJson.Text(o, "invoice_number"),
                LabJson.Text(o, "patient_name"),
                tests,
                st,
                LabJson.Int(o, "report_id")));
        }

        // Selecting the first row raises SelectionChanged, which compiles that row's preview; an
        // empty list gets a placeholder page instead.
        if (_rows.Count > 0)
            Grid.SelectedIndex = 0;
        else
            Preview.LoadHtml(ReportHtmlCompiler.WrapEmpty("No confirmed reports yet."), "Reports");
    }

    private Row? SelectedRow() => Grid.SelectedItem as Row;

    private JsonElement SelectedOrder()
    {
        var row = SelectedRow();
        // A default JsonElement has ValueKind Undefined, which callers test for "no order";
        // FirstOrDefault yields the same when no id matches.
        return row == null
            ? default
            : _orders.FirstOrDefault(o => LabJson.Int(o, "id") == row.OrderId);
    }

    private async void Grid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var order = SelectedOrder();
        var row = SelectedRow();
        if (order.ValueKind == JsonValueKind.Undefined) return;
        // Resumes on the UI thread so the preview control can be updated afterwards.
        var verifyUrl = await ResolveVerifyUrlAsync(row).ConfigureAwait(true);
        // Another row was picked while the link loaded; its own preview follows.
        if (SelectedRow() != row) return;
        _previewHtml = DocumentService.CompileReport(order, _pack, verifyUrl);
        var caption = $"{LabJson.Text(order, "invoice_number")} — {LabJson.Text(order, "patient_name")}";
        Preview.LoadHtml(_previewHtml, caption);
    }

    /// <summary>
    /// Yields an empty string when the row has no report, the response lacks a "report" property,
    /// or the request throws; otherwise it builds an absolute URL from the API base and
    /// verification_path.
    /// </summary>
    private static async Task<string> ResolveVerifyUrlAsync(Row? row)
    {
        if (row == null || row.ReportId < 1) return "";
        try
        {
            var full = await AppSession.Current.Api.GetJsonAsync(
                $"api/v1/orders/{row.OrderId}/report").ConfigureAwait(false);
            if (full.TryGetProperty("report", out var rep))
            {
                var path = LabJson.Text(rep, "verification_path");
                return QrCodeHelper.AbsoluteUrl(AppSession.Current.ApiBase, path);
            }
        }
        catch
        {
            // QR optional
        }

        return "";
    }

    private void SaveHtml_OnClick(object sender, RoutedEventArgs e)
    {
        if (_previewHtml == "")
        {
            MessageBox.Show("Select a report row first.", "Reports", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var row = SelectedRow();
        // Suggested file name uses the invoice number, e.g. invoice "INV-5" gives "INV-5-report".
        var defaultName = row != null ? $"{row.Invoice}-report" : "report";
        HtmlFileExport.SaveHtml(Window.GetWindow(this), _previewHtml, defaultName);
    }

    private void PrintPreview_OnClick(object sender, RoutedEventArgs e)
    {
        if (_previewHtml == "")
        {
            MessageBox.Show("Select a report row first.", "Reports", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Preview.Print();
    }

    private async void SavePdf_OnClick(object sender, RoutedEventArgs e) =>
        await PdfActionAsync(save: true);

    private async void OpenPdf_OnClick(object sender, RoutedEventArgs e) =>
        await PdfActionAsync(open: true);

    private async void PrintPdf_OnClick(object sender, RoutedEventArgs e) =>
        await PdfActionAsync(print: true);

    /// <summary>
    /// Each button handler sets exactly one flag; save is checked first, then open, then print.
    /// </summary>
    private async Task PdfActionAsync(bool save = false, bool open = false, bool print = false)
    {
        var row = SelectedRow();
        var order = SelectedOrder();
        if (row == null || order.ValueKind == JsonValueKind.Undefined)
        {
            MessageBox.Show("Select a row first.", "Reports", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            var name = DocumentService.ReportPdfFileName(order);
            var serverRel = DocumentService.ReportPdfRelativePath(order);
            if (save)
                await DocumentService.SavePdfAsync(AppSession.Current.Api, serverRel, name);
            else if (open)
                await DocumentService.OpenPdfAsync(AppSession.Current.Api, serverRel, name);
            else if (print)
                await DocumentService.PrintPdfAsync(AppSession.Current.Api, serverRel, name);
            // Reloading clears the grid and reselects the first row, so the preview is recompiled
            // for that row.
            await RefreshAsync();
        }
        catch (Exception exPdf)
        {
            var msg = exPdf is ApiException api ? api.Message : exPdf.Message;
            // The row was captured before the try block, so its invoice stays usable here. If the
            // failure came from the reload itself, _previewHtml has already been cleared and no
            // HTML fallback is offered.
            if (_previewHtml != "" && MessageBox.Show(
                    $"{msg}\n\nSave HTML now and print to PDF from your browser?",
                    "Server PDF", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                var defaultName = $"{row.Invoice}-report";
                HtmlFileExport.SaveHtml(Window.GetWindow(this), _previewHtml, defaultName);
            }
        }
    }

    /// <summary>
    /// Report holds the status text for the grid; ReportId decides whether a verification link is
    /// looked up.
    /// </summary>
    private sealed record Row(int OrderId, string Invoice, string Patient, string Tests, string Report, int ReportId);
}

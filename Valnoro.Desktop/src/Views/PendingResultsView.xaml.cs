/*
 * Lists pending lab orders from the API as cards, then walks through one order's tests in a
 * step-by-step wizard where each test's report HTML is edited and posted back. LoadAsync resets
 * the view state and rebuilds the cards, optionally reopening an order. BeginWizardForOrder picks
 * the order and starting test, ShowCurrentTestEditor builds or reuses a per-item editor, and
 * SaveContinue_OnClick posts the result and advances. All cached editors' HTML is compiled with a
 * preview pack of laboratory and branding data into a draft preview, which a timer rebuilds after
 * editing pauses.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Valnoro.Desktop.Controls;
using Valnoro.Desktop.Services;

namespace Valnoro.Desktop.Views;

public partial class PendingResultsView : UserControl, IRefreshableView
{
    /// <summary>
    /// Debounce timer: each HtmlChanged restarts it and each tick stops it, so the preview rebuilds
    /// once, 900 ms after the last edit.
    /// </summary>
    private readonly DispatcherTimer _previewTimer;
    private readonly ObservableCollection<PendingOrder> _orders = new();
    /// <summary>
    /// Editors keyed by order item id, which keeps unsaved edits when moving between tests or
    /// reloading items; only LoadAsync clears it, and it supplies the drafts for the preview.
    /// </summary>
    private readonly Dictionary<int, HtmlVisualEditorControl> _editors = new();
    /// <summary>
    /// Held as a field because _previewPack is an element of this document and stays usable only
    /// while the document is alive.
    /// </summary>
    private JsonDocument? _previewPackDoc;
    private JsonElement _previewPack;
    private List<JsonElement> _rawOrders = new();
    private List<JsonElement> _currentItems = new();
    /// <summary>
    /// A default JsonElement has ValueKind Undefined, which the methods below treat as "no order
    /// selected".
    /// </summary>
    private JsonElement _currentOrder;
    private int _selectedOrderId;
    /// <summary>
    /// Index into _currentItems; ShowCurrentTestEditor clamps it into range.
    /// </summary>
    private int _testIndex;

    public PendingResultsView()
    {
        InitializeComponent();
        OrderCards.ItemsSource = _orders;
        DraftPreview.SetCaption("Report preview");
        _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        _previewTimer.Tick += (_, _) =>
        {
            _previewTimer.Stop();
            RefreshDraftPreview();
        };
        // Stopping on unload keeps a pending tick from rebuilding the preview of a detached view.
        Unloaded += (_, _) => _previewTimer.Stop();
    }

    /// <summary>
    /// Passing the current selection reopens the same order after the list is refetched.
    /// </summary>
    public Task RefreshAsync() => LoadAsync(_selectedOrderId);

    private async Task LoadAsync(int keepOrderId = 0, int keepTestIndex = -1)
    {
        // A keepOrderId of 0 falls back to the current selection, and a keepTestIndex of -1
        // reopens the first test whose result can still be entered.
        var restoreId = keepOrderId > 0 ? keepOrderId : _selectedOrderId;
        // Clearing happens before any await, so the cards stay empty while the fetch runs and the
        // view drops back to the order step.
        _orders.Clear();
        _rawOrders.Clear();
        _editors.Clear();
        _currentItems.Clear();
        _currentOrder = default;
        _testIndex = 0;
        ShowOrderStep();

        // Awaited before orders load so the pack exists when BeginWizardForOrder compiles the
        // first preview.
        await EnsurePreviewPackAsync();

        var doc = await AppSession.Current.Api.GetJsonAsync("api/v1/orders?pending=1");
        foreach (var o in LabJson.Array(doc, "orders"))
        {
            _rawOrders.Add(o);
            var itemsEl = LabJson.Array(o, "items");
            var testCount = itemsEl.Count();
            var tests = string.Join(", ", itemsEl.Select(i => LabJson.Text(i, "name")));
            // The card label prefers the invoice number and falls back to the order number when
            // that text is empty.
            var acc = LabJson.Text(o, "invoice_number") != "" ? LabJson.Text(o, "invoice_number") : LabJson.Text(o, "order_number");
            _orders.Add(new PendingOrder(
                LabJson.Int(o, "id"),
                acc + " · " + LabJson.Text(o, "patient_name"),
                tests,
                testCount));
        }

        NoOrdersHint.Visibility = _orders.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // If restoreId is no longer pending, BeginWizardForOrder returns early, so the order step
        // stays visible and the preview is not replaced.
        if (restoreId > 0)
        {
            BeginWizardForOrder(restoreId, keepTestIndex);
            return;
        }
        if (_orders.Count == 0)
            DraftPreview.LoadHtml(ReportHtmlCompiler.WrapEmpty("No pending orders."), "Preview");
        else
            DraftPreview.LoadHtml(ReportHtmlCompiler.WrapEmpty("Select an order to enter results."), "Preview");
    }

    private async Task EnsurePreviewPackAsync()
    {
        // The pack is fetched at most once per view instance.
        if (_previewPackDoc != null) return;
        // Without report.view, or when the request throws, a minimal pack carrying only the
        // laboratory name is built so the draft still compiles.
        if (AppSession.Current.HasPermission("report.view"))
        {
            try
            {
                var packEl = await AppSession.Current.Api.GetJsonAsync("api/v1/reports/ready");
                // Parsed again from raw text into a document this view holds.
                _previewPackDoc = JsonDocument.Parse(packEl.GetRawText());
                _previewPack = _previewPackDoc.RootElement;
                return;
            }
            catch { /* fall through to empty */ }
        }
        var empty = new
        {
            laboratory = new { name = AppSession.Current.LaboratoryName, phone = "", address = "" },
            branding = new { footnote = "", header_html = "", footer_html = "", logo_url = "" },
            footnote = ""
        };
        _previewPackDoc = JsonDocument.Parse(JsonSerializer.Serialize(empty));
        _previewPack = _previewPackDoc.RootElement;
    }

    private void OrderCard_OnClick(object sender, RoutedEventArgs e)
    {
        // Each card button carries its order id in Tag.
        if (sender is Button { Tag: int id })
            BeginWizardForOrder(id);
    }

    /// <summary>
    /// Refetches the pending list to pick up new result statuses; if the selected order is no
    /// longer pending, _currentOrder and _currentItems keep their earlier values.
    /// </summary>
    private async Task ReloadOrderItemsAsync()
    {
        var doc = await AppSession.Current.Api.GetJsonAsync("api/v1/orders?pending=1");
        _rawOrders.Clear();
        foreach (var o in LabJson.Array(doc, "orders"))
            _rawOrders.Add(o);
        var order = _rawOrders.FirstOrDefault(o => LabJson.Int(o, "id") == _selectedOrderId);
        if (order.ValueKind != JsonValueKind.Undefined)
        {
            _currentOrder = order;
            _currentItems = LabJson.Array(order, "items").ToList();
        }
    }

    private void BeginWizardForOrder(int orderId, int testIndex = -1)
    {
        var order = _rawOrders.FirstOrDefault(o => LabJson.Int(o, "id") == orderId);
        if (order.ValueKind == JsonValueKind.Undefined)
            return;
        _selectedOrderId = orderId;
        _currentOrder = order;
        _currentItems = LabJson.Array(order, "items").ToList();
        // Without an index the first test still open for entry is shown, or the first test.
        _testIndex = testIndex >= 0 ? testIndex : Math.Max(0, _currentItems.FindIndex(i =>
            LabJson.Text(i, "result_status") is "" or "draft" or "rejected"));
        ShowTestStep();
        ShowCurrentTestEditor();
        RefreshDraftPreview();
    }

    private void ShowOrderStep()
    {
        OrderStepPanel.Visibility = Visibility.Visible;
        TestStepPanel.Visibility = Visibility.Collapsed;
        WizardPhaseText.Text = "Pending orders";
        TestProgress.Text = "";
        TestProgressBar.Value = 0;
    }

    private void ShowTestStep()
    {
        OrderStepPanel.Visibility = Visibility.Collapsed;
        TestStepPanel.Visibility = Visibility.Visible;
        WizardPhaseText.Text = "Enter results";
    }

    private void ShowCurrentTestEditor()
    {
        // The host is emptied first so an order with no tests shows no stale editor.
        EditorHost.Content = null;
        if (_currentItems.Count == 0)
        {
            EntryTitle.Text = LabJson.Text(_currentOrder, "patient_name") + " — no tests";
            TestProgress.Text = "";
            TestProgressBar.Value = 0;
            return;
        }

        // Clamp example: index 5 with 3 items becomes 2.
        if (_testIndex < 0) _testIndex = 0;
        if (_testIndex >= _currentItems.Count) _testIndex = _currentItems.Count - 1;

        var item = _currentItems[_testIndex];
        var itemId = LabJson.Int(item, "id");
        EntryTitle.Text = LabJson.Text(_currentOrder, "patient_name") + " · " + LabJson.Text(_currentOrder, "mr_id");
        var testCode = LabJson.Text(item, "code");
        var testTitle = LabJson.Text(item, "name");
        var testLabel = (testCode != "" ? testCode + " · " : "") + testTitle;
        var status = LabJson.Text(item, "result_status");
        var num = _testIndex + 1;
        TestProgress.Text = $"{num} / {_currentItems.Count} · {testLabel}" + (status == "" ? "" : $" ({status})");
        // For test 2 of 4 the bar shows 100 * 2 / 4 = 50.
        TestProgressBar.Value = _currentItems.Count > 0 ? 100.0 * num / _currentItems.Count : 0;

        // An editor is built once per item; its read-only state is fixed at creation from the
        // status seen then.
        if (!_editors.TryGetValue(itemId, out var editor))
        {
            var html = LabJson.Text(item, "report_html") is var rep && rep != "" ? rep : LabJson.Text(item, "template_html");
            editor = new HtmlVisualEditorControl
            {
                MinHeight = 480,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // Only blank, draft or rejected results are editable, and only with result.enter.
            var canEdit = AppSession.Current.HasPermission("result.enter")
                && (status == "" || status == "draft" || status == "rejected");
            editor.IsReadOnly = !canEdit;
            editor.LoadHtml(html);
            // Restarting the timer on each change delays the preview until edits pause.
            editor.HtmlChanged += (_, _) =>
            {
                _previewTimer.Stop();
                _previewTimer.Start();
            };
            _editors[itemId] = editor;
        }

        EditorHost.Content = editor;
        // Uses the same status and permission rule as the editor's read-only flag.
        SaveContinueButton.IsEnabled = AppSession.Current.HasPermission("result.enter")
            && (status == "" || status == "draft" || status == "rejected");
        SaveContinueButton.Content = num < _currentItems.Count ? "Save & next" : "Save & done";
        // On the first test the back button leaves the order instead of stepping back.
        WizardBackButton.Content = num == 1 ? "Change order" : "Previous";
    }

    private void WizardBack_OnClick(object sender, RoutedEventArgs e)
    {
        if (_testIndex > 0)
        {
            _testIndex--;
            ShowCurrentTestEditor();
            RefreshDraftPreview();
        }
        else
        {
            // Clearing the selection makes RefreshAsync show the card list instead of reopening
            // this order; cached editors are kept.
            _selectedOrderId = 0;
            _currentOrder = default;
            ShowOrderStep();
            DraftPreview.LoadHtml(ReportHtmlCompiler.WrapEmpty("Select an order to enter results."), "Preview");
        }
    }

    private async void SaveContinue_OnClick(object sender, RoutedEventArgs e)
    {
        // Guards against a click with no order open or an order without tests.
        if (_currentOrder.ValueKind == JsonValueKind.Undefined || _currentItems.Count == 0) return;
        var item = _currentItems[_testIndex];
        var itemId = LabJson.Int(item, "id");
        if (!_editors.TryGetValue(itemId, out var editor)) return;

        try
        {
            await AppSession.Current.Api.PostJsonAsync(
                $"api/v1/orders/{LabJson.Int(_currentOrder, "id")}/items/{itemId}/results",
                new { report_html = editor.GetHtml() });

            // The index moves forward before the reload, and the editor for the next item is then
            // shown with freshly fetched status.
            if (_testIndex < _currentItems.Count - 1)
            {
                _testIndex++;
                await ReloadOrderItemsAsync();
                ShowCurrentTestEditor();
                RefreshDraftPreview();
            }
            else
            {
                // After the last test the wizard stays on it; Reprint_OnClick still works through
                // _currentOrder.
                await ReloadOrderItemsAsync();
                TestProgress.Text = "All tests saved";
                MessageBox.Show("All results are confirmed. Print from the preview or open Reports to save PDF.",
                    "Done", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            // On failure the index is unchanged, so the same test stays open for another try.
            MessageBox.Show(ex.Message, "Not saved", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RefreshDraftPreview()
    {
        // Skips work until an order is open and the preview pack has loaded.
        if (_currentOrder.ValueKind == JsonValueKind.Undefined || _previewPack.ValueKind == JsonValueKind.Undefined)
            return;

        // Snapshot of every cached editor's current HTML, keyed by item id.
        var drafts = _editors.ToDictionary(pair => pair.Key, pair => pair.Value.GetHtml());
        var html = DocumentService.CompileReportDraft(_currentOrder, _previewPack, drafts);
        var title = LabJson.Text(_currentOrder, "patient_name") + " — draft";
        DraftPreview.LoadHtml(html, title);
    }

    private void PrintDraft_OnClick(object sender, RoutedEventArgs e)
    {
        DraftPreview.Print();
    }

    private void SaveDraftHtml_OnClick(object sender, RoutedEventArgs e)
    {
        if (_currentOrder.ValueKind == JsonValueKind.Undefined) return;
        // Rebuilt first so the saved file matches the editors now rather than waiting for the
        // timer.
        RefreshDraftPreview();
        var baseName = LabJson.Text(_currentOrder, "patient_name") + "-draft";
        HtmlFileExport.SaveHtml(Window.GetWindow(this), DraftPreview.CurrentHtml, baseName);
    }

    private async void Reprint_OnClick(object sender, RoutedEventArgs e)
    {
        // The current order stays set after "Save & done", when it has left the pending list.
        var order = _currentOrder;
        if (order.ValueKind == JsonValueKind.Undefined) return;
        var invoiceId = LabJson.Int(order, "invoice_id");
        // An invoice id below 1 means the order has no invoice, so no receipt is requested.
        if (invoiceId < 1)
        {
            MessageBox.Show("No invoice on this order yet.", "Receipt", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            await DocumentService.ShowReceiptPreviewAsync(Window.GetWindow(this), AppSession.Current.Api, invoiceId,
                "Reprint receipt", "Receipt");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Receipt", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Card data bound through OrderCards; Id becomes the button Tag read in OrderCard_OnClick.
    /// </summary>
    private sealed record PendingOrder(int Id, string Title, string Tests, int TestCount);
}

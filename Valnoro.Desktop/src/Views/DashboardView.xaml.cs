/*
 * Builds the home dashboard from up to three server calls: today's finance statement for the
 * tiles, money donut and bars, pending orders for one list and open invoices for another. Each
 * call runs only if the session holds the matching permission, and each failure is handled on its
 * own, falling back to the local database where a cache exists. The pending and open-bill counts
 * are kept in fields so that, when the statement has no sections, the bar chart can be drawn last
 * from those counts. RefreshAsync is the public entry, called on load and through
 * IRefreshableView.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Valnoro.Desktop.Services;

namespace Valnoro.Desktop.Views;

public partial class DashboardView : UserControl, IRefreshableView
{
    /// <summary>
    /// Filled by the orders and invoices steps and read by the fallback bar chart at the end; reset
    /// to zero on each refresh.
    /// </summary>
    private int _pendingCount;
    private int _openBillCount;

    public DashboardView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The task is discarded; RefreshAsync catches its own exceptions, so nothing surfaces from
    /// this handler.
    /// </summary>
    private void Dashboard_OnLoaded(object sender, RoutedEventArgs e) => _ = RefreshAsync();

    public async System.Threading.Tasks.Task RefreshAsync()
    {
        try
        {
            await RefreshCoreAsync().ConfigureAwait(true);
        }
        catch
        {
            // Any exception not handled inside RefreshCoreAsync ends here and only changes the
            // date label; tiles and lists keep whatever was set before the failure.
            DateText.Text = "Could not load live data";
        }
    }

    private async System.Threading.Tasks.Task RefreshCoreAsync()
    {
        var session = AppSession.Current;
        // Clearing first stops a repeated refresh from stacking tiles or keeping old rows and
        // counts. The tiles are cleared again right before they are added, so two overlapping
        // refreshes leave one set.
        TilesPanel.Children.Clear();
        PendingList.ItemsSource = null;
        BillsList.ItemsSource = null;
        _pendingCount = 0;
        _openBillCount = 0;

        // Rupee values for the donut; they stay zero when the user lacks the finance permission or
        // the statement fails, so the donut is still drawn, with zeros.
        var billed = 0d;
        var cash = 0d;
        var owed = 0d;
        var spent = 0d;
        var sections = new List<(string Title, double Count)>();
        var fallbackBars = false;

        if (session.HasPermission("finance.report.view"))
        {
            try
            {
                var day = await session.Api.GetJsonAsync("api/v1/finance/statement").ConfigureAwait(true);
                TilesPanel.Children.Clear();

                if (day.ValueKind == JsonValueKind.Object && day.TryGetProperty("statement", out var statement)
                    && statement.ValueKind == JsonValueKind.Object)
                {
                    if (statement.TryGetProperty("totals", out var totals) && totals.ValueKind == JsonValueKind.Object)
                    {
                        DateText.Text = "Today · " + LabJson.Text(statement, "date");
                        // Totals arrive in paisa; dividing by 100d gives rupees as a double, e.g.
                        // invoiced_paisa 12345 gives 123.45.
                        billed = LabJson.Int(totals, "invoiced_paisa") / 100d;
                        owed = LabJson.Int(totals, "balance_paisa") / 100d;
                        cash = LabJson.Int(totals, "taken_paisa") / 100d;
                        spent = LabJson.Int(totals, "expense_paisa") / 100d;

                        // The tiles pass the raw paisa values to LabFormat.Rupees, while the donut
                        // uses the divided values above.
                        AddTile("Bills today", LabJson.Int(totals, "invoice_count").ToString(), LabFormat.Rupees(LabJson.Int(totals, "invoiced_paisa")) + " billed");
                        AddTile("Cash in", LabFormat.Rupees(LabJson.Int(totals, "taken_paisa")), LabJson.Int(totals, "taken_count") + " receipts");
                        AddTile("Still owed", LabFormat.Rupees(LabJson.Int(totals, "balance_paisa")), LabJson.Int(totals, "open_count") + " open");
                        AddTile("Spent", LabFormat.Rupees(LabJson.Int(totals, "expense_paisa")), "Drawer expenses");
                    }

                    if (statement.TryGetProperty("sections", out var sec) && sec.ValueKind == JsonValueKind.Array)
                    {
                        // Take(6) applies before the object check, so a skipped non-object row
                        // still uses one of the six slots.
                        foreach (var row in sec.EnumerateArray().Take(6))
                        {
                            if (row.ValueKind != JsonValueKind.Object)
                            {
                                continue;
                            }
                            var count = LabJson.Int(row, "count");
                            // A section with a zero count is charted by its amount instead, e.g.
                            // count 0 and amount_paisa 250000 gives a bar of 250000, in paisa, not
                            // rupees.
                            if (count == 0)
                            {
                                count = LabJson.Int(row, "amount_paisa");
                            }
                            sections.Add((LabJson.Text(row, "title"), count));
                        }
                    }
                }

                // Fallback bars are used when the statement yields no sections. They are drawn at
                // the end, once the pending and open-bill counts are loaded.
                fallbackBars = sections.Count == 0;
                if (!fallbackBars)
                    DashboardCharts.DrawBars(WorkChart, sections);
            }
            catch
            {
                // Any failure of the statement call or its parsing replaces the tiles with local
                // database counts. When the request itself fails, fallbackBars is never set, so no
                // bar chart is drawn in this refresh.
                var counts = session.Db.Counts();
                DateText.Text = "Offline · cached data";
                TilesPanel.Children.Clear();
                AddTile("Patients", counts.Patients.ToString(), "In local database");
                AddTile("Tests", counts.Tests.ToString(), "Catalog cached");
                AddTile("Orders", counts.Orders.ToString(), "Synced orders");
                AddTile("Upload queue", counts.PendingUploads.ToString(), "Waiting for sync");
            }
        }

        DashboardCharts.DrawMoneyDonut(
            MoneyChart,
            ("Billed", billed, Color.FromRgb(15, 118, 110)),
            ("Cash", cash, Color.FromRgb(249, 115, 22)),
            ("Owed", owed, Color.FromRgb(37, 99, 235)),
            ("Spent", spent, Color.FromRgb(225, 29, 72)));

        if (session.HasPermission("order.view"))
        {
            try
            {
                var data = await session.Api.GetJsonAsync("api/v1/orders?pending=1").ConfigureAwait(true);
                var orders = LabJson.Array(data, "orders");
                // The count covers every returned order, while the list shows only the first
                // eight.
                _pendingCount = orders.Count;
                var pendingRows = orders.Take(8)
                    .Select(o => new { Label = LabJson.Text(o, "order_number") + " · " + LabJson.Text(o, "patient_name"), Value = LabJson.Text(o, "status") })
                    .ToList();
                PendingList.ItemsSource = pendingRows.Count > 0 ? (IEnumerable)pendingRows : new[] { new { Label = "Nothing waiting.", Value = "" } };
            }
            catch
            {
                // Offline, the last 100 synced orders are filtered to pending, in-process and
                // received statuses; _pendingCount stays zero on this path.
                var cachedPending = session.Db.ListSyncedOrders(100)
                    .Where(o => o.Status is "pending" or "in_process" or "received")
                    .Take(8)
                    .Select(o => new { Label = o.OrderNumber + " · " + o.PatientName, Value = o.Status })
                    .ToList();
                PendingList.ItemsSource = cachedPending.Count > 0 ? (IEnumerable)cachedPending : new[] { new { Label = "No cached pending orders (sync when online).", Value = "" } };
            }
        }

        if (session.HasPermission("finance.report.view") || session.HasPermission("payment.collect"))
        {
            try
            {
                var data = await session.Api.GetJsonAsync("api/v1/finance/invoices").ConfigureAwait(true);
                // Only invoices with a positive balance count as open; _openBillCount is their
                // full number, taken before the eight-row cut.
                var invoices = LabJson.Array(data, "invoices").Where(i => LabJson.Int(i, "balance_paisa") > 0).ToList();
                _openBillCount = invoices.Count;
                var billRows = invoices.Take(8)
                    .Select(i => new { Label = LabJson.Text(i, "invoice_number") + " · " + LabJson.Text(i, "patient_name"), Value = LabFormat.Rupees(LabJson.Int(i, "balance_paisa")) })
                    .ToList();
                BillsList.ItemsSource = billRows.Count > 0 ? (IEnumerable)billRows : new[] { new { Label = "No open bills.", Value = "" } };
            }
            catch
            {
                // No local cache is used here, and _openBillCount stays zero.
                BillsList.ItemsSource = new[] { new { Label = "Could not load invoices.", Value = "" } };
            }
        }

        // True only when the statement call succeeded with no usable sections; the two counts then
        // form the bars, e.g. 5 pending orders and 3 open bills give two bars of 5 and 3.
        if (fallbackBars)
        {
            sections.Add(("Pending", _pendingCount));
            sections.Add(("Open bills", _openBillCount));
            DashboardCharts.DrawBars(WorkChart, sections);
        }
    }

    /// <summary>
    /// Appends one card to TilesPanel with a grey title, a large value line and a small wrapping
    /// note; callers clear the panel first.
    /// </summary>
    private void AddTile(string title, string value, string note)
    {
        var border = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(12),
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 231, 236)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 12, 12)
        };

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title, Foreground = new SolidColorBrush(Color.FromRgb(102, 112, 133)) });
        panel.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 6, 0, 0)
        });
        panel.Children.Add(new TextBlock { Text = note, FontSize = 12, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap });

        border.Child = panel;
        TilesPanel.Children.Add(border);
    }
}

/*
 * Fills the orders grid from the server's order list and falls back to orders stored in the local
 * database when the request throws. Selecting a row loads that order's detail into DetailBox, from
 * the server or from the stored payload. The online path also records the order's invoice id in
 * _lastInvoiceId, which the receipt button reads. Both handlers share _rows, which is bound to the
 * grid, and _lastInvoiceId.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Valnoro.Desktop.Services;

namespace Valnoro.Desktop.Views;

public partial class OrdersView : UserControl, IRefreshableView
{
    /// <summary>
    /// Bound to OrdersGrid in the constructor, so adding or clearing rows updates the grid
    /// directly.
    /// </summary>
    private readonly ObservableCollection<OrderRow> _rows = new();
    /// <summary>
    /// Zero means no printable invoice; it is reset on each new selection and set only by a
    /// successful online detail load.
    /// </summary>
    private int _lastInvoiceId;

    public OrdersView()
    {
        InitializeComponent();
        OrdersGrid.ItemsSource = _rows;
    }

    /// <summary>
    /// Lets the host reload the list through IRefreshableView, the same path as the Refresh button.
    /// </summary>
    public Task RefreshAsync() => LoadOrdersAsync();

    private async void Refresh_OnClick(object sender, RoutedEventArgs e) => await LoadOrdersAsync();

    private async Task LoadOrdersAsync()
    {
        // Cleared before the request, so a failed request shows only the local rows rather than a
        // mix.
        _rows.Clear();
        try
        {
            var root = await AppSession.Current.Api.GetJsonAsync("api/v1/orders");
            foreach (var d in LabJson.Array(root, "orders"))
            {
                _rows.Add(new OrderRow(
                    LabJson.Int(d, "id"),
                    LabJson.Text(d, "order_number"),
                    LabJson.PatientName(d),
                    LabJson.Text(d, "status"),
                    LabJson.Text(d, "ordered_at")));
            }
        }
        catch
        {
            // Any exception from the online request, not only network errors, leads to this local
            // listing.
            var local = AppSession.Current.Db.ListSyncedOrders(100);
            foreach (var o in local)
            {
                // Stays empty when the stored payload is not valid JSON, so the row still appears
                // with a blank date.
                var orderedAt = "";
                try
                {
                    using var doc = JsonDocument.Parse(o.PayloadJson);
                    orderedAt = LabJson.Text(doc.RootElement, "ordered_at");
                }
                catch (JsonException)
                {
                }

                _rows.Add(new OrderRow(o.ServerId, o.OrderNumber, o.PatientName, o.Status, orderedAt));
            }
        }
    }

    private async void OrdersGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (OrdersGrid.SelectedItem is not OrderRow row) return;
        // Reset before awaiting, so a selection with no invoice, or one served from the local
        // cache, cannot print the previous order's receipt.
        _lastInvoiceId = 0;
        try
        {
            var root = await AppSession.Current.Api.GetJsonAsync($"api/v1/orders/{row.Id}");
            // Another order was picked while this one loaded; its own detail and invoice follow.
            if (OrdersGrid.SelectedItem != row) return;
            DetailBox.Text = OrderDetailFormatter.Format(root);
            // An invoice that is absent, null or not a JSON object leaves _lastInvoiceId at 0.
            if (root.TryGetProperty("order", out var order)
                && order.TryGetProperty("invoice", out var inv)
                && inv.ValueKind == JsonValueKind.Object)
            {
                _lastInvoiceId = LabJson.Int(inv, "id");
            }
        }
        catch
        {
            if (OrdersGrid.SelectedItem != row) return;
            // Matches on the server id, which is the Id the offline rows were built with.
            var local = AppSession.Current.Db.ListSyncedOrders(100).FirstOrDefault(o => o.ServerId == row.Id);
            if (local is null)
            {
                DetailBox.Text = "Offline — order detail not cached. Sync when online.";
                return;
            }

            try
            {
                using var doc = JsonDocument.Parse(local.PayloadJson);
                DetailBox.Text = OrderDetailFormatter.Format(doc.RootElement);
            }
            catch (JsonException)
            {
                // A stored payload that is not valid JSON shows as no cached detail.
                DetailBox.Text = "Offline — order detail not cached. Sync when online.";
            }
        }
    }

    private async void PrintReceipt_OnClick(object sender, RoutedEventArgs e)
    {
        // Also catches ids below 1 read from the server, not just the reset value.
        if (_lastInvoiceId < 1)
        {
            MessageBox.Show("Select an order that has an invoice.", "Receipt", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            await DocumentService.PrintReceiptAsync(AppSession.Current.Api, _lastInvoiceId);
        }
        catch (Exception ex)
        {
            // Any failure from printing is shown as its message rather than raised from this async
            // void handler.
            MessageBox.Show(ex.Message, "Receipt", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Id holds the server's order id in both online and offline rows, and the detail request uses
    /// it.
    /// </summary>
    private sealed record OrderRow(int Id, string OrderNumber, string Patient, string Status, string OrderedAt);
}

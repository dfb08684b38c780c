/*
 * Lists pending orders in a grid: each refresh empties the bound row collection, requests pending
 * orders from the API, and adds one row per returned order.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Controls;
using Valnoro.Desktop.Services;

namespace Valnoro.Desktop.Views;

public partial class PendingView : UserControl, IRefreshableView
{
    private readonly ObservableCollection<Row> _rows = new();
    public PendingView()
    {
        InitializeComponent();
        // Bound once, so later Clear and Add calls update the grid directly.
        Grid.ItemsSource = _rows;
    }

    public async Task RefreshAsync()
    {
        // Cleared before the request, so old rows disappear while it runs.
        _rows.Clear();
        var data = await AppSession.Current.Api.GetJsonAsync("api/v1/orders?pending=1");
        foreach (var o in LabJson.Array(data, "orders"))
        {
            _rows.Add(new Row(LabJson.Text(o, "order_number"), LabJson.PatientName(o), LabJson.Text(o, "status")));
        }
    }

    private sealed record Row(string OrderNumber, string Patient, string Status);
}

/*
 * Shows the lab test catalogue in a grid bound to an observable list of TestRow items, refilled on
 * every RefreshAsync. Tests come from the API when possible, otherwise from the local database
 * without report templates. Price and template edits run through row buttons. Each checks the
 * catalog.manage permission, posts the change to the API, and only after success updates the row
 * the grid shows.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Valnoro.Desktop.Services;

namespace Valnoro.Desktop.Views;

public partial class TestsView : UserControl, IRefreshableView
{
    /// <summary>
    /// Grid row; only PriceRs raises change notifications, so the grid sees prices rewritten by
    /// SetPricePaisa, while TemplateHtml changes are kept silently for the next edit.
    /// </summary>
    public sealed class TestRow : INotifyPropertyChanged
    {
        private string _priceRs;

        public TestRow(int id, string code, string name, string category, int pricePaisa, string templateHtml)
        {
            Id = id;
            Code = code;
            Name = name;
            Category = category;
            // Paisa become a rupee string with up to two decimals and an invariant dot: 12345
            // gives "123.45", 12350 gives "123.5" and 12300 gives "123".
            _priceRs = (pricePaisa / 100m).ToString("0.##", CultureInfo.InvariantCulture);
            TemplateHtml = templateHtml;
        }

        public int Id { get; }
        public string Code { get; }
        public string Name { get; }
        public string Category { get; }
        public string PriceRs
        {
            get => _priceRs;
            set
            {
                _priceRs = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PriceRs)));
            }
        }

        public string TemplateHtml { get; set; }

        public void SetPricePaisa(int paisa)
        {
            PriceRs = (paisa / 100m).ToString("0.##", CultureInfo.InvariantCulture);
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    private readonly ObservableCollection<TestRow> _rows = new();

    public TestsView()
    {
        InitializeComponent();
        Grid.ItemsSource = _rows;
    }

    public async Task RefreshAsync()
    {
        // The list is cleared first; users with neither catalog.manage nor order.create see an
        // empty grid, and no request is sent.
        _rows.Clear();
        if (!AppSession.Current.HasPermission("catalog.manage")
            && !AppSession.Current.HasPermission("order.create"))
        {
            return;
        }

        try
        {
            var response = await AppSession.Current.Api.GetJsonAsync("api/v1/laboratory-tests");
            foreach (var test in LabJson.Array(response, "tests")
                .Select(x => new
                {
                    Id = LabJson.Int(x, "id"),
                    Code = LabJson.Text(x, "code"),
                    Name = LabJson.Text(x, "name"),
                    Category = LabJson.Text(x, "category_name"),
                    Price = LabJson.Int(x, "price_paisa"),
                    TemplateHtml = x.TryGetProperty("report", out var report) && report.ValueKind != JsonValueKind.Null
                        ? LabJson.Text(report, "html")
                        : ""
                }))
            {
                _rows.Add(new TestRow(test.Id, test.Code, test.Name, test.Category, test.Price, test.TemplateHtml));
            }
        }
        catch
        {
            foreach (var test in AppSession.Current.Db.ListActiveTests())
            {
                _rows.Add(new TestRow(test.Id, test.Code, test.Name, test.CategoryName, test.PricePaisa, ""));
            }
        }
    }

    private async void SavePrice_OnClick(object sender, RoutedEventArgs e)
    {
        // Checked again here because the list is also shown to users who hold only order.create.
        if (!AppSession.Current.HasPermission("catalog.manage"))
        {
            MessageBox.Show("You need catalog.manage to change prices.", "Tests", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if ((sender as Button)?.DataContext is not TestRow row)
        {
            return;
        }

        // Invariant parsing after removing commas accepts "1,250.50" as 1250.50; if that fails,
        // the original text is parsed in the current culture.
        if (!decimal.TryParse(row.PriceRs.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var rs)
            && !decimal.TryParse(row.PriceRs, out rs))
        {
            MessageBox.Show("Enter a valid price in rupees.", "Tests", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The value is rounded to whole paisa, midpoints away from zero: 12.345 gives 1234.5,
            // which becomes 1235. A price too large for whole paisa is refused below.
            var paisa = (int)Math.Round(rs * 100m, MidpointRounding.AwayFromZero);
            await AppSession.Current.Api.PostJsonAsync(
                "api/v1/laboratory-tests/" + row.Id + "/price",
                new { price_paisa = paisa });
            // The row is reformatted from the saved paisa only after the post succeeds, so the
            // input "12.345" is then shown as "12.35".
            row.SetPricePaisa(paisa);
            MessageBox.Show("Price saved.", "Tests", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Not saved", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void EditTemplate_OnClick(object sender, RoutedEventArgs e)
    {
        if (!AppSession.Current.HasPermission("catalog.manage"))
        {
            MessageBox.Show("You need catalog.manage to edit templates.", "Tests", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if ((sender as Button)?.DataContext is not TestRow row)
        {
            return;
        }

        // Setting Owner to this view's window keeps the dialog modal over that window.
        var dialog = new TestTemplateDialog(row.Code + " · " + row.Name, row.TemplateHtml)
        {
            Owner = Window.GetWindow(this)
        };
        // Only Save sets DialogResult to true; closing the dialog any other way posts nothing.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            await AppSession.Current.Api.PostJsonAsync(
                "api/v1/laboratory-tests/" + row.Id + "/report",
                new { report_html = dialog.Html });
            // The row keeps the new HTML only after the server has accepted it, so a failed save
            // leaves the previous template for the next edit.
            row.TemplateHtml = dialog.Html;
            MessageBox.Show("Template saved.", "Tests", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Not saved", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}

/*
 * Searches patients on the server as the user types, after a pause, and falls back to the local
 * database search when the request throws. A counter stamps each search so a reply that arrives
 * after a newer search has started is dropped. Adding a patient opens the register dialog, hands
 * its Body to the offline write service, then reruns the current search.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Valnoro.Desktop.Services;

namespace Valnoro.Desktop.Views;

public partial class PatientsView : UserControl, IRefreshableView
{
    private readonly ObservableCollection<Row> _rows = new();
    /// <summary>
    /// Created lazily on the first keystroke and reused after that.
    /// </summary>
    private DispatcherTimer? _searchTimer;
    /// <summary>
    /// Each search takes the next value; only the search holding the latest value may fill the
    /// grid.
    /// </summary>
    private int _searchNumber;

    public PatientsView()
    {
        InitializeComponent();
        Grid.ItemsSource = _rows;
        SearchBox.TextChanged += (_, _) =>
        {
            // Stopping and restarting on every keystroke means the tick fires only 350 ms after
            // the last change.
            _searchTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            _searchTimer.Stop();
            // Removing before adding keeps exactly one handler attached however many keystrokes
            // arrive.
            _searchTimer.Tick -= SearchTimer_OnTick;
            _searchTimer.Tick += SearchTimer_OnTick;
            _searchTimer.Start();
        };
    }

    private async void SearchTimer_OnTick(object? sender, EventArgs e)
    {
        // DispatcherTimer repeats, so it is stopped here to run one search per pause.
        _searchTimer?.Stop();
        await SearchAsync(SearchBox.Text.Trim());
    }

    /// <summary>
    /// Passes an empty query, so the request is sent with a blank q value.
    /// </summary>
    public Task RefreshAsync() => SearchAsync(string.Empty);

    private async void Search_OnClick(object sender, RoutedEventArgs e) => await SearchAsync(SearchBox.Text.Trim());

    private async Task SearchAsync(string query)
    {
        // A search that a newer one overtook while it waited adds nothing.
        var number = ++_searchNumber;
        _rows.Clear();
        try
        {
            // EscapeDataString percent-encodes the query, so spaces or ampersands cannot break the
            // query string.
            var root = await AppSession.Current.Api.GetJsonAsync($"api/v1/patients?q={Uri.EscapeDataString(query)}");
            if (number != _searchNumber) return;
            foreach (var d in LabJson.Array(root, "patients"))
                _rows.Add(new Row(LabJson.Text(d, "mr_id"), LabJson.Text(d, "full_name"), LabJson.Text(d, "gender"), LabJson.Text(d, "city")));
        }
        catch
        {
            if (number != _searchNumber) return;
            var rows = AppSession.Current.Db.SearchPatients(query);
            foreach (var p in rows)
                _rows.Add(new Row(p.MrId, p.FullName, p.Gender, p.City ?? ""));
        }
    }

    private async void Add_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new PatientRegisterDialog { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        var result = await OfflineWriteService.RegisterPatientPreferOnlineAsync(dialog.Body);
        // Reruns with the current search text so the new patient can appear if it matches.
        await SearchAsync(SearchBox.Text.Trim());
        // Not awaited, so the message below shows without waiting for the push.
        OfflineWriteService.TryPushIfOnlineAsync();

        // A missing or non-positive server id means the patient was not registered online.
        if (result.ServerPatientId is null or < 1)
            MessageBox.Show("Patient saved on this PC. It will upload when you are online.", "Patients", MessageBoxButton.OK, MessageBoxImage.Information);
        else
            MessageBox.Show("Patient registered.", "Patients", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private sealed record Row(string MrId, string Name, string Gender, string City);
}

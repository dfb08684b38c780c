/*
 * Shows the lab's doctors by name, loading them from the server and copying each one with a
 * positive id into the local database, or listing the local copies when the request fails. Saving
 * a name records it through OfflineWriteService, reloads the list, then starts a background push
 * without waiting for it.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Valnoro.Desktop.Services;

namespace Valnoro.Desktop.Views;

public partial class DoctorsView : UserControl, IRefreshableView
{
    private sealed record Row(string Name);
    /// <summary>
    /// Bound once as the grid's source in the constructor, so LoadAsync updates the grid just by
    /// clearing and adding rows.
    /// </summary>
    private readonly ObservableCollection<Row> _rows = new();

    public DoctorsView()
    {
        InitializeComponent();
        Grid.ItemsSource = _rows;
    }

    public async Task RefreshAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        // The list is cleared before the try, and again in the fallback, so cached doctors never
        // follow a partly filled server list.
        _rows.Clear();
        try
        {
            var data = await AppSession.Current.Api.GetJsonAsync("api/v1/doctors").ConfigureAwait(true);
            foreach (var d in LabJson.Array(data, "doctors"))
            {
                var id = LabJson.Int(d, "id");
                var name = LabJson.Text(d, "full_name");
                // Doctors without a positive id are still listed but not cached.
                if (id > 0)
                {
                    AppSession.Current.Db.UpsertDoctorFromServer(id, name, "active");
                }
                _rows.Add(new Row(name));
            }
        }
        catch
        {
            // Cached doctors when offline.
            _rows.Clear();
            foreach (var d in AppSession.Current.Db.ListDoctors(""))
            {
                _rows.Add(new Row(d.FullName));
            }
        }
    }

    private async void Save_OnClick(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        if (name == "")
        {
            // A blank or whitespace-only name is ignored with no message.
            return;
        }
        await OfflineWriteService.RememberDoctorPreferOnlineAsync(name).ConfigureAwait(true);
        NameBox.Text = "";
        await LoadAsync();
        // Fire-and-forget: the confirmation box shows without waiting for the push to finish.
        _ = OfflineWriteService.TryPushIfOnlineAsync();
        MessageBox.Show("Doctor saved on this PC (syncs when online).", "Doctors", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}

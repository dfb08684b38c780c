/*
 * Shows local offline state: the pending-upload count, free disk space on the local application
 * data folder, and the device id. It also offers local cleanup, a workspace sync run through the
 * main window, and a way to open the web portal in the default browser.
 */
using System.Windows;
using System.Windows.Controls;
using Valnoro.ApiClient;
using Valnoro.Desktop.Services;

namespace Valnoro.Desktop.Views;

public partial class SettingsView : UserControl, IRefreshableView
{
    public SettingsView()
    {
        InitializeComponent();
    }

    public Task RefreshAsync()
    {
        var session = AppSession.Current;
        var avail = DiskMaintenance.FormatBytes(
            DiskMaintenance.GetAvailableBytes(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
        OfflineText.Text = $"Pending upload: {session.Db.PendingOutboxCount()}\n" +
                           $"Disk: {avail}\n" +
                           $"Device: {session.DeviceUuid}";
        return Task.CompletedTask;
    }

    private void Cleanup_OnClick(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(AppSession.RunLocalCleanup(), "Cleanup", MessageBoxButton.OK, MessageBoxImage.Information);
        // Redraws the counts after cleanup; the returned task is discarded because RefreshAsync
        // finishes synchronously.
        _ = RefreshAsync();
    }

    private async void Sync_OnClick(object sender, RoutedEventArgs e)
    {
        var shell = Window.GetWindow(this) as MainWindow;
        // Sync runs only when this view is hosted in a MainWindow; otherwise the click does
        // nothing.
        if (shell != null)
        {
            await shell.RunBusyAsync("Syncing…", () => shell.RefreshWorkspaceAsync());
            await RefreshAsync();
        }
    }

    private void Portal_OnClick(object sender, RoutedEventArgs e)
    {
        // The trailing slash is trimmed so the appended path does not produce a double slash.
        var url = ValnoroApiClient.DefaultBaseUrl().TrimEnd('/') + "/lab/home.html";
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }
}

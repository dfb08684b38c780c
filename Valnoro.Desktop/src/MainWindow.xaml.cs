/*
 * Hosts the laboratory shell after sign-in: a sidebar built from the session's permissions, a
 * branch picker, a page area and a licence line. On load it fills the header and branch list,
 * shows the dashboard and starts a five-minute timer that refreshes the token and entitlement; any
 * load failure sends the user back to a new LoginWindow. Navigate creates each page once, caches
 * it by key, and asks pages that implement IRefreshableView to refresh without waiting.
 * RunBusyAsync wraps user actions in a busy overlay and turns their exceptions into warnings, with
 * a special message for a full disk.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Valnoro.ApiClient;
using Valnoro.Core;
using Valnoro.Desktop.Services;
using Valnoro.Desktop.Views;
using Valnoro.Data;

namespace Valnoro.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// One view per navigation key, kept for the window's lifetime so a page keeps its state
    /// between visits.
    /// </summary>
    private readonly Dictionary<string, UserControl> _pages = new();
    /// <summary>
    /// Rebuilt by BuildNav; SetActiveNav restyles only the buttons held here.
    /// </summary>
    private readonly Dictionary<string, Button> _navButtons = new();
    /// <summary>
    /// Stopped on sign-out so no background refresh runs against a closing session.
    /// </summary>
    private DispatcherTimer? _licenseTimer;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) => await OnLoadedAsync();
    }

    private async Task OnLoadedAsync()
    {
        try
        {
            await OnLoadedCoreAsync();
        }
        catch (Exception ex)
        {
            // ApiException supplies its own user-facing text; other exceptions show their raw
            // message.
            var message = ex is ApiException api ? api.DisplayMessage : ex.Message;
            MessageBox.Show(
                "The laboratory window could not open.\n\n" + message,
                "Valnoro",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // The login window is shown before this one closes, so a window stays open and the
            // app does not shut down.
            var login = new LoginWindow();
            Application.Current.MainWindow = login;
            login.Show();
            Close();
        }
    }

    private async Task OnLoadedCoreAsync()
    {
        // Reads the session that SignInAsync or the offline resume set up before this window was
        // created.
        var session = AppSession.Current;
        LabNameText.Text = session.LaboratoryName;
        UserNameText.Text = session.UserName;
        Title = $"{session.LaboratoryName} — Valnoro";

        BranchCombo.DisplayMemberPath = nameof(BranchRow.Name);
        BranchCombo.ItemsSource = session.Db.ListActiveBranches();
        // The session's branch is chosen by id; if it is not among the active branches, nothing is
        // selected. With no branch id, the first active branch is selected.
        if (session.BranchId > 0)
        {
            foreach (var item in BranchCombo.Items)
            {
                if (item is BranchRow branch && branch.Id == session.BranchId)
                {
                    BranchCombo.SelectedItem = item;
                    break;
                }
            }
        }
        else if (BranchCombo.Items.Count > 0)
        {
            BranchCombo.SelectedIndex = 0;
        }

        // BuildNav must run before Navigate, or SetActiveNav would find no dashboard button to
        // highlight.
        BuildNav();
        Navigate("dashboard");
        UpdateLicenseText();

        // A DispatcherTimer ticks on the UI thread, so the refresh may touch controls directly.
        _licenseTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        _licenseTimer.Tick += async (_, _) => await BackgroundRefreshAsync();
        _licenseTimer.Start();

        // Runs once now instead of waiting five minutes for the first tick; its failures are
        // swallowed inside.
        await BackgroundRefreshAsync();
    }

    /// <summary>
    /// Dashboard and Settings always appear; the other entries depend on permissions. For example,
    /// a user with only order.view gets Orders, Enter results and Doctors, but not POS or Tests
    /// &amp; prices.
    /// </summary>
    private void BuildNav()
    {
        NavPanel.Children.Clear();
        _navButtons.Clear();
        var session = AppSession.Current;

        AddNav("dashboard", "Dashboard", true);
        if (session.HasPermission("order.create"))
            AddNav("pos", "New sale (POS)", true);
        if (session.HasPermission("order.view"))
        {
            AddNav("orders", "Orders");
            AddNav("pending", "Enter results");
        }
        if (session.HasPermission("patient.view"))
            AddNav("patients", "Patients");
        if (session.HasPermission("order.create") || session.HasPermission("order.view"))
            AddNav("doctors", "Doctors");
        if (session.HasPermission("catalog.manage") ||
            session.HasPermission("order.create"))
            AddNav("tests", "Tests & prices");
        if (session.HasPermission("report.view"))
            AddNav("reports", "Reports");
        if (session.HasPermission("finance.report.view"))
            AddNav("statement", "Statement");
        AddNav("settings", "Settings");
    }

    private void AddNav(string key, string label, bool active = false)
    {
        var button = new Button
        {
            Content = label,
            Tag = key,
            Style = (Style)FindResource("SidebarNavButton"),
            Margin = new Thickness(0, 0, 0, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Each button's lambda captures its own key.
        button.Click += (_, _) => Navigate(key);
        _navButtons[key] = button;
        NavPanel.Children.Add(button);
    }

    private void SetActiveNav(string key)
    {
        foreach (var pair in _navButtons)
        {
            pair.Value.Style = pair.Key == key
                ? (Style)FindResource("SidebarNavActive")
                : (Style)FindResource("SidebarNavButton");
        }
    }

    /// <summary>
    /// Navigate itself checks no permission. An unknown key titles the page "Valnoro" and caches a
    /// DashboardView under that key.
    /// </summary>
    public void Navigate(string key)
    {
        SetActiveNav(key);
        PageTitle.Text = key switch
        {
            "dashboard" => "Dashboard",
            "pos" => "New sale",
            "orders" => "Orders",
            "pending" => "Enter results",
            "patients" => "Patients",
            "doctors" => "Doctors",
            "tests" => "Tests & prices",
            "reports" => "Reports",
            "statement" => "Today’s statement",
            "settings" => "Settings",
            _ => "Valnoro"
        };
        PageSubtitle.Text = key switch
        {
            "dashboard" => "Today at a glance — money, queue, and open bills.",
            "pos" => "Search tests, build the cart, and take payment.",
            "orders" => "Browse orders and reprint receipts.",
            "pending" => "Visual result entry with live report preview.",
            "patients" => "Search and register patients.",
            "doctors" => "Referring doctors for orders.",
            "tests" => "Catalog and pricing from the server.",
            "reports" => "Compiled HTML preview, print, and PDF.",
            "statement" => "Cash drawer and billing summary.",
            "settings" => "Sync and open advanced tools in the browser.",
            _ => ""
        };

        // First visit to a key constructs its view; later visits reuse the cached one.
        if (!_pages.TryGetValue(key, out var page))
        {
            page = key switch
            {
                "dashboard" => new DashboardView(),
                "pos" => new PosView(),
                "orders" => new OrdersView(),
                "pending" => new PendingResultsView(),
                "patients" => new PatientsView(),
                "doctors" => new DoctorsView(),
                "tests" => new TestsView(),
                "reports" => new ReportsView(),
                "statement" => new StatementView(),
                "settings" => new SettingsView(),
                _ => new DashboardView()
            };
            _pages[key] = page;
        }

        PageHost.Content = page;

        if (page is IRefreshableView refreshable)
        {
            // Not awaited, so navigation returns at once; SafeRefreshPageAsync shows any failure
            // as a warning.
            _ = SafeRefreshPageAsync(refreshable);
        }
    }

    private static async Task SafeRefreshPageAsync(IRefreshableView view)
    {
        try
        {
            await view.RefreshAsync();
        }
        catch (Exception ex)
        {
            var message = ex is ApiException api ? api.DisplayMessage : ex.Message;
            MessageBox.Show(
                "This page could not refresh from the server.\n\n" + message,
                "Valnoro",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Keeps the chosen branch in the session and, when a vault entry exists for this lab, re-saves
    /// it with its refresh token and the new branch id.
    /// </summary>
    private void BranchCombo_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (BranchCombo.SelectedItem is BranchRow row)
        {
            // If a vault entry exists for this lab, it is re-saved with its refresh token and
            // the new branch id, so the branch is kept for next time.
            AppSession.Current.BranchId = row.Id;
            var saved = SessionVault.Load(AppSession.Current.LaboratoryId);
            if (saved != null)
            {
                SessionVault.Save(AppSession.Current.LaboratoryId, saved.Value.RefreshToken, row.Id);
            }
        }
    }

    private async void Sync_OnClick(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync("Syncing with server…", async () =>
        {
            await RefreshWorkspaceAsync();
        });
    }

    /// <summary>
    /// Syncs first because permissions, profile and branches may change, then rebuilds the sidebar
    /// and re-highlights the cached page now on screen; if no cached page matches, the default pair
    /// has a null key and "dashboard" is used. Unlike Navigate, the page refresh here is awaited,
    /// so its errors reach RunBusyAsync.
    /// </summary>
    public async Task RefreshWorkspaceAsync()
    {
        await AppSession.Current.SyncNowAsync();
        // The profile may have been loaded only now, e.g. for a session reopened offline.
        UserNameText.Text = AppSession.Current.UserName;
        BuildNav();
        SetActiveNav(_pages.FirstOrDefault(p => p.Value == PageHost.Content).Key ?? "dashboard");
        BranchCombo.ItemsSource = AppSession.Current.Db.ListActiveBranches();
        UpdateLicenseText();
        if (PageHost.Content is IRefreshableView refreshable)
        {
            await refreshable.RefreshAsync();
        }
    }

    private async void SignOut_OnClick(object sender, RoutedEventArgs e)
    {
        _licenseTimer?.Stop();
        await RunBusyAsync("Signing out…", async () =>
        {
            // A failed server logout is ignored so the local sign-out still runs.
            try { await AppSession.Current.Api.LogoutAsync(); } catch { }
            AppSession.Current.SignOutLocal();
        });

        // Reached even if SignOutLocal throws, because RunBusyAsync catches and reports the error.
        var login = new LoginWindow();
        login.Show();
        Close();
        Application.Current.MainWindow = login;
    }

    /// <summary>
    /// Every failure, such as being offline or holding an expired token, is swallowed, and the
    /// licence line is redrawn from the gate's existing state.
    /// </summary>
    private async Task BackgroundRefreshAsync()
    {
        try
        {
            await AppSession.Current.TryRefreshTokenAsync();
            var entitlement = await AppSession.Current.Api.FetchEntitlementAsync();
            // The gate is updated before the snapshot is stored and before the text is recomputed.
            AppSession.Current.Gate.Apply(entitlement);
            AppSession.Current.PersistLicenseSnapshot(entitlement);
            UpdateLicenseText();
        }
        catch
        {
            UpdateLicenseText();
        }
    }

    private void UpdateLicenseText()
    {
        var reason = AppSession.Current.Gate.Evaluate(DateTime.UtcNow);
        LicenseText.Text = EntitlementGate.Describe(reason);

        // For example, 3 pending entries append " · 3 change(s) waiting to upload." to the licence
        // text.
        var pending = AppSession.Current.Db.PendingOutboxCount();
        if (pending > 0)
        {
            LicenseText.Text += $" · {pending} change(s) waiting to upload.";
        }
    }

    /// <summary>
    /// Exceptions from the action are shown and not rethrown, so the caller continues after a
    /// failure; the overlay is hidden in every case.
    /// </summary>
    public async Task RunBusyAsync(string message, Func<Task> action)
    {
        BusyText.Text = message;
        BusyOverlay.Visibility = Visibility.Visible;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            var text = ex is ApiException api ? api.DisplayMessage : ex.Message;
            // A full-disk error replaces the message with the disk-space help text.
            if (DiskMaintenance.IsDiskFullError(ex))
            {
                text = DiskMaintenance.DiskFullHelpMessage();
            }

            MessageBox.Show(
                text,
                "Valnoro",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            BusyOverlay.Visibility = Visibility.Collapsed;
        }
    }
}

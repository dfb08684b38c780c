/*
 * Signs a user in to a laboratory workspace and then replaces this window with MainWindow. On load
 * it tries to resume a session offline; otherwise SignIn_OnClick logs in, and when the server asks
 * for a workspace choice it lists only laboratory memberships and keeps a selection token, so the
 * next click selects that workspace instead of logging in again. Both sign-in paths end in
 * OpenShellAsync, which stores the refresh token, starts the app session and swaps the
 * application's main window.
 */
using System.Windows;
using Valnoro.ApiClient;
using Valnoro.Core;
using Valnoro.Desktop.Services;

namespace Valnoro.Desktop;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Created on the first sign-in click with that click's base URL and reused by later clicks.
    /// </summary>
    private ValnoroApiClient? _api;
    /// <summary>
    /// Set only after a login that requires a workspace choice; cleared by any failed click or any
    /// edit to the email.
    /// </summary>
    private string? _selectionToken;

    public LoginWindow()
    {
        InitializeComponent();
        EmailBox.Text = DesktopSettings.LoadLastEmail();
        // A workspace choice belongs to the email that signed in, so editing it signs in afresh.
        EmailBox.TextChanged += (_, _) => _selectionToken = null;
        // TryOfflineResumeAsync catches every exception itself, so this handler never throws.
        Loaded += async (_, _) => await TryOfflineResumeAsync();
    }

    private async Task TryOfflineResumeAsync()
    {
        try
        {
            var baseUrl = ApiBaseUrl.Normalize(LoadApiBase());
            var session = await AppSession.TryResumeOfflineAsync(baseUrl);
            // No resumable session: the window stays open for an online sign-in.
            if (session == null)
            {
                return;
            }

            var main = new MainWindow();
            // MainWindow is made the application's main window before this window closes.
            Application.Current.MainWindow = main;
            main.Show();
            Close();
        }
        catch
        {
            // Stay on login — user can sign in online.
        }
    }

    public void PrefillEmail(string email)
    {
        if (!string.IsNullOrWhiteSpace(email))
        {
            EmailBox.Text = email.Trim();
        }
    }

    private void Register_OnClick(object sender, RoutedEventArgs e)
    {
        var register = new RegisterWindow
        {
            Owner = this,
            PrefillAdminEmail = EmailBox.Text.Trim()
        };
        register.ShowDialog();
    }

    private async void SignIn_OnClick(object sender, RoutedEventArgs e)
    {
        ErrorPanel.Visibility = Visibility.Collapsed;
        SignInButton.IsEnabled = false;
        StatusText.Text = "Signing in…";

        try
        {
            var baseUrl = ApiBaseUrl.Normalize(LoadApiBase());
            DesktopSettings.SaveLastEmail(EmailBox.Text.Trim());
            _api ??= new ValnoroApiClient(baseUrl);

            // Both conditions are required: a token with a hidden panel falls through to a fresh
            // login.
            if (_selectionToken != null && WorkspacePanel.Visibility == Visibility.Visible)
            {
                var chosen = WorkspaceCombo.SelectedItem as MembershipChoice;
                // Repeats the filter used to fill the combo: only a laboratory membership with a
                // positive laboratory id may be opened.
                if (chosen == null ||
                    chosen.MembershipType != "laboratory" ||
                    chosen.LaboratoryId is not > 0)
                {
                    throw new InvalidOperationException("Choose a laboratory workspace.");
                }

                // Exchanges the selection token and the chosen membership for a full login result.
                var selected = await _api.SelectWorkspaceAsync(
                    _selectionToken,
                    chosen.MembershipType,
                    chosen.MembershipId);
                await OpenShellAsync(baseUrl, selected);
                return;
            }

            var result = await _api.LoginAsync(EmailBox.Text.Trim(), PasswordBox.Password);
            if (result.SelectionRequired)
            {
                // While the panel is visible, every later click takes the selection path above,
                // until a failed click or an edited email clears the token.
                _selectionToken = result.SelectionToken;
                // Platform-only memberships are dropped; the combo preselects the first remaining
                // lab.
                var labs = result.Memberships
                    .Where(m => m.MembershipType == "laboratory" &&
                                m.LaboratoryId is > 0)
                    .ToList();
                if (labs.Count == 0)
                {
                    throw new InvalidOperationException(
                        "The desktop app requires a laboratory workspace. Choose a lab account, not platform-only access.");
                }

                WorkspaceCombo.ItemsSource = labs;
                WorkspaceCombo.SelectedIndex = 0;
                WorkspacePanel.Visibility = Visibility.Visible;
                SignInButton.Content = "Continue";
                StatusText.Text = "Pick the laboratory you want to open.";
                return;
            }

            await OpenShellAsync(baseUrl, result);
        }
        catch (Exception ex)
        {
            var message = ex is ApiException api ? api.DisplayMessage : ex.Message;
            // An expired or used selection token is not retried; the next click signs in again.
            _selectionToken = null;
            ErrorText.Text = message;
            ErrorPanel.Visibility = Visibility.Visible;
            StatusText.Text = "";
        }
        finally
        {
            // Runs on every outcome, including the early returns, so the button never stays
            // disabled.
            SignInButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Saves the refresh token for the laboratory only when both a token and a positive laboratory
    /// id exist, starts the app session, then shows MainWindow and closes the window that was main
    /// before. The ReferenceEquals check keeps the newly shown window from being closed.
    /// </summary>
    private static async Task OpenShellAsync(string baseUrl, LoginResult login)
    {
        if (!string.IsNullOrEmpty(login.RefreshToken) &&
            login.LaboratoryId is > 0)
        {
            // Saved here without a branch id; MainWindow re-saves the entry with one when the
            // branch changes.
            SessionVault.Save(login.LaboratoryId.Value, login.RefreshToken);
        }

        await AppSession.SignInAsync(baseUrl, login);

        var main = new MainWindow();
        var previous = Application.Current.MainWindow;
        Application.Current.MainWindow = main;
        main.Show();
        if (previous != null && !ReferenceEquals(previous, main))
        {
            previous.Close();
        }
    }

    private static string LoadApiBase()
    {
        return DesktopSettings.LoadApiBase();
    }
}

/*
 * Lets a user create a laboratory account: on load it fetches the public packages into the combo
 * box, and on submit it checks the form, sends one registration request and closes. OnLoadedAsync
 * has to run before a submit can work, because it creates the API client kept in _api and fills
 * the package list, and the submit button stays disabled until it finishes. Errors from either
 * step go to the error panel, using the API's display message when the exception is an
 * ApiException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Valnoro.ApiClient;
using Valnoro.Desktop.Services;

namespace Valnoro.Desktop;

public partial class RegisterWindow : Window
{
    /// <summary>
    /// Created in OnLoadedAsync from the saved API base; stays null if loading threw before that
    /// point, which Submit_OnClick checks.
    /// </summary>
    private ValnoroApiClient? _api;

    public RegisterWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) => await OnLoadedAsync();
    }

    /// <summary>
    /// Read only once, in OnLoadedAsync, so it must be set before the window loads to have any
    /// effect.
    /// </summary>
    public string? PrefillAdminEmail { get; set; }

    private async System.Threading.Tasks.Task OnLoadedAsync()
    {
        if (!string.IsNullOrWhiteSpace(PrefillAdminEmail))
        {
            AdminEmailBox.Text = PrefillAdminEmail.Trim();
        }
        StatusText.Text = "Loading packages…";
        SubmitButton.IsEnabled = false;
        try
        {
            var baseUrl = ApiBaseUrl.Normalize(DesktopSettings.LoadApiBase());
            _api = new ValnoroApiClient(baseUrl);
            // ConfigureAwait(true) resumes on the UI thread, which the control updates below need.
            var plans = await _api.FetchPublicPlansAsync().ConfigureAwait(true);
            PlanCombo.ItemsSource = plans;
            if (plans.Count > 0)
            {
                PlanCombo.SelectedIndex = 0;
            }
            StatusText.Text = plans.Count > 0
                ? "Packages loaded from " + baseUrl
                : "No public packages are available right now.";
        }
        catch (Exception ex)
        {
            var message = ex is ApiException api ? api.DisplayMessage : ex.Message;
            ErrorText.Text = message;
            ErrorPanel.Visibility = Visibility.Visible;
            StatusText.Text = "";
        }
        finally
        {
            // When normalizing or fetching fails, ItemsSource is never set, so the item count is
            // zero and the button stays disabled.
            SubmitButton.IsEnabled = PlanCombo.Items.Count > 0;
        }
    }

    private async void Submit_OnClick(object sender, RoutedEventArgs e)
    {
        ErrorPanel.Visibility = Visibility.Collapsed;
        var errors = Validate();
        if (errors.Count > 0)
        {
            ErrorText.Text = string.Join(Environment.NewLine, errors);
            ErrorPanel.Visibility = Visibility.Visible;
            return;
        }

        // Validate already rejects an empty selection; this also stops a submit when _api was
        // never created, and binds the selected item as a PublicPlanOption so its code can be
        // sent.
        if (_api is null || PlanCombo.SelectedItem is not PublicPlanOption plan)
        {
            ErrorText.Text = "Choose a package and try again.";
            ErrorPanel.Visibility = Visibility.Visible;
            return;
        }

        SubmitButton.IsEnabled = false;
        StatusText.Text = "Creating laboratory…";
        try
        {
            var body = new LaboratoryRegistrationRequest
            {
                Name = LabNameBox.Text.Trim(),
                City = CityBox.Text.Trim(),
                Phone = PhoneBox.Text.Trim(),
                PlanCode = plan.Code,
                AdminName = AdminNameBox.Text.Trim(),
                AdminEmail = AdminEmailBox.Text.Trim(),
                AdminPassword = AdminPasswordBox.Password,
                CompanyWebsite = "",
            };

            var result = await _api.RegisterLaboratoryAsync(body).ConfigureAwait(true);
            // Saves the email returned by the server rather than the typed text.
            DesktopSettings.SaveLastEmail(result.AdminEmail);
            MessageBox.Show(
                $"{result.LaboratoryName} is ready.\n\nCode: {result.PublicCode}\nTrial until: {result.TrialEndsOn}\n\nSign in with {result.AdminEmail}.",
                "Laboratory registered",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Only a LoginWindow owner gets the email prefilled; with any other owner, or none,
            // the window just closes.
            if (Owner is LoginWindow login)
            {
                login.PrefillEmail(result.AdminEmail);
            }

            Close();
        }
        catch (Exception ex)
        {
            var message = ex is ApiException api ? api.DisplayMessage : ex.Message;
            ErrorText.Text = message;
            ErrorPanel.Visibility = Visibility.Visible;
            StatusText.Text = "";
        }
        finally
        {
            SubmitButton.IsEnabled = true;
        }
    }

    private List<string> Validate()
    {
        var errors = new List<string>();
        if (LabNameBox.Text.Trim() == "")
        {
            errors.Add("Laboratory name is required.");
        }

        if (PlanCombo.SelectedItem is null)
        {
            errors.Add("Choose a package.");
        }

        if (AdminNameBox.Text.Trim() == "")
        {
            errors.Add("Admin full name is required.");
        }

        var email = AdminEmailBox.Text.Trim();
        if (email == "")
        {
            errors.Add("Admin email is required.");
        }
        else if (!System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^\s@]+@[^\s@]+\.[^\s@]+$"))
        {
            errors.Add("Enter a valid admin email address.");
        }

        // Only length is checked: any 7 characters fail, any 8 pass.
        if (AdminPasswordBox.Password.Length < 8)
        {
            errors.Add("Password must be at least 8 characters.");
        }

        return errors;
    }

    private void Back_OnClick(object sender, RoutedEventArgs e) => Close();
}

/*
 * Modal form that checks for a patient name and a ticked consent box, then stores the entered
 * fields as an anonymous object in Body and closes with a true result. The caller reads Body only
 * after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;

namespace Valnoro.Desktop.Views;

public partial class PatientRegisterDialog : Window
{
    /// <summary>
    /// Starts as an empty object, so reading it after a cancelled dialog gives no fields.
    /// </summary>
    public object Body { get; private set; } = new { };

    public PatientRegisterDialog()
    {
        InitializeComponent();
    }

    private void Save_OnClick(object sender, RoutedEventArgs e)
    {
        if (FullNameBox.Text.Trim() == "")
        {
            MessageBox.Show("Enter the patient name.", "Add patient", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (ConsentBox.IsChecked != true)
        {
            MessageBox.Show("Consent is required.", "Add patient", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Falls back to "male" when no gender item is selected.
        var gender = (GenderBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "male";
        Body = new
        {
            full_name = FullNameBox.Text.Trim(),
            gender,
            age_years = AgeBox.Text.Trim(),
            city = CityBox.Text.Trim(),
            mobile = MobileBox.Text.Trim(),
            consent = true
        };
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }
}

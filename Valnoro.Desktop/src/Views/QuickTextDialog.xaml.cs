/*
 * Modal prompt that collects one line of text, preselecting any initial value so typing replaces
 * it; Save is refused while the text is blank, and callers read the trimmed result from Value.
 */
using System.Windows;

namespace Valnoro.Desktop.Views;

public partial class QuickTextDialog : Window
{
    public QuickTextDialog(string title, string prompt, string initial = "")
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        ValueBox.Text = initial;
        ValueBox.SelectAll();
        ValueBox.Focus();
    }

    public string Value => ValueBox.Text.Trim();

    private void Save_OnClick(object sender, RoutedEventArgs e)
    {
        if (ValueBox.Text.Trim() == "")
        {
            MessageBox.Show("Enter a value.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        DialogResult = true;
    }
}

/*
 * Modal editor that loads a test's report HTML and, on Save, closes with a true result so callers
 * can read Html.
 */
using System.Windows;

namespace Valnoro.Desktop.Views;

public partial class TestTemplateDialog
{
    public TestTemplateDialog(string testLabel, string html)
    {
        InitializeComponent();
        TitleText.Text = "Default report template · " + testLabel;
        Editor.LoadHtml(html);
    }

    public string Html => Editor.GetHtml();

    private void Save_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}

/*
 * Window that shows receipt HTML in a preview control under a headline and can print it; the
 * caption is fixed at construction, and LoadReceipt supplies the headline, window title and
 * content afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using Valnoro.Desktop.Controls;

namespace Valnoro.Desktop.Views;

public partial class ReceiptPreviewDialog : Window
{
    public ReceiptPreviewDialog()
    {
        InitializeComponent();
        Preview.SetCaption("Receipt — compiled in app");
    }

    public void LoadReceipt(string html, string headline, string documentTitle = "Receipt")
    {
        HeadlineText.Text = headline;
        Title = documentTitle;
        Preview.LoadHtml(html, documentTitle);
    }

    private void Print_OnClick(object sender, RoutedEventArgs e)
    {
        Preview.Print();
    }
}

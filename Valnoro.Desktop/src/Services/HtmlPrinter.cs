/*
 * Prints HTML through the WPF WebBrowser control, either one already on screen or a hidden one
 * created for each call. Print runs synchronously on the UI dispatcher: it builds a hidden,
 * minimized window around a browser, writes the HTML to a uniquely named temp file and navigates
 * to it. Printing happens only when LoadCompleted fires, so Print returns before any dialog
 * appears.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Navigation;

namespace Valnoro.Desktop.Services;

/// <summary>Loads full HTML document into WebBrowser, then invokes IE print dialog.</summary>
internal static class HtmlPrinter
{
    /// <summary>Use when the report is already shown inside a WebBrowser.</summary>
    public static void PrintBrowser(System.Windows.Controls.WebBrowser browser, string documentTitle)
    {
        try
        {
            // Document is null until a page has loaded; the dynamic COM document object provides
            // title and execCommand.
            dynamic? doc = browser.Document;
            if (doc == null)
            {
                System.Windows.MessageBox.Show(
                    "The document is still loading. Wait a second and try Print again.",
                    "Print",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            try
            {
                // Setting the title is best effort, and a failure here does not stop printing.
                doc.title = documentTitle;
            }
            catch { }

            // Passing true asks the browser to show its print dialog instead of printing silently.
            doc.execCommand("Print", true, null);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "Could not open the print dialog.\n\n" + ex.Message,
                "Print",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    public static void Print(string html, string documentTitle)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var window = new System.Windows.Window
            {
                Width = 900,
                Height = 700,
                WindowState = WindowState.Minimized,
                ShowInTaskbar = false,
                Visibility = System.Windows.Visibility.Hidden,
            };
            var browser = new System.Windows.Controls.WebBrowser();
            window.Content = browser;
            LoadCompletedEventHandler? onLoaded = null;
            onLoaded = (_, _) =>
            {
                // The handler removes itself, so a later load cannot start a second print.
                browser.LoadCompleted -= onLoaded;
                // Deferring to ApplicationIdle lets the page finish rendering before printing, and
                // the finally block closes the hidden window even when printing fails.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                    new Action(() =>
                    {
                        try
                        {
                            PrintBrowser(browser, documentTitle);
                        }
                        finally
                        {
                            window.Close();
                        }
                    }));
            };
            browser.LoadCompleted += onLoaded;

            window.Show();
            var tempPath = Path.Combine(Path.GetTempPath(), $"lab-print-{Guid.NewGuid():N}.html");
            File.WriteAllText(tempPath, html);
            browser.Navigate(new Uri(tempPath));
        });
    }
}

/*
 * Shows HTML in a WebBrowser with caption, print, save and reload actions. LoadHtml keeps the last
 * HTML and title in fields that the print, save and reload handlers reuse. When NavigateToString
 * throws, it falls back to navigating to a temp file. Print waits for the browser's LoadCompleted
 * event if no document has loaded yet.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Valnoro.Desktop.Services;

namespace Valnoro.Desktop.Controls;

public partial class HtmlPreviewControl : UserControl
{
    private string _html = "";
    private string _title = "Preview";
    /// <summary>
    /// Path of the latest fallback temp file; it is deleted when a newer fallback file replaces it.
    /// </summary>
    private string? _tempPath;

    public HtmlPreviewControl()
    {
        InitializeComponent();
    }

    public void SetCaption(string caption)
    {
        CaptionText.Text = caption;
    }

    public string CurrentHtml => _html;

    public string DocumentTitle => _title;

    /// <summary>Loads HTML in the WebBrowser (IE) host. Same content won't reload (avoids blink on refresh).</summary>
    public void LoadHtml(string html, string documentTitle = "Preview")
    {
        // The early return needs a loaded document, so identical content is navigated again until
        // the first load has produced one.
        if (html == _html && _title == documentTitle && Browser.Document is not null)
            return;

        // The fields are set before navigating, so a failed navigation still leaves CurrentHtml
        // and the title available to save and print.
        _html = html;
        _title = documentTitle;

        try
        {
            Browser.NavigateToString(html);
        }
        catch
        {
            try
            {
                var path = Path.Combine(
                    Path.GetTempPath(),
                    "lab-preview-" + Guid.NewGuid().ToString("N") + ".html");
                File.WriteAllText(path, html);
                // The previous file is removed only after the new one is written, and a failed
                // delete does not stop navigation.
                if (_tempPath is not null && File.Exists(_tempPath))
                {
                    try
                    {
                        File.Delete(_tempPath);
                    }
                    catch
                    {
                        // ignore
                    }
                }

                _tempPath = path;
                Browser.Navigate(new Uri(path));
            }
            catch
            {
                // ignore
            }
        }
    }

    public void Print()
    {
        if (Browser.Document is null)
        {
            // The handler removes itself on the first LoadCompleted, so one deferred print runs
            // for each Print call made before loading.
            Browser.LoadCompleted += OnPrintAfterLoad;
            return;
        }

        HtmlPrinter.PrintBrowser(Browser, _title);
    }

    private void Print_OnClick(object sender, RoutedEventArgs e)
    {
        Print();
    }

    private void OnPrintAfterLoad(object? sender, System.Windows.Navigation.NavigationEventArgs e)
    {
        Browser.LoadCompleted -= OnPrintAfterLoad;
        Dispatcher.CurrentDispatcher.BeginInvoke(
            DispatcherPriority.ApplicationIdle,
            () => HtmlPrinter.PrintBrowser(Browser, _title));
    }

    private void SaveHtml_OnClick(object sender, RoutedEventArgs e)
    {
        HtmlFileExport.SaveHtml(Window.GetWindow(this), _html, _title);
    }

    private void Reload_OnClick(object sender, RoutedEventArgs e)
    {
        if (_html != "")
            LoadHtml(_html, _title);
    }
}

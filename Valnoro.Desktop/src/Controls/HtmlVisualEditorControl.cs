using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Valnoro.Desktop.Controls;

public partial class HtmlVisualEditorControl : UserControl
{
    /// <summary>
    /// Edits are detected by polling: every 400 ms the body HTML is compared with _lastHtml, which
    /// also holds the last loaded body as the browser returns it.
    /// </summary>
    private readonly DispatcherTimer _changeTimer;
    private bool _ready;
    private string _lastHtml = "";
    private string? _tempPath;
    private bool _reloadOnShow;

    public HtmlVisualEditorControl()
    {
        InitializeComponent();

        _changeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _changeTimer.Tick += (_, _) => PollHtmlChanged();

        // Runs after each navigation. Until then _ready stays false, GetHtml returns _lastHtml and
        // commands are ignored.
        EditorBrowser.LoadCompleted += (_, _) =>
        {
            _ready = true;
            // The loaded body, in the browser's form, is the baseline, so loading is no edit.
            _lastHtml = GetHtml();
            SetDesignMode(ToolbarPanel.IsEnabled);
            _changeTimer.Start();
            PollHtmlChanged();
        };

        Unloaded += (_, _) =>
        {
            // An edit made since the last poll is kept in _lastHtml before polling stops.
            PollHtmlChanged();
            _changeTimer.Stop();
            _ready = false;
            _reloadOnShow = true;
        };

        // Shown again with no new LoadHtml, e.g. back from another tab: the last HTML is loaded
        // again, and LoadCompleted restarts polling and commands.
        Loaded += (_, _) =>
        {
            if (!_reloadOnShow) return;
            _reloadOnShow = false;
            LoadHtml(_lastHtml);
        };
    }

    public event EventHandler? HtmlChanged;

    /// <summary>
    /// Read-only state is kept in the toolbar's IsEnabled, so it survives reloads and is applied to
    /// the document on LoadCompleted.
    /// </summary>
    public bool IsReadOnly
    {
        get => !ToolbarPanel.IsEnabled;
        set
        {
            ToolbarPanel.IsEnabled = !value;
            if (_ready)
                SetDesignMode(!value);
        }
    }

    public void LoadHtml(string? bodyHtml)
    {
        var incoming = bodyHtml ?? "";
        // Identical input is skipped only once the document is loaded. Before that, a reload
        // always happens.
        if (incoming == _lastHtml && _ready)
            return;

        // An empty body gets one empty paragraph. _lastHtml keeps the raw input until the body is
        // in place, then the body as the browser returns it.
        var inner = string.IsNullOrWhiteSpace(incoming) ? "<p><br/></p>" : incoming;

        if (_ready && TrySetBodyHtml(inner))
        {
            _lastHtml = GetHtml();
            SetDesignMode(ToolbarPanel.IsEnabled);
            return;
        }

        _ready = false;
        _lastHtml = incoming;

        var html = BuildShell(inner);
        try
        {
            EditorBrowser.NavigateToString(html);
            return;
        }
        catch
        {
            // Only when NavigateToString fails does the editor fall back to a temp file.
        }

        try
        {
            // Each load gets a new file name. The previous file is removed only after the new one
            // is written, and delete failures are ignored.
            var tempFile = Path.Combine(Path.GetTempPath(), "lab-editor-" + Guid.NewGuid().ToString("N") + ".html");
            File.WriteAllText(tempFile, html, Encoding.UTF8);
            if (_tempPath is not null && File.Exists(_tempPath))
            {
                try { File.Delete(_tempPath); }
                catch { /* ignore */ }
            }
            _tempPath = tempFile;
            EditorBrowser.Navigate(new Uri(tempFile));
        }
        catch
        {
            /* ignore */
        }
    }

    private bool TrySetBodyHtml(string innerHtml)
    {
        try
        {
            dynamic? doc = EditorBrowser.Document;
            dynamic? body = doc?.body;
            if (body == null)
                return false;
            // Design mode is off while the body is replaced. The caller then sets it back to match
            // IsReadOnly.
            doc!.designMode = "Off";
            body.innerHTML = innerHtml;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public string GetHtml()
    {
        if (!_ready)
            return _lastHtml;
        try
        {
            dynamic? doc = EditorBrowser.Document;
            dynamic? body = doc?.body;
            string inner = body?.innerHTML as string ?? "";
            // Whitespace-only bodies report as empty, and other content is trimmed.
            return string.IsNullOrWhiteSpace(inner) ? "" : inner.Trim();
        }
        catch
        {
            return _lastHtml;
        }
    }

    private void PollHtmlChanged()
    {
        if (!_ready) return;
        var h = GetHtml();
        if (h == _lastHtml) return;
        // Each change is reported once, because the next poll compares against this value.
        _lastHtml = h;
        HtmlChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SetDesignMode(bool editable)
    {
        try
        {
            dynamic? doc = EditorBrowser.Document;
            if (doc is not null)
                doc.designMode = editable ? "On" : "Off";
        }
        catch
        {
            /* ignore */
        }
    }

    private void ExecCommand(string command, object? value = null)
    {
        if (!_ready)
            return;
        try
        {
            EditorBrowser.Focus();
            dynamic? doc = EditorBrowser.Document;
            if (doc is not null)
                doc.execCommand(command, false, value ?? "");
            // Reports the command's change at once instead of waiting for the next tick.
            PollHtmlChanged();
        }
        catch
        {
            /* ignore */
        }
    }

    private void Toolbar_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is string cmd)
            ExecCommand(cmd);
    }

    private void Heading_OnClick(object sender, RoutedEventArgs e) =>
        ExecCommand("formatBlock", "h2");

    private void Table_OnClick(object sender, RoutedEventArgs e) =>
        ExecCommand("insertHTML", "<table><tbody><tr><td>Test</td><td>Result</td><td>Reference</td></tr></tbody></table>");

    private static string BuildShell(string bodyInner) =>
        "<!DOCTYPE html>\n<html><head>\n<meta charset=\"utf-8\"/>\n<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"/>\n" +
        "<style>\n" +
        "html, body { margin: 0; padding: 10px; font-family: 'Segoe UI', sans-serif; font-size: 14px; color: #111; scrollbar-face-color:#cbd5e1; scrollbar-track-color:#f8fafc; scrollbar-width:thin; }\n" +
        "body { outline: none; min-height: 120px; }\n" +
        "table { border-collapse: collapse; width: 100%; margin: 8px 0; }\n" +
        "td, th { border: 1px solid #cbd5e1; padding: 6px 8px; }\n" +
        "h2 { font-size: 16px; margin: 12px 0 8px; }\n" +
        "</style>\n</head>\n<body contenteditable=\"true\">" + bodyInner + "</body></html>";
}

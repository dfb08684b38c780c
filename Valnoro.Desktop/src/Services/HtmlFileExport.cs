/*
 * Writes report HTML to a user-chosen .html file through a save dialog, returning true only when a
 * file was written; empty HTML and a cancelled dialog both return false.
 */
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;

namespace Valnoro.Desktop.Services;

/// <summary>Save report as .html (recommended vs raw .mht copy — better print / PDF in Chrome).</summary>
internal static class HtmlFileExport
{
    public static bool SaveHtml(Window owner, string html, string suggestedFileName)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            MessageBox.Show(
                owner,
                "Nothing to save yet.",
                "Save HTML",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }

        // The suggested name loses its extension and any invalid characters, so "Lab Report.mht"
        // is offered as "Lab Report.html".
        var stem = string.IsNullOrWhiteSpace(suggestedFileName)
            ? "report"
            : Path.GetFileNameWithoutExtension(suggestedFileName);
        foreach (var c in Path.GetInvalidFileNameChars())
            stem = stem.Replace(c, '-');

        var dialog = new SaveFileDialog
        {
            Title = "Save report as HTML",
            Filter = "Web page (*.html)|*.html|All files (*.*)|*.*",
            DefaultExt = "html",
            FileName = $"{stem}.html",
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog() != true)
            return false;

        // The UTF-8 byte-order mark lets a browser that opens the file from disk detect its
        // encoding.
        File.WriteAllText(dialog.FileName, html, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        MessageBox.Show(
            owner,
            "Saved as HTML.\n\nOpen in Chrome or Edge for print/PDF — much cleaner than MHT.",
            "Saved",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        return true;
    }
}

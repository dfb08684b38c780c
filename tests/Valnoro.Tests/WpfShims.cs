// Test-only shims of the WPF types that DocumentService touches, so that its receipt, download and
// PDF checks run here. The save dialog answers as a user who saves into the temporary folder.
namespace System.Windows
{
    public class Window
    {
        public Window? Owner { get; set; }

        public bool? ShowDialog() => true;
    }

    public enum MessageBoxButton { OK }

    public enum MessageBoxImage { Information }

    public static class MessageBox
    {
        public static void Show(string text, string caption, MessageBoxButton button, MessageBoxImage image) { }
    }
}

namespace Microsoft.Win32
{
    public sealed class SaveFileDialog
    {
        public string FileName { get; set; } = "";
        public string Filter { get; set; } = "";

        public bool? ShowDialog()
        {
            FileName = Path.Combine(Path.GetTempPath(), FileName);
            return true;
        }
    }
}

namespace Valnoro.Desktop.Views
{
    public sealed class ReceiptPreviewDialog : System.Windows.Window
    {
        public void LoadReceipt(string html, string headline, string documentTitle) { }
    }
}

namespace Valnoro.Desktop.Services
{
    public static class HtmlPrinter
    {
        public static void Print(string html, string title) { }
    }
}

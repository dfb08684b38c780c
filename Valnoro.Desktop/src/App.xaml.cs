/*
 * Keeps one running copy of the desktop app per user name and turns unhandled exceptions into
 * message boxes. At startup it hooks both exception handlers, then claims a named mutex; if
 * another process already holds it, processes named Valnoro.Desktop other than this one are killed
 * and the mutex is claimed once more, and if that also fails the app shows a notice and shuts
 * down. OnExit releases and disposes whatever mutex the field holds, and DescribeException picks
 * the message both handlers show.
 */
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Valnoro.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Held from OnStartup until OnExit; owning the named mutex is what marks this process as the
    /// running copy.
    /// </summary>
    private static Mutex? _singleInstanceMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

        // The Local\ prefix scopes the name to the current logon session, and the user name suffix
        // gives each user a separate lock.
        var mutexName = @"Local\Valnoro.Desktop." + Environment.UserName;
        // createdNew is false when the named mutex already exists, and in that case this process
        // does not get ownership despite initiallyOwned being true.
        _singleInstanceMutex = new Mutex(true, mutexName, out var createdNew);
        if (!createdNew)
        {
            try
            {
                foreach (var existing in Process.GetProcessesByName("Valnoro.Desktop"))
                {
                    try
                    {
                        // GetProcessesByName also returns the current process, which must not kill
                        // itself.
                        if (existing.Id == Environment.ProcessId)
                            continue;
                        existing.Kill(entireProcessTree: true);
                        existing.WaitForExit(3000);
                    }
                    catch
                    {
                        // Ignore races/permissions — mutex check below is authoritative.
                    }
                    finally
                    {
                        existing.Dispose();
                    }
                }
            }
            catch
            {
                // Process listing failed; continue to mutex retry.
            }

            // This process's own handle keeps the named object alive, so it is disposed before the
            // retry; otherwise the new Mutex would find the old object and report createdNew false
            // even after the other copy was killed.
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = new Mutex(true, mutexName, out createdNew);
            if (!createdNew)
            {
                MessageBox.Show(
                    "Valnoro is already open in the background. End it in Task Manager (Valnoro.Desktop), then start again.",
                    "Valnoro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                Shutdown();
                return;
            }
        }

        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_singleInstanceMutex != null)
        {
            try
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex.
                _singleInstanceMutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Not the owner — ignore.
            }

            _singleInstanceMutex.Dispose();
        }

        base.OnExit(e);
    }

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(DescribeException(e.Exception), "Valnoro", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking it handled keeps the app running after the message is shown.
        e.Handled = true;
    }

    private static void OnUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        // This handler cannot stop the process from terminating; it only shows the message first.
        if (e.ExceptionObject is Exception ex)
        {
            MessageBox.Show(DescribeException(ex), "Valnoro", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Walks inner exceptions from the outer one inward and returns the first inner message that
    /// mentions "resource" in any casing, e.g. a XAML load error wrapping a missing-resource error
    /// yields the missing-resource text. The outermost message itself is never tested, and when
    /// nothing matches the innermost exception's message is returned.
    /// </summary>
    private static string DescribeException(Exception ex)
    {
        var current = ex;
        while (current?.InnerException != null)
        {
            current = current.InnerException;
            if (current.Message.Contains("resource", StringComparison.OrdinalIgnoreCase) ||
                current.Message.Contains("StaticResource", StringComparison.OrdinalIgnoreCase))
            {
                return current.Message;
            }
        }

        return ex.GetBaseException().Message;
    }
}

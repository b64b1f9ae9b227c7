using System.Windows;

namespace SelveRo;

public partial class App : Application
{
    internal static string LogDirectory => Path.Combine(AppContext.BaseDirectory, "local-data");
    internal static string CrashLogPath => Path.Combine(LogDirectory, "crash.log");

    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) => Log("domain", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) => { Log("task", args.Exception); args.SetObserved(); };

        // The cursor bitmap is decoration — if it can't be built, keep the system arrow rather than failing startup.
        try { Resources["GlowCursor"] = Services.GlowCursor.Create(); }
        catch (Exception ex) { Log("cursor", ex); Resources["GlowCursor"] = System.Windows.Input.Cursors.Arrow; }

        base.OnStartup(e);

        // The Early.dat install runs as its own elevated process; handle it before any UI comes up.
        if (Services.EarlyDatService.TryRunElevatedHelper(e.Args, out var helperExit))
        {
            Shutdown(helperExit);
            return;
        }

        // Client Open/Freeze elevates the same way.
        if (Services.ClientFreeze.TryRunElevatedHelper(e.Args, out var clientHelperExit))
        {
            Shutdown(clientHelperExit);
            return;
        }

        if (!TryShowMainWindow(out var startupError))
        {
            // A blank GPU-composited window is a real failure mode on some VMs and some
            // exotic GPU drivers; retry once with the software render path before giving up.
            try
            {
                System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                Log("startup", new InvalidOperationException("MainWindow failed. Retrying with software rendering.", startupError));
            }
            catch (Exception loggingEx)
            {
                Log("render-mode", loggingEx);
            }

            if (!TryShowMainWindow(out var retryError))
            {
                ShowFatal(retryError ?? startupError!, true);
                Shutdown(1);
                return;
            }
        }

        if (MainWindow is MainWindow { StartupSucceeded: true } &&
            e.Args is [var flag, var payload] && flag == "--update-health")
        {
            try
            {
                var decoded = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(payload));
                var root = Path.Combine(AppContext.BaseDirectory, "local-data", "launcher-backups");
                var relative = Path.GetRelativePath(root, decoded).Replace('\\', '/');
                var safe = Services.UpdateTransaction.SafePath(root, relative);
                if (Path.GetFileName(safe) == "startup-ok")
                    Services.AtomicFile.WriteText(safe, "ready");
            }
            catch (Exception ex) { Log("update-health", ex); }
        }

        Services.DesktopShortcutService.EnsureForPublishedInstall();
    }

    private static bool TryShowMainWindow(out Exception? error)
    {
        try
        {
            var window = new MainWindow();
            window.Show();
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            Log("startup", ex);
            error = ex;
            return false;
        }
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log("dispatcher", e.Exception);

        e.Handled = true;

        // If the window never came up, this error is the only signal the user gets.
        ShowFatal(e.Exception, MainWindow is null);

        if (MainWindow is null)
        {
            Shutdown(1);
        }
    }

    internal static void ShowFatal(Exception ex, bool openLogFolder = false)
    {
        var detail = new System.Text.StringBuilder()
            .AppendLine(Flatten(ex))
            .AppendLine()
            .AppendLine("A copy of this error was saved to:")
            .AppendLine(CrashLogPath)
            .AppendLine()
            .AppendLine("Extract the launcher zip to a folder before running it.")
            .AppendLine("Do not open SelveRo.exe from inside the zip.")
            .ToString();

        // Copy the whole error to the clipboard before showing anything.
        try { System.Windows.Clipboard.SetText(detail); } catch { }

        MessageBox.Show(
            detail,
            "Legendary",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);

        if (!openLogFolder)
        {
            return;
        }

        try
        {
            var folder = Path.GetDirectoryName(CrashLogPath);
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = folder,
                    UseShellExecute = true
                });
            }
        }
        catch
        {
        }
    }

    internal static string Flatten(Exception? ex)
    {
        if (ex is null) return "(null)";
        var text = new System.Text.StringBuilder();
        for (var scan = ex; scan is not null; scan = scan.InnerException)
        {
            if (text.Length > 0) text.AppendLine().AppendLine("---");
            text.Append(scan.GetType().Name).Append(": ").AppendLine(scan.Message);
        }

        // The innermost frames are what identify the failing site.
        var deepest = ex;
        while (deepest.InnerException is not null) deepest = deepest.InnerException;
        if (!string.IsNullOrWhiteSpace(deepest.StackTrace))
        {
            text.AppendLine().AppendLine(deepest.StackTrace);
        }

        var result = text.ToString().Trim();
        return result.Length > 2800 ? result[..2800] + "\n…" : result;
    }

    internal static void Log(string where, Exception? ex)
    {
        SelveRo.Services.FailureDiagnostics.Capture(where, ex, LogDirectory);
        try
        {
            Directory.CreateDirectory(LogDirectory);
            // Crash logs routinely end up attached to bug reports.
            var entry = new System.Text.StringBuilder()
                .Append(DateTime.Now.ToString("o")).Append(' ').Append(where).AppendLine()
                .AppendLine(Flatten(ex)).AppendLine()
                .AppendLine(ex?.ToString() ?? "(null)").AppendLine();
            File.AppendAllText(CrashLogPath, SelveRo.Services.SupportReport.Redact(entry.ToString()));
        }
        catch
        {
        }
    }
}

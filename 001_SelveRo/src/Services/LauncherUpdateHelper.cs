/*
 * Prepares and starts the generated updater script with the system Windows PowerShell, then waits
 * for the ready or error file the script writes when its preflight ends. CreateScriptPath picks a
 * fresh temp folder, StartInfo runs the script from it, and WaitForReadyAsync decides whether the
 * handoff succeeded.
 */
using System.Diagnostics;
using System.IO;

namespace SelveRo.Services;

/// <summary>Starts the PowerShell updater without exposing it as a normal user-facing console window.</summary>
public static class LauncherUpdateHelper {
    /// <summary>
    /// Creates a new uniquely named temp folder and returns the apply.ps1 path inside it. The
    /// script file itself is not written here.
    /// </summary>
    public static string CreateScriptPath() {
        var info = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SelveRo-apply-" + Guid.NewGuid().ToString("N")));
        return Path.Combine(info.FullName, "apply.ps1");
    }

    public static ProcessStartInfo StartInfo(string scriptPath) {
        var full = Path.GetFullPath(scriptPath);
        return new ProcessStartInfo {
            FileName = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            Arguments = "-NoProfile -NonInteractive -WindowStyle Hidden -ExecutionPolicy Bypass -File \"" + full + "\"",
            WorkingDirectory = Path.GetDirectoryName(full)!,
            UseShellExecute = true,
            // Start PowerShell hidden so the updater cannot flash a normal command window.
            WindowStyle = ProcessWindowStyle.Hidden
        };
    }

    /// <summary>
    /// Polls every 100 ms. A ready file containing ready succeeds, an .error file throws with its
    /// text, and a timeout or an exited process throws a generic message. Unless ready was seen,
    /// which includes cancellation, the finally block kills the updater.
    /// </summary>
    public static async Task WaitForReadyAsync(Process process, string readyPath, TimeSpan timeout, CancellationToken cancel = default) {
        var accepted = false;
        try {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < timeout) {
                cancel.ThrowIfCancellationRequested();
                if (File.Exists(readyPath) && File.ReadAllText(readyPath).Trim() == "ready") {
                    accepted = true;
                    return;
                }
                var error = readyPath + ".error";
                if (File.Exists(error))
                    throw new IOException("The launcher update could not start. Your current launcher is still open. " + File.ReadAllText(error));
                if (process.HasExited)
                    break;
                await Task.Delay(100, cancel);
            }
            throw new IOException("Windows did not start the launcher updater successfully. Your current launcher is still open. Press Retry launcher update. If it fails again, use Help > Copy Diagnostic Report.");
        } finally {
            if (!accepted) {
                try {
                    if (!process.HasExited)
                        process.Kill();
                }
                catch {
                    // The helper may have exited between the final check and kill.
                }
            }
        }
    }
}

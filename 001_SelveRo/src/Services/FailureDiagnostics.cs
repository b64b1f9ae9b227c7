/*
 * Records the innermost exception of a failed action as a small JSON report in a directory, and
 * later adds that report to a text summary. Capture unwraps the InnerException chain and takes the
 * first stack frame whose type lives in the SelveRo namespace as the component. It writes the
 * action, exception type name, HResult and component through AtomicFile. AppendTo rereads the file
 * and passes every string through Clean. Both methods swallow their own exceptions.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace SelveRo.Services;
public static class FailureDiagnostics
{
    public sealed record Failure(string Action, string Exception, string Code, string Component);

    private static string PathFor(string directory) => Path.Combine(directory, "last-failure.json");

    public static void Capture(string action, Exception? error, string directory)
    {
        if (error == null) return;
        try
        {
            var root = error;
            while (root.InnerException != null) root = root.InnerException;
            var method = new StackTrace(root).GetFrames()?.Select(f => f.GetMethod()).FirstOrDefault(m => m?.DeclaringType?.Namespace?.StartsWith("SelveRo", StringComparison.Ordinal) == true);
            var component = method == null ? "unavailable" : method.DeclaringType!.Name + "." + method.Name;
            // "X8" prints the HResult's 32 bits as eight uppercase hex digits, so an HResult of -1
            // becomes "0xFFFFFFFF". AppendTo accepts only this format.
            var report = new Failure(Clean(action), Clean(root.GetType().Name), "0x" + root.HResult.ToString("X8"), Clean(component));
            AtomicFile.WriteText(PathFor(directory), JsonSerializer.Serialize(report));
        }
        catch { /* diagnostics must never hide or replace the original failure */ }
    }

    public static void AppendTo(StringBuilder text, string directory)
    {
        try
        {
            var path = PathFor(directory);
            if (!File.Exists(path) || new FileInfo(path).Length > 4096) return;
            var report = JsonSerializer.Deserialize<Failure>(File.ReadAllText(path));
            if (report == null || !Regex.IsMatch(report.Code, "^0x[0-9A-F]{8}$")) return;
            text.AppendLine("Last failed action: " + Clean(report.Action))
                .AppendLine("Last error: " + Clean(report.Exception) + " " + report.Code)
                .AppendLine("Failed component: " + Clean(report.Component));
        }
        catch { /* ignore malformed local diagnostic files */ }
    }

    /// <summary>
    /// Both methods pass text through this whitelist, so "Program.Main" survives but "Access
    /// denied" becomes "unavailable" because of its space.
    /// </summary>
    private static string Clean(string value) => Regex.IsMatch(value, "^[a-zA-Z0-9_.+<>-]{1,120}$") ? value : "unavailable";
}

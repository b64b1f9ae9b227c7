using System.Diagnostics;
using System.IO;
using System.Threading;

namespace SelveRo.Services;

/// <summary>
/// File copy that tolerates Windows locks by briefly retrying and, as a last resort, explaining
/// exactly what is still holding the file instead of surfacing a raw IO error.
/// </summary>
internal static class FileReplace
{
    public static bool SamePath(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        try { return string.Equals(Path.GetFullPath(left).TrimEnd('\\', '/'), Path.GetFullPath(right).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    public static FileStream OpenReadShared(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);

    public static void Copy(string source, string dest)
    {
        if (SamePath(source, dest)) return;
        var parent = Path.GetDirectoryName(dest);
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);

        // An installed game's own files are frequently marked read-only; File.Copy into them then
        // fails with Access Denied even though the folder itself is writable. Clear the flag we are
        // about to overwrite before writing, rather than only discovering it after the fact.
        try { var existing = new FileInfo(dest); if (existing.Exists && existing.IsReadOnly) existing.IsReadOnly = false; }
        catch (UnauthorizedAccessException) { /* protected by Windows; the retry/explanation below reports it properly */ }
        catch (IOException) { /* same as above */ }

        const int attempts = 6;
        IOException? last = null;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            try { File.Copy(source, dest, overwrite: true); return; }
            catch (UnauthorizedAccessException denied) { throw new InvalidOperationException("Windows denied access to " + Path.GetFileName(dest) + ". The game folder is protected, so the launcher has to ask for permission.", denied); }
            catch (IOException io) when (io is not (FileNotFoundException or DirectoryNotFoundException)) { last = io; Thread.Sleep(160 * (attempt + 1)); }
        }
        throw new InvalidOperationException(Explain(dest), last);
    }

    private static string Explain(string dest)
    {
        var holders = FindHolders();
        var file = Path.GetFileName(dest);
        if (holders.Count > 0)
            return "Could not write " + file + " because " + string.Join(", ", holders) + " still has game files open. Close that, then press Update again.";
        return "Could not write " + file + ". Windows still has that DAT open — close extra Legendary windows, wait a moment, and press Update again.";
    }

    private static List<string> FindHolders()
    {
        // Only game client processes that plausibly map DAT files; never kill anything.
        var names = new[] { "pol", "ffxi", "xiloader", "ashita", "Ashita-cli", "rennetia" };
        var holders = new List<string>();
        foreach (var name in names)
        {
            try { if (Process.GetProcessesByName(name).Length > 0) holders.Add(name); }
            catch { /* process enumeration can fail without adding a holder */ }
        }
        return holders;
    }
}

/*
 * Decides whether the game folder's three client DLLs match a bundled vault copy for TargetVersion
 * and, when they don't, replaces them, relaunching the launcher elevated if the folder can't be
 * written. Inspect is the single gate: it checks the vault, any pending repair, region, patch.cfg
 * version and SHA-256 hashes in that order, and the Kind it returns drives RestoreAsync. An
 * interrupted repair reported by FrozenClientRestore takes priority and is recovered instead of
 * applied. The elevated child enters through TryRunElevatedHelper, repeats the same checks, and
 * hands its outcome back to the waiting parent through a text file under the user's application
 * data folder.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace SelveRo.Services;

/// <summary>Installs or restores the verified September 2026 client DLLs without touching game data.</summary>
public static class ClientFreeze
{
    /// <summary>
    /// Vault folder name and version yardstick; CompareVersions splits it at '_', so it must keep
    /// the eight digits, underscore and digit shape that the patch.cfg regex also expects.
    /// </summary>
    public const string TargetVersion = "30260904_1";
    /// <summary>
    /// First argument that TryRunElevatedHelper recognizes when RestoreElevatedAsync relaunches
    /// this executable.
    /// </summary>
    private const string HelperArgument = "--restore-september";

    /// <summary>
    /// The only files compared by hash when deciding Current; other game files and data are not
    /// examined here.
    /// </summary>
    private static readonly string[] CriticalFiles =
    [
        "FFXi.dll",
        "FFXiMain.dll",
        "FFXiResource.dll",
    ];

    /// <summary>
    /// Outcome of Inspect. RestoreAsync and the helper treat Unknown, Older and Blocked as errors,
    /// NeedsRestore as the only case that copies, and Current as nothing to do.
    /// </summary>
    public enum Kind
    {
        Unknown,
        Older,
        NeedsRestore,
        Current,
        Blocked,
    }

    /// <summary>
    /// Returns the vault folder next to the executable, or null when it or its FFXiMain.dll is
    /// absent; the other two DLLs are not checked here.
    /// </summary>
    public static string? VaultRoot()
    {
        var root = Path.Combine(AppContext.BaseDirectory, "freeze", TargetVersion);
        return Directory.Exists(root)
               && File.Exists(Path.Combine(root, "FFXiMain.dll"))
            ? root
            : null;
    }

    /// <summary>
    /// Installed is the patch.cfg version or empty when none was read; Body is the user-facing
    /// message and is empty only for Current.
    /// </summary>
    public readonly record struct Report(Kind Kind, string Installed, string Body);

    /// <summary>
    /// vault and pins are optional overrides; when omitted the bundled vault is used and null pins
    /// are passed to FrozenClientRestore.
    /// </summary>
    public static Report Inspect(string? ffxiPath, string? vault = null, IReadOnlyDictionary<string, string>? pins = null)
    {
        vault ??= VaultRoot();
        if (vault is null || string.IsNullOrWhiteSpace(ffxiPath) || !Directory.Exists(ffxiPath))
        {
            return new Report(
                Kind.Unknown,
                "",
                "The launcher repair package or game folder is missing. "
                + "Reinstall the verified Selvero package.");
        }

        try
        {
            // Any exception from vault validation becomes an Unknown report carrying its message
            // rather than propagating.
            new FrozenClientRestore(pins).ValidateVault(vault);
        }
        catch (Exception ex)
        {
            return new Report(Kind.Unknown, "", ex.Message);
        }

        // A pending repair blocks every later check, so a half-applied copy is never judged by
        // hash.
        if (FrozenClientRestore.HasPendingRepair(ffxiPath))
        {
            return new Report(
                Kind.Blocked,
                "",
                "An interrupted client repair needs recovery. Close all game "
                + "windows and press Update to recover the original files. "
                + "Preserve the .legendary-client-repair folder if recovery fails.");
        }

        // Only EU and JP are blocked; any other detected region continues to the version check.
        var region = ClientRegion.Detect(ffxiPath);
        if (region is GameRegion.EU or GameRegion.JP)
        {
            return new Report(
                Kind.Blocked,
                "",
                "The bundled repair baseline is US/English and does not verify this regional "
                + "installation. Contact Legendary support with a client diagnostic report; "
                + "these DLLs must not be applied to an unverified regional installation.");
        }

        var installed = ReadInstalledVersion(ffxiPath);
        if (installed is null)
        {
            return new Report(
                Kind.Older,
                "",
                "This folder has no FFXI patch version. Contact support to establish a verified "
                + "matching client installation before repairing it.");
        }

        // Sign follows CompareVersions: installed 30260901_2 against the target gives 3, the
        // difference of the date parts, so the build counts as newer.
        var compare = CompareVersions(installed, TargetVersion);
        if (compare < 0)
        {
            return new Report(
                Kind.Older,
                installed,
                $"Your FFXI install is older than {TargetVersion}. Contact support to establish a verified matching client installation before repairing it.");
        }

        // Hashes are checked before the newer-build block, so a newer patch.cfg whose three DLLs
        // already match the vault still reports Current.
        if (CriticalFilesMatch(ffxiPath, vault))
        {
            return new Report(Kind.Current, installed, "");
        }

        // Reaching here means the DLLs differ; a newer build is blocked, while an equal version
        // falls through to NeedsRestore.
        if (compare > 0)
        {
            return new Report(
                Kind.Blocked,
                installed,
                "This newer game build needs compatibility verification before a September "
                + "downgrade. Contact Legendary support; Update will not replace its DLLs.");
        }

        return new Report(Kind.NeedsRestore, installed,
            "The September game DLLs need repair. Close all game windows, "
            + "then press Update.");
    }

    /// <summary>
    /// Returns a user message on success, or an empty string when Inspect already reports Current;
    /// every refusal is an InvalidOperationException whose message is meant for the user.
    /// </summary>
    public static async Task<string> RestoreAsync(
        string ffxiPath,
        IProgress<string>? progress,
        CancellationToken ct = default
    )
    {
        // Recovery is handled before Inspect, which would otherwise report Blocked for this same
        // folder.
        if (FrozenClientRestore.HasPendingRepair(ffxiPath))
        {
            if (GameLooksRunning())
            {
                throw new InvalidOperationException(
                    "Close all game windows before recovering the client.");
            }
            if (NeedsElevation(ffxiPath))
            {
                return await RestoreElevatedAsync(ffxiPath, progress, ct);
            }

            new FrozenClientRestore(null).Recover(ffxiPath);
            return "Recovered original client DLLs. Backups retained. Check client readiness before playing.";
        }

        var report = Inspect(ffxiPath);
        if (report.Kind is Kind.Unknown or Kind.Older or Kind.Blocked)
        {
            throw new InvalidOperationException(report.Body);
        }
        if (report.Kind != Kind.NeedsRestore)
        {
            return "";
        }

        if (VaultRoot() is null)
        {
            throw new InvalidOperationException(
                "The September client files are not in this launcher.");
        }

        if (GameLooksRunning())
        {
            throw new InvalidOperationException(
                "Close FINAL FANTASY XI, PlayOnline, and Ashita, then press Update again.");
        }

        // Elevation is decided up front; the catch below is a second chance when the copy itself
        // is denied access.
        if (NeedsElevation(ffxiPath))
        {
            return await RestoreElevatedAsync(ffxiPath, progress, ct);
        }

        // If the copy fails with an InvalidOperationException wrapping
        // UnauthorizedAccessException, the same restore is retried through the elevated helper.
        try
        {
            return CopyFrozenFiles(ffxiPath, progress);
        }
        catch (InvalidOperationException ex)
            when (ex.InnerException is UnauthorizedAccessException)
        {
            return await RestoreElevatedAsync(ffxiPath, progress, ct);
        }
    }

    /// <summary>
    /// Returns false unless args are exactly the helper flag (any case) and a folder path, letting
    /// the caller continue normal startup. Otherwise it always returns true, reporting success or
    /// failure through exitCode and the result file.
    /// </summary>
    public static bool TryRunElevatedHelper(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length != 2 || !args[0].Equals(HelperArgument, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var resultPath = ResultPath();
        try
        {
            // The path is normalized and must pass PathFinder.LooksLikeFfxi before anything is
            // touched.
            var ffxi = Path.GetFullPath(args[1]);
            if (!PathFinder.LooksLikeFfxi(ffxi))
            {
                throw new InvalidOperationException("That folder is not a FINAL FANTASY XI install.");
            }

            if (FrozenClientRestore.HasPendingRepair(ffxi))
            {
                if (GameLooksRunning())
                {
                    throw new InvalidOperationException(
                        "Close all game windows before recovering the client.");
                }

                new FrozenClientRestore(null).Recover(ffxi);
                // "ok" marks success; the parent reads the file only after a nonzero exit code, so
                // its text matters for failures.
                Directory.CreateDirectory(Path.GetDirectoryName(resultPath)!);
                File.WriteAllText(resultPath, "ok");
                return true;
            }

            // The same gates as RestoreAsync are applied again in this process before anything is
            // copied.
            var report = Inspect(ffxi);
            if (report.Kind is Kind.Unknown or Kind.Older or Kind.Blocked)
            {
                throw new InvalidOperationException(report.Body);
            }

            // Already Current counts as success with nothing copied.
            if (report.Kind != Kind.NeedsRestore)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(resultPath)!);
                File.WriteAllText(resultPath, "ok");
                return true;
            }

            if (GameLooksRunning())
            {
                throw new InvalidOperationException(
                    "Close FINAL FANTASY XI, PlayOnline, and Ashita, then press Update again.");
            }

            CopyFrozenFiles(ffxi, null);
            if (Inspect(ffxi).Kind != Kind.Current)
            {
                throw new InvalidOperationException(
                    "The September files were copied, but the game files still do not match.");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(resultPath)!);
            File.WriteAllText(resultPath, "ok");
        }
        catch (Exception ex)
        {
            // Any failure sets exit code 1, is logged and has its message written to the result
            // file; if that write fails too, the parent falls back to its generic message.
            exitCode = 1;
            App.Log("restore-september", ex);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(resultPath)!);
                File.WriteAllText(resultPath, ex.Message);
            }
            catch
            {
                // best effort
            }
        }

        return true;
    }

    /// <summary>
    /// Relaunches this executable with the runas verb and the helper arguments, waits for it, and
    /// turns its exit code and result file into a message or an exception.
    /// </summary>
    private static async Task<string> RestoreElevatedAsync(
        string ffxiPath,
        IProgress<string>? progress,
        CancellationToken ct
    )
    {
        // Captured before launch so that afterwards a vanished pending repair can be recognized as
        // a finished recovery.
        var recovering = FrozenClientRestore.HasPendingRepair(ffxiPath);
        var exe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
        {
            throw new InvalidOperationException(
                "The launcher could not locate its own executable for the permission step.");
        }

        progress?.Report(
            "Windows will ask permission to replace the September game files. Choose Yes.");
        var resultPath = ResultPath();
        // Removing a previous result keeps an old message from being reported for this run;
        // deletion failures are ignored.
        try
        {
            if (File.Exists(resultPath))
            {
                File.Delete(resultPath);
            }
        }
        catch
        {
            // stale result cleanup is not critical
        }

        // The runas verb only takes effect with UseShellExecute set to true; ArgumentList passes
        // the folder path as one argument even when it contains spaces.
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = AppContext.BaseDirectory,
        };
        psi.ArgumentList.Add(HelperArgument);
        psi.ArgumentList.Add(ffxiPath);

        Process? process;
        try
        {
            process = Process.Start(psi);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Only the Win32 error code 1223 from starting the process is translated here; any
            // other start failure propagates unchanged.
            throw new InvalidOperationException(
                "Windows needs permission to replace FFXiMain.dll. Press UPDATE again and choose Yes.",
                ex);
        }

        if (process is null)
        {
            throw new InvalidOperationException("Windows did not start the permission step.");
        }

        using (process)
        {
            // Cancellation ends this wait only; the elevated process keeps running.
            await process.WaitForExitAsync(ct);
            if (process.ExitCode != 0)
            {
                var message = "";
                try
                {
                    if (File.Exists(resultPath))
                    {
                        message = File.ReadAllText(resultPath).Trim();
                    }
                }
                catch
                {
                    // result text is a nice-to-have
                }

                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(message)
                        ? "The September files were not put back. Press UPDATE again and choose Yes when Windows asks."
                        : message);
            }
        }

        // Recovery succeeded when no pending repair remains; if one is still there, Inspect below
        // reports Blocked and the mismatch exception is thrown.
        if (recovering && !FrozenClientRestore.HasPendingRepair(ffxiPath))
        {
            return "Recovered original client DLLs. Backups retained. Check client readiness before playing.";
        }

        if (Inspect(ffxiPath).Kind != Kind.Current)
        {
            throw new InvalidOperationException(
                "Windows finished, but the game files still do not match the September client.");
        }

        return "Put the three September 2026 game DLLs back. PlayOnline files and DATs were left alone.";
    }

    /// <summary>
    /// FrozenClientRestore.Apply returns the backup location quoted in both messages; Inspect must
    /// then report Current or the backups are named in the error.
    /// </summary>
    private static string CopyFrozenFiles(string ffxiPath, IProgress<string>? progress)
    {
        var vault = VaultRoot()
                    ?? throw new InvalidOperationException(
                        "The September client files are not in this launcher.");
        var backup = new FrozenClientRestore(null).Apply(vault, ffxiPath, text => progress?.Report(text));
        if (Inspect(ffxiPath).Kind != Kind.Current)
        {
            throw new InvalidOperationException(
                "Client repair verification failed. Preserve backups at " + backup);
        }

        return $"Repaired the three September game DLLs. Original files are backed up at {backup}";
    }

    /// <summary>
    /// Probes FFXiMain.dll, falling back to FFXi.dll; with neither present the folder is treated as
    /// not writable, so NeedsElevation asks for elevation.
    /// </summary>
    private static bool CanWriteGameFolder(string ffxiPath)
    {
        var probe = Path.Combine(ffxiPath, "FFXiMain.dll");
        if (!File.Exists(probe))
        {
            probe = Path.Combine(ffxiPath, "FFXi.dll");
        }

        if (!File.Exists(probe) || !CanWriteFile(probe))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Order matters: an unwritable probe always elevates, an administrator never does, and an
    /// ordinary user elevates only for paths containing "Program Files" in any case, even when the
    /// probe opened for writing.
    /// </summary>
    private static bool NeedsElevation(string ffxiPath)
    {
        if (!CanWriteGameFolder(ffxiPath))
        {
            return true;
        }

        if (IsAdministrator())
        {
            return false;
        }

        return ffxiPath.Contains("Program Files", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Opens for read/write without writing. Access denied means no permission; any other
    /// IOException, such as the file being held open elsewhere, is treated as writable so a lock is
    /// not mistaken for a permission problem.
    /// </summary>
    private static bool CanWriteFile(string path)
    {
        try
        {
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.ReadWrite,
                FileShare.Read | FileShare.Write | FileShare.Delete
            );
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (IOException)
        {
            return true;
        }
    }

    /// <summary>
    /// The helper writes this per-user file and the parent reads it, each building the path from
    /// its own application data folder.
    /// </summary>
    private static string ResultPath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, "SelveRo", "restore-september.txt");
    }

    /// <summary>
    /// Names are given without extension, as GetProcessesByName expects; a lookup that throws is
    /// skipped rather than counted as running.
    /// </summary>
    internal static bool GameLooksRunning()
    {
        string[] names = ["pol", "ffxi", "FFXiMain", "ashita", "Ashita-cli"];
        foreach (var name in names)
        {
            try
            {
                if (Process.GetProcessesByName(name).Length > 0)
                {
                    return true;
                }
            }
            catch
            {
                // ignore inaccessible system processes
            }
        }

        return false;
    }

    /// <summary>
    /// All three files must exist in both folders with equal SHA-256 hex strings; the first missing
    /// or differing file returns false.
    /// </summary>
    private static bool CriticalFilesMatch(string ffxiPath, string vault)
    {
        foreach (var file in CriticalFiles)
        {
            var live = Path.Combine(ffxiPath, file);
            var frozen = Path.Combine(vault, file);
            if (!File.Exists(live) || !File.Exists(frozen))
            {
                return false;
            }

            if (!string.Equals(Sha256(live), Sha256(frozen), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    private static string Sha256(string path)
    {
        using var sha = SHA256.Create();
        using var stream = FileReplace.OpenReadShared(path);
        return Convert.ToHexString(sha.ComputeHash(stream));
    }

    /// <summary>
    /// Returns the highest version found anywhere in patch.cfg, or null when the file is missing or
    /// holds no match. For text containing 30250101_0 and 30260904_1 the sort puts 30260904_1 last
    /// and it is returned. The suffix is a single digit.
    /// </summary>
    private static string? ReadInstalledVersion(string ffxiPath)
    {
        var patchCfg = Path.Combine(ffxiPath, "patch.cfg");
        if (!File.Exists(patchCfg))
        {
            return null;
        }

        string text;
        using (var stream = FileReplace.OpenReadShared(patchCfg))
        using (var reader = new StreamReader(stream))
        {
            text = reader.ReadToEnd();
        }

        var matches = Regex.Matches(text, @"30\d{6}_\d");
        if (matches.Count == 0)
        {
            return null;
        }

        return matches.Select(match => match.Value)
               .OrderBy(version => version, Comparer<string>.Create(CompareVersions))
               .Last();
    }

    /// <summary>
    /// Compares the eight-digit part first, then the suffix, by integer subtraction; inputs come
    /// from the patch.cfg regex or TargetVersion, so both halves exist and fit an int. For example,
    /// 30260904_1 against 30260904_3 gives 1 - 3 = -2.
    /// </summary>
    private static int CompareVersions(string left, string right)
    {
        var a = left.Split('_');
        var b = right.Split('_');
        var dateCompare = int.Parse(a[0]) - int.Parse(b[0]);
        if (dateCompare != 0)
        {
            return dateCompare;
        }

        return int.Parse(a[1]) - int.Parse(b[1]);
    }
}

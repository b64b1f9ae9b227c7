/*
 * Finds a game install folder, a runtime folder of either AshitaEdition, a Rennetia folder and a
 * loader executable. It does this by walking ordered candidate lists built from registry values,
 * fixed guesses and Steam library folders, and keeping the first candidate that passes a
 * file-existence test. The candidate lists come from lazy iterators, so probing stops at the first
 * match and later registry or disk reads never run. Edition checks go through ResolveAshitaRoot,
 * which accepts the runtime folder itself or a parent up to two levels above it. EnsurePolBoot
 * then turns a found loader into a pol.exe copy beside it, unless it sits in the official viewer
 * folder.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SelveRo.Services;

/// <summary>
/// Locates the FFXI disc, an Ashita runtime, optional Rennetia4, and xiloader.
/// </summary>
public static class PathFinder
{
    /// <summary>
    /// Order decides priority: registry install folders come before hard-coded guesses, and those
    /// come before Steam libraries. The first folder LooksLikeFfxi accepts is returned, or null
    /// when none match.
    /// </summary>
    public static string? FindFfxi()
    {
        foreach (var path in EnumerateFfxiCandidates())
        {
            if (LooksLikeFfxi(path))
                return path;
        }

        return null;
    }

    public static string? FindAshita()
    {
        // Every candidate is scanned rather than stopping at the first hit, because a V4 root
        // anywhere in the list outranks a V3 root found earlier; within each edition the earliest
        // candidate wins.
        string? best = null;
        string? legacy = null;
        // Keyed by full path ignoring case, so a parent guess and the folder itself, when both
        // resolve to the same root, are probed only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in EnumerateAshitaCandidates())
        {
            var root = ResolveAshitaRoot(candidate);
            if (root == null || !seen.Add(Path.GetFullPath(root)))
                continue;

            var edition = DetectAshita(root);
            if (edition == AshitaEdition.V4 && best == null)
                best = root;
            else if (edition == AshitaEdition.V3 && legacy == null)
                legacy = root;
        }

        // Example: candidates resolving to C:\Ashita (V3) and then C:\Ashita-v4 (V4) return
        // C:\Ashita-v4. With no V4 the first V3 root is returned, and with neither the result is
        // null.
        return best ?? legacy;
    }

    public static string? FindRennetia()
    {
        // The registry install path is yielded before the fixed guesses, so it wins whenever it
        // holds the executable.
        foreach (var path in EnumerateRennetiaCandidates())
        {
            if (LooksLikeRennetia(path))
                return path;
        }

        return null;
    }

    /// <summary>
    /// Finds a loader for the game folder. Tries the client-specific layout first,
    /// then falls back to standard locations used by either loader kind.
    /// </summary>
    public static string? FindXiloader(string? ashitaPath, string? rennetiaPath = null,
        string? preferKind = null)
    {
        // Ordered list of loader paths; each folder contributes pol.exe before xiloader.exe, and
        // the first file that exists is returned at the end.
        var guesses = new List<string>();

        void AddAshita()
        {
            if (string.IsNullOrWhiteSpace(ashitaPath)) return;
            // Inside the Ashita path the two subfolders are tried before the path itself.
            AddLoaderPair(guesses, Path.Combine(ashitaPath, "ffxi-bootmod"));
            AddLoaderPair(guesses, Path.Combine(ashitaPath, "bootloader"));
            AddLoaderPair(guesses, ashitaPath);
        }

        void AddRennetia()
        {
            if (!string.IsNullOrWhiteSpace(rennetiaPath))
                AddLoaderPair(guesses, rennetiaPath);
        }

        // preferKind only reorders the client-specific folders, and the fixed viewer paths and
        // fallback folders always follow them. Any value other than Rennetia, including null, puts
        // the Ashita folders first.
        if (string.Equals(preferKind, "Rennetia", StringComparison.OrdinalIgnoreCase))
        {
            AddRennetia();
            AddAshita();
        }
        else
        {
            AddAshita();
            AddRennetia();
        }

        guesses.AddRange([
            @"C:\Program Files (x86)\PlayOnline\SquareEnix\PlayOnlineViewer\xiloader.exe",
            @"C:\Program Files\PlayOnline\SquareEnix\PlayOnlineViewer\xiloader.exe",
        ]);

        // Legendary assistant install layout (Desktop\Selvero\tools)
        var exeDir = AppContext.BaseDirectory;
        AddLoaderPair(guesses, Path.Combine(exeDir, "tools"));
        AddLoaderPair(guesses, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "SelveRo", "tools"));
        AddLoaderPair(guesses, ClientInstallService.DefaultRoot());
        AddLoaderPair(guesses, ClientInstallService.DefaultClientFolder("Ashita"));
        AddLoaderPair(guesses, ClientInstallService.DefaultClientFolder("Rennetia"));

        // File.Exists is evaluated in list order, so earlier guesses shadow later ones; a folder
        // added twice only repeats a check.
        return guesses.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Legendary installs use a copy named pol.exe in the client folder — not the official Viewer path.
    /// </summary>
    public static string EnsurePolBoot(string loaderPath)
    {
        // Blank or missing paths are returned as given and nothing is copied.
        if (string.IsNullOrWhiteSpace(loaderPath) || !File.Exists(loaderPath))
            return loaderPath;

        // Both the file and its folder are tested, so a loader inside the official viewer folder
        // is never copied to pol.exe.
        if (IsOfficialPlayOnlineViewer(loaderPath))
            return loaderPath;

        var folder = Path.GetDirectoryName(loaderPath);
        if (string.IsNullOrEmpty(folder) || IsOfficialPlayOnlineViewer(folder))
            return loaderPath;

        var pol = Path.Combine(folder, "pol.exe");
        // A loader already named pol.exe is returned as is, with no copy.
        if (Path.GetFileName(loaderPath).Equals("pol.exe", StringComparison.OrdinalIgnoreCase))
            return loaderPath;

        try
        {
            // Comparing full paths keeps a file from being copied onto itself when the two
            // spellings differ only in case or relative form. The copy overwrites any older
            // pol.exe.
            if (!string.Equals(Path.GetFullPath(loaderPath), Path.GetFullPath(pol), StringComparison.OrdinalIgnoreCase))
                File.Copy(loaderPath, pol, overwrite: true);
            return pol;
        }
        catch
        {
            // If the copy fails, an existing pol.exe is still preferred over the original loader;
            // for example, a locked pol.exe left by an earlier run is returned unchanged.
            return File.Exists(pol) ? pol : loaderPath;
        }
    }

    public static bool IsOfficialPlayOnlineViewer(string path)
    {
        // Forward slashes are normalised so both separator styles match. The test matches paths
        // inside the viewer folder and paths ending with its name, ignoring case.
        var normalized = path.Replace('/', '\\');
        return normalized.Contains("\\PlayOnlineViewer\\", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith("\\PlayOnlineViewer", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// pol.exe is added first so a copy made by EnsurePolBoot is found before the original loader
    /// in the same folder.
    /// </summary>
    private static void AddLoaderPair(List<string> guesses, string folder)
    {
        guesses.Add(Path.Combine(folder, "pol.exe"));
        guesses.Add(Path.Combine(folder, "xiloader.exe"));
    }

    /// <summary>
    /// The folder must exist, and then either the FFXi.dll file or a ROM subfolder is enough.
    /// </summary>
    public static bool LooksLikeFfxi(string path) =>
        Directory.Exists(path) &&
        (File.Exists(Path.Combine(path, "FFXi.dll")) ||
         Directory.Exists(Path.Combine(path, "ROM")));

    /// <summary>True when the folder is a PAL (EU) client.</summary>
    public static bool IsPalFfxi(string path) =>
        ClientRegion.Detect(path) == GameRegion.EU;

    public static int AshitaPlayOnlineLanguage(string path) =>
        ClientRegion.AshitaLanguage(ClientRegion.RequireEnglish(path));

    /// <summary>
    /// JP gets a label but is not rejected; any other GameRegion value falls to the unknown label.
    /// </summary>
    public static string FfxiRegionLabel(string path) =>
        ClientRegion.Detect(path) switch
        {
            GameRegion.US => "US / English",
            GameRegion.EU => "EU / English",
            GameRegion.JP => "JP (not validated)",
            _ => "Unknown region",
        };

    public static bool LooksLikeAshita(string path) =>
        ResolveAshitaRoot(path) != null;

    public static bool IsAshitaV4(string path) =>
        DetectAshita(path) == AshitaEdition.V4;

    public static bool IsAshitaV3(string path) =>
        DetectAshita(path) == AshitaEdition.V3;

    public static AshitaEdition DetectAshita(string path)
    {
        var root = ResolveAshitaRoot(path);
        return root == null ? AshitaEdition.None : DetectAshitaAt(root);
    }

    public static string AshitaLabel(string path) =>
        DetectAshita(path) switch
        {
            AshitaEdition.V4 => "Ashita v4",
            AshitaEdition.V3 => "Ashita v3",
            _ => "Ashita",
        };

    /// <summary>The Ashita folder itself, or a parent such as Desktop\Ashita-v4.</summary>
    public static string? ResolveAshitaRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Trailing separators are stripped, so C:\Ashita\ and C:\Ashita return the same string.
        path = path.Trim().TrimEnd('\\', '/');
        if (!Directory.Exists(path)) return null;

        // The folder itself wins over any descendant.
        if (DetectAshitaAt(path) != AshitaEdition.None) return path;

        // Depth-first search two levels deep in enumeration order: each child is tested, then its
        // own subfolders, before the next child. A parent holding both v3 and v4 folders therefore
        // yields whichever is reached first. An unreadable folder ends the search with null
        // instead of throwing.
        try
        {
            foreach (var child in Directory.EnumerateDirectories(path))
            {
                if (DetectAshitaAt(child) != AshitaEdition.None) return child;
                foreach (var second in Directory.EnumerateDirectories(child))
                {
                    if (DetectAshitaAt(second) != AshitaEdition.None) return second;
                }
            }
        }
        catch { /* best effort */ }

        return null;
    }

    private static AshitaEdition DetectAshitaAt(string path)
    {
        // Markers are tested in a fixed order: Ashita-cli.exe means V4 and injector.exe means V3,
        // whatever else is present.
        if (File.Exists(Path.Combine(path, "Ashita-cli.exe")))
            return AshitaEdition.V4;
        if (File.Exists(Path.Combine(path, "injector.exe")))
            return AshitaEdition.V3;
        // Only a folder holding ashita.exe alone needs the extra check below; without pivot.dll or
        // config\boot it counts as V3.
        if (!File.Exists(Path.Combine(path, "ashita.exe")))
            return AshitaEdition.None;

        // v4 builds that ship ashita.exe without Ashita-cli.exe
        if (File.Exists(Path.Combine(path, "polplugins", "pivot.dll")) ||
            Directory.Exists(Path.Combine(path, "config", "boot")))
            return AshitaEdition.V4;

        return AshitaEdition.V3;
    }

    public static bool LooksLikeRennetia(string path) =>
        File.Exists(Path.Combine(path, "Rennetia.exe")) ||
        File.Exists(Path.Combine(path, "rennetia.exe"));

    /// <summary>Rennetia with settings.xml, hook.dll, addons or plugins present.</summary>
    public static bool LooksLikeReadyRennetia(string path) =>
        LooksLikeRennetia(path) &&
        (File.Exists(Path.Combine(path, "settings.xml")) ||
         File.Exists(Path.Combine(path, "hook.dll")) ||
         Directory.Exists(Path.Combine(path, "addons")) ||
         Directory.Exists(Path.Combine(path, "plugins")));

    /// <summary>
    /// Any clientKind other than Rennetia, including null, is tested through ResolveAshitaRoot, so
    /// a parent of the runtime folder also passes.
    /// </summary>
    public static bool LooksLikeClient(string? clientKind, string path) =>
        string.Equals(clientKind, "Rennetia", StringComparison.OrdinalIgnoreCase)
            ? LooksLikeRennetia(path)
            : LooksLikeAshita(path);

    private static IEnumerable<string> EnumerateFfxiCandidates()
    {
        foreach (var keyPath in new[]
        {
            @"SOFTWARE\WOW6432Node\PlayOnlineUS\InstallFolder",
            @"SOFTWARE\PlayOnlineUS\InstallFolder",
            @"SOFTWARE\WOW6432Node\PlayOnline\InstallFolder",
            @"SOFTWARE\WOW6432Node\PlayOnlineEU\InstallFolder",
            @"SOFTWARE\PlayOnlineEU\InstallFolder",
        })
        {
            // Every string value under each key is yielded, not one named value. Trailing
            // backslashes are trimmed before the path is returned.
            foreach (var installFolder in ReadInstallFolderValues(Registry.LocalMachine, keyPath))
                yield return installFolder.TrimEnd('\\');
        }

        foreach (var guess in new[]
                 {
                     @"C:\Program Files (x86)\PlayOnline\SquareEnix\FINAL FANTASY XI",
                     @"C:\Program Files\PlayOnline\SquareEnix\FINAL FANTASY XI",
                     @"C:\PlayOnline\SquareEnix\FINAL FANTASY XI",
                     @"C:\ValhallaXI\SquareEnix\FINAL FANTASY XI",
                     @"D:\PlayOnline\SquareEnix\FINAL FANTASY XI",
                     @"C:\Program Files (x86)\PlayOnlineEU\SquareEnix\FINAL FANTASY XI",
                     @"C:\Program Files\PlayOnlineEU\SquareEnix\FINAL FANTASY XI",
                     @"C:\PlayOnlineEU\SquareEnix\FINAL FANTASY XI",
                 })
        {
            yield return guess;
        }

        foreach (var path in EnumerateSteamFfxiCandidates())
            yield return path;
    }

    private static IEnumerable<string> EnumerateSteamFfxiCandidates()
    {
        foreach (var library in EnumerateSteamLibraries())
        {
            // Three folder layouts are guessed per library; whether they exist is left to
            // LooksLikeFfxi.
            yield return Path.Combine(library,
                "steamapps", "common", "FFXIPAL", "SquareEnix", "FINAL FANTASY XI");
            yield return Path.Combine(library,
                "steamapps", "common", "FINAL FANTASY XI", "SquareEnix", "FINAL FANTASY XI");
            yield return Path.Combine(library,
                "steamapps", "common", "FFXI", "SquareEnix", "FINAL FANTASY XI");
        }
    }

    private static IEnumerable<string> EnumerateSteamLibraries()
    {
        var roots = new List<string>();

        void addRoot(string? path)
        {
            // Blank entries are dropped, and trailing separators are trimmed so the seen set
            // treats a root written with or without a slash as one entry.
            if (string.IsNullOrWhiteSpace(path)) return;
            var trimmed = path.Trim().TrimEnd('\\', '/');
            if (trimmed.Length > 0)
                roots.Add(trimmed);
        }

        try
        {
            // Registry failures are swallowed, and the fixed roots below are still added.
            using var steamKey = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            addRoot(steamKey?.GetValue("SteamPath") as string);
        }
        catch { /* optional */ }

        addRoot(@"C:\Program Files (x86)\Steam");
        addRoot(@"C:\Program Files\Steam");
        addRoot(@"D:\Steam");
        addRoot(@"D:\SteamLibrary");

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            // A root already yielded, either as a root or as a library path, is skipped along with
            // its library file.
            if (!seen.Add(root)) continue;
            yield return root;

            var vdf = Path.Combine(root, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(vdf)) continue;

            string contents;
            try { contents = File.ReadAllText(vdf); }
            catch { continue; }

            // Every quoted path value is pulled out of the library file by regex rather than a
            // full parse, and doubled backslashes are collapsed. Example: "path" "D:\\Games"
            // yields D:\Games.
            foreach (Match match in Regex.Matches(contents, "\"path\"\\s+\"([^\"]+)\""))
            {
                var libPath = match.Groups[1].Value.Replace(@"\\", @"\");
                // Library paths are deduplicated against the roots, but they are not added to
                // roots, so their own library files are never read.
                if (seen.Add(libPath))
                    yield return libPath;
            }
        }
    }

    private static IEnumerable<string> EnumerateAshitaCandidates()
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // Order matters because FindAshita keeps the first root of each edition it resolves from
        // this list.
        foreach (var guess in new[]
                 {
                     // v4 first
                     ClientInstallService.DefaultClientFolder("Ashita"),
                     Path.Combine(local, "Ashita"),
                     Path.Combine(local, "Ashita-v4"),
                     @"C:\Ashita-v4",
                     @"C:\Ashita v4",
                     @"C:\Ashita4",
                     Path.Combine(userProfile, "Ashita-v4"),
                     Path.Combine(desktop, "Ashita-v4"),
                     Path.Combine(desktop, "Ashita v4"),
                     Path.Combine(userProfile, "Ashita"),
                     Path.Combine(desktop, "Ashita"),
                     Path.Combine(userProfile, "Documents", "Ashita"),
                     @"C:\Ashita",
                     // v3 fallback
                     @"C:\Ashita-v3",
                     @"C:\Ashita v3",
                     @"C:\Ashita3",
                     Path.Combine(userProfile, "Ashita-v3"),
                     Path.Combine(desktop, "Ashita-v3"),
                     @"C:\Program Files (x86)\Ashita",
                     @"C:\Program Files\Ashita",
                 })
        {
            yield return guess;
        }
    }

    private static IEnumerable<string> EnumerateRennetiaCandidates()
    {
        string? installPath = null;
        try
        {
            // Any registry failure leaves installPath null, and only the fixed guesses are
            // yielded.
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Rennetia");
            var value = key?.GetValue("InstallPath") as string;
            if (!string.IsNullOrWhiteSpace(value))
                installPath = value.TrimEnd('\\');
        }
        catch
        {
            // optional
        }

        if (!string.IsNullOrWhiteSpace(installPath))
            yield return installPath;

        foreach (var guess in new[]
                 {
                     ClientInstallService.DefaultClientFolder("Rennetia"),
                     @"C:\Program Files (x86)\Windower4",
                     @"C:\Program Files\Rennetia4",
                     @"C:\Rennetia4",
                     @"D:\Rennetia4",
                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                         "Rennetia4"),
                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                         "Rennetia4"),
                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                         "Rennetia"),
                 })
        {
            yield return guess;
        }
    }

    /// <summary>
    /// Yields every non-blank string value under the key. A failed open, a missing key or an
    /// unreadable name list yields nothing, and non-string or unreadable values are skipped.
    /// </summary>
    private static IEnumerable<string> ReadInstallFolderValues(RegistryKey hive, string keyPath)
    {
        RegistryKey? key;
        try { key = hive.OpenSubKey(keyPath); }
        catch { yield break; }

        if (key == null)
            yield break;

        // The key is disposed when enumeration finishes or when the caller stops early, as
        // FindFfxi does on its first match.
        using (key)
        {
            string[] names;
            try { names = key.GetValueNames(); }
            catch { yield break; }

            foreach (var name in names)
            {
                string? value = null;
                try { value = key.GetValue(name) as string; }
                catch { /* ignore */ }

                if (!string.IsNullOrWhiteSpace(value))
                    yield return value;
            }
        }
    }
}

/*
 * Prepares a separate runtime and writes the boot profile its launcher starts. ManagedAshita
 * rewrites the sandbox registry file's unscoped root section into one scoped under SOFTWARE,
 * keeping a backup first. ValidateIsolationFiles fails until the sandbox files exist and that
 * rewrite has been done, so repair has to run before validation can pass. AshitaBootService picks
 * the launcher executable by edition and fills config/boot/Legendary[-slug].ini with loader,
 * language, plugin, graphics and gamepad values. The file path and the launcher argument both come
 * from Profile, so the same slug must reach every writer and LauncherArguments.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace SelveRo.Services;

/// <summary>Isolation checks and registry scope repair for a separate Ashita runtime.</summary>
public static class ManagedAshita
{
    public static void RepairRegistryRoot(string runtime)
    {
        // The search text is the literal section header as stored in the file, not a pattern
        // applied here. It is matched and replaced as plain text, ignoring case.
        const string legacyRootSection = "[(PlayOnline|PlayOnlineUS|PlayOnlineEU)$]";
        const string scopedRootSection =
            "[SOFTWARE\\\\(Wow6432Node\\\\)?(PlayOnline|PlayOnlineUS|PlayOnlineEU)$]";
        var registryPath = Path.Combine(runtime, "config", "sandbox",
            "sandbox.registry.ini");
        ManagedClient.CheckAncestry(registryPath);
        var text = File.ReadAllText(registryPath);
        // A file without the unscoped header needs no repair, so nothing is backed up or written
        // and repeated calls change nothing.
        if (!text.Contains(legacyRootSection, StringComparison.OrdinalIgnoreCase))
            return;
        var backupPath = registryPath + ".before-root-scope.bak";
        ManagedClient.CheckAncestry(backupPath);
        // An existing backup with the same content is reused. One with different content is kept,
        // and a GUID suffix gives the new backup a unique name, so an earlier saved copy is not
        // overwritten.
        if (File.Exists(backupPath)
            && File.ReadAllText(backupPath) != text)
            backupPath += "." + Guid.NewGuid().ToString("N");
        ManagedClient.CheckAncestry(backupPath);
        // The copy is taken before the rewrite, so the backup holds the unscoped text.
        if (!File.Exists(backupPath)) File.Copy(registryPath, backupPath);
        // Every occurrence is replaced. The scoped header adds a SOFTWARE level and an optional
        // Wow6432Node level, written with doubled backslashes in the file text.
        File.WriteAllText(registryPath, text.Replace(legacyRootSection,
            scopedRootSection, StringComparison.OrdinalIgnoreCase));
    }

    public static void ValidateIsolationFiles(string runtime)
    {
        // Each file must exist and be non-empty; the first one that fails is named in the
        // exception.
        foreach (var relative in new[] { "polplugins/sandbox.dll",
            "config/sandbox/sandbox.registry.ini", "config/sandbox/sandbox.ini" })
        {
            var path = Path.Combine(runtime, relative);
            ManagedClient.CheckAncestry(path);
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
                throw new IOException("The separate Ashita runtime is incomplete (" +
                    relative + "). Repair the Legendary setup package before playing.");
        }
        var normalizedRegistry = File.ReadAllText(Path.Combine(runtime, "config",
            "sandbox", "sandbox.registry.ini"));
        // Fails while the unscoped header that RepairRegistryRoot replaces is still present, so
        // validation passes only after that repair.
        if (normalizedRegistry.Contains("[(PlayOnline|PlayOnlineUS|PlayOnlineEU)$]",
            StringComparison.OrdinalIgnoreCase))
            throw new IOException("This separate Ashita copy needs its isolation " +
                "repair before playing. Run Set up / Repair Legendary to protect " +
                "your retail PlayOnline installation.");
    }
}

/// <summary>Writes the Legendary boot profile (config/boot/Legendary[-slug].ini) that the Ashita launcher starts.</summary>
public static class AshitaBootService
{
    const string ProfileName = "Legendary";

    /// <summary>Ashita-cli.exe for v4, injector.exe for v3 (ashita.exe when a build ships only that).</summary>
    public static string? FindLauncher(string ashitaPath)
    {
        // Array order sets preference: the first name that exists in the folder wins. An
        // unrecognised edition yields an empty list and so null.
        var names = PathFinder.DetectAshita(ashitaPath) switch
        {
            AshitaEdition.V4 => new[] { "Ashita-cli.exe", "ashita.exe" },
            AshitaEdition.V3 => new[] { "injector.exe", "ashita.exe" },
            _ => []
        };
        return names.Select(name => Path.Combine(ashitaPath, name)).FirstOrDefault(File.Exists);
    }

    /// <summary>Writes the loader and its command into the boot profile; sets an English client region when the game folder is supplied.</summary>
    public static void WriteLegendaryProfile(string ashitaPath, string? xiloaderPath, string command, string? displaySlug, string? ffxiPath)
    {
        var path = ProfilePath(ashitaPath, displaySlug);
        var ini = SimpleIni.Load(path);
        ini.Set("ashita.launcher", "autoclose", "1");
        ini.Set("ashita.launcher", "name", Profile(displaySlug));
        // Only when a game folder is given is the command rewritten for the client region and are
        // both language keys set; otherwise the command is written unchanged.
        if (!string.IsNullOrWhiteSpace(ffxiPath))
        {
            var region = ClientRegion.RequireEnglish(ffxiPath);
            command = ClientRegion.LoaderCommand(command, region);
            var language = ClientRegion.AshitaLanguage(region).ToString();
            ini.Set("ashita.language", "playonline", language);
            ini.Set("ashita.language", "ashita", language);
        }
        // A null loader path is stored as an empty value rather than left out.
        ini.Set("ashita.boot", "file", xiloaderPath ?? "");
        ini.Set("ashita.boot", "command", command);
        ini.Set("ashita.boot", "gamemodule", "ffximain.dll");
        ini.Set("ashita.boot", "script", "default.txt");
        // Ashita v4 loads only the PlayOnline plugins listed here: XIPivot, and Sandbox for the prepared game copy.
        if (XiPivotService.MatchesClient("Ashita", ashitaPath)) ini.Set("ashita.polplugins", "pivot", "1");
        // Plugin flags are only switched on here. A value already in the file is not cleared when
        // its condition is false.
        if (File.Exists(ManagedClient.ManifestPath)) ini.Set("ashita.polplugins", "sandbox", "1");
        ini.Save(path);
    }

    /// <summary>
    /// Only the file name is returned; for example, slug "eu" gives "Legendary-eu.ini". ashitaPath
    /// does not enter the result.
    /// </summary>
    public static string LauncherArguments(string ashitaPath, string? displaySlug) => Profile(displaySlug) + ".ini";

    /// <summary>Mirrors launcher graphics into the boot profile's FFXI registry values.</summary>
    public static void WriteGraphics(string clientPath, int width, int height, int uiScalePercent, string windowMode, string graphicsQuality, string? slug)
    {
        // A blank or missing folder makes this a silent no-op. The folder is used as the profile
        // root, just as ashitaPath is elsewhere.
        if (string.IsNullOrWhiteSpace(clientPath) || !Directory.Exists(clientPath)) return;
        var path = ProfilePath(clientPath, slug);
        var ini = SimpleIni.Load(path);
        var (menuWidth, menuHeight) = GraphicsService.MenuResolution(width, height, uiScalePercent);
        // Quality names are matched case-insensitively. Any value other than performance or
        // balanced, including an empty string, gets the highest set ("6", "2", "1").
        var (mips, animation, bump) = graphicsQuality.ToLowerInvariant() switch
        {
            "performance" => ("0", "0", "0"),
            "balanced" => ("4", "1", "1"),
            _ => ("6", "2", "1")
        };
        ini.Set("ffxi.registry", "0000", mips);
        ini.Set("ffxi.registry", "0001", width.ToString());
        ini.Set("ffxi.registry", "0002", height.ToString());
        ini.Set("ffxi.registry", "0011", animation);
        ini.Set("ffxi.registry", "0017", bump);
        // 0 fullscreen, 1 windowed, 3 borderless window
        ini.Set("ffxi.registry", "0034", windowMode.ToLowerInvariant() switch { "fullscreen" => "0", "windowed" => "1", _ => "3" });
        ini.Set("ffxi.registry", "0037", menuWidth.ToString());
        ini.Set("ffxi.registry", "0038", menuHeight.ToString());
        ini.Save(path);
    }

    public static void WriteGamepad(string clientPath, string padMode, string padSin, string? padGuid, bool enabled, string? slug)
    {
        var path = ProfilePath(clientPath, slug);
        var ini = SimpleIni.Load(path);
        // The flag is inverted: enabled writes "0" to disableenumeration. Unlike WriteGraphics,
        // this method does not check that the folder exists first.
        ini.Set("ashita.input", "gamepad.disableenumeration", enabled ? "0" : "1");
        ini.Set("ffxi.registry", "padmode000", padMode);
        ini.Set("ffxi.registry", "padsin000", padSin);
        // A blank GUID removes the key instead of writing an empty one.
        if (string.IsNullOrWhiteSpace(padGuid)) ini.Remove("ffxi.registry", "padguid000");
        else ini.Set("ffxi.registry", "padguid000", padGuid);
        ini.Save(path);
    }

    public static string BuildXiloaderCommand(string serverHost, string username, string password, bool hairpin)
    {
        // Windows argument rules: a quote is escaped, and the backslashes before it or before the closing quote are doubled.
        static string Arg(string value) => value.Length > 0 && !value.Any(c => char.IsWhiteSpace(c) || c == '"')
            ? value : "\"" + Regex.Replace(value, @"(\\*)(""|\z)", m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Length > 0 ? "\\\"" : "")) + "\"";
        // Host and user are trimmed but the password is not, so leading or trailing spaces in a
        // password survive.
        var command = $"--server {Arg(serverHost.Trim())} --user {Arg(username.Trim())} --pass {Arg(password)}";
        return hairpin ? command + " --hairpin" : command;
    }

    /// <summary>
    /// A blank slug gives plain "Legendary"; "eu" gives "Legendary-eu".
    /// </summary>
    static string Profile(string? slug) => string.IsNullOrWhiteSpace(slug) ? ProfileName : ProfileName + "-" + slug;

    static string ProfilePath(string ashitaPath, string? slug) => Path.Combine(ashitaPath, "config", "boot", Profile(slug) + ".ini");
}

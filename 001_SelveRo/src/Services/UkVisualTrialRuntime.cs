/*
 * Decides whether a launch should use a separate per-user trial copy of the Rennetia client rather
 * than the normal installation, and checks that copy before returning its path. Resolve first
 * refuses a normal folder that carries a trial marker. It then returns null unless the portal host
 * equals TestHost, the client kind is Rennetia and the launcher's readiness marker file exists.
 * Only after that does Validate run, throwing InvalidOperationException on the first missing or
 * wrong piece. IsOptInRuntimePath repeats the marker and path checks for an arbitrary path using
 * the default roots.
 */
using SelveRo.Models;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
namespace SelveRo.Services;

/// <summary>Resolves test-host Rennetia to an isolated per-user trial copy.</summary>
public static class UkVisualTrialRuntime
{
    public const string TestHost = "203.0.113.10";
    /// <summary>
    /// The same file name serves as the launcher-side readiness file and as one of the two names
    /// that flag a folder as a trial copy in HasTrialMarker.
    /// </summary>
    internal const string MarkerName = "uk-visual-trial.ready";
    /// <summary>
    /// The marker file's content must equal this exactly after trimming, compared ordinally in both
    /// Validate and IsOptInRuntimePath.
    /// </summary>
    internal const string MarkerText = "Legendary UK visual trial Rennetia runtime v1";

    /// <summary>Returns the isolated runtime path, null when the UK trial overlay is absent, or throws for unsafe state.</summary>
    public static string? Resolve(string? portalSelectedHost, string clientKind, string normalRennetiaPath, string? launcherRoot = null, string? localDataRoot = null)
    {
        launcherRoot ??= AppContext.BaseDirectory;
        localDataRoot ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Legendary", "UKVisualTrial");
        var runtime = Path.GetFullPath(Path.Combine(localDataRoot, "Rennetia"));
        // This check runs before the host test, so a marked folder passed as the normal path
        // throws for every host and client kind, not only for the trial host.
        if (HasTrialMarker(normalRennetiaPath))
            throw new InvalidOperationException("The marked UK visual trial folder cannot be used as the normal Rennetia installation. Choose the normal Rennetia folder; the launcher selects the isolated trial copy for the UK test host.");
        // The host is trimmed and compared case-sensitively, and a null host never matches. The
        // client kind ignores case, so "rennetia" also qualifies.
        if (!string.Equals(portalSelectedHost?.Trim(), TestHost, StringComparison.Ordinal) ||
            !string.Equals(clientKind, "Rennetia", StringComparison.OrdinalIgnoreCase))
            return null;
        var marker = Path.Combine(launcherRoot, "local-data", "uk-visual-trial", MarkerName);
        // Without the launcher's marker file the trial is treated as not installed, and the caller
        // gets null rather than an error.
        if (!File.Exists(marker))
            return null;
        Validate(runtime, marker, normalRennetiaPath);
        return runtime;
    }

    /// <summary>
    /// A folder counts as a trial copy when it exists and holds either the profile text file or the
    /// readiness marker. Null, blank or missing paths give false.
    /// </summary>
    private static bool HasTrialMarker(string? path) =>
        !string.IsNullOrWhiteSpace(path) && Directory.Exists(path) &&
        (File.Exists(Path.Combine(path, "LEGENDARY-UK-TRIAL-PROFILE.txt")) ||
         File.Exists(Path.Combine(path, MarkerName)));

    internal static bool HasTrialMarkerForRefresh(string? path) => HasTrialMarker(path);

    public static bool IsOptInRuntimePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var runtime = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Legendary", "UKVisualTrial", "Rennetia"));
        var marker = Path.Combine(AppContext.BaseDirectory, "local-data", "uk-visual-trial", MarkerName);
        // Short-circuiting means the marker is read only when it exists. Both paths go through
        // ClientRegion.Canonical and are compared ignoring case.
        return File.Exists(marker) && File.ReadAllText(marker).Trim() == MarkerText &&
               string.Equals(ClientRegion.Canonical(path), ClientRegion.Canonical(runtime), StringComparison.OrdinalIgnoreCase);
    }

    private static void Validate(string runtime, string marker, string normalRennetiaPath)
    {
        if (File.ReadAllText(marker).Trim() != MarkerText)
            throw new InvalidOperationException("The UK visual trial Rennetia runtime is present but its readiness marker is missing or invalid.");
        if (!Directory.Exists(runtime) || RennetiaBootService.FindExe(runtime) is null)
            throw new InvalidOperationException("The UK visual trial Rennetia runtime is incomplete (Rennetia.exe is missing).");
        // The separation check applies only when the normal folder actually exists.
        if (!string.IsNullOrWhiteSpace(normalRennetiaPath) && Directory.Exists(normalRennetiaPath) &&
            string.Equals(ClientRegion.Canonical(runtime), ClientRegion.Canonical(normalRennetiaPath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The UK visual trial runtime must be separate from your normal Rennetia folder.");
        var pivot = Path.Combine(runtime, "addons", "XIPivot");
        if (!File.Exists(Path.Combine(pivot, "XIPivot.lua")))
            throw new InvalidOperationException("The UK visual trial runtime is missing XIPivot.");
        if (!File.Exists(Path.Combine(pivot, "libs", "_XIPivot.dll")))
            throw new InvalidOperationException("The UK visual trial runtime is missing XIPivot's native library.");
        var init = Path.Combine(runtime, "scripts", "init.txt");
        if (!File.Exists(init))
            throw new InvalidOperationException("The UK visual trial runtime is missing scripts/init.txt.");
        // Blank lines and lines starting with "--" are skipped. A line passes when it reads "lua",
        // then "load" or "l", then XIPivot followed by whitespace or the end of the line, ignoring
        // case. For example, "lua l XIPivot" passes but "lua load XIPivotX" does not.
        if (!File.ReadAllLines(init).Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith("--", StringComparison.Ordinal))
            .Any(line => Regex.IsMatch(line, @"^lua\s+(?:load|l)\s+XIPivot(?:\s|$)", RegexOptions.IgnoreCase))) throw new InvalidOperationException("scripts/init.txt must load XIPivot for the UK visual trial.");
        var dats = Path.Combine(pivot, "data", "DATs");
        var settings = Path.Combine(pivot, "data", "settings.xml");
        XDocument document;
        if (!File.Exists(settings)) throw new InvalidOperationException("The UK visual trial runtime is missing XIPivot data/settings.xml.");
        try
        {
            var raw = File.ReadAllText(settings);
            // Only a declaration at the very start of the text that claims version 1.1 is
            // rewritten to 1.0, keeping its quotes and other attributes, because the System.Xml
            // parser accepts only version 1.0.
            var xml = Regex.Replace(
                raw,
                @"\A(<\?xml\b[^?]*?\bversion\s*=\s*['""])1\.1(['""][^?]*\?>)",
                "${1}1.0${2}",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            document = XDocument.Parse(xml);
        }
        catch (Exception ex) when (ex is IOException or XmlException)
        {
            throw new InvalidOperationException("The UK visual trial XIPivot settings are invalid.", ex);
        }
        // Takes the first root child named "global" and its first child named "overlays", matching
        // local names ignoring case, then splits that text on commas, trimming entries and
        // dropping empty ones. A missing element gives an empty array, which fails the next check.
        // For example, " A , B ,," yields ["A","B"].
        var overlays = (document.Root?.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("global", StringComparison.OrdinalIgnoreCase))
            ?.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("overlays", StringComparison.OrdinalIgnoreCase))?.Value
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) ?? [];
        // Only the first two entries are fixed; any further overlays are allowed.
        if (overlays.Length < 2 || overlays[0] != "HomePoint-Aetheryte-Test" || overlays[1] != "Mist-Zone275-Test-20261113-r1")
            throw new InvalidOperationException("The first two UK visual trial XIPivot overlays must be HomePoint-Aetheryte-Test and Mist-Zone275-Test-20261113-r1 in that order.");
        // Each of the four paths is tested, and any single missing file throws.
        if (new[] {Path.Combine(dats, "HomePoint-Aetheryte-Test", "ROM", "3", "25.DAT"),
                 Path.Combine(dats, "Mist-Zone275-Test-20261113-r1", "ROM9", "0", "22.DAT"),
                 Path.Combine(dats, "Mist-Zone275-Test-20261113-r1", "ROM", "311", "115.DAT"),
                 Path.Combine(dats, "Mist-Zone275-Test-20261113-r1", "ROM", "311", "122.DAT")}.Any(path => !File.Exists(path)))
            throw new InvalidOperationException("The UK visual trial runtime is missing one or more of its four required trial DAT files.");
    }
}

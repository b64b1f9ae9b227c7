using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using SelveRo.Models;

namespace SelveRo.Services;

/// <summary>
/// XIPivot for the selected client. Rennetia: the addon folder addons/XIPivot (overlays in data/DATs, list in
/// data/settings.xml). Ashita: the Ashita root with polplugins/pivot.dll (overlays in polplugins/DATs, list in
/// config/pivot/pivot.ini). The Legendary overlay is named legendary and is listed first.
/// </summary>
public static class XiPivotService
{
    private const string Legendary = "legendary";
    private static readonly Regex DatPath = new(@"^ROM[0-9]*/[0-9]+/[0-9]+\.DAT$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static bool IsRennetia(string clientKind) =>
        string.Equals(clientKind, Constants.RennetiaClient, StringComparison.OrdinalIgnoreCase);

    public static string? Find(string clientKind, string? clientPath)
    {
        if (string.IsNullOrWhiteSpace(clientPath)) return null;
        var root = IsRennetia(clientKind) ? Path.Combine(clientPath, "addons", "XIPivot") : clientPath;
        return MatchesClient(clientKind, root) ? root : null;
    }

    public static bool MatchesClient(string clientKind, string pivotRoot) => IsRennetia(clientKind)
        ? File.Exists(Path.Combine(pivotRoot, "XIPivot.lua")) && File.Exists(Path.Combine(pivotRoot, "libs", "_XIPivot.dll"))
        : File.Exists(Path.Combine(pivotRoot, "polplugins", "pivot.dll"));

    public static string DatsRoot(string clientKind, string pivotRoot) => IsRennetia(clientKind)
        ? Path.Combine(pivotRoot, "data", "DATs")
        : Path.Combine(pivotRoot, "polplugins", "DATs");

    public static string OverlayDirectory(string clientKind, string pivotRoot) =>
        Path.Combine(DatsRoot(clientKind, pivotRoot), Legendary);

    /// <summary>Creates the legendary overlay with its ROM folder and lists it first in XIPivot's overlays.</summary>
    public static string PrepareLegendaryOverlay(string clientKind, string pivotRoot)
    {
        var overlay = OverlayDirectory(clientKind, pivotRoot);
        Directory.CreateDirectory(Path.Combine(overlay, "ROM"));
        SetOverlayEnabled(clientKind, pivotRoot, Legendary, true, true);
        return overlay;
    }

    public static void EnableBoot(string clientKind, string? clientPath)
    {
        // Ashita loads pivot from the boot profile's [ashita.polplugins] (AshitaBootService.WriteLegendaryProfile).
        if (!IsRennetia(clientKind) || string.IsNullOrWhiteSpace(clientPath) || !Directory.Exists(clientPath)) return;
        new AddonService().SetAutoload(clientKind, clientPath, "XIPivot", "addon", true);
    }

    /// <summary>Writes the DATs packaged next to the launcher (packaged/dats/ROM…) into the legendary overlay.</summary>
    public static int SeedLegendaryOverlay(string clientKind, string pivotRoot, string ffxiPath)
    {
        var overlay = OverlayDirectory(clientKind, pivotRoot);
        var count = 0;
        foreach (var dat in PackagedDats(ffxiPath))
        {
            AtomicFile.Copy(dat.Source, UpdateTransaction.SafePath(overlay, dat.Relative));
            count++;
        }
        return count;
    }

    public static int CountPendingOverlayFiles(string clientKind, string pivotRoot, string ffxiPath)
    {
        var overlay = OverlayDirectory(clientKind, pivotRoot);
        return PackagedDats(ffxiPath).Count(dat =>
        {
            var target = Path.Combine(overlay, dat.Relative);
            return !File.Exists(target) || new FileInfo(target).Length != new FileInfo(dat.Source).Length
                || UpdateTransaction.Hash(target) != UpdateTransaction.Hash(dat.Source);
        });
    }

    public static void ValidateOverlaySettings(string clientKind, string pivotRoot)
    {
        if (!MatchesClient(clientKind, pivotRoot))
            throw new IOException("XIPivot is not installed for this client. Complete client setup first.");
        ReadOverlays(clientKind, pivotRoot);
    }

    /// <summary>Adds or removes one overlay; with applyExternally the legendary overlay is kept first.</summary>
    public static void SetOverlayEnabled(string clientKind, string pivotRoot, string id, bool enabled, bool applyExternally)
    {
        var overlays = ReadOverlays(clientKind, pivotRoot);
        overlays.RemoveAll(o => o.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (enabled) overlays.Add(id);
        if (applyExternally)
        {
            overlays.RemoveAll(o => o.Equals(Legendary, StringComparison.OrdinalIgnoreCase));
            overlays.Insert(0, Legendary);
        }
        WriteOverlays(clientKind, pivotRoot, overlays);
    }

    /// <summary>Legendary first (locked while the launcher manages overlays), the optional packs, then other overlay folders on disk.</summary>
    public static IReadOnlyList<PivotOverlayRow> ListOverlayChoices(string clientKind, string pivotRoot, UpdateManifest? manifest, bool applyExternally)
    {
        var enabled = ReadOverlays(clientKind, pivotRoot);
        var dats = DatsRoot(clientKind, pivotRoot);
        bool On(string id) => enabled.Contains(id, StringComparer.OrdinalIgnoreCase);
        bool Present(string id) => Directory.Exists(Path.Combine(dats, id)) &&
            Directory.EnumerateFiles(Path.Combine(dats, id), "*", SearchOption.AllDirectories).Any(f => f.EndsWith(".DAT", StringComparison.OrdinalIgnoreCase));
        var rows = new List<PivotOverlayRow>
        {
            new()
            {
                Id = Legendary, Title = "Legendary", Locked = applyExternally, Enabled = applyExternally || On(Legendary), Present = Present(Legendary),
                Summary = "Legendary names, Expert ability text and art" + (manifest == null ? "" : " (" + manifest.Version + ")") + ". Loads before every other pack."
            }
        };
        rows.AddRange(OverlayPackService.Packs.Select(pack => new PivotOverlayRow
        {
            Id = pack.Id, Title = pack.Title, Summary = pack.Summary, Enabled = On(pack.Id), Present = Present(pack.Id), ActionLabel = "Download"
        }));
        if (Directory.Exists(dats))
            foreach (var id in Directory.GetDirectories(dats).Select(Path.GetFileName).OfType<string>().Order(StringComparer.OrdinalIgnoreCase))
                if (!id.StartsWith('.') && !rows.Any(r => r.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) && Present(id))
                    rows.Add(new PivotOverlayRow { Id = id, Title = id, Summary = "Overlay folder already in XIPivot's DATs folder.", Enabled = On(id), Present = true });
        return rows;
    }

    /// <summary>XIPivot's files for this client from the update feed (xipivot/ashita/… or xipivot/rennetia/…, relative to the client folder).</summary>
    public static async Task<string> InstallAsync(string clientKind, string clientPath, UpdateService updates, string updateUrl, IProgress<string>? progress, CancellationToken ct = default)
    {
        var manifest = await updates.LoadManifestAsync(updateUrl, ct) ?? throw new InvalidOperationException("Could not read the update manifest.");
        var prefix = IsRennetia(clientKind) ? "xipivot/rennetia/" : "xipivot/ashita/";
        var files = manifest.Files.Where(f => f.Path.Replace('\\', '/').StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
        if (files.Count == 0) throw new InvalidOperationException("The update feed has no XIPivot files for " + clientKind + ".");
        await updates.InstallFilesAsync(updateUrl, files, clientPath, progress, ct);
        var pivot = Find(clientKind, clientPath) ?? throw new IOException("The XIPivot files were written, but XIPivot is still incomplete in " + clientPath + ".");
        PrepareLegendaryOverlay(clientKind, pivot);
        EnableBoot(clientKind, clientPath);
        return pivot;
    }

    private static IEnumerable<(string Relative, string Source)> PackagedDats(string ffxiPath)
    {
        var root = Path.Combine(AppContext.BaseDirectory, "packaged", "dats");
        return !Directory.Exists(root) ? [] : Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(file => (Relative: Path.GetRelativePath(root, file).Replace('\\', '/'), Source: file))
            .Where(dat => DatPath.IsMatch(dat.Relative) && !ItemDatGuard.ShouldSkipOverlayItemTable(ffxiPath, dat.Relative, dat.Source))
            .ToList();
    }

    private static string SettingsPath(string clientKind, string pivotRoot) => IsRennetia(clientKind)
        ? Path.Combine(pivotRoot, "data", "settings.xml")
        : Path.Combine(pivotRoot, "config", "pivot", "pivot.ini");

    private static List<string> ReadOverlays(string clientKind, string pivotRoot)
    {
        var path = SettingsPath(clientKind, pivotRoot);
        if (!IsRennetia(clientKind))
            return SimpleIni.Load(path).Entries("overlays").Select(e => e.Value).Where(v => v.Length > 0).ToList();
        return Overlays(Xml(path, File.Exists(path) ? File.ReadAllText(path) : "")).Value
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    private static void WriteOverlays(string clientKind, string pivotRoot, List<string> overlays)
    {
        var path = SettingsPath(clientKind, pivotRoot);
        if (!IsRennetia(clientKind))
        {
            var ini = SimpleIni.Load(path);
            ini.ClearSection("overlays");
            for (var i = 0; i < overlays.Count; i++) ini.Set("overlays", i.ToString(), overlays[i]);
            ini.Save(path);
            return;
        }
        var raw = File.Exists(path) ? File.ReadAllText(path) : "";
        var document = Xml(path, raw);
        Overlays(document).Value = string.Join(",", overlays);
        // XIPivot writes XML 1.1; keep the file's own declaration.
        var declaration = Regex.Match(raw, @"\A<\?xml[^?]*\?>").Value;
        AtomicFile.WriteText(path, (declaration.Length > 0 ? declaration : "<?xml version=\"1.1\" ?>") + Environment.NewLine + document.Root + Environment.NewLine);
    }

    private static XDocument Xml(string path, string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return new XDocument(new XElement("settings"));
        try
        {
            return XDocument.Parse(Regex.Replace(raw, @"\A(<\?xml\b[^?]*?\bversion\s*=\s*['""])1\.1(['""])", "${1}1.0${2}",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
        }
        catch (XmlException ex)
        {
            throw new IOException("XIPivot's settings file cannot be read. Fix or delete it, then try again: " + path, ex);
        }
    }

    private static XElement Overlays(XDocument document) => Child(Child(document.Root!, "global"), "overlays");

    private static XElement Child(XElement parent, string name)
    {
        var child = parent.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (child == null) parent.Add(child = new XElement(name));
        return child;
    }
}

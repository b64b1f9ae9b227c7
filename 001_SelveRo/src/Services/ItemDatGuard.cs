/*
 * Decides which client DAT files may stay in the overlay folder based on record stride, deletes
 * overlay copies that do not fit, and patches two client addons after an overlay write. Stride
 * comes from file length alone through DetectStride, which ShouldSkipOverlayItemTable,
 * StripOldItemTablesFromOverlay and RetailLooksUpdated all use. Relative paths are normalized to a
 * backslash form under ROM before they are compared, ignoring case, with the fixed lists.
 * ApplyAfterOverlayWrite strips overlay tables first, then patches addons, and turns what changed
 * into a user message.
 */
using System.IO;

namespace SelveRo.Services;

public static class ItemDatGuard {
    public const int RecordC00 = 3072;
    public const int Record1400 = 5120;

    public static readonly string[] ItemDatRelPaths = {
        @"ROM\118\106.DAT",
        @"ROM\118\107.DAT",
        @"ROM\118\108.DAT",
        @"ROM\118\109.DAT",
        @"ROM\118\110.DAT",
        @"ROM\286\73.DAT",
        @"ROM\301\115.DAT"
    };

    public static readonly Dictionary<string, long> ItemDatExpectedBytes = new(StringComparer.OrdinalIgnoreCase) {
        [@"ROM\118\106.DAT"] = 20_971_520,
        [@"ROM\118\107.DAT"] = 20_971_520,
        [@"ROM\118\108.DAT"] = 34_078_720,
        [@"ROM\118\109.DAT"] = 31_457_280,
        [@"ROM\118\110.DAT"] = 2_621_440,
        [@"ROM\286\73.DAT"] = 28_835_840,
        [@"ROM\301\115.DAT"] = 7_864_320,
    };

    /// <summary>Item DAT paths plus the UI DAT that depend on the client's record layout.</summary>
    public static readonly string[] ClientLayoutRelPaths =
    [
        ..ItemDatRelPaths,
        @"ROM\0\6.DAT",
    ];

    /// <summary>
    /// Converts forward slashes to backslashes and prefixes ROM unless the path already starts with
    /// ROM and a separator, in any case. For example, "0/6.DAT" becomes ROM\0\6.DAT, while
    /// "rom/118/106.DAT" keeps its own prefix.
    /// </summary>
    public static string NormalizeRomRel(string relative) {
        var rel = relative.Replace('/', '\\');
        if (!rel.StartsWith(@"ROM" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            rel = Path.Combine("ROM", rel);
        return rel;
    }

    public static bool IsClientLayoutRel(string relative) {
        var norm = NormalizeRomRel(relative);
        return ClientLayoutRelPaths.Any(rel => rel.Equals(norm, StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsPalUiRel(string relative)
        => NormalizeRomRel(relative).Equals(@"ROM\0\6.DAT", StringComparison.OrdinalIgnoreCase);

    /// <summary>Returns true when a DAT must not be written to the overlay: the UI DAT, or a layout DAT whose source is missing or not 5120-stride.</summary>
    public static bool ShouldSkipOverlayItemTable(string ffxiPath, string relative, string? sourcePath = null) {
        // The checks run in order. The UI DAT is always skipped and paths outside the layout list
        // are never skipped. A layout DAT is skipped when its source is blank or absent, or when
        // its stride is anything but 5120, which includes an empty source (stride 0).
        if (IsPalUiRel(relative))
            return true;

        if (!IsClientLayoutRel(relative))
            return false;

        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            return true;

        return DetectStride(sourcePath) != Record1400;
    }

    /// <summary>Removes the UI DAT and any item DATs that are not 5120-stride from the overlay.</summary>
    public static int StripOldItemTablesFromOverlay(string ffxiPath, string overlayDir) {
        if (string.IsNullOrWhiteSpace(overlayDir))
            return 0;

        PathFinder.IsPalFfxi(ffxiPath);
        var removed = 0;
        foreach (var rel in ClientLayoutRelPaths) {
            var dst = Path.Combine(overlayDir, rel);
            if (!File.Exists(dst))
                continue;

            var isPalUi = IsPalUiRel(rel);
            // Any stride but 5120 marks a copy stale, which covers 3072, lengths fitting neither
            // size, and empty or unreadable files. The UI DAT is removed whatever its stride.
            var staleStride = DetectStride(dst) != Record1400;
            if (!isPalUi && !staleStride)
                continue;

            // A file that cannot be deleted stays in place and is not counted, and the loop goes
            // on to the remaining paths.
            try {
                File.Delete(dst);
                removed++;
            }
            catch {
                // File may be locked.
            }
        }

        return removed;
    }

    /// <summary>No-op; retail item DATs are not copied into the overlay.</summary>
    public static int PinSafeRetailIntoOverlay(string ffxiPath, string overlayDir) => 0;

    /// <summary>Returns 0x1400 or 0x0C00 depending on which record size divides the file length (0x1400 when both do), 0 if unknown.</summary>
    public static int DetectStride(string path) {
        // For example, 20,971,520 bytes divides by 5120 (4096 records) but leaves 2048 over 3072,
        // so it gives 5120. 15,360 divides by both and also gives 5120. A length fitting neither,
        // a zero length, or a missing file (FileInfo.Length throws) gives 0.
        try {
            var size = new FileInfo(path).Length;
            if (size <= 0)
                return 0;
            var c00 = size % RecordC00 == 0;
            var r1400 = size % Record1400 == 0;
            if (c00 && !r1400)
                return RecordC00;
            if (r1400 && !c00)
                return Record1400;
            return r1400 ? Record1400 : 0;
        }
        catch {
            return 0;
        }
    }

    /// <summary>
    /// Returns true as soon as any one of the seven retail item DATs reads as 5120-stride. A blank
    /// or missing game folder, or no such file, gives false.
    /// </summary>
    public static bool RetailLooksUpdated(string ffxiPath) {
        if (string.IsNullOrWhiteSpace(ffxiPath) || !Directory.Exists(ffxiPath))
            return false;

        foreach (var rel in ItemDatRelPaths) {
            var path = Path.Combine(ffxiPath, rel);
            if (File.Exists(path) && DetectStride(path) == Record1400)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the copied file's path, or null when the client is not Rennetia, the addon folder is
    /// absent or no packaged copy exists. The icon cache is cleared only after a copy.
    /// </summary>
    public static string? PatchEquipViewer(string clientKind, string? clientPath) {
        if (string.IsNullOrWhiteSpace(clientPath) || !string.Equals(clientKind, "Rennetia", StringComparison.OrdinalIgnoreCase))
            return null;

        var addonDir = Path.Combine(clientPath, "addons", "equipviewer");
        if (!Directory.Exists(addonDir))
            return null;

        var src = FindPackagedFile("rennetia", "equipviewer", "icon_extractor.lua");
        if (src == null)
            return null;

        var dst = Path.Combine(addonDir, "icon_extractor.lua");
        FileReplace.Copy(src, dst);
        ClearIconCache(addonDir);
        return dst;
    }

    /// <summary>
    /// Each of the two files is copied independently, so one missing source does not stop the
    /// other. The cache is cleared and the folder returned only when at least one copy happened.
    /// </summary>
    public static string? PatchEquipMon(string clientKind, string? clientPath) {
        if (string.IsNullOrWhiteSpace(clientPath) || !string.Equals(clientKind, "Ashita", StringComparison.OrdinalIgnoreCase))
            return null;

        var addonDir = Path.Combine(clientPath, "addons", "equipmon");
        if (!Directory.Exists(addonDir))
            return null;

        var patched = 0;
        foreach (var file in new[] { "icon_extractor.lua", "equipmon.lua" }) {
            var src = FindPackagedFile("ashita", "equipmon", file);
            if (src == null)
                continue;
            FileReplace.Copy(src, Path.Combine(addonDir, file));
            patched++;
        }

        if (patched == 0)
            return null;

        ClearIconCache(addonDir);
        return addonDir;
    }

    /// <summary>
    /// Stripping runs even when patchAddons is false. An empty string means nothing was removed or
    /// patched; otherwise the notes are joined with spaces, and the removal wording depends on
    /// PathFinder.IsPalFfxi.
    /// </summary>
    public static string ApplyAfterOverlayWrite(string clientKind, string ffxiPath, string? clientPath, string overlayDir, bool patchAddons = true) {
        var removedOldTables = StripOldItemTablesFromOverlay(ffxiPath, overlayDir);
        var ev = patchAddons ? PatchEquipViewer(clientKind, clientPath) : null;
        var mon = patchAddons ? PatchEquipMon(clientKind, clientPath) : null;
        if (ev == null && mon == null && removedOldTables == 0)
            return "";

        var notes = new List<string>();
        if (removedOldTables > 0) {
            notes.Add(PathFinder.IsPalFfxi(ffxiPath)
                ? $"Removed {removedOldTables} overlay DAT(s) that a PAL client must not load (old item tables or US ROM/0/6)."
                : $"Removed {removedOldTables} old item DAT(s) from the overlay so the September FFXI client can read retail.");
        }
        if (ev != null)
            notes.Add("Patched EquipViewer and cleared its icon cache so old blank icons cannot stick.");
        if (mon != null)
            notes.Add("Patched EquipMon so Ashita reads Legendary overlay icons instead of retail.");

        return string.Join(" ", notes);
    }

    /// <summary>
    /// Deletes only .bmp files directly in the icons folder, not in subfolders, and skips files
    /// that cannot be deleted.
    /// </summary>
    static void ClearIconCache(string destDir) {
        var cache = Path.Combine(destDir, "icons");
        if (!Directory.Exists(cache))
            return;
        foreach (var file in Directory.EnumerateFiles(cache, "*.bmp")) {
            try {
                File.Delete(file);
            }
            catch {
                // File may be in use.
            }
        }
    }

    /// <summary>
    /// Checks packaged\&lt;client&gt;\&lt;addon&gt; beside the running executable first, then a
    /// SelveRo folder on the desktop, and returns the first existing path or null.
    /// </summary>
    static string? FindPackagedFile(string clientKind, string addonId, string fileName) =>
        new[] {
            Path.Combine(AppContext.BaseDirectory, "packaged", clientKind, addonId, fileName),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SelveRo", "packaged", clientKind, addonId, fileName),
        }.FirstOrDefault(File.Exists);
}

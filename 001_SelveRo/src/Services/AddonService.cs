/*
 * Manages the add-ons and plug-ins in a game client folder for two client kinds, Rennetia and
 * Ashita, which use different autoload scripts (scripts/init.txt versus scripts/default.txt) and
 * different load commands. List builds UI rows from catalog entries first, then from anything else
 * already in the client's addons and plugins folders. Install finds a packaged copy, copies it
 * into place and turns on its autoload line, with extra steps for PacketFlow, ExpertStars and
 * legendary. The Ensure methods call Install for the required ids and also remove an old
 * ExpertStars Lua addon and patch a GearSwap library. The class keeps no state: each call reads
 * and rewrites the client's script and settings files itself.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using SelveRo.Models;

namespace SelveRo.Services;

public sealed class AddonService
{
    /// <summary>
    /// Catalog rows come first, then community addons, then community plugins. Each catalog id goes
    /// into the skip set so the folder scans do not list it a second time. For example, a catalog
    /// entry "PacketFlow" plus an addons/PacketFlow folder gives one row, not two.
    /// </summary>
    public IReadOnlyList<AddonRow> List(string clientKind, string? clientPath)
    {
        var rows = new List<AddonRow>();
        // relaunch and libs are always hidden from the community scan, even though no catalog
        // entry names them.
        var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "relaunch", "libs" };
        foreach (var entry in new AddonCatalog().ForClient(clientKind))
        {
            rows.Add(RowFromCatalog(clientKind, clientPath, entry));
            skip.Add(entry.Id);
        }

        rows.AddRange(ScanCommunity(clientPath, "addons", "addon", skip, clientKind));
        rows.AddRange(ScanCommunity(clientPath, "plugins", "plugin", skip, clientKind));
        return rows;
    }

    /// <summary>
    /// Ids missing from the catalog install as addons. Any exception thrown by the steps below
    /// (missing source, failed validation, game running) stops the install part-way. Autoload and
    /// the per-id extras run only after the files have been copied.
    /// </summary>
    public string Install(string clientKind, string? clientPath, string id)
    {
        if (string.IsNullOrWhiteSpace(clientPath) || !Directory.Exists(clientPath))
            throw new InvalidOperationException("Set the client folder first.");

        var entry = new AddonCatalog().ForClient(clientKind).FirstOrDefault(e => e.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        var kind = entry?.Kind ?? "addon";
        // FindPackaged returns the first non-empty candidate directory. Null means nothing is
        // packaged, so the install fails before anything in the client folder is touched.
        var source = FindPackaged(clientKind, id) ?? throw new InvalidOperationException($"No packaged files for {id}.");

        if (id.Equals("PacketFlow", StringComparison.OrdinalIgnoreCase)
            && string.Equals(clientKind, "Ashita", StringComparison.OrdinalIgnoreCase)
            && PathFinder.IsAshitaV3(clientPath))
        {
            // A v3 subfolder, when packaged, replaces the whole source for Ashita v3 clients.
            // Without it, the default PacketFlow files are used.
            var v3 = Path.Combine(source, "v3");
            if (Directory.Exists(v3)) source = v3;
        }

        if (id.Equals("ExpertStars", StringComparison.OrdinalIgnoreCase)
            && clientKind.Equals("Ashita", StringComparison.OrdinalIgnoreCase))
            ExpertStarsCompatibility.Validate(clientPath!, Path.Combine(source, "ExpertStars.dll"));

        string dest;
        if (kind.Equals("plugin", StringComparison.OrdinalIgnoreCase))
        {
            dest = InstallPluginPackage(clientPath!, source, id);
        }
        else
        {
            // Addons go to addons/<id>. CopyDirectory overwrites matching files but leaves any
            // extra files already in that folder.
            dest = Path.Combine(clientPath!, "addons", id);
            CopyDirectory(source, dest);
        }

        SetAutoload(clientKind, clientPath!, id, kind, true);

        if (id.Equals("PacketFlow", StringComparison.OrdinalIgnoreCase))
            WritePacketFlowAlwaysOn(clientKind, clientPath!);

        if (id.Equals("legendary", StringComparison.OrdinalIgnoreCase))
        {
            // Replaces the old Relaunch launcher; never autoload both.
            SetAutoload(clientKind, clientPath!, "relaunch", "addon", false);
            // dest is the addon folder here. The shared Lua file is copied out of it into
            // addons/libs only when the package includes that file.
            InstallSharedLib(clientPath!, dest);
        }

        return $"Installed {id} and set it to load when you play.";
    }

    /// <summary>
    /// Returns an empty string, without installing, when no client folder is set. Unlike
    /// EnsureRequired, exceptions from Install are not caught here.
    /// </summary>
    public string EnsureLegendary(string clientKind, string? clientPath)
    {
        if (string.IsNullOrWhiteSpace(clientPath) || !Directory.Exists(clientPath))
            return "";
        Install(clientKind, clientPath, "legendary");
        PatchSelUtilityBlueMagic(clientKind, clientPath);
        return "Updated legendary.";
    }

    /// <summary>
    /// Returns true only when the file was rewritten. It returns false for non-Rennetia clients, a
    /// missing file, a file that already holds the marker comment, or text the regex cannot find.
    /// Because of the marker check, running it twice changes nothing the second time.
    /// </summary>
    public bool PatchSelUtilityBlueMagic(string clientKind, string clientPath)
    {
        if (!string.Equals(clientKind, "Rennetia", StringComparison.OrdinalIgnoreCase)) return false;
        var path = Path.Combine(clientPath, "addons", "GearSwap", "libs", "Sel-Utility.lua");
        if (!File.Exists(path)) return false;
        var text = File.ReadAllText(path);
        if (text.Contains("-- Legendary Unbound Memory: route unset Blue Magic through the server.", StringComparison.Ordinal))
            return false;
        // (?ms) lets ^ match at each line start and lets .*? cross newlines. The match runs from
        // the BlueMagic elseif line to the first later line at the same indent that opens the
        // category 7/9 branch. \k<indent> requires that line to have the same indent as the
        // opening line.
        var match = Regex.Match(text,
            @"(?ms)^(?<indent>[ \t]*)elseif spell\.type == 'BlueMagic'.*?^\k<indent>elseif category == 7 or category == 9 then");
        if (!match.Success) return false;
        var i = match.Groups["indent"].Value;
        // The replacement reproduces the closing elseif line at the end, so only the BlueMagic
        // branch changes. Each line of the new branch uses the captured indent. The inserted Lua
        // sends a chat command and then blocks the cast, and it skips sending again for the same
        // spell id within 0.8 seconds.
        var replacement =
            $"{i}elseif spell.type == 'BlueMagic' and not ((player.main_job_id == 16 and table.contains(rennetia.ffxi.get_mjob_data().spells,spell.id)) \n{i}    or data.spells.unbridled:contains(spell.english)) and\n{i}    not (player.sub_job_id == 16 and table.contains(rennetia.ffxi.get_sjob_data().spells,spell.id)) then\n{i}    -- Legendary Unbound Memory: route unset Blue Magic through the server.\n{i}    if player.main_job_id == 16 and spell.id then\n{i}        if not _legendary_unbound_at or _legendary_unbound_id ~= spell.id or os.clock() - _legendary_unbound_at > 0.8 then\n{i}            _legendary_unbound_at = os.clock()\n{i}            _legendary_unbound_id = spell.id\n{i}            local enemy = type(spell.targets) == 'table' and spell.targets.Enemy\n{i}            rennetia.chat.input('!expert blu ' .. spell.id .. ' ' .. (enemy and 't' or 'me'))\n{i}        end\n{i}        return false\n{i}    end\n{i}    add_to_chat(123,\"Abort: You haven't set [\"..(res.spells[spell.id][language] or spell.id)..\"].\")\n{i}    return false\n{i}end\n{i}elseif category == 7 or category == 9 then";
        var updated = text[..match.Index] + replacement + text[(match.Index + match.Length)..];
        var backup = path + ".legendary.orig";
        // The backup is written only once, so it keeps the first unpatched copy even if later
        // updates rewrite the file again.
        if (!File.Exists(backup)) File.Copy(path, backup);
        // UTF8Encoding(false) writes the file without a byte order mark.
        File.WriteAllText(path, updated, new UTF8Encoding(false));
        return true;
    }

    /// <summary>
    /// Retirement always runs first. Ashita v3 clients then stop there, so on v3 the old addon is
    /// removed and nothing replaces it.
    /// </summary>
    public string EnsureExpertStars(string clientKind, string? clientPath)
    {
        if (string.IsNullOrWhiteSpace(clientPath) || !Directory.Exists(clientPath))
            return "";
        RetireExpertStars(clientKind, clientPath);
        if (string.Equals(clientKind, "Ashita", StringComparison.OrdinalIgnoreCase) && PathFinder.IsAshitaV3(clientPath))
            return "";
        Install(clientKind, clientPath, "ExpertStars");
        return "Updated ExpertStars.";
    }

    /// <summary>Installs missing launcher requirements and refreshes bundled ones. Never blocks launch.</summary>
    public IReadOnlyList<string> EnsureRequired(string clientKind, string? clientPath)
    {
        var notes = new List<string>();
        if (string.IsNullOrWhiteSpace(clientPath) || !Directory.Exists(clientPath))
            return notes;

        if (RetireExpertStars(clientKind, clientPath))
            notes.Add("Removed the old Expert stars Lua addon.");

        // Ids install in this order. A failure in one is recorded as a note, and the loop moves on
        // to the next id.
        var required = new[] { "legendary", "ExpertStars", "augment_trade", "augment_browser", "PacketFlow" };
        foreach (var id in required)
        {
            // ExpertStars is not installed on Ashita v3.
            if (id.Equals("ExpertStars", StringComparison.OrdinalIgnoreCase)
                && string.Equals(clientKind, "Ashita", StringComparison.OrdinalIgnoreCase)
                && PathFinder.IsAshitaV3(clientPath))
            {
                continue;
            }

            var entry = new AddonCatalog().ForClient(clientKind)
                .FirstOrDefault(e => e.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            var kind = entry?.Kind ?? "addon";
            var dest = Path.Combine(clientPath, kind == "plugin" ? "plugins" : "addons", id);
            // This is checked before Install runs, so the note can say "Updated" or "Installed".
            // Plugins count as present when plugins/<id>.dll exists; addons use the LooksInstalled
            // test.
            var wasInstalled = kind == "plugin"
                ? File.Exists(Path.Combine(clientPath, "plugins", id + ".dll"))
                : LooksInstalled(dest, id);
            try
            {
                Install(clientKind, clientPath, id);
                notes.Add(wasInstalled ? $"Updated {id}." : $"Installed {id}.");
            }
            catch (Exception ex)
            {
                // Missing/source issue for one addon should not brick the rest.
                notes.Add($"{id} was skipped: {ex.Message}");
            }
        }
        return notes;
    }

    /// <summary>
    /// Returns true if a load line was removed or the addons/expertstars folder was deleted. The
    /// regexes ignore case, so load lines for ExpertStars in any casing are removed as well.
    /// </summary>
    public bool RetireExpertStars(string clientKind, string? clientPath)
    {
        if (string.IsNullOrWhiteSpace(clientPath) || !Directory.Exists(clientPath))
            return false;

        var changed = false;
        var load = AutoloadFile(clientKind, clientPath);
        if (load is not null && File.Exists(load))
        {
            var patterns = string.Equals(clientKind, "Rennetia", StringComparison.OrdinalIgnoreCase)
                ? new[] { RennetiaLoadPattern("expertstars", "addon") }
                : new[] { AshitaLoadPattern("expertstars", "addon") };
            changed |= RemoveMatchingLines(load, patterns);
        }

        changed |= TryDeleteDirectory(Path.Combine(clientPath, "addons", "expertstars"));
        return changed;
    }

    /// <summary>
    /// On Rennetia, disabling passes a null line, so ToggleLine only comments out the matching
    /// lines. On Ashita, the load line is always passed, but ToggleLine ignores it when disabling.
    /// </summary>
    public void SetAutoload(string clientKind, string? clientPath, string id, string kind, bool enabled)
    {
        if (string.Equals(clientKind, "Rennetia", StringComparison.OrdinalIgnoreCase))
        {
            var path = EnsureFile(Path.Combine(clientPath!, "scripts", "init.txt"));
            var loadLine = string.Equals(kind, "plugin", StringComparison.OrdinalIgnoreCase)
                ? $"load {id}"
                : $"lua load {id}";
            ToggleLine(path, RennetiaLoadPattern(id, kind), enabled ? loadLine : null, enabled);
            // Enabling legendary on Rennetia also moves its load line to the top of init.txt, so
            // it loads before every other script line.
            if (enabled && id.Equals("legendary", StringComparison.OrdinalIgnoreCase))
                PrependLine(path, "lua load legendary");
            return;
        }

        var defaultScript = EnsureFile(Path.Combine(clientPath!, "scripts", "default.txt"));
        var addonLine = string.Equals(kind, "plugin", StringComparison.OrdinalIgnoreCase)
            ? $"/load {id}"
            : $"/addon load {id}";
        ToggleLine(defaultScript, AshitaLoadPattern(id, kind), addonLine, enabled);
    }

    public static void OpenFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            throw new InvalidOperationException("That folder is not on this PC yet.");
        // UseShellExecute hands the folder path to the Windows shell, which opens it in the
        // default folder viewer.
        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
    }

    /// <summary>
    /// Two catalog ids get special rows. XIPivot's installed state comes from XiPivotService
    /// instead of the addon folders, and legendary-dats is always shown as installed with no
    /// buttons. Every other entry goes through OfficialRow.
    /// </summary>
    private AddonRow RowFromCatalog(string clientKind, string? clientPath, CatalogEntry entry)
    {
        if (entry.Id == "XIPivot")
        {
            var row = XiPivotRow(clientKind, clientPath);
            return new AddonRow
            {
                Id = row.Id,
                Title = row.Title,
                Summary = row.Summary,
                Kind = row.Kind,
                Status = row.Status,
                PrimaryLabel = row.PrimaryLabel,
                ShowPrimary = row.ShowPrimary,
                ShowOpen = row.ShowOpen,
                Folder = row.Folder,
                Official = true,
                Category = "Legendary",
                Source = "packaged",
                Recommended = true,
                Installed = XiPivotService.Find(clientKind, clientPath) is not null,
            };
        }

        if (entry.Id == "legendary-dats")
        {
            return new AddonRow
            {
                Id = entry.Id,
                Title = entry.Title,
                Summary = entry.Summary,
                Kind = "addon",
                Status = "Handled by Update",
                ShowPrimary = false,
                ShowOpen = false,
                Official = true,
                Category = "Legendary",
                Recommended = true,
                Installed = true,
            };
        }

        return OfficialRow(clientPath, entry, clientKind);
    }

    /// <summary>
    /// On Ashita, the Open folder for XIPivot is the polplugins subfolder of the path that was
    /// found. The Install button appears only after a client folder is set.
    /// </summary>
    private static AddonRow XiPivotRow(string clientKind, string? clientPath)
    {
        var pivot = XiPivotService.Find(clientKind, clientPath);
        var installed = pivot is not null;
        return new AddonRow
        {
            Id = "XIPivot",
            Title = "XIPivot",
            Summary = "Legendary-configured DAT overlay. Install from here or the Play tab. Overlay name legendary loads on boot.",
            Kind = string.Equals(clientKind, "Ashita", StringComparison.OrdinalIgnoreCase) ? "plugin" : "addon",
            Status = installed ? "Installed · legendary on boot" : "Not installed",
            PrimaryLabel = installed ? "Reinstall" : "Install",
            ShowPrimary = !string.IsNullOrWhiteSpace(clientPath),
            ShowOpen = installed,
            Folder = pivot is null ? ""
                : string.Equals(clientKind, "Ashita", StringComparison.OrdinalIgnoreCase)
                    ? Path.Combine(pivot, "polplugins")
                    : pivot,
            Official = true,
        };
    }

    private AddonRow OfficialRow(string? clientPath, CatalogEntry entry, string clientKind)
    {
        // For plugins, the folder is the shared plugins directory, and the DLL is checked by name
        // inside it.
        var folder = entry.Kind == "plugin"
            ? Path.Combine(clientPath ?? "", "plugins")
            : Path.Combine(clientPath ?? "", "addons", entry.Id);
        var installed = entry.Kind == "plugin"
            ? File.Exists(Path.Combine(folder, entry.Id + ".dll"))
            : LooksInstalled(folder, entry.Id);
        // An old relaunch addon folder counts as legendary being installed, so the row shows
        // installed state and autoload controls.
        if (!installed && entry.Id.Equals("legendary", StringComparison.OrdinalIgnoreCase))
            installed = LooksInstalled(Path.Combine(clientPath ?? "", "addons", "relaunch"), "relaunch");

        var autoload = installed && IsAutoload(clientKind, clientPath ?? "", entry.Id, entry.Kind);
        var hasSource = entry.Source is "packaged" or "rennetia-lua" or "github";
        // github and rennetia-lua sources count as installable without any check. Packaged sources
        // need FindPackaged to find files. When a row is not installable, its status points the
        // user to the Play tab.
        var canInstall = hasSource && (entry.Source != "packaged" || FindPackaged(clientKind, entry.Id) is not null);
        string status;
        string label;
        var primary = false;
        // Example: installed with an uncommented load line gives "Loads on play" with "Disable
        // autoload". Installed with no such line gives "Installed" with "Enable autoload". The
        // primary button is shown only for the Install case.
        if (!installed)
        {
            status = canInstall ? "Not installed" : "See Play tab";
            label = "Install";
            primary = canInstall && !string.IsNullOrWhiteSpace(clientPath);
        }
        else if (autoload)
        {
            status = "Loads on play";
            label = "Disable autoload";
        }
        else
        {
            status = "Installed";
            label = "Enable autoload";
        }

        // Critical launcher components stay loaded.
        var autoloadLocked = installed && (entry.Id.Equals("legendary", StringComparison.OrdinalIgnoreCase)
            || entry.Id.Equals("expertstars", StringComparison.OrdinalIgnoreCase)
            || entry.Id.Equals("PacketFlow", StringComparison.OrdinalIgnoreCase));

        return new AddonRow
        {
            Id = entry.Id,
            Title = entry.Title,
            Summary = entry.Summary,
            Kind = entry.Kind,
            // ExpertStars is required, not an optional extra: status must never read "Installed"/"Not installed".
            Status = entry.Id.Equals("ExpertStars", StringComparison.OrdinalIgnoreCase)
                ? (installed ? "Required — loads on play" : "Required — install before playing")
                : status,
            PrimaryLabel = label,
            ShowPrimary = primary,
            ShowOpen = installed,
            Folder = folder,
            Official = entry.Official,
            Category = entry.Category,
            Source = entry.Source,
            Recommended = entry.Recommended,
            Installed = installed,
            Autoload = autoload,
            ShowAutoload = installed && !entry.Id.Equals("ExpertStars", StringComparison.OrdinalIgnoreCase),
            AutoloadLocked = autoloadLocked,
        };
    }

    /// <summary>
    /// This is an iterator, so nothing is read until the caller enumerates it. The listing is
    /// assigned inside try/catch because C# does not allow yield inside a try that has a catch. If
    /// the folder cannot be listed, no rows come back.
    /// </summary>
    private IEnumerable<AddonRow> ScanCommunity(string? clientPath, string folderName, string kind, IReadOnlyCollection<string> skipIds, string clientKind)
    {
        if (string.IsNullOrWhiteSpace(clientPath))
            yield break;

        var root = Path.Combine(clientPath, folderName);
        if (!Directory.Exists(root))
            yield break;

        IEnumerable<string> paths;
        try
        {
            paths = kind == "plugin"
                ? Directory.GetFiles(root, "*.dll")
                : Directory.GetDirectories(root);
        }
        catch
        {
            yield break;
        }

        // Each top-level DLL counts as a plugin, with its file name (without extension) as the id.
        // Plugins keep the order the file system returns, while addon folders are sorted by name.
        if (kind == "plugin")
        {
            foreach (var file in paths)
            {
                var id = Path.GetFileNameWithoutExtension(file);
                if (skipIds.Contains(id, StringComparer.OrdinalIgnoreCase))
                    continue;
                var autoload = IsAutoload(clientKind, clientPath, id, kind);
                yield return CommunityRow(id, kind, Path.GetDirectoryName(file) ?? root, autoload);
            }
            yield break;
        }

        foreach (var folder in paths.OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase))
        {
            var id = Path.GetFileName(folder);
            // Folders whose names start with a dot are hidden. So are folders without a top-level
            // .lua or .dll file, such as a folder holding only a readme.
            if (skipIds.Contains(id, StringComparer.OrdinalIgnoreCase) || id.StartsWith(".", StringComparison.Ordinal))
                continue;
            if (string.Equals(id, "libs", StringComparison.OrdinalIgnoreCase))
                continue;
            if (!LooksInstalled(folder, id))
                continue;
            var autoload = IsAutoload(clientKind, clientPath, id, kind);
            yield return CommunityRow(id, kind, folder, autoload);
        }
    }

    private AddonRow CommunityRow(string id, string kind, string folder, bool autoload) => new()
    {
        Id = id,
        Title = id,
        Summary = kind == "plugin" ? "Plugin already in this client folder." : "Addon already in this client folder.",
        Kind = kind,
        Status = autoload ? "Loads on play" : "Installed",
        PrimaryLabel = autoload ? "Disable autoload" : "Enable autoload",
        ShowPrimary = false,
        ShowOpen = true,
        Folder = folder,
        Official = false,
        Category = "Already on this PC",
        Installed = true,
        Autoload = autoload,
        ShowAutoload = true,
    };

    /// <summary>
    /// A folder counts as an addon if it contains &lt;id&gt;.lua, or if it contains any .lua or
    /// .dll file at its top level. Subfolders are not searched.
    /// </summary>
    private static bool LooksInstalled(string folder, string id)
    {
        if (!Directory.Exists(folder))
            return false;
        if (File.Exists(Path.Combine(folder, id + ".lua")))
            return true;
        return Directory.EnumerateFiles(folder, "*.lua", SearchOption.TopDirectoryOnly).Any()
            || Directory.EnumerateFiles(folder, "*.dll", SearchOption.TopDirectoryOnly).Any();
    }

    private bool IsAutoload(string clientKind, string clientPath, string id, string kind)
    {
        var file = AutoloadFile(clientKind, clientPath);
        if (file is null || !File.Exists(file))
            return false;
        // Line endings are normalised so that ^ and $ in Multiline mode see every line, including
        // lines from files that use bare \r endings.
        var text = File.ReadAllText(file).Replace("\r\n", "\n").Replace('\r', '\n');
        var pattern = string.Equals(clientKind, "Rennetia", StringComparison.OrdinalIgnoreCase)
            ? RennetiaLoadPattern(id, kind)
            : AshitaLoadPattern(id, kind);
        var m = Regex.Match(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
        // Only the first matching line is checked. The patterns also match commented lines, so
        // that first match must not start with "--" for this to return true.
        return m.Success && !m.Value.TrimStart().StartsWith("--", StringComparison.Ordinal);
    }

    private static string? AutoloadFile(string clientKind, string clientPath)
    {
        if (string.IsNullOrWhiteSpace(clientPath))
            return null;
        return string.Equals(clientKind, "Rennetia", StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(clientPath, "scripts", "init.txt")
            : Path.Combine(clientPath, "scripts", "default.txt");
    }

    /// <summary>
    /// Both pattern builders accept an optional leading "--" so that commented lines are found too.
    /// Each id is regex-escaped and must fill the rest of the line. The Rennetia addon pattern also
    /// accepts the short form "lua l &lt;id&gt;".
    /// </summary>
    private static string RennetiaLoadPattern(string id, string kind = "addon") =>
        string.Equals(kind, "plugin", StringComparison.OrdinalIgnoreCase)
            ? $@"^[ \t]*(?:--[ \t]*)?load[ \t]+{Regex.Escape(id)}[ \t]*$"
            : $@"^[ \t]*(?:--[ \t]*)?lua[ \t]+(?:load|l)[ \t]+{Regex.Escape(id)}[ \t]*$";

    private static string AshitaLoadPattern(string id, string kind) =>
        string.Equals(kind, "plugin", StringComparison.OrdinalIgnoreCase)
            ? $@"^[ \t]*(?:--[ \t]*)?/load[ \t]+{Regex.Escape(id)}[ \t]*$"
            : $@"^[ \t]*(?:--[ \t]*)?/addon[ \t]+load[ \t]+{Regex.Escape(id)}[ \t]*$";

    /// <summary>
    /// When enabling, every matching line (commented or not) is replaced by enabledLine, or
    /// uncommented if enabledLine is null. When disabling, each uncommented match gets "-- " in
    /// front. If enabling finds no match, the line is appended after a blank separator line. The
    /// file is always rewritten, trimmed at the end, with exactly one final newline.
    /// </summary>
    private static void ToggleLine(string path, string pattern, string? enabledLine, bool enabled)
    {
        var lines = (File.Exists(path) ? File.ReadAllText(path) : "").Replace("\r\n", "\n").Split('\n').ToList();
        var regex = new Regex(pattern, RegexOptions.IgnoreCase);
        var found = false;
        for (var i = 0; i < lines.Count; i++)
        {
            if (!regex.IsMatch(lines[i])) continue;
            found = true;
            if (enabled)
                lines[i] = enabledLine ?? lines[i].TrimStart().TrimStart('-').Trim();
            else if (!lines[i].TrimStart().StartsWith("--", StringComparison.Ordinal))
                lines[i] = "-- " + lines[i].Trim();
        }

        if (enabled && !found && !string.IsNullOrWhiteSpace(enabledLine))
        {
            if (lines.Count > 0 && !string.IsNullOrWhiteSpace(lines[^1])) lines.Add("");
            lines.Add(enabledLine);
        }

        var text = string.Join(Environment.NewLine, lines).TrimEnd() + Environment.NewLine;
        File.WriteAllText(path, text, new UTF8Encoding(false));
    }

    /// <summary>
    /// The file is rewritten only when at least one line was removed, so a call that removes
    /// nothing leaves the file untouched.
    /// </summary>
    private static bool RemoveMatchingLines(string path, IEnumerable<string> patterns)
    {
        var lines = File.ReadAllText(path).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
        var regexes = patterns.Select(pattern => new Regex(pattern, RegexOptions.IgnoreCase)).ToArray();
        var removed = lines.RemoveAll(line => regexes.Any(regex => regex.IsMatch(line)));
        if (removed == 0) return false;
        var text = string.Join(Environment.NewLine, lines).TrimEnd() + Environment.NewLine;
        File.WriteAllText(path, text, new UTF8Encoding(false));
        return true;
    }

    /// <summary>
    /// Returns false when the file is missing or cannot be deleted; exceptions are swallowed.
    /// </summary>
    private static bool TryDeleteFile(string path)
    {
        if (!File.Exists(path)) return false;
        try
        {
            File.Delete(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes the folder and everything in it. Returns false if the folder is missing or the
    /// delete throws.
    /// </summary>
    private static bool TryDeleteDirectory(string path)
    {
        if (!Directory.Exists(path)) return false;
        try
        {
            Directory.Delete(path, true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only uncommented legendary load lines are removed before the new line is inserted at the
    /// top, so a commented copy stays where it was. For example, "lua l legendary" near the end of
    /// the file disappears, and "lua load legendary" becomes the first line.
    /// </summary>
    private static void PrependLine(string path, string line)
    {
        var lines = (File.Exists(path) ? File.ReadAllText(path) : "").Replace("\r\n", "\n").Split('\n').ToList();
        var legendaryLoad = new Regex(@"^[ \t]*lua[ \t]+(?:load|l)[ \t]+legendary[ \t]*$", RegexOptions.IgnoreCase);
        lines.RemoveAll(l => legendaryLoad.IsMatch(l));
        lines.Insert(0, line);
        var text = string.Join(Environment.NewLine, lines).TrimEnd() + Environment.NewLine;
        File.WriteAllText(path, text, new UTF8Encoding(false));
    }

    private static void InstallSharedLib(string clientPath, string addonDest)
    {
        var lib = Path.Combine(addonDest, "legendary_res.lua");
        if (!File.Exists(lib)) return;
        var libsDir = Path.Combine(clientPath, "addons", "libs");
        Directory.CreateDirectory(libsDir);
        File.Copy(lib, Path.Combine(libsDir, "legendary_res.lua"), true);
    }

    /// <summary>
    /// Applies only to Rennetia. The settings file and the plugins/settings folder are created when
    /// missing, and existing XML is loaded so other settings survive.
    /// </summary>
    private static void WritePacketFlowAlwaysOn(string clientKind, string clientPath)
    {
        if (!string.Equals(clientKind, "Rennetia", StringComparison.OrdinalIgnoreCase)) return;
        var settingsPath = Path.Combine(clientPath, "plugins", "settings", "PacketFlow.xml");
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        var doc = new XmlDocument();
        if (File.Exists(settingsPath))
            doc.Load(settingsPath);
        else
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));

        var root = doc.DocumentElement;
        // If the document has no root element, a settings root is created for it.
        if (root is null || root.Name != "settings")
        {
            root = doc.CreateElement("settings");
            doc.AppendChild(root);
        }

        XmlElement? global = null;
        foreach (var child in root.ChildNodes)
        {
            if (child is XmlElement el && el.Name == "global")
            {
                global = el;
                break;
            }
        }

        if (global is null)
        {
            global = doc.CreateElement("global");
            root.AppendChild(global);
        }

        XmlElement? instances = null;
        foreach (var child in global.ChildNodes)
        {
            if (child is XmlElement el && el.Name == "instancesOnly")
            {
                instances = el;
                break;
            }
        }

        if (instances is null)
        {
            instances = doc.CreateElement("instancesOnly");
            global.AppendChild(instances);
        }

        instances.InnerText = "false";
        // The first global/instancesOnly is created if needed. Then every instancesOnly element
        // anywhere in the document is also set to false, including ones in other sections.
        foreach (XmlNode el in doc.GetElementsByTagName("instancesOnly"))
            el.InnerText = "false";
        doc.Save(settingsPath);
    }

    private static string EnsureFile(string path)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        if (!File.Exists(path)) File.WriteAllText(path, "");
        return path;
    }

    /// <summary>
    /// Candidate sources are checked in order: packaged beside the app, a SelveRo/packaged folder
    /// on the desktop, then RepoAddonPath, which may return null. Directory.Exists(null) is false,
    /// and an empty directory is skipped.
    /// </summary>
    private static string? FindPackaged(string clientKind, string id)
    {
        var client = string.Equals(clientKind, "Rennetia", StringComparison.OrdinalIgnoreCase) ? "rennetia" : "ashita";
        foreach (var root in new[]
        {
            Path.Combine(AppContext.BaseDirectory, "packaged", client, id),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SelveRo", "packaged", client, id),
            RepoAddonPath(clientKind, id),
        })
        {
            if (Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any())
                return root;
        }
        return null;
    }

    /// <summary>
    /// Only augment_trade, augment_browser and Rennetia legendary have extra locations. Any other
    /// id, and any Ashita id besides the two augment tools, returns null.
    /// </summary>
    private static string? RepoAddonPath(string clientKind, string id)
    {
        const string repo = @"C:\Projects\Relaunch\tools";
        if (id.Equals("augment_trade", StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(clientKind, "Ashita", StringComparison.OrdinalIgnoreCase))
                return ExistingDir(Path.Combine(repo, "ashita", "augment_trade"))
                    ?? ExistingDir(Path.Combine(AppContext.BaseDirectory, "packaged", "ashita", "augment_trade"))
                    ?? ExistingDir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SelveRo", "packaged", "ashita", "augment_trade"));
            return ExistingDir(Path.Combine(repo, "rennetia", "augment_trade"))
                ?? ExistingDir(Path.Combine(AppContext.BaseDirectory, "packaged", "rennetia", "augment_trade"));
        }
        if (id.Equals("augment_browser", StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(clientKind, "Ashita", StringComparison.OrdinalIgnoreCase))
                return ExistingDir(Path.Combine(repo, "ashita", "augment_browser"))
                    ?? ExistingDir(Path.Combine(AppContext.BaseDirectory, "packaged", "ashita", "augment_browser"))
                    ?? ExistingDir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SelveRo", "packaged", "ashita", "augment_browser"));
            return ExistingDir(Path.Combine(repo, "rennetia", "augment_browser"))
                ?? ExistingDir(Path.Combine(AppContext.BaseDirectory, "packaged", "rennetia", "augment_browser"))
                ?? ExistingDir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SelveRo", "packaged", "rennetia", "augment_browser"));
        }
        if (!string.Equals(clientKind, "Rennetia", StringComparison.OrdinalIgnoreCase))
            return null;
        if (id.Equals("legendary", StringComparison.OrdinalIgnoreCase))
            return ExistingDir(Path.Combine(AppContext.BaseDirectory, "packaged", "rennetia", "legendary"))
                ?? ExistingDir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SelveRo", "packaged", "rennetia", "legendary"));
        return null;
    }

    private static string? ExistingDir(string path) => Directory.Exists(path) ? path : null;

    /// <summary>
    /// Directories are created before files so each copy has a parent folder. The destination path
    /// is built by swapping the source prefix in each path for dest. Existing files are
    /// overwritten.
    /// </summary>
    private static void CopyDirectory(string source, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(source, dest));
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            File.Copy(file, file.Replace(source, dest), true);
    }

    /// <summary>
    /// Prefers &lt;id&gt;.dll. Otherwise it takes the first top-level DLL and installs it under the
    /// name &lt;id&gt;.dll. If the package has no DLL at all, it throws.
    /// </summary>
    private static string InstallPluginPackage(string clientPath, string source, string id)
    {
        var plugins = Path.Combine(clientPath, "plugins");
        Directory.CreateDirectory(plugins);
        var pluginSource = Path.Combine(source, $"{id}.dll");
        if (!File.Exists(pluginSource))
            pluginSource = Directory.GetFiles(source, "*.dll", SearchOption.TopDirectoryOnly).FirstOrDefault()
                ?? throw new InvalidOperationException($"No plugin DLL was packaged for {id}.");

        var pluginDestination = Path.Combine(plugins, $"{id}.dll");
        // When the installed DLL's hash already equals the source's, the method returns before the
        // game-running check, so an unchanged plugin never blocks a running game.
        if (File.Exists(pluginDestination)
            && FrozenClientRestore.Hash(pluginDestination) == FrozenClientRestore.Hash(pluginSource))
        {
            return pluginDestination;
        }

        // Loaded Windows plug-ins can be replaced on disk but ignored by the running game.
        // Refuse that misleading "updated" state while any connected game window is open.
        if (ExpertStarsCompatibility.GameRunning())
        {
            throw new InvalidOperationException(
                "Close all game windows before updating plugins. Your next game window can open after the update completes.");
        }

        // Resets attributes such as read-only before the overwrite, so File.Copy can replace the
        // file.
        if (File.Exists(pluginDestination))
            File.SetAttributes(pluginDestination, FileAttributes.Normal);
        File.Copy(pluginSource, pluginDestination, true);

        // An optional "source" subfolder in the package is copied to plugins/<id>-source next to
        // the DLL.
        var pluginSourceRoot = Path.Combine(source, "source");
        if (Directory.Exists(pluginSourceRoot))
            CopyDirectory(pluginSourceRoot, Path.Combine(plugins, id + "-source"));
        return pluginDestination;
    }
}

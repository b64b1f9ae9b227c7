/*
 * Keeps a fixed catalog of addons and plugins for two client kinds, and installs a chosen entry
 * into a client folder. The catalog is built once from hand-made entries and two tuple tables,
 * then filtered by client kind. Entries whose source is "packaged" go to AddonService. Other
 * entries go through a shared zip cache on local app data, a validated download, extraction to a
 * throwaway folder, a search for the addon's root folder, a copy into the client's addons or
 * plugins folder, and a switch to autoload. Zips are first written to a temporary ".part" file and
 * must pass ValidArchive before they replace a cached copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SelveRo.Services;

/// <summary>
/// Catalog data and the shared HttpClient are static, so every instance sees the same entries and
/// cache; instances carry no state of their own.
/// </summary>
public sealed class AddonCatalog
{
    /// <summary>
    /// One client is shared by all downloads, so connections are reused rather than opened per
    /// install.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();

    private static HttpClient CreateHttp()
    {
        // A three-minute timeout gives large repository archives time to arrive while still ending
        // a stalled request.
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        // Every request carries a fixed user agent, since GitHub rejects API-style requests that
        // send none.
        c.DefaultRequestHeaders.UserAgent.ParseAdd("SelveRo/1.0");
        return c;
    }

    /// <summary>
    /// Null until All is first read; after that it holds the one array that Build returned.
    /// </summary>
    private static CatalogEntry[]? _all;

    /// <summary>
    /// Build runs on first access and its result is reused by every later read and by ForClient.
    /// </summary>
    public static CatalogEntry[] All => _all ??= Build();

    /// <summary>
    /// Each tuple becomes one entry for the first client kind, with source "rennetia-lua", kind
    /// "addon" and Official left false. All of these are installed from the same cached repository
    /// archive, and FindAddonRoot locates each one inside it by Id. Recommended comes straight from
    /// the tuple's last field.
    /// </summary>
    private static readonly (string Id, string Title, string Summary, string Category, bool Recommended)[] RennetiaOfficial =
    [
        ("GearSwap", "GearSwap", "Swap gear automatically from Lua sets. The usual Rennetia gear addon.", "Gear", true),
        ("shortcuts", "Shortcuts", "Shorter spell and ability commands so you can type faster in a fight.", "Quality of life", true),
        ("battlemod", "Battlemod", "Cleans up combat log so you can actually read what happened.", "Combat", true),
        ("FastCS", "FastCS", "Skips and speeds cutscenes. Nice after the twentieth run of a fight.", "Quality of life", true),
        ("DistancePlus", "DistancePlus", "Shows distance to your target. Helps for ranged, songs, and JA range.", "Combat", true),
        ("TParty", "TParty", "TP and MP next to party names so you can see when people are ready.", "UI", true),
        ("TreasurePool", "TreasurePool", "A clearer lot / pass window.", "UI", true),
        ("findAll", "FindAll", "Search every character’s bags, wardrobe, and storage from one command.", "Inventory", true),
        ("organizer", "Organizer", "Move items between bags from a script. Pairs well with GearSwap.", "Inventory", true),
        ("cancel", "Cancel", "Cancel buffs with a command — Stoneskin, sneak, and the rest.", "Quality of life", true),
        ("enemybar", "EnemyBar", "A big HP bar for your current target.", "UI", true),
        ("scoreboard", "Scoreboard", "Parse damage so you can see who is hitting what.", "Combat", true),
        ("DressUp", "DressUp", "Change how you and others look without swapping the real gear.", "UI", true),
        ("InfoBar", "InfoBar", "A slim bar with zone, time, inventory, and target info.", "UI", true),
        ("boxdestroyer", "Boxdestroyer", "Helps crack treasure coffers with the right combination.", "Utility", true),
        ("rolltracker", "Rolltracker", "Tracks Corsair rolls and lucky / unlucky values.", "Jobs", true),
        ("checkparam", "Checkparam", "See a player’s stats when you /check them.", "Utility", true),
        ("itemizer", "Itemizer", "Get and put items by name across bags.", "Inventory", true),
        ("timestamp", "Timestamp", "Puts a clock on chat lines.", "UI", false),
        ("ConsoleBG", "ConsoleBG", "A readable background behind the Rennetia console.", "UI", false),
        ("Silence", "Silence", "Hides spammy error messages.", "Quality of life", true),
        ("pointwatch", "Pointwatch", "XP, CP, and capacity points as they come in.", "UI", true),
        ("xivbar", "XIVBar", "An FFXIV-style HP / MP / TP bar.", "UI", false),
        ("targetinfo", "TargetInfo", "Name, claim, and weakness info on your target.", "Combat", false),
        ("Debuffed", "Debuffed", "Shows debuffs on the mob you are fighting.", "Combat", true),
        ("azureSets", "AzureSets", "Save and load Blue Mage spell sets.", "Jobs", false),
        ("send", "Send", "Send commands to your other Rennetia windows.", "Multi-box", false),
        ("porter", "Porter", "Talk to the Porter Moogle from a list instead of by hand.", "Inventory", false),
        ("JobChange", "JobChange", "Change job from a command when you are in a mog house.", "Quality of life", false),
        ("Clock", "Clock", "A simple on-screen clock.", "UI", false),
        ("distance", "Distance", "Plain distance to target. DistancePlus is the fancier one.", "Combat", false),
        ("autoex", "AutoExec", "Run commands on events — zone, login, gain a buff.", "Utility", true),
        ("equipviewer", "EquipViewer", "See what you have equipped without opening the menu.", "Gear", false),
        ("giltracker", "Giltracker", "Shows your gil on screen.", "UI", false),
        ("invtracker", "Invtracker", "Bag space remaining, always visible.", "Inventory", false),
        ("barfiller", "Barfiller", "XP bar that fills as you fight.", "UI", false),
        ("PetTP", "PetTP", "TP for your pet, avatar, or automaton.", "Jobs", false),
        ("Trusts", "Trusts", "A helper for calling and managing Trusts.", "Jobs", false),
        ("Omen", "Omen", "Tracks Omen objectives while you are inside.", "Content", false),
        ("NyzulHelper", "NyzulHelper", "Floor and objective help for Nyzul Isle.", "Content", false),
        ("dynamishelper", "DynamisHelper", "Time and currency help in Dynamis.", "Content", false),
        ("roe", "Records of Eminence", "Track RoE objectives.", "Content", false),
        ("craft", "Craft", "Crafting helper for synths and skill-up.", "Utility", false),
        ("setbgm", "SetBGM", "Change the music without leaving the zone.", "Quality of life", false),
        ("translate", "Translate", "Translate outgoing or incoming chat.", "Utility", false),
        ("answeringmachine", "Answering Machine", "Saves tells when you are busy or AFK.", "Utility", false),
        ("chatmon", "ChatMon", "Play a sound when someone says your name or a tell arrives.", "Utility", false),
        ("highlight", "Highlight", "Highlight party names and keywords in chat.", "UI", false),
        ("instaLS", "InstaLS", "Makes linkshell chat appear immediately.", "Quality of life", false),
        ("enternity", "Enternity", "Skips “Press Enter” NPC boxes.", "Quality of life", true),
        ("autoenterkey", "AutoEnterKey", "Presses Enter for you on those same boxes.", "Quality of life", false),
        ("MountRoulette", "MountRoulette", "Pick a random mount.", "Quality of life", false),
        ("MyHome", "MyHome", "Warp / retreat shortcuts.", "Quality of life", false),
        ("SpellBook", "SpellBook", "Browse spells you know.", "Jobs", false),
        ("SpellCheck", "SpellCheck", "See missing spells for your job.", "Jobs", false),
        ("StratHelper", "StratHelper", "Scholar stratagem tracking.", "Jobs", false),
        ("bluguide", "BLU Guide", "Blue Mage spell learning help.", "Jobs", false),
        ("BLUAlert", "BLU Alert", "Tells you when a BLU spell is ready to learn.", "Jobs", false),
        ("AutoRA", "AutoRA", "Repeats ranged attacks.", "Combat", false),
        ("SATACast", "SATACast", "Helps chain Sneak Attack / Trick Attack.", "Jobs", false),
        ("Nostrum", "Nostrum", "Corsair roll and shot helper.", "Jobs", false),
        ("cellhelp", "Cellhelp", "Salvage cell tracker.", "Content", false),
        ("salvage2", "Salvage2", "Salvage floor and cell help.", "Content", false),
        ("thtracker", "TH Tracker", "Treasure Hunter level on the mob.", "Combat", false),
        ("latentchecker", "LatentChecker", "See whether a latent is active.", "Gear", false),
        ("obiaway", "Obiaway", "Puts elemental obi on and off as weather changes.", "Gear", false),
        ("temps", "Temps", "Tracks temporary items in a fight.", "Content", false),
        ("widescan", "Widescan", "A nicer widescan list.", "Utility", false),
        ("zonetimer", "ZoneTimer", "How long you have been in this zone.", "UI", false),
        ("gametime", "GameTime", "Vana'diel time on screen.", "UI", false),
        ("stopwatch", "Stopwatch", "A simple timer.", "Utility", false),
        ("AnnounceTarget", "AnnounceTarget", "Share your current target in chat.", "Utility", false),
        ("SetTarget", "SetTarget", "Target by name or id from a command.", "Utility", false),
        ("SubTarget", "SubTarget", "Helpers for sub-targeting.", "Utility", false),
        ("ChatLink", "ChatLink", "Clickable links in chat.", "UI", false),
        ("Logger", "Logger", "Writes chat to a file.", "Utility", false),
        ("Lookup", "Lookup", "Look up FFXI data from a command.", "Utility", false),
        ("chars", "Chars", "Jump between your characters’ menus.", "Multi-box", false),
        ("autoinvite", "AutoInvite", "Invite people who tell you a keyword.", "Utility", false),
        ("autojoin", "AutoJoin", "Auto-accept party invites from friends.", "Utility", false),
        ("autocontrol", "AutoControl", "Puppetmaster automaton control.", "Jobs", false),
        ("PetSchool", "PetSchool", "Scholar / SMN pet helper.", "Jobs", false),
        ("MountMuzzle", "MountMuzzle", "Mutes mount music.", "Quality of life", false),
        ("NoCampaignMusic", "NoCampaignMusic", "Stops Campaign music taking over.", "Quality of life", false),
        ("Dimmer", "Dimmer", "Dims the game when you alt-tab.", "Quality of life", false),
        ("EasyNuke", "EasyNuke", "Shorter nuke commands for mages.", "Jobs", false),
        ("EmpyPopTracker", "EmpyPopTracker", "Tracks pop items for empyrean NM.", "Content", false),
        ("InfoReplacer", "InfoReplacer", "Replace tokens in outgoing chat.", "Utility", false),
        ("MobCompass", "MobCompass", "A compass toward a named mob.", "Utility", false),
        ("Pouches", "Pouches", "Open pouches and cases from a command.", "Inventory", false),
        ("Rhombus", "Rhombus", "A radial / pie menu.", "UI", false),
        ("SpeedChecker", "SpeedChecker", "Shows movement speed bonuses.", "Utility", false),
        ("Stubborn", "Stubborn", "Blocks accidental movement during casts.", "Combat", false),
        ("Tab", "Tab", "Smarter tab-targeting.", "Combat", false),
        ("Tickle", "Tickle", "MP tick tracker for refresh / convert play.", "Jobs", false),
        ("Treasury", "Treasury", "Auto lot / pass rules for the treasure pool.", "Inventory", false),
        ("VisibleFavor", "VisibleFavor", "Shows Geomancy favor clearly.", "Jobs", false),
        ("Yush", "Yush", "Keybind profiles you can swap.", "Utility", false),
        ("blist", "Blist", "A blacklist for chat or players.", "Utility", false),
        ("cBlock", "cBlock", "Block incoming tells or tells from strangers.", "Utility", false),
        ("capetrader", "CapeTrader", "Unity / cape trading helper.", "Utility", false),
        ("chatPorter", "ChatPorter", "Move chat between windows.", "Multi-box", false),
        ("digger", "Digger", "Chocobo digging tracker.", "Utility", false),
        ("ffocolor", "FFOColor", "Colors FFOChat text.", "UI", false),
        ("indinope", "IndiNope", "Hides other people’s indi visuals if they bother you.", "UI", false),
        ("linker", "Linker", "Open FFXI wiki pages from a command.", "Utility", false),
        ("lottery", "Lottery", "Roll helpers.", "Utility", false),
        ("macrochanger", "MacroChanger", "Swap macro books when you change job.", "Quality of life", false),
        ("ohShi", "ohShi", "Alerts for important fight events.", "Combat", false),
        ("plasmon", "Plasmon", "Abyssea lights / viscera tracker.", "Content", false),
        ("position_manager", "Position Manager", "Save and restore the Rennetia window position.", "Utility", false),
        ("reive", "Reive", "Reive status tracker.", "Content", false),
        ("remember", "Remember", "Remembers your last target.", "Utility", false),
        ("respond", "Respond", "Quick-reply to the last tell.", "Utility", false),
        ("shoutHelper", "ShoutHelper", "Formats shouts for events.", "Utility", false),
        ("stna", "STNA", "One-command erase / sacrifice / remedy style cures.", "Jobs", false),
        ("switch_focus", "Switch Focus", "Alt-tab between your FFXI windows.", "Multi-box", false),
        ("vwhl", "VWHL", "Voidwatch / high-tier voidwatch helper.", "Content", false),
        ("BattleStations", "BattleStations", "A layout helper for battle UI.", "UI", false),
        ("Bonanza", "Bonanza", "Gobbie Mystery Box helper.", "Utility", false),
        ("RAWR", "RAWR", "A simple alert addon.", "Utility", false),
        ("Text", "Text", "Create custom text objects on screen.", "UI", false),
    ];

    /// <summary>
    /// Each tuple becomes a "github" entry for the second client kind. Repo is an "owner/name" path
    /// and Branch is the branch whose archive is downloaded. For example, repo "owner/name" on
    /// branch "main" is fetched from the archive URL for that branch and cached as
    /// "owner-name-main.zip". Some Ids here repeat Ids from the first table under another client
    /// kind, so an Id is unique only within a client kind.
    /// </summary>
    private static readonly (string Id, string Title, string Summary, string Category, string Repo, string Branch, bool Recommended)[] AshitaCommunity =
    [
        ("luashitacast", "LuAshitacast", "Lua gear swap for Ashita — the GearSwap equivalent. Start here if you want job Lua.", "Gear", "ThornyFFXI/LuAshitacast", "main", true),
        ("FindAll", "FindAll", "Search every character’s inventory from one command.", "Inventory", "ThornyFFXI/FindAll", "main", true),
        ("hitpoints", "HitPoints", "HP bars for your target and anything you are fighting.", "Combat", "ThornyFFXI/HitPoints", "main", true),
        ("mobdb", "MobDB", "Monster info near your target, in the style of ibar.", "Combat", "ThornyFFXI/mobdb", "main", true),
        ("fancytrusts", "FancyTrusts", "A clearer UI for summoning and managing Trusts.", "Jobs", "ThornyFFXI/FancyTrusts", "main", true),
        ("porter", "Porter", "Stores and pulls items with the Porter Moogle from a list.", "Inventory", "ThornyFFXI/Porter", "main", true),
        ("bellhop", "Bellhop", "Inventory helper for moving items between bags.", "Inventory", "ThornyFFXI/Bellhop", "master", false),
        ("crossbar", "Crossbar", "Controller macro bar, FFXIV-style.", "UI", "ThornyFFXI/Crossbar", "main", false),
        ("castdelay", "CastDelay", "Blocks casts and ranged attacks until you stop moving.", "Combat", "ThornyFFXI/castdelay", "main", false),
        ("autotrans", "AutoTrans", "Wrap text in [[ ]] to send auto-translate terms.", "Quality of life", "ThornyFFXI/AutoTrans", "main", false),
        ("audible", "Audible", "Play sounds on action-packet events you care about.", "Utility", "ThornyFFXI/Audible", "main", false),
        ("hideactions", "HideActions", "Hide menu actions you do not want cluttering the list.", "Quality of life", "ThornyFFXI/HideActions", "main", false),
        ("zonename", "ZoneName", "Shows the zone and region name when you zone.", "UI", "ThornyFFXI/ffxi-zonename", "main", false),
        ("oseem", "Oseem", "Helper for Oseem augments in Reisenjima.", "Gear", "ThornyFFXI/Oseem", "main", false),
        ("openmenus", "OpenMenus", "Open game menus from a command.", "Utility", "ThornyFFXI/openmenus", "main", false),
        ("scenthound", "ScentHound", "Tracks NM pops with on-screen and audio alerts.", "Content", "ThornyFFXI/ScentHound", "main", false),
        ("focuser", "Focuser", "Swap which FFXI window is focused from a command.", "Multi-box", "ThornyFFXI/Focuser", "main", false),
    ];

    /// <summary>
    /// Matches the kind without regard to case, and also keeps entries whose Client is "both". It
    /// returns a new list on each call; an unknown kind gives an empty list.
    /// </summary>
    public IReadOnlyList<CatalogEntry> ForClient(string clientKind) =>
        All.Where(e => string.Equals(e.Client, clientKind, StringComparison.OrdinalIgnoreCase)
                       || string.Equals(e.Client, "both", StringComparison.OrdinalIgnoreCase))
            .ToList();

    /// <summary>
    /// Returns a message for the user. Failures surface as exceptions: a missing folder, a failed
    /// or invalid download, an addon not found in the archive, or an entry whose source is neither
    /// packaged, "rennetia-lua" nor "github".
    /// </summary>
    public async Task<string> InstallAsync(
        string clientKind,
        string clientPath,
        CatalogEntry entry,
        IProgress<string>? progress,
        CancellationToken cancel = default)
    {
        // Checked before any download, so a bad path costs no network traffic.
        if (string.IsNullOrWhiteSpace(clientPath) || !Directory.Exists(clientPath))
            throw new InvalidOperationException("Set the client folder first.");

        // progress is optional, and every report is skipped when it is null.
        progress?.Report($"Installing {entry.Title}…");

        // Packaged entries return early with AddonService's result, so none of the download, copy,
        // autoload or EquipViewer steps below run for them.
        if (entry.Source == "packaged")
            return new AddonService().Install(clientKind, clientPath, entry.Id);

        // The returned folder is a fresh extraction that this method owns and must delete.
        var extractRoot = await DownloadAndExtract(entry, progress, cancel);
        // The finally block removes the extraction folder whether or not the addon is found and
        // copied.
        try
        {
            // The search uses the entry's Id and Kind, so a plugin is looked for by its .dll and
            // an addon by its .lua.
            var src = FindAddonRoot(extractRoot, entry.Id, entry.Kind);
            if (src is null)
                throw new InvalidOperationException(
                    $"Could not find {entry.Id} inside the download.");

            // Plugins go under "plugins" and everything else under "addons". For example, addon
            // "GearSwap" lands in clientPath\addons\GearSwap.
            var subdir = entry.Kind == "plugin" ? "plugins" : "addons";
            var dest = Path.Combine(clientPath, subdir, entry.Id);
            // Copies over any existing install of the same Id; files in dest that are not in the
            // download are left in place.
            CopyDirectory(src, dest);
        }
        finally
        {
            // Cleanup runs before autoload is set, so the temporary files are gone even if
            // SetAutoload throws.
            TryDelete(extractRoot);
        }

        // Autoload is switched on only after the files are in place.
        new AddonService().SetAutoload(clientKind, clientPath, entry.Id, entry.Kind, true);

        // Only the "equipviewer" Id, in any case, gets the extra ItemDatGuard step after install.
        if (entry.Id.Equals("equipviewer", StringComparison.OrdinalIgnoreCase))
            ItemDatGuard.PatchEquipViewer(clientKind, clientPath);

        return $"Installed {entry.Title} and set it to load when you play.";
    }

    /// <summary>
    /// Returns a new extraction folder inside the cache; the zip it came from stays cached for
    /// later installs.
    /// </summary>
    private async Task<string> DownloadAndExtract(
        CatalogEntry entry,
        IProgress<string>? progress,
        CancellationToken cancel)
    {
        // Per-user cache: LocalApplicationData\SelveRo\cache.
        var cache = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelveRo", "cache");
        // CreateDirectory does nothing when the folder already exists, so this is safe on every
        // call.
        Directory.CreateDirectory(cache);

        string zip;
        // Source is compared ordinally, so it must match exactly in case; any other value, such as
        // "none", falls through to the throw below.
        if (string.Equals(entry.Source, "rennetia-lua", StringComparison.Ordinal))
        {
            // One zip serves every entry of this source, so installing several of them downloads
            // the archive at most once per freshness window.
            zip = Path.Combine(cache, "rennetia-lua-dev.zip");
            // Uses Fresh's default 24 hours; a missing, older or invalid zip is downloaded again.
            if (!Fresh(zip))
            {
                progress?.Report("Downloading official Rennetia addons…");
                await Download(
                    "https://github.com/Rennetia/Lua/archive/refs/heads/dev.zip",
                    zip, cancel);
            }
        }
        else if (string.Equals(entry.Source, "github", StringComparison.Ordinal))
        {
            // Sanitize keeps the repo's slash out of the file name, so each repo and branch pair
            // gets its own cache file.
            zip = Path.Combine(cache, $"{Sanitize(entry.Repo)}-{entry.Branch}.zip");
            // GitHub archives are reused for 12 hours instead of 24.
            if (!Fresh(zip, hours: 12))
            {
                progress?.Report($"Downloading {entry.Title}…");
                await Download(
                    $"https://github.com/{entry.Repo}/archive/refs/heads/{entry.Branch}.zip",
                    zip, cancel);
            }
        }
        else
            throw new InvalidOperationException($"No download source for {entry.Title}.");

        // The first eight hex digits of a new GUID name the folder, so separate installs do not
        // extract over each other.
        var extract = Path.Combine(cache, "extract-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(extract);
        progress?.Report($"Unpacking {entry.Title}…");
        // The zip was already checked by ValidArchive, either in Fresh or in Download, before it
        // gets here.
        ZipFile.ExtractToDirectory(zip, extract, overwriteFiles: true);
        return extract;
    }

    /// <summary>
    /// Returns the folder to copy for the addon or plugin named id, or null when none is found.
    /// Deeper folders are only reached if no shallower one matched.
    /// </summary>
    private static string? FindAddonRoot(string extractRoot, string id, string kind)
    {
        // File names are compared without regard to case, so "gearswap.lua" matches Id "GearSwap".
        var needleLua = id + ".lua";
        var needleDll = id + ".dll";

        // Sorting by full path length visits shallow folders first, so the match closest to the
        // archive's top wins. GetDirectories returns full paths, which makes length a depth proxy.
        foreach (var dir in Directory.GetDirectories(extractRoot, "*", SearchOption.AllDirectories)
                     .OrderBy(static d => d.Length))
        {
            var name = Path.GetFileName(dir);
            // A folder that is neither named id nor "addons" matches only if it directly holds the
            // id's file. For example, a repository root holding porter.lua is returned as the
            // addon folder.
            if (!name.Equals(id, StringComparison.OrdinalIgnoreCase) &&
                !name.Equals("addons", StringComparison.OrdinalIgnoreCase))
            {
                var luas = Directory.GetFiles(dir, "*.lua", SearchOption.TopDirectoryOnly);
                var dlls = Directory.GetFiles(dir, "*.dll", SearchOption.TopDirectoryOnly);
                // Plugins match on id.dll alone; any other kind matches on id.lua.
                if (kind == "plugin")
                {
                    if (dlls.Any(f => Path.GetFileName(f).Equals(needleDll, StringComparison.OrdinalIgnoreCase)))
                        return dir;
                }
                else if (luas.Any(f => Path.GetFileName(f).Equals(needleLua, StringComparison.OrdinalIgnoreCase)) ||
                         (name.Equals(id, StringComparison.OrdinalIgnoreCase) && luas.Length > 0))
                    return dir;
            }

            // A folder named after the id, in any case, matches if it holds id.lua, id.dll, or any
            // .lua or .dll at its top level. For example, "Lua-dev/addons/GearSwap" holding
            // gearswap.lua is returned for Id "GearSwap".
            if (name.Equals(id, StringComparison.OrdinalIgnoreCase) &&
                (File.Exists(Path.Combine(dir, needleLua)) ||
                 File.Exists(Path.Combine(dir, needleDll)) ||
                 Directory.EnumerateFiles(dir, "*.lua").Any() ||
                 Directory.EnumerateFiles(dir, "*.dll").Any()))
                return dir;
        }

        // GetDirectories gives a full path, so Path.Combine restarts from the first top-level
        // folder and yields that folder\addons\id. With no folder, the empty string leaves
        // extractRoot\addons\id.
        var wrapped = Path.Combine(
            extractRoot,
            Directory.GetDirectories(extractRoot).FirstOrDefault() ?? "",
            "addons", id);
        // This last fallback needs no file check; the folder only has to exist.
        return Directory.Exists(wrapped) ? wrapped : null;
    }

    /// <summary>
    /// Streams url into dest, replacing it only when the whole download forms a valid archive.
    /// </summary>
    private static async Task Download(string url, string dest, CancellationToken cancel)
    {
        // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk rather
        // than buffered in memory.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel);
        // A non-success status throws here, before any file is created.
        response.EnsureSuccessStatusCode();

        await using var input = await response.Content.ReadAsStreamAsync(cancel);
        // A unique ".part-" file per call means an interrupted or concurrent download never leaves
        // a half-written dest.
        var partial = dest + ".part-" + Guid.NewGuid().ToString("N");
        try
        {
            // The output stream is closed by the end of this block, so the file is complete and
            // unlocked before validation and the move.
            await using (var output = File.Create(partial))
                await input.CopyToAsync(output, cancel);

            // A truncated or corrupt body fails here, and the finally block deletes the partial
            // file.
            if (!ValidArchive(partial))
                throw new IOException("The addon download was incomplete. Please try again.");

            // Overwrite replaces a stale cached zip in one move.
            File.Move(partial, dest, overwrite: true);
        }
        finally
        {
            // After a successful move the partial file no longer exists, so this only removes
            // leftovers from failure or cancellation.
            if (File.Exists(partial))
                File.Delete(partial);
        }
    }

    /// <summary>
    /// True only when the file exists, was written within the last hours hours, and still passes
    /// ValidArchive. For example, with the default of 24, a zip written 30 hours ago is downloaded
    /// again.
    /// </summary>
    private static bool Fresh(string path, int hours = 24) =>
        File.Exists(path) &&
        File.GetLastWriteTimeUtc(path) > DateTime.UtcNow.AddHours(-hours) &&
        ValidArchive(path);

    /// <summary>
    /// Reads every entry to its end to prove the zip is complete and within limits. It returns
    /// false rather than throwing for the exception kinds caught below.
    /// </summary>
    public static bool ValidArchive(string path)
    {
        try
        {
            using var archive = ZipFile.OpenRead(path);
            // A zip with no entries counts as invalid.
            if (archive.Entries.Count == 0)
                return false;

            long expanded = 0;
            // The one read buffer is reused for every entry.
            var buffer = new byte[81920];
            foreach (var entry in archive.Entries)
            {
                // Names ending in '/' are folder entries with no data to check.
                if (entry.FullName.EndsWith('/'))
                    continue;

                // Each entry name is passed to ManagedClient.SafePath against the temp folder; if
                // that throws one of the caught exception kinds, the archive is rejected.
                ManagedClient.SafePath(Path.GetTempPath(), entry.FullName);
                // checked turns a sum past long's range into an OverflowException, which the catch
                // maps to false.
                expanded = checked(expanded + entry.Length);
                // The declared uncompressed sizes may total at most 2,147,483,648 bytes (2 GiB)
                // across the archive.
                if (expanded > 2147483648)
                    return false;

                using var stream = entry.Open();
                long read = 0;
                int count;
                // Every byte is decompressed and counted, so the entry's declared Length is
                // checked against real data.
                while ((count = stream.Read(buffer)) > 0)
                {
                    read += count;
                    // More bytes than declared fails at once, without reading the rest.
                    if (read > entry.Length)
                        return false;
                }

                // Fewer bytes than declared also fails, which catches entries cut short.
                if (read != entry.Length)
                    return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException or OverflowException)
        {
            // Only these four exception kinds mean an invalid archive; others still propagate to
            // the caller.
            return false;
        }
    }

    /// <summary>
    /// Turns "owner/name" into "owner-name" so it can be part of a single file name.
    /// </summary>
    private static string Sanitize(string repo) => repo.Replace('/', '-').Replace('\\', '-');

    /// <summary>
    /// Best-effort removal: any failure is swallowed so cleanup never replaces the install's own
    /// result or exception.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Recreates source's folder tree under dest and copies every file, overwriting ones that
    /// already exist.
    /// </summary>
    private static void CopyDirectory(string source, string dest)
    {
        Directory.CreateDirectory(dest);
        // Folders are created first so every file copy below has its target directory.
        foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(source, dest));

        // Each destination path is the source path with the source prefix swapped for dest.
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            File.Copy(file, file.Replace(source, dest), overwrite: true);
    }

    /// <summary>
    /// Order in the array follows insertion: hand-made entries first, then the first table, then
    /// the second.
    /// </summary>
    private static CatalogEntry[] Build()
    {
        // The hand-made entries cover both client kinds. Several are packaged; one, built with
        // AshitaAddon and official set, gets source "none", so InstallAsync throws for it.
        var list = new List<CatalogEntry>
        {
            ExpertStarsEntry("Rennetia", "Required. Recolors the real Job Master stars red when that job is also Expert. Loads with Rennetia and cannot be turned off."),
            PacketFlowEntry("Rennetia"),
            RennetiaAddon("legendary", "Legendary names", "GearSwap names plus Unbound Memory /ma support. Required on Rennetia. Reload with //lua r legendary after an update.", "Legendary", packaged: true, recommended: true, official: true),
            RennetiaAddon("augment_browser", "Augment Browser", "Catalog of Legendary augments: catalyst item, roll, and farm mob. Toggle with //ab.", "Legendary", packaged: true, recommended: true, official: true),
            RennetiaAddon("augment_trade", "Augment Trade", "Clickable Arcane Augmenter bank + inventory. Toggle with //at after it is loaded.", "Legendary", packaged: true, recommended: true, official: true),
            ExpertStarsEntry("Ashita", "Required Ashita v4 plugin. Recolors the real Job Master stars red when that job is also Expert. Loads with Ashita and cannot be turned off."),
            PacketFlowEntry("Ashita"),
            PackagedAddon("Ashita", "legendary", "Legendary", "Turns /ma into an Unbound Memory cast while that ability is open.", "Legendary", recommended: true, official: true),
            PackagedAddon("Ashita", "augment_trade", "Augment Trade", "Clickable Arcane Augmenter bank + inventory. In game: /at", "Legendary", recommended: true, official: true),
            PackagedAddon("Ashita", "augment_browser", "Augment Browser", "Catalog of Legendary augments: catalyst item, roll, and farm mob. Toggle with /ab.", "Legendary", recommended: true, official: true),
            RennetiaAddon("XIPivot", "XIPivot", "Legendary DAT overlay. Use Install on the Play tab — overlay name legendary loads on boot.", "Legendary", packaged: true, recommended: true, official: true),
            AshitaAddon("legendary-dats", "Legendary client names", "Ashita reads the legendary overlay DATs after you Install XIPivot and press Update. No extra name addon.", "Legendary", official: true),
        };

        // Only Recommended is taken from the tuple here; packaged and official stay false, so
        // every entry gets source "rennetia-lua".
        foreach (var (id, title, summary, category, recommended) in RennetiaOfficial)
            list.Add(RennetiaAddon(id, title, summary, category, recommended: recommended));

        // Repo and Branch are copied as they stand; DownloadAndExtract uses them to build both the
        // URL and the cache file name.
        foreach (var (id, title, summary, category, repo, branch, recommended) in AshitaCommunity)
        {
            // Official is not set, so these entries keep the property's default.
            list.Add(new CatalogEntry
            {
                Id = id,
                Title = title,
                Summary = summary,
                Kind = "addon",
                Category = category,
                Client = "Ashita",
                Source = "github",
                Repo = repo,
                Branch = branch,
                Recommended = recommended,
            });
        }

        return list.ToArray();
    }

    /// <summary>
    /// Builds the same plugin Id for each client kind. Source "packaged" sends its install to
    /// AddonService.
    /// </summary>
    private static CatalogEntry PacketFlowEntry(string client) => new()
    {
        Id = "PacketFlow",
        Title = "PacketFlow",
        Summary = "Keeps the connection moving so combat and zone updates are less likely to drop. On in every zone, not only instances. Loads when you play and cannot be turned off.",
        Kind = "plugin",
        Category = "Legendary",
        Client = client,
        Source = "packaged",
        Recommended = true,
        Official = true,
    };

    /// <summary>
    /// Same as PacketFlowEntry, except the summary text differs per client kind.
    /// </summary>
    private static CatalogEntry ExpertStarsEntry(string client, string summary) => new()
    {
        Id = "ExpertStars",
        Title = "Expert stars",
        Summary = summary,
        Kind = "plugin",
        Category = "Legendary",
        Client = client,
        Source = "packaged",
        Recommended = true,
        Official = true,
    };

    /// <summary>
    /// packaged chooses between "packaged", installed by AddonService, and "rennetia-lua",
    /// downloaded from the shared archive.
    /// </summary>
    private static CatalogEntry RennetiaAddon(
        string id,
        string title,
        string summary,
        string category,
        bool packaged = false,
        bool recommended = false,
        bool official = false) =>
        new()
        {
            Id = id,
            Title = title,
            Summary = summary,
            Kind = "addon",
            Category = category,
            Client = "Rennetia",
            Source = packaged ? "packaged" : "rennetia-lua",
            Recommended = recommended,
            Official = official,
        };

    /// <summary>
    /// Always "packaged", for any client kind, so these installs never touch the network.
    /// </summary>
    private static CatalogEntry PackagedAddon(
        string client,
        string id,
        string title,
        string summary,
        string category,
        bool recommended = false,
        bool official = false) =>
        new()
        {
            Id = id,
            Title = title,
            Summary = summary,
            Kind = "addon",
            Category = category,
            Client = client,
            Source = "packaged",
            Recommended = recommended,
            Official = official,
        };

    /// <summary>
    /// official gives source "none", which has no download path, and any other call gives "github".
    /// No Repo or Branch is set here.
    /// </summary>
    private static CatalogEntry AshitaAddon(
        string id,
        string title,
        string summary,
        string category,
        bool official = false) =>
        new()
        {
            Id = id,
            Title = title,
            Summary = summary,
            Kind = "addon",
            Category = category,
            Client = "Ashita",
            Source = official ? "none" : "github",
            Official = official,
        };
}

/*
 * Turns the game folder, client folder, overlay root and update feed into one status card.
 * Evaluate runs its checks in a fixed order and returns at the first one that fails, so earlier
 * problems hide later ones. Region checking compares the selected game folder against PlayOnline
 * install registrations read from both registry views, but only 32-bit entries can confirm a
 * region. Later launch helpers (RequireEnglish, AshitaLanguage, LoaderCommand) throw for any
 * region other than US or EU. StampLocalBaseline writes a JSON identity file into the game folder
 * from its .complete record.
 */
using Microsoft.Win32;

namespace SelveRo.Services;

/// <summary>
/// Build one plain-language answer from the game folder, install folder, and
/// local overlay files.
/// </summary>
public static class ClientReady
{
    /// <summary>Compose the single Ready / Set-up / Update card.</summary>
    public static ClientReadyStatus Evaluate(
        string clientKind,
        string? ffxiPath,
        string? clientPath,
        string? pivotRoot,
        UpdateCheckResult? feed)
    {
        // The managed launch policy is consulted first, so any issue it reports outranks every
        // later check; its text becomes both the body and the play reason.
        string? managedIssue = ManagedLaunchPolicy.Issue(clientKind, ffxiPath, clientPath);
        if (managedIssue is not null)
            return Block("Local client setup is not ready.", managedIssue, "Local setup needed", managedIssue, setup: true);

        // Any clientKind other than Rennetia (compared case-insensitively), including null or an
        // unknown value, falls back to Ashita, so the later == comparisons against the constants
        // are reliable.
        string client = string.Equals(clientKind, Constants.RennetiaClient, StringComparison.OrdinalIgnoreCase)
            ? Constants.RennetiaClient : Constants.AshitaClient;
        // The game folder is validated before anything else reads from ffxiPath, such as the
        // region, freeze and item data checks further down.
        if (string.IsNullOrWhiteSpace(ffxiPath) || !PathFinder.LooksLikeFfxi(ffxiPath))
            return Block("Where is FINAL FANTASY XI?",
                "Browse to the folder that contains FFXi.dll or a ROM folder. We never replace the game itself.",
                "Game folder needed", "Set your FINAL FANTASY XI folder first.", setup: true);

        // RegionStatus returns null for US and EU, which lets evaluation continue; any other
        // region produces a blocking card.
        var region = ClientRegion.Inspect(ffxiPath);
        if (RegionStatus(region, ManagedClient.SetupAvailable) is { } regionBlocked)
            return regionBlocked;

        if (string.IsNullOrWhiteSpace(clientPath) || !PathFinder.LooksLikeClient(client, clientPath))
            return Block($"Set up {client}.",
                client == Constants.RennetiaClient
                    ? "Press Set up Legendary. We can install a fresh Rennetia or finish the one you already have."
                    : "Press Set up Legendary. We install Ashita, XIPivot, addons, and Legendary names.",
                client + " needed", "Set up " + client + " first.", setup: true);

        // A Rennetia folder can pass LooksLikeClient while its own download is unfinished, so this
        // second check keeps setup flagged until the folder looks complete.
        if (client == Constants.RennetiaClient && !PathFinder.LooksLikeReadyRennetia(clientPath))
            return Block("Rennetia is still installing.",
                "Press Set up Legendary. Rennetia needs to finish downloading its own files, then we add XIPivot and Legendary addons.",
                "Rennetia not ready", "Finish Rennetia setup first.", setup: true);

        // The overlay check uses the raw clientKind rather than the normalized client value.
        if (string.IsNullOrWhiteSpace(pivotRoot) || !XiPivotService.MatchesClient(clientKind, pivotRoot))
            return Block("Legendary overlay is missing.",
                "Press Set up Legendary. That installs XIPivot and writes our names and art without touching retail files.",
                "XIPivot needed", "Set up Legendary first.", setup: true);

        // Only Ashita installs not detected as v3 get the ExpertStars check; ValidateCore reports
        // failure by throwing, and the exception message becomes both the body and the reason.
        if (client == Constants.AshitaClient && !PathFinder.IsAshitaV3(clientPath))
        {
            try { ExpertStarsCompatibility.ValidateCore(clientPath); }
            catch (Exception ex) { return Block("Ashita update required.", ex.Message, "ExpertStars compatibility", ex.Message, setup: true); }
        }

        // An interrupted transaction in either the overlay directory or the client folder blocks
        // play. It sets UpdateNeeded instead of SetupNeeded, steering the user to Update, and
        // PendingFiles is fixed at 1 rather than a real file count.
        if (UpdateTransaction.Pending(XiPivotService.OverlayDirectory(clientKind, pivotRoot))
            || UpdateTransaction.Pending(clientPath))
            return new ClientReadyStatus
            {
                CanPlay = false,
                UpdateNeeded = true,
                PendingFiles = 1,
                Title = "Finish the interrupted update.",
                Body = "Your previous files are backed up. Close game windows and press Update to recover them and retry.",
                PlayReason = "Recover the interrupted update before playing."
            };

        // Version checks follow the transaction check, so an unfinished update is recovered before
        // the installed client version is judged.
        if (ClientVersionStatus(ClientFreeze.Inspect(ffxiPath), FrozenClientRestore.HasPendingRepair(ffxiPath),
                ManagedClient.SetupAvailable) is { } versionBlocked)
            return versionBlocked;

        // This check runs only after the freeze report raised no block, and it is never marked as
        // a setup problem.
        if (!ItemDatGuard.RetailLooksUpdated(ffxiPath))
            return Block("Verify the FINAL FANTASY XI installation.",
                "The game data does not pass the supported September 2026 client check. Contact Legendary support with a client diagnostic report. Updating Legendary DATs cannot repair the base game; PlayOnline Check Files can install a newer unsupported build.",
                PathFinder.FfxiRegionLabel(ffxiPath) + "  ·  FFXI check files",
                "Contact support for a verified matching client installation.");

        // When the scan says the files are repairable, the reason points to Fix; otherwise it
        // repeats the headline.
        var health = OverlayHealth.Scan(clientKind, ffxiPath, clientPath, pivotRoot);
        if (health.BlocksPlay)
            return Block(health.Headline, health.Body,
                PathFinder.FfxiRegionLabel(ffxiPath) + "  ·  blocked",
                health.CanRepair ? "Press Fix. Play is blocked until those overlay files are cleared." : health.Headline);

        // Only files that differ from the verified release are actionable.
        int pending = feed?.Manifest is not null ? feed.PendingFiles
            : XiPivotService.CountPendingOverlayFiles(clientKind, pivotRoot, ffxiPath);

        // A feed with a manifest supplies the pending count; without one, the local overlay is
        // counted. A positive count still allows play. For example, 1 gives "Not up to date  ·  1
        // file" and 3 gives "Not up to date  ·  3 files".
        if (pending > 0)
            return new ClientReadyStatus
            {
                CanPlay = true,
                UpdateNeeded = true,
                PendingFiles = pending,
                Title = "A client update is ready.",
                Body = "Press Update to write Legendary files into the overlay. You can still Play if you already said not now.",
                VersionLabel = pending == 1 ? "Not up to date  ·  1 file" : $"Not up to date  ·  {pending} files"
            };

        // With no feed or manifest version the label is "Ready  ·  " plus the region label; with
        // version "1.2" it becomes "Up to date  ·  1.2  ·  " plus the region label.
        var version = feed?.Manifest?.Version;
        string regionLabel = PathFinder.FfxiRegionLabel(ffxiPath);
        return new ClientReadyStatus
        {
            CanPlay = true,
            Title = "You are ready.",
            Body = client + " and the Legendary overlay are set. Enter your account and press Play.",
            VersionLabel = string.IsNullOrWhiteSpace(version) ? "Ready  ·  " + regionLabel
                : "Up to date  ·  " + version + "  ·  " + regionLabel
        };
    }

    /// <summary>
    /// US and EU pass with null. JP always gets the English-required message, whatever its Status.
    /// Every other region is described by Status, and the default arm covers NoRegistration and any
    /// status not listed.
    /// </summary>
    public static ClientReadyStatus? RegionStatus(ClientRegionCheck check, bool canPrepareSeparateClient)
    {
        switch (check.Region)
        {
            case GameRegion.US:
            case GameRegion.EU:
                return null;
        }

        string title;
        string detail;
        if (check.Region == GameRegion.JP)
        {
            title = "An English game installation is required.";
            detail = "The selected game folder is identified as the Japanese version of FINAL FANTASY XI.";
        }
        else
        {
            (title, detail) = check.Status switch
            {
                ClientRegionStatus.ConflictingRegistrations =>
                    ("The game region is ambiguous.",
                     "Windows lists this game folder for more than one region. The launcher cannot safely choose one."),
                ClientRegionStatus.DifferentRegisteredFolder =>
                    ("The selected game folder is not registered.",
                     "The FINAL FANTASY XI folder in Settings differs from the folder Windows has registered for the game."),
                ClientRegionStatus.InvalidManagedIdentity =>
                    ("The separate game copy needs verification.",
                     "The separate game copy's identity or completion record is missing, damaged, or does not match."),
                ClientRegionStatus.Registration64Only =>
                    ("Game registration needs verification.",
                     "Windows has an installation entry, but it is not available to the game loader."),
                ClientRegionStatus.MissingPath or ClientRegionStatus.InvalidPath =>
                    ("Check the selected game folder.",
                     "The FINAL FANTASY XI path in Settings is missing or invalid."),
                _ =>
                    ("Game registration was not found.",
                     "Windows is not reporting a usable game registration for the selected folder.")
            };
        }

        // The body joins detail and next step with a blank line, while the reason joins them with
        // a space. The setup flag equals canPrepareSeparateClient, so the card offers setup only
        // when a separate copy can be prepared.
        string next = canPrepareSeparateClient
            ? "Run Set up / Repair Legendary to prepare the verified separate game copy."
            : "Check the FINAL FANTASY XI folder in Settings. In Help, use Copy Diagnostic Report and send it to Legendary support. Updating Legendary DATs cannot repair game registration.";

        return Block(title,
                     detail + "\n\n" + next,
                     "Region not verified",
                     detail + " " + next,
                     canPrepareSeparateClient);
    }

    /// <summary>
    /// A pending repair wins over every freeze kind. After that come Unknown or Blocked, then
    /// Older, then NeedsRestore; any other kind returns null and lets Evaluate continue.
    /// </summary>
    public static ClientReadyStatus? ClientVersionStatus(ClientFreeze.Report freeze, bool repairPending, bool canPrepareSeparateClient)
    {
        if (repairPending)
            return new ClientReadyStatus
            {
                CanPlay = false,
                UpdateNeeded = true,
                PendingFiles = 1,
                Title = "Recover interrupted client repair.",
                Body = freeze.Body,
                PlayReason = "Close all game windows and press Update to restore your original files."
            };

        if (freeze.Kind is ClientFreeze.Kind.Unknown or ClientFreeze.Kind.Blocked)
        {
            // Without the separate-copy option, an unverified client can only be reported, not set
            // up.
            if (!canPrepareSeparateClient)
                return Block("Client verification required.", freeze.Body, "Client needs verification",
                             freeze.Body);
            return Block("Set up your Legendary game copy.",
                freeze.Body + "\n\nPress Set up Legendary to prepare a separate matching installation.",
                "Setup needed", "Complete Legendary setup first.", setup: true);
        }

        // Older is never offered setup; the card sends the user to support instead.
        if (freeze.Kind == ClientFreeze.Kind.Older)
            return Block("Verify the FINAL FANTASY XI installation.", freeze.Body,
                         "FFXI check files", "Contact support for a verified matching client installation.");

        // NeedsRestore is treated as an update rather than a setup step, and the version label
        // shows the installed version reported by the freeze check.
        if (freeze.Kind == ClientFreeze.Kind.NeedsRestore)
            return new ClientReadyStatus
            {
                CanPlay = false,
                UpdateNeeded = true,
                PendingFiles = 1,
                Title = "Repair the September client DLLs.",
                Body = freeze.Body,
                VersionLabel = freeze.Installed + "  ·  September client",
                PlayReason = "Press UPDATE. Choose Yes when Windows asks for permission."
            };

        return null;
    }

    /// <summary>
    /// Every blocking card has CanPlay and UpdateNeeded false; SetupNeeded is false unless the
    /// caller asks for it.
    /// </summary>
    private static ClientReadyStatus Block(string title, string body, string versionLabel, string reason, bool setup = false) =>
        new()
        {
            CanPlay = false, UpdateNeeded = false, SetupNeeded = setup, Title = title,
            Body = body, VersionLabel = versionLabel, PlayReason = reason
        };
}

/// <summary>
/// StampLocalBaseline serializes this record into IdentityFile.
/// </summary>
public sealed record ClientIdentity(string Region, string Version, string ManifestSha256);

public sealed record ClientRegistration(GameRegion Region, string Path, RegistryView View);

public sealed record ClientRegionCheck(GameRegion Region, ClientRegionStatus Status);

public static partial class ClientRegion
{
    /// <summary>
    /// This name is relative to the game folder; StampLocalBaseline writes it there.
    /// </summary>
    public const string IdentityFile = ".legendary-client.json";

    /// <summary>
    /// Trailing separators are stripped so that a path with a trailing slash and the same path
    /// without one compare equal in InspectRegistrations.
    /// </summary>
    public static string Canonical(string path) =>
        System.IO.Path.GetFullPath(path).TrimEnd('\\', '/');

    /// <summary>
    /// Every tuple is treated as a 32-bit registration, so all of them count as usable matches.
    /// </summary>
    public static GameRegion FromRegistrations(
        string? path,
        IEnumerable<(GameRegion Region, string InstallPath)> entries) =>
        InspectRegistrations(path, entries.Select(e =>
            new ClientRegistration(e.Region, e.InstallPath, RegistryView.Registry32))).Region;

    public static ClientRegionCheck InspectRegistrations(
        string? path,
        IEnumerable<ClientRegistration> entries)
    {
        // A blank path is reported before any entry is looked at.
        if (string.IsNullOrWhiteSpace(path))
            return new(GameRegion.Unknown, ClientRegionStatus.MissingPath);

        // A relative path, or one that GetFullPath rejects, gives InvalidPath.
        string? selected = RegistrationPath(path);
        if (selected is null)
            return new(GameRegion.Unknown, ClientRegionStatus.InvalidPath);

        // Entries for other regions, and entries whose paths cannot be canonicalized, are dropped
        // before matching.
        var registered = entries.Where(e => e.Region is GameRegion.US or GameRegion.EU or GameRegion.JP)
            .Select(e => (e.Region, e.View, Path: RegistrationPath(e.Path)))
            .Where(e => e.Path is not null)
            .ToArray();

        // A 64-bit PlayOnline entry for a 32-bit loader is not ambiguity;
        // it is an unusable entry and must not redirect the client path.
        var usable = registered
            .Where(e => e.View == RegistryView.Registry32)
            .ToArray();

        // Distinct collapses duplicate entries for the same region. Two US entries at the selected
        // folder count as one match, while a US entry and an EU entry at the same folder give
        // ConflictingRegistrations.
        var matches = usable.Where(e =>
                selected.Equals(e.Path, StringComparison.OrdinalIgnoreCase))
            .Select(e => e.Region)
            .Distinct()
            .ToArray();

        if (matches.Length == 1)
            return new(matches[0], ClientRegionStatus.Registered);
        if (matches.Length > 1)
            return new(GameRegion.Unknown, ClientRegionStatus.ConflictingRegistrations);
        // At least one usable entry exists, but none points at the selected folder.
        if (usable.Length > 0)
            return new(GameRegion.Unknown, ClientRegionStatus.DifferentRegisteredFolder);

        // This is reached only when there are no usable 32-bit entries. Any surviving 64-bit entry
        // then gives Registration64Only, whatever folder it points to.
        bool only64 = registered.Any(e => e.View == RegistryView.Registry64);
        return new(GameRegion.Unknown,
            only64 ? ClientRegionStatus.Registration64Only : ClientRegionStatus.NoRegistration);
    }

    /// <summary>
    /// Returns null for blank or relative paths, and for paths that throw one of the listed
    /// exception types during canonicalization; other exception types still propagate.
    /// </summary>
    private static string? RegistrationPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        try
        {
            return System.IO.Path.IsPathFullyQualified(path) ? Canonical(path) : null;
        }
        catch (Exception ex) when (ex is ArgumentException or System.IO.IOException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only 32-bit entries are exposed, matching what InspectRegistrations treats as usable.
    /// </summary>
    public static IEnumerable<(GameRegion Region, string InstallPath)> Registrations() =>
        ReadRegistrations().Where(e => e.View == RegistryView.Registry32)
            .Select(e => (e.Region, e.Path));

    /// <summary>
    /// Reads the value named "0001" under each key's InstallFolder, first in the 32-bit view and
    /// then the 64-bit view, giving up to six entries. Non-string or blank values are skipped, and
    /// a security or access error skips only that one key.
    /// </summary>
    private static IEnumerable<ClientRegistration> ReadRegistrations()
    {
        var registrations = new List<ClientRegistration>();
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            foreach (var (region, keyName) in new[] { (GameRegion.US, "PlayOnlineUS"), (GameRegion.EU, "PlayOnlineEU"), (GameRegion.JP, "PlayOnline") })
            {
                try
                {
                    using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    using var key = hklm.OpenSubKey(@"SOFTWARE\" + keyName + @"\InstallFolder");
                    var value = key?.GetValue("0001") as string;
                    if (!string.IsNullOrWhiteSpace(value))
                        registrations.Add(new ClientRegistration(region, value, view));
                }
                catch (System.Security.SecurityException)
                {
                    // An unreadable registry view is skipped.
                }
                catch (UnauthorizedAccessException)
                {
                    // An unreadable registry view is skipped.
                }
            }

        return registrations;
    }

    public static GameRegion Detect(string game) => Inspect(game).Region;

    /// <summary>
    /// The .complete record is trimmed and must be exactly 64 hex characters; otherwise IOException
    /// is thrown and nothing is written. A missing record throws from ReadAllText. An existing
    /// identity file is overwritten, always with region "US" and ClientFreeze.TargetVersion.
    /// </summary>
    public static void StampLocalBaseline(string game)
    {
        string complete = System.IO.File.ReadAllText(System.IO.Path.Combine(game, ".complete")).Trim();
        if (!System.Text.RegularExpressions.Regex.IsMatch(complete, "^[A-Fa-f0-9]{64}$"))
            throw new System.IO.IOException("Invalid completion record.");
        System.IO.File.WriteAllText(System.IO.Path.Combine(game, IdentityFile),
            System.Text.Json.JsonSerializer.Serialize(new ClientIdentity("US", ClientFreeze.TargetVersion, complete)));
    }

    public static GameRegion RequireEnglish(string game)
    {
        // Anything other than US or EU, including Unknown, throws, so callers receive only a
        // confirmed English region.
        var region = Detect(game);
        if (region is not (GameRegion.US or GameRegion.EU))
            throw new InvalidOperationException(
                "This installation's US/EU region is unverified. Prepare the verified Legendary English copy before playing.");
        return region;
    }

    /// <summary>
    /// US maps to 2 and EU to 3; any other region throws instead of picking a default.
    /// </summary>
    public static int AshitaLanguage(GameRegion region) => region switch
    {
        GameRegion.US => 2,
        GameRegion.EU => 3,
        _ => throw new InvalidOperationException("No verified English client region.")
    };

    /// <summary>
    /// For example, command "x" with US gives "x --lang US"; any other region throws.
    /// </summary>
    public static string LoaderCommand(string command, GameRegion region) => region switch
    {
        GameRegion.US => command + " --lang US",
        GameRegion.EU => command + " --lang EU",
        _ => throw new InvalidOperationException("No verified loader region.")
    };
}

/// <summary>
/// Each property defaults to an empty value, so a result built without initializers has no null
/// members.
/// </summary>
public sealed class ClientSetupResult
{
    public string ClientPath { get; init; } = "";
    public string PivotPath { get; init; } = "";
    public List<string> Notes { get; init; } = [];
}

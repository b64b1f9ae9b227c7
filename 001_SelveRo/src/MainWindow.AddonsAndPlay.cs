/*
 * Drives the launcher window's addon list, the Play/Update gate, the overlay health panel and the
 * Play and saved-login buttons. Addon rows are filtered and sorted from _addonRows into
 * AddonsList, and each install or autoload action calls Persist, runs a service, then calls
 * RefreshAddons so the rows are rebuilt. ApplyPlayGate is the central repaint: it recomputes
 * _ready from settings and the latest update feed, calls PaintHealth, and sets every button label,
 * tooltip and footer from _ready, _launcherFeed, _health and _busy. Long actions set _busy, call
 * ApplyPlayGate to disable buttons, and clear _busy and repaint when they finish. After a launch,
 * a background watch can reopen the health prompt if the game exits quickly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SelveRo.Models;
using SelveRo.Services;
using Microsoft.Win32;

namespace SelveRo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the visible addon list from _addonRows in three stages: a free-text match, a named
    /// or category filter, then a fixed ordering. Controls that are not loaded yet fall back to an
    /// empty query and the "All" filter.
    /// </summary>
    private void ApplyAddonFilter()
    {
        var q = AddonSearchBox?.Text?.Trim() ?? "";
        var filter = AddonFilterBox?.SelectedItem as string ?? "All";
        IEnumerable<AddonRow> seq = _addonRows;
        // Text search is a case-insensitive substring match on title, summary, id or category. For
        // example, "map" keeps a row whose Category is "Maps" even when its title does not match.
        if (!string.IsNullOrWhiteSpace(q))
            seq = seq.Where(r =>
                r.Title.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                r.Summary.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                r.Id.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                r.Category.Contains(q, StringComparison.OrdinalIgnoreCase));

        // Unknown filter names are treated as category names, so each extra combo entry only has
        // to equal a row's Category, ignoring case. "Recommended" also keeps official rows, and
        // "Already on this PC" leaves official rows out.
        seq = filter switch
        {
            "Recommended" => seq.Where(r => r.Recommended || r.Official),
            "Load on play" => seq.Where(r => r.Autoload),
            "Already on this PC" => seq.Where(r => r.Installed && !r.Official),
            "Not installed" => seq.Where(r => !r.Installed),
            "Already installed" => seq.Where(r => r.Installed),
            "All" => seq,
            _ => seq.Where(r => string.Equals(r.Category, filter, StringComparison.OrdinalIgnoreCase)),
        };

        // Rows are grouped as official (0), then installed (1), then everything else (2). Inside
        // each group, rows ticked for autoload come first, then titles A to Z. An installed row
        // with autoload on sorts above an installed row with it off, and both sort below every
        // official row.
        var list = seq
            .OrderBy(r => r.Official ? 0 : r.Installed ? 1 : 2)
            .ThenByDescending(r => r.Autoload)
            .ThenBy(r => r.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

        AddonsList.ItemsSource = list;
        // The hint tests the raw box text rather than the trimmed query, so it hides once anything
        // is typed, even spaces alone.
        if (AddonSearchHint != null)
            AddonSearchHint.Visibility = string.IsNullOrWhiteSpace(AddonSearchBox?.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
        if (AddonsFooter != null)
            AddonsFooter.Text = $"{list.Count} shown  ·  tick Load on play, or press Install for something new";
    }

    private static void SelectCombo(ComboBox combo, string value)
    {
        // IndexOf returns -1 when the value is not in the list, and Math.Max turns that into 0, so
        // an unknown value selects the first item instead of clearing the selection.
        combo.SelectedIndex = Math.Max(0, combo.Items.IndexOf(value));
    }

    /// <summary>
    /// Any ClientKind value other than "Rennetia" uses AshitaPath, so an unset kind still resolves
    /// to that folder.
    /// </summary>
    private string ClientPath()
        => _settings.ClientKind == "Rennetia" ? _settings.RennetiaPath : _settings.AshitaPath;

    /// <summary>The XIPivot folder set in Settings when it belongs to this client, else the one inside the client folder.</summary>
    private string? ResolvedPivot()
        => !string.IsNullOrWhiteSpace(_settings.XiPivotPath) && XiPivotService.MatchesClient(_settings.ClientKind, _settings.XiPivotPath)
            ? _settings.XiPivotPath
            : XiPivotService.Find(_settings.ClientKind, ClientPath());

    /// <summary>Updates go into the legendary XIPivot overlay; without XIPivot the error says what to set up.</summary>
    private string ResolveUpdateDestination(out bool overlay, out string? error)
    {
        // Every caller gets overlay = true. When no pivot folder can be found, the method returns
        // an empty destination along with the setup message.
        overlay = true;
        var pivot = ResolvedPivot();
        error = pivot == null
            ? "Install XIPivot first: press Set up Legendary on Play, or Install beside XIPivot on the Addons tab. Updates write Legendary files into its legendary overlay."
            : null;
        return pivot == null ? "" : XiPivotService.OverlayDirectory(_settings.ClientKind, pivot);
    }

    /// <summary>Null when cancelled. Services may ask from a worker thread, so the dialog runs on the dispatcher.</summary>
    private string? PickFolder(string title) => Dispatcher.Invoke(() =>
    {
        // Dispatcher.Invoke blocks the calling thread until the dialog closes, so a worker that
        // asks for a folder gets the answer back in order.
        var dialog = new OpenFolderDialog { Title = title };
        return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
    });

    private string? PickZip(string title) => Dispatcher.Invoke(() =>
    {
        var dialog = new OpenFileDialog { Title = title, Filter = "ZIP archive (*.zip)|*.zip" };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    });

    private async void AddonRow_Click(object sender, MouseButtonEventArgs e)
    {
        // A click on a row's own button or checkbox already runs that control's handler. Skipping
        // it here keeps the primary action from running twice.
        if (FromAddonControl(e.OriginalSource))
            return;
        if (sender is not FrameworkElement { DataContext: AddonRow row })
            return;
        await RunAddonPrimaryAsync(row);
    }

    private static bool FromAddonControl(object? source)
    {
        // Walks up the visual tree from the clicked element to the root, so content nested inside
        // a button or checkbox still counts as that control.
        for (var d = source as DependencyObject; d != null; d = VisualTreeHelper.GetParent(d))
        {
            if (d is Button or CheckBox)
                return true;
        }

        return false;
    }

    private void AddonAutoload_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { Tag: AddonRow row } check)
            return;

        // Locked rows cannot be turned off: the checkbox is ticked again and nothing is written.
        if (row.AutoloadLocked)
        {
            check.IsChecked = true;
            return;
        }

        try
        {
            // Persist runs first so a folder path typed a moment ago is the one ClientPath reads.
            Persist();
            var clientPath = ClientPath();
            if (string.IsNullOrWhiteSpace(clientPath) || !Directory.Exists(clientPath))
            {
                Footer.Text = "Set the Ashita or Rennetia folder under Settings first.";
                // Puts the checkbox back to the row's stored state, because nothing was changed on
                // disk.
                check.IsChecked = row.Autoload;
                return;
            }

            var on = check.IsChecked == true;
            _addons.SetAutoload(_settings.ClientKind, clientPath, row.Id, row.Kind, on);

            if (AddonsFooter != null)
                AddonsFooter.Text = on
                    ? row.Title + " will load when you press Play."
                    : row.Title + " will stay off until you tick it.";
            // Rebuilding the rows makes every row show the saved autoload state rather than only
            // the clicked checkbox.
            RefreshAddons();
        }
        catch (Exception ex)
        {
            // Any failure from SetAutoload also rolls the checkbox back before the error is shown.
            check.IsChecked = row.Autoload;
            MessageBox.Show(ex.Message, "Legendary", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void AddonPrimary_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: AddonRow row })
            return;
        await RunAddonPrimaryAsync(row);
    }

    private async Task RunAddonPrimaryAsync(AddonRow row)
    {
        // Stops when RequireClosedGames returns false, so nothing is installed or toggled while it
        // says a game is open.
        if (!RequireClosedGames())
            return;

        // Rows without a primary action only report: the folder hint when no client path is set,
        // otherwise the row's own status text.
        if (!row.ShowPrimary)
        {
            Footer.Text = string.IsNullOrWhiteSpace(ClientPath())
                ? "Set the client folder first, then use Install or autoload."
                : row.Status;
            return;
        }

        try
        {
            Persist();
            var clientPath = ClientPath();
            if (string.IsNullOrWhiteSpace(clientPath) || !Directory.Exists(clientPath))
            {
                Footer.Text = "Set the Ashita or Rennetia folder under Settings first.";
                return;
            }

            // The pivot addon has its own installer, which returns the installed folder. That
            // folder is written to the settings box and persisted on the UI thread, so
            // ResolvedPivot finds it afterwards.
            if (row.Id == "XIPivot")
            {
                // Progress<T> created here captures the UI context, so each progress line reaches
                // SetFooter on the dispatcher.
                var progress = new Progress<string>(SetFooter);
                var path = await XiPivotService.InstallAsync(
                    _settings.ClientKind,
                    clientPath,
                    _updates,
                    _settings.UpdateUrl,
                    progress);

                OnUi(() =>
                {
                    XiPivotPathBox.Text = path;
                    Persist();
                });
                SetFooter("XIPivot installed. Overlay legendary loads on boot.");
            }
            else if (row.PrimaryLabel is "Install" or "Reinstall")
            {
                // The catalog entry is matched by id, ignoring case. Only entries from the
                // "rennetia-lua" or "github" sources use the async catalog installer; any other
                // entry, or no entry at all, goes to the synchronous _addons.Install.
                var entry = _catalog.ForClient(_settings.ClientKind)
                    .FirstOrDefault(e => e.Id.Equals(row.Id, StringComparison.OrdinalIgnoreCase));
                if (entry is { Source: "rennetia-lua" or "github" })
                {
                    // Each progress line is mirrored into both the main footer and the addons
                    // footer.
                    var progress = new Progress<string>(line =>
                    {
                        SetFooter(line);
                        OnUi(() =>
                        {
                            if (AddonsFooter != null)
                                AddonsFooter.Text = line;
                        });
                    });
                    var message = await _catalog.InstallAsync(
                        _settings.ClientKind,
                        clientPath,
                        entry,
                        progress);
                    SetFooter(message);
                    OnUi(() =>
                    {
                        if (AddonsFooter != null)
                            AddonsFooter.Text = message;
                    });
                }
                else
                {
                    Footer.Text = _addons.Install(_settings.ClientKind, clientPath, row.Id);
                }
            }
            else
            {
                // Any label that starts with "Enable" means turn autoload on, and every other
                // label means off. The expertstars addon refuses the off case and writes nothing.
                var turnOn = row.PrimaryLabel.StartsWith("Enable", StringComparison.OrdinalIgnoreCase);
                if (!turnOn && row.Id.Equals("expertstars", StringComparison.OrdinalIgnoreCase))
                {
                    Footer.Text = "Expert stars stays on so the red stars show.";
                    return;
                }

                _addons.SetAutoload(_settings.ClientKind, clientPath, row.Id, row.Kind, turnOn);
                Footer.Text = turnOn
                    ? "Autoload on for " + row.Title + "."
                    : "Autoload off for " + row.Title + ".";
            }

            // Reached after every branch that succeeds, so the list reflects what the services
            // wrote.
            RefreshAddons();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Legendary", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void AddonOpen_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: AddonRow row })
            return;
        try
        {
            AddonService.OpenFolder(row.Folder);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Legendary", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private static string DefaultUpdateSource()
    {
        // Looks in three places in order: a folder on the desktop, then a folder five levels above
        // the app's base directory, then the remote address. Each folder counts only when it
        // contains manifest.json.
        var onDesktop = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "SelveRo",
            "updates",
            "published");
        if (Directory.Exists(onDesktop) && File.Exists(Path.Combine(onDesktop, "manifest.json")))
            return onDesktop;

        var repoRelative = Path.GetFullPath(Path.Combine(
            AppContext.BaseDirectory, "..", "..", "..", "..", "..", "updates", "published"));
        if (Directory.Exists(repoRelative) && File.Exists(Path.Combine(repoRelative, "manifest.json")))
            return repoRelative;

        return "https://portal.game-server.example/client-updates";
    }

    private static bool NeedsDefaultUpdateSource(string? source)
    {
        // Returns true when the saved source is unusable: blank, or a folder without
        // manifest.json. An http or https URL is kept as it is, without any check.
        if (string.IsNullOrWhiteSpace(source))
            return true;

        // Other absolute URIs, such as the file: URI that a drive path like C:\x parses to, fall
        // through to the folder check.
        if (Uri.TryCreate(source, UriKind.Absolute, out var uri))
        {
            if (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        try
        {
            // An exception while building or checking the path counts as needing the default.
            return !File.Exists(Path.Combine(source, "manifest.json"));
        }
        catch
        {
            return true;
        }
    }

    private async Task RefreshUpdateStatusAsync()
    {
        // CollectSettings runs first so the check uses whatever is currently in the settings
        // boxes.
        CollectSettings();
        Services.UpdateCheckResult? feed = null;
        try
        {
            // The error message is discarded here. With no pivot folder, the feed check receives
            // an empty destination.
            var destination = ResolveUpdateDestination(out var overlay, out _);
            if (!string.IsNullOrWhiteSpace(destination) || overlay)
                feed = await _updates.CheckAsync(_settings.UpdateUrl, destination, overlay);
        }
        catch (Exception ex)
        {
            // A failed check leaves feed null, and the message goes to the footer.
            SetFooter(ex.Message);
        }

        // Storing the result lets later ApplyPlayGate calls without an argument reuse this feed.
        _lastFeed = feed;
        // Overlay rows are not refreshed while a long action is running.
        if (!_busy)
            RefreshPivotOverlays();
        ApplyPlayGate(feed);
    }

    private void ApplyPlayGate(Services.UpdateCheckResult? feed = null)
    {
        // Off the UI thread, the call re-runs itself on the dispatcher with the same feed and
        // waits for it to finish.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => ApplyPlayGate(feed));
            return;
        }

        CollectSettings();
        // _ready is rebuilt on every call, and every control below reads from it.
        _ready = ClientReady.Evaluate(
            _settings.ClientKind,
            _settings.FfxiPath,
            ClientPath(),
            ResolvedPivot(),
            feed ?? _lastFeed);

        StatusTitle.Text = _ready.Title;
        StatusBody.Text = _ready.Body;
        VersionLabel.Text = _ready.VersionLabel;
        SetupPanel.Visibility = _ready.CanPlay ? Visibility.Collapsed : Visibility.Visible;
        RefreshSetupPaths();

        var gold = (Brush)FindResource("Gold");
        var ok = (Brush)FindResource("Ok");
        var mute = (Brush)FindResource("Mute");
        // Gold means some update is pending, from the launcher feed or the patch. Otherwise green
        // means playable and muted means blocked.
        VersionLabel.Foreground = _launcherFeed?.UpdateAvailable == true || _ready.UpdateNeeded
            ? gold
            : _ready.CanPlay ? ok : mute;

        PaintHealth();

        SyncManageClientBoxes();

        // The patch is offered only when it is the one thing blocking play. When setup is still
        // needed, setup wins.
        var patchWorthUpdating = _ready.UpdateNeeded && !_ready.CanPlay && !_ready.SetupNeeded;
        // The order of checks sets priority: a launcher update first, then a patch update, then
        // PLAY. Each branch sets the button's text, enabled state, tooltip and footer together.
        if (_launcherFeed?.UpdateAvailable == true && !_ready.CanPlay)
        {
            PlayLaunchButton.Content = "UPDATE";
            PlayLaunchButton.IsEnabled = !_busy;
            PlayLaunchButton.ToolTip = _launcherFeed.Message;
            Footer.Text = _launcherFeed.Message;
        }
        else if (patchWorthUpdating)
        {
            PlayLaunchButton.Content = "UPDATE";
            PlayLaunchButton.IsEnabled = !_busy;
            PlayLaunchButton.ToolTip = _ready.PlayReason;
            Footer.Text = _ready.Body;
        }
        else
        {
            PlayLaunchButton.Content = "PLAY";
            PlayLaunchButton.IsEnabled = _ready.CanPlay && !_busy;
            // Health problems never disable PLAY; they only change the tooltip and footer.
            // Hands-off mode and Not now both stop the health text from showing.
            var blockedForHealth = !HandsOff && (!_health.Ok || _crashPrompt) && !_healthSkip;
            PlayLaunchButton.ToolTip = !_ready.CanPlay
                ? _ready.PlayReason
                : blockedForHealth
                    ? "Legendary files need a look. You can still Play, or press Fix first."
                    : "Play with the new login details below";
            // For example, a playable client with no health issue and 3 pending files shows "3
            // files are waiting."; with 1 pending file it shows the singular line.
            Footer.Text = !_ready.CanPlay
                ? _ready.PlayReason
                : blockedForHealth
                    ? "Press Fix to restore the overlay. Not now still lets you Play."
                    : _ready.UpdateNeeded
                        ? (_ready.PendingFiles == 1
                            ? "One file is waiting."
                            : $"{_ready.PendingFiles} files are waiting.")
                        : HandsOff
                            ? "Ready. Your addons and overlays will not be rewritten."
                            : "Ready when you are.";
        }

        SavedLoginsList.IsEnabled = !_busy;
        if (SavedLoginsSidebar != null)
            SavedLoginsSidebar.IsEnabled = !_busy;

        if (SetupLaunchButton != null)
        {
            SetupLaunchButton.IsEnabled = !_busy;
            SetupLaunchButton.Visibility =
                _ready.SetupNeeded || patchWorthUpdating
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            SetupLaunchButton.Content = patchWorthUpdating ? "UPDATE" : "SET UP LEGENDARY";
        }

        if (SettingsSetupButton != null)
            SettingsSetupButton.IsEnabled = !_busy;

        RefreshNewLoginChrome();

        // Keeps the main button visible whenever an update is pending, so the UPDATE text set
        // above can be seen.
        if (_ready.UpdateNeeded || _launcherFeed?.UpdateAvailable == true)
            PlayLaunchButton.Visibility = Visibility.Visible;

        // The retry button appears only when the launcher has an update that cannot install
        // itself. Its footer message then replaces the one chosen above, but only when not busy.
        var needsLauncherInstall = _launcherFeed?.UpdateAvailable == true &&
                                   !_launcherFeed.AutomaticUpdateAllowed;
        UpdateButton.Visibility = needsLauncherInstall ? Visibility.Visible : Visibility.Collapsed;
        UpdateButton.IsEnabled = !_busy;
        UpdateButton.Content = needsLauncherInstall
            ? "RETRY LAUNCHER UPDATE"
            : _ready.UpdateNeeded && _ready.PendingFiles > 0
                ? $"UPDATE · {_ready.PendingFiles} FILE(S)"
                : "UPDATE CLIENT FILES";
        if (needsLauncherInstall && !_busy)
            Footer.Text = _launcherFeed!.Message;

        if (UpdateDatsButton != null)
        {
            UpdateDatsButton.IsEnabled = !_busy;
            // Setup or repair wording wins when setup is available and the client cannot play or
            // still needs setup. Otherwise the patch state picks the label.
            UpdateDatsButton.Content = ManagedClient.SetupAvailable && (!_ready.CanPlay || _ready.SetupNeeded)
                ? "SET UP / REPAIR LEGENDARY"
                : patchWorthUpdating
                    ? "UPDATE"
                    : "UPDATE LEGENDARY DATS";
            UpdateDatsButton.ToolTip = ManagedClient.SetupAvailable && (!_ready.CanPlay || _ready.SetupNeeded)
                ? "Download, resume, or repair your separate Legendary game copy. Close game windows first."
                : "Refresh Legendary names and art for this game copy. Close game windows first.";
        }
    }

    // ---- Overlay health -----------------------------------------------

    /// <summary>Safe to call from any thread; UI work is marshalled to the dispatcher. Not now hides this panel until the next check.</summary>
    private void PaintHealth()
    {
        // Off the UI thread, the call re-runs itself on the dispatcher and waits for it.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(PaintHealth);
            return;
        }

        if (HealthPanel is null)
            return;

        // The overlay is rescanned on every paint, so _health always matches the folders the
        // current settings point to.
        _health = OverlayHealth.Scan(_settings.ClientKind, _settings.FfxiPath, ClientPath(), ResolvedPivot());

        // In hands-off mode the panel shows only for problems that block play, and any crash
        // prompt is dropped.
        if (HandsOff && !_health.BlocksPlay)
        {
            HealthPanel.Visibility = Visibility.Collapsed;
            _crashPrompt = false;
            return;
        }

        // The panel shows when a problem or crash prompt exists, Not now was not pressed, and the
        // client can play or the problem itself blocks play.
        var show = !_healthSkip && (!_health.Ok || _crashPrompt) && (_ready.CanPlay || _health.BlocksPlay);
        HealthPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show)
            return;

        // A quick exit with healthy files gets its own text, so the user sees the overlay checked
        // out and Fix is optional.
        if (_crashPrompt && _health.Ok)
        {
            HealthTitle.Text = "The game closed quickly.";
            HealthBody.Text =
                "The legendary overlay is present and the item DAT tables look right, so this is " +
                "not an empty-folder problem. Fix still rewrites Legendary on top of XIPivot. " +
                "Retail FFXI is not changed. If it dies again after that, join Discord — the " +
                "crash is probably something else.";
        }
        else
        {
            HealthTitle.Text = _health.Headline;
            HealthBody.Text = _health.Body;
        }

        if (HealthFixButton is not null)
        {
            // Fix stays available after a quick exit even when the scan found nothing to repair.
            HealthFixButton.IsEnabled = (_health.CanRepair || _crashPrompt) && !_busy;
            HealthFixButton.ToolTip =
                HealthFixButton.IsEnabled ? "Restore the legendary overlay. Retail FFXI is not changed."
                                          : "Press Set up Legendary first.";
        }
    }

    private Task<string> RepairOverlayAsync()
    {
        // This check runs on the caller's thread and throws before any Task exists.
        // HealthFix_Click calls it inside its try, so that message is shown too.
        if (OverlayHealth.GameLooksRunning())
            throw new InvalidOperationException("Close all game windows before repairing Legendary files.");

        // Settings are copied into locals so the worker thread reads neither _settings nor the UI.
        var kind = _settings.ClientKind;
        var ffxi = _settings.FfxiPath;
        var client = ClientPath();
        var pivot = ResolvedPivot();
        return Task.Run(() => OverlayHealth.Repair(kind, ffxi, client, pivot));
    }

    private async void HealthFix_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;
        Persist();
        // Setting _busy and repainting first disables Play, Fix and the other buttons for the
        // length of the repair.
        _busy = true;
        ApplyPlayGate();
        SetFooter("Fixing Legendary files…");

        string? summary = null;
        try
        {
            summary = await RepairOverlayAsync();
            // Runs only when Repair returns. Clearing both flags lets the panel show again if the
            // next scan still finds a problem.
            OverlayHealth.Invalidate();
            OnUi(() =>
            {
                _healthSkip = false;
                _crashPrompt = false;
            });
        }
        catch (Exception ex)
        {
            App.Log("overlay-health", ex);
            OnUi(() =>
            {
                SetFooter(ex.Message);
                MessageBox.Show(ex.Message, "Legendary", MessageBoxButton.OK, MessageBoxImage.Error);
            });
        }
        finally
        {
            // Always clears _busy and repaints. The repaint rescans _health, so the footer judges
            // the repair summary against the state after the fix. Summary is null when the repair
            // threw.
            OnUi(() =>
            {
                _busy = false;
                ApplyPlayGate();
                if (summary != null)
                    SetFooter(_health.Ok
                        ? summary
                        : summary + " Something is still wrong — read the warning above.");
            });
        }
    }

    private void HealthSkip_Click(object sender, RoutedEventArgs e)
    {
        // The flag stays set until a successful Fix or the post-launch watch clears it. Until
        // then, PaintHealth keeps the panel hidden.
        _healthSkip = true;
        PaintHealth();
        Footer.Text = "Play is still available. This check comes back the next time the launcher opens, or if the game closes quickly.";
    }

    /// <summary>After Play, if FFXI closes almost immediately, bring this prompt back (off UI thread).</summary>
    private void WatchForEarlyClientExit()
    {
        // Cancelling and replacing the previous token means only the latest launch is watched.
        _gameWatch?.Cancel();
        _gameWatch?.Dispose();
        _gameWatch = new CancellationTokenSource();
        var ct = _gameWatch.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                var started = DateTime.UtcNow;
                var seen = false;
                // Polls every 500 ms, up to 90 times (about 45 seconds), for the game to appear.
                // If it never shows up, the watch ends without a prompt.
                for (var i = 0; i < 90 && !ct.IsCancellationRequested; i++)
                {
                    await Task.Delay(500, ct);
                    if (OverlayHealth.GameLooksRunning())
                    {
                        seen = true;
                        break;
                    }
                }

                if (!seen)
                    return;
                // After the game appears, polls once a second until it is gone. Cancelling makes
                // the pending Delay throw TaskCanceledException, which the outer catch swallows.
                while (!ct.IsCancellationRequested && OverlayHealth.GameLooksRunning())
                    await Task.Delay(1000, ct);

                if (ct.IsCancellationRequested)
                    return;

                // Time is measured from when the watch started, not from when the game appeared.
                // For example, a game seen at 10 s that exits at 70 s counts as quick, because 70
                // < 90.
                var quick = (DateTime.UtcNow - started).TotalSeconds < 90;
                await Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // In hands-off mode a quick exit only writes a footer note; the flags and
                        // panel are left alone.
                        if (HandsOff)
                        {
                            if (quick)
                                SetFooter("The game closed quickly. Your addons and overlays were left as you set them.");
                            return;
                        }

                        // Clearing Not now here lets the panel come back even after a
                        // normal-length session.
                        _healthSkip = false;
                        if (quick)
                            _crashPrompt = true;

                        ApplyPlayGate();
                        if (!quick)
                            return;

                        // Restores and focuses the window so the prompt is seen after the game
                        // closes.
                        if (WindowState == WindowState.Minimized)
                            WindowState = WindowState.Normal;
                        Activate();

                        SetFooter(_health.Ok
                            ? "The game closed quickly. Press Fix to rewrite the overlay anyway, or Not now to Play again."
                            : "The game closed quickly. Press Fix — Legendary files look wrong.");
                    }
                    catch (Exception ex)
                    {
                        App.Log("game-watch-ui", ex);
                    }
                });
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception ex)
            {
                App.Log("game-watch", ex);
            }
        }, ct);
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;

        Persist();

        // The login is saved silently before any checks, so a later failure does not lose what was
        // typed.
        if (RememberBox.IsChecked == true)
            TrySaveCurrentLogin(silent: true);

        // PrepareToPlayAsync can stop the launch, and the credential check runs only after it.
        if (!await PrepareToPlayAsync(sender, e))
            return;

        if (string.IsNullOrWhiteSpace(_settings.Username) || string.IsNullOrWhiteSpace(CurrentPassword()))
        {
            MessageBox.Show(
                "Enter your account name and password first.",
                "Legendary",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var username = _settings.Username;
        var password = CurrentPassword();
        // The test-server request is recorded before the host call. If a test server was asked for
        // but the call returned nothing or switched it off, the launch stops instead of going to
        // the normal server.
        var requestedTestServer = _testServerOn;
        var password2 = await TestHostForPlayAsync(username, password);
        if (requestedTestServer && (password2 is null || !_testServerOn))
            return;

        await LaunchAccountAsync(username, password, null, password2);
    }

    private async void PlaySaved_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;

        if (sender is not FrameworkElement { Tag: string id })
            return;

        var login = _settings.Logins.FirstOrDefault(x => x.Id == id);
        if (login is null)
            return;

        Persist();

        if (!await PrepareToPlayAsync(sender, e))
            return;

        // The stored password is unprotected only after preparation succeeds. A blank account or
        // password shows a message instead of launching.
        var password = SettingsStore.Unprotect(login.PasswordProtected);
        if (string.IsNullOrWhiteSpace(login.Username) || string.IsNullOrWhiteSpace(password))
        {
            MessageBox.Show(
                "That saved login is missing an account or password. Fill in New Login and press Save.",
                "Legendary",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Moves the chosen login to the front, so the list keeps the most recently played entry
        // first.
        _settings.Logins.Remove(login);
        _settings.Logins.Insert(0, login);
        _selectedLoginId = login.Id;
        SaveSettings();
        RefreshSavedLogins();

        UserBox.Text = login.Username;
        var requestedTestServer = _testServerOn;
        var newPassword = await TestHostForPlayAsync(login.Username, password);
        if (requestedTestServer && (newPassword is null || !_testServerOn))
            return;

        await LaunchAccountAsync(login.Username, password, login, newPassword);
    }

    private void SaveLogin_Click(object sender, RoutedEventArgs e)
    {
        Persist();
        if (!TrySaveCurrentLogin(silent: false))
            return;

        _newLoginOpen = false;
        // Selects whichever login is now first in the list.
        _selectedLoginId = _settings.Logins.FirstOrDefault()?.Id;
        RefreshNewLoginChrome();
        Footer.Text = "Login saved. Press ▶ next to it to play.";

        // The call is not awaited, so the save finishes before the character list refreshes.
        RefreshPortalCharactersAsync();
    }

    private void RemoveLogin_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string id })
            return;

        // Removes every login with this id. The selection is cleared only when it pointed at one
        // of them.
        _settings.Logins.RemoveAll(x => x.Id == id);
        if (_selectedLoginId == id)
            _selectedLoginId = null;
        SaveSettings();
        RefreshSavedLogins();
        Footer.Text = "Saved login removed.";
    }
}

/*
 * Runs the window's update, client setup, optional overlay-pack and portal actions. Most click
 * handlers first check that no game window is open and that `_busy` is clear. They then set
 * `_busy`, disable buttons and stream progress text into the footer through `Progress<string>`,
 * and in `finally` clear `_busy` and call `ApplyPlayGate` so controls are re-enabled from the last
 * feed. The DAT refresh and the general update share one sequence: restore client DLLs through
 * `ClientFreeze`, apply the update to a destination, run `ItemDatGuard` and `EarlyDatService` on
 * it, then record the manifest version in settings. Overlay pack rows are rebuilt from
 * `XiPivotService` on each refresh, with `_refreshingOverlays` blocking click handling while
 * checkboxes are recreated. Portal methods read server status and sign in with the typed or saved
 * login, applying results through `OnUi`.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SelveRo.Models;
using SelveRo.Services;

namespace SelveRo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Hands the launcher update to `_launcherUpdates` with the feed URL, key and a footer progress
    /// reporter. `_busy` is cleared only in the catch block.
    /// </summary>
    private async Task ApplyLauncherUpdateAsync()
    {
        if (!RequireClosedGames())
        {
            return;
        }

        _busy = true;
        // Re-evaluates the play gate now that `_busy` is set, passing no feed.
        ApplyPlayGate(null);
        SetFooter("Updating SelveRo…");
        try
        {
            var progress = new Progress<string>(text => SetFooter(text));
            await _launcherUpdates.ApplyAndRestartAsync(LauncherFeedUrl(), LauncherFeedKey(), progress);
        }
        catch (Exception ex)
        {
            App.Log("launcher-update", ex);
            _busy = false;
            if (_launcherFeed != null)
            {
                // Rebuilds the feed with the same manifest and availability, but with automatic
                // updates turned off and the exception text as its message, so the gate reflects
                // the failure.
                _launcherFeed = new LauncherFeed
                {
                    Manifest = _launcherFeed.Manifest,
                    UpdateAvailable = _launcherFeed.UpdateAvailable,
                    AutomaticUpdateAllowed = false,
                    Message = ex.Message
                };
            }

            ApplyPlayGate(null);
            SetFooter(ex.Message);
        }
    }

    /// <summary>
    /// Returns true when `OverlayHealth` sees no running game. Otherwise it shows the notice in the
    /// footer and a dialog and returns false, so the caller stops before any file is touched.
    /// </summary>
    private bool RequireClosedGames()
    {
        if (!OverlayHealth.GameLooksRunning())
        {
            return true;
        }

        SetFooter("Close all game windows before installing or repairing files. Your current game has not been changed.");
        // Reuses `Footer.Text` so the dialog and the footer show the same words.
        System.Windows.MessageBox.Show(Footer.Text, "Close game windows first",
            MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>Region, registration and client-version blocks: a DAT update cannot repair them.</summary>
    private bool ShowUnrepairableClientIssue()
    {
        // Only inspects the client when play is blocked and the configured path looks like a game
        // folder. The region status is checked first, and the client-version status is consulted
        // only when that returns null.
        var ffxi = _settings.FfxiPath;
        if (_ready.CanPlay || string.IsNullOrWhiteSpace(ffxi) || !PathFinder.LooksLikeFfxi(ffxi))
            return false;
        var issue = ClientReady.RegionStatus(ClientRegion.Inspect(ffxi), ManagedClient.SetupAvailable)
            ?? ClientReady.ClientVersionStatus(ClientFreeze.Inspect(ffxi), FrozenClientRestore.HasPendingRepair(ffxi),
                ManagedClient.SetupAvailable);
        // Issues flagged `UpdateNeeded` are left to the update path, so this returns false for
        // them. Only issues an update cannot fix get the dialog and a true result.
        if (issue == null || issue.UpdateNeeded)
            return false;
        SetFooter(issue.PlayReason);
        System.Windows.MessageBox.Show(issue.Body, issue.Title, MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }

    /// <summary>
    /// Handles the DAT refresh. The order is: game-closed check, busy check, persist form state,
    /// managed setup, unrepairable-issue dialog, and delegation to the general update. Only after
    /// all of these does it write into the overlay.
    /// </summary>
    private async void UpdateDats_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!RequireClosedGames())
        {
            return;
        }

        if (_busy)
        {
            return;
        }

        Persist();
        // Managed setup takes over when it is offered and the client either cannot play or still
        // needs setup. It runs the update itself afterwards, so this handler returns.
        if (ManagedClient.SetupAvailable && (!_ready.CanPlay || _ready.SetupNeeded))
        {
            await PrepareManagedClientAsync(updateAfterSetup: true);
            return;
        }

        if (ShowUnrepairableClientIssue())
        {
            return;
        }

        // A client that only needs an update, and not setup, goes through `Update_Click` instead,
        // which also covers launcher updates and non-overlay destinations.
        if (_ready.UpdateNeeded && !_ready.CanPlay && !_ready.SetupNeeded)
        {
            Update_Click(sender, e);
            return;
        }

        // Only the error is used here; the destination is replaced in both branches below, because
        // this handler always writes into the overlay.
        var destination = ResolveUpdateDestination(out _, out var error);
        if (error != null)
        {
            System.Windows.MessageBox.Show(error, "Legendary", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var pivot = ResolvedPivot();
        // When `HandsOff` is set, only the overlay folder and its ROM subfolder are ensured.
        // Otherwise the overlay is prepared and boot is enabled for the client path.
        if (HandsOff)
        {
            destination = XiPivotService.OverlayDirectory(_settings.ClientKind, pivot);
            Directory.CreateDirectory(Path.Combine(destination, "ROM"));
        }
        else
        {
            destination = XiPivotService.PrepareLegendaryOverlay(_settings.ClientKind, pivot);
            XiPivotService.EnableBoot(_settings.ClientKind, ClientPath());
        }
        _busy = true;
        UpdateDatsButton.IsEnabled = false;
        PlayLaunchButton.IsEnabled = false;
        SetFooter("Refreshing the Legendary DAT folder. Close FFXI first if it is open.");
        try
        {
            var progress = new Progress<string>(text => SetFooter(text));
            // `restored` stays empty unless `RestoreAsync` reports something, so the summary gets
            // a prefix only when a restore produced text.
            var restored = "";
            if (!string.IsNullOrWhiteSpace(_settings.FfxiPath))
            {
                // The state is captured before the restore so that, afterwards, the code can tell
                // whether a needed restore took effect. If the client still reads `NeedsRestore`,
                // it throws rather than writing DATs over an unrestored client.
                var before = ClientFreeze.Inspect(_settings.FfxiPath);
                if (before.Kind == ClientFreeze.Kind.NeedsRestore)
                    SetFooter("Putting the three September game DLLs back. Choose Yes if Windows asks.");
                // `ConfigureAwait(true)` keeps the continuations on the UI thread, which
                // `SetFooter`, `SaveSettings` and the control updates below depend on.
                restored = await ClientFreeze.RestoreAsync(
                    _settings.FfxiPath, progress).ConfigureAwait(true);
                if (before.Kind == ClientFreeze.Kind.NeedsRestore &&
                    ClientFreeze.Inspect(_settings.FfxiPath).Kind == ClientFreeze.Kind.NeedsRestore)
                    throw new InvalidOperationException(
                        "The three game DLLs still do not match September. " +
                        "Press UPDATE again and choose Yes when Windows asks.");
            }
            // The positional `true` is the overlay flag, the same parameter `Update_Click` passes
            // by name.
            var summary = await _updates.ApplyAsync(
                _settings.UpdateUrl,
                destination,
                true,
                progress).ConfigureAwait(true);
            // Parts are joined with spaces in order: restore, update, item DAT, early DAT. For
            // example, the texts "A", "B", "C" and "D" give "A B C D", and an empty part is
            // skipped.
            if (!string.IsNullOrWhiteSpace(restored))
                summary = restored + " " + summary;
            // Runs after the overlay files are written. It patches addons only when `HandsOff` is
            // off.
            var itemDatSummary = SelveRo.Services.ItemDatGuard.ApplyAfterOverlayWrite(
                _settings.ClientKind,
                _settings.FfxiPath,
                ClientPath(),
                destination,
                patchAddons: !HandsOff);
            if (!string.IsNullOrWhiteSpace(itemDatSummary))
                summary = summary + " " + itemDatSummary;
            var earlyDatSummary = await SelveRo.Services.EarlyDatService.EnsureInstalledAsync(
                _settings.ClientKind,
                _settings.FfxiPath,
                destination,
                progress).ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(earlyDatSummary))
                summary = summary + " " + earlyDatSummary;

            // The manifest is loaded after applying, to record the installed version. A null
            // manifest leaves `LastInstalledVersion` unchanged.
            var manifest = await _updates.LoadManifestAsync(_settings.UpdateUrl).ConfigureAwait(true);
            if (manifest != null)
            {
                _settings.LastInstalledVersion = manifest.Version;
                SaveSettings();
            }

            SetFooter(summary);
            await RefreshUpdateStatusAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            App.Log("update-dats", ex);
            SetFooter(ex.Message);
            System.Windows.MessageBox.Show(ex.Message, "Legendary DATs",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Clears `_busy` even on failure. `ApplyPlayGate` then decides which of the buttons
            // disabled above become usable again.
            _busy = false;
            ApplyPlayGate(_lastFeed);
        }
    }

    /// <summary>
    /// Priority order: a pending launcher update first, then managed client setup, then a file
    /// update. `Persist` runs only once the file path is chosen. The overlay flag from
    /// `ResolveUpdateDestination` decides whether the destination becomes the overlay folder and
    /// whether the item-DAT and early-DAT steps run.
    /// </summary>
    private async void Update_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!RequireClosedGames())
        {
            return;
        }

        if (_busy)
        {
            return;
        }

        // Compared with `== true` because `_launcherFeed` may be null.
        if (_launcherFeed?.UpdateAvailable == true)
        {
            await ApplyLauncherUpdateAsync().ConfigureAwait(true);
            return;
        }

        if (ManagedClient.SetupAvailable)
        {
            await PrepareManagedClientAsync(updateAfterSetup: true).ConfigureAwait(true);
            return;
        }

        Persist();
        var destination = ResolveUpdateDestination(out var overlay, out var error);
        if (error != null)
        {
            System.Windows.MessageBox.Show(error, "Legendary", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (overlay)
        {
            var pivot = ResolvedPivot();
            if (HandsOff)
            {
                destination = XiPivotService.OverlayDirectory(_settings.ClientKind, pivot);
                Directory.CreateDirectory(Path.Combine(destination, "ROM"));
            }
            else
            {
                destination = XiPivotService.PrepareLegendaryOverlay(_settings.ClientKind, pivot);
                XiPivotService.EnableBoot(_settings.ClientKind, ClientPath());
            }
        }

        _busy = true;
        UpdateButton.IsEnabled = false;
        // `UpdateDatsButton` is null-checked here, unlike the other buttons.
        if (UpdateDatsButton != null) UpdateDatsButton.IsEnabled = false;
        PlayLaunchButton.IsEnabled = false;
        SetFooter(overlay ? "Updating Legendary files…" : "Checking client files…");
        try
        {
            var progress = new Progress<string>(text => SetFooter(text));
            string summary;
            // The inner `try` lets a manifest failure fall back to seeding from packaged files,
            // while every other exception reaches the outer `catch`.
            try
            {
                var restored = "";
                if (!string.IsNullOrWhiteSpace(_settings.FfxiPath))
                {
                    var before = ClientFreeze.Inspect(_settings.FfxiPath);
                    if (before.Kind == ClientFreeze.Kind.NeedsRestore)
                        SetFooter("Putting the three September game DLLs back. Choose Yes if Windows asks.");
                    restored = await ClientFreeze.RestoreAsync(
                        _settings.FfxiPath, progress).ConfigureAwait(true);
                    if (before.Kind == ClientFreeze.Kind.NeedsRestore)
                    {
                        if (ClientFreeze.Inspect(_settings.FfxiPath).Kind == ClientFreeze.Kind.NeedsRestore)
                            throw new InvalidOperationException(
                                "The three game DLLs still do not match September. " +
                                "Press UPDATE again and choose Yes when Windows asks.");
                    }
                }

                summary = await _updates.ApplyAsync(
                    _settings.UpdateUrl,
                    destination,
                    overlay: overlay,
                    progress).ConfigureAwait(true);
                if (!string.IsNullOrWhiteSpace(restored))
                    summary = restored + " " + summary;
                if (overlay)
                {
                    var itemDatSummary = SelveRo.Services.ItemDatGuard.ApplyAfterOverlayWrite(
                        _settings.ClientKind,
                        _settings.FfxiPath,
                        ClientPath(),
                        destination,
                        patchAddons: !HandsOff);
                    if (!string.IsNullOrWhiteSpace(itemDatSummary))
                        summary = summary + " " + itemDatSummary;
                    var earlyDatSummary = await SelveRo.Services.EarlyDatService.EnsureInstalledAsync(
                        _settings.ClientKind,
                        _settings.FfxiPath,
                        destination,
                        progress).ConfigureAwait(true);
                    if (!string.IsNullOrWhiteSpace(earlyDatSummary))
                        summary = summary + " " + earlyDatSummary;
                }

                var manifest = await _updates.LoadManifestAsync(_settings.UpdateUrl).ConfigureAwait(true);
                if (manifest != null)
                {
                    _settings.LastInstalledVersion = manifest.Version;
                    SaveSettings();
                }
            }
            catch (InvalidOperationException missing)
                when (overlay && missing.Message.Contains("manifest", StringComparison.OrdinalIgnoreCase))
            {
                // Reached only in overlay mode, when an `InvalidOperationException` message
                // contains "manifest" in any case. The overlay is seeded from DAT files packaged
                // with the launcher and then passed through `ItemDatGuard`. With no pivot, the
                // throw here escapes to the outer `catch`. This path runs no early-DAT step and
                // records no version.
                var pivot = ResolvedPivot() ?? throw new InvalidOperationException("Install XIPivot first.");
                var seeded = XiPivotService.SeedLegendaryOverlay(_settings.ClientKind, pivot, _settings.FfxiPath);
                var itemDatSummary = SelveRo.Services.ItemDatGuard.ApplyAfterOverlayWrite(
                    _settings.ClientKind,
                    _settings.FfxiPath,
                    ClientPath(),
                    XiPivotService.OverlayDirectory(_settings.ClientKind, pivot),
                    patchAddons: !HandsOff);
                // A count of 3 gives "Wrote 3 Legendary DAT file(s)…"; a count of 0 gives the
                // not-found message.
                summary = seeded > 0
                    ? $"Wrote {seeded} Legendary DAT file(s) into the overlay. Relog if the game is open."
                    : "No packaged DAT files were found next to this launcher.";
                if (!string.IsNullOrWhiteSpace(itemDatSummary))
                    summary = summary + " " + itemDatSummary;
            }

            SetFooter(summary);
            await RefreshUpdateStatusAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            SetFooter(ex.Message);
            System.Windows.MessageBox.Show(ex.Message, "Legendary", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _busy = false;
            // `UpdateButton` is re-enabled directly, while the other buttons are left to
            // `ApplyPlayGate`.
            UpdateButton.IsEnabled = true;
            ApplyPlayGate(_lastFeed);
        }
    }

    /// <summary>SetupLaunchButton and SettingsSetupButton: UPDATE, or set up / repair Legendary.</summary>
    private async void SetupLegendary_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // A button whose content is exactly the string "UPDATE" acts as the update button and
        // hands off entirely to `Update_Click`, which does its own checks.
        if (sender is ContentControl { Content: "UPDATE" })
        {
            Update_Click(sender, e);
            return;
        }

        // `_busy` is tested first, so no "close the game" dialog appears while another operation
        // runs.
        if (_busy || !RequireClosedGames())
        {
            return;
        }

        Persist();
        if (ManagedClient.SetupAvailable)
        {
            await PrepareManagedClientAsync(updateAfterSetup: true);
            return;
        }

        var client = ClientPath();
        // The client path is passed to full setup only when it is non-blank and looks like a
        // client of the configured kind; otherwise setup gets null.
        await RunFullSetupAsync(!string.IsNullOrWhiteSpace(client) && PathFinder.LooksLikeClient(_settings.ClientKind, client)
            ? client
            : null);
    }

    /// <summary>
    /// Returns early when either path box is missing. Any `ClientKind` other than the first literal
    /// is labelled as the second.
    /// </summary>
    private void RefreshSetupPaths()
    {
        if (OverlayPathBox == null || AddonsPathBox == null) return;
        var kind = _settings.ClientKind == "Rennetia" ? "Rennetia" : "Ashita";
        if (SettingsClientLabel != null) SettingsClientLabel.Text = kind.ToUpperInvariant();
        if (ClientPathLabel != null) ClientPathLabel.Text = kind.ToUpperInvariant();
        var client = ClientPath();
        var pivot = ResolvedPivot();
        // Blank when no pivot resolves; otherwise it is the pivot's DATs root for the current
        // client kind.
        OverlayPathBox.Text = pivot == null
            ? ""
            : XiPivotService.DatsRoot(_settings.ClientKind, pivot);
        AddonsPathBox.Text = string.IsNullOrWhiteSpace(client)
            ? ""
            : Path.Combine(client, "addons");
        // The overlay list is not rebuilt while `_busy` is set.
        if (!_busy) RefreshPivotOverlays();
    }

    private void RefreshPivotOverlays_Click(object sender, RoutedEventArgs e)
    {
        RefreshPivotOverlays();
    }

    /// <summary>
    /// Rebuilds every overlay row from scratch. `_refreshingOverlays` stays true until the
    /// `finally` runs, even on the early return or an exception, so `PivotOverlay_Click` ignores
    /// clicks raised during the rebuild.
    /// </summary>
    private void RefreshPivotOverlays()
    {
        if (PivotOverlayHost == null)
        {
            return;
        }

        _refreshingOverlays = true;
        try
        {
            // Both the tracked list and the visual host are cleared, so repeated refreshes never
            // duplicate rows.
            _overlayBoxes.Clear();
            PivotOverlayHost.Children.Clear();
            var pivot = ResolvedPivot();
            if (pivot == null)
            {
                if (PivotOverlayHint != null)
                {
                    PivotOverlayHint.Text =
                        "Complete client setup first. Then download optional packs from their authors and tick a pack to install its ZIP.";
                }

                return;
            }

            if (PivotOverlayHint != null)
            {
                PivotOverlayHint.Text =
                    "Optional packs apply to this client. Download from the author, then tick a pack and select its ZIP. Close game windows first. Other packs and character settings are kept." +
                    (HandsOff ? "" : " Legendary files take priority.");
            }

            // Passes the last feed's manifest, which may be null, and applies choices externally
            // only when `HandsOff` is off.
            var rows = XiPivotService.ListOverlayChoices(
                _settings.ClientKind, pivot, _lastFeed?.Manifest, applyExternally: !HandsOff);
            foreach (var row in rows)
            {
                // Locked rows are disabled. Other rows are usable when the pack is present,
                // already enabled, or known to `OverlayPackService`. A row that is absent,
                // disabled and unknown stays greyed out.
                var box = new System.Windows.Controls.CheckBox
                {
                    Content = row.Title,
                    IsChecked = row.Enabled,
                    IsEnabled = !row.Locked && (row.Present || row.Enabled || OverlayPackService.Find(row.Id) != null),
                    ToolTip = row.Present
                        ? "Enable or disable this installed pack."
                        : "Select the downloaded pack ZIP to install and enable it.",
                    Tag = row,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // A locked row always shows as ticked, whatever its `Enabled` value.
                if (row.Locked) box.IsChecked = true;
                box.Click += PivotOverlay_Click;
                _overlayBoxes.Add(box);

                // The buttons are docked right and added before the checkbox. Because the checkbox
                // is the last child of a `DockPanel`, it fills the remaining width.
                var header = new DockPanel();
                // The ZIP import button appears only for packs `OverlayPackService` knows, and
                // reads "Reinstall" when the pack is present.
                if (OverlayPackService.Find(row.Id) != null)
                {
                    var importButton = new System.Windows.Controls.Button
                    {
                        Content = row.Present ? "Reinstall download" : "Install download",
                        Style = (Style)FindResource("SmallGhost"),
                        Tag = row,
                        Margin = new Thickness(8, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    importButton.Click += PivotOverlayImport_Click;
                    DockPanel.SetDock(importButton, Dock.Right);
                    header.Children.Add(importButton);
                }

                // Rows with an action label get a second button, routed to
                // `PivotOverlayInstall_Click`.
                if (!string.IsNullOrWhiteSpace(row.ActionLabel))
                {
                    var actionButton = new System.Windows.Controls.Button
                    {
                        Content = row.ActionLabel,
                        Style = (Style)FindResource("SmallGhost"),
                        Tag = row,
                        Margin = new Thickness(8, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    actionButton.Click += PivotOverlayInstall_Click;
                    DockPanel.SetDock(actionButton, Dock.Right);
                    header.Children.Add(actionButton);
                }

                header.Children.Add(box);

                var card = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
                card.Children.Add(header);
                card.Children.Add(new TextBlock
                {
                    Text = row.Summary,
                    FontSize = 12,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(110, 103, 88)),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0)
                });
                PivotOverlayHost.Children.Add(card);
            }
        }
        finally
        {
            _refreshingOverlays = false;
        }
    }

    /// <summary>
    /// Handles a checkbox toggle. When the change is refused because of busy, a running game or a
    /// failed save, the list is rebuilt so the checkbox returns to its stored state.
    /// </summary>
    private async void PivotOverlay_Click(object sender, RoutedEventArgs e)
    {
        if (_refreshingOverlays)
        {
            return;
        }

        if (_busy)
        {
            RefreshPivotOverlays();
            return;
        }

        if (sender is not System.Windows.Controls.CheckBox box ||
            box.Tag is not PivotOverlayRow row)
        {
            return;
        }

        if (OverlayHealth.GameLooksRunning())
        {
            SetOverlayStatus("Close all FFXI game windows before changing overlays, then select the packs and launch again. Logging out to character selection is not enough.");
            RefreshPivotOverlays();
            return;
        }

        var pivot = ResolvedPivot();
        if (pivot == null)
        {
            return;
        }

        // Ticking a pack that is not installed starts the ZIP import instead of toggling it.
        if (box.IsChecked == true && !row.Present)
        {
            await InstallDownloadedOverlayAsync(row);
            return;
        }

        try
        {
            // Saves the enabled state for this pack and re-enables boot for the client path. The
            // new choice takes effect on the next game launch.
            XiPivotService.SetOverlayEnabled(
                _settings.ClientKind, pivot, row.Id, box.IsChecked == true, !HandsOff);
            XiPivotService.EnableBoot(_settings.ClientKind, ClientPath());
            SetOverlayStatus("Overlay choices saved for this client. Launch the game again to apply them. Required Legendary files take priority over optional packs.");
        }
        catch (Exception ex)
        {
            SetOverlayStatus(ex.Message);
            RefreshPivotOverlays();
        }
    }

    /// <summary>
    /// When `OverlayPackService` has a page URL for the row, it only opens that page and returns;
    /// the install path below runs only for rows without one.
    /// </summary>
    private async void PivotOverlayInstall_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || sender is not FrameworkElement element ||
            element.Tag is not PivotOverlayRow row)
        {
            return;
        }

        var page = OverlayPackService.PageUrl(row.Id);
        if (!string.IsNullOrWhiteSpace(page))
        {
            try
            {
                OpenUrl(page);
                SetOverlayStatus(
                    $"Download {row.Title} from its author. When it finishes, tick the pack or use Install download to select the ZIP.");
            }
            catch (Exception ex)
            {
                SetOverlayStatus($"Could not open the download page: {ex.Message}");
            }
            return;
        }

        if (OverlayHealth.GameLooksRunning())
        {
            SetOverlayStatus("Close all FFXI game windows before installing an overlay pack, then launch again after installation.");
            return;
        }

        var pivot = ResolvedPivot();
        if (pivot == null)
        {
            SetOverlayStatus("Install XIPivot first.");
            return;
        }

        _busy = true;
        try
        {
            // Counts as widescreen when the size is unset (either side zero or less) or the width
            // exceeds 1.4 times the height. For 1920×1080, 1080×1.4 = 1512 < 1920, which is
            // widescreen; for 1280×1024, 1433.6 > 1280, which is not.
            var widescreen = _settings.ScreenWidth <= 0 || _settings.ScreenHeight <= 0 ||
                          _settings.ScreenWidth > _settings.ScreenHeight * 1.4;
            var progress = new Progress<string>(text => SetOverlayStatus(text));
            // The file pickers and URL opener are passed in as callbacks, so the service can ask
            // the user during the install. For a pack already present, the opener is a no-op.
            await OverlayPackService.InstallAsync(
                    _settings.ClientKind,
                    pivot,
                    row.Id,
                    widescreen,
                    _updates,
                    _settings.UpdateUrl,
                    progress,
                    title => PickZip(title),
                    title => PickFolder(title),
                    row.Present ? static _ => { } : OpenUrl,
                    CancellationToken.None)
                .ConfigureAwait(true);

            // The rows are rebuilt only on success; the catch block only reports the error.
            RefreshPivotOverlays();
        }
        catch (Exception ex)
        {
            SetOverlayStatus(ex.Message);
            System.Windows.MessageBox.Show(ex.Message, "Legendary", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _busy = false;
            ApplyPlayGate(_lastFeed);
        }
    }

    /// <summary>
    /// Delegates to the shared ZIP import, which re-checks `_busy` and the game state itself.
    /// </summary>
    private async void PivotOverlayImport_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || sender is not FrameworkElement element ||
            element.Tag is not PivotOverlayRow row)
        {
            return;
        }

        await InstallDownloadedOverlayAsync(row).ConfigureAwait(true);
    }

    private void CancelOverlay_Click(object sender, RoutedEventArgs e)
    {
        // `_overlayCancellation` is non-null only while a ZIP install runs, so this does nothing
        // at other times.
        _overlayCancellation?.Cancel();
    }

    /// <summary>
    /// Imports a user-selected ZIP for one pack. The ZIP must be chosen before `_busy` is set; a
    /// cancelled picker returns empty and the rebuild unticks the checkbox the user just ticked.
    /// </summary>
    private async Task InstallDownloadedOverlayAsync(PivotOverlayRow row)
    {
        if (_busy)
        {
            return;
        }

        if (OverlayHealth.GameLooksRunning())
        {
            SetOverlayStatus("Close all game windows before installing an overlay pack.");
            RefreshPivotOverlays();
            return;
        }

        var pivot = ResolvedPivot();
        if (pivot == null)
        {
            SetOverlayStatus("Complete client setup first.");
            RefreshPivotOverlays();
            return;
        }

        var kind = _settings.ClientKind;
        // Status updates go through `OnUi` because the install below resumes with
        // `ConfigureAwait(false)`. The `catch` and `finally` blocks may therefore run off the UI
        // thread, so all their UI work is wrapped in `OnUi` too.
        var progress = new Progress<string>(message =>
            OnUi(() => SetOverlayStatus(message)));

        var zip = PickZip("Select the downloaded " + row.Title + " ZIP");
        if (string.IsNullOrWhiteSpace(zip))
        {
            RefreshPivotOverlays();
            return;
        }

        _busy = true;
        // The source is exposed through `_overlayCancellation` so `CancelOverlay_Click` can cancel
        // it. The cancel button is visible only for the duration of the install.
        using var cancellation = new CancellationTokenSource();
        try
        {
            _overlayCancellation = cancellation;
            CancelOverlayButton.Visibility = Visibility.Visible;
            await OverlayPackService.InstallFromZipAsync(
                    kind,
                    pivot,
                    row.Id,
                    zip,
                    row.Title,
                    progress,
                    cancellation.Token)
                .ConfigureAwait(false);
            // Runs only when the install completes, so the cached overlay health is recomputed on
            // its next check.
            OverlayHealth.Invalidate();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported in the status line without the error dialog that other
            // failures show.
            OnUi(() => SetOverlayStatus("Overlay installation cancelled. Existing overlay choices were kept."));
        }
        catch (Exception ex)
        {
            OnUi(() =>
            {
                SetOverlayStatus(ex.Message);
                System.Windows.MessageBox.Show(ex.Message, "Legendary", MessageBoxButton.OK, MessageBoxImage.Error);
            });
        }
        finally
        {
            // Clears the shared state, hides the cancel button and rebuilds the rows on the UI
            // thread, whether the install succeeded, failed or was cancelled.
            OnUi(() =>
            {
                _overlayCancellation = null;
                _busy = false;
                CancelOverlayButton.Visibility = Visibility.Collapsed;
                RefreshPivotOverlays();
                ApplyPlayGate(_lastFeed);
            });
        }
    }

    /// <summary>
    /// Writes the same text to both the overlay status line and the footer, skipping whichever
    /// control is null.
    /// </summary>
    private void SetOverlayStatus(string text)
    {
        if (PivotOverlayStatus != null)
        {
            PivotOverlayStatus.Text = text;
        }

        if (Footer != null)
        {
            Footer.Text = text;
        }
    }

    private static void OpenUrl(string url)
    {
        // `UseShellExecute = true` makes Windows open the URL with its default handler rather than
        // trying to run it as a program.
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
    }

    private void CreateAccount_Click(object sender, RoutedEventArgs e) => OpenUrl(PortalUrl());

    private string PortalUrl()
    {
        // A blank setting falls back to the built-in default. Otherwise surrounding whitespace and
        // all trailing slashes are removed, so a value ending in "//" loses both.
        return string.IsNullOrWhiteSpace(_settings.PortalUrl)
            ? "https://portal.game-hub.example"
            : _settings.PortalUrl.Trim().TrimEnd('/');
    }

    private async Task RefreshPortalAsync()
    {
        // Status is fetched first, then characters; the second call waits for the first.
        await RefreshPortalStatusAsync();
        await RefreshPortalCharactersAsync();
    }

    private async Task RefreshPortalStatusAsync()
    {
        var status = await _portal.GetStatusAsync(PortalUrl());
        // The status result is applied on the UI thread. The header uses the "Ok" brush with the
        // online count when the server is reachable, and the "Danger" brush with the headline when
        // it is not.
        OnUi(() =>
        {
            if (HubServerStatus == null) return;
            HubServerStatus.Foreground = status.Reachable
                ? (System.Windows.Media.Brush)FindResource("Ok")
                : (System.Windows.Media.Brush)FindResource("Danger");
            HubServerStatus.Text = status.Reachable
                ? $"Online  ·  {status.Online}"
                : status.Headline;
            if (HubPlayersLabel != null)
            {
                HubPlayersLabel.Text = status.Reachable
                    ? $"{status.Headline}. {status.Detail}"
                    : status.Detail;
            }
        });
    }


    /// <summary>
    /// Picks the saved login whose username matches the typed one, ignoring case, or else the first
    /// saved login. `_selectedLoginId` is always updated, but `_displayLoginId` only when it is
    /// null.
    /// </summary>
    private void HydrateActiveLogin()
    {
        if (_settings.Logins == null || _settings.Logins.Count == 0) return;

        SavedLogin selected = null;
        if (!string.IsNullOrWhiteSpace(UserBox?.Text))
        {
            selected = _settings.Logins.FirstOrDefault(x =>
                x.Username.Equals(UserBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        selected ??= _settings.Logins[0];
        _selectedLoginId = selected.Id;
        _displayLoginId ??= selected.Id;
        // Username, password and character fields are filled only when empty, so values the user
        // typed are never overwritten.
        if (UserBox != null && string.IsNullOrWhiteSpace(UserBox.Text))
        {
            UserBox.Text = selected.Username;
        }

        if (string.IsNullOrWhiteSpace(CurrentPassword()))
        {
            SetPassword(SettingsStore.Unprotect(selected.PasswordProtected));
        }

        if (CharBox != null && string.IsNullOrWhiteSpace(CharBox.Text))
        {
            // Uses the login's label, falling back to the username when the label is blank.
            CharBox.Text = string.IsNullOrWhiteSpace(selected.Label)
                ? selected.Username
                : selected.Label;
        }
    }

    /// <summary>
    /// Prefers the password currently typed. Otherwise it uses the stored password of the saved
    /// login with a case-insensitive username match, and returns an empty string when none matches.
    /// </summary>
    private string PasswordForPortal(string login)
    {
        var password = CurrentPassword();
        if (!string.IsNullOrWhiteSpace(password))
        {
            return password;
        }

        var stored = _settings.Logins.FirstOrDefault(x =>
            x.Username.Equals(login, StringComparison.OrdinalIgnoreCase));
        return stored == null ? "" : SettingsStore.Unprotect(stored.PasswordProtected);
    }

    private async Task RefreshPortalCharactersAsync()
    {
        var login = UserBox?.Text.Trim() ?? "";
        var password = PasswordForPortal(login);
        // Without both a login and a password, the portal session and character list are cleared
        // and no sign-in is tried.
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password))
        {
            _portal.ClearSession();
            _portalChars = Array.Empty<PortalCharacterRow>();
            RefreshSavedLogins();
            return;
        }

        try
        {
            var rows = await _portal.SignInAndListAsync(PortalUrl(), login, password);
            OnUi(() =>
            {
                _portalChars = rows;
                // Keeps the selected character if it is still in the list; otherwise it switches
                // to the first row. For ids 4 and 7 with 9 selected, the selection becomes 4. An
                // empty list leaves the selection unchanged.
                if (_portalChars.Count > 0 && _portalChars.All(r => r.CharId != _selectedCharId))
                {
                    _selectedCharId = _portalChars[0].CharId;
                }
                RefreshSavedLogins();
            });
        }
        catch (Exception ex)
        {
            // On failure the error is logged, the character list is emptied and the message goes
            // to the footer.
            App.Log("portal-me", ex);
            OnUi(() =>
            {
                _portalChars = Array.Empty<PortalCharacterRow>();
                RefreshSavedLogins();
                SetFooter(ex.Message);
            });
        }
    }
}

/*
 * Runs the client-choice and setup flow, moves between tabs and settings sections, edits per-login
 * display settings, builds the help text and keeps the client's addons in place.
 * FinishClientChoiceAsync works on a copy of the settings, applies the chosen client and then runs
 * either managed preparation or full setup; both go through RunSetupAsync. RunSetupAsync owns
 * _busy, _setupCancellation and _lastSetupSucceeded, and the caller reads that flag to roll back
 * when setup fails. The Display boxes are filled from the resolved plan for one target, a saved
 * login or the defaults, while _graphicsReady is off; the change handlers write them back and save
 * at once. The Ensure, Retire and ApplyPendingClientFixesAsync helpers skip all work while the
 * game looks running, and ApplyPendingClientFixesAsync also returns whether a launch may go ahead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SelveRo.Models;
using SelveRo.Services;
using MessageBox = System.Windows.MessageBox;

namespace SelveRo;

public partial class MainWindow
{
    /// <summary>
    /// A fresh choice ignores existing; otherwise existing is the client folder the user already
    /// has. If setup does not report success, the whole choice is undone, and the settings and last
    /// feed from before the call come back.
    /// </summary>
    private async Task FinishClientChoiceAsync(bool fresh, string? existing = null)
    {
        // The guard returns before anything is copied or changed, so a rejected call leaves the
        // settings, feed and overlay untouched. _clientChoiceInProgress stops a second choice from
        // starting while this one awaits setup.
        if (_busy || _clientChoiceInProgress || !RequireClosedGames()) return;
        var previous = _settings;
        var previousFeed = _lastFeed;
        // A JSON round-trip makes a deep copy, so the setup can change _settings freely while
        // previous stays exactly as it was for the rollback in the finally block.
        var before = System.Text.Json.JsonSerializer.Serialize(previous);
        _settings = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(before)!;
        _clientChoiceInProgress = true;
        // Cleared here because only RunSetupAsync sets it to true. Without this, a success left
        // over from an earlier run would skip the rollback.
        _lastSetupSucceeded = false;
        // The feed is dropped so the play gate is not judged against update data that belonged to
        // the old client.
        _lastFeed = null;
        try
        {
            ClientChoiceOverlay.Visibility = Visibility.Collapsed;
            _settings.ClientKind = _choiceKind;
            _settings.WelcomeSeen = true;
            _settings.RememberClient = RememberClientBox.IsChecked == true;
            // Example: a non-fresh choice of "Rennetia" with a folder stores that folder in
            // RennetiaPath, and any other kind stores it in AshitaPath. A blank folder is ignored,
            // so the path saved before is kept.
            if (!fresh && !string.IsNullOrWhiteSpace(existing))
            {
                if (_choiceKind == "Rennetia")
                    _settings.RennetiaPath = existing;
                else
                    _settings.AshitaPath = existing;
            }
            ShowHub();
            // When managed setup is available the existing folder is not passed on; the separate
            // copy is prepared from _settings alone.
            if (ManagedClient.SetupAvailable)
            {
                await PrepareManagedClientAsync(copyExisting: false);
            }
            else
            {
                await RunFullSetupAsync(fresh ? null : existing);
            }
        }
        finally
        {
            // This also runs when setup throws or fails, so on any unsuccessful path the UI goes
            // back to the start view with the old settings.
            if (!_lastSetupSucceeded)
            {
                _settings = previous;
                _lastFeed = previousFeed;
                ApplySettingsToUi();
                ShowStartView();
            }
            _clientChoiceInProgress = false;
            // Saves whichever settings are now current: the new choice on success, or the restored
            // previous ones on failure.
            SaveSettings();
            if (!_lastSetupSucceeded)
                SetFooter("Setup did not finish. Your previous client selection and saved settings have been retained.");
        }
    }

    /// <summary>
    /// updateAfterSetup refreshes the update status only when preparation succeeded, because the
    /// &amp;&amp; skips the refresh after a failure.
    /// </summary>
    private async Task PrepareManagedClientAsync(bool copyExisting = false, bool updateAfterSetup = false)
    {
        if (await RunSetupAsync("Preparing your separate Legendary game copy…", "managed-setup",
                (progress, ct) => ManagedSetupService.PrepareAsync(_settings, progress, ct)) && updateAfterSetup)
            await RefreshUpdateStatusAsync();
    }

    /// <summary>
    /// existingClientPath is null for a fresh install; the service decides what to do with it.
    /// </summary>
    private async Task RunFullSetupAsync(string? existingClientPath)
    {
        await RunSetupAsync("Setting up Legendary…", "setup", async (progress, ct) =>
        {
            // This runs inside the setup step, so the paths written below land in _settings before
            // RunSetupAsync saves them. If RunAsync throws, none of them are written.
            var result = await _setup.RunAsync(_settings.ClientKind, existingClientPath, _updates, _settings.UpdateUrl, progress, ct);
            if (_settings.ClientKind == "Rennetia")
                _settings.RennetiaPath = result.ClientPath;
            else
                _settings.AshitaPath = result.ClientPath;
            _settings.XiPivotPath = result.PivotPath;
            // The service's notes are joined into one line in the footer.
            SetFooter(string.Join(" ", result.Notes));
        });
        // This runs after both success and failure, because RunSetupAsync catches the error
        // instead of passing it on.
        await RefreshUpdateStatusAsync();
    }

    /// <summary>Busy, cancellable by closing the window, progress in the footer; true when the step succeeded and was saved.</summary>
    private async Task<bool> RunSetupAsync(string starting, string logName, Func<IProgress<string>, CancellationToken, Task> step)
    {
        // Reset first so that only a step that runs to the end without throwing reports success.
        _lastSetupSucceeded = false;
        _busy = true;
        _setupCancellation = new CancellationTokenSource();
        // Called before and after the step, so the play gate is worked out again once _busy is set
        // and again once it is cleared.
        ApplyPlayGate(_lastFeed);
        SetFooter(starting);
        try
        {
            // Progress<T> posts reports to the context it was created on, so footer updates from
            // the step come back to the UI thread.
            await step(new Progress<string>(SetFooter), _setupCancellation.Token);
            _lastSetupSucceeded = true;
            // Saving happens only after the step finished, so a failure part-way through never
            // persists a half-finished setup.
            SaveSettings();
            ApplySettingsToUi();
            ApplyHubChrome();
        }
        catch (Exception ex)
        {
            App.Log(logName, ex);
            SetFooter(ex.Message);
            MessageBox.Show(ex.Message, "Legendary setup", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _busy = false;
            // The source is disposed and set to null, so later code sees that no setup is running
            // and nothing can cancel a disposed source.
            _setupCancellation.Dispose();
            _setupCancellation = null;
            ApplyPlayGate(_lastFeed);
        }
        return _lastSetupSucceeded;
    }

    private void ChangeClient_Click(object sender, RoutedEventArgs e)
    {
        // Current state is persisted first so the welcome screen starts from what is saved.
        Persist();
        ShowWelcome();
    }

    // ---- tabs ----

    private void PlayTab_Click(object sender, RoutedEventArgs e) => SelectTab("play");
    /// <summary>
    /// Opening Settings from the tab bar always lands on the Folders section, whatever section was
    /// open last time.
    /// </summary>
    private void SettingsTab_Click(object sender, RoutedEventArgs e)
    { _settingsPart = "folders"; SelectTab("settings"); }

    private void SettingsFolders_Click(object sender, RoutedEventArgs e)
    { _settingsPart = "folders"; ShowSettingsPart(); }

    private void SettingsDisplay_Click(object sender, RoutedEventArgs e)
    { _settingsPart = "display"; ShowSettingsPart(); }

    private void InstructionsTab_Click(object sender, RoutedEventArgs e) => SelectTab("instructions");

    private void AddonsTab_Click(object sender, RoutedEventArgs e)
    {
        SelectTab("addons");
        RefreshAddons();
    }

    /// <summary>
    /// Exactly one of the four panels is visible after this, and its tab is painted as selected.
    /// </summary>
    private void SelectTab(string tab)
    {
        // "setup" and "graphics" are aliases for sections of Settings. For example,
        // SelectTab("graphics") sets _settingsPart to "display" and opens the settings tab.
        if (tab is "setup" or "graphics")
        {
            _settingsPart = tab == "graphics" ? "display" : "folders";
            tab = "settings";
        }
        _tab = tab;
        PlayPanel.Visibility = tab == "play" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPanel.Visibility = tab == "settings" ? Visibility.Visible : Visibility.Collapsed;
        InstructionsPanel.Visibility = tab == "instructions" ? Visibility.Visible : Visibility.Collapsed;
        AddonsPanel.Visibility = tab == "addons" ? Visibility.Visible : Visibility.Collapsed;
        PaintTab(PlayTab, tab == "play");
        PaintTab(SettingsTab, tab == "settings");
        PaintTab(InstructionsTab, tab == "instructions");
        PaintTab(AddonsTab, tab == "addons");
        // The settings boxes and paths are filled again each time the tab opens, so they show
        // settings that changed since the last visit.
        if (tab == "settings")
        {
            FillGraphicsBoxes();
            RefreshSetupPaths();
            ShowSettingsPart();
        }
    }

    private void PlayPanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only a change to visible starts the animation; hiding the panel, or a value that is not
        // a bool, does nothing.
        if (e.NewValue is not bool visible || !visible || PlayPanel.Visibility != Visibility.Visible)
            return;
        SchedulePlaySidebarAnimation();
    }

    private void SchedulePlaySidebarAnimation()
    {
        // Either element can be null, for example before the window's content is loaded, so
        // nothing is done then.
        if (SavedLoginsSidebar == null || SavedLoginsSlide == null) return;
        // BeginAnimation with null removes any running animation, so the start values set next
        // take effect instead of an animated value.
        SavedLoginsSidebar.BeginAnimation(UIElement.OpacityProperty, null);
        SavedLoginsSlide.BeginAnimation(TranslateTransform.XProperty, null);
        SavedLoginsSidebar.Opacity = 0;
        SavedLoginsSlide.X = -28;
        // Layout replay must run after WPF applies Collapsed->Visible
        Dispatcher.BeginInvoke(() =>
        {
            // The tab may have changed before this callback ran. In that case the sidebar is put
            // at its final values so it is not left hidden or shifted.
            if (_tab != "play" || PlayPanel.Visibility != Visibility.Visible)
            {
                SavedLoginsSidebar.Opacity = 1;
                SavedLoginsSlide.X = 0;
                return;
            }
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            // Over 650 ms the sidebar fades from 0 to 1 opacity and slides from x = -28 to 0, with
            // an ease-out curve.
            var d = TimeSpan.FromMilliseconds(650);
            SavedLoginsSidebar.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, d) { EasingFunction = ease });
            SavedLoginsSlide.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(-28, 0, d) { EasingFunction = ease });
        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void ShowSettingsPart()
    {
        // Any value other than "display" means the Folders section.
        var folders = _settingsPart != "display";
        FoldersPart.Visibility = folders ? Visibility.Visible : Visibility.Collapsed;
        DisplayPart.Visibility = folders ? Visibility.Collapsed : Visibility.Visible;
        PaintTab(FoldersPartTab, folders);
        PaintTab(DisplayPartTab, !folders);
        // The Display boxes are filled again each time that section opens.
        if (!folders) FillGraphicsBoxes();
    }

    /// <summary>
    /// The selected tab gets the accent border; an unselected tab gets a transparent border, so its
    /// size stays the same.
    /// </summary>
    private static void PaintTab(Button button, bool selected)
    {
        button.Foreground = selected
            ? new SolidColorBrush(Color.FromRgb(0xF6, 0xEF, 0xD8))
            : new SolidColorBrush(Color.FromRgb(0x9A, 0x92, 0x80));
        button.BorderBrush = selected
            ? new SolidColorBrush(Color.FromRgb(0xD4, 0xB1, 0x5A))
            : Brushes.Transparent;
    }

    // ---- display ----

    /// <summary>The login chosen under Display → Apply to; null for Default (new logins).</summary>
    private SavedLogin? DisplayTarget() => _settings.Logins.FirstOrDefault(x => x.Id == _displayLoginId);

    /// <summary>
    /// _graphicsReady stays false while the combos are rebuilt, so the selection-change handlers
    /// this causes return early and do not write half-filled values back.
    /// </summary>
    private void FillGraphicsBoxes()
    {
        _graphicsReady = false;
        DisplayLoginBox.Items.Clear();
        // The default entry is always at index 0, with an empty Tag that CollectGraphics compares
        // against.
        DisplayLoginBox.Items.Add(new ComboBoxItem { Content = "Default (new logins)", Tag = "" });
        foreach (var login in _settings.Logins)
            DisplayLoginBox.Items.Add(new ComboBoxItem { Content = string.IsNullOrWhiteSpace(login.Label) ? login.Username : login.Label, Tag = login.Id });
        var target = DisplayTarget();
        // Logins follow the default entry, so a login at index 2 in _settings.Logins is combo
        // index 3.
        DisplayLoginBox.SelectedIndex = target == null ? 0 : _settings.Logins.IndexOf(target) + 1;

        var plan = DisplaySettings.Resolve(_settings, target);
        var resolution = GraphicsService.FormatResolution(plan.Width, plan.Height);
        ResolutionBox.ItemsSource = GraphicsService.ResolutionChoices();
        // The first choice that starts with the formatted size is picked, comparing ordinally;
        // when none matches, "Custom" is picked.
        SelectCombo(ResolutionBox, ResolutionBox.Items.Cast<string>().FirstOrDefault(x => x.StartsWith(resolution, StringComparison.Ordinal)) ?? "Custom");
        // The text box always holds the current size, so switching to Custom shows it already
        // filled in.
        CustomResolutionBox.Text = resolution;
        CustomResolutionBox.Visibility = ResolutionBox.SelectedItem as string == "Custom" ? Visibility.Visible : Visibility.Collapsed;
        WindowModeBox.ItemsSource = GraphicsService.WindowModes;
        SelectCombo(WindowModeBox, plan.WindowMode);
        QualityBox.ItemsSource = GraphicsService.Qualities;
        SelectCombo(QualityBox, plan.GraphicsQuality);
        UiScaleBox.ItemsSource = GraphicsService.UiScaleChoices;
        SelectCombo(UiScaleBox, GraphicsService.FormatUiScale(plan.UiScalePercent));
        GamepadBox.ItemsSource = GamepadService.Modes;
        // The stored gamepad mode is normalized before selection so it can match an entry in
        // GamepadService.Modes.
        SelectCombo(GamepadBox, GamepadService.Normalize(plan.GamepadMode));
        RefreshGamepadHint();
        _graphicsReady = true;
    }

    /// <summary>Writes the Display boxes into the login (or the defaults) they were filled for.</summary>
    private void CollectGraphics()
    {
        var login = DisplayTarget();
        // Nothing is written unless the boxes are ready and the combo's selected entry is the same
        // target the boxes were filled for. An empty Tag stands for the defaults. This stops
        // values shown for one login being written into another.
        if (!_graphicsReady || (DisplayLoginBox.SelectedItem as ComboBoxItem)?.Tag as string != (login?.Id ?? ""))
            return;
        var choice = (string)ResolutionBox.SelectedItem;
        // Custom reads the typed text; any other choice is parsed from the list item itself.
        var (width, height) = GraphicsService.ParseResolution(choice == "Custom" ? CustomResolutionBox.Text : choice);
        var mode = (string)WindowModeBox.SelectedItem;
        var quality = (string)QualityBox.SelectedItem;
        var scale = GraphicsService.ParseUiScale((string)UiScaleBox.SelectedItem);
        var pad = (string)GamepadBox.SelectedItem;
        // A login target gets the values itself; otherwise they become the defaults in _settings.
        if (login != null)
        {
            login.ScreenWidth = width;
            login.ScreenHeight = height;
            login.WindowMode = mode;
            login.GraphicsQuality = quality;
            login.UiScalePercent = scale;
            login.GamepadMode = pad;
        }
        else
        {
            _settings.ScreenWidth = width;
            _settings.ScreenHeight = height;
            _settings.WindowMode = mode;
            _settings.GraphicsQuality = quality;
            _settings.UiScalePercent = scale;
            _settings.GamepadMode = pad;
        }
    }

    private void RefreshGamepadHint()
    {
        // With nothing selected in the gamepad box, the hint falls back to the mode resolved for
        // the current target.
        GamepadHint.Text = GamepadService.Preview(_settings.ClientKind,
            GamepadBox.SelectedItem as string ?? DisplaySettings.Resolve(_settings, DisplayTarget()).GamepadMode);
    }

    private void DisplayLogin_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Without this guard, the selection changes from FillGraphicsBoxes clearing and refilling
        // this combo would loop back into it.
        if (!_graphicsReady) return;
        // A missing selection or Tag becomes "", which DisplayTarget treats as the defaults unless
        // a login has that id.
        _displayLoginId = (DisplayLoginBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        FillGraphicsBoxes();
    }

    private void Graphics_Changed(object sender, RoutedEventArgs e)
    {
        if (!_graphicsReady) return;
        // The custom box is shown or hidden first, before the values are read back.
        CustomResolutionBox.Visibility = ResolutionBox.SelectedItem as string == "Custom" ? Visibility.Visible : Visibility.Collapsed;
        // The values are collected and saved on every change, so there is no separate apply step.
        CollectGraphics();
        SaveSettings();
        RefreshGamepadHint();
    }

    // ---- instructions ----

    private void BuildInstructions()
    {
        // Clearing first means calling this again rebuilds the cards instead of adding them twice.
        InstructionsHost.Children.Clear();
        // Only the exact, case-sensitive kind "Rennetia" counts as Rennetia; any other value gets
        // the Ashita text.
        var ashita = _settings.ClientKind != "Rennetia";
        // A managed setup gets its own seven steps plus the optional overlay step, and then
        // returns before the existing-install text below.
        if (ManagedClient.SetupAvailable)
        {
            HelpIntro.Text = "Separate September setup with " + (ashita ? "Ashita" : "Rennetia") + ". This package prepares its own game copy and client folders.";
            AddInstruction("1", "Keep Legendary in its own folder",
                "Extract all of LegendarySetup.zip into a new writable folder, then open SelveRo.exe. Do not run it from inside the ZIP.",
                "Allow at least 32 GB free. First setup downloads about 14.7 GB and needs an internet connection.",
                "Keep this folder: it holds your game copy, saved logins, and settings. Keep it separate from retail and other servers.");
            AddInstruction("2", "Choose Ashita or Rennetia and let setup finish",
                "Press Use Ashita or Use Rennetia on the welcome screen. Setup starts automatically; if it asks you to continue, press Set up Legendary.",
                "Setup downloads the matching September game, prepares a separate copy of your chosen client, and installs Legendary names, art, and required addons. You do not need to browse to an existing retail folder.",
                "If interrupted, reopen the launcher and run setup again. Verified downloads are reused.",
                "You can use Change client later. The other client gets its own settings and uses the same prepared game copy.");
            AddInstruction("3", "Create a Legendary account",
                "On Play, press Create new account. Complete the registration in your browser, then return to the launcher.",
                "Use the Legendary account you created here. Your Square Enix / PlayOnline account is separate.");
            AddInstruction("4", "Save your login",
                "Enter your Legendary account and password on Play. The character label is just a name for this saved login; you create your actual character inside the game.",
                "Tick Save this login on this PC and press Save login. Its play button appears on the left.",
                "Leave Test server off for the normal live server. The UK test server is for accounts with test access.");
            AddInstruction("5", "Choose how the game opens",
                "Open Settings → Display and select your saved login under Apply to. Default (new logins) sets the starting choices for future logins.",
                "Choose Windowed for a title bar you can drag. Choose Borderless and your screen's resolution to fill the display. Fullscreen is also available.",
                "Choose resolution, UI scale, and gamepad options here. Settings save automatically and apply on the next launch.");
            AddInstruction("6", "Press Play and create your character",
                "Wait until setup finishes and the launcher says you are ready. Install any offered Legendary file update before your first login.",
                "Press the play button for your saved login. Create your character inside FINAL FANTASY XI and enter the world.");
            AddInstruction("7", "Updates, repairs, and help",
                "Close all game windows before setup, repairs, or DAT updates. Use Update Legendary DATs for Legendary names and art; use Settings → Folders → Set up / Repair Legendary to verify or repair the separate game copy.",
                "Use this launcher to maintain the September copy. PlayOnline Check Files can replace it with a newer unsupported retail version; keep retail updates on your retail installation.",
                "If setup or login is blocked, read the message, then use Help → Copy Diagnostic Report and share it with Legendary support. Do not send your password.");
            AddOptionalOverlayInstructions();
            return;
        }
        // In this branch HelpIntro is checked for null before use.
        if (HelpIntro != null)
            HelpIntro.Text = ashita
                ? "These steps are for Ashita (recommended). Use Change client on the hub if you meant Rennetia."
                : "These steps are for Rennetia. Use Change client on the hub if you meant Ashita.";
        AddInstruction("1", "Use a compatible FINAL FANTASY XI installation",
            "This existing-install launcher requires the supported September 2026 game. A newer retail or Steam update may not be compatible.",
            "New players, or retail players who need a separate game copy, need the Legendary separate setup package. This launcher update cannot convert a newer retail installation.",
            "If you already have a compatible copy, select it under Settings → Folders. Keep your retail installation separate.");
        if (ashita)
        {
            AddInstruction("2", "Choose Ashita",
                "On the welcome screen, press Use Ashita. That is the usual path for new players.",
                "If Ashita is not on this PC, we install a fresh Ashita v4 copy under Legendary.",
                "If you already have Ashita v4 or v3, you can use that folder instead. We only add what is missing. v4 is used when both are found.",
                "Controller: Ashita ignores FFXI Config. On Display, set Gamepad to Use my FFXI Config (or Xbox if you never opened Config).",
                "Display settings are per saved login. Pick the character at the top of Display. Custom is in the resolution list if you need an odd size. UI Scale enlarges menus on 4K without Windows zoom.");
            AddInstruction("3", "Let setup finish",
                "Press Set up Legendary if the Play tab asks for it.",
                "That installs Ashita (if needed), xiloader, XIPivot, overlay names, Augment Trade, and Augment Browser.",
                "Ashita reads Legendary names from the overlay. You do not need a separate names addon.");
            AddInstruction("4", "Update if files are waiting",
                "After setup, Play should say you are ready. If Update client files is showing a count, press it once.",
                "That writes the latest Legendary names and art into the overlay.",
                "When the label says Up to date, you can log in.");
            AddInstruction("5", "Save your login and press Play",
                "On the Play tab, enter a character label (any name you like), your account, and your password.",
                "Tick Save this login on this PC, then press Save login. It appears on the left with a play button.",
                "Press Play. The launcher starts Ashita on the Legendary boot profile and logs you into the server.");
        }
        else
        {
            AddInstruction("2", "Choose Rennetia",
                "On the welcome screen, press Use Rennetia.",
                "Install a fresh Legendary Rennetia if you are new. That copy lives under Legendary and gets our addons.",
                "Use the Rennetia I already have if you already play with GearSwap. Pick the folder that contains Rennetia.exe — we only add what is missing.");
            AddInstruction("3", "Let setup finish",
                "Press Set up Legendary if the Play tab asks for it. That installs xiloader, XIPivot, Legendary names, Augment Trade, and Augment Browser.",
                "A Rennetia window may open so Rennetia can download its own files. Wait until it finishes, then close Rennetia. The launcher continues.",
                "If that step times out, open Rennetia.exe once yourself, wait for the update, close it, then press Set up Legendary again.",
                "Controller: Rennetia already uses FFXI Config. Use Display → Gamepad if you want the stock Xbox map or to turn the pad off.",
                "On 4K, use Display → UI Scale (try 200%) instead of Windows zoom. Zooming the window desyncs the mouse.");
            AddInstruction("4", "Update if files are waiting",
                "After setup, Play should say you are ready. If Update client files is showing a count, press it once.",
                "That writes the latest Legendary names and art into the overlay.",
                "When the label says Up to date, you can log in.");
            AddInstruction("5", "Save your login and press Play",
                "On the Play tab, enter a character label (any name you like), your account, and your password.",
                "Tick Save this login on this PC, then press Save login. It appears on the left with a play button.",
                "Press Play. The launcher starts Rennetia on the Legendary profile and logs you into the server.");
        }
        // Steps 6 and 7 differ by client mainly in the command syntax shown for in-game addons.
        if (!ashita)
        {
            AddInstruction("6", "In game — addons",
                "Augment Trade: type  //at   or   //augmenttrade",
                "Augment Browser: type  //ab   — catalog, catalyst item, and farm. Warp sends !augwarp.",
                "GearSwap names: type  //legendary inject   then idle a few seconds. Check with  //legendary check Legendary Ring",
                "Setup already installs Legendary names. If GearSwap still shows the wrong ring, run inject again after you load GearSwap.");
            AddInstruction("7", "If you get stuck",
                "Black screen or frozen menu: select the saved login and press UNSTICK. That clears the session and sends the character to Lower Jeuno.",
                "Play is greyed out: read the reason shown. For a version or region problem, use Help → Copy Diagnostic Report. DAT updates cannot repair game registration or make a newer retail build compatible.",
                "Item names or Expert text look retail: press Update Legendary DATs, close the game, then log in again.",
                "If PlayOnline updated the game itself, contact support about a separate compatible copy. Updating Legendary DATs cannot reverse a retail game update.",
                "For an overlay warning, use the offered Fix action. If Play remains blocked, follow the displayed reason and send a diagnostic report.",
                "Want to edit scripts, add addons, or change XIPivot yourself? After you have played, tick I manage addons and overlays myself on Play or Settings. Play still installs Expert ability text, the Blue Mage cast addon, Expert stars, and PacketFlow.",
                "Still stuck? Join Discord: discord.gg/example");
        }
        else
        {
            AddInstruction("6", "In game — addons",
                "Augment Trade: type  /at   or   /augmenttrade",
                "Augment Browser: type  /ab   — catalog, catalyst item, and farm. Warp sends !augwarp.",
                "Reload after a launcher update:  /addon reload augment_trade   or   /addon reload augment_browser",
                "Legendary item names come from XIPivot. If a name looks wrong, press Update in the launcher and relog.");
            AddInstruction("7", "If you get stuck",
                "Black screen or frozen menu: select the saved login and press UNSTICK. That clears the session and sends the character to Lower Jeuno.",
                "Play is greyed out: read the reason shown. For a version or region problem, use Help → Copy Diagnostic Report. DAT updates cannot repair game registration or make a newer retail build compatible.",
                "Item names or Expert text look retail: press Update Legendary DATs, close the game, then log in again.",
                "If PlayOnline updated the game itself, contact support about a separate compatible copy. Updating Legendary DATs cannot reverse a retail game update.",
                "For an overlay warning, use the offered Fix action. If Play remains blocked, follow the displayed reason and send a diagnostic report.",
                "Want to edit scripts, add addons, or change XIPivot yourself? After you have played, tick I manage addons and overlays myself on Play or Settings. Play still installs Expert ability text, the Blue Mage cast addon, Expert stars, and PacketFlow.",
                "Still stuck? Join Discord: discord.gg/example");
        }
        // Both client branches end with the same optional step 8.
        AddOptionalOverlayInstructions();
    }
    private void AddOptionalOverlayInstructions()
    {
        AddInstruction("8", "Optional menus and textures",
            "XIView and FFXI-HD are optional. Open Settings → Folders and find Pivot overlays. Press Download beside the pack to visit its author's download page.",
            "After downloading the ZIP, close all game windows, tick the pack, and select its ZIP. The launcher installs the DATs and enables the pack. For a pack already ticked, use Install download or Reinstall download.",
            "Untick a pack to stop using it; its files are kept. Changes apply to the selected client on the next launch. Other packs and character settings are preserved.",
            "If you share this Ashita or Rennetia installation with retail or another server, its overlay choices are shared too. Use the separate Legendary setup for independent client folders.");
    }

    /// <summary>
    /// Lines that are blank or whitespace are dropped. The number column is 22 wide and each line
    /// is indented 22, so the text lines up under the title.
    /// </summary>
    private void AddInstruction(string number, string title, params string[] lines)
    {
        var card = new StackPanel { Margin = new Thickness(0, 0, 0, 22) };
        var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        head.Children.Add(new TextBlock
        {
            Text = number,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(0xD4, 0xB1, 0x5A)),
            Width = 22,
            VerticalAlignment = VerticalAlignment.Center
        });
        head.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = new System.Windows.Media.FontFamily("Georgia"),
            FontSize = 18
        });
        card.Children.Add(head);
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            card.Children.Add(new TextBlock
            {
                Text = line,
                Margin = new Thickness(22, 8, 0, 0),
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(0x9A, 0x92, 0x80)),
                TextWrapping = TextWrapping.Wrap
            });
        }
        InstructionsHost.Children.Add(card);
    }

    private void CopyDiagnosticReport_Click(object sender, RoutedEventArgs e)
    {
        // Any failure while building the report or writing to the clipboard is logged and shown in
        // the footer; no dialog appears.
        try
        {
            System.Windows.Clipboard.SetText(SupportReport.Create(_settings, _ready));
            SetFooter("Diagnostic report copied to the clipboard. Paste it into your message to Legendary support.");
        }
        catch (Exception ex)
        {
            App.Log("support-report", ex);
            SetFooter("Could not copy the diagnostic report: " + ex.Message);
        }
    }

    // ---- legendary addon ----

    private void EnsureLegendaryAddon()
    {
        // While the game looks running the addon is left alone. Failures are only logged and never
        // block the caller.
        if (OverlayHealth.GameLooksRunning()) return;
        try
        {
            _addons.EnsureLegendary(_settings.ClientKind, ClientPath());
        }
        catch (Exception ex)
        {
            App.Log("legendary-addon", ex);
        }
    }

    /// <summary>
    /// Same pattern as EnsureLegendaryAddon: skip while running, log any failure.
    /// </summary>
    private void EnsureExpertStarsAddon()
    {
        if (OverlayHealth.GameLooksRunning()) return;
        try
        {
            _addons.EnsureExpertStars(_settings.ClientKind, ClientPath());
        }
        catch (Exception ex)
        {
            App.Log("expertstars", ex);
        }
    }

    /// <summary>
    /// Installs the addon named "PacketFlow" with the same skip-and-log handling as the other
    /// Ensure helpers.
    /// </summary>
    private void EnsurePacketFlow()
    {
        if (OverlayHealth.GameLooksRunning()) return;
        try
        {
            _addons.Install(_settings.ClientKind, ClientPath(), "PacketFlow");
        }
        catch (Exception ex)
        {
            App.Log("packetflow", ex);
        }
    }

    /// <summary>
    /// Returns whether launching may go ahead. It returns true when the game already looks running,
    /// since nothing can be changed then.
    /// </summary>
    private async Task<bool> ApplyPendingClientFixesAsync()
    {
        if (OverlayHealth.GameLooksRunning()) return true;
        EnsureLegendaryAddon();
        // Unlike EnsureExpertStarsAddon, a failure here blocks the launch and explains why in the
        // footer.
        try { _addons.EnsureExpertStars(_settings.ClientKind, ClientPath()); }
        catch (Exception expertStarsError)
        {
            App.Log("expertstars-required", expertStarsError);
            SetFooter("ExpertStars is required: " + expertStarsError.Message);
            return false;
        }
        EnsurePacketFlow();
        var pivot = ResolvedPivot();
        // With no pivot, or one that does not match the current client, the overlay steps are
        // skipped and the launch is allowed.
        if (string.IsNullOrWhiteSpace(pivot) || !XiPivotService.MatchesClient(_settings.ClientKind, pivot))
            return true;
        // With HandsOff only the existing overlay folder is located; otherwise the Legendary
        // overlay is prepared first.
        var pivotOverlay = HandsOff
            ? XiPivotService.OverlayDirectory(_settings.ClientKind, pivot)
            : XiPivotService.PrepareLegendaryOverlay(_settings.ClientKind, pivot);
        // The ROM folder is created if missing so the update and transaction check below have a
        // target folder.
        Directory.CreateDirectory(Path.Combine(pivotOverlay, "ROM"));
        try
        {
            var feed = _lastFeed;
            // Files are installed only when the last fetched feed reported pending files; a null
            // feed or zero skips this.
            if (feed?.PendingFiles > 0)
            {
                SetFooter("Installing Legendary names and Expert ability text…");
                var result = await _updates.ApplyAsync(
                    _settings.UpdateUrl,
                    pivotOverlay,
                    overlay: true,
                    new Progress<string>(SetFooter));
                // The installed version is recorded only when the feed has a manifest, so nothing
                // is recorded without one.
                if (feed.Manifest != null)
                {
                    _settings.LastInstalledVersion = feed.Manifest.Version;
                    SaveSettings();
                }
                if (!string.IsNullOrWhiteSpace(result))
                    SetFooter(result);
            }
        }
        catch (Exception ex)
        {
            App.Log("play-dat", ex);
            // launch still useful if DAT already matched meta
        }
        // A leftover transaction in the overlay blocks the launch even after an update attempt
        // that succeeded.
        if (UpdateTransaction.Pending(pivotOverlay))
        {
            SetFooter("An interrupted update needs recovery. Close game windows and press Update before playing.");
            return false;
        }
        // The early-DAT step runs only for Rennetia, matched here ignoring case; every other
        // client is allowed at this point.
        if (!_settings.ClientKind.Equals("Rennetia", StringComparison.OrdinalIgnoreCase))
            return true;
        try
        {
            var result = await EarlyDatService.EnsureInstalledAsync(
                _settings.ClientKind,
                _settings.FfxiPath,
                pivotOverlay,
                new Progress<string>(SetFooter));
            if (!string.IsNullOrWhiteSpace(result))
                SetFooter(result);
        }
        catch (Exception ex)
        {
            // A failure here is logged, shown as a warning and blocks the launch.
            App.Log("early-dat", ex);
            MessageBox.Show(ex.Message, "Legendary Expert DAT",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        return true;
    }

    private void EnsureRequiredAddons()
    {
        if (OverlayHealth.GameLooksRunning()) return;
        try
        {
            // Only notes that start with "Installed " or "Updated " are kept, so the footer speaks
            // only of real changes.
            var added = _addons.EnsureRequired(_settings.ClientKind, ClientPath())
                .Where(n => n.StartsWith("Installed ", StringComparison.Ordinal)
                            || n.StartsWith("Updated ", StringComparison.Ordinal))
                .ToList();
            if (added.Count > 0)
            {
                // The reload command differs by client, for example //lua for Rennetia and /addon
                // otherwise.
                var reload = _settings.ClientKind == "Rennetia"
                    ? " Reload in game: //lua reload augment_trade"
                    : " Reload in game: /addon reload augment_trade";
                Footer.Text = string.Join(" ", added) + reload;
            }
        }
        catch (Exception ex)
        {
            App.Log("required-addons", ex);
        }
    }

    private void RetireRemovedAddons()
    {
        if (OverlayHealth.GameLooksRunning()) return;
        // Failures are only logged, and the helper skips the work while the game looks running.
        try { _addons.RetireExpertStars(_settings.ClientKind, ClientPath()); }
        catch (Exception ex) { App.Log("retire-removed-addons", ex); }
    }

    // ---- other addons ----

    private void RefreshAddons_Click(object sender, RoutedEventArgs e) => RefreshAddons();

    private void RefreshAddons()
    {
        try
        {
            // The rows are kept in _addonRows so the filter and search can run again without
            // reading the catalog again.
            _addonRows = _addons.List(_settings.ClientKind, ClientPath()).ToList();
            // The current filter is remembered by name before the combo is rebuilt, and it falls
            // back to "All" when nothing was selected.
            var selected = AddonFilterBox.SelectedItem as string ?? "All";
            AddonFilterBox.Items.Clear();
            AddonFilterBox.Items.Add("All");
            AddonFilterBox.Items.Add("Recommended");
            AddonFilterBox.Items.Add("Load on play");
            AddonFilterBox.Items.Add("Already on this PC");
            AddonFilterBox.Items.Add("Not installed");
            AddonFilterBox.Items.Add("Already installed");
            // The fixed filters come first, then each category once, in sorted order.
            foreach (var category in _addonRows.Select(r => r.Category).Distinct().OrderBy(x => x))
                AddonFilterBox.Items.Add(category);
            SelectCombo(AddonFilterBox, selected);
            ApplyAddonFilter();
        }
        catch (Exception ex)
        {
            App.Log("addons", ex);
            // On failure the list is emptied so rows from an earlier client are not left showing.
            AddonsList.ItemsSource = Array.Empty<AddonRow>();
            if (AddonsFooter != null) AddonsFooter.Text = "Could not load the catalog: " + ex.Message;
        }
    }

    /// <summary>
    /// Typing in the search box and changing the filter both apply the filter again over the stored
    /// rows.
    /// </summary>
    private void AddonSearch_Changed(object sender, TextChangedEventArgs e) => ApplyAddonFilter();
    private void AddonFilter_Changed(object sender, SelectionChangedEventArgs e) => ApplyAddonFilter();
}

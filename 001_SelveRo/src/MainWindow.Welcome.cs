/*
 * Handles the main window's startup, the first-run welcome screen and the choice of game client.
 * The constructor loads saved settings, fills blank folder paths, copies everything into the
 * controls and then shows either the welcome view or the hub. ApplySettingsToUi copies settings
 * into the controls and CollectSettings reads them back; Persist runs collect, save and path
 * refresh in that order. A click on a client card goes through BeginClientChoice, sometimes an
 * extra overlay dialog, and ends in FinishClientChoiceAsync. Where ManagedClient.SetupAvailable is
 * checked, a true value takes a separate branch that skips the addon and overlay patching.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SelveRo.Models;
using SelveRo.Services;

namespace SelveRo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set to true only when the whole constructor try block finishes. It stays false if loading
    /// settings or wiring the handlers throws.
    /// </summary>
    public bool StartupSucceeded { get; private set; }

    /// <summary>
    /// When true, hub startup runs only the three narrower Ensure calls instead of
    /// EnsureRequiredAddons, and it skips the equip patching.
    /// </summary>
    private bool HandsOff => _settings.ManageMyOwnClient;

    /// <summary>
    /// Runs the action inline on the UI thread. From any other thread it uses a blocking Invoke, so
    /// the caller waits until the action has run.
    /// </summary>
    private void OnUi(Action action)
    {
        if (Dispatcher.CheckAccess())
            action();
        else
            Dispatcher.Invoke(action);
    }

    /// <summary>
    /// Can be called from background work because it goes through OnUi. The null check skips the
    /// update when no Footer element is present.
    /// </summary>
    private void SetFooter(string text)
    {
        OnUi(() =>
        {
            if (Footer != null)
                Footer.Text = text;
        });
    }
    private readonly SettingsStore _store = new();
    private readonly UpdateService _updates = new();
    private readonly AddonService _addons = new();
    private readonly AddonCatalog _catalog = new();
    private readonly PortalClient _portal = new();
    private readonly LauncherUpdateService _launcherUpdates = new();
    private readonly ClientSetupService _setup = new();
    /// <summary>
    /// Starts as an empty list rather than null, so readers need no null check.
    /// </summary>
    private IReadOnlyList<PortalCharacterRow> _portalChars = Array.Empty<PortalCharacterRow>();
    private string _tab = "";
    private string _settingsPart = "folders";
    private bool _newLoginOpen = true;
    /// <summary>
    /// Assigned in the constructor. The catch path puts in a default object so that later handlers
    /// never see null.
    /// </summary>
    private AppSettings _settings = null!;
    private List<AddonRow> _addonRows = new();
    private ClientReadyStatus _ready = new();
    private UpdateCheckResult? _lastFeed;
    private LauncherFeed? _launcherFeed;
    private bool _busy;
    private bool _refreshingOverlays;
    private bool _healthSkip;
    private bool _crashPrompt;
    private CancellationTokenSource? _gameWatch;
    /// <summary>
    /// True while SyncManageClientBoxes sets IsChecked in code, so ManageClient_Changed can ignore
    /// those changes.
    /// </summary>
    private bool _syncingManageClient;
    private string _choiceKind = "";
    private CancellationTokenSource? _setupCancellation;
    private CancellationTokenSource? _overlayCancellation;
    /// <summary>
    /// While true, SaveSettings writes nothing to the store.
    /// </summary>
    private bool _clientChoiceInProgress;
    private bool _lastSetupSucceeded;

    private readonly ThemeMusic _theme = new();
    private readonly UiSounds _ui = new();
    /// <summary>
    /// Fires every 15 seconds. The Tick handler repaints the clock each time and refreshes portal
    /// status every second tick.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(15) };
    private readonly List<CheckBox> _overlayBoxes = new();
    private HealthReport _health = new();
    private int _portalTicks;
    private int _selectedCharId;
    private bool _graphicsReady;
    private string? _selectedLoginId;
    private string _testServerLogin = "";
    private bool _testServerOn;
    private string _displayLoginId = "";

    public MainWindow()
    {
        InitializeComponent();
        Title = "SelveRo";
        try
        {
            _settings = _store.Load();
            // Blank paths are filled before ApplySettingsToUi runs, so the boxes already show the
            // detected folders when the view is chosen.
            AutoDetectIfNeeded();
            MigrateLegacyLogin();
            ApplySettingsToUi();
            ShowStartView();
            Activated += (_, _) => _theme.SetForeground(true);
            Deactivated += (_, _) => _theme.SetForeground(false);
            // Cancels the pending work tokens and stops the timer and audio, so nothing keeps
            // running after the window closes.
            Closed += (_, _) =>
            {
                _setupCancellation?.Cancel();
                _gameWatch?.Cancel();
                _gameWatch?.Dispose();
                _clock.Stop();
                _theme.Stop();
                _ui.Stop();
            };
            // The counter only advances while the hub is visible. For example, ticks at 15, 30, 45
            // and 60 seconds with the hub shown give counts 1 to 4, and the refresh runs at 2 and
            // 4, which is once every 30 seconds.
            _clock.Tick += async (_, _) =>
            {
                PaintClock();
                if (!HubView.IsVisible) return;
                _portalTicks++;
                if (_portalTicks % 2 == 0)
                    await RefreshPortalStatusAsync();
            };
            // Audio, sounds and the timer start only after the window has loaded. Any exception is
            // logged under "loaded" and swallowed, so the window stays open.
            Loaded += async (_, _) =>
            {
                try
                {
                    _theme.Attach(_settings.MusicMuted, _settings.MusicVolume);
                    _ui.Attach(this);
                    PaintMusicButton();
                    PaintClock();
                    PaintLauncherVersion();
                    _clock.Start();
                    if (!string.IsNullOrWhiteSpace(_store.RecoveryNotice))
                        MessageBox.Show(_store.RecoveryNotice, "Saved settings recovery", MessageBoxButton.OK, MessageBoxImage.Information);
                    RefreshDetectLabels();
                    // Only needed if the hub was already chosen at startup. When setup is not
                    // available, the hands-off setting picks between the full addon ensure and the
                    // three narrower calls. When setup is available, none of these calls run here.
                    if (HubView.IsVisible)
                    {
                        if (!ManagedClient.SetupAvailable && !HandsOff)
                            EnsureRequiredAddons();
                        else if (!ManagedClient.SetupAvailable)
                        {
                            EnsureLegendaryAddon();
                            EnsureExpertStarsAddon();
                            EnsurePacketFlow();
                        }
                        // The four refreshes are awaited one after another, so each starts after
                        // the previous one ends.
                        await RefreshUpdateStatusAsync();
                        await RefreshLauncherUpdateAsync(applyIfReady: true);
                        RefreshAddons();
                        await RefreshPortalAsync();
                    }
                }
                catch (Exception loadEx)
                {
                    App.Log("loaded", loadEx);
                }
            };
            // Reached only after every handler is attached. Any earlier throw skips this line and
            // goes to the fatal path.
            StartupSucceeded = true;
        }
        catch (Exception ex)
        {
            // _settings is still null if Load threw. A default object lets ShowWelcome read
            // RememberClient without failing.
            _settings ??= new AppSettings();
            App.Log("mainwindow", ex);
            // Its own try block means a failure to show the welcome view is logged and does not
            // stop the fatal dialog from being queued.
            try { ShowWelcome(); } catch (Exception welcomeEx) { App.Log("welcome", welcomeEx); }
            // BeginInvoke queues the fatal dialog to run after the constructor returns, instead of
            // showing it while the window is still being built.
            Dispatcher.BeginInvoke(() => App.ShowFatal(ex));
        }
    }

    private void ShowStartView()
    {
        // All three must hold to go to the hub. For example, WelcomeSeen and RememberClient both
        // true but ClientKind empty still shows the welcome view.
        var clientChosen = _settings.ClientKind is "Ashita" or "Rennetia";
        if (_settings.WelcomeSeen && _settings.RememberClient && clientChosen)
            ShowHub();
        else
            ShowWelcome();
    }

    private void ShowWelcome()
    {
        WelcomeView.Visibility = Visibility.Visible;
        HubView.Visibility = Visibility.Collapsed;
        RememberClientBox.IsChecked = _settings.RememberClient;
        // Refreshes the labels so the cards reflect the paths that are currently stored.
        RefreshDetectLabels();
    }

    private void ShowHub()
    {
        ApplyHubChrome();
        ApplySettingsToUi();
        // Removed addons are retired only when setup is not available.
        if (!ManagedClient.SetupAvailable)
            RetireRemovedAddons();
        SelectTab("play");
        HubView.Visibility = Visibility.Visible;
        WelcomeView.Visibility = Visibility.Collapsed;
        // When setup is available, the method returns after starting the portal and launcher
        // refreshes, skipping all overlay and addon work below.
        if (ManagedClient.SetupAvailable)
        {
            RefreshPortalAsync();
            // Fire-and-forget: the task is discarded and not awaited, so the hub appears before
            // the update check ends.
            _ = RefreshLauncherUpdateAsync(applyIfReady: true);
            return;
        }
        // With a resolved pivot and the game not running, the patch targets the overlay directory,
        // and patchAddons is false when hands-off. Without a pivot, the equip patches run only
        // when not hands-off. If the game looks like it is running, neither branch writes
        // anything.
        var overlayPivot = ResolvedPivot();
        if (overlayPivot != null && !OverlayHealth.GameLooksRunning())
        {
            ItemDatGuard.ApplyAfterOverlayWrite(
                _settings.ClientKind, _settings.FfxiPath, ClientPath(),
                XiPivotService.OverlayDirectory(_settings.ClientKind, overlayPivot), patchAddons: !HandsOff);
        }
        else if (!HandsOff && !OverlayHealth.GameLooksRunning())
        {
            ItemDatGuard.PatchEquipViewer(_settings.ClientKind, ClientPath());
            ItemDatGuard.PatchEquipMon(_settings.ClientKind, ClientPath());
        }

        if (!HandsOff)
            EnsureRequiredAddons();
        else
        {
            EnsureLegendaryAddon();
            EnsureExpertStarsAddon();
            EnsurePacketFlow();
        }
        RefreshPortalAsync();
        _ = RefreshLauncherUpdateAsync(applyIfReady: true);
    }

    private void ApplyHubChrome()
    {
        // Any ClientKind other than "Rennetia", including an empty one, gets the Ashita wording
        // taken from the Ashita folder.
        var isRennetia = _settings.ClientKind == "Rennetia";
        var ashitaVersionLabel = PathFinder.AshitaLabel(_settings.AshitaPath);
        HubEyebrow.Text = isRennetia ? "RENNETIA" : ashitaVersionLabel.ToUpperInvariant();
        HubTitle.Text = isRennetia ? "Rennetia" : ashitaVersionLabel;
        ClientPathLabel.Text = isRennetia ? "RENNETIA" : ashitaVersionLabel.ToUpperInvariant();

        XiPivotRow.Visibility = Visibility.Visible;

        AddonsIntro.Text = isRennetia
            ? "Set up Legendary on Play installs XIPivot, names, Augment Trade, and Augment Browser. GearSwap is optional here."
            : "Set up Legendary on Play installs XIPivot, overlay names, Augment Trade, and Augment Browser. Other addons stay here.";
        GraphicsHint.Text = $"These options apply to {(isRennetia ? "Rennetia" : ashitaVersionLabel)}. Close the game and launch again to see your changes.";

        if (PlayClientLine != null)
            PlayClientLine.Text = isRennetia ? "Rennetia" : ashitaVersionLabel;

        BuildInstructions();
        RefreshGamepadHint();
    }

    private void ApplySettingsToUi()
    {
        FfxiPathBox.Text = _settings.FfxiPath;
        // A single box serves both clients, so it shows whichever path matches the current kind.
        ClientPathBox.Text = _settings.ClientKind == "Rennetia" ? _settings.RennetiaPath : _settings.AshitaPath;
        XiPivotPathBox.Text = _settings.XiPivotPath;
        CharBox.Text = _settings.CharacterLabel;
        UserBox.Text = _settings.Username;
        // A blank host only changes what the box shows. _settings.ServerHost picks up the fallback
        // when CollectSettings reads the box back.
        ServerBox.Text = string.IsNullOrWhiteSpace(_settings.ServerHost) ? "203.0.113.10" : _settings.ServerHost;
        RememberBox.IsChecked = _settings.RememberPassword;
        SyncManageClientBoxes();
        // The stored password is unprotected and shown only when Remember is on.
        if (_settings.RememberPassword)
            SetPassword(SettingsStore.Unprotect(_settings.PasswordProtected));
        HydrateActiveLogin();
        RefreshSavedLogins();
        // These defaults change _settings in memory but are not saved here. CollectSettings
        // repeats them so a save never writes blank values.
        if (NeedsDefaultUpdateSource(_settings.UpdateUrl))
            _settings.UpdateUrl = DefaultUpdateSource();
        if (string.IsNullOrWhiteSpace(_settings.PortalUrl))
            _settings.PortalUrl = "https://portal.game-server.example";
        if (string.IsNullOrWhiteSpace(_settings.LauncherUpdateUrl))
            _settings.LauncherUpdateUrl = "https://portal.game-server.example/launcher";
        if (string.IsNullOrWhiteSpace(_settings.LauncherUpdateKey))
            _settings.LauncherUpdateKey = "selvero-feed";
        RefreshSetupPaths();
    }

    private void CollectSettings()
    {
        _settings.FfxiPath = FfxiPathBox.Text.Trim();
        // The path box is written only to the field for the current kind. With any other
        // ClientKind, including an empty one, neither the client path nor XiPivotPath is read
        // back.
        if (_settings.ClientKind == "Rennetia")
        {
            _settings.RennetiaPath = ClientPathBox.Text.Trim();
            _settings.XiPivotPath = XiPivotPathBox.Text.Trim();
        }
        else if (_settings.ClientKind == "Ashita")
        {
            var typed = ClientPathBox.Text.Trim();
            // The typed folder is reduced to the Ashita root where one can be found. If
            // ResolveAshitaRoot returns null, the text is kept as typed.
            _settings.AshitaPath = PathFinder.ResolveAshitaRoot(typed) ?? typed;
            _settings.XiPivotPath = XiPivotPathBox.Text.Trim();
        }

        _settings.Username = UserBox.Text.Trim();
        _settings.CharacterLabel = CharBox.Text.Trim();
        _settings.ServerHost = ServerBox.Text.Trim();
        CollectGraphics();
        _settings.RememberPassword = RememberBox.IsChecked == true;
        _settings.RememberClient = RememberClientBox.IsChecked == true;
        // The settings-page box takes priority. The play-page box is used only when the settings
        // one does not exist.
        if (SettingsManageClientBox != null)
            _settings.ManageMyOwnClient = SettingsManageClientBox.IsChecked == true;
        else if (ManageClientBox != null)
            _settings.ManageMyOwnClient = ManageClientBox.IsChecked == true;
        // With Remember off, the protected value is set to an empty string, so no password stays
        // in the saved settings.
        _settings.PasswordProtected = _settings.RememberPassword ? SettingsStore.Protect(CurrentPassword()) : "";

        if (NeedsDefaultUpdateSource(_settings.UpdateUrl))
            _settings.UpdateUrl = DefaultUpdateSource();
        if (string.IsNullOrWhiteSpace(_settings.PortalUrl))
            _settings.PortalUrl = "https://portal.game-server.example";
        if (string.IsNullOrWhiteSpace(_settings.LauncherUpdateUrl))
            _settings.LauncherUpdateUrl = "https://portal.game-server.example/launcher";
        if (string.IsNullOrWhiteSpace(_settings.LauncherUpdateKey))
            _settings.LauncherUpdateKey = "selvero-feed";
    }

    private void SaveSettings()
    {
        // Any change made during a client choice stays in memory until a later save.
        if (!_clientChoiceInProgress)
            _store.Save(_settings);
    }

    private void Persist()
    {
        // Collecting comes first so that the save writes the current contents of the boxes, and
        // the setup paths are refreshed from the values just saved.
        CollectSettings();
        SaveSettings();
        RefreshSetupPaths();
    }

    /// <summary>Browse beside a Settings → Folders box: Tag is the box, ToolTip the dialog title.</summary>
    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must be the target TextBox. Otherwise the click does nothing.
        if (sender is not FrameworkElement { Tag: TextBox box } button)
            return;
        var picked = PickFolder(button.ToolTip as string ?? "Select a folder");
        // A cancelled dialog leaves both the box and the settings unchanged.
        if (picked == null)
            return;
        box.Text = picked;
        Persist();
    }

    private void SyncManageClientBoxes()
    {
        // Setting the flag before changing IsChecked stops ManageClient_Changed from treating
        // these changes as user input. The finally block clears it even if an exception is thrown.
        _syncingManageClient = true;
        try
        {
            if (ManageClientBox != null)
            {
                ManageClientBox.IsChecked = _settings.ManageMyOwnClient;
                // The play-page box is hidden, and the settings box is disabled, until the client
                // can play or has played before.
                ManageClientBox.Visibility = (_ready.CanPlay || _settings.HasPlayed)
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            if (SettingsManageClientBox != null)
            {
                SettingsManageClientBox.IsChecked = _settings.ManageMyOwnClient;
                SettingsManageClientBox.IsEnabled = _ready.CanPlay || _settings.HasPlayed;
            }
        }
        finally
        {
            _syncingManageClient = false;
        }
    }

    /// <summary>
    /// Saves only this flag without calling CollectSettings, so other unsaved box edits are not
    /// written here. It then syncs the other checkbox, reapplies the play gate with the last feed
    /// result, and refreshes overlays unless a task is busy.
    /// </summary>
    private void ManageClient_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncingManageClient)
            return;
        var on = sender is CheckBox cb && cb.IsChecked == true;
        _settings.ManageMyOwnClient = on;
        SaveSettings();
        SyncManageClientBoxes();
        ApplyPlayGate(_lastFeed);
        if (!_busy)
            RefreshPivotOverlays();
        SetFooter(on
            ? "Your addons and XIPivot will not be rewritten. Play still launches. Update still writes Legendary DAT files when we ship them."
            : "Auto-fix is on again. Play can restore Legendary files if something looks wrong.");
    }

    private void AutoDetectIfNeeded()
    {
        // When setup is available, paths come from the managed layout under the app's base
        // directory, and the search below is skipped.
        if (ManagedClient.SetupAvailable)
        {
            ManagedSetupService.SelectLocalPaths(_settings, AppContext.BaseDirectory, ManagedClient.Current());
            return;
        }
        // Only blank fields are searched. A null result stores an empty string, so the search runs
        // again on the next start.
        if (string.IsNullOrWhiteSpace(_settings.FfxiPath))
            _settings.FfxiPath = PathFinder.FindFfxi() ?? "";
        if (string.IsNullOrWhiteSpace(_settings.AshitaPath))
            _settings.AshitaPath = PathFinder.FindAshita() ?? "";
        if (string.IsNullOrWhiteSpace(_settings.RennetiaPath))
            _settings.RennetiaPath = PathFinder.FindRennetia() ?? "";
        if (string.IsNullOrWhiteSpace(_settings.XiPivotPath))
        {
            // A blank kind searches with the Rennetia settings. For example, ClientKind "" uses
            // RennetiaPath to look for XIPivot.
            var kind = string.IsNullOrWhiteSpace(_settings.ClientKind) ? "Rennetia" : _settings.ClientKind;
            var clientPath = kind == "Ashita" ? _settings.AshitaPath : _settings.RennetiaPath;
            _settings.XiPivotPath = XiPivotService.Find(kind, clientPath) ?? "";
        }
    }

    private void RefreshDetectLabels()
    {
        AshitaDetectLabel.Text = ManagedClient.SetupAvailable
            ? "Included · separate Ashita setup"
            : string.IsNullOrWhiteSpace(_settings.AshitaPath)
                ? "Not found yet — we will install a fresh Ashita v4 copy."
                : "Found  ·  " + PathFinder.AshitaLabel(_settings.AshitaPath) + "  ·  " + _settings.AshitaPath;
        // The color depends only on whether the path is blank, even when the text shows the
        // setup-available wording.
        AshitaDetectLabel.Foreground = BrushFor(_settings.AshitaPath);

        RennetiaDetectLabel.Text = ManagedClient.SetupAvailable
            ? "Included · separate Rennetia setup"
            : string.IsNullOrWhiteSpace(_settings.RennetiaPath)
                ? "Not found yet — we can install a fresh copy."
                : "Found  ·  " + _settings.RennetiaPath;
        RennetiaDetectLabel.Foreground = BrushFor(_settings.RennetiaPath);

        WelcomeFfxiLabel.Text = ManagedClient.SetupAvailable
            ? "Setup downloads a separate September game copy: about 14.7 GB. Allow at least 32 GB free."
            : string.IsNullOrWhiteSpace(_settings.FfxiPath)
                ? "FINAL FANTASY XI was not detected. You can set that folder on the next screen."
                : "FINAL FANTASY XI  ·  " + _settings.FfxiPath;

        SettingsIntro.Text = ManagedClient.SetupAvailable
            ? "Setup chooses the separate game and client folders automatically. Use Display to choose your resolution and window mode."
            : "New players need a compatible game copy first. These folders select the existing installation used by this launcher.";
        SettingsSetupDescription.Text = ManagedClient.SetupAvailable
            ? "Download, resume, or repair the separate Legendary game copy and your chosen client. Retail and other server installs stay separate."
            : "This does the same job as Set up Legendary on Play — client, XIPivot, names, and addons. The Install buttons below are only if you want to redo one piece.";
        SettingsSetupButton.Content = ManagedClient.SetupAvailable ? "SET UP / REPAIR LEGENDARY" : "SET UP LEGENDARY";
    }

    /// <summary>
    /// Gives one fixed color for a blank path and another for a set path, with a new brush on each
    /// call.
    /// </summary>
    private static Brush BrushFor(string path) =>
        string.IsNullOrWhiteSpace(path) ? new SolidColorBrush(Color.FromRgb(154, 146, 128)) : new SolidColorBrush(Color.FromRgb(125, 154, 108));

    private void ChooseAshita_Click(object sender, RoutedEventArgs e) => BeginClientChoice("Ashita");
    private void ChooseRennetia_Click(object sender, RoutedEventArgs e) => BeginClientChoice("Rennetia");

    private void ChooseAshita_Card(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clicks that started on a Button inside the card are ignored here, so a card button does
        // not also start the choice from this handler.
        if (e.OriginalSource is Button) return;
        BeginClientChoice("Ashita");
    }

    private void ChooseRennetia_Card(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.OriginalSource is Button) return;
        BeginClientChoice("Rennetia");
    }

    private void WelcomeGuide_Click(object sender, RoutedEventArgs e)
    {
        // The guide opens in the hub only after a client kind has been saved. Otherwise a message
        // asks the user to pick one.
        if (_settings.ClientKind is "Ashita" or "Rennetia")
        {
            ShowHub();
            SelectTab("instructions");
            return;
        }
        MessageBox.Show("Pick Ashita or Rennetia first. Help lives in the hub after that.", "Legendary", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BeginClientChoice(string kind)
    {
        // When setup is available, the choice goes straight to a fresh install, with no dialog and
        // no folder detection.
        if (ManagedClient.SetupAvailable)
        {
            _choiceKind = kind;
            _ = FinishClientChoiceAsync(fresh: true);
            return;
        }
        _choiceKind = kind;
        var found = kind == "Rennetia" ? PathFinder.FindRennetia() : PathFinder.FindAshita();
        // A folder found by detection takes priority over the saved path.
        var current = found ?? (kind == "Rennetia" ? _settings.RennetiaPath : _settings.AshitaPath);

        // Only Ashita skips the dialog when no usable folder exists. Rennetia always shows the
        // fresh-or-existing dialog.
        if (kind == "Ashita" && (string.IsNullOrWhiteSpace(current) || !PathFinder.LooksLikeAshita(current)))
        {
            // No existing Ashita (v3 or v4) — go straight to a fresh install.
            _ = FinishClientChoiceAsync(fresh: true);
            return;
        }

        ClientChoiceTitle.Text = kind == "Rennetia" ? "How should we set up Rennetia?" : "How should we set up Ashita?";
        ClientChoiceBody.Text = kind == "Rennetia"
            ? "A fresh install lives under Legendary and gets XIPivot, names, and addons. Use your existing folder if you already play with Rennetia — we only fill what is missing."
            : "A fresh install lives under Legendary. Use your existing Ashita folder if you already have one — we only fill what is missing.";
        ClientChoiceFresh.Content = kind == "Rennetia" ? "INSTALL A FRESH LEGENDARY RENNETIA" : "INSTALL A FRESH LEGENDARY ASHITA";
        ClientChoiceExisting.Content = kind == "Rennetia" ? "USE THE RENNETIA I ALREADY HAVE" : "USE THE ASHITA I ALREADY HAVE";
        ClientChoiceOverlay.Visibility = Visibility.Visible;
    }

    private void ClientChoiceBack_Click(object sender, RoutedEventArgs e) =>
        ClientChoiceOverlay.Visibility = Visibility.Collapsed;

    private void ClientChoiceFresh_Click(object sender, RoutedEventArgs e) => _ = FinishClientChoiceAsync(fresh: true);

    private void ClientChoiceExisting_Click(object sender, RoutedEventArgs e)
    {
        // Detection runs again, and the saved path is the fallback if nothing is found.
        var current = _choiceKind == "Rennetia" ? PathFinder.FindRennetia() : PathFinder.FindAshita();
        current ??= _choiceKind == "Rennetia" ? _settings.RennetiaPath : _settings.AshitaPath;
        if (string.IsNullOrWhiteSpace(current) || !PathFinder.LooksLikeClient(_choiceKind, current))
        {
            var picked = PickFolder(_choiceKind == "Rennetia" ? "Select your Rennetia folder" : "Select your Ashita folder");
            if (picked == null)
                return;
            // A folder picked for Ashita is reduced to its root, which can be null and then fails
            // the check below.
            if (_choiceKind == "Ashita")
                picked = PathFinder.ResolveAshitaRoot(picked);
            if (picked == null || !PathFinder.LooksLikeClient(_choiceKind, picked))
            {
                MessageBox.Show(_choiceKind == "Rennetia"
                        ? "That folder does not contain Rennetia.exe."
                        : "That folder does not look like Ashita. Pick the folder that contains Ashita-cli.exe (v4) or injector.exe (v3).",
                    "Legendary", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            current = picked;
        }
        // Reached only with a path that passed LooksLikeClient, either detected, saved or picked.
        _ = FinishClientChoiceAsync(fresh: false, current);
    }
}

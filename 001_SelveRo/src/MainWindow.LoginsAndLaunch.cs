/*
 * Saves, lists, selects and launches game logins for the main window, and runs the launcher's own
 * update check. Typed credentials go into _settings.Logins with the latest save first, and
 * RefreshSavedLogins rebuilds the filtered row list from it, expanding an account into one row per
 * portal character when that account is the one signed in to the portal. Picking a row copies its
 * values back into the form. Play passes through PrepareToPlayAsync (readiness, pending client
 * fixes, overlay health) before LaunchAccountAsync resolves the boot loader, applies graphics and
 * hands off to LaunchService. The test-server toggle keeps _testServerOn and _testServerLogin,
 * which the launch path checks again after its awaits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using SelveRo.Models;
using SelveRo.Services;
using MessageBox = System.Windows.MessageBox;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;

namespace SelveRo;

public partial class MainWindow
{
    /// <summary>
    /// Returns false only when the account or password is blank, and silent suppresses the dialog
    /// in that case; otherwise the matching entry is updated or a new one is created, its password
    /// stored through SettingsStore.Protect, and the list is saved and repainted. Example: account
    /// "Bob" with an empty character box saves under label "Bob".
    /// </summary>
    private bool TrySaveCurrentLogin(bool silent)
    {
        var user = UserBox.Text.Trim();
        var pass = CurrentPassword();
        var label = CharBox.Text.Trim();
        // From here the label is never blank, because an empty character name falls back to the
        // account name.
        if (string.IsNullOrWhiteSpace(label)) label = user;
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
        {
            if (!silent)
                MessageBox.Show("Enter a character name, account, and password to save this login.", "Legendary",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        // Looks first for the same account with the same label, ignoring case. The second lookup
        // reuses an entry whose label was still the account name, so naming a character for an
        // account first saved without one updates that entry instead of adding a second one.
        var existing = _settings.Logins.FirstOrDefault(x =>
            x.Username.Equals(user, StringComparison.OrdinalIgnoreCase) &&
            (string.IsNullOrWhiteSpace(label) || x.Label.Equals(label, StringComparison.OrdinalIgnoreCase)));
        existing ??= _settings.Logins.FirstOrDefault(x =>
            x.Username.Equals(user, StringComparison.OrdinalIgnoreCase) &&
            x.Label.Equals(user, StringComparison.OrdinalIgnoreCase));
        // A new entry is added to the list only when neither lookup found one.
        existing ??= new SavedLogin();
        if (!_settings.Logins.Contains(existing)) _settings.Logins.Add(existing);
        existing.Label = label;
        existing.Username = user;
        existing.PasswordProtected = SettingsStore.Protect(pass);
        // A ScreenWidth of zero or less marks a login with no display choices yet, so it gets the
        // values resolved for the current display target. Display choices that a login already has
        // are left untouched by a save.
        if (existing.ScreenWidth <= 0)
        {
            var d = DisplaySettings.Resolve(_settings, DisplayTarget());
            existing.ScreenWidth = d.Width;
            existing.ScreenHeight = d.Height;
            existing.WindowMode = d.WindowMode;
            existing.GraphicsQuality = d.GraphicsQuality;
            existing.GamepadMode = d.GamepadMode;
            existing.UiScalePercent = d.UiScalePercent;
        }

        // Removing and then inserting at index 0 puts the login just saved at the top, and list
        // order is the order rows are shown in.
        _settings.Logins.Remove(existing);
        _settings.Logins.Insert(0, existing);
        SaveSettings();
        RefreshSavedLogins();
        return true;
    }

    private void RefreshSavedLogins()
    {
        // Touches controls, so a call from a background continuation is re-run on the UI thread
        // and the background call returns.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(RefreshSavedLogins);
            return;
        }

        // Settings may load with a null list; treating it as empty keeps the loop below from
        // failing.
        _settings.Logins ??= [];
        var query = (LoginSearchBox?.Text ?? "").Trim();
        var rows = new List<SavedLoginRow>();
        // Tracks accounts already expanded into character rows. When several saved logins share
        // one account, only the first adds the character rows, and the later ones add nothing
        // because the else-if test fails for them.
        var coveredAccounts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var login in _settings.Logins.Where(x => !string.IsNullOrWhiteSpace(x.Username)))
        {
            var label = string.IsNullOrWhiteSpace(login.Label) ? login.Username : login.Label;
            var chars = CharactersForAccount(login.Username);
            // Example: two saved logins for signed-in account A with characters X and Y give rows
            // X and Y once. An account that is not signed in gets no characters and one row under
            // its label.
            if (chars.Count > 0 && coveredAccounts.Add(login.Username))
            {
                foreach (var character in chars)
                    rows.Add(LoginRow(login, character.Name, character));
            }
            else if (!coveredAccounts.Contains(login.Username))
            {
                rows.Add(LoginRow(login, label, MatchCharacter(label, chars)));
            }
        }

        // The search matches label, account, job line and zone line without case. The heading
        // count uses the unfiltered rows, so it shows the total saved rather than the number of
        // matches.
        var shown = rows.Where(x =>
                string.IsNullOrWhiteSpace(query) ||
                x.Label.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                x.Account.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                x.JobLine.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                x.ZoneLine.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ToList();
        SavedLoginsList.ItemsSource = shown;
        if (SavedLoginsHeading != null)
            SavedLoginsHeading.Text = rows.Count == 0 ? "SAVED LOGINS" : $"SAVED LOGINS ({rows.Count})";
        if (LoginSearchHint != null)
            LoginSearchHint.Visibility = string.IsNullOrWhiteSpace(LoginSearchBox?.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
        // With nothing saved, the new-login form is forced open so there is always a way to add
        // one.
        if (rows.Count == 0)
        {
            NoLoginsLabel.Text = "Save a login on the right. It will show here with a play button.";
            NoLoginsLabel.Visibility = Visibility.Visible;
            _newLoginOpen = true;
        }
        else if (shown.Count == 0)
        {
            NoLoginsLabel.Text = "No saved logins match that search.";
            NoLoginsLabel.Visibility = Visibility.Visible;
        }
        else
        {
            NoLoginsLabel.Visibility = Visibility.Collapsed;
        }

        // Must run after ItemsSource is set, because RefreshNewLoginChrome reads the list's item
        // count.
        RefreshNewLoginChrome();
    }

    /// <summary>
    /// Portal character data belongs only to the account currently signed in to the portal. Any
    /// other account, or a blank name, gets an empty list, so its rows carry no job, zone or
    /// character id.
    /// </summary>
    private IReadOnlyList<PortalCharacterRow> CharactersForAccount(string username)
    {
        if (string.IsNullOrWhiteSpace(username) ||
            !string.Equals(_portal.SignedInLogin, username, StringComparison.OrdinalIgnoreCase))
            return Array.Empty<PortalCharacterRow>();
        return _portalChars;
    }

    /// <summary>
    /// Matches a saved label to a character name, ignoring case. It returns null when nothing
    /// matches, and the row then has no portal details.
    /// </summary>
    private static PortalCharacterRow? MatchCharacter(string label, IReadOnlyList<PortalCharacterRow> chars)
    {
        return chars.FirstOrDefault(c => c.Name.Equals(label, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A character's name takes precedence over the label. With no character the row gets CharId 0
    /// and false unstick and warp flags, so those actions are off for rows without portal data.
    /// </summary>
    private SavedLoginRow LoginRow(SavedLogin login, string label, PortalCharacterRow? character)
    {
        var job = character?.JobLine ?? "";
        var zone = character?.Zone ?? "";
        return new SavedLoginRow
        {
            Id = login.Id,
            Label = character?.Name ?? label,
            Account = login.Username,
            JobLine = job,
            HasJobLine = !string.IsNullOrWhiteSpace(job),
            ZoneLine = zone,
            HasZoneLine = !string.IsNullOrWhiteSpace(zone),
            Initial = LoginInitial(character?.Name ?? label),
            IsSelected = login.Id == _selectedLoginId,
            CharId = character?.CharId ?? 0,
            CanUnstick = character != null && character.CanRescue,
            CanWarp = character != null && character.CanWarp
        };
    }

    /// <summary>
    /// The count here is of shown rows, so a search that hides every row makes the form visible and
    /// hides the toggle. The play button follows the form's visibility unless an update is needed,
    /// in which case it is left as it is.
    /// </summary>
    private void RefreshNewLoginChrome()
    {
        if (NewLoginForm == null || ToggleNewLoginButton == null) return;
        var hasLogins = SavedLoginsList.Items.Count > 0;
        NewLoginForm.Visibility = _newLoginOpen || !hasLogins ? Visibility.Visible : Visibility.Collapsed;
        ToggleNewLoginButton.Visibility = hasLogins ? Visibility.Visible : Visibility.Collapsed;
        ToggleNewLoginButton.Content = NewLoginForm.Visibility == Visibility.Visible ? "HIDE" : "SHOW";
        if (PlayLaunchButton != null && !_ready.UpdateNeeded)
            PlayLaunchButton.Visibility = NewLoginForm.Visibility;
    }

    private void ToggleNewLogin_Click(object sender, RoutedEventArgs e)
    {
        // Opens the form when it is hidden and closes it when it is shown, then repaints the
        // controls.
        _newLoginOpen = NewLoginForm.Visibility != Visibility.Visible;
        RefreshNewLoginChrome();
    }

    private void LoginField_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter in a login field starts Play, just as the Play button would, and is marked handled
        // so the field does not also process it.
        if (e.Key != System.Windows.Input.Key.Enter) return;
        e.Handled = true;
        Play_Click(PlayLaunchButton, new RoutedEventArgs());
    }

    private void SavedLoginRow_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clicks that start on a button inside the row are ignored, so a row's own buttons do not
        // also select it.
        if (e.OriginalSource is System.Windows.Controls.Button) return;
        if (sender is not FrameworkElement fe || fe.DataContext is not SavedLoginRow row) return;
        if (e.ClickCount >= 2)
        {
            // A double-click plays at once by passing a temporary Button whose Tag holds the login
            // id.
            PlaySaved_Click(new System.Windows.Controls.Button { Tag = row.Id }, e);
            return;
        }

        SelectSavedLogin(row.Id);
    }

    /// <summary>
    /// Does nothing for an unknown id. Otherwise it loads the entry into the form, decrypting the
    /// password with SettingsStore.Unprotect, and sets _displayLoginId so display settings follow
    /// this login. The graphics boxes are refilled only while the display part of the settings is
    /// open.
    /// </summary>
    private void SelectSavedLogin(string id)
    {
        var login = _settings.Logins.FirstOrDefault(x => x.Id == id);
        if (login == null) return;
        _selectedLoginId = login.Id;
        _displayLoginId = login.Id;
        CharBox.Text = string.IsNullOrWhiteSpace(login.Label) ? login.Username : login.Label;
        UserBox.Text = login.Username;
        SetPassword(SettingsStore.Unprotect(login.PasswordProtected));
        RefreshSavedLogins();
        if (_settingsPart == "display") FillGraphicsBoxes();
        RefreshPortalCharactersAsync();
        // Test-server mode is tied to one account, so choosing a login for a different account
        // turns it off and says why in the footer.
        if (_testServerOn && !string.Equals(_testServerLogin, login.Username, StringComparison.OrdinalIgnoreCase))
        {
            SetTestServerMode(false);
            Footer.Text = "Test server turned off because this is a different account. Turn it on again if this account has access.";
        }
    }

    private void LoginSearch_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        RefreshSavedLogins();
    }

    private void LoginMenu_Click(object sender, RoutedEventArgs e)
    {
        // Builds a one-item menu each time it is opened; the item's Tag carries the login id for
        // RemoveLogin_Click.
        if (sender is not FrameworkElement fe || fe.Tag is not string id) return;
        var remove = new System.Windows.Controls.MenuItem { Header = "Remove saved login", Tag = id };
        remove.Click += RemoveLogin_Click;
        var menu = new System.Windows.Controls.ContextMenu();
        menu.Items.Add(remove);
        menu.PlacementTarget = fe;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Errors from the rescue call are logged and shown in the footer. Characters are reloaded in
    /// both cases, so the row flags follow the server's state.
    /// </summary>
    private async void Unstick_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: SavedLoginRow row }) return;
        try
        {
            await _portal.RescueAsync(PortalUrl(), row.CharId);
            SetFooter(row.Label + " was unstuck and sent to Lower Jeuno. Log in again.");
        }
        catch (Exception ex)
        {
            App.Log("unstick", ex);
            SetFooter(ex.Message);
        }
        await RefreshPortalCharactersAsync();
    }

    private void Warp_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: SavedLoginRow row } fe) return;
        var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = fe };
        // Adds one menu item per entry in PortalClient.WarpDests. Each handler captures its own
        // destination and the row, so the chosen key and that row's CharId go to WarpAsync.
        foreach (var dest in PortalClient.WarpDests)
        {
            var item = new System.Windows.Controls.MenuItem { Header = "Warp to " + dest.Name };
            item.Click += async (_, _) =>
            {
                try
                {
                    await _portal.WarpAsync(PortalUrl(), row.CharId, dest.Key);
                    SetFooter(row.Label + " was warped to " + dest.Name + ".");
                }
                catch (Exception ex)
                {
                    App.Log("warp", ex);
                    SetFooter(ex.Message);
                }
                await RefreshPortalCharactersAsync();
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// The password lives in two controls, a masked box and a plain text box. The value is copied
    /// across before they are swapped, so edits made in either are kept.
    /// </summary>
    private void TogglePassword_Click(object sender, RoutedEventArgs e)
    {
        if (PassBox == null || PassRevealBox == null) return;
        if (PassRevealBox.Visibility == Visibility.Visible)
        {
            PassBox.Password = PassRevealBox.Text;
            PassRevealBox.Visibility = Visibility.Collapsed;
            PassBox.Visibility = Visibility.Visible;
        }
        else
        {
            PassRevealBox.Text = PassBox.Password;
            PassBox.Visibility = Visibility.Collapsed;
            PassRevealBox.Visibility = Visibility.Visible;
            PassRevealBox.Focus();
        }
    }

    private string CurrentPassword()
    {
        // Reads whichever control is visible, since only that one has the latest edits. It returns
        // an empty string when neither control exists.
        return PassRevealBox?.Visibility == Visibility.Visible ? PassRevealBox.Text : PassBox?.Password ?? "";
    }

    /// <summary>
    /// Writes both controls so that a later reveal or hide shows the same value.
    /// </summary>
    private void SetPassword(string password)
    {
        if (PassBox != null) PassBox.Password = password;
        if (PassRevealBox != null) PassRevealBox.Text = password;
    }

    /// <summary>
    /// Returns the first letter or digit, upper-cased, and "?" when there is none. Example: " #bob"
    /// gives "B", and "" or "--" gives "?".
    /// </summary>
    private static string LoginInitial(string label)
    {
        foreach (var ch in label.Trim())
        {
            if (char.IsLetterOrDigit(ch)) return char.ToUpperInvariant(ch).ToString();
        }
        return "?";
    }

    private void PaintClock()
    {
        if (PlayClockLabel != null) PlayClockLabel.Text = DateTime.Now.ToString("HH:mm");
    }

    private void PaintLauncherVersion()
    {
        // Shows Major.Minor.Build of the running assembly, or the bare name when the assembly has
        // no version.
        var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        var text = v == null ? "SelveRo" : $"SelveRo {v.Major}.{v.Minor}.{v.Build}";
        if (WelcomeVersionLabel != null) WelcomeVersionLabel.Text = text;
        if (HubVersionLabel != null) HubVersionLabel.Text = text;
    }

    private void PaintMusicButton()
    {
        MusicButton.Content = _theme.Muted ? "MUSIC OFF" : "MUSIC ON";
    }

    private void Music_Click(object sender, RoutedEventArgs e)
    {
        // _theme.Toggle returns the new muted state, which is stored so it persists.
        _settings.MusicMuted = _theme.Toggle();
        SaveSettings();
        PaintMusicButton();
    }

    private void AddNewLogin_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the selected id removes the highlight from every row before the form opens.
        _selectedLoginId = null;
        _newLoginOpen = true;
        RefreshSavedLogins();
        RefreshNewLoginChrome();
        CharBox.Focus();
    }

    /// <summary>
    /// Copies the older single-login fields into Logins. This happens only when the list is empty
    /// and a Username exists, so once a login is saved it never runs again.
    /// </summary>
    private void MigrateLegacyLogin()
    {
        _settings.Logins ??= [];
        if (_settings.Logins.Count > 0 || string.IsNullOrWhiteSpace(_settings.Username)) return;
        _settings.Logins.Add(new SavedLogin
        {
            Label = string.IsNullOrWhiteSpace(_settings.CharacterLabel) ? _settings.Username : _settings.CharacterLabel,
            Username = _settings.Username,
            PasswordProtected = _settings.PasswordProtected
        });
        SaveSettings();
    }

    /// <summary>
    /// Returns true only when Play may go ahead. The checks run in order: readiness, then pending
    /// client fixes, then overlay health. When an update is available, or an update is needed
    /// without setup, the call goes to Update_Click instead of showing an error.
    /// </summary>
    private async Task<bool> PrepareToPlayAsync(object? sender, RoutedEventArgs e)
    {
        ApplyPlayGate();
        if (!_ready.CanPlay && (_launcherFeed?.UpdateAvailable == true || _ready.UpdateNeeded && !_ready.SetupNeeded))
        {
            Update_Click(sender!, e);
            return false;
        }

        if (!_ready.CanPlay)
        {
            // Shows PlayReason above Body, or Body alone when the reason is empty or the same as
            // Body.
            MessageBox.Show(
                string.IsNullOrWhiteSpace(_ready.PlayReason) || _ready.PlayReason == _ready.Body
                    ? _ready.Body
                    : _ready.PlayReason + Environment.NewLine + Environment.NewLine + _ready.Body,
                "Legendary", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        try
        {
            // A false result from ApplyPendingClientFixesAsync stops Play without a dialog. An
            // exception is logged and shown both in the footer and in a dialog.
            if (!await ApplyPendingClientFixesAsync()) return false;
        }
        catch (Exception ex)
        {
            App.Log("play-prepare", ex);
            var message = "Could not prepare the client for Play." + Environment.NewLine +
                          Environment.NewLine + ex.Message;
            SetFooter(message);
            MessageBox.Show(message, "Legendary", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        // When health blocks Play, a repair is offered only if one is possible, and declining it
        // stops Play. _busy is set and the gate reapplied so that other actions stay blocked while
        // the repair runs.
        if (_health.BlocksPlay)
        {
            if (_health.CanRepair)
            {
                var fix = MessageBox.Show(
                    _health.Headline + Environment.NewLine + Environment.NewLine + _health.Body +
                    Environment.NewLine + Environment.NewLine + "Play is blocked until this is cleared. Fix now?",
                    "Legendary", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (fix != MessageBoxResult.Yes) return false;
                _busy = true;
                ApplyPlayGate();
                SetFooter("Fixing Legendary files…");
                try
                {
                    var repaired = await RepairOverlayAsync();
                    OverlayHealth.Invalidate();
                    OnUi(() =>
                    {
                        _crashPrompt = false;
                        _busy = false;
                        ApplyPlayGate();
                    });

                    // _health is checked again after the repair. If it still blocks Play or is not
                    // Ok, Play stops with a warning.
                    if (_health.BlocksPlay || !_health.Ok)
                    {
                        MessageBox.Show(
                            "Fix ran, but Play is still blocked." + Environment.NewLine + Environment.NewLine +
                            _health.Body,
                            "Legendary", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }

                    SetFooter(repaired);
                }
                catch (Exception ex)
                {
                    // A failed repair clears _busy on the UI thread and shows the error before
                    // Play stops.
                    OnUi(() =>
                    {
                        _busy = false;
                        ApplyPlayGate();
                        MessageBox.Show(ex.Message, "Legendary", MessageBoxButton.OK, MessageBoxImage.Error);
                    });
                    return false;
                }
            }
            else
            {
                MessageBox.Show(_health.Headline + Environment.NewLine + Environment.NewLine + _health.Body,
                    "Legendary", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
        }
        else if (!HandsOff && (!_health.Ok || _crashPrompt) && !_healthSkip)
        {
            var fix = MessageBox.Show(
                _health.Headline + Environment.NewLine + Environment.NewLine + _health.Body +
                Environment.NewLine + Environment.NewLine +
                "Fix now? Yes restores the legendary overlay. No lets you Play anyway.",
                "Legendary", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (fix == MessageBoxResult.Yes)
            {
                _busy = true;
                ApplyPlayGate();
                SetFooter("Fixing Legendary files…");
                try
                {
                    var repaired = await RepairOverlayAsync();
                    OverlayHealth.Invalidate();
                    OnUi(() =>
                    {
                        _crashPrompt = false;
                        _busy = false;
                        ApplyPlayGate();
                    });

                    if (!_health.Ok)
                    {
                        MessageBox.Show(
                            "Fix ran, but something is still wrong." + Environment.NewLine + Environment.NewLine +
                            _health.Body,
                            "Legendary", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }

                    SetFooter(repaired);
                }
                catch (Exception ex)
                {
                    OnUi(() =>
                    {
                        _busy = false;
                        ApplyPlayGate();
                        MessageBox.Show(ex.Message, "Legendary", MessageBoxButton.OK, MessageBoxImage.Error);
                    });
                    return false;
                }
            }
            else
            {
                // Answering No sets _healthSkip, so this prompt is not shown again while the flag
                // stays set, and Play continues.
                _healthSkip = true;
                PaintHealth();
            }
        }

        return true;
    }

    /// <summary>
    /// Picks the boot-loader folder by ClientKind. If the folder exists, EnsureXiloaderAsync runs
    /// on a thread-pool thread and blocks there, which keeps the UI thread free. Only one of the
    /// two managed flags can be true, depending on ClientKind.
    /// </summary>
    private async Task<string> ResolveBootLoaderAsync()
    {
        var rennetia = string.Equals(_settings.ClientKind, "Rennetia", StringComparison.OrdinalIgnoreCase);
        var dest = rennetia ? _settings.RennetiaPath : _settings.AshitaPath;
        if (!string.IsNullOrWhiteSpace(dest) && Directory.Exists(dest))
        {
            return await Task.Run(() =>
            {
                var managedRennetia = rennetia && (ManagedClient.SetupAvailable ||
                                         ManagedRennetia.IsManaged(_settings.FfxiPath));
                var managedAshita = !rennetia && (ManagedClient.SetupAvailable ||
                                               ManagedRennetia.IsManaged(_settings.FfxiPath));
                return ClientInstallService
                    .EnsureXiloaderAsync(dest, null, default,
                        managedRennetia,
                        managedAshita)
                    .GetAwaiter()
                    .GetResult();
            });
        }

        // Without that folder, PathFinder.FindXiloader searches. Only a found, server-compatible
        // file goes through EnsurePolBoot; anything else is returned as found, possibly blank, and
        // LaunchAccountAsync then rejects it.
        var fallback =
            PathFinder.FindXiloader(_settings.AshitaPath, _settings.RennetiaPath, _settings.ClientKind);
        if (!string.IsNullOrWhiteSpace(fallback) && File.Exists(fallback) &&
            ClientInstallService.IsServerCompatible(fallback))
        {
            return PathFinder.EnsurePolBoot(fallback);
        }

        return fallback;
    }

    private async void TestServerButton_Click(object sender, RoutedEventArgs e)
    {
        // Turning the mode off needs no check.
        if (_testServerOn)
        {
            SetTestServerMode(false);
            Footer.Text = "Test server is off. Play will use the live server.";
            return;
        }

        var login = UserBox.Text.Trim();
        var pass = CurrentPassword();
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(pass))
        {
            Footer.Text = "Enter the account and password first. Test server only turns on for accounts that have access.";
            return;
        }

        // Turning it on asks the portal with the typed credentials, and the button is disabled for
        // the length of the request.
        TestServerButton.IsEnabled = false;
        try
        {
            var decision = await _portal.TestServerDecisionAsync(PortalUrl(), login, pass);
            // If the account box changed during the request, the answer is dropped so it cannot
            // switch test mode on for another account.
            if (!string.Equals(UserBox.Text.Trim(), login, StringComparison.OrdinalIgnoreCase)) return;
            // The mode turns on only when access is allowed and a host is given. Reachable
            // separates a refusal from a failed check in the footer text.
            if (decision.Allowed && !string.IsNullOrWhiteSpace(decision.Host))
            {
                _testServerLogin = login;
                SetTestServerMode(true);
                Footer.Text = "Test server is on for this account. Press Play to join it. Press the button again for the live server.";
            }
            else
            {
                SetTestServerMode(false);
                Footer.Text = decision.Reachable
                    ? "This account does not have test server access."
                    : "Could not check test server access. The button stayed off.";
            }
        }
        finally
        {
            TestServerButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Asks the portal again at Play time. It returns null both when test mode is off and when
    /// access is not confirmed; in the second case the mode is also switched off and the footer
    /// says Play did not start.
    /// </summary>
    private async Task<string?> TestHostForPlayAsync(string username, string password)
    {
        if (!_testServerOn) return null;
        var decision = await _portal.TestServerDecisionAsync(PortalUrl(), username, password);
        if (decision.Reachable && decision.Allowed && !string.IsNullOrWhiteSpace(decision.Host))
        {
            _testServerLogin = username;
            return decision.Host;
        }

        SetTestServerMode(false);
        Footer.Text = decision.Reachable
            ? "This account does not have test server access, so Play did not start."
            : "Could not confirm test server access, so Play did not start. Turn the button off to play on the live server.";
        return null;
    }

    private void SetTestServerMode(bool on)
    {
        _testServerOn = on;
        // Switching off also forgets the account, so a later SelectSavedLogin or launch check
        // cannot match it.
        if (!on) _testServerLogin = null;
        TestServerButton.Background = on ? new SolidColorBrush(Color.FromRgb(212, 177, 90)) : Brushes.Transparent;
        TestServerButton.Foreground = new SolidColorBrush(on ? Color.FromRgb(26, 20, 8) : Color.FromRgb(212, 177, 90));
        TestServerButton.BorderBrush = new SolidColorBrush(Color.FromRgb(212, 177, 90));
        TestServerButton.Content = "Test server";
    }

    private async Task LaunchAccountAsync(
        string username,
        string password,
        SavedLogin? login = null,
        string? testHost = null)
    {
        // Marks a launch whose test host equals one fixed host string. For that launch, test mode
        // must still be on for this same account, and the test button stays disabled until the
        // finally block restores its earlier enabled state.
        var isUkTrialPlay = string.Equals(
            testHost?.Trim(),
            "203.0.113.10",
            StringComparison.Ordinal);
        var testButtonWasEnabled = TestServerButton.IsEnabled;
        if (isUkTrialPlay)
        {
            if (!_testServerOn ||
                !string.Equals(_testServerLogin, username, StringComparison.OrdinalIgnoreCase))
            {
                SetFooter("UK test access changed before launch. Play was stopped; check Test server again.");
                return;
            }

            TestServerButton.IsEnabled = false;
        }

        try
        {
        // A blank or missing boot-loader path shows a dialog and stops; the finally block still
        // restores the button.
        var xiloader = await ResolveBootLoaderAsync();
        if (string.IsNullOrWhiteSpace(xiloader) || !File.Exists(xiloader))
        {
            MessageBox.Show(
                "Could not find xiloader.exe.\n\nPut it in Ashita\\ffxi-bootmod, next to Rennetia, in PlayOnlineViewer, or in SelveRo\\tools\\xiloader.exe.",
                "Legendary",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Falls back to LoginForPlay when no login is passed. A test host, when given, replaces
        // the configured ServerHost.
        login ??= LoginForPlay(username);
        var serverHost = string.IsNullOrWhiteSpace(testHost) ? _settings.ServerHost : testHost!;
        string? trialPath;
        // The trial profile is refreshed only for that fixed host with ClientKind "Rennetia",
        // using the login's RennetiaProfile.
        if (isUkTrialPlay &&
            string.Equals(_settings.ClientKind, "Rennetia", StringComparison.OrdinalIgnoreCase))
        {
            Footer.Text = "Preparing the isolated UK Rennetia profile…";
            var profile = DisplaySettings.Resolve(_settings, login).RennetiaProfile;
            var refresh = await UkTrialRuntimeRefreshService.RefreshAsync(
                _settings.RennetiaPath,
                null,
                null,
                profile,
                PortalUrl(),
                username,
                password,
                testHost,
                _testServerOn);
            // The refresh awaits the network, so test mode and its account are checked again
            // before anything starts.
            if (!_testServerOn ||
                !string.Equals(_testServerLogin, username, StringComparison.OrdinalIgnoreCase))
            {
                SetFooter("UK test authorization changed during setup. Play was stopped.");
                return;
            }

            Footer.Text = refresh.Message;
            trialPath = UkVisualTrialRuntime.Resolve(
                testHost,
                _settings.ClientKind,
                _settings.RennetiaPath);
        }
        else
        {
            trialPath = UkVisualTrialRuntime.Resolve(
                testHost,
                _settings.ClientKind,
                _settings.RennetiaPath);
        }
        // A non-null trial path becomes the client path and gets graphics applied as "Rennetia";
        // otherwise RennetiaPath is used and graphics go to ClientPath through
        // ApplyGraphicsToClient.
        var clientPath = trialPath ?? _settings.RennetiaPath!;
        if (trialPath != null)
            GraphicsService.Apply(_settings, "Rennetia", trialPath, login);
        else
            ApplyGraphicsToClient(login);

        // The loader command carries the host, username, password and Hairpin setting. The slug is
        // null when no saved login matches.
        var xiloaderCommand = SelveRo.Services.AshitaBootService.BuildXiloaderCommand(
            serverHost, username, password, _settings.Hairpin);

        var slug = login == null ? null : DisplaySettings.Slug(login);
        Footer.Text = LaunchService.Play(
            _settings.ClientKind,
            _settings.AshitaPath,
            clientPath,
            xiloader,
            xiloaderCommand,
            slug,
            _settings.FfxiPath);
        // The first launch sets HasPlayed and saves it once, then syncs the client-management
        // boxes.
        if (!_settings.HasPlayed)
        {
            _settings.HasPlayed = true;
            SaveSettings();
            SyncManageClientBoxes();
        }

        WatchForEarlyClientExit();
        }
        catch (Exception ex)
        {
            // Any launch failure is logged, written to the footer and shown in a dialog.
            App.Log("launch-account", ex);
            SetFooter(ex.Message);
            MessageBox.Show(ex.Message, "Legendary", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (isUkTrialPlay)
                TestServerButton.IsEnabled = testButtonWasEnabled;
        }
    }

    /// <summary>
    /// Prefers the selected login when it belongs to this account, then the first login for the
    /// account, and null when there is none. Example: the selected entry is account A but B is
    /// launching, so the first B entry is used.
    /// </summary>
    private SavedLogin? LoginForPlay(string username)
    {
        return _settings.Logins.FirstOrDefault(x => x.Id == _selectedLoginId &&
                                                    x.Username.Equals(username, StringComparison.OrdinalIgnoreCase))
               ?? _settings.Logins.FirstOrDefault(x => x.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Writes the login's display choices into the chosen client before launch; no client folder, nothing to write.</summary>
    private void ApplyGraphicsToClient(SavedLogin? login)
    {
        if (Directory.Exists(ClientPath()))
            GraphicsService.Apply(_settings, _settings.ClientKind, ClientPath(), login);
    }

    /// <summary>
    /// Feed URL order: the managed feed under the portal when ManagedPublished is set, then a
    /// configured URL trimmed of spaces and trailing slashes, then the portal's "/launcher".
    /// </summary>
    private string LauncherFeedUrl()
    {
        if (LauncherUpdateService.ManagedPublished)
            return PortalUrl() + "/client-updates/files/launcher-managed";
        if (!string.IsNullOrWhiteSpace(_settings.LauncherUpdateUrl))
            return _settings.LauncherUpdateUrl.Trim().TrimEnd('/');
        return PortalUrl() + "/launcher";
    }

    private string LauncherFeedKey()
    {
        // Uses the configured key, trimmed, when there is one, and a fixed default key otherwise.
        if (!string.IsNullOrWhiteSpace(_settings.LauncherUpdateKey))
            return _settings.LauncherUpdateKey.Trim();
        return "selvero-feed";
    }

    /// <summary>
    /// Runs only for published installs. The check result is stored and the gate reapplied. An
    /// update is applied only when asked for, available, allowed to run automatically, not busy,
    /// not choosing a client, and when the game does not look like it is running.
    /// </summary>
    private async Task RefreshLauncherUpdateAsync(bool applyIfReady)
    {
        if (!LauncherUpdateService.IsPublishedInstall())
            return;
        try
        {
            _launcherFeed = await _launcherUpdates.CheckAsync(LauncherFeedUrl(), LauncherFeedKey());
            ApplyPlayGate();
            if (applyIfReady && _launcherFeed.UpdateAvailable && _launcherFeed.AutomaticUpdateAllowed && !_busy &&
                !_clientChoiceInProgress &&
                !OverlayHealth.GameLooksRunning())
            {
                await ApplyLauncherUpdateAsync();
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged, so a feed that cannot be reached leaves the window as it
            // was.
            App.Log("launcher-update", ex);
        }
    }
}

/*
 * Keeps the launcher's AppSettings as indented JSON, with a .bak copy of the last readable file
 * beside it. Load tries the main file, then the backup, then defaults, and sets RecoveryNotice to
 * say which happened; Save moves the current readable file into the backup before writing. Load
 * and Save share one lock, so on a single instance they never interleave. Protect and Unprotect
 * wrap strings with DPAPI bound to the current Windows user.
 */
using System.IO;
using System.Text.Json;
using SelveRo.Models;

namespace SelveRo.Services;

/// <summary>
/// Reads and writes the launcher's own settings as JSON, either in the install's local-data
/// folder or under the app data folder.
/// </summary>
public sealed class SettingsStore
{
    public string SettingsPath { get; }

    public SettingsStore()
        : this(AppContext.BaseDirectory, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)) { }

    /// <summary>Detail from the last unreadable profile, for the UI to reveal deliberately.</summary>
    public string RecoveryNotice { get; private set; } = "";
    private readonly object _gate = new();

    /// <summary>
    /// The settings stay under the install's local-data folder when a local profile or its backup
    /// exists, when there is no launcher.channel marker, or when a client marker file exists. For
    /// example, launcher.channel present with no local-data files and no client markers selects
    /// ApplicationData\SelveRo\settings.json.
    /// </summary>
    public SettingsStore(string installDirectory, string applicationDataDirectory)
    {
        string localSettingsPath = Path.Combine(installDirectory, "local-data", "settings.json");
        bool isReleaseInstall = File.Exists(
            Path.Combine(installDirectory, "launcher.channel"));
        bool isClientSetup = File.Exists(Path.Combine(installDirectory, "client-release.json"))
            || File.Exists(Path.Combine(installDirectory, "local-baseline.json"));
        bool hasLocalProfile = File.Exists(localSettingsPath) || File.Exists(localSettingsPath + ".bak");
        SettingsPath = (hasLocalProfile || !isReleaseInstall || isClientSetup)
            ? localSettingsPath
            : Path.Combine(applicationDataDirectory, "SelveRo", "settings.json");
    }

    public AppSettings Load()
    {
        lock (_gate)
        {
            // Reset on every load so a notice from an earlier load does not linger.
            RecoveryNotice = "";
            AppSettings? settings = ReadSettings(SettingsPath);
            if (settings != null) return settings;
            AppSettings? backup = ReadSettings(SettingsPath + ".bak");
            if (backup != null)
            {
                RecoveryNotice = "Your saved settings were recovered from the last valid backup. "
                    + "Saved logins and preferences have been retained.";
                return backup;
            }
            // Files that exist but cannot be read are left in place here; Save later decides what
            // happens to them.
            if (File.Exists(SettingsPath) || File.Exists(SettingsPath + ".bak"))
            {
                RecoveryNotice = "The saved settings could not be read. The original files will be "
                    + "preserved for recovery; please check your game folders and saved logins.";
            }
            return new AppSettings();
        }
    }

    private static AppSettings? ReadSettings(string path)
    {
        if (!File.Exists(path)) return null;
        AppSettings? settings;
        try
        {
            // Only a JsonException counts as unreadable, and read errors such as a locked file
            // propagate; a file containing just "null" also yields null, and a null Logins becomes
            // an empty list.
            settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions);
            if (settings != null) settings.Logins ??= [];
        }
        catch (JsonException)
        {
            return null;
        }
        return settings;
    }

    public void Save(AppSettings settings)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            string json = JsonSerializer.Serialize(settings, JsonOptions);
            // A readable current file is copied to .bak, while an unreadable one is copied aside
            // under a unique ".corrupt-" name and the existing .bak is left untouched.
            if (File.Exists(SettingsPath))
            {
                // Never replace the last known good backup with a corrupt file.
                if (ReadSettings(SettingsPath) != null)
                    AtomicFile.WriteText(SettingsPath + ".bak", File.ReadAllText(SettingsPath));
                else
                    File.Copy(SettingsPath, SettingsPath + ".corrupt-" + Guid.NewGuid().ToString("N"));
            }
            AtomicFile.WriteText(SettingsPath, json);
            // On the first save, the backup is created from the new JSON so one exists from the
            // start.
            if (!File.Exists(SettingsPath + ".bak")) AtomicFile.WriteText(SettingsPath + ".bak", json);
        }
    }

    /// <summary>DPAPI-protect a secret for at-rest storage.</summary>
    public static string Protect(string plain)
    {
        // An empty input returns "" without calling DPAPI, and Unprotect mirrors this.
        if (string.IsNullOrEmpty(plain)) return "";
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(plain);
        byte[] encrypted = System.Security.Cryptography.ProtectedData.Protect(bytes, null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(encrypted);
    }

    public static string Unprotect(string protectedValue)
    {
        if (string.IsNullOrEmpty(protectedValue)) return "";
        // Any failure returns "", including invalid Base64 as well as DPAPI rejecting the data.
        try
        {
            byte[] encrypted = Convert.FromBase64String(protectedValue);
            byte[] bytes = System.Security.Cryptography.ProtectedData.Unprotect(encrypted, null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return ""; // tampered or from another user — treat as logged out
        }
    }

    /// <summary>
    /// PropertyNameCaseInsensitive lets files whose property names differ only in case still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };
}

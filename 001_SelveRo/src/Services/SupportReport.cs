/*
 * Builds a plain-text diagnostic report from settings, readiness status, game checks and failure
 * logs, then strips saved usernames and decrypted passwords from the finished text and finally
 * blanks login-looking lines and drive paths with Redact.
 */
using SelveRo.Models;

namespace SelveRo.Services;

/// <summary>Builds a support report that never includes saved account secrets.</summary>
public static class SupportReport
{
    public static string Create(AppSettings settings, ClientReadyStatus ready)
    {
        var version = LauncherUpdateService.CurrentVersion();
        var sb = new System.Text.StringBuilder()
            .AppendLine($"Selvero {version.Major}.{version.Minor}.{version.Build}")
            .AppendLine("UTC: " + DateTime.UtcNow.ToString("u"))
            .AppendLine("Windows: " + Environment.OSVersion.VersionString)
            .AppendLine("Client: " + (settings.ClientKind == "Rennetia" ? "Rennetia"
                : settings.ClientKind == "Ashita" ? "Ashita" : "Not selected"))
            .AppendLine($"Separate setup available: {ManagedClient.SetupAvailable}")
            .AppendLine($"Selected game is separate: {ManagedRennetia.IsManaged(settings.FfxiPath)}")
            .AppendLine($"Ready to play: {ready.CanPlay}")
            .AppendLine($"Setup required: {ready.SetupNeeded}")
            .AppendLine($"Update required: {ready.UpdateNeeded}")
            .AppendLine($"Pending files: {ready.PendingFiles}");
        // Any exception from the game inspections collapses into one line so the rest of the
        // report is still produced.
        try
        {
            var freeze = ClientFreeze.Inspect(settings.FfxiPath);
            sb.AppendLine("Game check: " + freeze.Kind)
              .AppendLine("Detected version: " + freeze.Installed);
            var region = ClientRegion.Inspect(settings.FfxiPath);
            sb.AppendLine($"Game region: {region.Region}")
              .AppendLine($"Game region check: {region.Status}");
        }
        catch { sb.AppendLine("Game check could not complete."); }
        sb.AppendLine("Status: " + ready.Title)
          .AppendLine("Next action: " + ready.PlayReason);
        FailureDiagnostics.AppendTo(sb, App.LogDirectory);
        var text = sb.ToString();
        // Secrets are removed after the whole text is built, so values echoed by diagnostics or
        // logs are caught too; a null Logins list is treated as empty.
        foreach (var login in settings.Logins ?? new List<SavedLogin>())
        {
            text = Remove(text, login.Username);
            text = Remove(text, SettingsStore.Unprotect(login.PasswordProtected));
        }
        text = Remove(text, settings.Username);
        text = Remove(text, SettingsStore.Unprotect(settings.PasswordProtected));
        return Redact(text);
    }

    /// <summary>
    /// Empty or null secrets are skipped because string.Replace throws on an empty search string;
    /// matches ignore case.
    /// </summary>
    static string Remove(string value, string? secret)
        => string.IsNullOrEmpty(secret)
            ? value
            : value.Replace(secret, "[private]", StringComparison.OrdinalIgnoreCase);

    public static string Redact(string value)
    {
        // Replaces each whole line mentioning user or password switches, a password assignment, an
        // authorization or cookie header, or an api token; "password = x" becomes one placeholder
        // line.
        value = System.Text.RegularExpressions.Regex.Replace(value,
            @"(?im)^.*(?:--user(?:name)?|--pass(?:word)?|passwordprotected|[\""']?password[\""']?\s*[:=]|authorization\s*:|api[_-]?token|cookie\s*:).*$",
            "[private login data removed]");
        // Replaces a drive path through the end of its line, so "Folder: C:\Games\client" becomes
        // "Folder: [local path]".
        value = System.Text.RegularExpressions.Regex.Replace(value,
            @"(?i)\b[A-Z]:[\\/][^\r\n]*", "[local path]");
        return value;
    }
}

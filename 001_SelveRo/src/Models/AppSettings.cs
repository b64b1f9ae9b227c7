namespace SelveRo.Models;

public sealed class AppSettings
{
    public string ClientKind { get; set; } = "";
    public string FfxiPath { get; set; } = "";
    public string AshitaPath { get; set; } = "";
    public string RennetiaPath { get; set; } = "";
    public string XiPivotPath { get; set; } = "";
    public string XiloaderPath { get; set; } = "";
    public bool WelcomeSeen { get; set; }
    public bool RememberClient { get; set; }
    public bool ManageMyOwnClient { get; set; }
    public bool HasPlayed { get; set; }
    public List<SavedLogin> Logins { get; set; } = [];
    public string Username { get; set; } = "";
    public string PasswordProtected { get; set; } = "";
    public bool RememberPassword { get; set; }
    public string CharacterLabel { get; set; } = "";
    public string ServerHost { get; set; } = "";
    public bool Hairpin { get; set; }
    public string UpdateUrl { get; set; } = "";
    public string PortalUrl { get; set; } = "";
    public string LauncherUpdateUrl { get; set; } = "";
    public string LauncherUpdateKey { get; set; } = "";
    public string LastInstalledVersion { get; set; } = "";
    public bool MusicMuted { get; set; }
    public double MusicVolume { get; set; }
    public int ScreenWidth { get; set; }
    public int ScreenHeight { get; set; }
    public int UiScalePercent { get; set; }
    public string WindowMode { get; set; } = "";
    public string GraphicsQuality { get; set; } = "";
    public string GamepadMode { get; set; } = "";
}

/// <summary>One saved account and its own display choices (blank or 0: the defaults in AppSettings).</summary>
public sealed class SavedLogin
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Label { get; set; } = "";
    public string Username { get; set; } = "";
    public string PasswordProtected { get; set; } = "";
    public int ScreenWidth { get; set; }
    public int ScreenHeight { get; set; }
    public int UiScalePercent { get; set; }
    public string WindowMode { get; set; } = "";
    public string GraphicsQuality { get; set; } = "";
    public string GamepadMode { get; set; } = "";
}

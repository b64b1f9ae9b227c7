/*
 * Loops a bundled theme .wav only while unmuted and while the window is in the foreground; Attach
 * loads it, SetForeground and Toggle update state and call Apply, and Stop disposes the player.
 */
using System.IO;
using System.Media;

namespace SelveRo.Services;

public sealed class ThemeMusic
{
    SoundPlayer? _player;
    bool _foreground = true;
    bool _ready;

    public bool Muted { get; private set; }

    /// <summary>
    /// Muted is stored even when no theme file is found or loading fails; then the player stays
    /// unset and later calls do nothing.
    /// </summary>
    public void Attach(bool muted, double volume)
    {
        Muted = muted;
        var path = FindTheme();
        if (path == null) return;
        try
        {
            _player = new SoundPlayer(path);
            _player.Load();
            _ready = true;
            Apply();
        }
        catch (Exception exc)
        {
            App.Log("theme-music", exc);
            _player = null;
            _ready = false;
        }
    }

    public void SetForeground(bool foreground)
    {
        _foreground = foreground;
        Apply();
    }

    public bool Toggle()
    {
        // Without a loaded player the mute state cannot change and the current value is returned.
        if (!_ready || _player == null) return Muted;
        Muted = !Muted;
        Apply();
        return Muted;
    }

    void Apply()
    {
        if (!_ready || _player == null) return;
        try
        {
            if (!Muted && _foreground) _player.PlayLooping();
            else _player.Stop();
        }
        catch { }
    }

    public void Stop()
    {
        try { _player?.Stop(); _player?.Dispose(); }
        catch { }
        _player = null;
        _ready = false;
    }

    /// <summary>
    /// Returns the first existing candidate: the Assets folder, then the base folder, then the app
    /// domain's Assets folder.
    /// </summary>
    static string? FindTheme()
    {
        foreach (var candidate in new[] {
            Path.Combine(AppContext.BaseDirectory, "Assets", "welcome-theme.wav"),
            Path.Combine(AppContext.BaseDirectory, "welcome-theme.wav"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "welcome-theme.wav")})
        {
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}

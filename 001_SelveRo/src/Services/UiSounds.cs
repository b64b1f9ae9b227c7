/*
 * Adds interface sounds to a window: a ping when the pointer moves onto a different button,
 * checkbox or combo box, and a click sound on button clicks. Attach opens both players and hooks
 * the window events; Stop closes them, after which the handlers play nothing.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SelveRo.Services;

public sealed class UiSounds
{
    MediaPlayer? _ping;
    MediaPlayer? _click;
    object? _hover;
    DateTime _lastPing;

    public void Attach(Window window)
    {
        var pingPath = Find("ui-hover.wav") ?? Find("ui-ping.wav");
        var clickPath = Find("ui-click.wav");
        // Both sounds must exist; otherwise no handler is attached at all.
        if (pingPath == null || clickPath == null) return;
        try
        {
            _ping = new MediaPlayer();
            _click = new MediaPlayer();
            _ping.Open(new Uri(pingPath));
            _click.Open(new Uri(clickPath));
            _ping.Volume = .38;
            _click.Volume = .46;
        }
        catch (Exception exc)
        {
            App.Log("ui-sounds", exc);
            Stop();
            return;
        }

        window.MouseMove += (_, e) =>
        {
            var option = OptionFrom(e.OriginalSource as DependencyObject);
            // Moving onto empty space clears _hover, so re-entering the same control pings again,
            // while staying on it does not.
            if (option == null || option == _hover)
            {
                if (option == null) _hover = null;
                return;
            }
            _hover = option;
            // Pings are throttled to one per 90 ms when sweeping across controls.
            if ((DateTime.UtcNow - _lastPing).TotalMilliseconds < 90) return;
            _lastPing = DateTime.UtcNow;
            Play(_ping);
        };
        // Button.ClickEvent is ButtonBase.ClickEvent, so checkbox clicks also play;
        // handledEventsToo catches clicks already marked handled.
        window.AddHandler(Button.ClickEvent, new RoutedEventHandler((_, _) => Play(_click)), handledEventsToo: true);
    }

    public void Stop()
    {
        try
        {
            _ping?.Stop();
            _click?.Stop();
            _ping?.Close();
            _click?.Close();
        }
        catch { }
        _ping = null;
        _click = null;
    }

    static object? OptionFrom(DependencyObject? start)
    {
        for (var item = start; item != null; item = VisualTreeHelper.GetParent(item))
        {
            if (item is Button or CheckBox or ComboBox) return item;
        }
        return null;
    }

    static void Play(MediaPlayer? player)
    {
        if (player == null) return;
        // Rewinding first makes a repeated sound restart from the beginning.
        try { player.Position = TimeSpan.Zero; player.Play(); } catch { }
    }

    static string? Find(string name)
        => new[] {Path.Combine(AppContext.BaseDirectory, "Assets", name),
                  Path.Combine(AppContext.BaseDirectory, name)}.FirstOrDefault(File.Exists);
}

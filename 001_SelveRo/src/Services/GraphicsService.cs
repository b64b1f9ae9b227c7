/*
 * Supplies the display choices, parses and formats resolution and UI scale text, and applies a
 * resolved display plan to the selected client. The helpers fall back to the primary screen size,
 * or 1920x1080 when no primary screen is reported, and snap UI scale to the fixed percent list.
 * Apply checks the target folder and gets a plan from DisplaySettings.Resolve. It then seeds unset
 * global settings from the plan, hands the values to the Rennetia or Ashita boot service, and
 * finally runs GamepadService.Apply, whose status text it returns.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using SelveRo.Models;

namespace SelveRo.Services;

/// <summary>Writes graphics preferences to the selected client's boot configuration
/// (Rennetia or Ashita) and applies the controller mode.</summary>
public static class GraphicsService
{
    public static readonly string[] WindowModes = new[]
    {
        "Borderless", "Windowed", "Fullscreen"
    };

    public static readonly string[] Qualities = new[]
    {
        "High", "Balanced", "Performance"
    };

    public static readonly int[] UiScalePercents = new[] { 100, 125, 150, 175, 200, 250, 300 };

    /// <summary>
    /// Same percents and order as UiScalePercents, with labels on 100, 150 and 200 matching
    /// FormatUiScale.
    /// </summary>
    public static readonly string[] UiScaleChoices = new[]
    {
        "100%  ·  native", "125%", "150%  ·  1440p", "175%", "200%  ·  4K", "250%", "300%"
    };

    /// <summary>Game-menu choices: this machine's primary display plus common sizes up to 4K.</summary>
    public static IReadOnlyList<string> ResolutionChoices()
    {
        var primary = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1920, 1080);
        var label = $"{primary.Width} x {primary.Height}";
        var choices = new List<string> { label + "  ·  this PC" };
        foreach (var (w, h) in new[]
                 {
                     (3840, 2160), (2560, 1440), (1920, 1080), (1680, 1050), (1600, 900), (1440, 900),
                     (1366, 768), (1280, 800), (1280, 720), (1024, 768)
                 })
        {
            var value = $"{w} x {h}";
            // Deduplicating by prefix keeps the primary size from being listed twice: on a
            // 2560x1440 screen the list starts with "2560 x 1440  ·  this PC", and the plain 2560
            // x 1440 entry is skipped.
            if (!choices.Any(x => x.StartsWith(value, StringComparison.Ordinal)))
                choices.Add(value);
        }

        choices.Add("Custom");
        return choices;
    }

    public static (int Width, int Height) ParseResolution(string? text)
    {
        var primary = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1920, 1080);
        if (string.IsNullOrWhiteSpace(text))
            return (primary.Width, primary.Height);
        var parts = text.Split(new[] { 'x', '×', 'X' });
        if (parts.Length < 2)
            return (primary.Width, primary.Height);
        // Each side keeps only its digits, so "2560 x 1440  ·  this PC" parses as 2560 and 1440.
        // "Custom" has no separator, so it returns the primary size. Sizes below 640x480 and
        // numbers too large for int also return the primary size.
        var a = new string(parts[0].Where(char.IsDigit).ToArray());
        var b = new string(parts[1].Where(char.IsDigit).ToArray());
        if (int.TryParse(a, out var w) && int.TryParse(b, out var h) && w >= 640 && h >= 480)
            return (w, h);
        return (primary.Width, primary.Height);
    }

    public static string FormatResolution(int width, int height)
    {
        // Zero or negative sizes mean unset and show the primary screen with the same label
        // ResolutionChoices uses.
        if (width <= 0 || height <= 0)
        {
            var primary = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1920, 1080);
            return $"{primary.Width} x {primary.Height}  ·  this PC";
        }

        return $"{width} x {height}";
    }

    public static int NormalizeUiScale(int percent)
    {
        if (percent <= 0) return 100;
        // Snaps to the nearest listed percent; MinBy keeps the earlier entry on a tie, so 225
        // gives 200, 112 gives 100, and anything above 300 gives 300.
        return UiScalePercents.MinBy(x => Math.Abs(x - percent));
    }

    public static int ParseUiScale(string? text, int fallback = 100)
    {
        fallback = NormalizeUiScale(fallback);
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        // Only leading digits are read, so "150%  ·  1440p" gives 150; text starting with anything
        // else returns the normalized fallback.
        var digits = new string(text.TakeWhile(char.IsDigit).ToArray());
        if (!int.TryParse(digits, out var percent)) return fallback;
        return NormalizeUiScale(percent);
    }

    public static string FormatUiScale(int percent)
    {
        percent = NormalizeUiScale(percent);
        return percent switch
        {
            100 => "100%  ·  native",
            150 => "150%  ·  1440p",
            200 => "200%  ·  4K",
            _ => $"{percent}%"
        };
    }

    public static string FormatUiScaleValue(int percent)
    {
        var scale = NormalizeUiScale(percent) / 100d;
        // Whole scales print without decimals and others with up to two, always using a period:
        // 200 gives "2", 125 gives "1.25" and 150 gives "1.5".
        return scale % 1 == 0 ? ((int)scale).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : scale.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Render size divided by the UI scale, rounded down to even values,
    /// with a floor of 640×360.</summary>
    public static (int Width, int Height) MenuResolution(int width, int height, int percent)
    {
        var scale = NormalizeUiScale(percent) / 100d;
        if (scale <= 1)
            return (width, height);
        // Example: 2560x1440 at 175% divides to 1462.86 and 822.86, which round to 1463 and 823.
        // The odd values then drop to 1462 and 822.
        var mw = (int)Math.Round(width / scale);
        var mh = (int)Math.Round(height / scale);
        if ((mw & 1) != 0) mw--;
        if ((mh & 1) != 0) mh--;
        return (Math.Max(640, mw), Math.Max(360, mh));
    }

    public static string Apply(AppSettings settings, string clientKind, string clientPath, SavedLogin? login = null)
    {
        // Outside an opt-in runtime, only the managed runtime folder may be changed.
        if (ManagedClient.SetupAvailable && !UkVisualTrialRuntime.IsOptInRuntimePath(clientPath))
        {
            // The path must equal local-data/runtime/<clientKind> under the app folder, after
            // ClientRegion.Canonical and ignoring case; otherwise nothing is written and an
            // IOException is thrown.
            var expectedRuntime = Path.Combine(AppContext.BaseDirectory, "local-data", "runtime", clientKind);
            if (!ClientRegion.Canonical(clientPath).Equals(ClientRegion.Canonical(expectedRuntime), StringComparison.OrdinalIgnoreCase))
                throw new IOException("Run Set up / Repair first. This build changes graphics and controller settings only in its separate runtime.");
        }

        // Global settings are only seeded from the resolved plan when no account is given.
        var plan = DisplaySettings.Resolve(settings, login);
        // Only zero or negative values are replaced, so a size or scale already chosen is kept;
        // the plan is what gets written either way.
        if (settings.ScreenWidth <= 0 && login == null)
        {
            settings.ScreenWidth = plan.Width;
            settings.ScreenHeight = plan.Height;
        }

        if (settings.UiScalePercent <= 0 && login == null)
            settings.UiScalePercent = plan.UiScalePercent;
        // Other client kinds write no graphics, but the gamepad step still runs.
        if (string.Equals(clientKind, "Rennetia", StringComparison.OrdinalIgnoreCase))
            RennetiaBootService.WriteGraphics(clientPath, plan.Width, plan.Height, plan.UiScalePercent, plan.WindowMode, plan.RennetiaProfile);
        else if (string.Equals(clientKind, "Ashita", StringComparison.OrdinalIgnoreCase))
            AshitaBootService.WriteGraphics(clientPath, plan.Width, plan.Height, plan.UiScalePercent, plan.WindowMode, plan.GraphicsQuality, plan.Slug);
        return GamepadService.Apply(clientKind, clientPath, plan.GamepadMode, plan.Slug);
    }

    public static string Describe(AppSettings settings)
    {
        // Unset values fall back to the primary screen size, Borderless and High, and the UI part
        // is left out at 100%.
        var (w, h) = settings.ScreenWidth > 0 ? (settings.ScreenWidth, settings.ScreenHeight) : ParseResolution(null);
        var mode = string.IsNullOrWhiteSpace(settings.WindowMode) ? "Borderless" : settings.WindowMode;
        var quality = string.IsNullOrWhiteSpace(settings.GraphicsQuality) ? "High" : settings.GraphicsQuality;
        var ui = NormalizeUiScale(settings.UiScalePercent);
        return ui != 100 ? $"{w}×{h}  ·  UI {ui}%  ·  {mode}  ·  {quality} quality" : $"{w}×{h}  ·  {mode}  ·  {quality} quality";
    }
}

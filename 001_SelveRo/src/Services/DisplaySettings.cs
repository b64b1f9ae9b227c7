using System.Text.RegularExpressions;
using SelveRo.Models;

namespace SelveRo.Services;

public sealed record DisplayPlan(int Width, int Height, int UiScalePercent, string WindowMode, string GraphicsQuality,
    string GamepadMode, string? RennetiaProfile, string? Slug);

/// <summary>The display plan of one saved login: its own choices, else the defaults in AppSettings.</summary>
public static class DisplaySettings
{
    public static DisplayPlan Resolve(AppSettings settings, SavedLogin? login)
    {
        var (width, height) = login is { ScreenWidth: > 0, ScreenHeight: > 0 } ? (login.ScreenWidth, login.ScreenHeight)
            : settings is { ScreenWidth: > 0, ScreenHeight: > 0 } ? (settings.ScreenWidth, settings.ScreenHeight)
            : GraphicsService.ParseResolution(null);
        var slug = login == null ? null : Slug(login);
        return new DisplayPlan(width, height,
            GraphicsService.NormalizeUiScale(login is { UiScalePercent: > 0 } ? login.UiScalePercent : settings.UiScalePercent),
            Pick(login?.WindowMode, settings.WindowMode, "Borderless"),
            Pick(login?.GraphicsQuality, settings.GraphicsQuality, "High"),
            GamepadService.Normalize(Pick(login?.GamepadMode, settings.GamepadMode, GamepadService.Config)),
            slug == null ? RennetiaBootService.ProfileName : RennetiaBootService.ProfileName + "-" + slug,
            slug);
    }

    /// <summary>File-name-safe slug of the login's label (else its account), or null when nothing is left.</summary>
    public static string? Slug(SavedLogin login)
    {
        var name = string.IsNullOrWhiteSpace(login.Label) ? login.Username : login.Label;
        var slug = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        return slug.Length == 0 ? null : slug;
    }

    static string Pick(string? own, string fallback, string standard) =>
        !string.IsNullOrWhiteSpace(own) ? own : !string.IsNullOrWhiteSpace(fallback) ? fallback : standard;
}

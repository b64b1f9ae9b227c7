/*
 * Turns a controller mode choice into a pad mode string, an input map string and an optional
 * device GUID, then writes them where the selected client reads them. Normalize folds free text
 * into one of the three modes, and Resolve builds a PadPlan from it, reading the existing registry
 * values for Config. Apply sends that plan to a boot XML file, to the registry, or to
 * AshitaBootService, depending on the client kind. Preview returns the same kind of status text
 * without writing anything. ReadFfxiRegistry and WriteFfxiRegistry share one list of key paths and
 * search the same three registry views.
 */
using System.IO;
using System.Xml.Linq;
using Microsoft.Win32;

namespace SelveRo.Services;

/// <summary>Xbox / XInput controller mapping for FFXI's gamepad settings.</summary>
public static class GamepadService
{
    public const string Config = "Use my FFXI Config";

    public const string Xbox = "Xbox (stock)";

    public const string Off = "Off";

    public static readonly string[] Modes = new[] { Config, Xbox, Off };

    public const string XboxPadMode = "1,1,0,0,1,1";
    public const string OffPadMode = "0,0,0,0,0,0";

    public static string Normalize(string? mode)
    {
        // Matching is loose. Blank or null gives Config, text starting with "Off" gives Off, text
        // containing "Xbox" gives Xbox, and anything else gives Config. Off is checked first, so
        // "off xbox" returns Off, while "XBOX 360" returns Xbox.
        if (string.IsNullOrWhiteSpace(mode)) return Config;
        if (mode.StartsWith(Off, StringComparison.OrdinalIgnoreCase)) return Off;
        if (mode.Contains("Xbox", StringComparison.OrdinalIgnoreCase)) return Xbox;
        return Config;
    }

    public const string XboxPadSin =
        "8,9,13,12,10,0,1,3,2,15,-1,-1,14,-33,-33,32,32,-36,-36,35,35,6,7,5,4,11,-1";

    private static readonly string[] RegistryPaths = new[]
    {
        @"SOFTWARE\WOW6432Node\PlayOnlineUS\SquareEnix\FinalFantasyXI",
        @"SOFTWARE\WOW6432Node\PlayOnlineEU\SquareEnix\FinalFantasyXI",
        @"SOFTWARE\WOW6432Node\PlayOnline\SquareEnix\FinalFantasyXI",
        @"SOFTWARE\PlayOnlineUS\SquareEnix\FinalFantasyXI",
        @"SOFTWARE\PlayOnlineEU\SquareEnix\FinalFantasyXI",
        @"SOFTWARE\PlayOnline\SquareEnix\FinalFantasyXI"
    };

    /// <summary>
    /// FromConfig is true only when Resolve took the values from the registry; Apply and Preview
    /// use it to tell a found map from the Xbox fallback.
    /// </summary>
    public sealed record PadPlan(string PadMode, string PadSin, string? PadGuid, bool FromConfig);

    public static string Apply(string clientKind, string clientPath, string gamepadMode, string? ashitaSlug = null)
    {
        // The plan is resolved before the client branch, so Config mode reads the registry even
        // when the result goes to the boot XML.
        var mode = Normalize(gamepadMode);
        var plan = Resolve(mode);
        if (string.Equals(clientKind, "Rennetia", StringComparison.OrdinalIgnoreCase))
        {
            // Managed Rennetia 4: this GUI writes only its dedicated boot XML, never Rennetia4's file.
            if (File.Exists(Path.Combine(clientPath, "LegendaryRennetiaHost.exe")))
            {
                // The XML is saved only after ManagedRennetia.Validate returns; a null GUID is
                // saved as an empty element, and this branch leaves the registry alone.
                ManagedRennetia.Validate(clientPath);
                new XDocument(new XElement("gamepad",
                    new XElement("padmode000", plan.PadMode),
                    new XElement("padsin000", plan.PadSin),
                    new XElement("padguid000", plan.PadGuid ?? ""))).Save(Path.Combine(clientPath, "legendary-gamepad.xml"));
                return "Saved controller settings for the separate Legendary Rennetia installation.";
            }
            // A found Config map is not written back, because those values were just read from the
            // registry.
            if (mode == Config && plan.FromConfig)
                return "Rennetia reads your FFXI Config map.";

            // False means no key could be opened for writing in any view.
            if (!WriteFfxiRegistry(plan.PadMode, plan.PadSin, plan.PadGuid))
                return mode == Off
                    ? "Could not turn the pad off in FFXI settings. Run the launcher as administrator, or uncheck Enable Gamepad in FFXI Config."
                    : "Could not write the Xbox map to FFXI settings. Run the launcher as administrator, or set the pad in FFXI Config.";

            return mode == Off
                ? "Wrote gamepad off to FFXI settings."
                : plan.FromConfig ? "Wrote your FFXI Config map to FFXI settings."
                : "Wrote the stock Xbox / XInput map to FFXI settings.";
        }

        // Any other client kind, or an Ashita path that is blank or missing, writes nothing and
        // only gets the status text below.
        if (string.Equals(clientKind, "Ashita", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(clientPath)
            && Directory.Exists(clientPath))
        {
            // The enabled flag is false only for Off; v3 installs also get the registry write,
            // whose result is ignored here.
            AshitaBootService.WriteGamepad(clientPath, plan.PadMode, plan.PadSin, plan.PadGuid, mode != Off, ashitaSlug);

            if (PathFinder.IsAshitaV3(clientPath))
                WriteFfxiRegistry(plan.PadMode, plan.PadSin, plan.PadGuid);
        }

        // Off wins first, then a found Config map, then Config without a map, which Resolve has
        // already given the Xbox plan.
        return mode == Off
            ? "Gamepad off. Ashita will not enumerate a controller."
            : mode == Config && plan.FromConfig ? "Using your FFXI Config map."
            : mode == Config ? "No Config map found — using Xbox."
            : "Using the stock Xbox / XInput map.";
    }

    public static string Preview(string clientKind, string gamepadMode)
    {
        var mode = Normalize(gamepadMode);
        var plan = Resolve(mode);
        var rennetia = string.Equals(clientKind, "Rennetia", StringComparison.OrdinalIgnoreCase);
        if (mode == Off)
            return rennetia ? "Off writes Enable Gamepad = no into FFXI settings." : "Gamepad off. Ashita will not enumerate a controller.";
        if (mode == Config && plan.FromConfig)
            return rennetia ? "Rennetia already reads your FFXI Config map." : "Using your FFXI Config map.";
        if (mode == Config) return "No Config map found — using Xbox.";
        return rennetia ? "Xbox writes the stock XInput map into FFXI settings." : "Using the stock Xbox / XInput map.";
    }

    private static PadPlan Resolve(string mode)
    {
        // Off keeps the Xbox input map and swaps in OffPadMode with no GUID; Config falls back to
        // the Xbox plan when ReadFfxiRegistry returns null.
        if (mode == Off)
            return new PadPlan(OffPadMode, XboxPadSin, null, false);
        if (mode == Config)
        {
            var fromConfig = ReadFfxiRegistry();
            if (fromConfig != null)
                return fromConfig with { FromConfig = true };
        }

        return new PadPlan(XboxPadMode, XboxPadSin, null, false);
    }

    public static PadPlan? ReadFfxiRegistry()
    {
        // Views are tried 32-bit, then 64-bit, then default, and paths in list order; the first
        // key with both mode and map non-blank wins. A missing key opens as null, which
        // ReadPadValue turns into null, so it is skipped.
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64, RegistryView.Default })
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            foreach (var path in RegistryPaths)
            {
                // An error opening or reading one key only skips that key.
                try
                {
                    using var key = hklm.OpenSubKey(path);
                    var padMode = ReadPadValue(key, "padmode000", "padmode");
                    var padSin = ReadPadValue(key, "padsin000", "padsin");
                    if (string.IsNullOrWhiteSpace(padMode) || string.IsNullOrWhiteSpace(padSin))
                        continue;
                    return new PadPlan(padMode, padSin, ReadPadValue(key, "padguid000", "padguid"), false);
                }
                catch { /* keep looking */ }
            }
        }

        return null;
    }

    private static bool WriteFfxiRegistry(string padMode, string padSin, string? padGuid)
    {
        var any = false;
        // Unlike the read, every existing key in every view is written, not just the first; a key
        // that cannot be opened writable throws and is skipped by the catch.
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64, RegistryView.Default })
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            foreach (var path in RegistryPaths)
            {
                try
                {
                    using var key = hklm.OpenSubKey(path, writable: true);
                    if (key == null)
                        continue;
                    // The suffixed names are always set, but the plain names are updated only if
                    // the key already has them, so no new plain values appear.
                    WritePadValue(key, "padmode000", padMode);
                    WritePadValue(key, "padsin000", padSin);
                    if (key.GetValue("padmode") != null) WritePadValue(key, "padmode", padMode);
                    if (key.GetValue("padsin") != null) WritePadValue(key, "padsin", padSin);
                    // A blank or "-1" GUID is not written, so the Off and Xbox plans, whose GUID
                    // is null, leave any stored GUID in place.
                    if (!string.IsNullOrWhiteSpace(padGuid) && padGuid != "-1")
                        WritePadValue(key, "padguid000", padGuid);
                    any = true;
                }
                catch { /* keep writing */ }
            }
        }

        return any;
    }

    private static string? ReadPadValue(RegistryKey? key, params string[] names)
    {
        if (key == null)
            return null;
        foreach (var name in names)
        {
            // Names are tried in order, so the suffixed name wins over the plain one. Multi-string
            // values are joined with commas, and other kinds go through ToString. Blank and "-1"
            // count as unset and move to the next name. A trailing period is trimmed:
            // "1,1,0,0,1,1." returns "1,1,0,0,1,1".
            var raw = key.GetValue(name) switch
            {
                string s => s.Trim(),
                string[] arr => string.Join(",", arr).Trim(),
                var other => other?.ToString()?.Trim()
            };
            if (string.IsNullOrWhiteSpace(raw) || raw == "-1")
                continue;
            return raw.TrimEnd('.');
        }

        return null;
    }

    private static void WritePadValue(RegistryKey key, string name, string value)
    {
        // Values are stored as strings whatever kind the value had before.
        key.SetValue(name, value, RegistryValueKind.String);
    }

}

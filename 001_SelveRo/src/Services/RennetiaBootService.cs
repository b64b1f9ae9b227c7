/*
 * Points a named profile in a settings.xml inside the given folder at the loader and its
 * arguments, or mirrors graphics values into that profile, and starts the executable found there.
 * Both writers load the file or begin a fresh document, find the profile by case-insensitive name
 * or append one, and set child elements by first match, so repeated calls overwrite values instead
 * of adding duplicates. Launch reads nothing from the file; it only passes the profile name on the
 * command line.
 */
using System.Xml; using System.Diagnostics; using System.IO;

namespace SelveRo.Services;

public static class RennetiaBootService
{
    public const string ProfileName = "Legendary";

    /// <summary>Writes the launch profile into Rennetia settings.xml with the loader and its arguments; sets an English client region when the game folder is supplied.</summary>
    public static string WriteLegendaryProfile(string rennetiaPath, string xiloaderPath, string command, string profileName = null, string ffxiPath = null)
    {
        // A blank or whitespace name falls back to ProfileName, the same rule WriteGraphics and
        // Launch apply.
        var name = string.IsNullOrWhiteSpace(profileName) ? ProfileName : profileName;
        var xml = Path.Combine(rennetiaPath, "settings.xml");
        var doc = new XmlDocument();
        if (File.Exists(xml)) doc.Load(xml);
        else doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));

        var root = doc.DocumentElement;
        // A fresh document has only its declaration, so a settings root element is created here.
        if (root == null) { root = doc.CreateElement("settings"); doc.AppendChild(root); }

        XmlElement profile = null;
        // Only direct children of the root are searched, and the first matching profile wins.
        foreach (XmlNode n in root.ChildNodes)
            if (n is XmlElement e && e.Name == "profile" && string.Equals(e.GetAttribute("name"), name, StringComparison.OrdinalIgnoreCase)) { profile = e; break; }
        if (profile == null) { profile = doc.CreateElement("profile"); profile.SetAttribute("name", name); root.AppendChild(profile); }

        SetChild(doc, profile, "consolekey", "Insert");
        SetChild(doc, profile, "allowwinkey", "true");
        // With a game folder, the region comes from ClientRegion.RequireEnglish and the command is
        // rewritten by ClientRegion.LoaderCommand, so args stores the rewritten command.
        if (!string.IsNullOrWhiteSpace(ffxiPath)) { var region = ClientRegion.RequireEnglish(ffxiPath); SetChild(doc, profile, "region", region.ToString()); command = ClientRegion.LoaderCommand(command, region); }
        SetChild(doc, profile, "args", command);
        SetChild(doc, profile, "executable", xiloaderPath);
        // The returned value is the path of the settings file just saved.
        PrivateFiles.SaveXml(doc, xml);
        return xml;
    }

    /// <summary>Mirrors launcher graphics into the Rennetia profile.</summary>
    public static void WriteGraphics(string rennetiaPath, int width, int height, int uiScalePercent, string windowMode, string profileName = null)
    {
        if (string.IsNullOrWhiteSpace(rennetiaPath) || !Directory.Exists(rennetiaPath)) return;
        var name = string.IsNullOrWhiteSpace(profileName) ? ProfileName : profileName;
        var xml = Path.Combine(rennetiaPath, "settings.xml");
        var doc = new XmlDocument();
        if (File.Exists(xml)) doc.Load(xml);
        else doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));

        var root = doc.DocumentElement;
        if (root == null) { root = doc.CreateElement("settings"); doc.AppendChild(root); }

        XmlElement profile = null;
        foreach (XmlNode n in root.ChildNodes)
            if (n is XmlElement e && e.Name == "profile" && string.Equals(e.GetAttribute("name"), name, StringComparison.OrdinalIgnoreCase)) { profile = e; break; }
        if (profile == null) { profile = doc.CreateElement("profile"); profile.SetAttribute("name", name); root.AppendChild(profile); }

        // Matching ignores case, and any other value falls to BorderlessWindow; for example
        // "Borderless" or "" both give BorderlessWindow.
        var mode = windowMode.ToLowerInvariant() switch
        {
            "fullscreen" => "Fullscreen",
            "windowed" => "Window",
            _ => "BorderlessWindow"
        };

        SetChild(doc, profile, "width", width.ToString());
        SetChild(doc, profile, "height", height.ToString());
        SetChild(doc, profile, "windowmode", mode);
        SetChild(doc, profile, "uiscale", GraphicsService.FormatUiScaleValue(uiScalePercent));
        SetChild(doc, profile, "allowwinkey", "true");
        // Removes the older resolution, windowed and noborder elements so only the width, height
        // and windowmode form remains; RemoveChild deletes just the first element of each name.
        RemoveChild(profile, "resolution");
        RemoveChild(profile, "windowed");
        RemoveChild(profile, "noborder");
        PrivateFiles.SaveXml(doc, xml);
    }

    public static string FindExe(string rennetiaPath)
    {
        // The two spellings are tried in order, and null means neither file exists.
        foreach (var candidate in new[] { "Rennetia.exe", "rennetia.exe" })
        {
            var path = Path.Combine(rennetiaPath, candidate);
            if (File.Exists(path)) return path;
        }

        return null;
    }

    public static void Launch(string rennetiaPath, string profileName = null)
    {
        var exe = FindExe(rennetiaPath) ?? throw new InvalidOperationException("Rennetia.exe was not found in that folder.");
        var name = string.IsNullOrWhiteSpace(profileName) ? ProfileName : profileName;
        // ArgumentList passes -p, the profile name and --no-steam as separate arguments, so a name
        // with spaces stays a single argument.
        Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = rennetiaPath, UseShellExecute = true, ArgumentList = { "-p", name, "--no-steam" } });
    }

    private static void SetChild(XmlDocument doc, XmlElement parent, string name, string value)
    {
        XmlElement child = null;
        foreach (XmlNode n in parent.ChildNodes)
            if (n is XmlElement e && e.Name == name) { child = e; break; }
        // An existing child is reused, otherwise a new one is appended at the end; InnerText
        // replaces whatever content it had.
        if (child == null) { child = doc.CreateElement(name); parent.AppendChild(child); }
        child.InnerText = value;
    }

    private static void RemoveChild(XmlElement parent, string name)
    {
        XmlNode hit = null;
        foreach (XmlNode n in parent.ChildNodes)
            if (n is XmlElement e && e.Name == name) { hit = e; break; }
        if (hit != null) parent.RemoveChild(hit);
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Launcher
{
    /// <summary>A &lt;profile name="..."&gt; of settings.xml, with the values SelveRo writes into it.</summary>
    internal class Profile : INotifyPropertyChanged
    {
        static readonly Regex AddonLine = new Regex(@"^\s*lua\s+(?:load|l)\s+(\S+)\s*$", RegexOptions.IgnoreCase);
        static readonly Regex PluginLine = new Regex(@"^\s*load\s+(\S+)\s*$", RegexOptions.IgnoreCase);

        string savedName;

        public Profile(XmlElement element)
        {
            this.Name = this.savedName = element.GetAttribute("name");
            this.Executable = Child(element, "executable");
            this.Args = Child(element, "args");
            this.Region = Child(element, "region");
            this.ConsoleKey = Child(element, "consolekey");
            this.AllowWinKey = Child(element, "allowwinkey");
            this.Width = Child(element, "width");
            this.Height = Child(element, "height");
            this.WindowMode = Child(element, "windowmode");
            this.UiScale = Child(element, "uiscale");
        }

        public string Name { get; set; }
        public string Executable { get; set; }
        public string Args { get; set; }
        public string Region { get; set; }
        public string ConsoleKey { get; set; }
        public string AllowWinKey { get; set; }
        public string Width { get; set; }
        public string Height { get; set; }
        public string WindowMode { get; set; }
        public string UiScale { get; set; }

        /// <summary>Writes the values into this profile's element of settings.xml; other profiles and unknown elements stay as they are.</summary>
        public void Save()
        {
            var document = Core.LoadSettings();
            var element = document.DocumentElement.ChildNodes.OfType<XmlElement>()
                .FirstOrDefault(e => e.Name == "profile" && string.Equals(e.GetAttribute("name"), this.savedName, StringComparison.OrdinalIgnoreCase))
                ?? (XmlElement)document.DocumentElement.AppendChild(document.CreateElement("profile"));

            element.SetAttribute("name", this.Name);
            Core.SetChild(element, "executable", this.Executable);
            Core.SetChild(element, "args", this.Args);
            Core.SetChild(element, "region", this.Region);
            Core.SetChild(element, "consolekey", this.ConsoleKey);
            Core.SetChild(element, "allowwinkey", this.AllowWinKey);
            Core.SetChild(element, "width", this.Width);
            Core.SetChild(element, "height", this.Height);
            Core.SetChild(element, "windowmode", this.WindowMode);
            Core.SetChild(element, "uiscale", this.UiScale);
            Core.SaveSettings(document);

            this.savedName = this.Name;
            this.PropertyChanged(this, new PropertyChangedEventArgs(null));
        }

        public event PropertyChangedEventHandler PropertyChanged = (s, e) => { };

        static string Child(XmlElement element, string name)
        {
            var child = element[name];
            return child == null ? null : child.InnerText;
        }

        // scripts/init.txt: "lua load <name>" loads an addon, "load <name>" a plugin (as SelveRo's AddonService.SetAutoload writes them).

        static string InitPath
        {
            get
            {
                return Path.Combine(Core.Root, "scripts", "init.txt");
            }
        }

        public static IEnumerable<string> EnabledAddons
        {
            get
            {
                return Loaded(AddonLine);
            }
        }

        public static void EnableAddon(string name)
        {
            Enable(AddonLine, name, "lua load " + name);
        }

        public static void DisableAddon(string name)
        {
            Disable(AddonLine, name);
        }

        public static IEnumerable<string> EnabledPlugins
        {
            get
            {
                return Loaded(PluginLine);
            }
        }

        public static void EnablePlugin(string name)
        {
            Enable(PluginLine, name, "load " + name);
        }

        public static void DisablePlugin(string name)
        {
            Disable(PluginLine, name);
        }

        static List<string> Lines()
        {
            return File.Exists(InitPath) ? File.ReadAllLines(InitPath).ToList() : new List<string>();
        }

        static List<string> Loaded(Regex pattern)
        {
            return Lines().Select(l => pattern.Match(l)).Where(m => m.Success).Select(m => m.Groups[1].Value).ToList();
        }

        static void Enable(Regex pattern, string name, string text)
        {
            if (Loaded(pattern).Contains(name))
                return;

            Directory.CreateDirectory(Path.GetDirectoryName(InitPath));
            File.WriteAllLines(InitPath, Lines().Concat(new[] { text }), new UTF8Encoding(false));
        }

        static void Disable(Regex pattern, string name)
        {
            File.WriteAllLines(InitPath, Lines().Where(l => pattern.Match(l).Groups[1].Value != name), new UTF8Encoding(false));
        }
    }
}

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace Launcher
{
    /// <summary>DirectPlay, the Windows feature PlayOnline needs; Windows 8 and later ship it disabled.</summary>
    internal class DirectPlay : Tool
    {
        public override string Name
        {
            get
            {
                return "DirectPlay";
            }
        }

        public override string Description
        {
            get
            {
                return "The Windows feature PlayOnline needs (Windows 8 and later). Turning it on or off asks for administrator rights.";
            }
        }

        public override Task InitializeTool()
        {
            return Task.FromResult(0);
        }

        public override bool CheckValid()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= new Version(6, 2);
        }

        public override bool CheckActive()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT InstallState FROM Win32_OptionalFeature WHERE Name = 'DirectPlay'"))
            using (var features = searcher.Get())
                return features.Cast<ManagementObject>().Any(feature => { using (feature) return Convert.ToUInt32(feature["InstallState"]) == 1; });
        }

        public override Task Activate()
        {
            return Dism("/Enable-Feature /FeatureName:DirectPlay /All");
        }

        public override Task Deactivate()
        {
            return Dism("/Disable-Feature /FeatureName:DirectPlay");
        }

        static Task Dism(string command)
        {
            // This process is 32-bit; Sysnative reaches the 64-bit dism that System32 redirection would hide.
            var system = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32";
            var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), system, "dism.exe"), "/Online " + command + " /NoRestart")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };

            return Task.Run(() =>
            {
                try
                {
                    using (var process = Process.Start(start))
                        process.WaitForExit();
                }
                catch (Win32Exception)
                {
                    // Administrator rights declined: the state is read again, unchanged.
                }
            });
        }
    }
}

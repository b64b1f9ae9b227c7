using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Launcher.Tasks;

namespace Launcher
{
    internal class Core
    {
        static readonly HttpClient Http = new HttpClient();

        static Core()
        {
            Root = AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>Rennetia's folder: the one of Rennetia.exe, holding settings.xml, Hook.dll and scripts/init.txt.</summary>
        public static string Root { get; set; }

        /// <summary>Rennetia's branch, saved in settings.xml: live (the default) or dev.</summary>
        public static string Branch
        {
            get
            {
                return Setting("branch") ?? "live";
            }
            set
            {
                var document = LoadSettings();
                SetChild(document.DocumentElement, "branch", value);
                SaveSettings(document);
            }
        }

        public static bool Dev
        {
            get
            {
                return Branch == "dev";
            }
        }

        /// <summary>The branch's feed root: &lt;feed&gt; of settings.xml (default https://files.rennetia.net/4/) followed by the branch.</summary>
        public static string FeedRoot
        {
            get
            {
                return (Setting("feed") ?? "https://files.rennetia.net/4/") + Branch + "/";
            }
        }

        public static Version LauncherVersion
        {
            get
            {
                return typeof(Core).Assembly.GetName().Version;
            }
        }

        static string SettingsPath
        {
            get
            {
                return Path.Combine(Root, "settings.xml");
            }
        }

        public Manifest Manifest { get; private set; }

        /// <summary>Creates settings.xml when there is none, reads the feed's manifest and fetches every file outside addons/ (but Rennetia.exe) that is missing or differs.</summary>
        public async System.Threading.Tasks.Task Update()
        {
            if (!File.Exists(SettingsPath))
                SaveSettings(LoadSettings());

            using (var stream = await Http.GetStreamAsync(FeedRoot + "manifest.json"))
                this.Manifest = (Manifest)new DataContractJsonSerializer(typeof(Manifest)).ReadObject(stream);

            foreach (var file in this.Manifest.Files.Where(f => !f.Path.StartsWith("addons/", StringComparison.OrdinalIgnoreCase) && !string.Equals(f.Path, "Rennetia.exe", StringComparison.OrdinalIgnoreCase)))
                await this.Fetch(file);
        }

        /// <summary>Fetches a file of the feed into Rennetia's folder unless it is there already; a download whose SHA-256 differs from the manifest's replaces nothing.</summary>
        public async System.Threading.Tasks.Task Fetch(ManifestFile file)
        {
            var path = Path.Combine(Root, file.Path);
            if (File.Exists(path) && string.Equals(Sha256(File.ReadAllBytes(path)), file.Sha256, StringComparison.OrdinalIgnoreCase))
                return;

            var data = await Http.GetByteArrayAsync(FeedRoot + file.Path);
            if (!string.Equals(Sha256(data), file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(file.Path + " from the feed does not match its SHA-256; it was not replaced.");

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", string.Empty);
        }

        public Task AddTask(Task task)
        {
            task.Start(this);
            return task;
        }

        public List<Profile> LoadProfiles()
        {
            return LoadSettings().DocumentElement.ChildNodes.OfType<XmlElement>()
                .Where(element => element.Name == "profile")
                .Select(element => new Profile(element))
                .ToList();
        }

        /// <summary>The profile named by "-p NAME" (case-insensitive), or null when the arguments name none.</summary>
        public Profile FindProfile(string[] args)
        {
            var index = Array.IndexOf(args, "-p");
            if (index < 0 || index + 1 >= args.Length)
                return null;

            var name = args[index + 1];
            var profile = this.LoadProfiles().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (profile == null)
                throw new InvalidOperationException("settings.xml has no profile named " + name + ".");

            return profile;
        }

        /// <summary>Starts the profile's executable with its arguments in the executable's folder, then loads Hook.dll into it when Hook.dll is beside Rennetia.exe.</summary>
        public Process Launch(Profile profile)
        {
            var executable = Path.Combine(Root, profile.Executable);
            var process = Process.Start(new ProcessStartInfo(executable, profile.Args ?? string.Empty)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(executable)
            });

            var hook = Path.Combine(Root, "Hook.dll");
            if (File.Exists(hook))
                LoadHook(process, hook);

            return process;
        }

        /// <summary>Makes the process call LoadLibraryW(hook) on a thread of its own, and waits for it.</summary>
        static void LoadHook(Process process, string hook)
        {
            var bytes = Encoding.Unicode.GetBytes(hook + "\0");
            var memory = NativeMethods.VirtualAllocEx(process.Handle, IntPtr.Zero, (UIntPtr)bytes.Length, NativeMethods.MEM_COMMIT | NativeMethods.MEM_RESERVE, NativeMethods.PAGE_READWRITE);
            if (memory == IntPtr.Zero)
                throw new Win32Exception();

            try
            {
                UIntPtr written;
                if (!NativeMethods.WriteProcessMemory(process.Handle, memory, bytes, (UIntPtr)bytes.Length, out written))
                    throw new Win32Exception();

                var loadLibrary = NativeMethods.GetProcAddress(NativeMethods.GetModuleHandle("kernel32.dll"), "LoadLibraryW");
                var thread = NativeMethods.CreateRemoteThread(process.Handle, IntPtr.Zero, UIntPtr.Zero, loadLibrary, memory, 0, IntPtr.Zero);
                if (thread == IntPtr.Zero)
                    throw new Win32Exception();

                NativeMethods.WaitForSingleObject(thread, NativeMethods.INFINITE);
                NativeMethods.CloseHandle(thread);
            }
            finally
            {
                NativeMethods.VirtualFreeEx(process.Handle, memory, UIntPtr.Zero, NativeMethods.MEM_RELEASE);
            }
        }

        internal static XmlDocument LoadSettings()
        {
            var document = new XmlDocument();
            if (File.Exists(SettingsPath))
                document.Load(SettingsPath);
            if (document.DocumentElement == null)
                document.AppendChild(document.CreateElement("settings"));

            return document;
        }

        internal static void SaveSettings(XmlDocument document)
        {
            document.Save(SettingsPath);
        }

        static string Setting(string name)
        {
            var element = LoadSettings().DocumentElement[name];
            return element == null ? null : element.InnerText;
        }

        internal static void SetChild(XmlElement element, string name, string value)
        {
            if (value == null)
                return;

            var child = element[name] ?? (XmlElement)element.AppendChild(element.OwnerDocument.CreateElement(name));
            child.InnerText = value;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Launcher.Utilities;

namespace Launcher.ViewModels
{
    internal class CoreViewModel : ViewModel<Core>
    {
        static readonly Regex AddonPath = new Regex(@"^addons/([^/]+)/", RegexOptions.IgnoreCase);
        static readonly Regex PluginPath = new Regex(@"^plugins/([^/]+)\.dll$", RegexOptions.IgnoreCase);

        bool isLoading = true;
        string status = "Updating Rennetia…";
        Profile selectedProfile;
        List<AddonViewModel> addons = new List<AddonViewModel>();
        List<PluginViewModel> plugins = new List<PluginViewModel>();
        bool showHiddenPlugins;

        public CoreViewModel() : base(new Core())
        {
            this.Profiles = this.Model.LoadProfiles();
            this.SaveCommand = new RelayCommand<Profile>(this.Save);
            this.Tools = new List<Tool> { new DirectPlay() };
            foreach (var tool in this.Tools)
                tool.Initialize();

            this.Loading = this.Load();
        }

        public Core Core
        {
            get
            {
                return this.Model;
            }
        }

        /// <summary>The start: Core's update, then the addon and plugin lists.</summary>
        public System.Threading.Tasks.Task Loading { get; private set; }

        public bool IsLoading
        {
            get
            {
                return this.isLoading;
            }
            private set
            {
                this.isLoading = value;
                this.NotifyPropertyChanged("IsLoading");
            }
        }

        public string Status
        {
            get
            {
                return this.status;
            }
            private set
            {
                this.status = value;
                this.NotifyPropertyChanged("Status");
            }
        }

        public List<Profile> Profiles { get; private set; }

        public Profile SelectedProfile
        {
            get
            {
                return this.selectedProfile;
            }
            set
            {
                this.selectedProfile = value;
                this.NotifyPropertyChanged("SelectedProfile");
            }
        }

        public ICommand SaveCommand { get; private set; }

        public List<AddonViewModel> Addons
        {
            get
            {
                return this.addons;
            }
        }

        public List<PluginViewModel> Plugins
        {
            get
            {
                return this.plugins.Where(plugin => this.showHiddenPlugins || !plugin.Model.Hidden).ToList();
            }
        }

        public List<Tool> Tools { get; private set; }

        public bool Dev
        {
            get
            {
                return Core.Dev;
            }
            set
            {
                Core.Branch = value ? "dev" : "live";
                this.NotifyPropertyChanged("Dev");
                this.NotifyPropertyChanged("FeedRoot");
            }
        }

        public string FeedRoot
        {
            get
            {
                return Core.FeedRoot;
            }
        }

        public void Launch(Profile profile)
        {
            if (profile != null)
                this.Model.Launch(profile);
        }

        void Save(Profile profile)
        {
            if (profile != null)
                profile.Save();
        }

        public void ShowHiddenPlugins()
        {
            this.showHiddenPlugins = true;
            this.NotifyPropertyChanged("Plugins");
        }

        async System.Threading.Tasks.Task Load()
        {
            try
            {
                await this.Model.Update();
                this.Status = null;
            }
            catch (Exception e)
            {
                this.Status = e.Message;
            }

            var files = this.Model.Manifest == null ? new List<ManifestFile>() : this.Model.Manifest.Files;
            var folder = Path.Combine(Core.Root, "addons");
            var installed = Directory.Exists(folder) ? Directory.GetDirectories(folder).Select(Path.GetFileName) : Enumerable.Empty<string>();
            this.addons = files.Select(f => AddonPath.Match(f.Path)).Where(m => m.Success).Select(m => m.Groups[1].Value)
                .Concat(installed).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(name => new AddonViewModel(new Addon(name))).ToList();
            this.plugins = files.Where(f => PluginPath.IsMatch(f.Path))
                .Select(f => new PluginViewModel(new Plugin(PluginPath.Match(f.Path).Groups[1].Value, f.Hidden))).ToList();
            this.NotifyPropertyChanged("Addons");
            this.NotifyPropertyChanged("Plugins");
            this.IsLoading = false;
        }
    }
}

using System.Linq;
using Launcher.Utilities;

namespace Launcher.ViewModels
{
    internal class PluginViewModel : ViewModel<Plugin>
    {
        public PluginViewModel(Plugin plugin) : base(plugin)
        {
        }

        public bool IsEnabled
        {
            get
            {
                return Profile.EnabledPlugins.Any(name => name == this.Model.Name);
            }
            set
            {
                if (value)
                    Profile.EnablePlugin(this.Model.Name);
                else
                    Profile.DisablePlugin(this.Model.Name);

                this.NotifyPropertyChanged("IsEnabled");
            }
        }
    }
}

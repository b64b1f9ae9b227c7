/*
 * Wraps an addon for the view, with an install command and an enabled flag that reads and writes
 * the addon's name in the profile's enabled list.
 */
using System.Linq;
using System.Windows.Input;
using Launcher.Tasks;
using Launcher.Utilities;

namespace Launcher.ViewModels
{
    internal class AddonViewModel : ViewModel<Addon>
    {
        public AddonViewModel(Addon addon) : base(addon)
        {
            this.InstallCommand = new RelayCommand<Core>(this.Install);
        }

        public ICommand InstallCommand { get; private set; }

        private Task task;
        public Task Task
        {
            get
            {
                return this.task;
            }
            set
            {
                this.task = value;
                this.NotifyPropertyChanged("Task");
            }
        }

        public bool IsEnabled
        {
            get
            {
                // Recomputed from the enabled list on every read, with no backing field, and
                // matched by exact name.
                return Profile.EnabledAddons.Any(name => name == this.Model.Name);
            }
            set
            {
                if (value)
                    Profile.EnableAddon(this.Model.Name);
                else
                    Profile.DisableAddon(this.Model.Name);

                this.NotifyPropertyChanged("IsEnabled");
            }
        }

        private void Install(Core core)
        {
            // Keeps the task returned by the core so the view can bind to it, then marks the addon
            // enabled.
            this.Task = core.AddTask(new InstallAddonTask(this.Model));
            this.IsEnabled = true;
        }
    }
}

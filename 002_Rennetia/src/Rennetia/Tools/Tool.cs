/*
 * Models a switchable launcher tool and exposes its state as bindable properties. Initialize runs
 * the subclass setup and stores CheckValid in IsValid. Setting IsActive asks the subclass to
 * Activate or Deactivate. Both paths go through Wrap, which keeps IsWorking raised for the
 * duration and afterwards rereads the real state, so IsActive ends up reflecting IsValid and
 * CheckActive rather than the requested value.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Launcher
{
    abstract class Tool : INotifyPropertyChanged
    {
        bool isValid;
        bool isWorking;
        bool isActive;

        public abstract string Name { get; }

        public abstract string Description { get; }

        public bool IsValid
        {
            get
            {
                return this.isValid;
            }
            set
            {
                this.isValid = value;
                this.NotifyPropertyChanged("IsValid");
            }
        }

        public bool IsActive
        {
            get
            {
                return this.isActive;
            }
            set
            {
                this.isActive = value;
                // The requested state is stored first because Work reads the field to choose
                // between Activate and Deactivate.
                this.Work();
                this.NotifyPropertyChanged("IsActive");
            }
        }

        public bool IsWorking
        {
            get
            {
                return this.isWorking;
            }
            set
            {
                this.isWorking = value;
                this.NotifyPropertyChanged("IsWorking");
            }
        }

        public async void Initialize()
        {
            await this.Wrap(async () =>
            {
                await this.InitializeTool();
                this.IsValid = this.CheckValid();
            });
        }

        async void Work()
        {
            await this.Wrap(async () =>
            {
                if (this.isActive)
                    await this.Activate();
                else
                    await this.Deactivate();
            });
        }

        /// <summary>
        /// Runs a subclass action with IsWorking set. The finally block runs even when the action
        /// throws and recomputes isActive, so a change that failed or was refused falls back to the
        /// tool's actual state. For example, an invalid tool reads as inactive whatever CheckActive
        /// returns.
        /// </summary>
        async Task Wrap(Func<Task> action)
        {
            this.IsWorking = true;
            try
            {
                await action();
            }
            finally
            {
                this.isActive = this.IsValid && this.CheckActive();
                this.NotifyPropertyChanged("IsActive");
                this.IsWorking = false;
            }
        }

        public abstract Task InitializeTool();

        public abstract bool CheckValid();

        public abstract bool CheckActive();

        public abstract Task Activate();

        public abstract Task Deactivate();

        private void NotifyPropertyChanged([CallerMemberName] string property = null)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(property));
        }

        public event PropertyChangedEventHandler PropertyChanged = (s, e) => { };
    }
}

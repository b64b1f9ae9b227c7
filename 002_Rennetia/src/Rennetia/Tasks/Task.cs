using System;
using System.ComponentModel;

namespace Launcher.Tasks
{
    /// <summary>Work that Core runs in the background (Core.AddTask); Status is shown beside what started it.</summary>
    internal abstract class Task : INotifyPropertyChanged
    {
        string status;

        public string Status
        {
            get
            {
                return this.status;
            }
            private set
            {
                this.status = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs("Status"));
            }
        }

        public System.Threading.Tasks.Task Completion { get; private set; }

        internal void Start(Core core)
        {
            this.Completion = this.Wrap(core);
        }

        async System.Threading.Tasks.Task Wrap(Core core)
        {
            this.Status = "Working…";
            try
            {
                await this.Run(core);
                this.Status = "Done";
            }
            catch (Exception e)
            {
                this.Status = e.Message;
            }
        }

        protected abstract System.Threading.Tasks.Task Run(Core core);

        public event PropertyChangedEventHandler PropertyChanged = (s, e) => { };
    }
}

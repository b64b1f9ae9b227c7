using System.ComponentModel;

namespace Launcher.Utilities
{
    internal abstract class ViewModel<T> : INotifyPropertyChanged
    {
        protected ViewModel(T model)
        {
            this.Model = model;
        }

        public T Model { get; private set; }

        protected void NotifyPropertyChanged(string property)
        {
            this.PropertyChanged(this, new PropertyChangedEventArgs(property));
        }

        public event PropertyChangedEventHandler PropertyChanged = (s, e) => { };
    }
}

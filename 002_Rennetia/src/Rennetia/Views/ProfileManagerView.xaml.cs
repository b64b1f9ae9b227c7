using Launcher.ViewModels;
using System.Windows.Input;

namespace Launcher.Views
{
    /// <summary>
    /// Interaction logic for ProfileManagerView.xaml
    /// </summary>
    internal partial class ProfileManagerView
    {
        public ProfileManagerView()
        {
            InitializeComponent();
        }

        private void Launch(object sender, MouseButtonEventArgs e)
        {
            var profile = (Profile)this.ProfileList.SelectedValue;
            ((CoreViewModel)this.DataContext).Launch(profile);
        }
    }
}

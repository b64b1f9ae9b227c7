/*
 * Code-behind for the profile list that launches a profile on mouse input.
 */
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

        /// <summary>
        /// Hands the selected profile to the core view model; the DataContext must be a
        /// CoreViewModel or the cast throws.
        /// </summary>
        private void Launch(object sender, MouseButtonEventArgs e)
        {
            ((CoreViewModel)this.DataContext).Launch((Profile)this.ProfileList.SelectedValue);
        }
    }
}

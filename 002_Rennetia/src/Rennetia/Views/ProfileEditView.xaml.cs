/*
 * Code-behind for the profile editor that tidies the name box and the tab selection.
 */
using Launcher.Utilities;
using Launcher.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Launcher.Views
{
    /// <summary>
    /// Interaction logic for ProfileEditView.xaml
    /// </summary>
    internal partial class ProfileEditView
    {
        public ProfileEditView()
        {
            InitializeComponent();
            // Scrolls the name back to its start once editing ends, so a long name shows its
            // beginning.
            ProfileName.LostFocus += (s, e) => ProfileName.ScrollToHome();
            this.IsVisibleChanged += this.ResetTab;
        }

        private void ResetTab(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Hiding the view selects the settings tab again, so the next visit opens on it.
            if (!(bool)e.NewValue)
                RennetiaSettingsTab.IsChecked = true;
        }
    }
}

/*
 * Tab bar code-behind that watches keys typed while the plugins tab is selected. Once the full key
 * sequence has been entered, it shows the hidden plugins.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Launcher.ViewModels;

namespace Launcher.Views
{
    /// <summary>
    /// Interaction logic for TabView.xaml
    /// </summary>
    internal partial class TabView : UserControl
    {
        private static readonly Key[] KonamiCode = { Key.Up, Key.Up, Key.Down, Key.Down, Key.Left, Key.Right, Key.Left, Key.Right, Key.B, Key.A };
        /// <summary>
        /// Index of the next expected key in the sequence; reaching the sequence length completes
        /// it.
        /// </summary>
        private int CodeIndex;
        private bool KonamiUnlocked;

        public TabView()
        {
            this.InitializeComponent();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Checking stops after the first unlock, so the hidden plugins are revealed only once
            // per view.
            if (!this.KonamiUnlocked && this.PluginsTab.IsChecked.GetValueOrDefault() && e != null)
                this.CheckKonamiCode(e.Key);

            base.OnPreviewKeyDown(e);
        }

        private void CheckKonamiCode(Key key)
        {
            // Example: after Up, Up, Down, pressing Left resets the index to 0, while pressing Up
            // restarts it at 1.
            if (key != KonamiCode[this.CodeIndex])
            {
                // The mismatching key may itself start the code again; a third Up still leaves Up, Up entered.
                this.CodeIndex = key != KonamiCode[0] ? 0 : this.CodeIndex == 2 ? 2 : 1;
                return;
            }

            ++this.CodeIndex;
            if (this.CodeIndex < KonamiCode.Length)
                return;

            this.KonamiUnlocked = true;
            ((CoreViewModel)this.DataContext).ShowHiddenPlugins();
        }
    }
}

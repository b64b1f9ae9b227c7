using System.Windows.Controls;

namespace Launcher.Views
{
    /// <summary>
    /// Interaction logic for SplashView.xaml
    /// </summary>
    internal partial class SplashView : UserControl
    {
        /// <summary>
        /// All behavior is defined in the XAML.
        /// </summary>
        public SplashView()
        {
            InitializeComponent();
        }
    }
}

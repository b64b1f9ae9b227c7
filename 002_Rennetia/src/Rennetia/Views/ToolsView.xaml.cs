using System.Windows.Controls;

namespace Launcher.Views
{
    /// <summary>
    /// Interaction logic for ToolsView.xaml
    /// </summary>
    internal partial class ToolsView : UserControl
    {
        /// <summary>
        /// All behavior is defined in the XAML.
        /// </summary>
        public ToolsView()
        {
            InitializeComponent();
        }
    }
}

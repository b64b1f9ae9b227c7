/*
 * Code-behind for the plugin manager view; it only loads the XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Launcher.Views
{
    /// <summary>
    /// Interaction logic for PluginManagerView.xaml
    /// </summary>
    internal partial class PluginManagerView : UserControl
    {
        public PluginManagerView()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for the addon manager view; its handler passes the URI of a clicked link to
 * Process.Start.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Input;

namespace Launcher.Views
{
    /// <summary>
    /// Interaction logic for AddonManagerView.xaml
    /// </summary>
    internal partial class AddonManagerView : UserControl
    {
        public AddonManagerView()
        {
            InitializeComponent();
        }

        private void RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The busy cursor lasts only while the process starts. The finally block clears the
            // override even on failure, and the listed exceptions are ignored, so a link that
            // cannot be opened does nothing.
            try
            {
                Mouse.OverrideCursor = Cursors.AppStarting;
                Process.Start(e.Uri.ToString());
            }
            catch (Win32Exception) { }
            catch (ObjectDisposedException) { }
            catch (FileNotFoundException) { }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }
    }
}

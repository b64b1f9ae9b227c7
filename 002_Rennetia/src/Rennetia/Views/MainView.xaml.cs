/*
 * Main window code-behind. It sets the title, extends the frame into the client area when desktop
 * composition is on, and handles drag, close and minimize requests raised by the window's own
 * controls.
 */
using Launcher.Tasks;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace Launcher.Views
{
    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    internal partial class MainView : Window
    {
        public MainView()
        {
            this.InitializeComponent();
            this.Title = Core.Dev ? $"Rennetia - Development - {Core.LauncherVersion}" : "Rennetia";
        }

        /// <summary>
        /// This runs here because the window handle exists only once the source is initialized. The
        /// negative top margin asks DWM to extend the frame over the whole client area. Both calls
        /// are skipped when composition is off, and if the DWM library or its entry points cannot
        /// be loaded, the window keeps its normal frame.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            uint attrValue = NativeMethods.DWMNCRP_ENABLED;

            var margins = new NativeMethods.MARGINS
            {
                cyTopHeight = -1
            };

            var handle = new WindowInteropHelper(this).Handle;

            try
            {
                bool composition;
                Marshal.ThrowExceptionForHR(NativeMethods.DwmIsCompositionEnabled(out composition));

                if (composition)
                {
                    Marshal.ThrowExceptionForHR(NativeMethods.DwmSetWindowAttribute(handle, NativeMethods.DWMWA_NCRENDERING_POLICY, ref attrValue, sizeof(uint)));
                    Marshal.ThrowExceptionForHR(NativeMethods.DwmExtendFrameIntoClientArea(handle, ref margins));
                }
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }

        void MoveWindow(object sender, MouseEventArgs e)
        {
            // DragMove needs the left button held down, so presses of other buttons are ignored.
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }

        void RequestClose(object sender, EventArgs e)
        {
            this.Close();
        }

        void RequestMinimize(object sender, EventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }
    }
}

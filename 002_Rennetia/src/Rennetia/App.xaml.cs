using System;
using System.Windows;
using System.Windows.Threading;
using Launcher.ViewModels;
using Launcher.Views;

namespace Launcher
{
    /// <summary>
    /// The start: "-p NAME" launches that profile of settings.xml without a window and exits
    /// ("--region", "--no-steam" and "--hide" are accepted too); otherwise the main window.
    /// </summary>
    internal partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            this.DispatcherUnhandledException += this.ShowError;

            try
            {
                var core = new Core();
                var profile = core.FindProfile(e.Args);
                if (profile != null)
                {
                    core.Launch(profile);
                    this.Shutdown();
                    return;
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Rennetia");
                this.Shutdown();
                return;
            }

            new MainView { DataContext = new CoreViewModel() }.Show();
        }

        void ShowError(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(e.Exception.Message, "Rennetia");
            e.Handled = true;
        }
    }
}

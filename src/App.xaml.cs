using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace CydaVan
{
    public partial class App : Application
    {
        /// <summary>"Local\" makes it one launcher per user session.</summary>
        private const string SingleInstanceName = @"Local\TelleTroDesktopLauncher";
        private static Mutex singleInstance;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The Add/Remove Programs entry starts "TelleTro.exe --uninstall".
            if (e.Args.Length > 0 && string.Equals(e.Args[0], "--uninstall", StringComparison.OrdinalIgnoreCase))
            {
                SelfInstaller.Uninstall();
                SelfInstaller.ScheduleFolderRemoval();
                Shutdown();
                return;
            }

            bool createdNew;
            singleInstance = new Mutex(true, SingleInstanceName, out createdNew);
            if (!createdNew)
            {
                // Another launcher is already running; it does the work.
                Shutdown();
                return;
            }

            if (!SelfInstaller.IsRunningInstalledCopy)
            {
                try
                {
                    SelfInstaller.Install();
                }
                catch (Exception ex)
                {
                    // Not installed, but this copy can still start the app.
                    Log.Write("Install failed: " + ex.Message);
                }
            }
            else
            {
                SelfInstaller.RefreshRegistration();
            }

            // A customer shortcut passes the ID; a self-updated launcher gets it through the hand-off file.
            string customerId = e.Args.Length > 0 ? e.Args[0] : CustomerIds.TakeHandOff();
            bool forceCustomerPrompt = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            new LauncherWindow(LauncherSettings.Load(), forceCustomerPrompt, customerId).Show();
        }

        /// <summary>Frees the lock before a self-update starts the new launcher.</summary>
        public static void ReleaseSingleInstance()
        {
            if (singleInstance != null)
            {
                singleInstance.ReleaseMutex();
                singleInstance.Dispose();
                singleInstance = null;
            }
        }
    }
}

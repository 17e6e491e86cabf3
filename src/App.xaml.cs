/*
 * Allows only one running instance by holding a named system-wide mutex. If another instance
 * already holds it, a message box is shown and the app shuts down before crash reporting or base
 * startup runs. On exit, the crash reporter is told the shutdown was clean.
 */
using System.Windows;

namespace WhatBeeped
{
    public partial class App : System.Windows.Application
    {
        private static System.Threading.Mutex? _singleInstanceMutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            // The Global prefix shares the name across user sessions, and createdNew is false when
            // another process already created the mutex.
            _singleInstanceMutex = new System.Threading.Mutex(true, @"Global\WhatBeeped_Windows_SingleInstance_Mutex", out bool createdNew);

            if (!createdNew)
            {
                System.Windows.MessageBox.Show(
                    "What Beeped? is already running in your Windows System Tray.",
                    "What Beeped?",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);

                Shutdown();
                return;
            }

            WhatBeeped.Diagnostics.CrashReporter.Initialize();

            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            WhatBeeped.Diagnostics.CrashReporter.MarkCleanShutdown();
            base.OnExit(e);
        }
    }
}

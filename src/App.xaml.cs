/*
 * Application entry that first lets LauncherUpdater take over as a helper process, and otherwise
 * logs startup and routes unhandled exceptions to LauncherLog.
 */
using System;
using System.Windows;

namespace Oven.Launcher
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // When the helper handles the arguments, clearing StartupUri keeps the main window
            // from opening before shutdown.
            if (LauncherUpdater.HandleHelper(e.Args)) { StartupUri = null; Shutdown(); return; }
            LauncherLog.Event("app.start", null, Environment.Is64BitProcess ? 64 : 32);
            // Covers exceptions on the UI dispatcher. The AppDomain handler below catches those on
            // other threads.
            DispatcherUnhandledException += (s, error) => LauncherLog.Event("app.unhandled", error.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, error) => LauncherLog.Event("app.fatal", error.ExceptionObject as Exception);
            base.OnStartup(e);
        }
    }
}

/*
 * Allows one launcher per session through a named mutex, held until Run returns, and runs the
 * launcher's window as the main window.
 */
using System;
using System.Threading;
using System.Windows;

namespace ZenreLia
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            bool createdNew;

            using (var mutex = new Mutex(true, @"Local\ZenreLiaLauncher", out createdNew))
            {
                // Another process already holds the mutex, so exit silently.
                if (!createdNew)
                {
                    return;
                }

                var app = new Application();
                app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                app.DispatcherUnhandledException += (s, e) =>
                {
                    // Unhandled UI exceptions end the app quietly instead of crashing.
                    e.Handled = true;
                    app.Shutdown();
                };

                var launcher = new Launcher();
                app.Run(launcher.Window);
            }
        }
    }
}

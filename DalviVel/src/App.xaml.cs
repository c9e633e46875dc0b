/*
 * Lets only one instance of the app run, using a named mutex taken at startup. A second launch
 * restores and brings forward the window of every other process with the same name, then exits.
 * The first instance shows a splash screen and, three seconds later, builds the main window on the
 * UI thread, closing the splash once that window has rendered. The static flag records which
 * branch ran, and IsNewInstance reads it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DalviVel
{
    public partial class App : Application
    {
       
        /// <summary>
        /// Created already owned by this process when createdNew is true, and kept in a static
        /// field for the life of the app.
        /// </summary>
        private static Mutex mutex;
        private static bool isNewInstance = false;

        protected override void OnStartup(StartupEventArgs e)
        {
            // tries to take control of the mutex to ensure we are an only instance of the app
            mutex = new Mutex(true, RaltaTor.GeneralConstants.UniqueIdentifier, out var createdNew);

            if (!createdNew)
            {
                isNewInstance = false;
                            
                // finds running instances and brings their window to foreground
                Process current = Process.GetCurrentProcess();
                // Matching by process name also finds copies started from another folder, as long
                // as the executable has the same name.
                foreach (Process process in Process.GetProcessesByName(current.ProcessName))
                {
                    if (process.Id != current.Id)
                    {
                        IntPtr handle = process.MainWindowHandle;
                        // A process with no main window yet, such as one still starting, has a
                        // zero handle and is skipped.
                        if (handle != IntPtr.Zero)
                        {
                            NativeMethods.ShowWindowAsync(handle, NativeMethods.SW_RESTORE);
                            NativeMethods.SetForegroundWindow(handle);
                        }
                    }
                }

                // Environment.Exit ends the process at once without finishing WPF startup, so the
                // return below is never reached.
                Environment.Exit(0);
                return;
            }
            else
            {
                isNewInstance = true;
                base.OnStartup(e);

                // Show the splash screen
                var splashScreen = new SplashScreen();

               
                splashScreen.Show();
                // The continuation runs off the UI thread, so the window is created through
                // Dispatcher.Invoke.
                Task.Delay(3000).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(() =>
                    {

                        // Open the main window after the delay
                        var mainWindow = new MainWindow();
                        // The splash stays up until the main window has first drawn its content,
                        // so the screen never goes blank between the two windows.
                        mainWindow.ContentRendered += (sender, renderArgs) =>
                        {
                            splashScreen.Close();
                        };

                        mainWindow.Show();
                    });
                });
            }
        }

        internal static bool IsNewInstance()
        {
            return isNewInstance;
        }
    }
}

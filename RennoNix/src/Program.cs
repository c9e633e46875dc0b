/*
 * Hides its own console window, waits until msiexec processes that were running at startup report
 * an exit, then makes sure the x64 VC_redist runtime is present. If either check fails, it
 * launches the VC_redist.x64.exe that sits beside this executable. Main drives the whole flow, and
 * the static waiting flag is the only state it shares with the Exited handler. The install step
 * runs only after the wait loop ends. Progress and exceptions go to Logger.
 */
using RaltaTor;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
namespace RennoNix
{
    class Program
    {
	    /// <summary>
	    /// Set true once any msiexec process accepts an Exited subscription and cleared by
	    /// Item_Exited; if no process could be subscribed it stays false and the wait loop is
	    /// skipped entirely.
	    /// </summary>
	    static bool waiting;
	     const int SW_HIDE = 0;
        const int SW_SHOW = 5;

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        static void Main(string[] args)
        {
            Logger.Log(new string('=',50));
            Logger.Log($"RaltaTorInstallePreReq Started");

            var handle = GetConsoleWindow();

            // Hide
            ShowWindow(handle, SW_HIDE);
           // GetProcesses takes one snapshot, and the filter is a case-insensitive substring test,
           // so any name containing "msiexec" counts; Count() and ToList() below each rerun the
           // filter over that same snapshot.
           var processes= Process.GetProcesses()
                            .Where(p => p.ProcessName.ToLower()
                            .Contains("msiexec"));

            Logger.Log($"RaltaTorInstallePreReq Binding Events with Process Count:[{processes.Count()}]");
            processes.ToList().ForEach((Process p) =>
            {
                try
                {
                    // Setting EnableRaisingEvents can throw, for example when the process has
                    // already exited or cannot be accessed; such a process is logged and skipped
                    // without touching waiting.
                    p.EnableRaisingEvents = true;
                    p.Exited += Item_Exited;
                    waiting = true;
                }
                catch (Exception ex)
                {
                    Logger.Log(ex, false);
                    Console.WriteLine(ex.Message);
                }
            });

            // Polls once per second, and the loop ends as soon as any one watched msiexec process
            // exits, not when all of them have.
            while (waiting)
            {
                Console.WriteLine("Wating...:"+DateTime.Now.ToString());
                Logger.Log("Wating...:" + DateTime.Now.ToString());
                Thread.Sleep(1000);
            }
            try
            {
                GetVCInstallerPath();
                // Short-circuit order: the DLL check runs only when the registry key exists, and a
                // false result from either check leads to installation.
                if (!IsVCRedistInstalledRegKey() || !IsVCRedistInstalledFiles())
                {
                    InstallVCRedistFromStartupPath();
                }
                else
                {
                    Logger.Log("VC_redist.x64 is installed.");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, false);
            }
           
        }

        /// <summary>
        /// Exited is raised on a thread-pool thread, and this write is what releases the polling
        /// loop in Main.
        /// </summary>
        private static void Item_Exited(object sender, EventArgs e)
        {
            waiting = false;
            Console.WriteLine($"Exited:{e} & {sender}");
        }

        static bool IsVCRedistInstalledRegKey()
        {
            Logger.Log($"Check if VC_redist.x64 is installed by checking the registry");           

            // Only the key's existence is tested; no version value under it is read.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
            {
                Logger.Log($"Check if VC_redist.x64 is installed : [{key!=null}]");
                return key != null;
            }
        }

        static bool IsVCRedistInstalledFiles()
        {
            string[] dllsPresentInVcRedist = { "msvcp140.dll", "vcruntime140.dll" };
            Logger.Log($"Looking for DLLs that are commonly present when VC_redist.x64 is installed:[{string.Join(";", dllsPresentInVcRedist)}]");

            string system32Path = Environment.GetFolderPath(Environment.SpecialFolder.System);

            // Returns false at the first missing DLL, so later names are neither checked nor
            // logged.
            foreach (string dll in dllsPresentInVcRedist)
            {
                if (!File.Exists(Path.Combine(system32Path, dll)))
                {
                    Logger.Log($"Missing DLL:[{dll}]");
                    return false;
                }
            }

            Logger.Log("All required DLLs are present");
            return true;
        }

        static void InstallVCRedistFromStartupPath()
        {
            try
            {
                string installerPath = GetVCInstallerPath();
                Logger.Log($"VC_redist.x64 installer path : [{installerPath}]");
                Logger.Log("Installing VC_redist.x64");

                string installerFileName = Path.GetFileName(installerPath);
                string installerDirectory = Path.GetDirectoryName(installerPath);

                // With UseShellExecute true, the runas verb requests elevation, and FileName holds
                // just the file name while WorkingDirectory is the installer's folder. The
                // arguments run the installer without UI and suppress its reboot.
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = installerFileName,
                    Arguments = "/install /quiet /norestart",
                    Verb = "runas",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Maximized,
                    WorkingDirectory = installerDirectory
                };

                Process vcRedistInstallerProcess = Process.Start(processStartInfo);

                vcRedistInstallerProcess.EnableRaisingEvents = true;
                vcRedistInstallerProcess.ErrorDataReceived += (object sender, DataReceivedEventArgs args) =>
                {
                    Logger.Log($"VC_redist.x64 ErrorDataReceived : [{args.Data}]");
                };
                vcRedistInstallerProcess.OutputDataReceived += (object sender, DataReceivedEventArgs args) =>
                {
                    Logger.Log($"VC_redist.x64 OutputDataReceived : [{args.Data}]");
                };
                vcRedistInstallerProcess.Exited += (object sender, EventArgs args) =>
                {
                    Logger.Log($"VC_redist.x64 Exited : [{args}]");
                };
                vcRedistInstallerProcess.Disposed += (object sender, EventArgs args) =>
                {
                    Logger.Log($"VC_redist.x64 Disposed : [{args}]");
                };
                // ExitCode is read before Dispose because it cannot be read from a disposed
                // Process.
                vcRedistInstallerProcess.WaitForExit();
                int exitCode = vcRedistInstallerProcess.ExitCode;
                vcRedistInstallerProcess.Dispose();
                Thread.Sleep(1000);
                // 3010: installed, a restart is still needed (the installer runs with /norestart).
                if (exitCode == 0 || exitCode == 3010)
                    Logger.Log($"{installerPath}[INSTALLED SUCCESSFULLY]");
                else
                    Logger.Log($"{installerPath}[INSTALL FAILED] ExitCode:[{exitCode}]");
            }
            catch (Exception ex)
            {
                Logger.Log(ex, false);
            }
        }

        /// <summary>
        /// The path is built from the running assembly's directory, and the existence check is only
        /// logged. A missing file surfaces later when Process.Start throws inside
        /// InstallVCRedistFromStartupPath and its catch logs the exception.
        /// </summary>
        static string GetVCInstallerPath()
        {
            Logger.Log($"VC_redist.x64 GetVCInstallerPath.");
            //Use Application Folder
            string startupPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Logger.Log($"VC_redist.x64 GetVCInstallerPath. startupPath:[{startupPath}]");
            string vcRedistInstallerPath = Path.Combine(startupPath, "VC_redist.x64.exe");
            Logger.Log($"VC_redist.x64 GetVCInstallerPath. vcRedistInstallerPath:[{vcRedistInstallerPath}]");
            Logger.Log($"VC_redist.x64 GetVCInstallerPath. FileExist:[{File.Exists(vcRedistInstallerPath)}]");
            return vcRedistInstallerPath;
        }

    }
}

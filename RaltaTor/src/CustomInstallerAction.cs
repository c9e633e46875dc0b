/*
 * Runs during installation as a custom action. It first tests the named mutex that the client app
 * also uses: if a mutex with that name already exists, it kills the first process named DalviVel.
 * It then checks for the x64 Visual C++ runtime in two ways, a registry key and two DLLs in the
 * system folder, and launches RennoNix.exe elevated from the installer assembly's folder if either
 * check fails. Every step writes to DalviVel.log through Logger.LogUCConnect. Any exception after
 * base.Install is logged instead of rethrown, so these steps cannot fail the install.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Threading;

namespace RaltaTor
{
    [RunInstaller(true)]
    public partial class CustomInstallerAction : Installer
    {
        /// <summary>
        /// Set only by InstallVCRedistFromStartupPath to the launched prerequisite process; it
        /// stays null if the launch throws.
        /// </summary>
        Process process = null;
        public CustomInstallerAction()
            : base()
        {
            // Creates the components container that the designer's Dispose override releases.
            InitializeComponent();
        }

        /// <summary>
        /// Stops an already running DalviVel process, then checks whether VC_redist.x64 is installed
        /// and starts the prerequisite installer if it is not.
        /// </summary>
        /// <param name="stateSaver"></param>
        public override void Install(IDictionary stateSaver)
        {
            // This call sits outside the try, so a failure in the base installer still reaches the
            // install engine, while failures in the steps below are only logged.
            base.Install(stateSaver);

            try
            {
                bool createdNew;
                // createdNew is false when a mutex with this name already exists in another
                // process; in that case this thread does not own it.
                Mutex mutex = new Mutex(true, GeneralConstants.UniqueIdentifier, out createdNew);
                // instance already running. kill it and run this one.
                if (!createdNew)
                {
                    try
                    {
                        // Only the first matching process is killed, and any Kill failure, such as
                        // the process having already exited, is swallowed so the install goes on.
                        var runningProcess = Process.GetProcessesByName("DalviVel").FirstOrDefault();
                        if (runningProcess != null)
                            runningProcess.Kill();
                    }
                    catch (Exception ex)
                    {
                        // ignored
                    }
                }
                // The installer only checks the mutex; holding it would make DalviVel started
                // meanwhile take itself for a second instance.
                if (createdNew)
                    mutex.ReleaseMutex();
                // When createdNew was false the mutex was never owned here, so disposing the
                // handle is all that is needed.
                mutex.Dispose();

                // Writes a line of 50 '=' characters that marks where this install's entries begin
                // in DalviVel.log.
                Logger.LogUCConnect("=".PadLeft(50, '='));

                // The runtime counts as installed only if both checks pass. The registry check
                // runs first and short-circuits, so a missing key skips the DLL check entirely.
                if (!this.IsVCRedistInstalledRegKey() || !IsVCRedistInstalledFiles())
                {
                    // Only starts the prerequisite installer; Install does not wait for it to
                    // finish.
                    InstallVCRedistFromStartupPath();
                }
                else
                    Logger.LogUCConnect("VC_redist.x64 is installed.");
            }
            catch (Exception ex)
            {
                // Passing true sends the exception to DalviVel.log, the same log as the rest of
                // Install.
                Logger.Log(ex, true);
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
        }

        /// <summary>
        /// Check the registry for the VC_redist.x64 runtime key
        /// </summary>
        bool IsVCRedistInstalledRegKey()
        {
            Logger.LogUCConnect("Check if VC_redist.x64 is installed by checking the registry");
            // OpenSubKey returns null when the key is absent, and that null becomes the false
            // result.
            using (RegistryKey localKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
            {
                bool isInstalled = localKey != null;
                Logger.LogUCConnect(string.Format("Check if VC_redist.x64 is installed : [{0}]", isInstalled));
                return isInstalled;
            }
        }


        /// <summary>
        /// Check the system folder for the DLLs that VC_redist.x64 installs
        /// </summary>
        private static bool IsVCRedistInstalledFiles()
        {
            // Check if the DLL exists in the system32 directory
            // Common DLLs present if VC_Redist.x64 is installed
            var sysRequiredDlls = new[] { "msvcp140.dll", "vcruntime140.dll" };
            Logger.LogUCConnect("Looking for DLLs that are commonly present when VC_redist.x64 is installed:[" + string.Join(";", sysRequiredDlls) + "]");

            var sysFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // Stops at the first missing file: if msvcp140.dll is absent, vcruntime140.dll is
            // never checked.
            foreach (var requiredDll in sysRequiredDlls)
            {
                if (!File.Exists(Path.Combine(sysFolder, requiredDll)))
                {
                    Logger.LogUCConnect("Missing DLL:[" + requiredDll + "]");
                    return false;
                }
            }

            Logger.LogUCConnect("All required DLLs are present");
            return true;
        }


        /// <summary>
        /// Install VC_Redist using the BiapUCInstallPreReq.exe
        /// </summary>
        private void InstallVCRedistFromStartupPath()
        {
            try
            {
                string preReqStartUpPath = "RennoNix.exe";
                // Joining the assembly folder with a bare file name and taking its directory gives
                // back the assembly folder, e.g. Dir\Setup.dll → Dir → Dir\RennoNix.exe → Dir.
                string workingFolder = Path.GetDirectoryName(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), preReqStartUpPath));
                // The "runas" verb needs UseShellExecute set to true and asks Windows to run the
                // file elevated.
                ProcessStartInfo startInfo = new ProcessStartInfo()
                {
                    FileName = preReqStartUpPath,
                    Verb = "runas",
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WorkingDirectory = workingFolder
                };
                process = Process.Start(startInfo);
                // Exited is raised only when EnableRaisingEvents is true.
                process.EnableRaisingEvents = true;
                process.ErrorDataReceived += (object sender, DataReceivedEventArgs args) =>
                {
                    Logger.LogUCConnect("RennoNix.x64 ErrorDataReceived : [" + args.Data + "]");
                };

                process.OutputDataReceived += (object sender, DataReceivedEventArgs args) =>
                {
                    Logger.LogUCConnect("RennoNix.x64 OutputDataReceived : [" + args.Data + "]");
                };

                process.Exited += (object sender, EventArgs args) =>
                {
                    Logger.LogUCConnect(string.Format("RennoNix.x64 Exited : [{0}]", args));
                };
                process.Disposed += (object sender, EventArgs args) =>
                {
                    Logger.LogUCConnect(string.Format("RennoNix.x64 Disposed : [{0}]", args));
                };

                // Blocks for one second and returns without waiting for the process to exit, so
                // the Exited entry is logged only if it fires while this installer process is
                // still running.
                Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                // A failed launch, for example when the elevation prompt is declined, ends up here
                // and is logged; the install continues.
                Logger.Log(ex, true);
            }
        }
    }
}

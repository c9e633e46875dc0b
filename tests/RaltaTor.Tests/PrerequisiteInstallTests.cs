/*
 * Each test builds a fresh MonoRun copy and sets the runtime state by creating the registry key
 * and DLLs or leaving them out. It then runs RennoNix.exe or installutil on RaltaTor.dll, reads
 * the log files, and checks whether VC_redist.args was written.
 */
namespace RaltaTor.Tests;

/// <summary>
/// 001 RennoNix and 007's installer action, run under Mono as the MSI runs them. One class: they
/// share Mono's registry key, so they run one after another.
/// </summary>
public class PrerequisiteInstallTests
{
    [Fact]
    public void RennoNix_WaitsForMsiexec_ThenInstallsTheRuntime()
    {
        using var run = new MonoRun();
        // The msiexec process lives two seconds. The HasExited check below shows RennoNix did not
        // finish before it was gone.
        using var msiexec = run.Msiexec(2);

        var output = run.Run("RennoNix.exe");

        Assert.True(msiexec.HasExited);
        Assert.Contains("Wating...", output);
        var log = run.Log("RaltaTor.log");
        Assert.Contains("Binding Events with Process Count:[1]", log);
        Assert.Contains("Check if VC_redist.x64 is installed : [False]", log);
        // VC_redist.args records the arguments the runtime installer was started with.
        Assert.Equal("/install /quiet /norestart", File.ReadAllText(run.InstallerArgs).Trim());
        Assert.Contains("[INSTALLED SUCCESSFULLY]", log);
    }

    [Fact]
    public void RennoNix_KeyAndDllsPresent_StartsNothing()
    {
        using var run = new MonoRun();
        // The key plus both DLLs counts as installed, so no installer arguments are written.
        run.SetRuntime(true, "msvcp140.dll", "vcruntime140.dll");

        run.Run("RennoNix.exe");

        Assert.Contains("VC_redist.x64 is installed.", run.Log("RaltaTor.log"));
        Assert.False(File.Exists(run.InstallerArgs));
    }

    [Fact]
    public void RennoNix_KeyWithoutOneDll_Installs()
    {
        using var run = new MonoRun();
        // The key alone is not enough: the missing DLL is logged by name and the install still
        // runs.
        run.SetRuntime(true, "msvcp140.dll");

        run.Run("RennoNix.exe");

        Assert.Contains("Missing DLL:[vcruntime140.dll]", run.Log("RaltaTor.log"));
        Assert.True(File.Exists(run.InstallerArgs));
    }

    [Fact]
    public void InstallerAction_RuntimeMissing_StartsRennoNix()
    {
        using var run = new MonoRun();
        // Without the key the runtime counts as missing, even with both DLLs present.
        run.SetRuntime(false, "msvcp140.dll", "vcruntime140.dll");

        run.Run("/usr/lib/mono/4.5/installutil.exe", "RaltaTor.dll");

        var log = run.Log("DalviVel.log");
        Assert.Contains("Check if VC_redist.x64 is installed : [False]", log);
        Assert.DoesNotContain("VC_redist.x64 is installed.", log);
        // RennoNix.exe is started without waiting: it logs, then runs the installer stand-in.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(run.InstallerArgs), 30_000));
        Assert.Contains("RaltaTorInstallePreReq Started", run.Log("RaltaTor.log"));
    }

    [Fact]
    public void InstallerAction_RuntimePresent_OnlyLogs()
    {
        using var run = new MonoRun();
        run.SetRuntime(true, "msvcp140.dll", "vcruntime140.dll");

        run.Run("/usr/lib/mono/4.5/installutil.exe", "RaltaTor.dll");

        Assert.Contains("VC_redist.x64 is installed.", run.Log("DalviVel.log"));
        // The pause gives any started RennoNix time to write its log before asserting that none
        // exists.
        Thread.Sleep(2000);
        Assert.False(File.Exists(Path.Combine(run.LogDir, "RaltaTor.log")));
    }

    [Fact]
    public void Logger_PastTenMegabytes_RotatesAndDropsTheOldest()
    {
        using var run = new MonoRun();
        run.SetRuntime(true, "msvcp140.dll", "vcruntime140.dll");
        // A log already at 10 MB makes the next write rotate first.
        using (var big = File.Create(Path.Combine(run.LogDir, "RaltaTor.log"))) big.SetLength(10 * 1024 * 1024);
        File.WriteAllText(Path.Combine(run.LogDir, "RaltaTor.1.log"), "one");
        File.WriteAllText(Path.Combine(run.LogDir, "RaltaTor.2.log"), "two");

        run.Run("RennoNix.exe");

        // Rotation shifts each file up one. The big log becomes .1, the old .1 becomes .2, the old
        // .2 is dropped, and a new log is begun, leaving three files.
        Assert.Equal(10 * 1024 * 1024, new FileInfo(Path.Combine(run.LogDir, "RaltaTor.1.log")).Length);
        Assert.Equal("one", run.Log("RaltaTor.2.log"));
        Assert.Contains("VC_redist.x64 is installed.", run.Log("RaltaTor.log"));
        Assert.Equal(3, Directory.GetFiles(run.LogDir, "RaltaTor*.log").Length);
    }
}

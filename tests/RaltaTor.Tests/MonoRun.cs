using System.Diagnostics;

namespace RaltaTor.Tests;

/// <summary>
/// A copy of the built 001 folder (RennoNix.exe, RaltaTor.dll and the stand-ins) run under Mono
/// with its own temp folder, so its logs and the stand-in's records are this test's alone.
/// Mono has no system folder: the runtime DLLs are looked for in the working folder.
/// </summary>
public sealed class MonoRun : IDisposable
{
    const string RuntimeKey = "/etc/mono/registry/LocalMachine/software/microsoft/visualstudio/14.0/vc/runtimes/x64";

    public string Dir { get; } = Directory.CreateTempSubdirectory("rennonix").FullName;
    public string Temp => Path.Combine(Dir, "tmp");
    public string LogDir => Path.Combine(Temp, "Welvitec", "RaltaTor");
    public string InstallerArgs => Path.Combine(Dir, "VC_redist.args");

    public MonoRun()
    {
        var config = new DirectoryInfo(AppContext.BaseDirectory).Parent!;
        var built = Path.Combine(config.FullName, "../../../../RennoNix/bin", config.Name, "net48");
        foreach (var f in Directory.GetFiles(built))
            File.Copy(f, Path.Combine(Dir, Path.GetFileName(f)));
        Directory.CreateDirectory(LogDir);
        if (Directory.Exists(RuntimeKey)) Directory.Delete(RuntimeKey, true);
    }

    public void SetRuntime(bool key, params string[] dlls)
    {
        if (key) Directory.CreateDirectory(RuntimeKey);
        foreach (var dll in dlls) File.WriteAllText(Path.Combine(Dir, dll), "");
    }

    public string Log(string name) => File.ReadAllText(Path.Combine(LogDir, name));

    public string Run(params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["TMPDIR"] = Temp;
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        Assert.True(p.WaitForExit(60_000), "mono did not finish");
        return output.Result + error.Result;
    }

    public Process Msiexec(int seconds) => Process.Start(Path.Combine(Dir, "msiexec"), seconds.ToString());

    public void Dispose()
    {
        if (Directory.Exists(RuntimeKey)) Directory.Delete(RuntimeKey, true);
        Directory.Delete(Dir, true);
    }
}

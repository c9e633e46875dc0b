using System.Diagnostics;

namespace Welvitec.AgentManager.Service.Helpers;

/// <summary>
/// Starts the service's PowerShell scripts: powershell.exe on Windows, pwsh elsewhere.
/// </summary>
public static class PowerShellHelper
{
    /// <summary>
    /// Start info for running the script with the given arguments, its standard error redirected.
    /// </summary>
    public static ProcessStartInfo CreateScriptStartInfo(string scriptPath, IEnumerable<string> arguments)
    {
        var psi = new ProcessStartInfo(OperatingSystem.IsWindows() ? "powershell.exe" : "pwsh")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", scriptPath }.Concat(arguments))
            psi.ArgumentList.Add(arg);
        return psi;
    }
}

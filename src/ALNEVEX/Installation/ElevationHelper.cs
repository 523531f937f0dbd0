/*
 * Checks whether the current Windows identity is in the Administrators role, and relaunches the
 * executable elevated through the shell's runas verb.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace ALNEVEX.Installation;

[SupportedOSPlatform("windows")]
public static class ElevationHelper
{
    public static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>昇格済みプロセスで CLI を実行する（関連付け登録用）。</summary>
    public static bool TryRunElevatedCli(string arguments, out string? errorMessage)
    {
        errorMessage = null;
        try
        {
            // Prefers the running executable's path; CliExePath is used only when the process path
            // is unavailable.
            var exePath = Environment.ProcessPath ?? InstallPaths.CliExePath;
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = arguments,
                Verb = "runas",
                UseShellExecute = true
            });
            // True only means the elevated process was started, and its exit is not awaited. A
            // declined elevation prompt surfaces as an exception caught below.
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }
}

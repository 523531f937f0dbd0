using System;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace ALNEVEX.Installation;

[SupportedOSPlatform("windows")]
public static class ElevationHelper
{
    /// <summary>
    /// Checks membership in the built-in Administrators role for the current Windows identity.
    /// </summary>
    public static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    public static bool TryRunElevatedCli(string arguments, out string? errorMessage)
    {
        errorMessage = null;
        try
        {
            // The running executable is relaunched; the CLI path next to this assembly is used
            // only when the process path is unknown.
            var exe = Environment.ProcessPath ?? InstallPaths.CliExePath;
            var startInfo = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = arguments,
                Verb = "runas",
                UseShellExecute = true,
            };
            // Returns as soon as the process starts and does not wait for it to finish.
            Process.Start(startInfo);
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            // A declined elevation prompt ends up here as a failure with the error message.
            return false;
        }
    }
}

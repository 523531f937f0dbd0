using System.Diagnostics;
using System.Runtime.Versioning;

namespace ALNEVEX.Installation;

[SupportedOSPlatform("windows")]
public static class ShellRegistrationCommands
{
    /// <summary>
    /// 解凍版向けに regsvr32 で Shell 拡張を登録する。
    /// </summary>
    public static int RegisterShell()
    {
        string dllPath = Path.Combine(ShellRegistration.ResolveInstallDirectory(), "MSR-BOX.Shell.dll");
        if (!File.Exists(dllPath))
        {
            Console.Error.WriteLine($"{ProductBranding.LogPrefix} Shell DLL not found: {dllPath}");
            return 1;
        }

        // /s suppresses regsvr32 dialogs, so failure shows only in the exit code. The path is
        // quoted to survive spaces.
        return RunRegsvr32($"/s \"{dllPath}\"");
    }

    public static int UnregisterShell()
    {
        // Prefers the path recorded in the registry, so a DLL registered from another folder is
        // the one unregistered.
        string dllPath = ShellRegistration.TryGetRegisteredDllPath()
                         ?? Path.Combine(ShellRegistration.ResolveInstallDirectory(), "MSR-BOX.Shell.dll");
        if (!File.Exists(dllPath))
        {
            Console.Error.WriteLine($"{ProductBranding.LogPrefix} Nothing to unregister.");
            return 1;
        }

        return RunRegsvr32($"/u /s \"{dllPath}\"");
    }

    public static int RefreshIconCache()
    {
        // Shortcuts are refreshed first. Their result is combined with ie4uinit's, and either one
        // failing yields 1.
        int shortcutResult = ShortcutIconRefresh.RefreshDesktopShortcuts();

        string ie4uinit = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "ie4uinit.exe");
        if (!File.Exists(ie4uinit))
        {
            Console.Error.WriteLine($"{ProductBranding.LogPrefix} ie4uinit.exe not found.");
            return 1;
        }

        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = ie4uinit,
            Arguments = "-show",
            UseShellExecute = false,
            CreateNoWindow = true
        });

        process?.WaitForExit();
        int iconResult = process?.ExitCode ?? 1;
        return shortcutResult == 0 && iconResult == 0 ? 0 : 1;
    }

    private static int RunRegsvr32(string arguments)
    {
        string regsvr32 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "regsvr32.exe");
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = regsvr32,
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true
        });

        process?.WaitForExit();
        // A null process also ends up here: null != 0 is true, and the result falls back to 1.
        if (process?.ExitCode != 0)
        {
            Console.Error.WriteLine($"{ProductBranding.LogPrefix} regsvr32 failed ({process?.ExitCode}): {arguments}");
            return process?.ExitCode ?? 1;
        }

        return 0;
    }
}

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ALNEVEX.Installation;

/// <summary>
/// 既定版・解凍版とも、インストール済みの exe に合わせてデスクトップのアプリ単体ショートカットを更新する。
/// </summary>
[SupportedOSPlatform("windows")]
public static class ShortcutIconRefresh
{
    /// <summary>
    /// Returns 1 only when the exe or the icon is missing. Zero shortcuts updated still returns 0.
    /// </summary>
    public static int RefreshDesktopShortcuts()
    {
        string installDir = ShellRegistration.ResolveInstallDirectory();
        string exePath = Path.Combine(installDir, "MSR-BOX.exe");
        string icoPath = Path.Combine(installDir, "icons", "MSR-BOX.ico");
        if (!File.Exists(exePath))
        {
            Console.Error.WriteLine($"{ProductBranding.LogPrefix} {exePath} not found.");
            return 1;
        }

        if (!File.Exists(icoPath))
        {
            Console.Error.WriteLine($"{ProductBranding.LogPrefix} {icoPath} not found.");
            return 1;
        }

        string iconLocation = ResolveShortcutIconLocation(icoPath);
        int updated = 0;
        foreach (string folder in GetShortcutSearchFolders())
        {
            if (!Directory.Exists(folder))
            {
                continue;
            }

            if (TryRecreateDesktopShortcut(folder, exePath, installDir, iconLocation))
            {
                updated++;
                Console.WriteLine($"{ProductBranding.LogPrefix} Desktop shortcut: {Path.Combine(folder, "MSR-BOX.lnk")} -> {iconLocation}");
            }
        }

        if (updated == 0)
        {
            Console.WriteLine($"{ProductBranding.LogPrefix} Desktop shortcut not recreated (MSR-BOX.lnk).");
        }

        RunIe4uinit();
        NotifyShellAssociationChanged();
        return 0;
    }

    private static string ResolveShortcutIconLocation(string sourceIco)
    {
        string iconDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MSR-BOX",
            "icons");
        Directory.CreateDirectory(iconDir);

        string desktopIco = Path.Combine(iconDir, "MSR-BOX-desktop.ico");
        File.Copy(sourceIco, desktopIco, overwrite: true);
        // The shortcut points at a copy under LocalApplicationData that is overwritten on every
        // run. ",0" selects the first icon in the file.
        return desktopIco + ",0";
    }

    private static IEnumerable<string> GetShortcutSearchFolders()
    {
        yield return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    }

    private static bool TryRecreateDesktopShortcut(
        string folder,
        string exePath,
        string workingDirectory,
        string iconLocation)
    {
        try
        {
            string path = Path.Combine(folder, "MSR-BOX.lnk");
            string legacyPath = Path.Combine(folder, "ALNEVEX.lnk");

            // The legacy ALNEVEX.lnk and any existing MSR-BOX.lnk are removed first, so only one
            // shortcut with the new icon remains.
            if (File.Exists(legacyPath))
            {
                File.Delete(legacyPath);
            }

            if (File.Exists(path))
            {
                File.Delete(path);
            }

            // Late-bound WScript.Shell. If the ProgID is missing or any call throws, false is
            // returned after the old shortcuts are already deleted, so none remains.
            Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null)
            {
                return false;
            }

            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic shortcut = shell.CreateShortcut(path);
            shortcut.TargetPath = exePath;
            shortcut.WorkingDirectory = workingDirectory;
            shortcut.IconLocation = iconLocation;
            shortcut.Description = "MSR-BOX";
            shortcut.Save();
            return true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"{ProductBranding.LogPrefix} Failed to recreate desktop shortcut: {ex.Message}");
            return false;
        }
    }

    private static void RunIe4uinit()
    {
        string ie4uinit = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "ie4uinit.exe");
        if (!File.Exists(ie4uinit))
        {
            return;
        }

        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = ie4uinit,
            Arguments = "-show",
            UseShellExecute = false,
            CreateNoWindow = true
        });

        // Waits at most 5 seconds and ignores the exit code, so a hung ie4uinit cannot stall the
        // refresh.
        process?.WaitForExit(5000);
    }

    private const int ShcneAssocChanged = 0x08000000;
    private const int ShcnfIdList = 0x0000;

    [DllImport("shell32.dll", SetLastError = false)]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    private static void NotifyShellAssociationChanged()
    {
        // SHCNE_ASSOCCHANGED with null items asks the shell to reload associations and icons after
        // the shortcut change.
        SHChangeNotify(ShcneAssocChanged, ShcnfIdList, 0, 0);
    }
}

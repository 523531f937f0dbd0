/*
 * Rebuilds the product's desktop shortcut in a given folder. It deletes both the legacy and the
 * current .lnk, then writes a new one through the WScript.Shell COM object. Any failure is logged
 * to stderr and reported as false.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ALNEVEX.Installation;

/// <summary>
/// 既定版・解凍版とも、インストール済みの exe に合わせてデスクトップのアプリ単体ショートカットを更新する。
/// </summary>
[SupportedOSPlatform("windows")]
public static partial class ShortcutIconRefresh
{
    /// <summary>
    /// Yields only the current user's desktop, without the all-users desktop.
    /// </summary>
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
            string legacyPath = Path.Combine(folder, ProductBranding.LegacyDesktopShortcutFileName);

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

            // If WScript.Shell is not registered, the old shortcuts are already deleted, so the
            // method returns false with no shortcut left and no log line.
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
            // Any failed delete or COM call lands here, so nothing after the failing step runs.
            Console.Error.WriteLine($"{ProductBranding.LogPrefix} Failed to recreate desktop shortcut: {ex.Message}");
            return false;
        }
    }
}

using System;
using System.IO;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ALNEVEX.Installation;

[SupportedOSPlatform("windows")]
public static class LegacyInstallCleanup
{
    public static void RemoveLegacyShellHandlers()
    {
        // Both legacy handler names are removed from the file and directory context-menu keys.
        foreach (var name in new[] { ProductBranding.LegacyShellHandlerRegistryName, "NortaliaRar" })
        {
            TryDeleteHandler(@$"*\shellex\ContextMenuHandlers\{name}");
            TryDeleteHandler(@$"Directory\shellex\ContextMenuHandlers\{name}");
        }
    }

    public static void RemoveLegacyFileTypeProgIds()
    {
        foreach (var progId in new[] { ProductBranding.LegacyProgIdZip, ProductBranding.LegacyProgId7z, ProductBranding.LegacyProgIdRar })
        {
            try
            {
                // A missing key is not an error, and any other failure is ignored so the remaining
                // ProgIds are still tried.
                Registry.LocalMachine.DeleteSubKeyTree(@$"Software\Classes\{progId}", throwOnMissingSubKey: false);
            }
            catch
            {
                // best effort
            }
        }
    }

    public static void TryMigrateUserSettings()
    {
        var legacyPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            ProductBranding.LegacyDataFolderName,
            "settings.json");

        var newPath = UserSettings.SettingsFilePath;
        // The file is copied only when new settings do not exist yet, so existing settings are
        // never overwritten.
        if (File.Exists(newPath) || !File.Exists(legacyPath))
            return;

        Directory.CreateDirectory(Path.GetDirectoryName(newPath)!);
        // The legacy file is copied, not moved, so it remains in place.
        File.Copy(legacyPath, newPath);
    }

    private static void TryDeleteHandler(string subKey)
    {
        try
        {
            Registry.ClassesRoot.DeleteSubKeyTree(subKey, throwOnMissingSubKey: false);
        }
        catch
        {
            // best effort
        }
    }
}

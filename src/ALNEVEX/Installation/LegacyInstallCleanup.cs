/*
 * Removes registry entries left under the older product name and copies the old settings into the
 * current location. Each registry removal is best-effort: missing keys are tolerated and any other
 * failure is swallowed. The methods can therefore run in any order and be repeated.
 */
using System.Runtime.Versioning;

namespace ALNEVEX.Installation;

/// <summary>ALNEVEX 時代の登録・設定パスを DORROVIK-BOX へ移行する。</summary>
[SupportedOSPlatform("windows")]
public static class LegacyInstallCleanup
{
    public static void RemoveLegacyShellHandlers()
    {
        // Context-menu handlers are removed both for all files (*) and for folders (Directory).
        foreach (var handlerName in new[]
        {
            ProductBranding.LegacyShellHandlerRegistryName,
            "NortaliaRar"
        })
        {
            TryDeleteHandler($@"*\shellex\ContextMenuHandlers\{handlerName}");
            TryDeleteHandler($@"Directory\shellex\ContextMenuHandlers\{handlerName}");
        }
    }

    public static void RemoveLegacyFileTypeProgIds()
    {
        foreach (var progId in new[]
        {
            ProductBranding.LegacyProgIdZip,
            ProductBranding.LegacyProgId7z,
            ProductBranding.LegacyProgIdRar
        })
        {
            try
            {
                // ProgIDs are deleted under the machine-wide LocalMachine classes key, which
                // usually needs elevation; failures are ignored.
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(
                    $@"Software\Classes\{progId}", throwOnMissingSubKey: false);
            }
            catch
            {
                // 削除できない場合は無視する
            }
        }
    }

    public static void RemoveLegacyStartupRun()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
        if (key == null)
            return;

        try
        {
            // Removes the per-user autostart value that uses the legacy handler name.
            key.DeleteValue(ProductBranding.LegacyShellHandlerRegistryName, throwOnMissingValue: false);
        }
        catch
        {
            // 削除できない場合は無視する
        }
    }

    public static void TryMigrateUserSettings()
    {
        var legacyPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            ProductBranding.LegacyDataFolderName,
            "settings.json");
        var currentPath = UserSettings.SettingsFilePath;

        // Copies only when no current settings file exists and a legacy one does. The legacy file
        // is left in place, so repeated calls do nothing.
        if (File.Exists(currentPath) || !File.Exists(legacyPath))
            return;

        Directory.CreateDirectory(Path.GetDirectoryName(currentPath)!);
        File.Copy(legacyPath, currentPath);
    }

    private static void TryDeleteHandler(string subKey)
    {
        try
        {
            Microsoft.Win32.Registry.ClassesRoot.DeleteSubKeyTree(subKey, throwOnMissingSubKey: false);
        }
        catch
        {
            // 削除できない場合は無視する
        }
    }
}

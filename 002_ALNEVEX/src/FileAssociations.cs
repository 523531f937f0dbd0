/*
 * Registers .zip, .7z and .rar under HKEY_LOCAL_MACHINE\Software\Classes. Each extension's default
 * value names a ProgId, and that ProgId's key holds a description and a DefaultIcon in the
 * install's icons folder. GetStatus reads these keys back to report, per type, whether the icon
 * path matches and whether the extension points at the ProgId. Legacy ProgIds are removed before
 * registering and after unregistering.
 */
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace ALNEVEX;

/// <summary>Maps .zip / .7z / .rar to DORROVIK-BOX ProgIds with custom icons.</summary>
[SupportedOSPlatform("windows")]
public static class FileAssociations {
    /// <summary>
    /// This single table drives status, registration and removal alike.
    /// </summary>
    private static readonly (string Extension, string ProgId, string Description, string IconFile)[] Types = [
        (".zip", "DORROVIK-BOX.zip", "DORROVIK-BOX ZIP Archive", "file_zip.ico"),
        (".7z", "DORROVIK-BOX.7z", "DORROVIK-BOX 7-Zip Archive", "file_7z.ico"),
        (".rar", "DORROVIK-BOX.rar", "DORROVIK-BOX RAR Archive", "file_rar.ico"),
    ];

    public static IReadOnlyList<FileAssociationStatus> GetStatus(string installDirectory) {
        var iconsDir = Path.Combine(installDirectory, "icons");
        return Types.Select(t => new FileAssociationStatus(
            t.Extension,
            t.ProgId,
            IsProgIdRegistered(t.ProgId, Path.Combine(iconsDir, t.IconFile)),
            IsExtensionMappedToProgId(t.Extension, t.ProgId)
        )).ToList();
    }

    /// <summary>True when every supported extension uses DORROVIK-BOX ProgIds with the correct icons.</summary>
    public static bool IsFullyRegistered(string installDirectory) => GetStatus(installDirectory).All(s => s.ProgIdRegistered && s.ExtensionMapped);

    public static void Register(string installDirectory) {
        ALNEVEX.Installation.LegacyInstallCleanup.RemoveLegacyFileTypeProgIds();
        var iconsDir = Path.Combine(installDirectory, "icons");
        // Each icon is checked only just before its own keys are written. A missing icon therefore
        // throws after earlier types in the table are already registered.
        foreach (var (extension, progId, description, iconFile) in Types) {
            var iconPath = Path.Combine(iconsDir, iconFile);
            if (!File.Exists(iconPath)) {
                throw new FileNotFoundException($"Icon not found: {iconPath}");
            }

            using (var clsKey = Registry.LocalMachine.CreateSubKey($"Software\\Classes\\{progId}")) {
                clsKey.SetValue(null, description);
                using var iconKey = clsKey.CreateSubKey("DefaultIcon");
                // The ",0" suffix selects the first icon resource in the file.
                iconKey.SetValue(null, $"{iconPath},0");
            }

            using var extKey = Registry.LocalMachine.CreateSubKey($"Software\\Classes\\{extension}");
            extKey.SetValue(null, progId);
        }
    }

    public static void Unregister() {
        foreach (var (extension, progId, _, _) in Types) {
            // Registry errors are swallowed per type, so the remaining types are still processed.
            try {
                using var extKey = Registry.LocalMachine.OpenSubKey($"Software\\Classes\\{extension}", writable: true);
                // The extension key is deleted only while it still names this ProgId, which leaves
                // another program's mapping intact. The ProgId key is removed either way.
                if (extKey?.GetValue(null) as string == progId)
                    Registry.LocalMachine.DeleteSubKeyTree($"Software\\Classes\\{extension}", throwOnMissingSubKey: false);
                Registry.LocalMachine.DeleteSubKeyTree($"Software\\Classes\\{progId}", throwOnMissingSubKey: false);
            } catch { }
        }

        ALNEVEX.Installation.LegacyInstallCleanup.RemoveLegacyFileTypeProgIds();
    }

    private static bool IsProgIdRegistered(string progId, string expectedIconPath) {
        using var iconKey = Registry.LocalMachine.OpenSubKey($"Software\\Classes\\{progId}\\DefaultIcon");
        var iconValue = iconKey?.GetValue(null) as string;
        if (string.IsNullOrEmpty(iconValue)) return false;
        // Keeps the text before the first comma and strips quotes, so "\"C:\x\file_zip.ico\",0"
        // compares as C:\x\file_zip.ico. Full paths are compared ignoring case.
        var iconPath = iconValue.Split(',')[0].Trim('"');
        return string.Equals(Path.GetFullPath(iconPath), Path.GetFullPath(expectedIconPath), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsExtensionMappedToProgId(string extension, string progId) {
        using var extKey = Registry.LocalMachine.OpenSubKey($"Software\\Classes\\{extension}");
        // A missing key or value yields null, which never equals the ProgId.
        return string.Equals(extKey?.GetValue(null) as string, progId, StringComparison.OrdinalIgnoreCase);
    }
}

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
public static partial class FileAssociations {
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

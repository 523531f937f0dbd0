/*
 * Adds and removes Windows file associations for zip, 7z and rar archives under
 * HKLM\Software\Classes. Register points each extension at a ProgId that carries a description and
 * an icon from the install's icons folder. Unregister deletes those keys again. Both methods run
 * the legacy ProgId cleanup, Register before writing and Unregister after deleting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using ALNEVEX.Installation;
using Microsoft.Win32;

namespace ALNEVEX;

[SupportedOSPlatform("windows")]
public static partial class FileAssociations
{
    /// <summary>
    /// Each tuple holds the extension, the ProgId it maps to, the display text stored as the
    /// ProgId's default value, and an icon file name from the icons folder.
    /// </summary>
    private static readonly (string Extension, string ProgId, string Description, string IconFile)[] Types =
    {
        (".zip", ProductBranding.ProgIdZip, "DORROVIK-BOX ZIP Archive", "file_zip.ico"),
        (".7z", ProductBranding.ProgId7z, "DORROVIK-BOX 7-Zip Archive", "file_7z.ico"),
        (".rar", ProductBranding.ProgIdRar, "DORROVIK-BOX RAR Archive", "file_rar.ico"),
    };

    public static void Register(string installDirectory)
    {
        // Legacy ProgIds are removed before any new keys are written.
        LegacyInstallCleanup.RemoveLegacyFileTypeProgIds();

        var iconsDir = Path.Combine(installDirectory, "icons");

        foreach (var (extension, progId, description, iconFile) in Types)
        {
            var iconPath = Path.Combine(iconsDir, iconFile);
            // A missing icon throws before this type's keys are written. Types earlier in the
            // table stay registered.
            if (!File.Exists(iconPath))
                throw new FileNotFoundException($"Icon not found: {iconPath}");

            var progIdKeyPath = @$"Software\Classes\{progId}";
            using (var key = Registry.LocalMachine.CreateSubKey(progIdKeyPath))
            {
                key.SetValue(null, description);
                // The value "path,0" selects the first icon resource in the .ico file.
                using (var iconKey = key.CreateSubKey(@"DefaultIcon"))
                    iconKey.SetValue(null, $"{iconPath},0");
            }

            // The extension's default value is set after its ProgId key exists, so it never names
            // a ProgId that this loop has not yet created.
            using var extKey = Registry.LocalMachine.CreateSubKey(@$"Software\Classes\{extension}");
            extKey.SetValue(null, progId);
        }
    }

    public static void Unregister()
    {
        foreach (var (extension, progId, _, _) in Types)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@$"Software\Classes\{extension}", writable: true);
                var assigned = key?.GetValue(null) as string;
                // The extension key is deleted only while it still names this ProgId, so an
                // extension that now points to another program's ProgId is left alone.
                if (assigned == progId)
                    Registry.LocalMachine.DeleteSubKeyTree(@$"Software\Classes\{extension}", throwOnMissingSubKey: false);

                // The ProgId key is deleted whether or not the extension still pointed to it.
                Registry.LocalMachine.DeleteSubKeyTree(@$"Software\Classes\{progId}", throwOnMissingSubKey: false);
            }
            catch
            {
                // Best effort for each type.
            }
        }

        // This cleanup runs after the loop even if some types failed, since each failure is
        // swallowed inside the loop.
        LegacyInstallCleanup.RemoveLegacyFileTypeProgIds();
    }
}

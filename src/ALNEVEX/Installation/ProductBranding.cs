/*
 * Holds the product's constants in one place: display names, file names, the data folder, registry
 * and handler names, the single-instance mutex name and ProgIDs. Where cleanup needs them, legacy
 * values sit beside the current ones.
 */
namespace ALNEVEX.Installation;

/// <summary>製品ブランド・ファイル名・レジストリ識別子（DORROVIK-BOX）の正本。</summary>
public static class ProductBranding
{
    public const string DisplayName = "DORROVIK-BOX";
    public const string LegacyDisplayName = "ALNEVEX";

    public const string CliExeFileName = "DORROVIK-BOX.exe";
    public const string CoreDllFileName = "DORROVIK-BOX.Core.dll";
    public const string ShellDllFileName = "DORROVIK-BOX.Shell.dll";
    public const string AppIconFileName = "DORROVIK-BOX.ico";
    public const string DesktopIconCacheFileName = "DORROVIK-BOX-desktop.ico";

    public const string DataFolderName = "DORROVIK-BOX";
    public const string LegacyDataFolderName = "ALNEVEX";

    public const string ShellHandlerRegistryName = "DORROVIK-BOX";
    public const string LegacyShellHandlerRegistryName = "ALNEVEX";

    public const string DesktopShortcutFileName = "DORROVIK-BOX.lnk";
    public const string LegacyDesktopShortcutFileName = "ALNEVEX.lnk";

    /// <summary>
    /// The Global\ prefix puts the mutex in the global kernel namespace, so the single-instance
    /// check covers all sessions.
    /// </summary>
    public const string SingleInstanceMutexName = "Global\\DORROVIK-BOX.SingleInstance";

    public const string ProgIdZip = "DORROVIK-BOX.zip";
    public const string ProgId7z = "DORROVIK-BOX.7z";
    public const string ProgIdRar = "DORROVIK-BOX.rar";

    public const string LegacyProgIdZip = "ALNEVEX.zip";
    public const string LegacyProgId7z = "ALNEVEX.7z";
    public const string LegacyProgIdRar = "ALNEVEX.rar";

    /// <summary>
    /// Prefix for log lines: the display name in square brackets.
    /// </summary>
    public static string LogPrefix => $"[{DisplayName}]";
}

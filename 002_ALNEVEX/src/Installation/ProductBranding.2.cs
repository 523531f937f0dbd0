namespace ALNEVEX.Installation;

/// <summary>
/// User-visible product identity. Keep file names stable unless a full migration is planned.
/// </summary>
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
    /// The Global prefix makes the mutex visible across all sessions on the machine.
    /// </summary>
    public const string SingleInstanceMutexName = @"Global\" + DisplayName + ".SingleInstance";

    /// <summary>
    /// Register writes these ProgIds, and ExtractConflictChecker-unrelated cleanup code deletes the
    /// legacy ones, so renaming either set leaves stale registry keys.
    /// </summary>
    public const string ProgIdZip = "DORROVIK-BOX.zip";
    public const string ProgId7z = "DORROVIK-BOX.7z";
    public const string ProgIdRar = "DORROVIK-BOX.rar";

    public const string LegacyProgIdZip = "ALNEVEX.zip";
    public const string LegacyProgId7z = "ALNEVEX.7z";
    public const string LegacyProgIdRar = "ALNEVEX.rar";

    public static string LogPrefix => $"[{DisplayName}]";
}

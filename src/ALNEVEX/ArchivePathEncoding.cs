/*
 * Builds SharpCompress encoding settings and checks that extraction paths stay inside the
 * destination folder. Reading uses code page 932 as the default for entry names and passwords,
 * UTF-8 for entries flagged as UTF-8, and EntryNameDecoder.Decode as the custom decoder. Writing
 * uses UTF-8 everywhere. Code page 932 becomes available only after the code-pages provider is
 * registered, which CreateJapaneseWindows makes sure of during static construction.
 */
using SharpCompress.Common;
using SharpCompress.Readers;
using System;
using System.IO;
using System.Text;

namespace ALNEVEX;

/// <summary>
/// アーカイブのエントリ名・パスワードの文字コード設定と、展開先パスの安全確認。
/// </summary>
public static partial class ArchivePathEncoding
{
    /// <summary>
    /// Lets repeated EnsureRegistered calls register the provider only once.
    /// </summary>
    private static bool _registered;

    public static Encoding Utf8 { get; }
    public static Encoding JapaneseWindows { get; }

    static ArchivePathEncoding()
    {
        Utf8 = Encoding.UTF8;
        JapaneseWindows = CreateJapaneseWindows();
        EnsureRegistered();
    }

    public static void EnsureRegistered()
    {
        if (_registered)
            return;

        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        _registered = true;
    }

    private static Encoding CreateJapaneseWindows()
    {
        EnsureRegistered();
        return Encoding.GetEncoding(932);
    }

    /// <summary>
    /// 7zz のコンソール出力に使う文字コード（Windows 以外では UTF-8）。
    /// </summary>
    public static Encoding GetSevenZipConsoleEncoding()
    {
        if (!OperatingSystem.IsWindows())
            return Utf8;
        return JapaneseWindows;
    }

    public static ArchiveEncoding CreateArchiveEncodingForWrite()
    {
        return new ArchiveEncoding
        {
            Default = Utf8,
            UTF8 = Utf8,
            Password = Utf8,
            Forced = Utf8
        };
    }

    public static ArchiveEncoding CreateArchiveEncodingForRead()
    {
        return new ArchiveEncoding
        {
            Default = JapaneseWindows,
            UTF8 = Utf8,
            Password = JapaneseWindows,
            CustomDecoder = EntryNameDecoder.Decode
        };
    }

    public static ReaderOptions CreateReaderOptions(string? archivePassword = null)
    {
        var options = new ReaderOptions
        {
            ArchiveEncoding = CreateArchiveEncodingForRead()
        };

        // Null and empty passwords both leave Password unset; ReaderOptions is a record, so with
        // returns a modified copy.
        if (!string.IsNullOrEmpty(archivePassword))
            options = options with { Password = archivePassword };

        return options;
    }

    public static string NormalizeEntryKey(string key)
    {
        if (string.IsNullOrEmpty(key))
            return key;

        // Both slash styles become the platform separator, and leading NULs and slashes are
        // removed, so a key like "/etc/x" is combined under destinationRoot instead of replacing
        // it.
        return key
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar)
            .TrimStart('\0', '\\', '/');
    }

    public static string GetDestinationPath(string destinationRoot, string entryKey)
    {
        var relative = NormalizeEntryKey(entryKey);
        // GetFullPath resolves ".." segments, so "../x" under "C:\out" becomes "C:\x" and is
        // rejected by the check below.
        var combined = Path.GetFullPath(Path.Combine(destinationRoot, relative));
        EnsureWithinDirectory(destinationRoot, combined);
        return combined;
    }

    public static void EnsureWithinDirectory(string destinationRoot, string destPath)
    {
        var root = Path.GetFullPath(destinationRoot);
        // Appending the separator stops a sibling folder like "C:\out2" from passing as inside
        // "C:\out".
        if (!root.EndsWith(Path.DirectorySeparatorChar))
            root = root + Path.DirectorySeparatorChar;

        var target = Path.GetFullPath(destPath);
        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"アーカイブ内のパスが安全範囲外です: {destPath}");
    }
}

using System.IO;
using System.Text;
using SharpCompress.Common;
using SharpCompress.Readers;
using SharpCompress.Writers;

namespace ALNEVEX;

/// <summary>
/// アーカイブ内のパス文字列（Shift_JIS / UTF-8 / 7z Unicode）の読み書き設定。
/// アーカイブ名ではなく「パスエンコード」のみを指す。
/// 圧縮: UTF-8。解凍: 非 UTF-8 エントリは Windows 日本語（932）を優先。
/// </summary>
public static class ArchivePathEncoding
{
    /// <summary>
    /// Set once per process by the static constructor; repeated calls skip re-registering the
    /// code-pages provider.
    /// </summary>
    private static bool _registered;

    public static Encoding Utf8 { get; } = Encoding.UTF8;

    /// <summary>
    /// Initialised before the static constructor body runs, so CreateJapaneseWindows must register
    /// the provider itself or code page 932 would not resolve.
    /// </summary>
    public static Encoding JapaneseWindows { get; } = CreateJapaneseWindows();

    static ArchivePathEncoding()
    {
        EnsureRegistered();
    }

    public static void EnsureRegistered()
    {
        if (_registered)
            return;

        // .NET 8 ships only Unicode and a few base encodings; code page 932 is unavailable until
        // this provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        _registered = true;
    }

    private static Encoding CreateJapaneseWindows()
    {
        EnsureRegistered();
        return Encoding.GetEncoding(932);
    }

    /// <summary>
    /// Writing uses UTF-8 for every slot, including Forced, so created archives never carry
    /// code-page-dependent names.
    /// </summary>
    public static ArchiveEncoding CreateArchiveEncodingForWrite() =>
        new()
        {
            Default = Utf8,
            UTF8 = Utf8,
            Password = Utf8,
            Forced = Utf8,
        };

    /// <summary>
    /// 解凍用。SharpCompress は ZIP v45 で既定 FileNameEncoding=UTF-8 を指定しがち。
    /// CLI がそのまま渡すと UTF-8 として誤読するため、日本語を優先する。
    /// </summary>
    public static ArchiveEncoding CreateArchiveEncodingForRead() =>
        new()
        {
            Default = JapaneseWindows,
            UTF8 = Utf8,
            Password = JapaneseWindows,
            CustomDecoder = DecodeEntryNameWithFallback,
        };

    /// <summary>
    /// Every SharpCompress open for extraction goes through these options, so entry names are
    /// decoded by DecodeEntryNameWithFallback.
    /// </summary>
    public static ReaderOptions CreateReaderOptions() =>
        new() { ArchiveEncoding = CreateArchiveEncodingForRead() };

    /// <summary>CLI のエンコード指定は無視し、日本語アーカイブを自動判別する。</summary>
    private static string DecodeEntryNameWithFallback(byte[] data, int offset, int length, EncodingType encodingType)
    {
        // Zero or negative lengths produce an empty key, which the extractor later filters out as
        // whitespace.
        if (length <= 0)
            return string.Empty;

        // Copies only when the name is a sub-range of a larger buffer; a whole-array name is
        // decoded in place.
        var slice = length == data.Length && offset == 0
            ? data
            : data.AsSpan(offset, length).ToArray();

        // UTF-8 エントリのみ UTF-8 を試す。Unicode は Shift_JIS 誤読で分割されることが多い。
        if (encodingType == EncodingType.UTF8)
            return DecodeUtf8(slice);

        // Non-UTF-8 names try code page 932 first; a result containing U+FFFD is treated as a
        // wrong guess and falls through to UTF-8.
        try
        {
            var text = JapaneseWindows.GetString(slice);
            if (!ContainsReplacementChar(text))
                return text;
        }
        catch
        {
            // 次の試行へ
        }

        // Reached when 932 produced replacement characters or threw; DecodeUtf8 may still fall
        // back to 932 if UTF-8 fails too.
        return DecodeUtf8(slice);
    }

    private static string DecodeUtf8(byte[] bytes)
    {
        try
        {
            // throwOnInvalidBytes is true, so malformed UTF-8 raises DecoderFallbackException
            // instead of silently inserting U+FFFD.
            var decoder = new UTF8Encoding(false, true);
            var text = decoder.GetString(bytes);
            if (!ContainsReplacementChar(text))
                return text;
        }
        catch (DecoderFallbackException)
        {
            // Shift_JIS へ
        }

        // Last resort returns the 932 result even if it contains replacement characters, so a name
        // is always produced.
        return JapaneseWindows.GetString(bytes);
    }

    private static bool ContainsReplacementChar(string text) =>
        text.IndexOf('\uFFFD') >= 0;

    /// <summary>アーカイブ由来のパスを OS の区切りに正規化する。</summary>
    public static string NormalizeEntryKey(string key)
    {
        // Null or empty keys are returned unchanged rather than turned into an empty path.
        if (string.IsNullOrEmpty(key))
            return key;

        // Leading separators and NULs are trimmed so Path.Combine does not treat the key as
        // rooted; "/etc/x" becomes "etc/x" under the root.
        return key
            .Replace('\\', Path.DirectorySeparatorChar)
            .Replace('/', Path.DirectorySeparatorChar)
            .TrimStart('\0', '\\', '/');
    }

    public static string GetDestinationPath(string destinationRoot, string entryKey)
    {
        var relative = NormalizeEntryKey(entryKey);
        // GetFullPath resolves ".." segments before the containment check, so "a/../../x" is
        // caught.
        var destPath = Path.GetFullPath(Path.Combine(destinationRoot, relative));
        EnsureWithinDirectory(destinationRoot, destPath);
        return destPath;
    }

    public static void EnsureWithinDirectory(string destinationRoot, string destPath)
    {
        var normalizedRoot = Path.GetFullPath(destinationRoot);
        // The trailing separator stops "C:\out" from matching a sibling such as "C:\outside\x".
        if (!normalizedRoot.EndsWith(Path.DirectorySeparatorChar))
            normalizedRoot += Path.DirectorySeparatorChar;

        // Case-insensitive comparison matches Windows path semantics; throws for any entry
        // resolving outside the root.
        if (!Path.GetFullPath(destPath).StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"アーカイブ内のパスが安全範囲外です: {destPath}");
    }
}

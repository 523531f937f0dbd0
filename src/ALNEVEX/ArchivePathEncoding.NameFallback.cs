/*
 * Entry names are decoded from raw bytes. Names flagged as UTF-8 are tried as UTF-8 first. All
 * other names are tried with the JapaneseWindows encoding first and then strict UTF-8. A decode is
 * rejected when it throws or yields U+FFFD.
 */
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
public static partial class ArchivePathEncoding
{
    /// <summary>CLI のエンコード指定は無視し、日本語アーカイブを自動判別する。</summary>
    private static string DecodeEntryNameWithFallback(byte[] data, int offset, int length, EncodingType encodingType)
    {
        if (length <= 0)
            return string.Empty;

        // The buffer is reused only when the slice covers all of it. Otherwise the range is copied
        // so the decoders receive exactly length bytes.
        var slice = length == data.Length && offset == 0
            ? data
            : data.AsSpan(offset, length).ToArray();

        // UTF-8 エントリのみ UTF-8 を試す。Unicode は Shift_JIS 誤読で分割されることが多い。
        if (encodingType == EncodingType.UTF8)
            return DecodeUtf8(slice);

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

        // This is reached when the JapaneseWindows decode threw or produced replacement
        // characters.
        return DecodeUtf8(slice);
    }

    private static string DecodeUtf8(byte[] bytes)
    {
        try
        {
            // With throwOnInvalidBytes set to true, bad UTF-8 throws DecoderFallbackException
            // instead of silently becoming U+FFFD.
            var decoder = new UTF8Encoding(false, true);
            var text = decoder.GetString(bytes);
            if (!ContainsReplacementChar(text))
                return text;
        }
        catch (DecoderFallbackException)
        {
            // Shift_JIS へ
        }

        // This is the last resort. Its result is returned even if it contains replacement
        // characters.
        return JapaneseWindows.GetString(bytes);
    }

    private static bool ContainsReplacementChar(string text) =>
        text.IndexOf('\uFFFD') >= 0;
}

/*
 * Checks that entry-name bytes decode as Japanese Windows text by default and as UTF-8 when
 * flagged, that offset and length select a slice after two leading bytes, and that a zero length
 * yields an empty string.
 */
using System.Text;
using SharpCompress.Common;
using Xunit;

namespace ALNEVEX.Tests;

public class EntryNameDecoderTests
{
    [Fact]
    public void NamesDecodeAsCodePage932UnlessFlaggedUtf8()
    {
        var cp932 = ArchivePathEncoding.JapaneseWindows.GetBytes("日本語.txt");
        var utf8 = Encoding.UTF8.GetBytes("日本語.txt");
        var framed = new byte[] { 0xFF, 0xFF }.Concat(cp932).ToArray();

        Assert.Equal("日本語.txt", EntryNameDecoder.Decode(cp932, 0, cp932.Length, EncodingType.Default));
        Assert.Equal("日本語.txt", EntryNameDecoder.Decode(utf8, 0, utf8.Length, EncodingType.UTF8));
        Assert.Equal("日本語.txt", EntryNameDecoder.Decode(framed, 2, cp932.Length, EncodingType.Default));
        Assert.Equal(string.Empty, EntryNameDecoder.Decode(cp932, 0, 0, EncodingType.Default));
    }
}

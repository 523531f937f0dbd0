using System.Text;
using Xunit;

namespace ALNEVEX.Tests;

public class SevenZipCliRuleTests
{
    [Theory]
    [InlineData("2025-01-01 12:00:00 ....A          123          456  日本語.txt", "日本語.txt")]
    [InlineData("2025-01-01 12:00:00 ....A           10               sub\\a b.txt", "sub/a b.txt")]
    [InlineData("2025-01-01 12:00:00 D....            0            0  docs", "docs")]
    [InlineData("   Date      Time    Attr         Size   Compressed  Name", null)]
    [InlineData("------------------- ----- ------------ ------------  ------------------------", null)]
    [InlineData("2025-01-01 12:00:00                 16           20  2 files, 2 folders", null)]
    [InlineData("ERROR: a.7z : Can not open the file as archive", null)]
    public void ListLinesGiveEntryPaths(string line, string? expected)
    {
        Assert.Equal(expected, SevenZipCli.ParseListOutputPath(line));
    }

    [Fact]
    public void ProgressStreamSplitsOnCrLfAndBackspace()
    {
        var lines = new List<string?>();
        var errors = new StringBuilder();
        var text = "12%\b\b\b\b 40%\r\nExtracting  a.txt\r\nERROR: broken\nlast";

        SevenZipCli.ReadProcessStream(new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(text))), lines.Add, errors);

        Assert.Equal(new[] { "12%", " 40%", "Extracting  a.txt", "ERROR: broken", "last" }, lines);
        Assert.Equal("ERROR: broken" + Environment.NewLine + "last" + Environment.NewLine, errors.ToString());
    }

    [Fact]
    public void CancellingStops7ZipWritingTheArchive()
    {
        var source = Path.Combine(Cli.TempDir(), "big");
        Directory.CreateDirectory(source);
        var data = new byte[64 << 20];
        new Random(1).NextBytes(data);
        File.WriteAllBytes(Path.Combine(source, "r.bin"), data);
        var archive = source + ".7z";
        using var cancel = new CancellationTokenSource();

        Assert.ThrowsAny<OperationCanceledException>(() => CompressionEngine.CompressMany(
            new[] { source }, archive, "7z", new CancelAt(cancel, p => p.Phase == "圧縮"), cancel.Token));

        long Size() => File.Exists(archive) ? new FileInfo(archive).Length : 0;
        Thread.Sleep(500);
        var size = Size();
        Thread.Sleep(1000);
        Assert.Equal(size, Size());
        Directory.Delete(Path.GetDirectoryName(source)!, recursive: true);
    }
}

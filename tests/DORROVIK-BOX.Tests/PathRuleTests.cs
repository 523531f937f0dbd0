using Xunit;

namespace ALNEVEX.Tests;

public class PathRuleTests
{
    [Fact]
    public void DefaultArchiveAndExtractPaths()
    {
        var root = Cli.Files(Cli.TempDir(), ("dir/notes.txt", "n"), ("dir/photos/p.jpg", "p"), ("other/x.txt", "x"));
        string At(params string[] parts) => Path.Combine(new[] { root }.Concat(parts).ToArray());

        Assert.Equal(At("dir", "notes.7z"), CompressionEngine.DefaultArchivePath(new[] { At("dir", "notes.txt") }, "7z"));
        Assert.Equal(At("dir", "photos.zip"), CompressionEngine.DefaultArchivePath(new[] { At("dir", "photos") }, "zip"));
        Assert.Equal(At("dir", "DORROVIK-BOX_archive.zip"),
            CompressionEngine.DefaultArchivePath(new[] { At("dir", "notes.txt"), At("dir", "photos") }, "zip"));
        Assert.Equal(At("other", "DORROVIK-BOX_archive.7z"),
            CompressionEngine.DefaultArchivePath(new[] { At("other", "x.txt"), At("dir", "notes.txt") }, "7z"));
        Assert.Equal(At("dir", "data"), CompressionEngine.DefaultExtractDirectory(At("dir", "data.zip")));
        Assert.Equal(At("dir"), CompressionEngine.DefaultExtractDirectory(At("dir", ".zip")));
    }

    [Fact]
    public void SameNamedSourcesGetNumberedRootNames()
    {
        var root = Cli.Files(Cli.TempDir(), ("a/report.txt", "1"), ("b/Report.txt", "2"), ("c/report.txt", "3"));
        var archive = Path.Combine(root, "all.zip");

        CompressionEngine.CompressMany(
            new[] { "a", "b", "c" }.Select(d => Path.Combine(root, d, d == "b" ? "Report.txt" : "report.txt")).ToList(),
            archive, "zip");

        Assert.Equal(new[] { "Report (2).txt", "report (3).txt", "report.txt" }, Cli.Entries(archive));
    }
}

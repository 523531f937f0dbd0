using Xunit;

namespace ALNEVEX.Tests;

/// <summary>The extract plans, the root strip with its containment check, and the conflict list.</summary>
public class ExtractRuleTests
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "plans");

    [Theory]
    [InlineData("docs.zip", "out/docs", "docs/a.txt|docs/b/c.txt", ArchiveExtractPlan.SevenZipViaParentDirectory)]
    [InlineData("docs.zip", "out/x", "docs/a.txt|docs/b/c.txt", ArchiveExtractPlan.SharpCompressStripIntoDestination)]
    [InlineData("docs.zip", "out/docs", "docs/a.txt|other/b.txt", ArchiveExtractPlan.SharpCompressStripIntoDestination)]
    [InlineData("docs.zip", "", "docs/a.txt", ArchiveExtractPlan.SevenZipDirect)]
    [InlineData("cafe\u0301.zip", "out/caf\u00e9", "cafe\u0301/a.txt", ArchiveExtractPlan.SevenZipViaParentDirectory)]
    public void PlanFollowsTheTopFolder(string archive, string destination, string keys, ArchiveExtractPlan expected)
    {
        var plan = CompressionEngine.ResolveExtractPlan(
            Path.Combine(Root, archive), Path.Combine(Root, destination), null, keys.Split('|'));

        Assert.Equal(expected, plan);
    }

    [Theory]
    [InlineData("docs", "docs/a.txt")]
    [InlineData("x", "x/a.txt")]
    public void ExtractLandsTheTopFolderOnce(string destination, string expected)
    {
        var root = Cli.Files(Cli.TempDir(), ("docs/a.txt", "alpha"));
        Cli.SevenZip(root, "a", "-tzip", "docs.zip", "docs");
        var output = Path.Combine(root, "out");

        CompressionEngine.Decompress(Path.Combine(root, "docs.zip"), Path.Combine(output, destination));

        Assert.Equal("alpha", File.ReadAllText(Path.Combine(output, expected)));
        Assert.Single(Directory.GetFiles(output, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void RedundantRootNeedsOneSharedFolderWithContent()
    {
        Assert.True(ArchiveEntryPath.TryGetRedundantRootPrefix(new[] { "docs/", "docs/a.txt" }, "/out", "docs", out var prefix));
        Assert.Equal("docs/", prefix);
        Assert.False(ArchiveEntryPath.TryGetRedundantRootPrefix(new[] { "docs/a.txt", "docsx/b.txt" }, "/out", "docs", out _));
        Assert.False(ArchiveEntryPath.TryGetRedundantRootPrefix(new[] { "docs" }, "/out", "docs", out _));
        Assert.False(ArchiveEntryPath.TryGetRedundantRootPrefix(new[] { "docs/a.txt" }, "/out", "other", out _));
    }

    [Fact]
    public void EntryPathsStripThePrefixAndStayInsideTheDestination()
    {
        Assert.Equal(Path.Combine("/out", "a", "b.txt"), ArchiveEntryPath.GetExtractDestinationPath("/out", "docs\\a\\b.txt", "docs/"));
        Assert.Equal(Path.Combine("/out", "etc", "x"), ArchiveEntryPath.GetExtractDestinationPath("/out", "/etc/x", ""));
        Assert.Throws<InvalidOperationException>(() => ArchiveEntryPath.GetExtractDestinationPath("/out", "../x", ""));
        Assert.Throws<InvalidOperationException>(() => ArchiveEntryPath.GetExtractDestinationPath("/out", "a/../../out2/x", ""));
        Assert.Throws<InvalidOperationException>(() => ArchiveEntryPath.GetExtractDestinationPath("/out", "docs", "docs/"));
    }

    [Fact]
    public void ConflictsListFilesAndTheSingleRootFolderOnceEach()
    {
        var root = Cli.Files(Cli.TempDir(), ("docs/A.txt", "1"), ("docs/a.txt", "2"), ("pack.zip", ""));
        var keys = new[] { "docs/A.txt", "docs/a.txt", "docs/sub/", "docs/new.txt" };

        var conflicts = ExtractConflictChecker.FindConflicts(
            Path.Combine(root, "pack.zip"), Path.Combine(root, "docs"), null, false, keys);

        Assert.Equal(new[] { Path.Combine(root, "docs"), Path.Combine(root, "docs", "A.txt") }, conflicts);
    }

    [Fact]
    public void ConflictsBesideTheArchiveListFilesOnly()
    {
        var root = Cli.Files(Cli.TempDir(), ("docs/a.txt", "1"), ("pack.zip", ""));

        var conflicts = ExtractConflictChecker.FindConflicts(
            Path.Combine(root, "pack.zip"), root, null, false, new[] { "docs/a.txt", "docs/b.txt" });

        Assert.Equal(new[] { Path.Combine(root, "docs", "a.txt") }, conflicts);
    }
}

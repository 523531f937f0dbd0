/*
 * Tests how extraction is planned from the archive, the destination and the entry keys, and how a
 * shared top folder is stripped while entry paths stay inside the destination. The plan and path
 * tests are pure calls with fixed paths. The other tests build files under Cli.TempDir, archive
 * them with Cli.SevenZip or a hand-built RAR 4 stream, then run extraction or the conflict check
 * and inspect the disk or stdout.
 */
using Xunit;

namespace ALNEVEX.Tests;

/// <summary>The extract plans, the root strip with its containment check, and the conflict list.</summary>
public class ExtractRuleTests
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "plans");

    /// <summary>
    /// A destination named like the archive, with every key under that folder, goes through the
    /// parent directory. Another name, or mixed top folders, strips into the destination. An empty
    /// destination combines to Root itself, the archive's folder, and extracts directly. The last
    /// case expects the decomposed and precomposed spellings of é to match.
    /// </summary>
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

    /// <summary>
    /// Whether or not the destination is named after the top folder, exactly one file results, so
    /// docs is never nested twice.
    /// </summary>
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
    public void CancelledExtractionLeavesNoPartOfTheFile()
    {
        // 8 << 20 is 8,388,608 characters, so progress can report bytes before the file is done.
        var root = Cli.Files(Cli.TempDir(), ("docs/big.bin", new string('a', 8 << 20)));
        Cli.SevenZip(root, "a", "-tzip", "docs.zip", "docs");
        var output = Path.Combine(root, "out");
        using var cancel = new CancellationTokenSource();

        Assert.ThrowsAny<OperationCanceledException>(() => CompressionEngine.Decompress(Path.Combine(root, "docs.zip"),
            output, new CancelAt(cancel, p => p.BytesCompleted > 0), cancel.Token));

        // The destination differs from docs, so the stripped file would land at out/big.bin;
        // nothing may remain there after cancelling.
        Assert.False(File.Exists(Path.Combine(output, "big.bin")));
    }

    [Fact]
    public void RedundantRootNeedsOneSharedFolderWithContent()
    {
        // A directory entry plus content gives the prefix docs/. The key docsx does not count as
        // docs despite sharing the text. A lone docs entry with no content fails, and so does a
        // third argument that differs from the top folder.
        Assert.True(ArchiveEntryPath.TryGetRedundantRootPrefix(new[] { "docs/", "docs/a.txt" }, "/out", "docs", out var prefix));
        Assert.Equal("docs/", prefix);
        Assert.False(ArchiveEntryPath.TryGetRedundantRootPrefix(new[] { "docs/a.txt", "docsx/b.txt" }, "/out", "docs", out _));
        Assert.False(ArchiveEntryPath.TryGetRedundantRootPrefix(new[] { "docs" }, "/out", "docs", out _));
        Assert.False(ArchiveEntryPath.TryGetRedundantRootPrefix(new[] { "docs/a.txt" }, "/out", "other", out _));
    }

    [Fact]
    public void EntryPathsStripThePrefixAndStayInsideTheDestination()
    {
        // Backslashes split like slashes, and a leading slash stays under /out. a/../../out2/x
        // resolves to /out2, which begins with the text /out but lies outside it, so it throws. An
        // entry equal to the stripped folder also throws.
        Assert.Equal(Path.Combine("/out", "a", "b.txt"), ArchiveEntryPath.GetExtractDestinationPath("/out", "docs\\a\\b.txt", "docs/"));
        Assert.Equal(Path.Combine("/out", "etc", "x"), ArchiveEntryPath.GetExtractDestinationPath("/out", "/etc/x", ""));
        Assert.Throws<InvalidOperationException>(() => ArchiveEntryPath.GetExtractDestinationPath("/out", "../x", ""));
        Assert.Throws<InvalidOperationException>(() => ArchiveEntryPath.GetExtractDestinationPath("/out", "a/../../out2/x", ""));
        Assert.Throws<InvalidOperationException>(() => ArchiveEntryPath.GetExtractDestinationPath("/out", "docs", "docs/"));
    }

    [Fact]
    public void ConflictsListFilesAndTheSingleRootFolderOnceEach()
    {
        // Keys differing only in case yield one listed path. The docs/sub/ and docs/new.txt keys,
        // which have no file on disk, are left out. The matching root folder is listed first.
        var root = Cli.Files(Cli.TempDir(), ("docs/A.txt", "1"), ("docs/a.txt", "2"), ("pack.zip", ""));
        var keys = new[] { "docs/A.txt", "docs/a.txt", "docs/sub/", "docs/new.txt" };

        var conflicts = ExtractConflictChecker.FindConflicts(
            Path.Combine(root, "pack.zip"), Path.Combine(root, "docs"), null, false, keys);

        Assert.Equal(new[] { Path.Combine(root, "docs"), Path.Combine(root, "docs", "A.txt") }, conflicts);
    }

    [Fact]
    public void ConflictsBesideTheArchiveListFilesOnly()
    {
        // Extracting beside the archive lists only the existing file, not the docs folder.
        var root = Cli.Files(Cli.TempDir(), ("docs/a.txt", "1"), ("pack.zip", ""));

        var conflicts = ExtractConflictChecker.FindConflicts(
            Path.Combine(root, "pack.zip"), root, null, false, new[] { "docs/a.txt", "docs/b.txt" });

        Assert.Equal(new[] { Path.Combine(root, "docs", "a.txt") }, conflicts);
    }

    [Fact]
    public void RarConflictsFollowTheTopFolderThatExtractionStrips()
    {
        // The archive entries use backslashes, and the expected output names the on-disk pack
        // folder and pack/a.txt, one per stdout line.
        var root = Cli.Files(Cli.TempDir(), ("pack/a.txt", "edited"));
        File.WriteAllBytes(Path.Combine(root, "pack.rar"), Rar4(("pack\\a.txt", "alpha"), ("pack\\sub\\b.txt", "beta")));

        var (code, stdout, _) = Cli.Run("extract", Path.Combine(root, "pack.rar"), "--check-conflicts");

        Assert.Equal(0, code);
        Assert.Equal(new[] { Path.Combine(root, "pack"), Path.Combine(root, "pack", "a.txt") },
            stdout.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>A RAR 4 archive of stored files with Windows paths, which 7-Zip's console here does not open.</summary>
    private static byte[] Rar4(params (string Name, string Content)[] files)
    {
        var rar = new MemoryStream();
        rar.Write(new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00 }, 0, 7);
        // The header size is 7 plus the rest: 2 CRC bytes, 1 type byte, 2 flag bytes and 2 size
        // bytes. For example, a 6-byte rest gives 13. Only the low 16 bits of the CRC-32 over the
        // header are written, and the data follows the header.
        void Block(byte type, ushort flags, byte[] rest, byte[] data)
        {
            var header = new MemoryStream();
            var w = new BinaryWriter(header);
            w.Write(type);
            w.Write(flags);
            w.Write((ushort)(7 + rest.Length));
            w.Write(rest);
            var bytes = header.ToArray();
            rar.Write(BitConverter.GetBytes((ushort)Crc32(bytes)), 0, 2);
            rar.Write(bytes, 0, bytes.Length);
            rar.Write(data, 0, data.Length);
        }

        // The opening block and the closing block frame one block per file, written by the loop.
        Block(0x73, 0, new byte[6], new byte[0]);
        foreach (var (name, content) in files)
        {
            var data = System.Text.Encoding.ASCII.GetBytes(content);
            var rest = new MemoryStream();
            var w = new BinaryWriter(rest);
            // Packed and unpacked sizes, host Windows, CRC, DOS time, version 2.0, method "store".
            w.Write(data.Length);
            w.Write(data.Length);
            w.Write((byte)2);
            w.Write(Crc32(data));
            w.Write(0x5A210000);
            w.Write((byte)20);
            w.Write((byte)0x30);
            // name.Length is the byte count only because the name is written as ASCII.
            w.Write((ushort)name.Length);
            w.Write(0x20);
            w.Write(System.Text.Encoding.ASCII.GetBytes(name));
            Block(0x74, 0x8000, rest.ToArray(), data);
        }

        Block(0x7B, 0x4000, new byte[0], new byte[0]);
        return rar.ToArray();
    }

    /// <summary>
    /// SharpZipLib exposes the checksum as a long, which is cast to uint here.
    /// </summary>
    private static uint Crc32(byte[] bytes)
    {
        var crc = new ICSharpCode.SharpZipLib.Checksum.Crc32();
        crc.Update(bytes);
        return (uint)crc.Value;
    }
}

using ALNEVEX.Installation;
using Xunit;

namespace ALNEVEX.Tests;

/// <summary>One test a job, each through Program.Main as the start command runs it.</summary>
public class VerbTests
{
    private static string Sources(string root) =>
        Cli.Files(root, ("docs/a.txt", "alpha"), ("docs/sub/日本.txt", "beta"), ("b.txt", "gamma"));

    [Theory]
    [InlineData("zip")]
    [InlineData("7z")]
    public void CompressPacksSeveralSourcesUnderTheirNames(string format)
    {
        var root = Sources(Cli.TempDir());
        var archive = Path.Combine(root, "out." + format);

        var (code, stdout, _) = Cli.Run("compress", Path.Combine(root, "docs"), Path.Combine(root, "b.txt"),
            "--format", format, "--out", archive, "--no-progress");

        Assert.Equal(0, code);
        Assert.Equal(archive, stdout.Trim());
        Assert.Equal(new[] { "b.txt", "docs/a.txt", "docs/sub/日本.txt" }, Cli.Entries(archive));
    }

    [Theory]
    [InlineData("zip")]
    [InlineData("7z")]
    public void CompressWithPasswordEncryptsTheArchive(string format)
    {
        var root = Sources(Cli.TempDir());
        var archive = Path.Combine(root, "secret." + format);

        var (code, _, err) = Cli.Run("compress", Path.Combine(root, "docs"), "--format", format,
            "--out", archive, "--password", "p w\"x", "--no-progress");

        Assert.True(code == 0, err);
        Assert.Throws<InvalidOperationException>(() => Cli.SevenZip(root, "t", "-pwrong", archive));
        Cli.SevenZip(root, "x", "-p" + "p w\"x", "-oplain", archive);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(root, "plain", "docs", "a.txt")));
    }

    [Fact]
    public void ExtractZipToTheDefaultFolder()
    {
        var root = Sources(Cli.TempDir());
        Cli.SevenZip(root, "a", "-tzip", "pack.zip", "docs", "b.txt");

        var (code, stdout, _) = Cli.Run("extract", Path.Combine(root, "pack.zip"), "--no-progress");

        Assert.Equal(0, code);
        Assert.Equal(Path.Combine(root, "pack"), stdout.Trim());
        Assert.Equal("beta", File.ReadAllText(Path.Combine(root, "pack", "docs", "sub", "日本.txt")));
        Assert.Equal("gamma", File.ReadAllText(Path.Combine(root, "pack", "b.txt")));
    }

    [Fact]
    public void Extract7zToOutFolder()
    {
        var root = Sources(Cli.TempDir());
        Cli.SevenZip(root, "a", "pack.7z", "docs", "b.txt");
        var target = Path.Combine(root, "elsewhere");

        var (code, _, _) = Cli.Run("extract", Path.Combine(root, "pack.7z"), "--out", target, "--no-progress");

        Assert.Equal(0, code);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "docs", "a.txt")));
        Assert.Equal("gamma", File.ReadAllText(Path.Combine(target, "b.txt")));
    }

    [Fact]
    public void ExtractWithPasswordAcceptsTheRightOneOnly()
    {
        var root = Sources(Cli.TempDir());
        Cli.SevenZip(root, "a", "-psecret", "-mhe=on", "locked.7z", "docs");
        var archive = Path.Combine(root, "locked.7z");

        var wrong = Cli.Run("extract", archive, "--out", Path.Combine(root, "w"), "--password", "nope", "--no-progress");
        var right = Cli.Run("extract", archive, "--out", Path.Combine(root, "r"), "--password", "secret", "--no-progress");

        Assert.Equal(1, wrong.Code);
        Assert.Contains("パスワードが正しくありません。", wrong.Err);
        Assert.Equal(0, right.Code);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(root, "r", "docs", "a.txt")));
    }

    [Fact]
    public void CheckConflictsListsWhatExtractionWouldReplace()
    {
        var root = Sources(Cli.TempDir());
        Cli.SevenZip(root, "a", "pack.7z", "docs", "b.txt");
        Cli.Files(root, ("pack/docs/a.txt", "old"), ("pack/other.txt", "kept"));

        var (code, stdout, _) = Cli.Run("extract", Path.Combine(root, "pack.7z"), "--check-conflicts");

        Assert.Equal(0, code);
        Assert.Equal(Path.Combine(root, "pack", "docs", "a.txt"), stdout.Trim());
        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "pack", "docs", "a.txt")));
    }

    [Fact]
    public void HelpSucceedsAndAnUnknownVerbFails()
    {
        var help = Cli.Run("--help");
        var unknown = Cli.Run("frobnicate");

        Assert.Equal(0, help.Code);
        Assert.Contains("Usage:", help.Out);
        Assert.Equal(1, unknown.Code);
        Assert.Contains("Unknown command: frobnicate", unknown.Err);
        Assert.Contains("Usage:", unknown.Out);
    }

    [Fact]
    public void AssociationsRegisterThenUnregister()
    {
        var install = ShellRegistration.ResolveInstallDirectory();

        Assert.Equal(0, Cli.Run("--elevated-register-associations").Code);
        Assert.True(FileAssociations.IsFullyRegistered(install));

        Assert.Equal(0, Cli.Run("--elevated-unregister-associations").Code);
        Assert.All(FileAssociations.GetStatus(install), s => Assert.False(s.ProgIdRegistered || s.ExtensionMapped));
    }

    [Fact]
    public void ShellRegistersAndUnregistersThroughRegsvr32()
    {
        Assert.Equal(0, Cli.Run("--elevated-register-shell").Code);
        Assert.Equal(0, Cli.Run("--elevated-unregister-shell").Code);
    }
}

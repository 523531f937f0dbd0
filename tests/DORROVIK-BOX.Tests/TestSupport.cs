using System.Diagnostics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALNEVEX.Tests;

/// <summary>
/// Runs DORROVIK-BOX.exe under Mono as the start command runs it: the stand-ins laid beside the
/// exe are on PATH, and the per-user settings folder is a fresh temporary one.
/// </summary>
internal static class Cli
{
    static Cli()
    {
        Environment.SetEnvironmentVariable("PATH",
            AppContext.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TempDir());
    }

    public static (int Code, string Out, string Err) Run(params string[] args)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "DORROVIK-BOX.exe");
        return Start("mono", Environment.CurrentDirectory, new[] { exe }.Concat(args).ToArray());
    }

    /// <summary>Debian's 7-Zip, used to make and read archives independently of the code under test.</summary>
    public static string SevenZip(string workingDirectory, params string[] args)
    {
        var (code, stdout, stderr) = Start("7zz", workingDirectory, args);
        return code == 0 ? stdout : throw new InvalidOperationException(stdout + stderr);
    }

    private static (int Code, string Out, string Err) Start(string program, string workingDirectory, string[] args)
    {
        var start = new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8
        };
        using var process = Process.Start(start)!;
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, stdout, stderr.Result);
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dorrovik-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Writes each "relative/path" => content pair under root.</summary>
    public static string Files(string root, params (string Path, string Content)[] files)
    {
        foreach (var (path, content) in files)
        {
            var full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, content);
        }

        return root;
    }

    /// <summary>File entries of an archive, as 7-Zip's fixed-width listing gives them.</summary>
    public static string[] Entries(string archive)
    {
        return SevenZip(Path.GetDirectoryName(archive)!, "l", "-ba", "-p", archive)
            .Split('\n')
            .Where(line => line.Length > 53 && line[20] != 'D')
            .Select(line => line.Substring(53).Trim())
            .OrderBy(path => path, StringComparer.Ordinal)
            .ToArray();
    }
}

/// <summary>Cancels at the first report that matches, as closing the progress dialog does.</summary>
internal sealed class CancelAt(CancellationTokenSource source, Func<CompressionProgress, bool> when)
    : IProgress<CompressionProgress>
{
    public void Report(CompressionProgress value)
    {
        if (when(value))
            source.Cancel();
    }
}

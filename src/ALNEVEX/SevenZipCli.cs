/*
 * Drives an external 7-Zip console program to create 7z archives, list entries, check archives for
 * encryption and extract ZIP and 7z archives. ResolveExecutable finds the program once and caches
 * the result, including a miss, for the life of the process. Every public operation starts from
 * that result and throws NotSupportedException when nothing was found. Arguments are built as one
 * command line with CmdQuote and EscapePassword. Run (streaming, with progress) or RunCapture
 * (buffered output) then starts the process and closes its stdin at once. A non-zero exit is
 * turned by ThrowFromStderr into password-specific exceptions or an InvalidOperationException.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace ALNEVEX;

/// <summary>
/// 7-Zip スタンドアロン（7za.exe）で圧縮・解凍する。
/// </summary>
internal static class SevenZipCli
{
    /// <summary>
    /// Cached executable path. It is null both before the first lookup and after a lookup that
    /// found nothing; _executableResolved tells those two cases apart.
    /// </summary>
    private static string? _resolvedExecutable;
    private static bool _executableResolved;

    public static string? ResolveExecutable()
    {
        // After the first call the cached result is returned even when it is null, so the folders
        // are searched only once per process.
        if (_executableResolved)
            return _resolvedExecutable;

        // Executables next to the application take priority over a Program Files install. Within
        // each list the first name that exists wins.
        var baseDir = AppContext.BaseDirectory;
        foreach (var name in new[] { "7za.exe", "7z.exe", "DORROVIK-BOX-7za.exe" })
        {
            var path = Path.Combine(baseDir, name);
            if (File.Exists(path))
            {
                _resolvedExecutable = path;
                _executableResolved = true;
                return path;
            }
        }

        // Fallback search in the standard 7-Zip folder under Program Files.
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        foreach (var name in new[] { "7z.exe", "7za.exe" })
        {
            var path = Path.Combine(programFiles, "7-Zip", name);
            if (File.Exists(path))
            {
                _resolvedExecutable = path;
                _executableResolved = true;
                return path;
            }
        }

        // Records the miss as resolved so later calls skip the file-system probes.
        _executableResolved = true;
        return null;
    }

    /// <summary>
    /// Creates a 7z archive of everything inside sourceDirectory, passed as dir\* so the folder
    /// itself is not a top-level entry. Any file already at destinationPath is replaced.
    /// </summary>
    public static void CompressDirectory(
        string sourceDirectory,
        string destinationPath,
        string? password,
        IProgress<CompressionProgress>? progress,
        CancellationToken cancellationToken)
    {
        var hasPassword = !string.IsNullOrEmpty(password);
        var exe = ResolveExecutable()
            ?? throw new NotSupportedException(hasPassword
                ? "パスワード付き 7z 圧縮には 7-Zip (7za.exe / 7z.exe) が必要です。インストール先または Program Files\\7-Zip を確認してください。"
                : "7z 圧縮には 7-Zip (7za.exe / 7z.exe) が必要です。インストール先または Program Files\\7-Zip を確認してください。");

        // The old file is deleted because the a command would add entries to an existing archive
        // instead of starting a new one.
        if (File.Exists(destinationPath))
            File.Delete(destinationPath);

        // Files are counted before the run so progress can show done/total. Each Compressing line
        // from 7-Zip later counts as one item.
        var itemTotal = CountFilesInDirectory(sourceDirectory);
        var args = new StringBuilder();
        // a adds to an archive of type 7z, -y answers every prompt with yes, and -bsp1 sends
        // percentage progress to stdout, where Run parses it.
        args.Append("a -t7z -y -bsp1 ");
        if (hasPassword)
        {
            // -mhe=on also encrypts the archive headers, so entry names cannot be listed without
            // the password.
            args.Append("-mhe=on ");
            args.Append("-p").Append(EscapePassword(password!)).Append(' ');
        }

        args.Append(CmdQuote(destinationPath)).Append(' ');
        args.Append(CmdQuote(Path.Combine(sourceDirectory, "*")));
        Run(exe, args.ToString(), null, "圧縮", progress, itemTotal, cancellationToken);
    }

    /// <summary>
    /// Returns true only when 7-Zip was found and the extension is .7z or .zip, in any letter case.
    /// Any other extension, or none, gives false.
    /// </summary>
    public static bool CanUseCli(string sourcePath)
    {
        if (ResolveExecutable() == null)
            return false;

        var ext = Path.GetExtension(sourcePath);
        return ext.Equals(".7z", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".zip", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>パスワードなしで一覧できなければ暗号化ありと判定する。</summary>
    public static bool ProbeRequiresPassword(string sourcePath)
    {
        var exe = ResolveExecutable()
            ?? throw new NotSupportedException("7-Zip (7za.exe) が見つかりません。");

        // -p- supplies an empty password so 7-Zip fails instead of prompting. -slt prints
        // per-entry fields, including the Encrypted flag checked below.
        var args = "l -slt -y -p- " + CmdQuote(Path.GetFullPath(sourcePath));
        var (exitCode, stdout, error) = RunCapture(exe, args, CancellationToken.None);
        // A failed listing counts as encrypted only when its text matches one of ArchivePassword's
        // two password checks; any other failure returns false.
        if (exitCode != 0)
        {
            // Stderr is preferred; stdout is used when stderr is blank.
            var detail = string.IsNullOrWhiteSpace(error) ? stdout : error;
            return ArchivePassword.IsPasswordRequired(new Exception(detail))
                || ArchivePassword.IsWrongPassword(new Exception(detail));
        }

        // The listing succeeded, so the headers are readable. One entry marked Encrypted = + still
        // means its contents need a password.
        return stdout.Contains("Encrypted = +", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>一覧取得（正本は CLI）。</summary>
    public static IReadOnlyList<string> ListEntryPaths(
        string sourcePath,
        string? password,
        CancellationToken cancellationToken = default)
    {
        var exe = ResolveExecutable()
            ?? throw new NotSupportedException("7-Zip (7za.exe) が見つかりません。");

        // -slt は非 ASCII 文字列を正しく扱えないバージョンがあるため、標準の短形式一覧を使う。
        var args = new StringBuilder();
        args.Append("l -y ");
        if (!string.IsNullOrEmpty(password))
            args.Append("-p").Append(EscapePassword(password)).Append(' ');
        args.Append(CmdQuote(Path.GetFullPath(sourcePath)));

        // A non-zero exit throws inside RunCaptureStdout, so only output from a successful listing
        // reaches the parser. Lines that are not entry rows give null and are skipped.
        var lines = RunCaptureStdout(exe, args.ToString(), sourcePath, cancellationToken);
        var paths = new List<string>();
        foreach (var line in lines)
        {
            var entryPath = ParseListOutputPath(line);
            if (!string.IsNullOrEmpty(entryPath))
                paths.Add(entryPath);
        }

        return paths;
    }

    // 例: 2025-01-01 12:00:00 ....A         123          456  日本語.txt
    // Files after the first in a solid 7z block leave the compressed-size column blank.
    private static readonly Regex ListLinePattern = new(
        @"^\d{4}-\d{2}-\d{2}\s+\d{1,2}:\d{2}:\d{2}\s+[.A-Za-z-]+\s+\d+\s+(?:\d+\s+)?(.+)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Returns the entry path from one row of the short listing. Blank lines, separator lines, the
    /// column header, ERROR lines and any row not matching ListLinePattern give null.
    /// </summary>
    internal static string? ParseListOutputPath(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return null;
        if (line.StartsWith("--", StringComparison.Ordinal))
            return null;
        if (line.StartsWith("Date ", StringComparison.Ordinal))
            return null;
        if (line.StartsWith("ERROR:", StringComparison.OrdinalIgnoreCase))
            return null;

        var match = ListLinePattern.Match(line);
        if (!match.Success)
            return null;

        // The group takes everything after the size columns, so names containing spaces stay
        // whole. Backslashes become forward slashes.
        return match.Groups[1].Value.Trim().Replace('\\', '/');
    }

    /// <summary>
    /// Extracts every entry with its full path into destinationPath. When knownFileCount is given
    /// it is the progress item total; otherwise the total grows with the items seen.
    /// </summary>
    public static void ExtractArchive(
        string sourcePath,
        string destinationPath,
        string? password,
        bool overwriteExisting,
        IProgress<CompressionProgress>? progress,
        CancellationToken cancellationToken,
        int? knownFileCount = null)
    {
        var exe = ResolveExecutable()
            ?? throw new NotSupportedException("解凍には 7-Zip (7za.exe / 7z.exe) が必要です。インストール先または Program Files\\7-Zip を確認してください。");

        var outputSwitch = FormatOutputDirectorySwitch(destinationPath);
        var itemTotal = knownFileCount ?? 0;
        var args = new StringBuilder();
        args.Append("x -y ");
        // -aoa overwrites every existing file; -aos skips files that already exist.
        args.Append(overwriteExisting ? "-aoa " : "-aos ");
        args.Append("-bsp1 ");
        args.Append(outputSwitch).Append(' ');
        // Without a password, -p- passes an empty one. An encrypted archive then fails with an
        // error that ThrowFromStderr maps, instead of waiting at a prompt.
        args.Append("-p").Append(string.IsNullOrEmpty(password) ? "-" : EscapePassword(password)).Append(' ');
        args.Append(CmdQuote(Path.GetFullPath(sourcePath)));
        Run(exe, args.ToString(), sourcePath, "解凍", progress, itemTotal, cancellationToken);
    }

    /// <summary>日本語ファイル名を扱うため、7-Zip 用のコンソールエンコーディングで I/O を行う。</summary>
    private static void ConfigureProcessIO(ProcessStartInfo startInfo)
    {
        // UseShellExecute must be false for any redirection, and CreateNoWindow keeps a console
        // window from appearing.
        startInfo.UseShellExecute = false;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.RedirectStandardInput = true;
        startInfo.CreateNoWindow = true;
        var enc = ArchivePathEncoding.GetSevenZipConsoleEncoding();
        startInfo.StandardOutputEncoding = enc;
        startInfo.StandardErrorEncoding = enc;
    }

    /// <summary>GUI からの起動などでコンソール EOF を即座に与え、入力待ち（Break）で止まらないようにする。</summary>
    private static void CloseProcessStdin(Process process)
    {
        try
        {
            // Any exception from closing is swallowed; the run continues either way.
            process.StandardInput.Close();
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>取り消し時に 7-Zip を終了させ、書き込みを続けさせずに OperationCanceledException を投げる。</summary>
    private static void StopIfCancelled(Process process, CancellationToken cancellationToken)
    {
        if (!cancellationToken.IsCancellationRequested)
            return;

        try
        {
            // A process that has already exited throws here, which is ignored.
            process.Kill();
        }
        catch
        {
            // ignore
        }

        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Runs 7-Zip to completion and returns the exit code with the full stdout and stderr. Both
    /// streams are drained on separate tasks, so neither pipe can fill up and block the process
    /// while the caller waits.
    /// </summary>
    private static (int ExitCode, string Stdout, string Stderr) RunCapture(string exe, string arguments, CancellationToken cancellationToken)
    {
        using var process = new Process
        {
            StartInfo = { FileName = exe, Arguments = arguments }
        };
        ConfigureProcessIO(process.StartInfo);

        if (!process.Start())
            throw new InvalidOperationException("7-Zip プロセスの起動に失敗しました。");

        CloseProcessStdin(process);

        var stdoutTask = Task.Run(() => process.StandardOutput.ReadToEnd(), cancellationToken);
        var stderrTask = Task.Run(() => process.StandardError.ReadToEnd(), cancellationToken);
        // Polling every 200 ms lets a cancelled token stop 7-Zip and end the wait with
        // OperationCanceledException.
        while (!process.WaitForExit(200))
            StopIfCancelled(process, cancellationToken);

        process.WaitForExit();
        return (process.ExitCode, stdoutTask.GetAwaiter().GetResult(), stderrTask.GetAwaiter().GetResult());
    }

    /// <summary>
    /// On success returns stdout as trimmed, non-empty lines. On failure ThrowFromStderr always
    /// throws, so the empty list after it is never returned.
    /// </summary>
    private static List<string> RunCaptureStdout(
        string exe,
        string arguments,
        string sourcePath,
        CancellationToken cancellationToken)
    {
        var (exitCode, stdout, stderr) = RunCapture(exe, arguments, cancellationToken);

        if (exitCode == 0)
        {
            return stdout
                .Replace("\r\n", "\n")
                .Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .ToList();
        }

        ThrowFromStderr(stderr.Trim(), sourcePath, exitCode);
        return [];
    }

    /// <summary>
    /// Counts files in all subdirectories. A missing directory gives 0, and Run raises a total of 0
    /// to 1 for its completion test.
    /// </summary>
    private static int CountFilesInDirectory(string directory)
    {
        if (!Directory.Exists(directory))
            return 0;

        return Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).Count();
    }

    /// <summary>
    /// Runs 7-Zip while parsing its output live for progress, and throws through ThrowFromStderr on
    /// a non-zero exit. Progress pairs an item count, one per Compressing or Extracting line, with
    /// the latest percentage from the -bsp1 output.
    /// </summary>
    private static void Run(
        string exe,
        string arguments,
        string? sourcePath,
        string progressPhase,
        IProgress<CompressionProgress>? progress,
        int progressItemTotal,
        CancellationToken cancellationToken)
    {
        using var process = new Process
        {
            StartInfo = { FileName = exe, Arguments = arguments }
        };
        ConfigureProcessIO(process.StartInfo);

        var stderr = new StringBuilder();
        var completed = 0;
        // total is at least 1, so the final-report test in Report still works when no item total
        // is known.
        var total = Math.Max(1, progressItemTotal);
        var lastReportTicks = 0L;
        var lastPercent = -1;
        string? lastItem = null;

        // Reports at most once per 100 ms, except the very first call and final calls (done
        // reaching total, or percent 100). With no known total the item total follows done, e.g. 3
        // items seen reports 3 of 3.
        void Report(int done, string? item, int? percent)
        {
            if (progressPhase == null || progress == null)
                return;

            var now = Environment.TickCount64;
            var isFinal = done >= total || (percent.HasValue && percent.Value >= 100);
            if (lastReportTicks != 0L && now - lastReportTicks < 100 && !isFinal)
                return;

            lastReportTicks = now;
            var itemTotal = progressItemTotal > 0 ? progressItemTotal : Math.Max(done, 1);
            var displayItem = item ?? lastItem;
            // The last two fields carry the percentage against a fixed 100, or 0 of 0 while no
            // percentage is known.
            var pct = percent.HasValue
                ? Math.Clamp(percent.Value, 0, 100)
                : 0L;
            var pctTotal = percent.HasValue ? 100L : 0L;
            progress.Report(new CompressionProgress(progressPhase, Math.Min(done, itemTotal), itemTotal, displayItem, pct, pctTotal));
        }

        // Handles one line from either stream. A percentage line updates lastPercent, a
        // Compressing or Extracting line adds one item, and anything else is ignored here.
        void HandleOutputLine(string? line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return;

            var trimmed = line.Trim();
            var percentMatch = PercentProgressPattern.Match(trimmed);
            // Example: " 87% file.txt" trims to "87% file.txt" and gives 87.
            if (percentMatch.Success && int.TryParse(percentMatch.Groups[1].Value, out var pct))
            {
                // 同じ割合が続く場合は Report しない。
                if (pct == lastPercent)
                    return;
                lastPercent = pct;
                Report(completed, lastItem, pct);
                return;
            }

            var itemMatch = ItemProgressLinePattern.Match(trimmed);
            if (!itemMatch.Success)
                return;

            var displayName = itemMatch.Groups[1].Value.Trim().Replace('\\', '/');
            lastItem = displayName;
            // Interlocked, because the stdout and stderr readers both call this handler from
            // different threads.
            var done = Interlocked.Increment(ref completed);
            // ファイル名行では直前の割合を維持する。
            Report(done, displayName, lastPercent >= 0 ? lastPercent : null);
        }

        if (!process.Start())
            throw new InvalidOperationException("7-Zip プロセスの起動に失敗しました。");

        CloseProcessStdin(process);
        // First report at zero, so the caller shows the phase before any output arrives.
        // lastReportTicks is still 0, so this call is never throttled.
        Report(0, null, null);

        var stdoutTask = Task.Run(() => ReadProcessStream(process.StandardOutput, HandleOutputLine, null), cancellationToken);
        // Stderr lines also drive progress. Every other stderr line is collected in stderr for the
        // error message.
        var stderrTask = Task.Run(() => ReadProcessStream(process.StandardError, HandleOutputLine, stderr), cancellationToken);

        try
        {
            // Polling every 50 ms makes cancellation stop 7-Zip and throw promptly.
            while (!process.WaitForExit(50))
                StopIfCancelled(process, cancellationToken);

            // The readers get up to 30 seconds after exit to drain the remaining output before the
            // streams are closed.
            Task.WaitAll([stdoutTask, stderrTask], TimeSpan.FromSeconds(30));
        }
        finally
        {
            // ReadProcessStream treats a read exception as end of stream, so closing the readers
            // here lets any reader task that is still running finish.
            try
            {
                process.StandardOutput.Close();
            }
            catch
            {
                // ignore
            }

            try
            {
                process.StandardError.Close();
            }
            catch
            {
                // ignore
            }
        }

        // On success a last report forces 100% and the full item count.
        if (process.ExitCode == 0)
        {
            var finalCompleted = progressItemTotal > 0 ? progressItemTotal : Math.Max(completed, 1);
            Report(finalCompleted, null, 100);
            return;
        }

        ThrowFromStderr(stderr.ToString().Trim(), sourcePath, process.ExitCode);
    }

    // 例: "Extracting file.bin"
    private static readonly Regex ItemProgressLinePattern = new(
        @"^(?:Compressing|Extracting)\s+(.+)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // 例: " 87% file.txt" / "100%"
    private static readonly Regex PercentProgressPattern = new(
        @"^\s*(\d{1,3})%",
        RegexOptions.Compiled);

    /// <summary>
    /// Reads in 1024-character blocks and splits lines on CR, LF and backspace, because 7-Zip
    /// redraws its progress line with those characters rather than newlines. Example: "12%\b\b\b\b
    /// 40%\r\n" gives "12%" and " 40%". Each non-empty line goes to handleLine. When errorSink is
    /// given, lines that are neither percentage nor item lines are also appended to it under a
    /// lock.
    /// </summary>
    internal static void ReadProcessStream(
        StreamReader reader,
        Action<string?> handleLine,
        StringBuilder? errorSink)
    {
        var buffer = new StringBuilder();
        var chars = new char[1024];
        while (true)
        {
            int n;
            try
            {
                n = reader.Read(chars, 0, chars.Length);
            }
            catch
            {
                // A read error, such as the stream being closed by Run, ends reading as end of
                // stream does.
                break;
            }

            if (n <= 0)
                break;

            for (var i = 0; i < n; i++)
            {
                var c = chars[i];
                if (c is '\r' or '\n' or '\b')
                {
                    if (buffer.Length > 0)
                    {
                        var line = buffer.ToString();
                        buffer.Clear();
                        handleLine(line);
                        if (errorSink != null)
                        {
                            var trimmed = line.Trim();
                            if (!PercentProgressPattern.IsMatch(trimmed)
                                && !ItemProgressLinePattern.IsMatch(trimmed))
                            {
                                lock (errorSink)
                                    errorSink.AppendLine(line);
                            }
                        }
                    }
                    continue;
                }

                buffer.Append(c);
            }
        }

        // Flushes a last line that had no terminator.
        if (buffer.Length > 0)
        {
            var line = buffer.ToString();
            handleLine(line);
            if (errorSink != null)
            {
                var trimmed = line.Trim();
                if (!PercentProgressPattern.IsMatch(trimmed)
                    && !ItemProgressLinePattern.IsMatch(trimmed))
                {
                    lock (errorSink)
                        errorSink.AppendLine(line);
                }
            }
        }
    }

    /// <summary>
    /// Always throws. The wrong-password check runs before the password-required one, so text
    /// matching both is reported as a wrong password. Any other failure gives an
    /// InvalidOperationException with the text, or with the exit code when the text is empty.
    /// </summary>
    private static void ThrowFromStderr(string err, string? sourcePath, int exitCode)
    {
        if (!string.IsNullOrEmpty(err))
        {
            if (ArchivePassword.IsWrongPassword(new Exception(err)))
                throw new ArchiveWrongPasswordException(sourcePath);
            if (ArchivePassword.IsPasswordRequired(new Exception(err)))
                throw new ArchivePasswordRequiredException(sourcePath);
        }

        throw new InvalidOperationException(string.IsNullOrWhiteSpace(err)
            ? $"7-Zip が終了コード {exitCode} で失敗しました。"
            : err);
    }

    /// <summary>
    /// Quotes a password only when it contains a double quote or a space. Inner quotes become \"
    /// and a trailing backslash is doubled so it cannot escape the closing quote; e.g. ab"c becomes
    /// "ab\"c".
    /// </summary>
    private static string EscapePassword(string password)
    {
        if (!password.Contains('"') && !password.Contains(' '))
            return password;
        var escaped = password.Replace("\"", "\\\"");
        if (escaped.EndsWith('\\'))
            escaped += "\\";
        return "\"" + escaped + "\"";
    }

    /// <summary>
    /// Builds the -o switch with no space before the path, as 7-Zip expects, and adds a trailing
    /// separator. Example: C:\Out becomes -oC:\Out\ and C:\My Out becomes -o"C:\My Out\\".
    /// </summary>
    private static string FormatOutputDirectorySwitch(string destinationPath)
    {
        var full = Path.GetFullPath(destinationPath);
        if (!full.EndsWith(Path.DirectorySeparatorChar))
            full += Path.DirectorySeparatorChar;
        if (full.Contains(' ') || full.Contains('"'))
            return "-o" + CmdQuote(full);
        return "-o" + full;
    }

    /// <summary>
    /// Same quoting rule as EscapePassword; values without quotes or spaces pass through unchanged.
    /// </summary>
    private static string CmdQuote(string value)
    {
        if (!value.Contains('"') && !value.Contains(' '))
            return value;

        var escaped = value.Replace("\"", "\\\"");
        if (escaped.EndsWith('\\'))
            escaped += "\\";
        return "\"" + escaped + "\"";
    }
}

/*
 * Dispatches command-line verbs to the compress, extract, shell-registration and startup routines,
 * or opens the settings window when there are no arguments. Compress and extract parse their own
 * options and resolve default destinations. They confirm overwrites and obtain passwords through
 * dialogs, then hand the work to the progress runner, which reports failures back as exceptions.
 * Exit codes follow one pattern throughout: 0 for success or a declined overwrite, 1 for failure,
 * 2 for cancellation. Messages go to standard error with a shared prefix, and error dialogs are
 * suppressed whenever progress display is turned off.
 */
using System;
using System.IO;
using System.Windows.Forms;
using ALNEVEX;
using ALNEVEX.Cli;
using ALNEVEX.Installation;

/// <summary>CLI entry for the 7-Zip bridge.</summary>
internal class Program
{
    private static int Main(string[] args)
    {
        // No arguments means an interactive launch, so the settings window runs its own message
        // loop and the process exits 0 when it closes.
        if (args.Length == 0)
        {
            WinFormsAppBootstrap.EnsureInitialized();
            Application.Run(new SettingsForm());
            return 0;
        }

        try
        {
            // The verb is lowered with the invariant culture, so "Compress" and "COMPRESS" match
            // too; any unrecognised verb prints help and returns 1.
            return args[0].ToLowerInvariant() switch
            {
                "compress" or "c" => RunCompress(args),
                "extract" or "decompress" or "x" => RunExtract(args),
                "--elevated-register-shell" => ShellRegistrationCommands.RegisterShell(),
                "--elevated-unregister-shell" => ShellRegistrationCommands.UnregisterShell(),
                "--elevated-register-associations" => RunElevatedAssociations(register: true),
                "--elevated-unregister-associations" => RunElevatedAssociations(register: false),
                "--refresh-icon-cache" => ShellRegistrationCommands.RefreshIconCache(),
                "--startup" => RunStartup(),
                "--help" or "-h" or "help" => PrintHelp(),
                _ => PrintUnknown(args[0]),
            };
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine(ProductBranding.LogPrefix + " 操作はキャンセルされました。");
            // Cancellation escaping a handler becomes exit code 2, kept distinct from the failure
            // code 1.
            return 2;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ProductBranding.LogPrefix + " " + ex.Message);
            // Only compress runs without a quiet flag get a dialog here; the empty catch keeps a
            // failing message box from turning an error exit into a crash.
            if (args.Length > 0 &&
                (args[0].Equals("compress", StringComparison.OrdinalIgnoreCase) ||
                 args[0].Equals("c", StringComparison.OrdinalIgnoreCase)) &&
                !HasQuietFlag(args))
            {
                try
                {
                    WinFormsAppBootstrap.EnsureInitialized();
                    MessageBox.Show(ex.Message, "DORROVIK-BOX: 圧縮", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch
                {
                    // ignore
                }
            }

            return 1;
        }

        int RunStartup()
        {
            WinFormsAppBootstrap.EnsureInitialized();
            // The using declaration holds the named mutex until the startup context's message loop
            // ends; a second --startup launch finds it already owned and exits 0 at once.
            using var mutex = new Mutex(true, ProductBranding.SingleInstanceMutexName, out var createdNew);
            if (!createdNew)
                return 0;

            Application.Run(new StartupApplicationContext());
            return 0;
        }

        int RunElevatedAssociations(bool register)
        {
            // Both directions report failure only through standard error and exit code 1.
            if (register)
            {
                if (AssociationChecker.TryRegister(out var registerError))
                    return 0;
                Console.Error.WriteLine(ProductBranding.LogPrefix + " " + registerError);
                return 1;
            }

            if (AssociationChecker.TryUnregister(out var unregisterError))
                return 0;
            Console.Error.WriteLine(ProductBranding.LogPrefix + " " + unregisterError);
            return 1;
        }
    }

    internal static bool HasQuietFlag(string[] args)
    {
        // --check-conflicts counts as quiet, so a failing conflict check never triggers the error
        // dialog in Main.
        return args.Any(a => a == "--no-progress" || a == "--quiet" || a == "-q" || a == "--check-conflicts");
    }

    internal static int RunCompress(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("compress requires at least one source path.");
            return 1;
        }

        var sources = new List<string>();
        var format = "zip";
        string? dest = null;
        var showProgress = true;
        string? compressPassword = null;
        var overwriteConfirmed = false;
        var encrypt = false;
        string? passwordArg = null;

        // An option that takes a value consumes the next argument only when one exists; a trailing
        // --out or --format with nothing after it falls through and is added as a source. Every
        // other argument, unknown ones included, becomes an absolute source path.
        for (var i = 1; i < args.Length; i++)
        {
            if ((args[i] == "--format" || args[i] == "-f") && i + 1 < args.Length)
            {
                format = args[++i];
                continue;
            }

            if ((args[i] == "--out" || args[i] == "-o") && i + 1 < args.Length)
            {
                dest = Path.GetFullPath(args[++i]);
                continue;
            }

            if (args[i] == "--no-progress" || args[i] == "--quiet" || args[i] == "-q")
            {
                showProgress = false;
                continue;
            }

            if (args[i] == "--encrypt" || args[i] == "-e")
            {
                encrypt = true;
                continue;
            }

            if (args[i] == "--password" && i + 1 < args.Length)
            {
                passwordArg = args[++i];
                continue;
            }

            if (args[i] == "--yes-overwrite" || args[i] == "-y")
            {
                overwriteConfirmed = true;
                continue;
            }

            sources.Add(Path.GetFullPath(args[i]));
        }

        // Needed because arguments made only of options pass the length check above.
        if (sources.Count == 0)
        {
            Console.Error.WriteLine("compress requires at least one source path.");
            return 1;
        }

        // The default name is derived only after all options are read, so a --format placed after
        // the sources still affects it.
        dest ??= CompressionEngine.DefaultArchivePath(sources, format);

        WinFormsAppBootstrap.EnsureInitialized();

        // The overwrite question comes before any password prompt; No returns 0 as a non-error and
        // Cancel returns 2.
        if (!overwriteConfirmed && File.Exists(dest))
        {
            var overwrite = MessageBox.Show(
                $"次のファイルは既に存在します。上書きしますか？{Environment.NewLine}{Environment.NewLine}  {dest}",
                "DORROVIK-BOX: 圧縮",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2);
            if (overwrite == DialogResult.Cancel)
                return 2;
            if (overwrite == DialogResult.No)
                return 0;
        }

        // An explicit --password wins and is used even without --encrypt; the dialog appears only
        // when encryption was requested and no password was passed.
        compressPassword = passwordArg;
        if (compressPassword == null && encrypt)
        {
            compressPassword = PasswordPromptForm.Prompt(
                "DORROVIK-BOX: 圧縮",
                "暗号化アーカイブのパスワードを入力してください。",
                true);
            // A null result means the prompt was dismissed, which counts as cancellation.
            if (compressPassword == null)
                return 2;
        }

        // Catches an empty prompt entry or an empty --password value while encrypting.
        if (encrypt && string.IsNullOrEmpty(compressPassword))
        {
            TryShowError("パスワードが入力されていません。", !showProgress);
            return 1;
        }

        try
        {
            // Any exception the runner rethrows lands in the catch below and returns 1, except
            // cancellation, which Main turns into 2.
            OperationProgressRunner.Run("DORROVIK-BOX: 圧縮", showProgress, (progress, ct) =>
                CompressionEngine.CompressMany(sources, dest, format, progress, ct, compressPassword));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            TryShowError(ex.Message, !showProgress);
            return 1;
        }

        // On success the archive path is written to standard output for the caller.
        Console.WriteLine(dest);
        return 0;
    }

    /// <summary>
    /// Always writes to standard error; unless silent, also shows a warning dialog, and a failure
    /// of that dialog is swallowed.
    /// </summary>
    internal static void TryShowError(string message, bool silent = false)
    {
        Console.Error.WriteLine(ProductBranding.LogPrefix + " " + message);
        if (silent)
            return;

        try
        {
            MessageBox.Show(message, "DORROVIK-BOX: 圧縮", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch
        {
            // ignore
        }
    }

    internal static int RunExtract(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("extract requires an archive path.");
            return 1;
        }

        // The archive is always the first argument after the verb; only the arguments after it are
        // scanned for options, and unrecognised ones are silently ignored.
        var source = Path.GetFullPath(args[1]);
        string? dest = null;
        var showProgress = true;
        var overwrite = false;
        var checkConflicts = false;
        string? passwordArg = null;

        for (var i = 2; i < args.Length; i++)
        {
            if ((args[i] == "--out" || args[i] == "-o") && i + 1 < args.Length)
            {
                dest = Path.GetFullPath(args[++i]);
                continue;
            }

            if (args[i] == "--no-progress" || args[i] == "--quiet" || args[i] == "-q")
            {
                showProgress = false;
                continue;
            }

            if (args[i] == "--password" && i + 1 < args.Length)
            {
                passwordArg = args[++i];
                continue;
            }

            if (args[i] == "--yes-overwrite" || args[i] == "-y")
            {
                overwrite = true;
                continue;
            }

            if (args[i] == "--check-conflicts")
            {
                checkConflicts = true;
                continue;
            }
        }

        dest ??= CompressionEngine.DefaultExtractDirectory(source);

        // Conflict-check mode prints each conflicting path on its own line and exits 0 whether or
        // not any exist, without initialising the UI or extracting.
        if (checkConflicts)
        {
            try
            {
                foreach (var line in ExtractConflictChecker.FindConflicts(source, dest, passwordArg))
                    Console.WriteLine(line);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ProductBranding.LogPrefix + " " + ex.Message);
                return 1;
            }
        }

        WinFormsAppBootstrap.EnsureInitialized();

        var password = passwordArg;
        // Prompting on password errors is enabled only when no --password was given; with one
        // supplied, any password failure is final.
        var promptOnPasswordError = passwordArg == null;
        // Each pass of the loop is one extraction attempt, and a rejected password prompts again
        // and moves to the next pass; a rejection on the last pass goes straight to the limit
        // message, so three passwords are tried and no fourth is asked for.
        const int maxPasswordAttempts = ArchivePassword.MaxRetryAttempts;
        // Tri-state: null until the archive has been probed, then kept, so the probe runs at most
        // once.
        bool? encrypted = null;
        // Makes the conflict dialog appear once per password; every new password re-arms it.
        var conflictCheckPending = true;
        // The entry list and the password it was read with; the list is reused only while the
        // current password matches.
        IReadOnlyList<string>? cachedEntryPaths = null;
        string? cachedEntryPassword = null;

        for (var attempt = 0; attempt < maxPasswordAttempts; attempt++)
        {
            if (password == null && promptOnPasswordError)
            {
                // Encryption is probed only while no password is known, and a dismissed prompt
                // aborts with 2.
                encrypted = encrypted ?? ArchiveOpener.RequiresPassword(source);
                if (encrypted == true)
                {
                    password = PromptArchivePassword(source, wrongPassword: false);
                    if (password == null)
                        return 2;
                    conflictCheckPending = true;
                    cachedEntryPaths = null;
                }
            }

            // An entry list is wanted when the engine's extraction plan needs it or when a
            // conflict check against an existing folder is coming.
            var needEntryCache =
                CompressionEngine.ExtractPlanNeedsEntryList(dest, source) ||
                (!overwrite && Directory.Exists(dest));
            if (needEntryCache && (cachedEntryPaths is null || !string.Equals(cachedEntryPassword, password, StringComparison.Ordinal)))
            {
                // Listing is skipped for a known-encrypted archive until a non-empty password
                // exists; an unprobed archive (null) is still listed.
                if (encrypted != true || !string.IsNullOrEmpty(password))
                {
                    cachedEntryPaths = CompressionEngine.TryListEntryPaths(source, password);
                    cachedEntryPassword = password;
                }
            }

            // Runs only when overwrite was not already granted; answering Yes sets overwrite, so
            // later passes skip this block entirely.
            if (!overwrite && conflictCheckPending && Directory.Exists(dest))
            {
                try
                {
                    var conflicts =
                        ExtractConflictChecker.FindConflicts(source, dest, password, encrypted, cachedEntryPaths);
                    conflictCheckPending = false;
                    if (conflicts.Count > 0)
                    {
                        // At most eight paths are shown; for example 11 conflicts list eight lines
                        // followed by a note counting the remaining 3.
                        var preview = string.Join(Environment.NewLine,
                            conflicts.Take(8).Select(p => "  " + p));
                        if (conflicts.Count > 8)
                            preview += Environment.NewLine + $"  …他 {conflicts.Count - 8} 件";

                        var answer = MessageBox.Show(
                            $"解凍先に既存のファイルまたはフォルダが {conflicts.Count} 件あります。上書きしますか？{Environment.NewLine}{Environment.NewLine}{preview}",
                            "DORROVIK-BOX: 解凍",
                            MessageBoxButtons.YesNoCancel,
                            MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button2);
                        if (answer == DialogResult.Cancel)
                            return 2;
                        if (answer == DialogResult.No)
                            return 0;
                        overwrite = true;
                    }
                }
                catch (ArchivePasswordRequiredException) when (promptOnPasswordError)
                {
                    // Typed password exceptions are handled before the message-based checks below;
                    // each handler prompts again, re-arms the conflict check and drops the cached
                    // list before retrying.
                    if (attempt + 1 == maxPasswordAttempts)
                        break;
                    password = PromptArchivePassword(source, wrongPassword: false);
                    if (password == null)
                        return 2;
                    conflictCheckPending = true;
                    cachedEntryPaths = null;
                    continue;
                }
                catch (ArchiveWrongPasswordException) when (promptOnPasswordError)
                {
                    if (attempt + 1 == maxPasswordAttempts)
                        break;
                    password = PromptArchivePassword(source, wrongPassword: true);
                    if (password == null)
                        return 2;
                    conflictCheckPending = true;
                    cachedEntryPaths = null;
                    continue;
                }
                catch (Exception ex) when (promptOnPasswordError &&
                                           ArchivePassword.IsWrongPassword(ex))
                {
                    // Wrong-password is tested before password-required, so an exception matching
                    // both is treated as a wrong password.
                    if (attempt + 1 == maxPasswordAttempts)
                        break;
                    password = PromptArchivePassword(source, wrongPassword: true);
                    if (password == null)
                        return 2;
                    conflictCheckPending = true;
                    cachedEntryPaths = null;
                    continue;
                }
                catch (Exception ex) when (promptOnPasswordError &&
                                           ArchivePassword.IsPasswordRequired(ex))
                {
                    if (attempt + 1 == maxPasswordAttempts)
                        break;
                    password = PromptArchivePassword(source, wrongPassword: false);
                    if (password == null)
                        return 2;
                    conflictCheckPending = true;
                    cachedEntryPaths = null;
                    continue;
                }
                catch (Exception ex)
                {
                    // Any other failure, or a password failure while prompting is disabled, ends
                    // the run with 1.
                    TryShowExtractError(GetExtractErrorMessage(ex), !showProgress);
                    return 1;
                }
            }

            try
            {
                // Fresh locals give the worker this pass's values, even though the loop variables
                // change on retry.
                var extractPassword = password;
                var extractCachedKeys = cachedEntryPaths;
                OperationProgressRunner.Run("DORROVIK-BOX: 解凍", showProgress, (progress, ct) =>
                    CompressionEngine.Decompress(source, dest, progress, ct, overwrite, extractPassword, extractCachedKeys));
                Console.WriteLine(dest);
                return 0;
            }
            catch (ArchivePasswordRequiredException) when (promptOnPasswordError)
            {
                if (attempt + 1 == maxPasswordAttempts)
                    break;
                password = PromptArchivePassword(source, wrongPassword: false);
                if (password == null)
                    return 2;
                // Clearing both cache fields forces the entry list to be reread with the new
                // password on the next pass.
                conflictCheckPending = true;
                cachedEntryPaths = null;
                cachedEntryPassword = null;
                continue;
            }
            catch (ArchiveWrongPasswordException) when (promptOnPasswordError)
            {
                if (attempt + 1 == maxPasswordAttempts)
                    break;
                password = PromptArchivePassword(source, wrongPassword: true);
                if (password == null)
                    return 2;
                conflictCheckPending = true;
                cachedEntryPaths = null;
                cachedEntryPassword = null;
                continue;
            }
            catch (Exception ex) when (promptOnPasswordError &&
                                       (ArchivePassword.IsPasswordRequired(ex) ||
                                        ArchivePassword.IsWrongPassword(ex)))
            {
                if (attempt + 1 == maxPasswordAttempts)
                    break;
                password = PromptArchivePassword(source, ArchivePassword.IsWrongPassword(ex));
                if (password == null)
                    return 2;
                conflictCheckPending = true;
                cachedEntryPaths = null;
                cachedEntryPassword = null;
                continue;
            }
            catch (Exception ex) when (!promptOnPasswordError &&
                                       (ArchivePassword.IsPasswordRequired(ex) ||
                                        ArchivePassword.IsWrongPassword(ex)))
            {
                // With a supplied --password, password failures are not retried and are reported
                // like any other error.
                TryShowExtractError(GetExtractErrorMessage(ex), !showProgress);
                return 1;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is left to Main, which returns 2 for it.
                TryShowExtractError(GetExtractErrorMessage(ex), !showProgress);
                return 1;
            }
        }

        // Reached only when the last pass ended in a rejected password.
        TryShowExtractError("パスワードの入力回数が上限に達しました。", !showProgress);
        return 1;
    }

    /// <summary>
    /// Typed password exceptions keep their own message; messages mentioning the archiver
    /// executable are mapped through the password classifiers and an exit-code phrase; a not-found
    /// message about it becomes a reinstall hint; anything else passes through unchanged.
    /// </summary>
    internal static string GetExtractErrorMessage(Exception ex)
    {
        if (ex is ArchivePasswordRequiredException or ArchiveWrongPasswordException)
            return ex.Message;

        var message = ex.Message;
        if (message.Contains("7-Zip", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("7za", StringComparison.OrdinalIgnoreCase))
        {
            if (ArchivePassword.IsWrongPassword(ex))
                return "パスワードが正しくありません。";
            if (ArchivePassword.IsPasswordRequired(ex))
                return "このアーカイブはパスワード保護されています。";
            // Checked last, so the generic exit-code text is used only when neither password test
            // matched.
            if (message.Contains("終了コード", StringComparison.Ordinal))
                return "解凍に失敗しました。アーカイブが壊れているか、パスワードが必要な可能性があります。";
        }

        // Evaluated even when the block above matched nothing, so a not-found message naming the
        // archiver still maps to the reinstall hint.
        if (message.Contains("not found", StringComparison.OrdinalIgnoreCase) &&
            message.Contains("7-Zip", StringComparison.OrdinalIgnoreCase))
        {
            return "7-Zip (7za.exe) が見つかりません。DORROVIK-BOX を再インストールしてください。";
        }

        return message;
    }

    /// <summary>
    /// Same behaviour as TryShowError, but with the extraction dialog title.
    /// </summary>
    internal static void TryShowExtractError(string message, bool silent = false)
    {
        Console.Error.WriteLine(ProductBranding.LogPrefix + " " + message);
        if (silent)
            return;

        try
        {
            MessageBox.Show(message, "DORROVIK-BOX: 解凍", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Returns whatever the prompt form returns, which callers treat as cancellation when null;
    /// wrongPassword only changes the wording.
    /// </summary>
    internal static string? PromptArchivePassword(string source, bool wrongPassword)
    {
        var message = wrongPassword
            ? "パスワードが正しくありません。もう一度入力してください。"
            : "このアーカイブはパスワード保護されています。パスワードを入力してください。";
        return PasswordPromptForm.Prompt("DORROVIK-BOX: 解凍", message);
    }

    /// <summary>
    /// Returns 0, so explicitly requested help counts as success; the usage lines omit --password,
    /// which only the closing note mentions.
    /// </summary>
    internal static int PrintHelp()
    {
        Console.WriteLine(
@"DORROVIK-BOX

引数なしで起動すると設定画面を表示します。

Usage:
  DORROVIK-BOX compress <source> [more sources...] [--format zip|7z] [--encrypt] [--out <path>] [--yes-overwrite] [--no-progress]
  DORROVIK-BOX extract <archive> [--out <folder>] [--yes-overwrite] [--no-progress] [--check-conflicts]

--encrypt は暗号化圧縮（右クリックの ZIP/7z 暗号化から使用）。--password はデバッグ用のみ。");
        return 0;
    }

    /// <summary>
    /// The error goes to standard error, the help text to standard output, and the exit code is 1.
    /// </summary>
    internal static int PrintUnknown(string cmd)
    {
        Console.Error.WriteLine("Unknown command: " + cmd);
        PrintHelp();
        return 1;
    }
}

/*
 * Creates zip and 7z archives from files and folders, and extracts archives using either the 7-Zip
 * command line or SharpCompress. Compression first plans a flat list of (source path, entry key,
 * size) tuples, giving each top-level input a unique root name. That list then goes to a zip
 * writer, to a 7-Zip run over a hard-linked staging folder, or to a SharpCompress LZMA2 writer.
 * Extraction first picks a plan from the archive's entry list and the destination. It then lets
 * 7-Zip extract into the destination or its parent, or walks the entries itself and strips a
 * redundant root prefix. Every path reports CompressionProgress and checks the cancellation token
 * between items or chunks.
 */
using SharpCompress.Archives;
using SharpCompress.Common;

using SharpCompress.Writers;

namespace ALNEVEX;

public static partial class CompressionEngine
{
    /// <summary>
    /// One mebibyte, used both as the FileStream buffer and as the read buffer in
    /// ExtractEntryToFile, so each progress callback covers at most 1 MiB of new data.
    /// </summary>
    private const int ExtractCopyBufferSize = 1024 * 1024;

    /// <summary>
    /// Win32 hard-link creation. It returns false on failure instead of throwing, and
    /// TryCreateHardLink calls it only on Windows.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, nint lpSecurityAttributes);

    public static void Compress(
        string sourcePath,
        string destinationPath,
        string format,
        System.IProgress<CompressionProgress>? progress = null,
        CancellationToken cancellationToken = default,
        string? password = null)
    {
        // Wrapping the single path in an array means one-item compression follows the same
        // planning, naming and format rules as CompressMany.
        CompressMany(new[] { sourcePath }, destinationPath, format, progress, cancellationToken, password);
    }

    public static void CompressMany(
        IReadOnlyList<string> sourcePaths,
        string destinationPath,
        string format,
        System.IProgress<CompressionProgress>? progress = null,
        CancellationToken cancellationToken = default,
        string? password = null)
    {
        // An empty list is rejected before any file is touched or deleted.
        if (sourcePaths.Count == 0)
        {
            throw new ArgumentException("At least one source path is required.", nameof(sourcePaths));
        }

        if (!string.IsNullOrEmpty(password) && password.Length < 1)
        {
            throw new ArgumentException("Password cannot be empty.", nameof(password));
        }

        // Format names are matched case-insensitively, so "ZIP" and "zip" take the same branch;
        // "rar" and any other name throw without writing anything.
        if (format.Equals("zip", StringComparison.OrdinalIgnoreCase))
        {
            CompressZipMany(sourcePaths, destinationPath, progress, cancellationToken, password);
            return;
        }

        if (format.Equals("7z", StringComparison.OrdinalIgnoreCase))
        {
            Compress7ZipMany(sourcePaths, destinationPath, progress, cancellationToken, password);
            return;
        }

        if (format.Equals("rar", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException(
                "RAR 形式の圧縮はサポートしていません（ライセンス上、OSS では作成不可）。7z または zip をご利用ください。");
        }

        throw new NotSupportedException($"Unsupported compression format: '{format}'.");
    }

    public static void Decompress(string sourcePath, string destinationPath,
        System.IProgress<CompressionProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool overwriteExisting = false,
        string? password = null,
        IReadOnlyList<string>? cachedEntryKeys = null)
    {
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException("Archive not found.", sourcePath);
        }

        var ext = Path.GetExtension(sourcePath);
        if (SevenZipCli.CanUseCli(sourcePath))
        {
            // A caller that already listed the archive passes cachedEntryKeys so the archive is
            // not listed a second time; the count of that list becomes the declared item total for
            // 7-Zip progress.
            var plan = ResolveExtractPlan(sourcePath, destinationPath, password, cachedEntryKeys);

            int? declaredTotal = cachedEntryKeys?.Count;
            try
            {
                switch (plan)
                {
                    case ArchiveExtractPlan.SevenZipViaParentDirectory:
                    {
                        // Trailing separators are trimmed first, because
                        // GetDirectoryName("out/data/") gives "out/data", while
                        // GetDirectoryName("out/data") gives "out"; this plan then extracts into
                        // that parent instead of into destinationPath.
                        var parent = Path.GetDirectoryName(
                            destinationPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                        // A root path such as a bare drive has no parent, so this plan cannot run
                        // there.
                        if (string.IsNullOrEmpty(parent))
                        {
                            throw new InvalidOperationException("解凍先の親フォルダを決定できません。");
                        }

                        Directory.CreateDirectory(parent);
                        SevenZipCli.ExtractArchive(sourcePath, parent, password,
                            overwriteExisting, progress, cancellationToken, declaredTotal);
                        break;
                    }

                    // This branch is taken when the entry list yields no plan. SharpCompress then
                    // writes into destinationPath and removes a redundant root folder itself.
                    case ArchiveExtractPlan.SharpCompressStripIntoDestination:
                    {
                        EnsureDestinationRoot(destinationPath);
                        ExtractArchiveWithSharpCompress(sourcePath, destinationPath,
                            overwriteExisting, progress, cancellationToken, password);
                        break;
                    }

                    default:
                    {
                        EnsureDestinationRoot(destinationPath);
                        SevenZipCli.ExtractArchive(sourcePath, destinationPath, password,
                            overwriteExisting, progress, cancellationToken, declaredTotal);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures from either extractor go through WrapIfPasswordFailure together with
                // the archive path, and whatever it returns is thrown.
                throw ArchivePassword.WrapIfPasswordFailure(ex, sourcePath);
            }
        }
        else
        {
            // Without a usable CLI only .rar is accepted; the destination folder is created before
            // the extension is checked.
            EnsureDestinationRoot(destinationPath);
            if (ext.Equals(".rar", StringComparison.OrdinalIgnoreCase))
            {
                ExtractArchiveWithSharpCompress(sourcePath, destinationPath,
                    overwriteExisting, progress, cancellationToken, password);
            }
            else
            {
                throw new NotSupportedException($"Cannot decompress '{ext}'.");
            }
        }
    }

    /// <summary>アーカイブファイルに対応する既定の解凍先（同じフォルダ内の「アーカイブ名から拡張子を除いたフォルダ」）。</summary>
    public static string DefaultExtractDirectory(string archivePath)
    {
        var full = Path.GetFullPath(archivePath);
        var parent = Path.GetDirectoryName(full);
        // GetDirectoryName returns null for a root path, so the current directory is used instead.
        if (string.IsNullOrEmpty(parent))
        {
            parent = Environment.CurrentDirectory;
        }

        // Example: "dir/data.zip" gives "dir/data"; for "dir/.zip" the stem is empty, so the
        // archive's own folder "dir" is returned.
        var stem = Path.GetFileNameWithoutExtension(full);
        if (string.IsNullOrWhiteSpace(stem))
        {
            return parent;
        }

        return Path.Combine(parent, stem);
    }

    public static string DefaultArchivePath(IReadOnlyList<string> sourcePaths, string format)
    {
        if (sourcePaths.Count == 1)
        {
            return DefaultSingleArchivePath(sourcePaths[0], format);
        }

        // Several sources get a fixed file name in their shared folder, e.g. three files in "dir"
        // with "zip" give "dir/DORROVIK-BOX_archive.zip"; the format string is used verbatim as the
        // extension.
        var sourceParentPath = GetCommonParentDirectory(sourcePaths);
        return Path.Combine(sourceParentPath, $"DORROVIK-BOX_archive.{format}");
    }

    /// <summary>解凍先はフォルダとして存在していなければならない（ファイル名だけの指定はここで検出して下流の誤使用を防ぐ）。</summary>
    private static void EnsureDestinationRoot(string destinationPath)
    {
        // Directory.CreateDirectory would fail on an existing file anyway, so the check only
        // changes the message; for an existing folder CreateDirectory does nothing.
        if (File.Exists(destinationPath))
        {
            throw new IOException("解凍先はフォルダである必要があります: " + destinationPath);
        }

        Directory.CreateDirectory(destinationPath);
    }

    /// <summary>同一フォルダのアーカイブと解凍先が同一パスとみなされるとき true。</summary>
    private static bool IsSameDirectoryAsArchive(string destinationPath, string archivePath)
    {
        // Full paths are compared case-insensitively after trailing separators are trimmed from
        // the destination, so "dir/" and "dir" both match an archive inside "dir".
        var parent = Path.GetDirectoryName(Path.GetFullPath(archivePath));
        if (string.IsNullOrEmpty(parent))
        {
            return false;
        }

        return Path.GetFullPath(destinationPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Equals(parent, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>同フォルダ名解凍が不要な場合だけ一覧取得を省略。</summary>
    public static bool ExtractPlanNeedsEntryList(string destinationPath, string archivePath)
        => !IsSameDirectoryAsArchive(destinationPath, archivePath);

    public static IReadOnlyList<string>? TryListEntryPaths(
        string sourcePath,
        string? password,
        CancellationToken cancellationToken = default)
    {
        // Returns null instead of throwing when the archive is missing, when the CLI cannot handle
        // it, or when listing raises any exception, so callers can treat null as "no cached list".
        if (!File.Exists(sourcePath) || !SevenZipCli.CanUseCli(sourcePath))
        {
            return null;
        }

        try
        {
            return SevenZipCli.ListEntryPaths(sourcePath, password, cancellationToken);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>7z の生パスから解凍方針を決定する（既存の解凍先フォルダは解決に使わない）。</summary>
    public static ArchiveExtractPlan ResolveExtractPlan(
        string sourcePath,
        string destinationPath,
        string? password,
        IReadOnlyList<string>? cachedEntryKeys = null)
    {
        // Extracting beside the archive always gives SevenZipDirect, so no listing is done in that
        // case.
        if (IsSameDirectoryAsArchive(destinationPath, sourcePath))
        {
            return ArchiveExtractPlan.SevenZipDirect;
        }

        try
        {
            // A supplied list is used as given; otherwise the CLI lists the archive with the
            // password.
            var entryKeys = cachedEntryKeys ?? SevenZipCli.ListEntryPaths(sourcePath, password);
            return ArchiveEntryPath.TryResolveExtractPlan(entryKeys, destinationPath, sourcePath, out var plan)
                ? plan
                : ArchiveExtractPlan.SharpCompressStripIntoDestination;
        }
        catch when (string.IsNullOrEmpty(password) && ArchiveOpener.RequiresPassword(sourcePath))
        {
            return ArchiveExtractPlan.SevenZipDirect;
        }
        catch
        {
            return ArchiveExtractPlan.SevenZipDirect;
        }
    }

    private static string DefaultSingleArchivePath(string sourcePath, string format)
    {
        // A file keeps its folder and swaps its extension: "dir/notes.txt" with "7z" gives
        // "dir/notes.7z".
        if (File.Exists(sourcePath))
        {
            var parentPath = Path.GetDirectoryName(sourcePath);
            var baseName = Path.GetFileNameWithoutExtension(sourcePath);
            return Path.Combine(parentPath, baseName + "." + format);
        }

        // Any path that is not a file is treated as a folder, and the archive is placed beside it:
        // "dir/photos" with "zip" gives "dir/photos.zip".
        var dirInfo = new DirectoryInfo(sourcePath);
        var parent = dirInfo.Parent?.FullName ?? Environment.CurrentDirectory;
        return Path.Combine(parent, dirInfo.Name + "." + format);
    }

    private static string GetCommonParentDirectory(IReadOnlyList<string> sourcePaths)
    {
        // When all sources resolve to one output folder, that folder is used; when they differ,
        // the first source's folder is used. The comparison ignores case.
        var parents = sourcePaths
            .Select(GetOutputDirectoryForSource)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return parents.Count == 1 ? parents[0] : GetOutputDirectoryForSource(sourcePaths[0]);
    }

    private static string GetOutputDirectoryForSource(string sourcePath)
    {
        if (File.Exists(sourcePath))
        {
            return Path.GetDirectoryName(sourcePath)!;
        }

        // Directory.GetParent returns null for a root path, hence the fallback to the current
        // directory.
        return Directory.GetParent(sourcePath)?.FullName ?? Environment.CurrentDirectory;
    }

    /// <summary>圧縮対象を走査して (実パス, アーカイブ内キー, サイズ) の一覧を作る。</summary>
    private static List<(string fullPath, string entryKey, long bytes)> PlanArchiveEntries(
        IReadOnlyList<string> sourcePaths,
        CancellationToken cancellationToken)
    {
        var items = new List<(string fullPath, string entryKey, long bytes)>();
        // Root names must be unique across all sources, ignoring case, because two inputs with the
        // same name would otherwise collide at the top of the archive.
        var usedRootNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var sourcePath in sourcePaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only files become items, so an empty folder adds nothing; a path that is neither a
            // file nor a folder throws before anything is written.
            if (File.Exists(sourcePath))
            {
                var rootName = AllocateUniqueRootName(Path.GetFileName(sourcePath), usedRootNames);
                items.Add((sourcePath, rootName, new FileInfo(sourcePath).Length));
                continue;
            }

            if (Directory.Exists(sourcePath))
            {
                var rootDirName = AllocateUniqueRootName(new DirectoryInfo(sourcePath).Name, usedRootNames);
                CollectDirectoryEntries(sourcePath, rootDirName, items, cancellationToken);
                continue;
            }

            throw new FileNotFoundException("Source not found.", sourcePath);
        }

        return items;
    }

    private static void CollectDirectoryEntries(
        string sourceDir,
        string entryDir,
        List<(string fullPath, string entryKey, long bytes)> items,
        CancellationToken cancellationToken)
    {
        foreach (var file in Directory.EnumerateFiles(sourceDir))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // rel is just the child's own name, because every path is made relative to its direct
            // parent; the recursion builds keys such as "photos/trip/a.jpg", using the platform
            // separator.
            var rel = Path.GetRelativePath(sourceDir, file);
            items.Add((file, Path.Combine(entryDir, rel), new FileInfo(file).Length));
        }

        foreach (var subDir in Directory.EnumerateDirectories(sourceDir))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var rel = Path.GetRelativePath(sourceDir, subDir);
            CollectDirectoryEntries(subDir, Path.Combine(entryDir, rel), items, cancellationToken);
        }
    }

    private static string AllocateUniqueRootName(string fileName, HashSet<string> used)
    {
        // The first use keeps the name. Later uses try "name (2).ext" through "name (999).ext", so
        // a second "report.txt" becomes "report (2).txt", and after that a GUID suffix is added.
        if (used.Add(fileName))
        {
            return fileName;
        }

        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        for (var n = 2; n < 1000; n++)
        {
            var candidate = $"{baseName} ({n}){ext}";
            if (used.Add(candidate))
            {
                return candidate;
            }
        }

        var fallback = $"{baseName}_{Guid.NewGuid():N}{ext}";
        used.Add(fallback);
        return fallback;
    }

    /// <summary>7-Zip CLI にディレクトリ入力を渡さず、一時フォルダにハードリンクで統合する。</summary>
    private static string MaterializeStaging(
        List<(string fullPath, string entryKey, long bytes)> files,
        System.IProgress<CompressionProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Each run gets its own GUID-named temp folder, which Compress7ZipMany deletes in a
        // finally block; entry keys become relative paths under it, so the staging tree mirrors
        // the archive layout.
        var staging = Path.Combine(Path.GetTempPath(), "alnevex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);

        for (var i = 0; i < files.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (sourceFile, entryKey, _) = files[i];
            var destFile = Path.Combine(staging, entryKey);
            var destDir = Path.GetDirectoryName(destFile);
            if (!string.IsNullOrEmpty(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            // A hard link avoids copying data. When linking fails, for example off Windows or when
            // the temp folder is on another volume, the file is copied instead.
            if (!TryCreateHardLink(destFile, sourceFile))
            {
                File.Copy(sourceFile, destFile, overwrite: true);
            }

            // The "準備" phase counts staged files, e.g. 3 of 10 after the third link or copy.
            progress?.Report(new CompressionProgress(
                "準備", i + 1, files.Count, Path.GetFileName(destFile)));
        }

        return staging;
    }

    private static bool TryCreateHardLink(string linkPath, string existingPath)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        return CreateHardLink(linkPath, existingPath, IntPtr.Zero);
    }

    private static void CompressZipMany(
        IReadOnlyList<string> sourcePaths,
        string destinationPath,
        System.IProgress<CompressionProgress>? progress,
        CancellationToken cancellationToken,
        string? password)
    {
        var entries = PlanArchiveEntries(sourcePaths, cancellationToken);

        // A password selects ZipPasswordWriter; otherwise SharpCompressZipWriter receives the same
        // planned entries.
        if (!string.IsNullOrEmpty(password))
        {
            ZipPasswordWriter.WriteArchive(entries, destinationPath, password, progress, cancellationToken);
            return;
        }

        SharpCompressZipWriter.WriteArchive(entries, destinationPath, progress, cancellationToken);
    }

    private static void Compress7ZipMany(
        IReadOnlyList<string> sourcePaths,
        string destinationPath,
        System.IProgress<CompressionProgress>? progress,
        CancellationToken cancellationToken,
        string? password)
    {
        // Any existing file at the destination is removed before planning, so neither the CLI
        // branch nor the SharpCompress branch starts with an old archive there.
        if (File.Exists(destinationPath))
        {
            File.Delete(destinationPath);
        }

        var entries = PlanArchiveEntries(sourcePaths, cancellationToken);
        // The CLI is used only when at least one file was planned and a 7-Zip executable was
        // found; otherwise the entries go to the SharpCompress writer.
        if (entries.Count > 0 && SevenZipCli.ResolveExecutable() is not null)
        {
            var stagingDir = MaterializeStaging(entries, progress, cancellationToken);
            try
            {
                if (!string.IsNullOrEmpty(password))
                {
                    SevenZipPasswordWriter.CompressDirectory(stagingDir, destinationPath, password,
                        progress, cancellationToken);
                }
                else
                {
                    SevenZipCli.CompressDirectory(stagingDir, destinationPath, password: null,
                        progress: progress, cancellationToken: cancellationToken);
                }
            }
            finally
            {
                // Cleanup runs even when compression fails or is cancelled, so no staging folder
                // is left in the temp directory.
                if (Directory.Exists(stagingDir))
                {
                    Directory.Delete(stagingDir, recursive: true);
                }
            }

            return;
        }

        Write7ZipWithSharpCompress(entries, destinationPath, progress, cancellationToken);
    }

    private static void Write7ZipWithSharpCompress(
        List<(string fullPath, string entryKey, long bytes)> files,
        string destinationPath,
        System.IProgress<CompressionProgress>? progress,
        CancellationToken cancellationToken)
    {
        using var destinationFile = File.Create(destinationPath);

        var options = new SharpCompress.Writers.WriterOptions(CompressionType.LZMA2)
        {
            ArchiveEncoding = ArchivePathEncoding.CreateArchiveEncodingForWrite(),
            LeaveStreamOpen = false
        };

        using var writer = WriterFactory.OpenWriter(destinationFile, ArchiveType.SevenZip, options);

        // Progress bytes come from the sizes recorded during planning; e.g. files of 300 and 700
        // bytes report 300/1000 after the first and 1000/1000 after the second.
        var totalBytes = files.Sum(f => f.bytes);
        var doneBytes = 0L;
        for (var i = 0; i < files.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (fullFileName, entryKey, fileSize) = files[i];
            using var file = File.OpenRead(fullFileName);
            // Keys are written with forward slashes, whichever separator Path.Combine used while
            // planning.
            writer.Write(entryKey.Replace('\\', '/'), file);

            doneBytes += fileSize;
            progress?.Report(new CompressionProgress("圧縮", i + 1, files.Count, entryKey, doneBytes, totalBytes));
        }
    }

    private static void ExtractArchiveWithSharpCompress(
        string sourcePath,
        string destinationPath,
        bool overwriteExisting,
        System.IProgress<CompressionProgress>? progress,
        CancellationToken cancellationToken,
        string? password)
    {
        using var archive = ArchiveOpener.Open(sourcePath, password);

        // Works in two passes: the first creates folders and collects the file entries, and the
        // second writes the files, so item and byte totals are known before any data is copied.
        // Entries with blank keys are dropped.
        var keyedEntries = archive.Entries
            .Where(e => !string.IsNullOrWhiteSpace(e.Key))
            .ToList();

        // The return value is ignored; the later path mapping uses only the stripPrefix from the
        // out parameter.
        ArchiveEntryPath.TryGetRedundantRootPrefix(
            keyedEntries.Select(e => e.Key).ToList(),
            destinationPath,
            Path.GetFileNameWithoutExtension(sourcePath),
            out var stripPrefix);

        var fileEntries = new List<IArchiveEntry>();
        foreach (var keyedEntry in keyedEntries)
        {
            var key = keyedEntry.Key!;
            // Entries whose destination cannot be mapped are skipped without error.
            if (!ArchiveEntryPath.TryGetExtractDestinationPath(destinationPath, key, stripPrefix, out var dir))
            {
                continue;
            }

            // Entries count as folders when the archive flags them or when the key ends in a
            // separator.
            if (keyedEntry.IsDirectory || IsDirectoryEntryKey(key))
            {
                Directory.CreateDirectory(dir);
                continue;
            }

            fileEntries.Add(keyedEntry);
        }

        var totalBytes = fileEntries.Sum(e => e.Size);
        long bytesDone = 0;

        long lastReportTicks = 0;
        void ReportExtract(int completedItems, long bytesSoFarInEntry, string displayName)
        {
            if (progress is null)
            {
                return;
            }

            var ticks = Environment.TickCount64;
            // Reports are throttled to one per 100 ms. The first report and any report for the
            // final item always go through, so the bar reaches 100%.
            if (lastReportTicks != 0 && ticks - lastReportTicks < 100 && completedItems < fileEntries.Count)
            {
                return;
            }

            lastReportTicks = ticks;
            progress.Report(new CompressionProgress(
                "解凍",
                completedItems,
                fileEntries.Count,
                displayName,
                bytesDone + bytesSoFarInEntry,
                totalBytes));
        }

        for (var i = 0; i < fileEntries.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = fileEntries[i];
            var entryKey = entry.Key!;
            var targetPath = ArchiveEntryPath.GetExtractDestinationPath(destinationPath, entryKey, stripPrefix);
            var entryLabel = Path.GetRelativePath(destinationPath, targetPath);
            var entrySize = entry.Size;

            // Existing files are skipped, but their size still counts as done, so byte progress
            // still reaches the total.
            if (!overwriteExisting && File.Exists(targetPath))
            {
                bytesDone += entrySize;
                ReportExtract(i + 1, 0, entryLabel);
                continue;
            }

            try
            {
                // While an entry is streaming, the completed count stays at the number of items
                // finished before it, and its own written bytes are added on top.
                var entryIndex = i;
                ExtractEntryToFile(entry, targetPath, overwriteExisting, cancellationToken,
                    written => ReportExtract(entryIndex, written, entryLabel));
            }
            catch (Exception ex)
            {
                throw ArchivePassword.WrapIfPasswordFailure(ex, sourcePath);
            }

            bytesDone += entrySize;
            ReportExtract(i + 1, 0, entryLabel);
        }
    }

    /// <summary>キーがディレクトリを指す形式（末尾が \\ または /）。</summary>
    private static bool IsDirectoryEntryKey(string entryKey)
    {
        // Keys made only of separators, such as "/" or "\\", also count as folders; otherwise a
        // trailing slash or backslash decides.
        if (string.IsNullOrEmpty(entryKey.Replace('\\', '/').TrimEnd('/')))
        {
            return true;
        }

        return entryKey.EndsWith('/') || entryKey.EndsWith('\\');
    }

    private static void ExtractEntryToFile(
        IArchiveEntry entry,
        string destPath,
        bool overwriteExisting,
        CancellationToken cancellationToken,
        Action<long>? onChunkWritten = null)
    {
        var parent = Path.GetDirectoryName(destPath);
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }

        // An existing file is left untouched, and nothing is read from the entry, unless
        // overwriting is allowed; in that case the file is deleted before the new one is opened.
        if (File.Exists(destPath))
        {
            if (!overwriteExisting)
            {
                return;
            }
            File.Delete(destPath);
        }

        using var inStream = entry.OpenEntryStream();
        using var fileStream = new FileStream(
            destPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            ExtractCopyBufferSize,
            FileOptions.SequentialScan);

        var buf = new byte[ExtractCopyBufferSize];
        long written = 0;
        int read;
        try
        {
            while ((read = inStream.Read(buf, 0, buf.Length)) > 0)
            {
                // Cancellation is checked after each read; a cancelled or failed extraction
                // deletes the part of the file written so far, so a later run without overwrite
                // does not skip it as an existing file.
                cancellationToken.ThrowIfCancellationRequested();
                fileStream.Write(buf, 0, read);
                written += read;
                // The callback receives the cumulative bytes for this entry: a 2.5 MiB entry
                // read in full buffers reports 1 MiB, 2 MiB, then 2.5 MiB.
                onChunkWritten?.Invoke(written);
            }
        }
        catch
        {
            fileStream.Dispose();
            File.Delete(destPath);
            throw;
        }
    }
}

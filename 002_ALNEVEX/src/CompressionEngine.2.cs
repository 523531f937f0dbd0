using System.IO.Compression;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;
using SharpCompress.Writers;

namespace ALNEVEX;

/// <summary>
/// アーカイブ作成・解凍。
/// 圧縮: ファイル／フォルダを一時ディレクトリに書き出してから ZIP / 7z を生成する。
/// 解凍（SharpCompress）: ファイルエントリは File.Create で dest に書き込む。
///   ディレクトリエントリは ExtractAllEntries を使わず、エントリ名からフォルダを作成する。
/// </summary>
public static class CompressionEngine
{
    /// <summary>
    /// Single-source shortcut; behaviour and validation are those of CompressMany.
    /// </summary>
    public static void Compress(
        string sourcePath,
        string destinationPath,
        string format,
        IProgress<CompressionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        CompressMany(new[] { sourcePath }, destinationPath, format, progress, cancellationToken);
    }

    /// <summary>
    /// 複数のファイル／フォルダを 1 つのアーカイブにまとめる。
    /// </summary>
    public static void CompressMany(
        IReadOnlyList<string> sourcePaths,
        string destinationPath,
        string format,
        IProgress<CompressionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // An empty list is rejected before any output file is deleted or staging folder created.
        if (sourcePaths.Count == 0)
            throw new ArgumentException("At least one source path is required.", nameof(sourcePaths));

        if (format.Equals("zip", StringComparison.OrdinalIgnoreCase))
        {
            CompressZipMany(sourcePaths, destinationPath, progress, cancellationToken);
            return;
        }

        if (format.Equals("7z", StringComparison.OrdinalIgnoreCase))
        {
            Compress7ZipMany(sourcePaths, destinationPath, progress, cancellationToken);
            return;
        }

        // RAR is recognised only to give a specific message; it can be extracted but never
        // created.
        if (format.Equals("rar", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException(
                "RAR 形式の圧縮はサポートしていません（ライセンス上、OSS では作成不可）。7z または zip をご利用ください。");

        throw new NotSupportedException($"Unsupported compression format: '{format}'.");
    }

    public static void Decompress(
        string sourcePath,
        string destinationPath,
        IProgress<CompressionProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool overwriteExisting = true)
    {
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("Archive not found.", sourcePath);

        // Creates the destination folder up front and fails if a file already occupies that path.
        EnsureDestinationRoot(destinationPath);

        // The format is chosen by extension only, not by file content.
        var extension = Path.GetExtension(sourcePath);
        if (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            ExtractZipWithProgress(sourcePath, destinationPath, overwriteExisting, progress, cancellationToken);
            return;
        }

        if (extension.Equals(".7z", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".rar", StringComparison.OrdinalIgnoreCase))
        {
            ExtractArchiveWithSharpCompress(sourcePath, destinationPath, overwriteExisting, progress, cancellationToken);
            return;
        }

        throw new NotSupportedException($"Cannot decompress '{extension}'.");
    }

    /// <summary>
    /// 複数選択時の既定パス。共通の親フォルダに DORROVIK-BOX_archive.{ext}。
    /// </summary>
    public static string DefaultArchivePath(IReadOnlyList<string> sourcePaths, string format)
    {
        // One source names the archive after itself; several sources get a fixed name in a shared
        // folder.
        if (sourcePaths.Count == 1)
            return DefaultSingleArchivePath(sourcePaths[0], format);

        var directory = GetCommonParentDirectory(sourcePaths);
        return Path.Combine(directory, $"DORROVIK-BOX_archive.{format}");
    }

    private static void EnsureDestinationRoot(string destinationPath)
    {
        if (File.Exists(destinationPath))
            throw new IOException($"解凍先はフォルダである必要があります: {destinationPath}");

        Directory.CreateDirectory(destinationPath);
    }

    private static string DefaultSingleArchivePath(string sourcePath, string format)
    {
        if (File.Exists(sourcePath))
        {
            var directory = Path.GetDirectoryName(sourcePath)!;
            var fileName = Path.GetFileNameWithoutExtension(sourcePath);
            return Path.Combine(directory, $"{fileName}.{format}");
        }

        var dirInfo = new DirectoryInfo(sourcePath);
        // A directory with no parent (a drive root) falls back to the current directory.
        return Path.Combine(dirInfo.Parent?.FullName ?? Environment.CurrentDirectory, $"{dirInfo.Name}.{format}");
    }

    private static string GetCommonParentDirectory(IReadOnlyList<string> sourcePaths)
    {
        var parents = sourcePaths
            .Select(GetOutputDirectoryForSource)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (parents.Count == 1)
            return parents[0];

        // When sources live in different folders, the first source's folder is used.
        return GetOutputDirectoryForSource(sourcePaths[0]);
    }

    private static string GetOutputDirectoryForSource(string sourcePath)
    {
        if (File.Exists(sourcePath))
            return Path.GetDirectoryName(sourcePath)!;

        return Directory.GetParent(sourcePath)?.FullName ?? Environment.CurrentDirectory;
    }

    /// <summary>圧縮前にファイル／フォルダを一時フォルダへコピーする。</summary>
    private static string CreateStagingDirectory(
        IReadOnlyList<string> sourcePaths,
        IProgress<CompressionProgress>? progress,
        CancellationToken cancellationToken)
    {
        // A GUID-named folder under temp keeps concurrent runs from colliding.
        var stagingRoot = Path.Combine(Path.GetTempPath(), $"alnevex-{Guid.NewGuid():N}");
        Directory.CreateDirectory(stagingRoot);

        // Every target path is planned before copying so duplicate top-level names get "
        // (2)"-style suffixes first.
        var planned = PlanStagingItems(sourcePaths, stagingRoot);
        for (var index = 0; index < planned.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (source, dest) = planned[index];
            CopyStagingItem(source, dest);
            // Preparation progress counts files only; byte counts are reported as zero.
            progress?.Report(new CompressionProgress("準備", index + 1, planned.Count, Path.GetFileName(dest), 0, 0));
        }

        return stagingRoot;
    }

    private static void CompressZipMany(
        IReadOnlyList<string> sourcePaths,
        string destinationPath,
        IProgress<CompressionProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The existing archive is deleted before staging, so it is lost even if staging later
        // fails or is cancelled.
        if (File.Exists(destinationPath))
            File.Delete(destinationPath);

        var stagingRoot = CreateStagingDirectory(sourcePaths, progress, cancellationToken);
        try
        {
            var files = ListFilesRelative(stagingRoot);
            // Sizes are taken from the staged copies, so the total matches the bytes actually
            // read.
            var totalBytes = files.Sum(f => new FileInfo(f.FullPath).Length);
            long written = 0;

            using var zip = ZipFile.Open(destinationPath, ZipArchiveMode.Create, ArchivePathEncoding.Utf8);
            for (var index = 0; index < files.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var (fullPath, relativePath) = files[index];
                // ZIP entry names use '/' regardless of the OS separator.
                var entryName = relativePath.Replace('\\', '/');

                var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
                using var entryStream = entry.Open();
                using var fileStream = File.OpenRead(fullPath);
                written += CopyStreamWithProgress(
                    fileStream,
                    entryStream,
                    written,
                    totalBytes,
                    progress,
                    "圧縮",
                    index + 1,
                    files.Count,
                    relativePath,
                    cancellationToken);

                // Reports completion per file even for empty files, where the copy loop reports
                // nothing.
                progress?.Report(new CompressionProgress("圧縮", index + 1, files.Count, relativePath, written, totalBytes));
            }
        }
        finally
        {
            // The staging folder is removed on success, failure and cancellation alike.
            if (Directory.Exists(stagingRoot))
                Directory.Delete(stagingRoot, true);
        }
    }

    private static void Compress7ZipMany(
        IReadOnlyList<string> sourcePaths,
        string destinationPath,
        IProgress<CompressionProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (File.Exists(destinationPath))
            File.Delete(destinationPath);

        var stagingRoot = CreateStagingDirectory(sourcePaths, progress, cancellationToken);
        try
        {
            var files = ListFilesRelative(stagingRoot);

            using var outStream = File.Create(destinationPath);
            // LZMA with UTF-8 names; Forced UTF-8 keeps the name encoding independent of the
            // system code page.
            var writerOptions = new WriterOptions(SharpCompress.Common.CompressionType.LZMA)
            {
                ArchiveEncoding = ArchivePathEncoding.CreateArchiveEncodingForWrite(),
            };

            using var writer = WriterFactory.OpenWriter(outStream, ArchiveType.SevenZip, writerOptions);
            var totalBytes = files.Sum(f => new FileInfo(f.FullPath).Length);
            long written = 0;

            for (var index = 0; index < files.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var (fullPath, relativePath) = files[index];
                var entryName = relativePath.Replace('\\', '/');
                var fileSize = new FileInfo(fullPath).Length;

                using var fileStream = File.OpenRead(fullPath);
                writer.Write(entryName, fileStream);
                // 7z progress advances by whole files, since Write gives no per-chunk callback.
                written += fileSize;
                progress?.Report(new CompressionProgress("圧縮", index + 1, files.Count, relativePath, written, totalBytes));
            }
        }
        finally
        {
            if (Directory.Exists(stagingRoot))
                Directory.Delete(stagingRoot, true);
        }
    }

    private static void ExtractZipWithProgress(
        string sourcePath,
        string destinationPath,
        bool overwriteExisting,
        IProgress<CompressionProgress>? progress,
        CancellationToken cancellationToken)
    {
        // ZIP takes the same SharpCompress path as 7z and RAR, so the 932 name fallback and root
        // stripping also apply here.
        ExtractArchiveWithSharpCompress(sourcePath, destinationPath, overwriteExisting, progress, cancellationToken);
    }

    /// <summary>
    /// SharpCompress でアーカイブを解凍する。
    /// いずれも エントリを開き、CopyTo でメモリに載せず直接 dest ファイルへ書き込む。
    /// </summary>
    private static void ExtractArchiveWithSharpCompress(
        string sourcePath,
        string destinationPath,
        bool overwriteExisting,
        IProgress<CompressionProgress>? progress,
        CancellationToken cancellationToken)
    {
        using var archive = OpenArchive(sourcePath);

        // Directory entries are skipped; folders come into being as parents of files, so empty
        // folders are not recreated.
        var entries = archive.Entries
            .Where(e => !e.IsDirectory && !string.IsNullOrWhiteSpace(e.Key))
            .ToList();

        var archiveBaseName = Path.GetFileNameWithoutExtension(sourcePath);
        // The result is ignored: when stripping does not apply, stripPrefix stays empty and keys
        // are used unchanged.
        ArchiveEntryPath.TryGetRedundantRootPrefix(
            entries.Select(e => e.Key!),
            destinationPath,
            archiveBaseName,
            out var stripPrefix);

        var totalBytes = entries.Sum(entry => entry.Size);
        long extracted = 0;

        for (var index = 0; index < entries.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = entries[index];
            var key = entry.Key!;
            // Throws on an entry escaping the destination, aborting the rest of the extraction
            // with earlier files left in place.
            var destPath = ArchiveEntryPath.GetExtractDestinationPath(destinationPath, key, stripPrefix);
            var display = Path.GetRelativePath(destinationPath, destPath);
            var size = entry.Size;

            // Skipped files still add their size so the progress total reaches 100%.
            if (!overwriteExisting && File.Exists(destPath))
            {
                extracted += size;
                progress?.Report(new CompressionProgress("解凍", index + 1, entries.Count, display, extracted, totalBytes));
                continue;
            }

            ExtractEntryToFile(entry, destPath, overwriteExisting, cancellationToken);

            extracted += size;
            progress?.Report(new CompressionProgress("解凍", index + 1, entries.Count, display, extracted, totalBytes));
        }
    }

    private static void ExtractEntryToFile(
        IArchiveEntry entry,
        string destPath,
        bool overwriteExisting,
        CancellationToken cancellationToken)
    {
        var parent = Path.GetDirectoryName(destPath);
        if (!string.IsNullOrEmpty(parent))
            Directory.CreateDirectory(parent);

        // Deleting first avoids leaving trailing bytes from a longer old file.
        if (File.Exists(destPath))
        {
            if (!overwriteExisting)
                return;

            File.Delete(destPath);
        }

        using var input = entry.OpenEntryStream();
        using var output = File.Create(destPath);
        input.CopyTo(output);
        // Cancellation is checked only after the whole entry is written, so a large entry cannot
        // be interrupted mid-copy.
        cancellationToken.ThrowIfCancellationRequested();
    }

    private static long CopyStreamWithProgress(
        Stream input,
        Stream output,
        long bytesDoneBefore,
        long totalBytes,
        IProgress<CompressionProgress>? progress,
        string phase,
        int completed,
        int total,
        string item,
        CancellationToken cancellationToken)
    {
        // 81920 bytes is the same buffer size Stream.CopyTo uses by default.
        var buffer = new byte[81920];
        long copiedInFile = 0;
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            output.Write(buffer, 0, read);
            copiedInFile += read;
            // Progress is cumulative across files: bytesDoneBefore plus bytes copied so far from
            // this file.
            var totalDone = bytesDoneBefore + copiedInFile;
            progress?.Report(new CompressionProgress(phase, completed, total, item, totalDone, totalBytes));
        }

        // Returns only this file's bytes; the caller adds them to its running total.
        return copiedInFile;
    }

    private static IArchive OpenArchive(string sourcePath)
    {
        var extension = Path.GetExtension(sourcePath);
        var readerOptions = ArchivePathEncoding.CreateReaderOptions();

        // ZIP uses the generic factory, which detects the format from content; RAR and 7z use
        // their specific openers.
        if (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            return ArchiveFactory.OpenArchive(sourcePath, readerOptions);

        if (extension.Equals(".rar", StringComparison.OrdinalIgnoreCase))
            return SharpCompress.Archives.Rar.RarArchive.OpenArchive(sourcePath, readerOptions);

        if (extension.Equals(".7z", StringComparison.OrdinalIgnoreCase))
            return SharpCompress.Archives.SevenZip.SevenZipArchive.OpenArchive(sourcePath, readerOptions);

        throw new NotSupportedException($"SharpCompress cannot open '{extension}'.");
    }

    /// <summary>アーカイブ内の相対パスを一時フォルダの実配置に合わせる。</summary>
    private static List<(string FullPath, string RelativePath)> PlanStagingItems(
        IReadOnlyList<string> sourcePaths,
        string stagingRoot)
    {
        var items = new List<(string FullPath, string RelativePath)>();
        // Shared across all sources so two selected items with the same name get distinct staging
        // paths.
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var sourcePath in sourcePaths)
        {
            CollectStagingItems(sourcePath, stagingRoot, items, reserved);
        }

        return items;
    }

    private static void CollectStagingItems(
        string sourcePath,
        string stagingRoot,
        List<(string FullPath, string RelativePath)> items,
        HashSet<string> reserved)
    {
        if (File.Exists(sourcePath))
        {
            var fileName = Path.GetFileName(sourcePath);
            var dest = GetUniquePath(Path.Combine(stagingRoot, fileName), reserved);
            items.Add((sourcePath, dest));
            return;
        }

        if (Directory.Exists(sourcePath))
        {
            var folderName = new DirectoryInfo(sourcePath).Name;
            var destDir = GetUniquePath(Path.Combine(stagingRoot, folderName), reserved);
            // Only the top-level folder name is deduplicated; files inside keep their relative
            // layout.
            CollectDirectoryFiles(sourcePath, destDir, items);
            return;
        }

        throw new FileNotFoundException("Source not found.", sourcePath);
    }

    private static void CollectDirectoryFiles(
        string sourceDir,
        string destDir,
        List<(string FullPath, string RelativePath)> items)
    {
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            // Relative to the current level, so on the recursive call this is just the file name.
            var relative = Path.GetRelativePath(sourceDir, file);
            items.Add((file, Path.Combine(destDir, relative)));
        }

        foreach (var subDir in Directory.GetDirectories(sourceDir))
        {
            var subRelative = Path.GetRelativePath(sourceDir, subDir);
            CollectDirectoryFiles(subDir, Path.Combine(destDir, subRelative), items);
        }
    }

    private static void CopyStagingItem(string source, string dest)
    {
        var parent = Path.GetDirectoryName(dest);
        if (!string.IsNullOrEmpty(parent))
            Directory.CreateDirectory(parent);

        File.Copy(source, dest, true);
    }

    private static List<(string FullPath, string RelativePath)> ListFilesRelative(string rootDir) =>
        Directory.EnumerateFiles(rootDir, "*", SearchOption.AllDirectories)
            .Select(f => (FullPath: f, RelativePath: Path.GetRelativePath(rootDir, f)))
            .ToList();

    private static string GetUniquePath(string path, HashSet<string> reserved)
    {
        // A path counts as free only if it is absent on disk and not already planned in this run.
        if (!File.Exists(path) && !Directory.Exists(path) && reserved.Add(path))
            return path;

        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);

        // Suffixes run " (2)" to " (999)", e.g. "a.txt" becomes "a (2).txt".
        for (var i = 2; i < 1000; i++)
        {
            var candidate = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate) && reserved.Add(candidate))
                return candidate;
        }

        // After 998 taken candidates a GUID suffix is used; it is not added to reserved.
        return Path.Combine(dir, $"{name}_{Guid.NewGuid():N}{ext}");
    }
}

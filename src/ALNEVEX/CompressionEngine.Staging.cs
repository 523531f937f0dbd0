/*
 * Source files and folders are copied into a fresh temp folder before compression. A plan of
 * (source, destination) pairs is built first: top-level names are deduplicated through
 * GetUniquePath and a shared reserved set, and then each file is copied while "準備" progress is
 * reported. Despite its name, the second tuple element in the plan holds the full destination path
 * inside the staging folder. CopyStreamWithProgress copies one entry and reports cumulative bytes
 * from a running total that the caller supplies. OpenArchive picks a SharpCompress archive type
 * from the file extension alone.
 */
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
public static partial class CompressionEngine
{
    /// <summary>圧縮前にファイル／フォルダを一時フォルダへコピーする。</summary>
    private static string CreateStagingDirectory(
        IReadOnlyList<string> sourcePaths,
        IProgress<CompressionProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The GUID "N" format gives 32 hex digits with no hyphens, so concurrent runs never share
        // a folder.
        var stagingRoot = Path.Combine(Path.GetTempPath(), $"alnevex-{Guid.NewGuid():N}");
        Directory.CreateDirectory(stagingRoot);

        // Planning everything up front fixes the item count used in progress reports and settles
        // name collisions before any copy happens.
        var planned = PlanStagingItems(sourcePaths, stagingRoot);
        for (var index = 0; index < planned.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (source, dest) = planned[index];
            CopyStagingItem(source, dest);
            // Byte counts are zero here, and progress counts files only, for example 3 of 10.
            progress?.Report(new CompressionProgress("準備", index + 1, planned.Count, Path.GetFileName(dest), 0, 0));
        }

        return stagingRoot;
    }

    private static void ExtractZipWithProgress(
        string sourcePath,
        string destinationPath,
        bool overwriteExisting,
        IProgress<CompressionProgress>? progress,
        CancellationToken cancellationToken)
    {
        // ZIP files go through the same SharpCompress path as the other formats, with no password.
        ExtractArchiveWithSharpCompress(sourcePath, destinationPath, overwriteExisting, progress, cancellationToken, password: null);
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
        // 81920 bytes is the default buffer size of Stream.CopyTo.
        var buffer = new byte[81920];
        long copiedInFile = 0;
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            output.Write(buffer, 0, read);
            copiedInFile += read;
            // Example: with bytesDoneBefore at 1000 and reads of 81920 and 500, the reported
            // totals are 82920 and then 83420.
            var totalDone = bytesDoneBefore + copiedInFile;
            progress?.Report(new CompressionProgress(phase, completed, total, item, totalDone, totalBytes));
        }

        // Only this entry's bytes are returned, so the caller must add them to its running total.
        return copiedInFile;
    }

    private static IArchive OpenArchive(string sourcePath)
    {
        // Only the extension decides the type, compared case-insensitively. ".ZIP" opens, and
        // ".tar" throws NotSupportedException.
        var extension = Path.GetExtension(sourcePath);
        var readerOptions = ArchivePathEncoding.CreateReaderOptions();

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
        // Planned destinations don't exist on disk yet, so this case-insensitive set is what stops
        // two sources from claiming the same name.
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The order of sourcePaths decides which duplicate keeps the plain name.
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
            // Only the top-level folder name is deduplicated. Files beneath it are mapped without
            // reservation because that folder is new.
            CollectDirectoryFiles(sourcePath, destDir, items);
            return;
        }

        // One missing source aborts the whole plan before anything is copied.
        throw new FileNotFoundException("Source not found.", sourcePath);
    }

    private static void CollectDirectoryFiles(
        string sourceDir,
        string destDir,
        List<(string FullPath, string RelativePath)> items)
    {
        // Empty directories add no items, so they don't appear in the staging folder.
        foreach (var file in Directory.GetFiles(sourceDir))
        {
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
        // Folders aren't created during planning, so each file's parent is created on demand.
        if (!string.IsNullOrEmpty(parent))
            Directory.CreateDirectory(parent);

        File.Copy(source, dest, true);
    }

    /// <summary>
    /// Example: root "C:\s" and file "C:\s\A\b.txt" give "A\b.txt". Unlike the planned items, this
    /// really is relative.
    /// </summary>
    private static List<(string FullPath, string RelativePath)> ListFilesRelative(string rootDir) =>
        Directory.EnumerateFiles(rootDir, "*", SearchOption.AllDirectories)
            .Select(f => (FullPath: f, RelativePath: Path.GetRelativePath(rootDir, f)))
            .ToList();

    private static string GetUniquePath(string path, HashSet<string> reserved)
    {
        // Short-circuit evaluation means the path is reserved only when it is also free on disk.
        if (!File.Exists(path) && !Directory.Exists(path) && reserved.Add(path))
            return path;

        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);

        // Example: "report.txt" is taken, so "report (2).txt", "report (3).txt" and so on are
        // tried up to 999. A folder "a.b" becomes "a (2).b".
        for (var i = 2; i < 1000; i++)
        {
            var candidate = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate) && reserved.Add(candidate))
                return candidate;
        }

        // After 998 candidates the GUID-suffixed name is returned without being added to reserved.
        return Path.Combine(dir, $"{name}_{Guid.NewGuid():N}{ext}");
    }
}

/*
 * Writes an unencrypted Deflate ZIP from a prepared file list with SharpCompress, one entry per
 * file in list order. Progress is reported after each entry, with bytes counted from the listed
 * sizes.
 */
using SharpCompress.Common;
using SharpCompress.Common.Options;
using SharpCompress.Writers;

namespace ALNEVEX;

/// <summary>パスワードなし ZIP の作成（SharpCompress 0.47 以降、圧縮レベルは WriterOptions）。</summary>
internal static class SharpCompressZipWriter
{
    public static void WriteArchive(
        IReadOnlyList<(string FullPath, string EntryName, long Size)> files,
        string destinationPath,
        IProgress<CompressionProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (File.Exists(destinationPath))
            File.Delete(destinationPath);

        var totalBytes = files.Sum(static f => f.Size);
        var bytesDone = 0L;

        using var fs = File.Create(destinationPath);
        // Name encoding comes from ArchivePathEncoding. LeaveStreamOpen false makes the writer
        // close fs when disposed, and level 6 matches the password ZIP path.
        var zipOptions = WriterOptions.ForZip(CompressionType.Deflate) with
        {
            LeaveStreamOpen = false,
            ArchiveEncoding = ArchivePathEncoding.CreateArchiveEncodingForWrite(),
            CompressionLevel = 6
        };

        using var writer = WriterFactory.OpenWriter(fs, ArchiveType.Zip, zipOptions);
        for (var i = 0; i < files.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (fullPath, entryName, size) = files[i];
            var zipEntryPath = entryName.Replace('\\', '/');

            using var input = File.OpenRead(fullPath);
            writer.Write(zipEntryPath, input, File.GetLastWriteTime(fullPath));
            bytesDone += size;

            // Reported after every file, with no throttling.
            progress?.Report(new CompressionProgress("圧縮", i + 1, files.Count, zipEntryPath, bytesDone, totalBytes));
        }
    }
}

/*
 * Writes a ZIP from a prepared file list with SharpZipLib, streaming each file in 1 MiB chunks.
 * When a password is given, each entry is encrypted with 256-bit AES. Progress reports entries
 * done and bytes written against the sum of the listed sizes, at most once per 100 ms, except for
 * the forced report after each finished entry.
 */
using ICSharpCode.SharpZipLib.Zip;

namespace ALNEVEX;

/// <summary>パスワード付き ZIP は SharpZipLib で作成する（AES-256）。</summary>
internal static class ZipPasswordWriter
{
    public static void WriteArchive(
        IReadOnlyList<(string FullPath, string EntryName, long Size)> files,
        string destinationPath,
        string password,
        IProgress<CompressionProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (File.Exists(destinationPath))
            File.Delete(destinationPath);

        // totalBytes comes from the sizes in the list, while bytesDone counts the bytes actually
        // read.
        var totalBytes = files.Sum(static f => f.Size);
        var bytesDone = 0L;
        long lastReportTicks = 0;

        void Report(int completed, string item, bool force)
        {
            if (progress == null)
                return;

            var now = Environment.TickCount64;
            if (!force && lastReportTicks != 0 && now - lastReportTicks < 100)
                return;

            lastReportTicks = now;
            progress.Report(new CompressionProgress("圧縮", completed, files.Count, item, bytesDone, totalBytes));
        }

        using var fs = File.Create(destinationPath);
        using var zip = new ZipOutputStream(fs);
        // The zip stream owns fs, so disposing it also closes the file. Finish writes the central
        // directory.
        zip.IsStreamOwner = true;
        // Deflate level 6 on the 0–9 scale.
        zip.SetLevel(6);
        if (!string.IsNullOrEmpty(password))
            zip.Password = password;

        for (var i = 0; i < files.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (fullPath, entryName, _) = files[i];
            // ZIP entry names use forward slashes. IsUnicodeText marks the names as UTF-8 so
            // non-ASCII names read back correctly.
            var zipEntryName = entryName.Replace('\\', '/');
            var entry = new ZipEntry(zipEntryName)
            {
                DateTime = File.GetLastWriteTime(fullPath),
                IsUnicodeText = true
            };
            if (!string.IsNullOrEmpty(password))
                entry.AESKeySize = 256;
            zip.PutNextEntry(entry);

            using var input = File.OpenRead(fullPath);
            var buffer = new byte[1024 * 1024];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                zip.Write(buffer, 0, read);
                bytesDone += read;
                // Reports made in the middle of an entry pass i, the number of entries already
                // finished.
                Report(i, zipEntryName, force: false);
            }

            zip.CloseEntry();
            Report(i + 1, zipEntryName, force: true);
        }

        zip.Finish();
    }
}

/*
 * Reports which files an extraction would overwrite. It opens a zip, rar or 7z archive with
 * SharpCompress, maps each file entry to its destination path under the destination root, and
 * collects the paths where a file already exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SharpCompress.Archives;
using SharpCompress.Readers;

namespace ALNEVEX;

public static partial class ExtractConflictChecker
{
    private static List<string> FindConflicts(IArchive archive, string archivePath, string destRoot)
    {
        var archiveStem = Path.GetFileNameWithoutExtension(archivePath);
        // Directory entries and entries with blank keys are dropped, so only real file paths are
        // checked.
        List<IArchiveEntry> entries = [.. archive.Entries.Where(e => !e.IsDirectory && !string.IsNullOrWhiteSpace(e.Key))];
        // The result is ignored. The prefix found here, if any, is applied to every entry's
        // destination path below.
        ArchiveEntryPath.TryGetRedundantRootPrefix(entries.Select(e => e.Key).ToList(), destRoot, archiveStem, out var rootPrefix);
        var conflicts = new List<string>();

        foreach (var entry in entries)
        {
            var outputPath = ArchiveEntryPath.GetExtractDestinationPath(destRoot, entry.Key, rootPrefix);
            // File.Exists is false for directories, so an existing directory at an output path is
            // not reported.
            if (File.Exists(outputPath))
                conflicts.Add(outputPath);
        }

        return conflicts;
    }

    private static IArchive OpenArchive(string sourcePath)
    {
        var ext = Path.GetExtension(sourcePath);
        var options = ArchivePathEncoding.CreateReaderOptions();

        // Extension matching ignores case. A zip goes through the generic factory, while rar and
        // 7z use their format-specific openers.
        if (ext.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            return ArchiveFactory.OpenArchive(sourcePath, options);
        if (ext.Equals(".rar", StringComparison.OrdinalIgnoreCase))
            return SharpCompress.Archives.Rar.RarArchive.OpenArchive(sourcePath, options);
        if (ext.Equals(".7z", StringComparison.OrdinalIgnoreCase))
            return SharpCompress.Archives.SevenZip.SevenZipArchive.OpenArchive(sourcePath, options);

        // Any other extension, including a path with no extension, throws instead of returning an
        // archive.
        throw new NotSupportedException($"SharpCompress cannot open '{ext}'.");
    }
}

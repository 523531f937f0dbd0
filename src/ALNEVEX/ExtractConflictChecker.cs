/*
 * Lists existing files that extracting an archive into a destination would overwrite, and for some
 * plans an existing top-level output folder. The 7za command-line route runs when SevenZipCli
 * allows it. If that route fails and no password was given, the SharpCompress route runs instead.
 * Both routes gather entry keys and resolve an extract plan, then map each key to an output path
 * under a plan-specific anchor and test it on disk. The result is de-duplicated and sorted,
 * ignoring case.
 */
using SharpCompress.Archives;
using SharpCompress.Common;

namespace ALNEVEX;

/// <summary>List existing paths that would be replaced when extracting an archive.</summary>
public static partial class ExtractConflictChecker {
    public static IReadOnlyList<string> FindConflicts(
        string archivePath,
        string destinationPath,
        string? password = null,
        bool? archiveNeedsPassword = null,
        IReadOnlyList<string>? cachedEntryKeys = null
    ) {
        if (!System.IO.File.Exists(archivePath)) {
            throw new System.IO.FileNotFoundException("Archive not found.", archivePath);
        }

        // Makes the destination a full path, so every output path built from it is absolute.
        var destRoot = System.IO.Path.GetFullPath(destinationPath);
        return SevenZipCli.CanUseCli(archivePath)
            ? FindConflictsVia7za(archivePath, destRoot, password, archiveNeedsPassword, cachedEntryKeys)
            : FindConflictsViaSharpCompress(archivePath, destRoot, password);
    }

    private static System.Collections.Generic.List<string> FindConflictsVia7za(
        string archivePath,
        string destRoot,
        string? password,
        bool? archiveNeedsPassword,
        IReadOnlyList<string>? cachedEntryKeys
    ) {
        var needsPassword = archiveNeedsPassword ?? ArchiveOpener.RequiresPassword(archivePath);
        // An archive that needs a password cannot be listed without one, so an empty list is
        // returned instead of failing.
        if (string.IsNullOrEmpty(password) && needsPassword) {
            return new System.Collections.Generic.List<string>();
        }

        try {
            // Cached keys from an earlier listing spare a second 7za run.
            var entryKeys = cachedEntryKeys
                ?? SevenZipCli.ListEntryPaths(archivePath, password, CancellationToken.None);
            var plan = CompressionEngine.ResolveExtractPlan(archivePath, destRoot, password, entryKeys);
            return FindConflictsFromEntryKeys(entryKeys, archivePath, destRoot, plan);
        } catch (System.Exception ex) when (ex is not System.IO.FileNotFoundException) {
            if (!string.IsNullOrEmpty(password)) {
                throw ArchivePassword.WrapIfPasswordFailure(ex, archivePath);
            }

            return FindConflictsViaSharpCompress(archivePath, destRoot, password);
        }
    }

    private static System.Collections.Generic.List<string> FindConflictsViaSharpCompress(
        string archivePath,
        string destRoot,
        string? password
    ) {
        try {
            using var archive = ArchiveOpener.Open(archivePath, password);
            var entryKeys = archive.Entries
                .Where(e => !string.IsNullOrWhiteSpace(e.Key))
                .Select(e => e.Key!)
                .ToList();
            // The keys read here are handed over as on the 7za route, so the plan is resolved
            // without a 7za listing, which cannot open every format read here, such as rar.
            var plan = CompressionEngine.ResolveExtractPlan(
                archivePath,
                destRoot,
                password,
                cachedEntryKeys: entryKeys
            );
            return FindConflictsFromEntryKeys(entryKeys, archivePath, destRoot, plan);
        } catch (System.Exception ex) when (ex is not System.IO.FileNotFoundException) {
            throw ArchivePassword.WrapIfPasswordFailure(ex, archivePath);
        }
    }

    private static System.Collections.Generic.List<string> FindConflictsFromEntryKeys(
        System.Collections.Generic.IReadOnlyList<string> entryKeys,
        string archivePath,
        string destinationPath,
        ArchiveExtractPlan plan
    ) {
        var (pathAnchor, redundantPrefix) = ResolveConflictPathContext(
            entryKeys,
            archivePath,
            destinationPath,
            plan);

        // Keys that differ only in case produce a single reported path.
        var paths = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in entryKeys) {
            // Directory entries end with a separator and are skipped, so only file entries are
            // checked against existing files.
            if (key.EndsWith('/') || key.EndsWith('\\')) continue;

            // Keys for which TryGetExtractDestinationPath returns false are skipped without error.
            if (!ArchiveEntryPath.TryGetExtractDestinationPath(
                    pathAnchor,
                    key,
                    redundantPrefix,
                    out var outputPath)) {
                continue;
            }

            if (System.IO.File.Exists(outputPath)) {
                paths.Add(outputPath);
            }
        }

        // For these plans an existing single-root output directory also counts as a conflict.
        if (plan is ArchiveExtractPlan.SevenZipViaParentDirectory or ArchiveExtractPlan.SharpCompressStripIntoDestination) {
            var singleRootOutput = ArchiveEntryPath.TryGetSingleRootOutputDirectory(entryKeys, pathAnchor);
            if (singleRootOutput is not null && System.IO.Directory.Exists(singleRootOutput)) {
                paths.Add(singleRootOutput);
            }
        }

        return paths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Chooses where entry keys are rooted on disk. For SevenZipViaParentDirectory the anchor is
    /// the destination's parent. For example, "C:\out\foo\" is trimmed to "C:\out\foo" and anchors
    /// at "C:\out"; without the trim, GetDirectoryName would return the folder itself. A
    /// destination with no parent falls back to itself. For SharpCompressStripIntoDestination the
    /// destination is the anchor, and any redundant root prefix found from the keys, the
    /// destination and the archive stem is stripped.
    /// </summary>
    internal static (string PathAnchor, string? RedundantPrefix) ResolveConflictPathContext(
        System.Collections.Generic.IReadOnlyList<string> entryKeys,
        string archivePath,
        string destinationPath,
        ArchiveExtractPlan plan
    ) {
        var archiveStem = System.IO.Path.GetFileNameWithoutExtension(archivePath);
        return plan switch {
            ArchiveExtractPlan.SevenZipViaParentDirectory => (
                System.IO.Path.GetDirectoryName(destinationPath.TrimEnd(
                    System.IO.Path.DirectorySeparatorChar,
                    System.IO.Path.AltDirectorySeparatorChar)) ?? destinationPath,
                null),
            ArchiveExtractPlan.SharpCompressStripIntoDestination => (
                destinationPath,
                ArchiveEntryPath.TryGetRedundantRootPrefix(entryKeys, destinationPath, archiveStem, out var prefix)
                    ? prefix
                    : null),
            _ => (destinationPath, null),
        };
    }
}

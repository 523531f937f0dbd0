/*
 * Decides how archive entry keys map onto files under a destination folder.
 * TryGetRedundantRootPrefix looks for one top folder shared by every entry whose name repeats the
 * destination folder name or the archive base name. TryResolveExtractPlan turns that result into
 * an ArchiveExtractPlan. TryGetExtractDestinationPath strips the prefix and hands the rest to
 * ArchivePathEncoding.GetDestinationPath, which checks that the path stays inside the destination.
 * Keys are changed to forward slashes with no leading slash before any comparison, and name
 * matching ignores case and Unicode composition form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ALNEVEX;

public static partial class ArchiveEntryPath
{
    public static bool TryGetRedundantRootPrefix(IEnumerable<string> entryKeys, string destinationRoot, string archiveBaseName, out string prefixToStrip)
    {
        prefixToStrip = string.Empty;
        // Blank keys are dropped first, so an archive whose names are all blank counts as empty
        // and yields no prefix.
        var keys = entryKeys
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Select(NormalizeArchiveKey)
            .ToList();

        if (keys.Count == 0)
            return false;

        var roots = keys
            .Select(GetFirstPathSegment)
            .Where(s => !string.IsNullOrEmpty(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Zero roots, or more than one distinct top folder, leaves nothing to drop; for example
        // "a/x" and "b/y" give two roots.
        if (roots.Count != 1)
            return false;

        var root = roots[0];
        // Trailing separators are trimmed so that "C:\out\docs\" still yields "docs" rather than
        // an empty name.
        var destName = Path.GetFileName(destinationRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

        var matchesDest = NamesMatch(root, destName);
        var matchesArchiveBase = NamesMatch(root, archiveBaseName);
        if (!matchesDest && !matchesArchiveBase)
            return false;

        prefixToStrip = root + "/";

        // An archive holding only the root folder entry has nothing beneath it, so hasNested stays
        // false and no prefix is reported.
        var hasNested = false;
        foreach (var key in keys)
        {
            if (key.Equals(root, StringComparison.OrdinalIgnoreCase))
                continue;

            if (!key.StartsWith(prefixToStrip, StringComparison.OrdinalIgnoreCase))
                return false;

            hasNested = true;
        }

        return hasNested;
    }

    public static bool TryResolveExtractPlan(
        IReadOnlyList<string> entryKeys,
        string destinationPath,
        string archivePath,
        out ArchiveExtractPlan plan)
    {
        // plan is set before any early return, so callers get SevenZipDirect whenever no redundant
        // root is found.
        plan = ArchiveExtractPlan.SevenZipDirect;

        var archiveBaseName = Path.GetFileNameWithoutExtension(archivePath);
        if (!TryGetRedundantRootPrefix(entryKeys, destinationPath, archiveBaseName, out var prefixToStrip))
            return false;

        var rootSegment = prefixToStrip.TrimEnd('/');
        var destName = Path.GetFileName(destinationPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // A root that matches the destination name, e.g. root "docs" extracting into "...\docs",
        // gives ViaParentDirectory; a root that matches only the archive base name, e.g.
        // "docs.zip" extracting into "...\out", gives StripIntoDestination.
        plan = NamesMatch(rootSegment, destName)
            ? ArchiveExtractPlan.SevenZipViaParentDirectory
            : ArchiveExtractPlan.SharpCompressStripIntoDestination;
        return true;
    }

    public static bool TryGetExtractDestinationPath(
        string destinationRoot,
        string entryKey,
        string prefixToStrip,
        out string destPath)
    {
        destPath = string.Empty;
        var relative = NormalizeArchiveKey(entryKey);
        if (!string.IsNullOrEmpty(prefixToStrip))
            relative = StripPrefix(relative, prefixToStrip);

        // An empty remainder means the key was the stripped root folder itself, which has no file
        // to write; GetExtractDestinationPath turns this false into an exception.
        if (string.IsNullOrWhiteSpace(relative))
            return false;

        destPath = ArchivePathEncoding.GetDestinationPath(destinationRoot, relative);
        return true;
    }

    public static string GetExtractDestinationPath(string destinationRoot, string entryKey, string prefixToStrip)
    {
        if (!TryGetExtractDestinationPath(destinationRoot, entryKey, prefixToStrip, out var destPath))
            throw new InvalidOperationException("Directory-only entry should not be extracted as a file.");

        return destPath;
    }

    /// <summary>
    /// Returns the full output path of the one shared top segment, or null when keys are all blank
    /// or disagree; unlike TryGetRedundantRootPrefix, no name match is needed, and a lone top-level
    /// file also counts as the root.
    /// </summary>
    public static string? TryGetSingleRootOutputDirectory(IReadOnlyList<string> entryKeys, string destinationRoot)
    {
        string? root = null;
        foreach (var key in entryKeys)
        {
            if (string.IsNullOrWhiteSpace(key))
                continue;

            var normalized = NormalizeArchiveKey(key);
            var segment = GetFirstPathSegment(normalized);
            if (string.IsNullOrEmpty(segment))
                continue;

            if (root is null)
                root = segment;
            else if (!root.Equals(segment, StringComparison.OrdinalIgnoreCase))
                return null;
        }

        return root is null ? null : ArchivePathEncoding.GetDestinationPath(destinationRoot, root);
    }

    /// <summary>
    /// A null or empty b never matches, and callers always pass a non-empty root as a. The FormC
    /// pass lets a name with separate combining marks equal its precomposed form.
    /// </summary>
    private static bool NamesMatch(string? a, string? b)
    {
        if (string.IsNullOrEmpty(b))
            return false;

        if (a!.Equals(b, StringComparison.OrdinalIgnoreCase))
            return true;

        return string.Equals(
            a.Normalize(NormalizationForm.FormC),
            b.Normalize(NormalizationForm.FormC),
            StringComparison.OrdinalIgnoreCase);
    }
}

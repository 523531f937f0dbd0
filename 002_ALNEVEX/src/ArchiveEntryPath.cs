namespace ALNEVEX;

/// <summary>
/// 解凍時の余計な先頭幹（アーカイブ名やフォルダ名）を取り除く。
/// </summary>
public static class ArchiveEntryPath
{
    /// <summary>
    /// 全エントリが同じ先頭要素（アーカイブ名・解凍先名・単一トップレベルフォルダ）の
    /// 子パスのみの場合、その要素を strip 対象にする。
    /// </summary>
    public static bool TryGetRedundantRootPrefix(
        IEnumerable<string> entryKeys,
        string destinationRoot,
        string archiveBaseName,
        out string prefixToStrip)
    {
        prefixToStrip = string.Empty;

        // Keys are compared in '/' form with leading slashes removed, matching StripPrefix's
        // normalisation.
        var normalized = entryKeys
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Select(NormalizeArchiveKey)
            .ToList();

        if (normalized.Count == 0)
            return false;

        var firstSegments = normalized
            .Select(GetFirstPathSegment)
            .Where(s => !string.IsNullOrEmpty(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Zero or several distinct top-level names mean there is no single shared root to strip.
        if (firstSegments.Count != 1)
            return false;

        var root = firstSegments[0];
        var destName = Path.GetFileName(
            destinationRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var isDestMatch = !string.IsNullOrEmpty(destName)
            && root.Equals(destName, StringComparison.OrdinalIgnoreCase);
        var isArchiveMatch = !string.IsNullOrEmpty(archiveBaseName)
            && root.Equals(archiveBaseName, StringComparison.OrdinalIgnoreCase);

        // A shared root is stripped only when it repeats the destination folder name or the
        // archive base name, e.g. "foo.zip" holding "foo/a.txt" extracted into "out" gives
        // "out/a.txt".
        if (!isDestMatch && !isArchiveMatch)
            return false;

        // Every key must be the root itself or lie beneath it; a sibling like "foobar/x" blocks
        // stripping.
        foreach (var key in normalized)
        {
            if (!key.Equals(root, StringComparison.OrdinalIgnoreCase)
                && !key.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // The trailing '/' lets StripPrefix match only whole segments.
        prefixToStrip = root + "/";
        return true;
    }

    public static string GetExtractDestinationPath(
        string destinationRoot,
        string entryKey,
        string prefixToStrip)
    {
        var key = NormalizeArchiveKey(entryKey);
        if (!string.IsNullOrEmpty(prefixToStrip))
            key = StripPrefix(key, prefixToStrip);

        // An entry equal to the stripped root leaves an empty key, which has no file to write.
        if (string.IsNullOrWhiteSpace(key))
            throw new InvalidOperationException("Directory-only entry should not be extracted as a file.");

        // Containment is checked after stripping, so the final path still cannot leave the
        // destination.
        return ArchivePathEncoding.GetDestinationPath(destinationRoot, key);
    }

    private static string StripPrefix(string relativeKey, string prefixToStrip)
    {
        var prefix = prefixToStrip.Replace('\\', '/').TrimEnd('/');
        var key = relativeKey.Replace('\\', '/').TrimStart('/');

        if (key.Equals(prefix, StringComparison.OrdinalIgnoreCase))
            return string.Empty;

        if (key.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase))
            return key[(prefix.Length + 1)..];

        // A key not under the prefix is returned in its original form, not the normalised one.
        return relativeKey;
    }

    private static string NormalizeArchiveKey(string key) =>
        key.Replace('\\', '/').TrimStart('/');

    private static string GetFirstPathSegment(string normalizedKey)
    {
        var slash = normalizedKey.IndexOf('/');
        return slash < 0 ? normalizedKey : normalizedKey[..slash];
    }
}

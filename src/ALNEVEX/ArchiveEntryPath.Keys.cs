/*
 * Archive entry keys are normalized to forward slashes with no leading slash, the first segment is
 * taken, and a leading folder is removed, with all comparisons ignoring case.
 */
namespace ALNEVEX;

/// <summary>
/// 解凍時の余計な先頭幹（アーカイブ名やフォルダ名）を取り除く。
/// </summary>
public static partial class ArchiveEntryPath
{
    private static string StripPrefix(string relativeKey, string prefixToStrip)
    {
        // Example: prefix "Album\" becomes "Album", and key "/Album/a.txt" becomes "Album/a.txt".
        var prefix = prefixToStrip.Replace('\\', '/').TrimEnd('/');
        var key = relativeKey.Replace('\\', '/').TrimStart('/');

        if (key.Equals(prefix, StringComparison.OrdinalIgnoreCase))
            return string.Empty;

        // The trailing "/" keeps a key like "Album2/x" from matching prefix "Album". The remainder
        // is returned in normalized form, so "Album/a.txt" gives "a.txt".
        if (key.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase))
            return key[(prefix.Length + 1)..];

        // When nothing matches, the original key comes back with its backslashes and leading slash
        // untouched.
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

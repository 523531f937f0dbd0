/*
 * How an archive is extracted into its destination, chosen by CompressionEngine.ResolveExtractPlan
 * from the entry list and the destination folder.
 */
namespace ALNEVEX;

public enum ArchiveExtractPlan
{
    /// <summary>7-Zip extracts straight into the destination folder.</summary>
    SevenZipDirect,

    /// <summary>
    /// The one top folder repeats the destination's name, so 7-Zip extracts into the parent and
    /// the top folder lands on the destination itself.
    /// </summary>
    SevenZipViaParentDirectory,

    /// <summary>
    /// SharpCompress writes into the destination and strips a top folder that repeats the archive
    /// name.
    /// </summary>
    SharpCompressStripIntoDestination,
}

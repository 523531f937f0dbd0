/*
 * Immutable progress snapshot holding item and optional byte counts, with derived percentages
 * clamped to the range 0 to 100.
 */
namespace ALNEVEX;

/// <summary>
/// 圧縮・解凍の進捗（UIの ProgressBar 用）。
/// </summary>
public readonly record struct CompressionProgress(
    string Phase,
    int Completed,
    int Total,
    string CurrentItem,
    long BytesCompleted = 0,
    long BytesTotal = 0)
{
    /// <summary>
    /// Uses long arithmetic: 3 of 8 gives 37, and a zero Total gives 0.
    /// </summary>
    public int Percent => Total > 0 ? (int)Math.Clamp(Completed * 100L / Total, 0, 100) : 0;

    /// <summary>
    /// Only when neither an item count nor a byte total is known; a byte total alone still gives a
    /// determinate bar.
    /// </summary>
    public bool IsIndeterminate => Total <= 0 && BytesTotal <= 0;

    public bool HasByteProgress => BytesTotal > 0;

    public int BytePercent => BytesTotal > 0 ? (int)Math.Clamp(BytesCompleted * 100L / BytesTotal, 0, 100) : 0;
}

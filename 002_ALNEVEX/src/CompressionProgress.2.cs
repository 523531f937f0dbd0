using System;

namespace ALNEVEX;

public readonly record struct CompressionProgress(
    string Phase,
    int Completed,
    int Total,
    string CurrentItem,
    long BytesCompleted = 0,
    long BytesTotal = 0)
{
    /// <summary>
    /// Completed is widened to long before multiplying, so a large count cannot overflow; with
    /// Total 0 the percent is 0, and 3 of 8 gives 37 because integer division truncates.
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

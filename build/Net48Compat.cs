// Members that the code calls and that net48 lacks, beside what the Polyfill package supplies.
using System.Diagnostics;

internal static class Net48Compat
{
    extension(Environment)
    {
        /// <summary>Milliseconds on a monotonic 64-bit clock, as Environment.TickCount64 gives.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }
}

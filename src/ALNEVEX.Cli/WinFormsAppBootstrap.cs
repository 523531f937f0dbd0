/*
 * Runs Windows Forms application configuration once per process; the atomic compare-exchange lets
 * only the first caller, on any thread, perform it.
 */
using System.Threading;
using System.Windows.Forms;

namespace ALNEVEX.Cli;

internal static class WinFormsAppBootstrap
{
    private static int _initialized;

    public static void EnsureInitialized()
    {
        if (Interlocked.CompareExchange(ref _initialized, 1, 0) != 0)
            return;

        ApplicationConfiguration.Initialize();
    }
}

/*
 * Keeps a message loop running without any form and ends it when the application exits.
 */
using System.Windows.Forms;

namespace ALNEVEX.Cli;

/// <summary>
/// フォームを表示しないバックグラウンド常駐。
/// </summary>
internal sealed class StartupApplicationContext : ApplicationContext
{
    public StartupApplicationContext()
    {
        Application.ApplicationExit += (_, _) => ExitThread();
    }
}

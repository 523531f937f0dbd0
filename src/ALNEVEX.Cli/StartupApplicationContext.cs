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
    /// <summary>
    /// Ends the message loop when the app exits, since no main form is tied to this context.
    /// </summary>
    public StartupApplicationContext()
    {
        Application.ApplicationExit += (_, _) => ExitThread();
    }
}

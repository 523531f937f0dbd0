namespace ALNEVEX.Cli;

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

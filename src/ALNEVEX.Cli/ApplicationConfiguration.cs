/// <summary>
/// Applies the standard Windows Forms process setup: visual styles, TextRenderer-based text drawing
/// and system-aware high-DPI scaling where the framework has SetHighDpiMode (net48 does not).
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
#if NETCOREAPP3_0_OR_GREATER
        System.Windows.Forms.Application.SetHighDpiMode(
            System.Windows.Forms.HighDpiMode.SystemAware);
#endif
    }
}

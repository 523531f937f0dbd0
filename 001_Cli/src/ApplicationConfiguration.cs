/// <summary>
/// Applies the standard Windows Forms process setup: visual styles, TextRenderer-based text drawing
/// and system-aware high-DPI scaling.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(
            System.Windows.Forms.HighDpiMode.SystemAware);
    }
}

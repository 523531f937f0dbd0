/*
 * Derives install file locations from the running application's directory, so every path follows
 * wherever the executables are deployed.
 */
namespace ALNEVEX.Installation;

public static class InstallPaths
{
    public const string CliExeFileName = ProductBranding.CliExeFileName;

    public static string ExeDirectory => AppContext.BaseDirectory;

    public static string ShellDllPath =>
        Path.Combine(ExeDirectory, ProductBranding.ShellDllFileName);

    public static string CliExePath =>
        Path.Combine(ExeDirectory, CliExeFileName);

    public static string IconsDirectory =>
        Path.Combine(ExeDirectory, "icons");
}

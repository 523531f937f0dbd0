using System;
using System.IO;

namespace ALNEVEX.Installation;

/// <summary>
/// Resolves install paths from the running process location (not always HKLM).
/// Use <see cref="ShellRegistration.ResolveInstallDirectory"/> when registry paths are needed.
/// </summary>
public static class InstallPaths
{
    public const string CliExeFileName = ProductBranding.CliExeFileName;

    /// <summary>
    /// The directory of the running assembly, which can differ from the install recorded in the
    /// registry.
    /// </summary>
    public static string ExeDirectory => AppContext.BaseDirectory;

    public static string ShellDllPath => Path.Combine(ExeDirectory, ProductBranding.ShellDllFileName);
    public static string CliExePath => Path.Combine(ExeDirectory, CliExeFileName);
    public static string IconsDirectory => Path.Combine(ExeDirectory, "icons");
}

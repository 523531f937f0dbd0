using System;
using System.IO;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ALNEVEX.Installation;

[SupportedOSPlatform("windows")]
public static class ShellRegistration
{
    public const string HandlerName = ProductBranding.ShellHandlerRegistryName;
    public const string Clsid = "E7F8A9B0-1C2D-4E5F-A6B7-C8D9E0F11234";

    /// <summary>
    /// Doubled braces in the interpolated string give literal braces around the CLSID.
    /// </summary>
    private const string InprocKey = @$"CLSID\{{{Clsid}}}\InprocServer32";

    public static string? TryGetRegisteredDllPath()
    {
        using var key = Registry.ClassesRoot.OpenSubKey(InprocKey);
        var raw = key?.GetValue(null) as string;
        // Quotes are trimmed because a registered path may be quoted.
        return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim('"');
    }

    /// <summary>
    /// Prefers the folder of the registered shell DLL and falls back to this process's folder, so
    /// it never returns null.
    /// </summary>
    public static string? ResolveInstallDirectory()
    {
        var dllPath = TryGetRegisteredDllPath();
        if (!string.IsNullOrEmpty(dllPath))
            return Path.GetDirectoryName(dllPath);

        return InstallPaths.ExeDirectory;
    }

    public static ShellRegistrationStatus GetStatus()
    {
        var installDir = ResolveInstallDirectory();
        // The null-forgiving operator depends on ResolveInstallDirectory falling back to the exe
        // directory.
        var expectedDll = Path.Combine(installDir!, ProductBranding.ShellDllFileName);
        var registeredDll = TryGetRegisteredDllPath();

        var contextMenu = Registry.ClassesRoot.OpenSubKey(@"*\shellex\ContextMenuHandlers\" + HandlerName) != null;
        var directory = Registry.ClassesRoot.OpenSubKey(@"Directory\shellex\ContextMenuHandlers\" + HandlerName) != null;

        return new ShellRegistrationStatus(
            ShellDllExists: File.Exists(expectedDll),
            CliExeExists: File.Exists(Path.Combine(installDir!, InstallPaths.CliExeFileName)),
            ClsidRegistered: !string.IsNullOrEmpty(registeredDll) && File.Exists(registeredDll),
            RegisteredDllMatchesInstall: string.Equals(
                registeredDll,
                expectedDll,
                StringComparison.OrdinalIgnoreCase),
            ContextMenuHookRegistered: contextMenu,
            DirectoryHookRegistered: directory,
            ExpectedDllPath: expectedDll,
            RegisteredDllPath: registeredDll);
    }
}

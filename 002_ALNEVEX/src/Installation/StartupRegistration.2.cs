using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ALNEVEX.Installation;

[SupportedOSPlatform("windows")]
public static class StartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "MSR-BOX";

    public static bool IsRegistered()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        // Empty, whitespace-only or non-string values count as not registered.
        return !string.IsNullOrWhiteSpace(key?.GetValue(ValueName) as string);
    }

    public static void Register()
    {
        // File.Exists returns false for null, so a null path also throws.
        string? appPath = Environment.ProcessPath ?? InstallPaths.CliExePath;
        if (!File.Exists(appPath))
        {
            throw new FileNotFoundException("MSR-BOX.exe not found.", appPath);
        }

        // Quoted so a path containing spaces stays one argument.
        string command = $"\"{appPath}\" --startup";
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath)!;
        key.SetValue(ValueName, command);
    }

    public static void Unregister()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        if (key is null)
        {
            return;
        }

        try
        {
            // A missing value is not an error. Other delete failures are swallowed too.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch
        {
            // ignore
        }
    }
}

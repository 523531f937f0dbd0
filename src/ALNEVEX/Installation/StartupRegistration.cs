/*
 * Turns start-with-Windows on or off for the current user through a named value under the HKCU Run
 * key, whose command Windows launches at sign-in. Registration writes the quoted exe path plus
 * --startup, and removal deletes the value.
 */
using System.IO;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ALNEVEX.Installation;

[SupportedOSPlatform("windows")]
public static class StartupRegistration
{
	private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
	private const string ValueName = "DORROVIK-BOX";

	public static bool IsRegistered()
	{
		using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
		return key?.GetValue(ValueName) is string value && !string.IsNullOrWhiteSpace(value);
	}

	public static void Register()
	{
		// Prefers the running process's own path, so registering from another copy makes startup
		// launch that copy.
		string exePath = Environment.ProcessPath ?? InstallPaths.CliExePath;
		if (!File.Exists(exePath))
			throw new FileNotFoundException("DORROVIK-BOX.exe not found.", exePath);

		string quoted = $"\"{exePath}\" --startup";
		using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
		key.SetValue(ValueName, quoted);
	}

	public static void Unregister()
	{
		using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
		if (key is null)
			return;

		try
		{
			// A missing value is not an error, and any exception from the delete is ignored.
			key.DeleteValue(ValueName, throwOnMissingValue: false);
		}
		catch
		{
		}
	}
}

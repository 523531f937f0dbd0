/*
 * Command-line actions that register or unregister the Explorer extension through regsvr32 and
 * refresh shortcut icons and the shell icon cache. Each public method returns a process-style exit
 * code, 0 for success and nonzero for failure, and writes reasons to standard error. A shortcut
 * refresh resolves the install directory and copies the icon to a per-user cache path. It then
 * rewrites .lnk files through the WScript.Shell COM object, runs ie4uinit and posts a shell
 * association-change notice so Explorer redraws icons.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ALNEVEX.Installation;

[SupportedOSPlatform("windows")]
public static class ShellRegistrationCommands
{
	public static int RegisterShell()
	{
		string dir = ShellRegistration.ResolveInstallDirectory();
		string dll = Path.Combine(dir, ProductBranding.ShellDllFileName);
		if (!File.Exists(dll))
		{
			Console.Error.WriteLine(ProductBranding.LogPrefix + " Shell DLL not found: " + dll);
			return 1;
		}

		// /s suppresses regsvr32's message boxes, and the quotes keep a path with spaces as one
		// argument.
		return RunRegsvr32($"/s \"{dll}\"");
	}

	public static int UnregisterShell()
	{
		// The registered path is preferred so unregistration targets the DLL that is actually
		// registered, even outside the current install folder.
		string dll = ShellRegistration.TryGetRegisteredDllPath()
			?? Path.Combine(ShellRegistration.ResolveInstallDirectory(), ProductBranding.ShellDllFileName);

		// A missing file returns 1 even if registry entries remain, because regsvr32 needs to load
		// the DLL to unregister it.
		if (!File.Exists(dll))
		{
			Console.Error.WriteLine(ProductBranding.LogPrefix + " Nothing to unregister.");
			return 1;
		}

		return RunRegsvr32($"/u /s \"{dll}\"");
	}

	public static int RefreshIconCache()
	{
		// Shortcut refresh runs first, and ie4uinit still runs even when that refresh fails.
		// Either failure makes the combined result 1.
		int shortcutResult = ShortcutIconRefresh.RefreshExistingShortcuts();
		string ie4uinit = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.System),
			"ie4uinit.exe");
		if (!File.Exists(ie4uinit))
		{
			Console.Error.WriteLine(ProductBranding.LogPrefix + " ie4uinit.exe not found.");
			return 1;
		}

		var startInfo = new ProcessStartInfo
		{
			FileName = ie4uinit,
			Arguments = "-show",
			UseShellExecute = false,
			CreateNoWindow = true
		};

		using Process? process = Process.Start(startInfo);
		process?.WaitForExit();
		// A process that could not be started is treated as exit code 1.
		int iconInitResult = process?.ExitCode ?? 1;
		return shortcutResult == 0 && iconInitResult == 0 ? 0 : 1;
	}

	private static int RunRegsvr32(string arguments)
	{
		string regsvr32 = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.System),
			"regsvr32.exe");

		var startInfo = new ProcessStartInfo
		{
			FileName = regsvr32,
			Arguments = arguments,
			UseShellExecute = false,
			CreateNoWindow = true
		};

		using Process? process = Process.Start(startInfo);
		process?.WaitForExit();
		// When Process.Start returns null, process?.ExitCode is null, which is not 0, so this
		// branch logs and returns 1. Otherwise regsvr32's own nonzero code is passed through.
		if (process?.ExitCode != 0)
		{
			Console.Error.WriteLine($"{ProductBranding.LogPrefix} regsvr32 failed ({process?.ExitCode}): {arguments}");
			return process?.ExitCode ?? 1;
		}

		return 0;
	}
}

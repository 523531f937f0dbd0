/*
 * Reads the machine-wide COM registration of the Explorer extension from HKEY_CLASSES_ROOT and
 * turns it into an install directory and a health report. GetStatus compares the registered
 * InprocServer32 path with the DLL expected beside the resolved install directory. It also checks
 * that the handler keys exist for all files and for folders. The status record folds those checks
 * into one flag and one user-facing message.
 */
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
	/// The default value of this key holds the path of the DLL that COM loads for the CLSID.
	/// </summary>
	private const string InprocKey = @"CLSID\{" + Clsid + @"}\InprocServer32";

	public static string? TryGetRegisteredDllPath()
	{
		using RegistryKey? key = Registry.ClassesRoot.OpenSubKey(InprocKey);
		string? value = key?.GetValue(null) as string;
		// A missing or whitespace-only value counts as unregistered. Surrounding quotes are
		// stripped, so a stored "\"C:\\A B\\x.dll\"" becomes C:\A B\x.dll and can be passed to
		// File.Exists and Path.GetDirectoryName.
		return string.IsNullOrWhiteSpace(value) ? null : value.Trim('"');
	}

	public static string ResolveInstallDirectory()
	{
		// A registered DLL takes priority over the running exe's folder, so status and commands
		// follow the folder the extension was registered from.
		string? registered = TryGetRegisteredDllPath();
		if (!string.IsNullOrEmpty(registered))
			return Path.GetDirectoryName(registered)!;

		return InstallPaths.ExeDirectory;
	}

	public static ShellRegistrationStatus GetStatus()
	{
		string installDir = ResolveInstallDirectory();
		string expectedDll = Path.Combine(installDir, ProductBranding.ShellDllFileName);
		string? registeredDll = TryGetRegisteredDllPath();

		// Only the existence of the handler key is checked, not the value stored in it.
		using RegistryKey? filesKey = Registry.ClassesRoot
			.OpenSubKey(@"*\shellex\ContextMenuHandlers\" + HandlerName);
		using RegistryKey? foldersKey = Registry.ClassesRoot
			.OpenSubKey(@"Directory\shellex\ContextMenuHandlers\" + HandlerName);
		bool onFiles = filesKey is not null;
		bool onFolders = foldersKey is not null;

		// InprocRegistered also requires the registered file to still exist. The path match is a
		// case-insensitive ordinal comparison, and a null registered path never matches.
		return new ShellRegistrationStatus(
			ShellDllPresent: File.Exists(expectedDll),
			CliPresent: File.Exists(Path.Combine(installDir, ProductBranding.CliExeFileName)),
			InprocRegistered: !string.IsNullOrEmpty(registeredDll) && File.Exists(registeredDll),
			InprocPathMatchesInstall: string.Equals(registeredDll, expectedDll, StringComparison.OrdinalIgnoreCase),
			ContextHandlerOnFiles: onFiles,
			ContextHandlerOnDirectories: onFolders,
			ExpectedDllPath: expectedDll,
			RegisteredDllPath: registeredDll);
	}
}

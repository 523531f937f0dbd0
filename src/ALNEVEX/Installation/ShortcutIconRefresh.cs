using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ALNEVEX.Installation;

/// <summary>Updates existing DORROVIK-BOX shortcuts so Explorer/taskbar pick up the current app icon.</summary>
[SupportedOSPlatform("windows")]
public static partial class ShortcutIconRefresh
{
	/// <summary>
	/// These are the shell's association-changed event and the ID-list flag. With both item
	/// pointers zero, they ask Explorer to refresh associations and icons.
	/// </summary>
	private const int ShcneAssocChanged = 0x08000000;
	private const int ShcnfIdList = 0;

	[DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
	private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

	/// <summary>
	/// Returns 1 only when the exe or the icon is missing. Failed shortcut updates are logged but
	/// the result is still 0.
	/// </summary>
	public static int RefreshExistingShortcuts()
	{
		string dir = ShellRegistration.ResolveInstallDirectory();
		string exe = Path.Combine(dir, ProductBranding.CliExeFileName);
		string ico = Path.Combine(dir, "icons", ProductBranding.AppIconFileName);
		if (!File.Exists(exe))
		{
			Console.Error.WriteLine(ProductBranding.LogPrefix + " " + exe + " not found.");
			return 1;
		}

		if (!File.Exists(ico))
		{
			Console.Error.WriteLine(ProductBranding.LogPrefix + " " + ico + " not found.");
			return 1;
		}

		// The icon is copied once before the loop, so every shortcut points at the same cached
		// file. A copy error is not caught here.
		string iconLocation = ResolveShortcutIconLocation(ico);

		int updated = 0;
		// Legacy-named shortcuts are rewritten in place with the new target but keep their old
		// file name.
		foreach (string lnk in FindExistingShortcutPaths())
		{
			if (TryUpdateShortcut(lnk, exe, dir, iconLocation))
			{
				updated++;
				Console.WriteLine(ProductBranding.LogPrefix + " Updated shortcut: " + lnk);
			}
		}

		if (updated == 0)
			Console.WriteLine(ProductBranding.LogPrefix + " No existing shortcuts found to update.");

		RunIe4uinit();
		NotifyShellAssociationChanged();
		return 0;
	}

	/// <summary>
	/// Unlike RefreshExistingShortcuts, this deletes and recreates DORROVIK-BOX.lnk in both the
	/// all-users and the current-user desktop, whether or not it existed.
	/// </summary>
	public static int RefreshDesktopShortcuts()
	{
		string dir = ShellRegistration.ResolveInstallDirectory();
		string exe = Path.Combine(dir, ProductBranding.CliExeFileName);
		string ico = Path.Combine(dir, "icons", ProductBranding.AppIconFileName);
		if (!File.Exists(exe))
		{
			Console.Error.WriteLine(ProductBranding.LogPrefix + " " + exe + " not found.");
			return 1;
		}

		if (!File.Exists(ico))
		{
			Console.Error.WriteLine(ProductBranding.LogPrefix + " " + ico + " not found.");
			return 1;
		}

		string iconLocation = ResolveShortcutIconLocation(ico);

		int updated = 0;
		foreach (string folder in GetDesktopShortcutFolders())
		{
			if (!Directory.Exists(folder))
				continue;

			// Remove legacy "ALNEVEX" shortcut; always use "DORROVIK-BOX".
			RemoveLegacyShortcut(folder);
			string lnk = Path.Combine(folder, ProductBranding.DesktopShortcutFileName);
			// A failure in one folder is logged and skipped, so the other folder is still tried.
			if (TryCreateShortcut(lnk, exe, dir, iconLocation))
			{
				updated++;
				Console.WriteLine($"{ProductBranding.LogPrefix} Desktop shortcut: {lnk} -> {iconLocation}");
			}
		}

		if (updated == 0)
			Console.WriteLine(ProductBranding.LogPrefix + " Desktop shortcut not recreated (DORROVIK-BOX.lnk).");

		RunIe4uinit();
		NotifyShellAssociationChanged();
		return 0;
	}

	/// <summary>
	/// Lazy iterator: folders and files are checked only as the caller enumerates. Both names are
	/// tried in each of six folders, desktop folders first.
	/// </summary>
	private static IEnumerable<string> FindExistingShortcutPaths()
	{
		IEnumerable<string> roots = GetDesktopShortcutFolders()
			.Concat(GetStartMenuShortcutFolders());

		foreach (string folder in roots)
		{
			if (!Directory.Exists(folder))
				continue;

			foreach (string name in new[]
			         {
				         ProductBranding.DesktopShortcutFileName,
				         ProductBranding.LegacyDesktopShortcutFileName
			         })
			{
				string path = Path.Combine(folder, name);
				if (File.Exists(path))
					yield return path;
			}
		}
	}

	private static IEnumerable<string> GetDesktopShortcutFolders()
	{
		yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
		yield return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
	}

	/// <summary>
	/// Both the product subfolder and the Programs root are searched, so shortcuts placed either
	/// way are found.
	/// </summary>
	private static IEnumerable<string> GetStartMenuShortcutFolders()
	{
		yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "DORROVIK-BOX");
		yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "DORROVIK-BOX");
		yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
		yield return Environment.GetFolderPath(Environment.SpecialFolder.Programs);
	}

	private static void RemoveLegacyShortcut(string folder)
	{
		string legacy = Path.Combine(folder, ProductBranding.LegacyDesktopShortcutFileName);
		try
		{
			if (File.Exists(legacy))
				File.Delete(legacy);
		}
		catch (Exception ex)
		{
			// Logged like a failed shortcut, so the caller still goes on to the other folder.
			Console.Error.WriteLine($"{ProductBranding.LogPrefix} Failed to remove legacy shortcut {legacy}: {ex.Message}");
		}
	}

	/// <summary>
	/// Shared by update and create. CreateShortcut opens an existing .lnk or starts a new one, and
	/// nothing is written until Save. Only target, working directory, icon and description are
	/// overwritten.
	/// </summary>
	private static bool TryUpdateShortcut(string lnkPath, string exePath, string workingDirectory, string iconLocation)
	{
		try
		{
			// If WScript.Shell is not registered, this returns false without logging anything.
			Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
			if (shellType is null)
				return false;

			// Late binding through dynamic relies on Microsoft.CSharp. COM errors surface as
			// exceptions and are caught below.
			dynamic shell = Activator.CreateInstance(shellType)!;
			dynamic shortcut = shell.CreateShortcut(lnkPath);
			shortcut.TargetPath = exePath;
			shortcut.WorkingDirectory = workingDirectory;
			shortcut.IconLocation = iconLocation;
			shortcut.Description = "DORROVIK-BOX";
			shortcut.Save();
			return true;
		}
		catch (Exception ex)
		{
			Console.Error.WriteLine($"{ProductBranding.LogPrefix} Failed to update shortcut {lnkPath}: {ex.Message}");
			return false;
		}
	}

	private static bool TryCreateShortcut(string lnkPath, string exePath, string workingDirectory, string iconLocation)
	{
		try
		{
			// Deleting first means the new shortcut carries only the fields set in
			// TryUpdateShortcut, with no properties left over from the old file.
			if (File.Exists(lnkPath))
				File.Delete(lnkPath);

			return TryUpdateShortcut(lnkPath, exePath, workingDirectory, iconLocation);
		}
		catch (Exception ex)
		{
			Console.Error.WriteLine($"{ProductBranding.LogPrefix} Failed to create shortcut {lnkPath}: {ex.Message}");
			return false;
		}
	}

	/// <summary>
	/// Copy the app ICO to a stable path so Explorer cannot render the exe's PE icon resource as a blank document.
	/// </summary>
	private static string ResolveShortcutIconLocation(string sourceIco)
	{
		string cacheDir = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"DORROVIK-BOX",
			"icons");
		Directory.CreateDirectory(cacheDir);

		string cachedIco = Path.Combine(cacheDir, ProductBranding.DesktopIconCacheFileName);
		// Overwriting on each refresh keeps the cached copy current. The ",0" suffix selects the
		// first icon in the file, in IconLocation's "path,index" form.
		File.Copy(sourceIco, cachedIco, overwrite: true);

		return cachedIco + ",0";
	}

	private static void RunIe4uinit()
	{
		string ie4uinit = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.System),
			"ie4uinit.exe");
		if (!File.Exists(ie4uinit))
			return;

		var startInfo = new ProcessStartInfo
		{
			FileName = ie4uinit,
			Arguments = "-show",
			UseShellExecute = false,
			CreateNoWindow = true
		};

		using Process? process = Process.Start(startInfo);
		if (process is null)
			return;

		// Waits at most 5000 ms and ignores the exit code. A slow ie4uinit keeps running after
		// this method returns.
		process.WaitForExit(5000);
	}

	private static void NotifyShellAssociationChanged()
	{
		SHChangeNotify(ShcneAssocChanged, ShcnfIdList, IntPtr.Zero, IntPtr.Zero);
	}
}

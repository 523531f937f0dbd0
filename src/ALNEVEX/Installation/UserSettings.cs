/*
 * Loads and saves per-user preferences as JSON in the roaming application data folder. Load first
 * runs the legacy migration, then returns defaults (StartWithWindows false) when the file is
 * missing, contains null or cannot be read or parsed, so callers always get an object.
 */
using System.IO;
using System.Text.Json;

namespace ALNEVEX.Installation;

/// <summary>Per-user preferences stored under the roaming application data folder (no admin required).</summary>
public sealed partial class UserSettings
{
	/// <summary>Windows 起動時に自動起動する。</summary>
	public bool StartWithWindows { get; set; }

	public static string SettingsFilePath =>
		Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			ProductBranding.DataFolderName,
			"settings.json");

	/// <summary>Prior name kept only so we can migrate an older settings.json.</summary>
	public static string LegacySettingsFilePath =>
		Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			ProductBranding.LegacyDataFolderName,
			"settings.json");

	public static UserSettings Load()
	{
		LegacyInstallCleanup.TryMigrateUserSettings();

		try
		{
			if (!File.Exists(SettingsFilePath))
				return new UserSettings();

			string json = File.ReadAllText(SettingsFilePath);
			// A literal null deserializes to null and is caught by ??. Malformed JSON throws and
			// falls to the catch below.
			return JsonSerializer.Deserialize<UserSettings>(json) ?? new UserSettings();
		}
		catch
		{
			return new UserSettings();
		}
	}

	public void Save()
	{
		string path = SettingsFilePath;
		// Creates the folder on first save. WriteAllText replaces the whole file, so keys that are
		// not properties of this class are lost.
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
		File.WriteAllText(path, json);
	}
}

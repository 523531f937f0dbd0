using System.Text.Json;

namespace ALNEVEX.Installation;

/// <summary>
/// ユーザー設定を %AppData%\MSR-BOX\settings.json に読み書きする。
/// </summary>
public sealed class UserSettings
{
    /// <summary>既定の圧縮形式。</summary>
    public string DefaultCompressFormat { get; set; } = "zip";

    /// <summary>Windows 起動時に自動起動する。</summary>
    public bool StartWithWindows { get; set; } = true;

    public static string SettingsFilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MSR-BOX", "settings.json");

    /// <summary>
    /// 旧形式 %AppData%\ALNEVEX の設定ファイル。
    /// </summary>
    public static string LegacySettingsFilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALNEVEX", "settings.json");

    public static UserSettings Load()
    {
        // Migration runs before the read, so a migrated legacy file is picked up.
        LegacyInstallCleanup.TryMigrateUserSettings();

        try
        {
            if (!File.Exists(SettingsFilePath))
            {
                return new UserSettings();
            }

            string json = File.ReadAllText(SettingsFilePath);
            // A JSON null, an unreadable file or bad JSON all yield defaults. Properties absent
            // from the file keep their initializers.
            return JsonSerializer.Deserialize<UserSettings>(json) ?? new UserSettings();
        }
        catch
        {
            return new UserSettings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath)!);
        string json = JsonSerializer.Serialize(
            this,
            new JsonSerializerOptions
            {
                WriteIndented = true
            });

        // Replaces the whole file with names as declared, which is what Load's default options
        // expect.
        File.WriteAllText(SettingsFilePath, json);
    }
}

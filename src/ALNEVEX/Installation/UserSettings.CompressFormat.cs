using System.Text.Json;

namespace ALNEVEX.Installation;

/// <summary>
/// ユーザー設定を %AppData%\DORROVIK-BOX\settings.json に読み書きする。
/// </summary>
public sealed partial class UserSettings
{
    /// <summary>既定の圧縮形式。</summary>
    public string DefaultCompressFormat { get; set; } = "zip";
}

/*
 * Provides the settings form's action helpers: uniform buttons, loading the window icon, saving
 * the default compression format, and running administrator tasks either in this process or
 * through an elevated CLI launch. A flag gates format saving so that combo changes made by code
 * write nothing.
 */
using System.Drawing;
using System.Windows.Forms;
using ALNEVEX.Installation;

namespace ALNEVEX.Cli;

internal sealed partial class SettingsForm
{
    private readonly ComboBox _formatCombo;
    /// <summary>
    /// While true, SaveDefaultFormat returns early, so setting the combo from code does not write
    /// settings.
    /// </summary>
    private bool _suppressFormatHandler;

    private static Button CreateActionButton(string text)
    {
        return new Button
        {
            Text = text,
            AutoSize = true,
            MinimumSize = new Size(100, 32),
            Margin = new Padding(0, 0, 10, 0),
            Padding = new Padding(14, 5, 14, 5)
        };
    }

    private static void AddUtilButton(FlowLayoutPanel panel, string text, EventHandler click)
    {
        Button button = CreateActionButton(text);
        button.Click += click;
        panel.Controls.Add(button);
    }

    private void TrySetFormIcon()
    {
        string iconFile = Path.Combine(InstallPaths.IconsDirectory, ProductBranding.AppIconFileName);
        // A missing or unloadable icon keeps the default form icon, and load errors are swallowed.
        if (!File.Exists(iconFile))
        {
            return;
        }

        try
        {
            Icon = new Icon(iconFile);
        }
        catch
        {
        }
    }

    private void SaveDefaultFormat()
    {
        if (_suppressFormatHandler)
        {
            return;
        }

        // Any selection other than "7z", including no selection, is stored as "zip".
        string format = _formatCombo.SelectedItem?.ToString() ?? "zip";
        // Settings are reloaded before one field changes, so the other saved values are kept.
        UserSettings settings = UserSettings.Load();
        settings.DefaultCompressFormat = format == "7z" ? "7z" : "zip";
        settings.Save();
    }

    private void ElevatedAction(string arguments)
    {
        // When already elevated, the command runs in this process with no new launch.
        if (ElevationHelper.IsAdministrator())
        {
            RunElevatedCommand(arguments);
            return;
        }

        // Otherwise an elevated CLI is started, and on success the user is told the work runs
        // after approval, not its result.
        if (!ElevationHelper.TryRunElevatedCli(arguments, out string? error))
        {
            MessageBox.Show(
                this,
                error ?? "管理者権限の取得に失敗しました。",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        MessageBox.Show(
            this,
            "管理者の承認後に処理が実行されます。",
            Text,
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    private static void RunElevatedCommand(string arguments)
    {
        // Only the icon-cache refresh is mapped, so any other argument gives exit code 1 and shows
        // the warning.
        int exitCode = arguments switch
        {
            "--refresh-icon-cache" => ShellRegistrationCommands.RefreshIconCache(),
            _ => 1
        };

        if (exitCode != 0)
        {
            MessageBox.Show(
                $"処理が完了しなかった可能性があります (code {exitCode})。",
                "DORROVIK-BOX",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    private void OpenInstallFolder()
    {
        string directory = ShellRegistration.ResolveInstallDirectory();
        if (!Directory.Exists(directory))
        {
            MessageBox.Show(this, "フォルダが見つかりません:\n" + directory, Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Shell-executing a directory path opens it in the system file browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = directory,
            UseShellExecute = true
        });
    }
}

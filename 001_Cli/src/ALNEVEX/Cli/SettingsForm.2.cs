using System.Drawing;
using System.Windows.Forms;
using ALNEVEX.Installation;

namespace ALNEVEX.Cli;

/// <summary>
/// Settings dialog reached from the Explorer menu. Compression itself is not done here; it only
/// edits stored settings and startup registration.
/// </summary>
internal sealed class SettingsForm : Form
{
    private static readonly Color MutedText = Color.FromArgb(80, 80, 80);
    private static readonly Color StatusText = Color.FromArgb(40, 40, 40);
    private static readonly Font TitleFont = new("Segoe UI", 12f, FontStyle.Bold);
    private static readonly Font SectionFont = new("Segoe UI", 9.75f, FontStyle.Bold);
    private static readonly Font BodyFont = new("Segoe UI", 9.75f);
    private static readonly Font SmallFont = new("Segoe UI", 9f);

    private readonly CheckBox _startupCheck;
    private readonly ComboBox _formatCombo;
    private readonly Label _footerLabel;
    private readonly FlowLayoutPanel _stack;
    private readonly Panel _scrollHost;

    /// <summary>
    /// These flags are raised while the code sets a control's value, so the change handlers skip
    /// saving or re-registering the value just loaded.
    /// </summary>
    private bool _suppressStartupHandler;
    private bool _suppressFormatHandler;

    public SettingsForm()
    {
        Text = "DORROVIK-BOX 設定";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(480, 420);
        Font = BodyFont;
        BackColor = SystemColors.Window;
        TrySetFormIcon();

        _startupCheck = new CheckBox
        {
            Text = "ログオン時に DORROVIK-BOX を起動する（スタートアップに登録）",
            AutoSize = true,
            Font = BodyFont,
            Margin = new Padding(0, 0, 0, 6)
        };
        // Each toggle writes the registration right away; there is no OK or Cancel step.
        _startupCheck.CheckedChanged += (_, _) => OnStartupCheckChanged();

        _formatCombo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 140,
            Font = BodyFont,
            Margin = new Padding(0, 0, 0, 8)
        };
        // Index order matters only for display. Values are always compared as the strings "zip"
        // and "7z".
        _formatCombo.Items.AddRange(new object[] { "zip", "7z" });
        _formatCombo.SelectedIndexChanged += (_, _) => SaveDefaultFormat();

        _footerLabel = new Label
        {
            AutoSize = true,
            Font = SmallFont,
            ForeColor = MutedText,
            Dock = DockStyle.Top,
            Padding = new Padding(0, 6, 0, 0)
        };

        Panel footer = new()
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(18, 8, 18, 14)
        };
        FlowLayoutPanel buttonRow = new()
        {
            AutoSize = true,
            WrapContents = true,
            FlowDirection = FlowDirection.LeftToRight,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 0, 4)
        };
        AddUtilButton(buttonRow, "アイコン表示を更新", (_, _) => ElevatedAction("--refresh-icon-cache"));
        AddUtilButton(buttonRow, "インストール先を開く", (_, _) => OpenInstallFolder());
        footer.Controls.Add(buttonRow);
        footer.Controls.Add(_footerLabel);

        Panel scroll = new()
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = new Padding(18, 16, 18, 12)
        };
        _scrollHost = scroll;

        _stack = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top
        };
        _scrollHost.Controls.Add(_stack);
        // The stack is docked to the top of a scrolling panel and does not size its width from
        // that panel, so its width is pushed here on every resize.
        scroll.Resize += (_, _) => SyncStackWidth();

        // Fill is added before Bottom so the footer docks first and the scroll area takes what is
        // left.
        Controls.Add(scroll);
        Controls.Add(footer);

        AddBlock(new Label
        {
            Text = "DORROVIK-BOX",
            Font = TitleFont,
            ForeColor = StatusText,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 4)
        });
        AddBlock(CreateMutedLabel(
            "圧縮・解凍はエクスプローラーでファイルを右クリックし、\r\n"
            + "「DORROVIK-BOX: 圧縮」「DORROVIK-BOX: 解凍」から行います。"));

        AddSection("Windows のスタートアップ", panel =>
        {
            panel.Controls.Add(_startupCheck);
            panel.Controls.Add(CreateMutedLabel("バックグラウンドで常駐します（設定画面は開きません）。管理者権限は不要です。"));
        });

        AddSection("既定の圧縮形式", panel =>
        {
            panel.Controls.Add(_formatCombo);
            panel.Controls.Add(CreateMutedLabel(
                "エクスプローラー右クリックの「設定の形式で圧縮」で使用します。ZIP / 7z の明示指定は従来どおり選べます。"));
        });

        Load += (_, _) =>
        {
            // Order matters: old settings are migrated before ApplyStartupDefault and RefreshAll
            // read them.
            LegacyInstallCleanup.TryMigrateUserSettings();
            LegacyInstallCleanup.RemoveLegacyShellHandlers();
            SyncStackWidth();
            // This runs before RefreshAll so the checkbox reflects a registration this call just
            // restored.
            ApplyStartupDefault();
            RefreshAll();
        };
    }

    private void SyncStackWidth()
    {
        // Minimum of 200 px keeps the layout usable in a very narrow client area. Example: a 480
        // wide client minus 36 horizontal padding gives 444.
        int width = Math.Max(200, _scrollHost.ClientSize.Width - _scrollHost.Padding.Horizontal);
        _stack.Width = width;
        _footerLabel.MaximumSize = new Size(width, 0);
        foreach (Control child in _stack.Controls)
        {
            if (child is GroupBox group)
            {
                // The 4 px gap keeps the group border inside the stack without forcing a
                // horizontal scrollbar.
                group.Width = width - 4;
            }
        }
    }

    private void AddBlock(Control control)
    {
        _stack.Controls.Add(control);
    }

    private void AddSection(string title, Action<FlowLayoutPanel> build)
    {
        GroupBox group = new()
        {
            Text = title,
            Font = SectionFont,
            ForeColor = StatusText,
            AutoSize = true,
            Padding = new Padding(14, 14, 14, 14),
            Margin = new Padding(0, 0, 0, 14),
            Width = Math.Max(200, _stack.Width - 4)
        };
        FlowLayoutPanel inner = new()
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Width = group.Width - group.Padding.Horizontal - 8
        };
        build(inner);
        group.Controls.Add(inner);
        _stack.Controls.Add(group);
    }

    private static Label CreateMutedLabel(string text)
    {
        return new Label
        {
            Text = text,
            AutoSize = true,
            Font = SmallFont,
            ForeColor = MutedText,
            MaximumSize = new Size(430, 0),
            Margin = new Padding(0, 0, 0, 10)
        };
    }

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
        string iconFile = Path.Combine(InstallPaths.IconsDirectory, "DORROVIK-BOX.ico");
        if (!File.Exists(iconFile))
        {
            return;
        }

        try
        {
            // A damaged or unreadable icon file is ignored, and the default form icon stays.
            Icon = new Icon(iconFile);
        }
        catch
        {
        }
    }

    private void RefreshAll()
    {
        UserSettings settings = UserSettings.Load();
        _suppressFormatHandler = true;
        // Any stored value other than "7z", including null, shows as zip.
        _formatCombo.SelectedItem = settings.DefaultCompressFormat == "7z" ? "7z" : "zip";
        _suppressFormatHandler = false;

        _suppressStartupHandler = true;
        // Checked if either the registry entry exists or the setting asks for it. Both are not
        // required.
        _startupCheck.Checked = StartupRegistration.IsRegistered() || settings.StartWithWindows;
        _suppressStartupHandler = false;

        Version? assemblyVersion = typeof(SettingsForm).Assembly.GetName().Version;
        string installDirectory = ShellRegistration.ResolveInstallDirectory();
        _footerLabel.Text =
            $"DORROVIK-BOX {assemblyVersion?.ToString(3) ?? "0.1.0"}\r\n{installDirectory}";
    }

    private void ApplyStartupDefault()
    {
        UserSettings settings = UserSettings.Load();
        // Restores a registration that the saved setting asks for but that is missing. It never
        // unregisters.
        if (!settings.StartWithWindows || StartupRegistration.IsRegistered())
        {
            return;
        }

        try
        {
            // Failure is silent here. The checkbox still shows checked because the saved setting
            // is true.
            StartupRegistration.Register();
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

        string format = _formatCombo.SelectedItem?.ToString() ?? "zip";
        UserSettings settings = UserSettings.Load();
        // The value is normalised on save, so the file only ever holds "zip" or "7z".
        settings.DefaultCompressFormat = format == "7z" ? "7z" : "zip";
        settings.Save();
    }

    private void OnStartupCheckChanged()
    {
        if (_suppressStartupHandler)
        {
            return;
        }

        try
        {
            if (_startupCheck.Checked)
            {
                StartupRegistration.Register();
            }
            else
            {
                StartupRegistration.Unregister();
            }

            // The setting is saved only after Register or Unregister succeeds, so a failure leaves
            // it unchanged.
            UserSettings settings = UserSettings.Load();
            settings.StartWithWindows = _startupCheck.Checked;
            settings.Save();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _suppressStartupHandler = true;
            // On failure the box is reset to the actual registry state, with the handler muted so
            // it does not retry.
            _startupCheck.Checked = StartupRegistration.IsRegistered();
            _suppressStartupHandler = false;
        }
    }

    private void ElevatedAction(string arguments)
    {
        if (ElevationHelper.IsAdministrator())
        {
            // Already elevated, so the work runs in this process and no UAC prompt appears.
            RunElevatedCommand(arguments);
            return;
        }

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

        // The elevated process runs separately and is not awaited. This message only confirms that
        // it was launched.
        MessageBox.Show(
            this,
            "管理者の承認後に処理が実行されます。",
            Text,
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    private static void RunElevatedCommand(string arguments)
    {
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

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = directory,
            UseShellExecute = true
        });
    }
}

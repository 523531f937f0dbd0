/*
 * Shows a scrollable settings window with a usage note, a toggle for launching at logon,
 * and a footer with product name, version and install directory. On Load it first runs legacy
 * cleanup, sizes the content to the available width, registers startup if the saved setting asks
 * for it, and then reads the current state into the controls. The checkbox updates both the
 * startup registration and the saved setting. _suppressStartupHandler keeps programmatic updates
 * of the checkbox from triggering that update. A second section saves the default compression
 * format, and the footer's two buttons refresh the icon cache and open the install folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ALNEVEX.Installation;

namespace ALNEVEX.Cli;

internal sealed partial class SettingsForm : Form
{
    private static readonly Color MutedText = UiTheme.Muted;
    private static readonly Color StatusText = UiTheme.Text;
    private static readonly Font TitleFont = new("Segoe UI", 12F, FontStyle.Bold);
    private static readonly Font SectionFont = new("Segoe UI", 9.75F, FontStyle.Bold);
    private static readonly Font BodyFont = new("Segoe UI", 9.75F);
    private static readonly Font SmallFont = new("Segoe UI", 9F);

    private readonly CheckBox _startupCheck;
    private readonly Label _footerLabel;
    private readonly FlowLayoutPanel _stack;
    private readonly Panel _scrollHost;
    /// <summary>
    /// True while code sets _startupCheck.Checked itself, so OnStartupCheckChanged ignores the
    /// CheckedChanged event that assignment raises.
    /// </summary>
    private bool _suppressStartupHandler;

    public SettingsForm()
    {
        Text = "DORROVIK-BOX 設定";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(480, 420);
        Font = BodyFont;
        BackColor = UiTheme.Window;
        ForeColor = UiTheme.Text;
        TrySetFormIcon();

        _startupCheck = new CheckBox
        {
            Text = "ログオン時に DORROVIK-BOX を起動する（スタートアップに登録）",
            AutoSize = true,
            Font = BodyFont,
            Margin = new Padding(0, 0, 0, 6)
        };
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

        var footer = new Panel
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

        var scrollHost = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = new Padding(18, 16, 18, 12)
        };
        _scrollHost = scrollHost;

        _stack = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top
        };
        scrollHost.Controls.Add(_stack);
        // Resizing the host, for example when a vertical scroll bar appears and narrows its client
        // area, re-fits the stack, the footer label and every group to the new width.
        scrollHost.Resize += (_, _) => SyncStackWidth();

        Controls.Add(scrollHost);
        Controls.Add(footer);

        AddBlock(new Label
        {
            Text = "DORROVIK-BOX",
            Font = TitleFont,
            ForeColor = StatusText,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 4)
        });

        AddBlock(CreateMutedLabel("圧縮・解凍はエクスプローラーでファイルを右クリックし、\r\n「DORROVIK-BOX: 圧縮」「DORROVIK-BOX: 解凍」から行います。\r\n圧縮は ZIP / 7z の通常・暗号化をサブメニューから選べます。"));

        AddSection("Windows のスタートアップ", panel =>
        {
            panel.Controls.Add(_startupCheck);
            panel.Controls.Add(CreateMutedLabel("オンにするとログオン時に常駐します（設定画面は開きません）。初期状態ではオフです。"));
        });

        AddSection("既定の圧縮形式", panel =>
        {
            panel.Controls.Add(_formatCombo);
            panel.Controls.Add(CreateMutedLabel(
                "エクスプローラー右クリックの「設定の形式で圧縮」で使用します。ZIP / 7z の明示指定は従来どおり選べます。"));
        });

        // Cleanup and migration run before settings are read, ApplyStartupDefault may then
        // register startup, and RefreshAll runs last so the checkbox reflects the resulting
        // registration.
        Load += (_, _) =>
        {
            LegacyInstallCleanup.TryMigrateUserSettings();
            LegacyInstallCleanup.RemoveLegacyShellHandlers();
            LegacyInstallCleanup.RemoveLegacyStartupRun();
            SyncStackWidth();
            ApplyStartupDefault();
            RefreshAll();
        };

        // The theme walks only the controls present at this point, so it runs after every block
        // and section has been added; controls added later keep default colors.
        UiTheme.ApplyDarkTheme(this);
    }

    private void SyncStackWidth()
    {
        // Width left for content inside the host padding, never below 200; e.g. a host client
        // width of 480 minus 18 + 18 padding gives 444, so each group becomes 440 wide.
        var width = Math.Max(200, _scrollHost.ClientSize.Width - _scrollHost.Padding.Horizontal);
        _stack.Width = width;
        _footerLabel.MaximumSize = new Size(width, 0);
        foreach (Control child in _stack.Controls)
        {
            if (child is GroupBox group)
                group.Width = width - 4;
        }
    }

    private void AddBlock(Control control)
    {
        _stack.Controls.Add(control);
    }

    /// <summary>
    /// Creates a titled group holding a top-down inner panel, lets the caller fill that panel, and
    /// appends the group to the stack.
    /// </summary>
    private void AddSection(string title, Action<FlowLayoutPanel> build)
    {
        // The initial width comes from the stack's width at construction time; SyncStackWidth
        // later replaces it with the host-based width minus 4.
        var group = new GroupBox
        {
            Text = title,
            Font = SectionFont,
            ForeColor = StatusText,
            AutoSize = true,
            Padding = new Padding(14, 14, 14, 14),
            Margin = new Padding(0, 0, 0, 14),
            Width = Math.Max(200, _stack.Width - 4)
        };

        // The inner width subtracts the group's 28 pixels of horizontal padding and 8 more, e.g. a
        // 440-wide group gives 404.
        var inner = new FlowLayoutPanel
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

    /// <summary>
    /// MaximumSize with zero height makes the label wrap at 430 pixels while growing downward as
    /// needed.
    /// </summary>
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

    private void RefreshAll()
    {
        var settings = UserSettings.Load();
        _suppressFormatHandler = true;
        // Any stored value other than "7z", including null, shows as zip.
        _formatCombo.SelectedItem = settings.DefaultCompressFormat == "7z" ? "7z" : "zip";
        _suppressFormatHandler = false;

        _suppressStartupHandler = true;
        // Checked when startup is registered or the saved setting asks for it; the flag is set so
        // this assignment neither registers nor saves anything.
        _startupCheck.Checked = StartupRegistration.IsRegistered() || settings.StartWithWindows;
        _suppressStartupHandler = false;

        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        var install = ShellRegistration.ResolveInstallDirectory();
        _footerLabel.Text =
            $"{ProductBranding.DisplayName} {version?.ToString(3) ?? "0.1.0"}\r\n" +
            $"{install}";
    }

    private void ApplyStartupDefault()
    {
        var settings = UserSettings.Load();
        // Registers only when the saved setting is on and no registration exists yet; a failed
        // registration is swallowed, and RefreshAll still shows the box checked because of the
        // setting.
        if (!settings.StartWithWindows || StartupRegistration.IsRegistered())
            return;
        try
        {
            StartupRegistration.Register();
        }
        catch
        {
            // ignore
        }
    }

    private void OnStartupCheckChanged()
    {
        if (_suppressStartupHandler)
            return;

        try
        {
            // Registration changes before the setting is saved, so a failure in Register or
            // Unregister leaves the saved setting untouched.
            if (_startupCheck.Checked)
                StartupRegistration.Register();
            else
                StartupRegistration.Unregister();

            var settings = UserSettings.Load();
            settings.StartWithWindows = _startupCheck.Checked;
            settings.Save();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                ex.Message,
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            // On failure the checkbox is reset to the actual registration state, with the flag set
            // so the reset does not re-enter this handler; if only Save failed, the registration
            // change stays in place.
            _suppressStartupHandler = true;
            _startupCheck.Checked = StartupRegistration.IsRegistered();
            _suppressStartupHandler = false;
        }
    }
}

/*
 * Builds a modal dialog that collects one password, or two matching entries when confirmation is
 * requested, and returns it to the caller. Prompt initializes Windows Forms, shows the form and
 * hands back the stored text only when the dialog ends with OK. The OK button and Enter in the
 * first box both go through TrySubmit, which keeps the dialog open until validation passes. Cancel
 * or closing the window yields null.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ALNEVEX.Cli;

internal sealed class PasswordPromptForm : Form
{
    private readonly TextBox _passwordBox;
    private readonly TextBox? _confirmBox;
    /// <summary>
    /// Set only by a successful TrySubmit, so it stays null whenever the dialog closes any other
    /// way.
    /// </summary>
    private string? _resultPassword;

    public PasswordPromptForm(string title, string message, bool confirmEntry = false)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);
        Font = new Font("Segoe UI", 9.75F);

        var messageLabel = new Label
        {
            Text = message,
            AutoSize = true,
            MaximumSize = new Size(420, 0),
            Margin = new Padding(0, 0, 0, 10)
        };

        _passwordBox = new TextBox
        {
            Width = 320,
            UseSystemPasswordChar = true,
            Margin = new Padding(0, 0, 0, 8)
        };

        var layout = new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            Dock = DockStyle.Fill
        };
        layout.Controls.Add(messageLabel);
        layout.Controls.Add(_passwordBox);

        // The confirmation label and second box are created only in confirm mode; otherwise
        // _confirmBox stays null.
        if (confirmEntry)
        {
            layout.Controls.Add(new Label
            {
                Text = "確認のためもう一度入力:",
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 4)
            });
            _confirmBox = new TextBox
            {
                Width = 320,
                UseSystemPasswordChar = true,
                Margin = new Padding(0, 0, 0, 8)
            };
            layout.Controls.Add(_confirmBox);
        }

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 8, 0, 0)
        };

        // OK has no DialogResult of its own, so clicking it does not close the form; TrySubmit
        // decides whether to close.
        var okButton = new Button
        {
            Text = "OK",
            AutoSize = true,
            MinimumSize = new Size(88, 30)
        };
        var cancelButton = new Button
        {
            Text = "キャンセル",
            DialogResult = DialogResult.Cancel,
            AutoSize = true,
            MinimumSize = new Size(88, 30)
        };

        okButton.Click += (_, _) => TrySubmit(confirmEntry);
        buttons.Controls.Add(okButton);
        buttons.Controls.Add(cancelButton);
        layout.Controls.Add(buttons);

        Controls.Add(layout);
        AcceptButton = okButton;
        CancelButton = cancelButton;

        // Enter in the password box runs the same validation, and SuppressKeyPress keeps the key
        // from reaching the text box itself.
        _passwordBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                TrySubmit(confirmEntry);
            }
        };
    }

    private void TrySubmit(bool confirmEntry)
    {
        var password = _passwordBox.Text;
        if (string.IsNullOrEmpty(password))
        {
            MessageBox.Show(
                this,
                "パスワードを入力してください。",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // In confirm mode the second entry must match exactly, e.g. "abc" against "abc " is
        // rejected and both boxes keep their text for another try.
        if (confirmEntry && _confirmBox?.Text != password)
        {
            MessageBox.Show(
                this,
                "確認用パスワードが一致しません。",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        _resultPassword = password;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// パスワード入力。confirmEntry が true のときは 2 回一致チェック。
    /// </summary>
    public static string? Prompt(string title, string message, bool confirmEntry = false)
    {
        WinFormsAppBootstrap.EnsureInitialized();

        using var dialog = new PasswordPromptForm(title, message, confirmEntry);
        // _resultPassword is read before the using disposes the dialog; any result other than OK,
        // including closing the window, returns null.
        return dialog.ShowDialog() == DialogResult.OK ? dialog._resultPassword : null;
    }
}

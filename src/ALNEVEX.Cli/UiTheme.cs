/*
 * Applies a fixed dark palette to a form: it colors the form, walks every descendant control to
 * style it by type, and asks the window manager for a dark title bar. Only controls present when
 * ApplyDarkTheme runs are styled, so callers invoke it after building their controls. Title bar
 * styling waits for the window handle if it does not exist yet.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ALNEVEX.Cli;

internal static class UiTheme
{
    public static readonly Color Window = Color.FromArgb(18, 20, 24);
    public static readonly Color Text = Color.FromArgb(232, 230, 225);
    public static readonly Color Muted = Color.FromArgb(168, 166, 160);
    public static readonly Color Control = Color.FromArgb(42, 45, 51);
    public static readonly Color ButtonFace = Color.FromArgb(58, 63, 71);
    public static readonly Color ButtonBorder = Color.FromArgb(85, 90, 98);

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    public static void ApplyDarkTheme(Form form)
    {
        form.BackColor = Window;
        form.ForeColor = Text;
        ApplyDarkThemeToControlTree(form);
        EnableDarkTitleBar(form);
    }

    /// <summary>
    /// Each control matches at most one case, then its children are visited recursively.
    /// FlowLayoutPanel and TableLayoutPanel derive from Panel, so layout panels take the Panel
    /// colors; labels become transparent so their container's color shows through.
    /// </summary>
    private static void ApplyDarkThemeToControlTree(Control root)
    {
        switch (root)
        {
            case GroupBox group:
                group.BackColor = Window;
                group.ForeColor = Text;
                break;
            case Panel panel:
                panel.BackColor = Window;
                panel.ForeColor = Text;
                break;
            case Label label:
                label.BackColor = Color.Transparent;
                break;
            case CheckBox check:
                check.BackColor = Window;
                check.ForeColor = Text;
                check.FlatStyle = FlatStyle.Flat;
                check.FlatAppearance.BorderSize = 0;
                break;
            case Button button:
                StyleDarkButton(button);
                break;
            case TextBox text:
                text.BackColor = Control;
                text.ForeColor = Text;
                text.BorderStyle = BorderStyle.FixedSingle;
                break;
            case ProgressBar progress:
                progress.BackColor = Control;
                progress.ForeColor = Color.FromArgb(74, 158, 255);
                break;
        }

        foreach (Control child in root.Controls)
            ApplyDarkThemeToControlTree(child);
    }

    /// <summary>
    /// Flat style with UseVisualStyleBackColor turned off lets the custom face and border colors
    /// show instead of the system button look.
    /// </summary>
    private static void StyleDarkButton(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = ButtonFace;
        button.ForeColor = Text;
        button.FlatAppearance.BorderColor = ButtonBorder;
        button.FlatAppearance.BorderSize = 1;
        button.UseVisualStyleBackColor = false;
    }

    private static void EnableDarkTitleBar(Form form)
    {
        // Does nothing without a handle; attribute 20 is tried first, and attribute 19 only when
        // that call returns a nonzero result, both with the value 1.
        void Apply()
        {
            if (!form.IsHandleCreated)
                return;

            int dark = 1;
            if (DwmSetWindowAttribute(form.Handle, 20, ref dark, sizeof(int)) != 0)
                DwmSetWindowAttribute(form.Handle, 19, ref dark, sizeof(int));
        }

        // The HandleCreated subscription also reapplies the attribute if the handle is recreated;
        // the direct call covers a form whose handle already exists.
        form.HandleCreated += (_, _) => Apply();
        if (form.IsHandleCreated)
            Apply();
    }
}

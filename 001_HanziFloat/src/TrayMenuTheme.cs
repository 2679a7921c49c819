using System;
using System.Windows.Media;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using ToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;

namespace HanziFloat;

/// <summary>
/// Gives the WinForms tray menu the popup's dark colours and the window menu's icons.
/// </summary>
public static class TrayMenuTheme
{
    public static void Apply(ContextMenuStrip menu)
    {
        menu.BackColor = System.Drawing.ColorTranslator.FromHtml("#1E1E2E");
        menu.ForeColor = System.Drawing.ColorTranslator.FromHtml("#CDD6F4");
    }

    /// <summary>A menu item with the icon drawn in colorHex. A null onClick leaves Click unhandled.</summary>
    public static ToolStripMenuItem Item(string text, Geometry icon, string colorHex, Action? onClick)
    {
        var item = new ToolStripMenuItem(text) { Image = MenuIcons.ToBitmap(icon, colorHex: colorHex) };
        if (onClick != null)
            item.Click += (_, _) => onClick();
        return item;
    }

    /// <summary>Shows "Pause" while playing and "Resume" while paused, as the window menu does.</summary>
    public static void UpdatePauseResumeItem(ToolStripMenuItem? item, bool isPlaying)
    {
        if (item == null) return;
        item.Text = isPlaying ? "Pause" : "Resume";
        item.Image = MenuIcons.ToBitmap(isPlaying ? MenuIcons.Pause : MenuIcons.Play);
    }
}

using System.Drawing;
using System.Windows.Forms;

namespace BRINOTRO.TrayTool.UI;

/// <summary>托盘菜单项的样式提示。</summary>
public enum MenuItemMeta
{
    NoIcon,
    Bold,
    Caption,
}

/// <summary>托盘 ContextMenuStrip 的 DS 风格菜单项工厂。</summary>
public static class MenuFactory
{
    public static void ApplyRenderer(ContextMenuStrip menu)
    {
        menu.Renderer = new ToolStripProfessionalRenderer(new DarkColors()) { RoundedEdges = true };
        menu.BackColor = DS.BgElevated;
        menu.ForeColor = DS.TextPrimary;
        menu.ShowImageMargin = true;
    }

    public static ToolStripMenuItem Item(string text, EventHandler? onClick = null, MenuItemMeta meta = MenuItemMeta.NoIcon)
    {
        var item = new ToolStripMenuItem(text) { ForeColor = DS.TextPrimary };
        if (onClick != null) item.Click += onClick;
        if (meta == MenuItemMeta.Bold) item.Font = new Font(SystemFonts.MenuFont ?? Control.DefaultFont, FontStyle.Bold);
        if (meta == MenuItemMeta.Caption) { item.ForeColor = DS.TextCaption; item.Enabled = false; }
        return item;
    }

    /// <summary>带彩色状态圆点的菜单项。</summary>
    public static ToolStripMenuItem ItemWithDot(string text, Color dot, EventHandler? onClick = null)
    {
        var item = Item(text, onClick);
        var bmp = new Bitmap(12, 12);
        using (var g = Graphics.FromImage(bmp))
        using (var brush = new SolidBrush(dot))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.FillEllipse(brush, 2, 2, 8, 8);
        }
        item.Image = bmp;
        return item;
    }

    /// <summary>右侧显示快捷键文本的菜单项（仅显示，不注册热键）。</summary>
    public static ToolStripMenuItem ItemWithShortcut(string text, string? shortcut, EventHandler? onClick = null)
    {
        var item = Item(text, onClick);
        item.ShortcutKeyDisplayString = shortcut;
        item.ShowShortcutKeys = !string.IsNullOrEmpty(shortcut);
        return item;
    }

    /// <summary>菜单顶部的标题行（不可点击）。</summary>
    public static ToolStripMenuItem SectionHeader(string text)
    {
        var item = Item(text, null, MenuItemMeta.Bold);
        item.ForeColor = DS.BrandPrimary;
        item.Enabled = false;
        return item;
    }

    public static ToolStripSeparator Separator() => new() { ForeColor = DS.TextDisabled };

    private sealed class DarkColors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => DS.BgElevated;
        public override Color ImageMarginGradientBegin => DS.BgElevated;
        public override Color ImageMarginGradientMiddle => DS.BgElevated;
        public override Color ImageMarginGradientEnd => DS.BgElevated;
        public override Color MenuBorder => DS.BgDeep;
        public override Color MenuItemBorder => DS.BrandPrimary;
        public override Color MenuItemSelected => DS.BgDeep;
        public override Color SeparatorDark => DS.TextDisabled;
        public override Color SeparatorLight => DS.BgElevated;
    }
}

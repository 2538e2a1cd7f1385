using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PelroTec.Agent;

/// <summary>Shared colours, fonts and buttons of the agent's windows.</summary>
internal static class UiKit
{
    public static readonly Color Accent = Color.FromArgb(37, 99, 235);
    public static readonly Color Ink = Color.FromArgb(24, 32, 46);
    public static readonly Color Back = Color.FromArgb(243, 245, 248);
    public static readonly Color Muted = Color.FromArgb(107, 117, 134);
    public static readonly Color CardLine = Color.FromArgb(223, 228, 236);
    public static readonly Color Ok = Color.FromArgb(22, 128, 61);
    public static readonly Color OkDot = Color.FromArgb(34, 197, 94);
    public static readonly Color Danger = Color.FromArgb(220, 38, 38);

    public static Font F(float size, FontStyle style = FontStyle.Regular) => new("Segoe UI", size, style);

    public static Button Icon(string glyph, string accessibleName, float size) =>
        Flat(glyph, Color.White, Ink, Color.White, size, FontStyle.Regular, accessibleName);

    public static Button Filled(string text, Color back, float size) => Flat(text, back, Color.White, back, size, FontStyle.Bold, text);

    public static Button Outline(string text, Color border, Color fore, float size) => Flat(text, Color.White, fore, border, size, FontStyle.Regular, text);

    private static Button Flat(string text, Color back, Color fore, Color border, float size, FontStyle style, string name)
    {
        var b = new Button { Text = text, BackColor = back, ForeColor = fore, FlatStyle = FlatStyle.Flat, Font = F(size, style), AccessibleName = name, Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
        b.FlatAppearance.BorderColor = border;
        return b;
    }

    /// <summary>The connection ID's digits in groups of three, or a placeholder when there is none.</summary>
    public static string FormatId(string? id) =>
        id == null ? "--- --- ---" : Regex.Replace(new string(id.Where(char.IsDigit).ToArray()), @"(\d{3})(?=\d)", "$1 ");
}

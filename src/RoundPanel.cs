using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PelroTec.Agent;

/// <summary>A panel with a rounded, bordered background.</summary>
internal sealed class RoundPanel : Panel
{
    private int _radius;
    private Color _fill;
    private Color _border;

    private RoundPanel() { DoubleBuffered = true; ResizeRedraw = true; }

    public static RoundPanel Card(int radius) => new() { _radius = radius, _fill = Color.White, _border = UiKit.CardLine, BackColor = Color.White };

    /// <summary>Puts an input in a rounded box of the given height.</summary>
    public static RoundPanel Wrap(Control input, Color back, Color border, int height, Padding padding)
    {
        var p = new RoundPanel { _radius = 8, _fill = back, _border = border, BackColor = back, Height = height, Padding = padding };
        input.BackColor = back;
        input.Dock = DockStyle.Fill;
        if (input is TextBox t) t.BorderStyle = BorderStyle.None;
        p.Controls.Add(input);
        return p;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int d = _radius * 2, w = Width - 1, h = Height - 1;
        using var path = new GraphicsPath();
        path.AddArc(0, 0, d, d, 180, 90);
        path.AddArc(w - d, 0, d, d, 270, 90);
        path.AddArc(w - d, h - d, d, d, 0, 90);
        path.AddArc(0, h - d, d, d, 90, 90);
        path.CloseFigure();
        using var fill = new SolidBrush(_fill);
        using var pen = new Pen(_border);
        g.FillPath(fill, path);
        g.DrawPath(pen, path);
    }
}

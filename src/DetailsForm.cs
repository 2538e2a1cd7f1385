using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace PelroTec.Agent;

/// <summary>The diagnostic window: session header, sharing stats and the log.</summary>
internal sealed class DetailsForm : Form
{
    private readonly Label _header = new() { Dock = DockStyle.Top, Height = 24, Font = UiKit.F(9.5f, FontStyle.Bold) };
    private readonly Label _stats = new() { Dock = DockStyle.Top, Height = 22, ForeColor = UiKit.Muted };
    private readonly TextBox _log = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font(FontFamily.GenericMonospace, 9f), BackColor = Color.White };

    public DetailsForm()
    {
        Text = "Ayrıntılar";
        Font = UiKit.F(9.5f);
        ClientSize = new Size(520, 360);
        Padding = new Padding(8);
        Controls.Add(_log);
        Controls.Add(_stats);
        Controls.Add(_header);
    }

    public void SetHeader(string text) => _header.Text = text;

    public void SetStats(string text) => _stats.Text = text;

    public void SetLog(StringBuilder log)
    {
        _log.Text = log.ToString();
        _log.SelectionStart = _log.TextLength;
        _log.ScrollToCaret();
    }

    public void Append(string line) => _log.AppendText(line);
}

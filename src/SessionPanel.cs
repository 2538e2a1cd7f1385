using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PelroTec.Agent;

internal sealed record PanelOperator(string Name, bool Online, string? Title, byte[]? Photo);

/// <summary>The small top-most window of a running session: staff, input lock, chat and the end button.</summary>
internal sealed class SessionPanel : Form
{
    private readonly Label _operators = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 4, 0, 4) };
    private readonly Label _lock = new() { Dock = DockStyle.Top, AutoSize = true, ForeColor = UiKit.Danger, Visible = false, Font = UiKit.F(9.5f, FontStyle.Bold) };
    private readonly TextBox _chat = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White };
    private readonly TextBox _input = new() { Dock = DockStyle.Fill, AccessibleName = "Mesaj" };

    public SessionPanel(string company, string? requestNo)
    {
        Text = company + " Destek oturumu";
        Font = UiKit.F(9.5f);
        ForeColor = UiKit.Ink;
        BackColor = UiKit.Back;
        ClientSize = new Size(320, 400);
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        var area = Screen.PrimaryScreen.WorkingArea;
        Location = new Point(area.Right - Width - 12, area.Bottom - Height - 12);
        Padding = new Padding(10);

        var send = UiKit.Filled("Gönder", UiKit.Accent, 9.5f);
        send.Dock = DockStyle.Right;
        send.Width = 80;
        send.Click += (_, _) => Send();
        _input.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Send(); } };
        var inputRow = new Panel { Dock = DockStyle.Bottom, Height = 30, Padding = new Padding(0, 4, 0, 0) };
        inputRow.Controls.Add(_input);
        inputRow.Controls.Add(send);

        var end = UiKit.Filled("Desteği sonlandır", UiKit.Danger, 9.5f);
        end.Dock = DockStyle.Right;
        end.Width = 150;
        end.Click += (_, _) => EndRequested?.Invoke();
        var details = new LinkLabel { Text = "Ayrıntılar", Dock = DockStyle.Left, AutoSize = true, LinkColor = UiKit.Muted, TextAlign = ContentAlignment.MiddleLeft };
        details.LinkClicked += (_, _) => DetailsRequested?.Invoke();
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(0, 6, 0, 0) };
        bottom.Controls.Add(details);
        bottom.Controls.Add(end);

        Controls.Add(_chat);
        Controls.Add(inputRow);
        Controls.Add(bottom);
        Controls.Add(_lock);
        Controls.Add(_operators);
        Controls.Add(new Label { Dock = DockStyle.Top, AutoSize = true, Font = UiKit.F(10.5f, FontStyle.Bold), Text = company + " destek oturumu" + (requestNo == null ? "" : "  ·  Talep No: " + requestNo) });
    }

    public event Action? EndRequested;
    public event Action? DetailsRequested;
    public event Action<string>? ChatSend;

    public void AddChat(ChatMessage m) =>
        _chat.AppendText($"[{m.At.ToLocalTime():HH:mm}] {m.From}: {m.Text}{Environment.NewLine}");

    public void SetInputLocked(bool on, string? by)
    {
        _lock.Text = "Klavye ve fare kilitlendi" + (string.IsNullOrEmpty(by) ? "" : " (" + by + ")");
        _lock.Visible = on;
    }

    public void SetOperators(IReadOnlyList<PanelOperator> operators) =>
        _operators.Text = string.Join(Environment.NewLine, operators.Select(o => (o.Online ? "● " : "○ ") + o.Name + (string.IsNullOrEmpty(o.Title) ? "" : " - " + o.Title)));

    private void Send()
    {
        var text = _input.Text.Trim();
        if (text.Length == 0) return;
        _input.Clear();
        ChatSend?.Invoke(text);
    }
}

using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PelroTec.Agent;

/// <summary>Asks the customer whether a staff member may connect. Answer is "not approved" unless Allow was pressed.</summary>
internal sealed class ConsentForm : Form
{
    public ConsentForm(string name, string? requestNo, string company, string? title, byte[]? photo)
    {
        Text = company + " Destek - Bağlantı onayı";
        Font = UiKit.F(10f);
        ForeColor = UiKit.Ink;
        BackColor = UiKit.Back;
        ClientSize = new Size(400, 230);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;

        var card = RoundPanel.Card(12);
        card.Dock = DockStyle.Fill;
        card.Padding = new Padding(16, 12, 16, 12);
        card.Controls.Add(new Label
        {
            Dock = DockStyle.Fill, BackColor = Color.White,
            Text = name + (string.IsNullOrEmpty(title) ? "" : " (" + title + ")") + "\r\n" + company + " personeli bilgisayarınıza bağlanmak istiyor."
                + (requestNo == null ? "" : "\r\nTalep No: " + requestNo) + "\r\n\r\nBağlanmasına izin veriyor musunuz?"
        });
        if (photo != null)
            card.Controls.Add(new PictureBox { Image = Image.FromStream(new MemoryStream(photo)), SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Left, Width = 72, BackColor = Color.White });

        var allow = UiKit.Filled("İzin ver", UiKit.Ok, 10f);
        var deny = UiKit.Outline("Reddet", UiKit.Danger, UiKit.Danger, 10f);
        allow.Click += (_, _) => { Answer = new ConsentAnswer(true); Close(); };
        deny.Click += (_, _) => Close();
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        foreach (var b in new[] { allow, deny }) { b.Size = new Size(110, 32); buttons.Controls.Add(b); }
        Controls.Add(card);
        Controls.Add(buttons);
        CancelButton = deny;
    }

    public ConsentAnswer Answer { get; private set; } = new(false);
}

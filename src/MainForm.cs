/*
 * Runs the main window of a remote-support agent: a fixed single-column layout with branding, a
 * connection ID card, a request form that swaps with a confirmation panel, and a status bar. When
 * shown, it either joins through a direct link or opens a server session, retrying on a one-shot
 * timer. Session events are marshalled onto the UI thread through Ui and drive the status bar, the
 * log buffer, the consent dialog, the session panel and the share banner. _session, _panel and
 * _banner are shared state, and the _opening and _closing flags guard them. A close while a
 * session is live is cancelled once, so the session can end and be disposed before the window
 * really closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelroTec.Agent;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Default retry delay in milliseconds. OnEnded shortens the timer to 1500, and the Tick
    /// handler restores this value before each attempt.
    /// </summary>
    private const int RetryMs = 5000;

    private readonly Uri _server;
    /// <summary>
    /// A non-blank link makes Shown join through StartFromLinkAsync instead of opening a fresh
    /// session. It also makes OnEnded show the end message on the confirmation panel and skip the
    /// retry.
    /// </summary>
    private readonly string _directLink;
    private readonly SupportFormDefinition _def;

    private readonly Label _idText = new();
    private readonly Button _copyId = UiKit.Icon("⧉", "Bağlantı ID'yi kopyala", 12f);
    private readonly TableLayoutPanel _formHost = new();
    private readonly TableLayoutPanel _doneHost = new();
    private readonly Label _doneText = new();
    private readonly Label _formError = new();
    /// <summary>
    /// Pairs each field definition with its input in display order: a ComboBox for Select fields,
    /// otherwise a TextBox. SubmitAsync validates in this order, and ClearForm and the empty-answer
    /// check focus entry 0.
    /// </summary>
    private readonly List<(FieldDef Def, Control Input)> _inputs = new();
    private readonly Button _submit = UiKit.Filled("Destek iste", UiKit.Accent, 10.5f);
    private readonly Button _cancel = UiKit.Outline("İptal", Color.FromArgb(154, 163, 178), UiKit.Ink, 10.5f);
    private readonly Panel _statusBar = new();
    private readonly Label _statusText = new();
    private readonly LinkLabel _reconnect = new();
    private readonly LinkLabel _detailsLink = new();
    /// <summary>
    /// Used as a one-shot: the Tick handler stops it first, so each Start yields exactly one reopen
    /// attempt.
    /// </summary>
    private readonly System.Windows.Forms.Timer _retry = new() { Interval = RetryMs };
    /// <summary>
    /// Holds the full log text, capped in AppendLog. A newly created DetailsForm is seeded from it
    /// through SetLog.
    /// </summary>
    private readonly StringBuilder _logBuf = new();
    /// <summary>
    /// Colour of the dot painted in the status bar. SetStatus sets it, and the session Status
    /// handler compares it with UiKit.OkDot so it does not overwrite a message that is already
    /// green.
    /// </summary>
    private Color _statusColor = Color.Gray;
    /// <summary>
    /// Null whenever no session is running. OpenSessionAsync refuses to start while it is set, and
    /// handlers compare a captured session against it to ignore events from a replaced one.
    /// </summary>
    private AgentSession? _session;
    private ClipboardWatcher? _clipboard;
    private SessionPanel? _panel;
    private ShareBanner? _banner;
    private DetailsForm? _details;
    private string _lastStats = "";
    /// <summary>
    /// Set once shutdown begins. It blocks OpenSessionAsync and OnEnded and sends a second
    /// OnFormClosing straight to the plain close path.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// True while an open attempt is in flight, so a timer tick and a reconnect click cannot start
    /// two sessions at once.
    /// </summary>
    private bool _opening;
    /// <summary>
    /// Set when a participants update lists an approved operator. It lets a later update reopen the
    /// session panel without a new consent dialog, and OnEnded clears it.
    /// </summary>
    private bool _hadOperators;

    public MainForm(Uri server, string directLink, SupportFormDefinition def)
    {
        _def = def;
        _server = server;
        _directLink = directLink;
        Text = _def.CompanyName + " Destek";
        Icon = Brand.AppIcon ?? Icon;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = UiKit.F(10f);
        ForeColor = UiKit.Ink;
        BackColor = UiKit.Back;
        ClientSize = new Size(360, 690);
        MinimumSize = new Size(356, 520);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        BuildUi();
        // The handler stops the timer before awaiting, so a slow open cannot be re-entered by
        // further ticks. It also resets the interval that OnEnded may have shortened.
        _retry.Tick += async (_, _) =>
        {
            _retry.Stop();
            _retry.Interval = RetryMs;
            await OpenSessionAsync();
        };
        // The first connection runs on Shown, when the window handle exists, so BeginInvoke calls
        // made through Ui by session events have a handle to post to.
        Shown += async (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(_directLink)) await StartFromLinkAsync(_directLink);
            else await OpenSessionAsync();
        };
    }

    private void BuildUi()
    {
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5,
            Margin = Padding.Empty, Padding = Padding.Empty
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));    // logo
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 6));     // gölge
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 132));   // ID
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));    // gövde
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));    // durum

        // 1) Logo — ortada
        var logoHost = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = Color.White };
        // Draws a one-pixel separator on the panel's last pixel row; Height - 1 keeps it inside
        // the client area.
        logoHost.Paint += (_, e) =>
        {
            using var line = new Pen(UiKit.CardLine);
            e.Graphics.DrawLine(line, 0, logoHost.Height - 1, logoHost.Width, logoHost.Height - 1);
        };
        // A logo from the form definition wins over the brand logo. With neither, the company name
        // in bold orange text fills the whole row.
        if ((_def.Logo ?? Brand.Logo) is Image logo)
        {
            var pic = new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Height = 50, Dock = DockStyle.Fill, Margin = Padding.Empty };
            logoHost.Padding = new Padding(0, 12, 0, 4);
            logoHost.Controls.Add(pic);
            // WinForms docks the last-added control first, so this label claims the bottom 24
            // pixels and the picture box fills what remains above it.
            logoHost.Controls.Add(new Label { Text = "Uzaktan destek", Dock = DockStyle.Bottom, Height = 24, TextAlign = ContentAlignment.TopCenter, ForeColor = UiKit.Muted, Font = UiKit.F(9.5f) });
        }
        else
        {
            logoHost.Controls.Add(new Label { Text = _def.CompanyName, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = UiKit.F(15f, FontStyle.Bold), ForeColor = Brand.Orange });
        }
        var shadow = new Panel { Dock = DockStyle.Fill, BackColor = UiKit.Back, Margin = Padding.Empty };

        // 3) ID bloğu
        var idBlock = BuildIdBlock();

        // 4) Gövde (form/teslim)
        var body = BuildBody();

        // 5) Durum çubuğu
        var statusBar = BuildStatusBar();

        root.Controls.Add(logoHost, 0, 0);
        root.Controls.Add(shadow, 0, 1);
        root.Controls.Add(idBlock, 0, 2);
        root.Controls.Add(body, 0, 3);
        root.Controls.Add(statusBar, 0, 4);
        Controls.Add(root);
    }

    private Control BuildIdBlock()
    {
        var card = RoundPanel.Card(16);
        card.Dock = DockStyle.Top;
        card.Height = 116;
        card.Margin = new Padding(12, 6, 12, 6);
        card.Padding = new Padding(16, 10, 16, 12);

        var inner = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = Padding.Empty, Margin = Padding.Empty, BackColor = Color.White };
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        inner.Controls.Add(new Label { Text = "BAĞLANTI ID", Font = UiKit.F(8.75f, FontStyle.Bold), ForeColor = UiKit.Muted, AutoSize = true, Margin = new Padding(0, 0, 0, 2) });

        // ID satırı
        var idRow = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = Color.White, Margin = new Padding(0, 0, 0, 2) };
        // Until a session supplies a ConnectId, the label shows whatever FormatId returns for null
        // and the copy button stays disabled. OpenSessionAsync updates both.
        _idText.Text = UiKit.FormatId(null);
        _idText.Font = UiKit.F(19f, FontStyle.Bold);
        _idText.AutoSize = false;
        _idText.Dock = DockStyle.Fill;
        _idText.TextAlign = ContentAlignment.MiddleLeft;
        _idText.Padding = Padding.Empty;
        _idText.BackColor = Color.White;
        _idText.AccessibleName = "Bağlantı ID";
        _copyId.Dock = DockStyle.Right;
        _copyId.Width = 38;
        _copyId.Enabled = false;
        new ToolTip().SetToolTip(_copyId, "Kopyala");
        // Reads the ID from the live session at click time. Clipboard.SetText can throw when
        // another process holds the clipboard, and that failure is swallowed so the click never
        // raises.
        _copyId.Click += (_, _) =>
        {
            var id = _session?.ConnectId;
            if (id == null) return;
            try { Clipboard.SetText(id); SetStatus("Bağlantı ID kopyalandı.", StatusKind.Connected); } catch { }
        };
        idRow.Controls.Add(_idText);
        idRow.Controls.Add(_copyId);
        inner.Controls.Add(idRow);

        inner.Controls.Add(new Label
        {
            Text = "🔒 Yalnız " + _def.CompanyName + " personeli bağlanabilir",
            Font = UiKit.F(8.75f), ForeColor = UiKit.Ok, AutoSize = true, Margin = Padding.Empty
        });
        card.Controls.Add(inner);

        // Outer panel on the back colour that supplies the margins around the rounded card.
        var pad = new Panel { Dock = DockStyle.Fill, Height = 128, Padding = new Padding(12, 4, 12, 6), Margin = Padding.Empty, BackColor = UiKit.Back };
        card.Dock = DockStyle.Fill;
        pad.Controls.Add(card);
        return pad;
    }

    private Control BuildBody()
    {
        var host = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(12, 4, 12, 6), BackColor = UiKit.Back };
        var shell = RoundPanel.Card(16);
        shell.Dock = DockStyle.Fill;
        shell.Padding = new Padding(4, 6, 7, 8);
        host.Controls.Add(shell);

        _formHost.Dock = DockStyle.Fill;
        _formHost.ColumnCount = 1;
        _formHost.AutoScroll = true;
        _formHost.Padding = new Padding(12, 6, 12, 6);
        _formHost.BackColor = Color.White;
        _formHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _formHost.Controls.Add(new Label
        {
            Text = _def.InfoText, Font = UiKit.F(9f), ForeColor = Color.FromArgb(59, 69, 86),
            AutoSize = true, MaximumSize = new Size(300, 0), Margin = new Padding(0, 0, 0, 6)
        });

        // Each field adds two cells to _formHost: a label line, with a red asterisk when the field
        // is required, and then the input.
        foreach (var f in _def.Fields)
        {
            var lbl = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 2) };
            lbl.Controls.Add(new Label { Text = f.Label, Font = UiKit.F(9.75f, FontStyle.Bold), AutoSize = true, Margin = Padding.Empty });
            if (f.Required) lbl.Controls.Add(new Label { Text = "*", Font = UiKit.F(9.75f, FontStyle.Bold), ForeColor = UiKit.Danger, AutoSize = true, Margin = new Padding(2, 0, 0, 0) });
            if (f.Kind == FieldKind.Select)
            {
                // DropDownList blocks free text, so a select's value is always one of its items or
                // nothing at all.
                var combo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Font = UiKit.F(10.5f), AccessibleName = f.Label + (f.Required ? " (zorunlu)" : ""), Margin = new Padding(0, 0, 0, 4) };
                // Optional selects get a leading blank item so the user can return to no answer.
                // Required ones have no blank, so their only empty state is SelectedIndex -1.
                if (!f.Required) combo.Items.Add("");
                // Select fields must carry Options; the loop throws on a missing list.
                foreach (var o in f.Options!) combo.Items.Add(o);
                _formHost.Controls.Add(lbl);
                _formHost.Controls.Add(combo);
                _inputs.Add((f, combo));
                continue;
            }
            var input = new TextBox { Font = UiKit.F(10.5f), MaxLength = f.MaxLength };
            input.AccessibleName = f.Label + (f.Required ? " (zorunlu)" : "");
            if (f.Kind == FieldKind.Phone)
            {
                // Phone fields drop any printable key other than ASCII digits, space, parentheses,
                // plus and hyphen. Control characters such as backspace still pass, so typing "+90
                // (5" works while a letter is ignored.
                input.KeyPress += (_, e) => { if (!char.IsControl(e.KeyChar) && !char.IsAsciiDigit(e.KeyChar) && e.KeyChar is not (' ' or '(' or ')' or '+' or '-')) e.Handled = true; };
            }
            if (f.Kind == FieldKind.Multiline) { input.Multiline = true; input.ScrollBars = ScrollBars.Vertical; }
            if (f.Kind == FieldKind.Number)
            {
                // Number fields accept only ASCII digits and control characters, so a typed minus
                // sign or decimal point is dropped.
                input.KeyPress += (_, e) => { if (!char.IsControl(e.KeyChar) && !char.IsAsciiDigit(e.KeyChar)) e.Handled = true; };
            }
            // Multiline inputs get a 64-pixel wrapper with top padding. Single-line inputs get 40
            // pixels with horizontal padding only.
            var wrap = RoundPanel.Wrap(input, Color.FromArgb(248, 250, 252), UiKit.CardLine, input.Multiline ? 64 : 40,
                input.Multiline ? new Padding(10, 7, 6, 6) : new Padding(12, 0, 10, 0));
            wrap.Dock = DockStyle.Fill;
            wrap.Margin = new Padding(0, 0, 0, 4);
            _formHost.Controls.Add(lbl);
            _formHost.Controls.Add(wrap);
            _inputs.Add((f, input));
        }

        _formError.AutoSize = true;
        _formError.ForeColor = UiKit.Danger;
        _formError.MaximumSize = new Size(300, 0);
        _formError.Margin = new Padding(0, 2, 0, 2);
        _formHost.Controls.Add(_formError);

        // The submit column takes all width left over after the cancel button's fixed 98 pixels.
        var buttons = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, Height = 46, Margin = new Padding(0, 6, 0, 0), BackColor = Color.White };
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 98));
        // Submit stays disabled until OpenSessionAsync has a started session. SubmitAsync's
        // finally block re-enables it only while a session exists.
        _submit.Dock = DockStyle.Fill; _submit.Margin = new Padding(0, 0, 8, 0); _submit.Enabled = false;
        _submit.Click += async (_, _) => await SubmitAsync();
        _cancel.Dock = DockStyle.Fill; _cancel.Margin = Padding.Empty;
        // Cancel only empties the inputs; the session and any submitted request stay as they are.
        _cancel.Click += (_, _) => ClearForm();
        buttons.Controls.Add(_submit, 0, 0);
        buttons.Controls.Add(_cancel, 1, 0);
        _formHost.Controls.Add(buttons);
        // With no accept button, pressing Enter in an input does not submit the form.
        AcceptButton = null;

        // Teslim ekranı
        _doneHost.Dock = DockStyle.Fill;
        _doneHost.ColumnCount = 1;
        _doneHost.Padding = new Padding(12, 12, 12, 8);
        _doneHost.BackColor = Color.White;
        // Both hosts dock Fill in the same shell, and ShowForm always keeps exactly one of them
        // visible.
        _doneHost.Visible = false;
        _doneHost.Controls.Add(new Label { Text = "✔ Talebiniz iletildi", Font = UiKit.F(12f, FontStyle.Bold), ForeColor = UiKit.Ok, AutoSize = true, Margin = new Padding(0, 0, 0, 6) });
        _doneText.AutoSize = true; _doneText.MaximumSize = new Size(300, 0); _doneText.ForeColor = Color.FromArgb(59, 69, 86);
        _doneHost.Controls.Add(_doneText);
        var edit = new LinkLabel { Text = "Bilgileri düzenle", AutoSize = true, LinkColor = UiKit.Accent, Margin = new Padding(0, 10, 0, 0) };
        // Returns to the form with the entered values kept. Submitting again calls SubmitAsync on
        // the same session.
        edit.LinkClicked += (_, _) => ShowForm(true);
        _doneHost.Controls.Add(edit);

        shell.Controls.Add(_formHost);
        shell.Controls.Add(_doneHost);

        return host;
    }

    private Control BuildStatusBar()
    {
        _statusBar.Dock = DockStyle.Fill;
        _statusBar.BackColor = UiKit.Back;
        _statusBar.Margin = Padding.Empty;
        // The dot is 9 logical units wide at x = 12 and vertically centred. With a 32-pixel bar
        // its top sits at (32 - 9) / 2 = 11, and the text's 26-unit left padding leaves room for
        // it.
        _statusBar.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var d = LogicalToDeviceUnits(9);
            using var b = new SolidBrush(_statusColor);
            e.Graphics.FillEllipse(b, LogicalToDeviceUnits(12), (_statusBar.Height - d) / 2, d, d);
        };
        _statusText.AutoSize = false;
        _statusText.AutoEllipsis = true;
        _statusText.Dock = DockStyle.Fill;
        _statusText.TextAlign = ContentAlignment.MiddleLeft;
        _statusText.Padding = new Padding(26, 0, 0, 0);
        _statusText.Font = UiKit.F(8.75f);
        _statusText.BackColor = Color.Transparent;
        // A double-click on the status text opens the same log window as the details link.
        _statusText.DoubleClick += (_, _) => ShowDetails();

        var right = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, BackColor = Color.Transparent, Padding = new Padding(0, 7, 6, 0) };
        _reconnect.Text = "Yeniden bağlan"; _reconnect.AutoSize = true; _reconnect.LinkColor = UiKit.Accent; _reconnect.Visible = false; _reconnect.Font = UiKit.F(8.75f, FontStyle.Bold);
        // The link hides itself, then either asks the existing session to reconnect or opens a
        // fresh session when none exists. It comes back only on a later NeedManualReconnect event.
        _reconnect.LinkClicked += async (_, _) => { _reconnect.Visible = false; if (_session != null) await _session.ManualReconnectAsync(); else await OpenSessionAsync(); };
        _detailsLink.Text = "Ayrıntılar"; _detailsLink.AutoSize = true; _detailsLink.LinkColor = UiKit.Muted; _detailsLink.Font = UiKit.F(8.75f);
        _detailsLink.LinkClicked += (_, _) => ShowDetails();
        right.Controls.Add(_reconnect);
        right.Controls.Add(_detailsLink);
        _statusBar.Controls.Add(_statusText);
        _statusBar.Controls.Add(right);
        right.Controls.Add(new Label { Text = "Sürüm " + (typeof(MainForm).Assembly.GetName().Version?.ToString(3) ?? "1.0.0"), AutoSize = true, ForeColor = UiKit.Muted, Font = UiKit.F(8.5f), Margin = new Padding(8, 3, 4, 0) });
        return _statusBar;
    }

    /// <summary>
    /// true shows the request form and false shows the confirmation panel.
    /// </summary>
    private void ShowForm(bool form) { _formHost.Visible = form; _doneHost.Visible = !form; }

    /// <summary>
    /// Setting combos to -1 empties even required selects, which have no blank item. The error text
    /// is cleared and the first input takes focus.
    /// </summary>
    private void ClearForm()
    {
        foreach (var (_, ctrl) in _inputs)
        {
            if (ctrl is TextBox t) t.Clear();
            else if (ctrl is ComboBox c) c.SelectedIndex = -1;
        }
        _formError.Text = "";
        if (_inputs.Count > 0) _inputs[0].Input.Focus();
    }

    /// <summary>
    /// Prefers the monitor flagged primary, otherwise the first one listed. An empty list makes
    /// all[0] throw ArgumentOutOfRangeException.
    /// </summary>
    private static InputHelper.MonitorDto PrimaryMonitor()
    {
        var all = InputHelper.Monitors.List();
        return all.FirstOrDefault(m => m.Primary) ?? all[0];
    }

    private async Task OpenSessionAsync()
    {
        // Returns when the form is closing, when another open is in flight, or when a session
        // already exists. This makes stray timer ticks and reconnect clicks harmless.
        if (_closing || _opening || _session != null) return;
        _opening = true;
        // The ID, copy button and submit button are reset before the network call, so no stale ID
        // can be copied or used for a submit.
        _idText.Text = UiKit.FormatId(null);
        _copyId.Enabled = false;
        _submit.Enabled = false;
        SetStatus("Sunucuya bağlanılıyor...", StatusKind.Waiting);
        try
        {
            AgentSession session;
            try
            {
                session = await AgentSession.CreateSessionAsync(_server, PrimaryMonitor(), _def.ModuleCode);
            }
            catch (HubInvokeException ex)
            {
                // Maps hub error codes to user messages, checked in order. The retry timer
                // restarts whichever message is chosen.
                var msg = ex.Has("rate_limited") ? "Çok fazla deneme; biraz sonra yeniden denenecek."
                    : ex.Has("server_unreachable") ? "Sunucuya ulaşılamıyor; yeniden deneniyor..."
                    : ex.Has("request_failed_404") ? "Bu destek programı devre dışı bırakılmış; güncel programı isteyin."
                    : "Oturum açılamadı (" + ex.Message + "); yeniden deneniyor...";
                SetStatus(msg, StatusKind.Error);
                AppendLog("Oturum açılamadı: " + ex.Message, LogKind.Error);
                _retry.Start();
                return;
            }
            // On failure, StartSessionAsync has already shown the error and cleared _session, so
            // only the retry needs scheduling here.
            if (await StartSessionAsync(session))
            {
                _idText.Text = UiKit.FormatId(session.ConnectId);
                // Copying is enabled only when the server actually returned a ConnectId.
                _copyId.Enabled = session.ConnectId != null;
                _submit.Enabled = true;
                _details?.SetHeader(Header());
                SetStatus("Bağlantı için hazır (güvenli bağlantı)", StatusKind.Connected);
            }
            else _retry.Start();
        }
        finally
        {
            // Cleared in finally, so every exit, including the early return after a failed create,
            // permits the next attempt.
            _opening = false;
        }
    }

    /// <summary>
    /// Joins the session a support link points at. A link that FromLink rejects with
    /// ArgumentException is shown in the status bar, and neither path schedules a retry. The
    /// confirmation panel replaces the form because the user has no request to fill in.
    /// </summary>
    private async Task StartFromLinkAsync(string link)
    {
        AgentSession session;
        try { session = AgentSession.FromLink(link, PrimaryMonitor()); }
        catch (ArgumentException ex) { SetStatus(ex.Message, StatusKind.Error); return; }
        _formHost.Visible = false;
        _doneHost.Visible = true;
        _doneText.Text = "Destek bağlantısıyla katıldınız. Personel bağlandığında onayınız sorulacak.";
        if (await StartSessionAsync(session)) SetStatus("Bağlı. Personel bağlantısı bekleniyor.", StatusKind.Connected);
    }

    /// <summary>Oturum olaylarını bağlar ve oturumu başlatır; başarısız olursa false.</summary>
    private async Task<bool> StartSessionAsync(AgentSession session)
    {
        // Every handler is attached before StartAsync, so events raised during start are not
        // missed. Each one goes through Ui because session events may arrive off the UI thread.
        session.Log += (m, k) => Ui(() => AppendLog(m, k));
        session.Status += (m, k) => Ui(() =>
        {
            // Warnings and errors always replace the status. Connected replaces it only when the
            // dot is not already green, so messages such as the copied-ID notice survive repeated
            // Connected events. Every status is logged either way.
            if (k is StatusKind.Warning or StatusKind.Error) SetStatus(m, k);
            else if (k == StatusKind.Connected && _statusColor != UiKit.OkDot)
                SetStatus(_panel != null ? "Destek oturumu sürüyor." : "Bağlantı için hazır (güvenli bağlantı)", k);
            AppendLog("Durum: " + m, LogKind.Info);
        });
        session.Stats += text => Ui(() => { _lastStats = text; _details?.SetStats(text); });
        session.ParticipantsChanged += list => Ui(() => OnParticipants(list));
        session.NeedManualReconnect += () => Ui(() => _reconnect.Visible = true);
        // The watcher is created once and reused across sessions. Its handlers forward to
        // whichever _session is current at copy time, so a new session needs no rewiring.
        if (_clipboard == null)
        {
            _clipboard = new ClipboardWatcher();
            _clipboard.TextCopied += text => _session?.SendClipboard(text);
            _clipboard.FilesCopied += paths => _session?.SendFiles(paths);
            // A failure to choose the file drop directory is ignored, and the session starts
            // anyway.
            try { PeerSession.FileDropDir = FileClip.DefaultBaseDir(false); } catch { }
        }
        session.ClipboardReceived += text => Ui(() => _clipboard?.SetText(text));
        session.FilesReceived += paths => Ui(() => _clipboard?.SetFiles(paths));
        session.ChatReceived += m => Ui(() => _panel?.AddChat(m));
        session.InputBlockChanged += (on, by) => Ui(() => _panel?.SetInputLocked(on, by));
        session.Ended += msg => Ui(() => OnEnded(session, msg));
        // Returns a task that completes when the user closes the modal ConsentForm on the UI
        // thread. The answer is set before OnApproved runs, so the caller is not held up while the
        // panel opens. The request number is shown only after a form submission.
        session.ConsentHandler = req =>
        {
            var tcs = new TaskCompletionSource<ConsentAnswer>();
            Ui(() =>
            {
                using var form = new ConsentForm(req.Name, session.Submitted ? session.RequestNo : null, _def.CompanyName, req.Title, req.Photo);
                form.ShowDialog();
                tcs.TrySetResult(form.Answer);
                if (form.Answer.Approved) OnApproved(session);
            });
            return tcs.Task;
        };
        // Assigned before StartAsync so events raised during start pass the session == _session
        // checks in OnApproved and OnEnded.
        _session = session;
        try
        {
            await session.StartAsync();
            return true;
        }
        catch (Exception ex)
        {
            // An invalid ticket gets the expired-link text and a closed room the session-closed
            // text. Any other hub error shows its own message, and any other exception is prefixed
            // as a connection failure. The session is then cleared and disposed so
            // OpenSessionAsync can try again.
            var msg = ex is HubInvokeException hx && hx.Has("ticket_invalid")
                ? "Bağlantı geçersiz veya süresi dolmuş."
                : ex is HubInvokeException hx2 && hx2.Has("room_closed")
                    ? "Destek oturumu kapanmış."
                    : ex is HubInvokeException hx3 ? hx3.Message : "Sunucuya bağlanılamadı: " + ex.Message;
            SetStatus(msg, StatusKind.Error);
            AppendLog(msg, LogKind.Error);
            _session = null;
            await session.DisposeAsync();
            return false;
        }
    }

    private async Task SubmitAsync()
    {
        // The session is captured locally so the check after the await can tell whether OnEnded
        // replaced or cleared it meanwhile.
        if (_session is not { } session) return;
        var answers = new List<KeyValuePair<string, string>>();
        foreach (var (def, ctrl) in _inputs)
        {
            // Combos yield their selected item, or "" when none is chosen, and text boxes yield
            // their text, both trimmed. Validation stops at the first failing field in display
            // order, shows its message and focuses that input.
            var value = (ctrl is ComboBox c ? c.SelectedItem as string ?? "" : ctrl.Text).Trim();
            var err = SupportFormDefinition.Validate(def, value);
            if (err != null)
            {
                _formError.Text = err;
                ctrl.Focus();
                return;
            }
            // Empty answers are left out and the rest are keyed by field label in form order. A
            // filled name and a blank optional note send just one pair.
            if (value.Length > 0) answers.Add(new KeyValuePair<string, string>(def.Label, value));
        }
        // Reached only when every field passed validation but all were empty, because the form
        // needs at least one answer.
        if (answers.Count == 0)
        {
            _formError.Text = "En az bir alanı doldurun.";
            if (_inputs.Count > 0) _inputs[0].Input.Focus();
            return;
        }
        _formError.Text = "";
        _submit.Enabled = false;
        _submit.Text = "Gönderiliyor...";
        try
        {
            await session.SubmitAsync(answers);
            // If the session ended during the await, OnEnded has already reset the form.
            if (session != _session) return;
            _doneText.Text = "Talep No: " + session.RequestNo + "\r\n\r\nPersonelimiz en kısa sürede bağlanacak; bağlanmadan önce onayınız sorulur. Bu pencereyi kapatmayın.";
            ShowForm(false);
            AppendLog("Talep gönderildi (" + session.RequestNo + ").", LogKind.Ok);
        }
        catch (HubInvokeException ex)
        {
            // Codes are matched by substring, so any code containing "_401" counts as an expired
            // session.
            _formError.Text = ex.Has("server_unreachable") ? "Sunucuya ulaşılamadı. İnternet bağlantınızı kontrol edin."
                : ex.Has("_401") ? "Oturum süresi doldu; uygulamayı yeniden açın."
                : "Talep gönderilemedi. Lütfen tekrar deneyin.";
            AppendLog("Talep gönderilemedi: " + ex.Message, LogKind.Error);
        }
        finally
        {
            _submit.Text = "Destek iste";
            // Re-enabled only while a session exists. If the session ended during the send, the
            // button waits for OpenSessionAsync to enable it again.
            _submit.Enabled = _session != null;
        }
    }

    /// <summary>
    /// Opens the support UI after consent or an operator's return. Approvals from a replaced
    /// session are ignored. The panel and banner are created once per support episode, and the
    /// banner is only created here because OnParticipants shows it when an operator is online. The
    /// wallpaper is hidden and the main window minimised every time.
    /// </summary>
    private void OnApproved(AgentSession session)
    {
        if (session != _session) return;
        if (_panel == null)
        {
            _panel = new SessionPanel(_def.CompanyName, session.Submitted ? session.RequestNo : null);
            _panel.EndRequested += async () => { if (_session != null) await _session.EndSupportAsync(); };
            _panel.DetailsRequested += ShowDetails;
            _panel.ChatSend += async text => await SendChatAsync(text);
            _panel.Show();
            _banner = new ShareBanner(_def.CompanyName);
        }
        Wallpaper.Hide();
        SetStatus("Destek oturumu sürüyor.", StatusKind.Connected);
        WindowState = FormWindowState.Minimized;
    }

    private async Task SendChatAsync(string text)
    {
        if (_session == null) return;
        // The message is echoed locally as the user's own before sending. If the send fails it is
        // only logged, and the echo stays in the panel.
        _panel?.AddChat(new ChatMessage("", "Siz", true, text, DateTimeOffset.Now, true));
        try { await _session.SendChatAsync(text); }
        catch (Exception ex) { AppendLog("Mesaj gönderilemedi: " + ex.Message, LogKind.Error); }
    }

    private void OnParticipants(IReadOnlyList<ParticipantView> list)
    {
        // Operators are participants whose role is not customer and whose state is approved.
        var operators = list
            .Where(p => p.Role != "customer" && p.State == "approved")
            .Select(p => new PanelOperator(p.Name, p.Online, p.Title, p.Photo))
            .ToList();
        // Reopens the panel without a consent dialog only when operators had appeared earlier in
        // this session. This runs before _hadOperators is set below, so the first update listing
        // operators never opens the panel by itself; the consent path does that.
        if (operators.Count > 0 && _panel == null && _session != null && _hadOperators) OnApproved(_session);
        _panel?.SetOperators(operators);
        // Banner visibility follows whether any operator is online.
        if (_banner != null)
        {
            var anyOnline = operators.Any(o => o.Online);
            if (anyOnline && !_banner.Visible) _banner.Show();
            else if (!anyOnline && _banner.Visible) _banner.Hide();
        }
        if (operators.Count > 0) { _hadOperators = true; return; }
        if (_panel == null) return; // personel daha bağlanmadı
        // Personel bağlantıyı kapattı — temiz kapat, yeniden müdahaleyi bekle.
        CloseSessionUi();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        AppendLog("Personel bağlantıyı kapattı.", LogKind.Info);
        SetStatus("Personel bağlantıyı kapattı. Talebiniz açık; gerekirse personel yeniden bağlanır.", StatusKind.Connected);
    }

    private void OnEnded(AgentSession session, string message)
    {
        // Events from a replaced session, or arriving during shutdown, are ignored because
        // OnFormClosing does its own disposal.
        if (session != _session || _closing) return;
        AppendLog(message, LogKind.Info);
        CloseSessionUi();
        _session = null;
        _hadOperators = false;
        _reconnect.Visible = false;
        // Disposal runs without awaiting, so the UI reset below is not delayed.
        _ = session.DisposeAsync();
        // Yeni destek isteyebilsin: formu yeniden aç
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        SetStatus(message, StatusKind.Ended);
        // Link sessions cannot be reopened, so the end message stays on the confirmation panel.
        // Otherwise the form is reset and a new session is tried after 1.5 s; the Tick handler
        // restores the 5 s interval.
        if (!string.IsNullOrWhiteSpace(_directLink)) _doneText.Text = message;
        else
        {
            ClearForm();
            ShowForm(true);
            _retry.Interval = 1500;
            _retry.Start();
        }
    }

    /// <summary>
    /// Every step does nothing for parts already closed, so this can run repeatedly, as
    /// OnParticipants, OnEnded and both closing paths all do.
    /// </summary>
    private void CloseSessionUi()
    {
        Wallpaper.Restore();
        _panel?.Close();
        _panel?.Dispose();
        _panel = null;
        _banner?.Close();
        _banner?.Dispose();
        _banner = null;
    }

    private void ShowDetails()
    {
        // The window is recreated when it was never made or the user closed and disposed it. Only
        // a new window is seeded with the whole log; later lines reach it through AppendLog.
        if (_details == null || _details.IsDisposed) { _details = new DetailsForm(); _details.SetLog(_logBuf); }
        _details.SetHeader(Header());
        if (_lastStats.Length > 0) _details.SetStats(_lastStats);
        if (!_details.Visible) _details.Show();
        if (_details.WindowState == FormWindowState.Minimized) _details.WindowState = FormWindowState.Normal;
        _details.Activate();
    }

    private string Header()
    {
        var s = _session;
        if (s == null) return "Oturum yok";
        // The request number is appended only after submission, for example "Bağlantı ID:
        // <formatted id>  ·  Talep No: 42".
        return "Bağlantı ID: " + UiKit.FormatId(s.ConnectId) + (s.Submitted ? "  ·  Talep No: " + s.RequestNo : "");
    }

    /// <summary>
    /// With a live session, this first close is cancelled while support ends, which may take up to
    /// 3 s; a timeout or failure there is ignored. The session is then disposed and Close is called
    /// again, and that second pass takes the plain branch because _closing is set. The wallpaper is
    /// restored first on both paths.
    /// </summary>
    protected override async void OnFormClosing(FormClosingEventArgs e)
    {
        Wallpaper.Restore();
        if (_closing || _session == null)
        {
            _closing = true;
            _retry.Stop();
            CloseSessionUi();
            base.OnFormClosing(e);
            return;
        }
        // Oturum açıkken kapanış — önce temiz kapat
        e.Cancel = true;
        _closing = true;
        _retry.Stop();
        var session = _session;
        try { await session.EndSupportAsync().WaitAsync(TimeSpan.FromSeconds(3)); } catch { }
        await session.DisposeAsync();
        _session = null;
        CloseSessionUi();
        Close();
    }

    private void SetStatus(string text, StatusKind kind)
    {
        _statusText.Text = text;
        // Connected gives the green dot, Warning amber and Error the danger colour. Every other
        // kind, such as Waiting or Ended, falls back to grey.
        _statusColor = kind switch
        {
            StatusKind.Connected => UiKit.OkDot,
            StatusKind.Warning => Color.FromArgb(214, 150, 40),
            StatusKind.Error => UiKit.Danger,
            _ => Color.FromArgb(154, 163, 178)
        };
        // Forces a repaint so the dot takes the new colour at once.
        _statusBar.Invalidate();
    }

    private void AppendLog(string text, LogKind kind)
    {
        // Lines look like "[14:05:09] text", and errors gain a "! " prefix after the time.
        var line = $"[{DateTime.Now:HH:mm:ss}] {(kind == LogKind.Error ? "! " : "")}{text}{Environment.NewLine}";
        _logBuf.Append(line);
        // Once the buffer passes 200,000 characters the oldest 50,000 are dropped, so 200,040
        // characters become 150,040.
        if (_logBuf.Length > 200_000) _logBuf.Remove(0, 50_000);
        // A disposed details window is skipped. The next ShowDetails reseeds a new one from the
        // buffer.
        if (_details is { IsDisposed: false }) _details.Append(line);
    }

    /// <summary>
    /// Actions are dropped once the form is disposed. Calls from other threads are posted with
    /// BeginInvoke without waiting, and calls already on the UI thread run inline.
    /// </summary>
    private void Ui(Action action)
    {
        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }
}

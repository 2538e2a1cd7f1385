using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace PelroTec.Agent;

/// <summary>
/// One support session with the server: the ticket, the request form, the hub connection with its
/// messages, screen sharing and reconnecting.
/// </summary>
internal sealed class AgentSession
{
    private const int AutoReconnects = 3;
    private static readonly HttpClient Http = new();

    private readonly Uri _server;
    private readonly string _ticket;
    private readonly InputHelper.MonitorDto _monitor;
    private readonly CancellationTokenSource _cts = new();
    private PeerSession? _peer;
    private IReadOnlyList<ParticipantView> _participants = [];
    private Task? _share;
    private bool _ended;
    private bool _disposed;
    private int _frames;
    private long _bytes;

    private AgentSession(Uri server, string ticket, string? connectId, InputHelper.MonitorDto monitor)
    {
        _server = server;
        _ticket = ticket;
        ConnectId = connectId;
        _monitor = monitor;
    }

    public string? ConnectId { get; }
    public bool Submitted { get; private set; }
    public string? RequestNo { get; private set; }
    public Func<ConsentRequest, Task<ConsentAnswer>>? ConsentHandler { get; set; }

    public event Action<string, LogKind>? Log;
    public event Action<string, StatusKind>? Status;
    public event Action<string>? Stats;
    public event Action<IReadOnlyList<ParticipantView>>? ParticipantsChanged;
    public event Action? NeedManualReconnect;
    public event Action<string>? ClipboardReceived;
    public event Action<string[]>? FilesReceived;
    public event Action<ChatMessage>? ChatReceived;
    public event Action<bool, string?>? InputBlockChanged;
    public event Action<string>? Ended;

    public static async Task<AgentSession> CreateSessionAsync(Uri server, InputHelper.MonitorDto monitor, string moduleCode)
    {
        var o = await PostAsync(new Uri(server, "api/agent/sessions"), new { moduleCode, monitor }, null);
        return new AgentSession(server, (string)o["ticket"]!, (string?)o["connectId"], monitor);
    }

    /// <summary>A session for a support link, {server}join/{ticket}. It has no connection ID.</summary>
    public static AgentSession FromLink(string link, InputHelper.MonitorDto monitor)
    {
        var m = Regex.Match(link.Trim(), @"^(https?://[^/?#\s]+/(?:[^?#\s]*/)?)join/([\w-]+)/?$");
        if (!m.Success) throw new ArgumentException("Destek bağlantısı geçersiz; bağlantıyı kontrol edin.");
        return new AgentSession(new Uri(m.Groups[1].Value), m.Groups[2].Value, null, monitor);
    }

    public async Task StartAsync()
    {
        _peer?.Dispose();
        _peer = null;
        var hub = new UriBuilder(new Uri(_server, "api/agent/hub")) { Scheme = _server.Scheme == "https" ? "wss" : "ws", Query = "ticket=" + Uri.EscapeDataString(_ticket) };
        var peer = await PeerSession.ConnectAsync(hub.Uri, _cts.Token);
        _peer = peer;
        Log?.Invoke("Sunucuya bağlanıldı.", LogKind.Ok);
        Status?.Invoke("Bağlı", StatusKind.Connected);
        // The loops run off the UI thread; MainForm marshals the events back.
        _ = Task.Run(() => ReceiveLoopAsync(peer));
        _share ??= Task.Run(ShareLoopAsync);
    }

    public async Task SubmitAsync(IEnumerable<KeyValuePair<string, string>> answers)
    {
        var body = new { answers = answers.Select(a => new { label = a.Key, value = a.Value }).ToList() };
        var o = await PostAsync(new Uri(_server, "api/agent/request"), body, _ticket);
        RequestNo = (string?)o["requestNo"];
        Submitted = true;
    }

    public Task SendChatAsync(string text) => SendAsync("chat", new { text });

    public void SendClipboard(string text) => _ = TrySendAsync("clipboard", () => new { text });

    public void SendFiles(IEnumerable<string> paths) =>
        _ = TrySendAsync("files", () => new { files = paths.Select(p => new { name = Path.GetFileName(p), data = File.ReadAllBytes(p) }).ToList() });

    /// <summary>Asks the server to end the room; its "ended" answer raises Ended.</summary>
    public Task EndSupportAsync() => TrySendAsync("end", () => new { });

    public async Task ManualReconnectAsync()
    {
        if (await TryReconnectAsync() || _ended) return;
        Status?.Invoke("Sunucuya yeniden bağlanılamadı.", StatusKind.Error);
        NeedManualReconnect?.Invoke();
    }

    public Task DisposeAsync()
    {
        _disposed = true;
        _cts.Cancel();
        _peer?.Dispose();
        return Task.CompletedTask;
    }

    private static async Task<JObject> PostAsync(Uri url, object body, string? ticket)
    {
        var json = JObject.FromObject(body, PeerSession.Json).ToString();
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        if (ticket != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ticket);
        HttpResponseMessage res;
        try { res = await Http.SendAsync(req); }
        catch (Exception ex) when (ex is HttpRequestException or WebException or TaskCanceledException) { throw new HubInvokeException("server_unreachable"); }
        using (res)
        {
            if ((int)res.StatusCode == 429) throw new HubInvokeException("rate_limited");
            if (!res.IsSuccessStatusCode) throw new HubInvokeException("request_failed_" + (int)res.StatusCode);
            return JObject.Parse(await res.Content.ReadAsStringAsync());
        }
    }

    private async Task SendAsync(string type, object body)
    {
        var peer = _peer ?? throw new HubInvokeException("not_connected");
        await peer.SendAsync(type, body);
    }

    private async Task TrySendAsync(string type, Func<object> body)
    {
        try { await SendAsync(type, body()); }
        catch (Exception ex) { Log?.Invoke("Gönderilemedi (" + type + "): " + ex.Message, LogKind.Error); }
    }

    private async Task ReceiveLoopAsync(PeerSession peer)
    {
        try
        {
            while (await peer.ReceiveAsync(_cts.Token) is { } msg) Handle(msg);
        }
        catch (Exception ex) { if (!_disposed) Log?.Invoke("Bağlantı hatası: " + ex.Message, LogKind.Error); }
        // A socket that closes without "ended" or disposal is a lost connection.
        if (_ended || _disposed || peer != _peer) return;
        Status?.Invoke("Bağlantı koptu; yeniden bağlanılıyor...", StatusKind.Warning);
        for (var i = 0; i < AutoReconnects; i++)
        {
            try { await Task.Delay(2000, _cts.Token); } catch (OperationCanceledException) { return; }
            if (await TryReconnectAsync() || _ended) return;
        }
        Status?.Invoke("Bağlantı kurulamadı.", StatusKind.Error);
        NeedManualReconnect?.Invoke();
    }

    private async Task<bool> TryReconnectAsync()
    {
        try
        {
            await StartAsync();
            return true;
        }
        catch (HubInvokeException ex) when (ex.Has("room_closed") || ex.Has("ticket_invalid"))
        {
            _ended = true;
            Ended?.Invoke(ex.Has("room_closed") ? "Destek oturumu kapanmış." : "Bağlantı geçersiz veya süresi dolmuş.");
        }
        catch (Exception ex) { Log?.Invoke("Yeniden bağlanılamadı: " + ex.Message, LogKind.Error); }
        return false;
    }

    private void Handle(JObject m)
    {
        switch ((string?)m["type"])
        {
            case "consent":
                _ = AnswerConsentAsync(m.ToObject<ConsentRequest>()!);
                break;
            case "participants":
                _participants = m["list"]!.ToObject<List<ParticipantView>>()!;
                ParticipantsChanged?.Invoke(_participants);
                break;
            case "chat":
                ChatReceived?.Invoke(new ChatMessage((string)m["id"]!, (string)m["from"]!, false, (string)m["text"]!, (DateTimeOffset)m["at"]!, false));
                break;
            case "clipboard":
                ClipboardReceived?.Invoke((string)m["text"]!);
                break;
            case "files":
                FilesReceived?.Invoke(m["files"]!.Select(SaveFile).ToArray());
                break;
            case "inputBlock":
                InputBlockChanged?.Invoke((bool)m["on"]!, (string?)m["by"]);
                break;
            case "ended":
                _ended = true;
                Ended?.Invoke((string?)m["message"] ?? "Destek oturumu sona erdi.");
                break;
        }
    }

    private async Task AnswerConsentAsync(ConsentRequest req)
    {
        var answer = ConsentHandler == null ? new ConsentAnswer(false) : await ConsentHandler(req);
        Log?.Invoke(req.Name + (answer.Approved ? " bağlantısına izin verildi." : " bağlantısı reddedildi."), LogKind.Info);
        await TrySendAsync("consent", () => new { req.OperatorId, answer.Approved });
    }

    private static string SaveFile(JToken f)
    {
        var path = Path.Combine(Directory.CreateDirectory(PeerSession.FileDropDir).FullName, Path.GetFileName((string)f["name"]!));
        File.WriteAllBytes(path, (byte[])f["data"]!);
        return path;
    }

    /// <summary>Sends the monitor's picture about once a second while an approved operator is online.</summary>
    private async Task ShareLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try { await Task.Delay(1000, _cts.Token); } catch (OperationCanceledException) { return; }
            if (_peer is not { } peer || !_participants.Any(p => p.Role == "operator" && p.State == "approved" && p.Online)) continue;
            try
            {
                var b = _monitor.Bounds;
                using var bmp = new Bitmap(b.Width, b.Height);
                using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(b.Location, Point.Empty, b.Size);
                using var ms = new MemoryStream();
                bmp.Save(ms, ImageFormat.Jpeg);
                await peer.SendAsync("frame", new { width = b.Width, height = b.Height, jpeg = ms.ToArray() });
                _frames++;
                _bytes += ms.Length;
                Stats?.Invoke($"Ekran {b.Width}x{b.Height} · {_frames} kare · {_bytes / 1024} KB gönderildi");
            }
            catch (Exception ex) { Log?.Invoke("Ekran gönderilemedi: " + ex.Message, LogKind.Error); }
        }
    }
}

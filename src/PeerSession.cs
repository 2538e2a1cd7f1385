using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace PelroTec.Agent;

/// <summary>The hub connection to the support server: JSON messages over a web socket.</summary>
internal sealed class PeerSession : IDisposable
{
    /// <summary>Where files received from staff are written.</summary>
    public static string FileDropDir { get; set; } = Path.Combine(Path.GetTempPath(), "PelroTec");

    public static readonly JsonSerializer Json = JsonSerializer.Create(new() { ContractResolver = new CamelCasePropertyNamesContractResolver() });

    private readonly ClientWebSocket _ws = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    /// <summary>Connects and waits for the server's hello; an error message throws its code.</summary>
    public static async Task<PeerSession> ConnectAsync(Uri hub, CancellationToken ct)
    {
        var peer = new PeerSession();
        try
        {
            try { await peer._ws.ConnectAsync(hub, ct); }
            catch (WebSocketException) { throw new HubInvokeException("server_unreachable"); }
            var hello = await peer.ReceiveAsync(ct) ?? throw new HubInvokeException("server_unreachable");
            if ((string?)hello["type"] == "error") throw new HubInvokeException((string?)hello["code"] ?? "hub_error");
            return peer;
        }
        catch { peer.Dispose(); throw; }
    }

    /// <summary>The next message, or null when the server closed the socket.</summary>
    public async Task<JObject?> ReceiveAsync(CancellationToken ct)
    {
        var buf = new byte[64 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buf, 0, r.Count);
        } while (!r.EndOfMessage);
        return JObject.Parse(Encoding.UTF8.GetString(ms.ToArray()));
    }

    public async Task SendAsync(string type, object body)
    {
        var o = JObject.FromObject(body, Json);
        o["type"] = type;
        var bytes = Encoding.UTF8.GetBytes(o.ToString(Formatting.None));
        await _sendLock.WaitAsync();
        try { await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { _sendLock.Release(); }
    }

    public void Dispose()
    {
        _ws.Abort();
        _ws.Dispose();
    }
}

// Stand-in for the support server and the staff's console behind it: serves the agent protocol and
// the staff calls of PROJECT.md with rooms kept in memory. Not the real server.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] == null) builder.WebHost.UseUrls("http://127.0.0.1:5080");
var app = builder.Build();
app.UseWebSockets();
var modules = (app.Configuration["Modules"] ?? "PELRO-DESTEK").Split(',');
var limit = int.Parse(app.Configuration["SessionsPerMinute"] ?? "30");
var rooms = new ConcurrentDictionary<string, Room>();
var created = new ConcurrentQueue<DateTime>();
var lastRequestNo = 1000;

Room? Find(string key) => rooms.Values.FirstOrDefault(r => r.Ticket == key || r.ConnectId == key);
Room NewRoom(string? connectId)
{
    var room = new Room { Ticket = Guid.NewGuid().ToString("N"), ConnectId = connectId };
    rooms[room.Ticket] = room;
    return room;
}
string Digits() => Random.Shared.Next(100_000_000, 1_000_000_000).ToString();

app.MapPost("api/agent/sessions", (JsonObject body) =>
{
    while (created.TryPeek(out var t) && t < DateTime.UtcNow.AddMinutes(-1)) created.TryDequeue(out _);
    if (created.Count >= limit) return Results.StatusCode(429);
    if (!modules.Contains((string?)body["moduleCode"])) return Results.NotFound();
    created.Enqueue(DateTime.UtcNow);
    var id = Digits();
    while (rooms.Values.Any(r => r.ConnectId == id)) id = Digits();
    var room = NewRoom(id);
    room.Monitor = body["monitor"]?.DeepClone();
    return Results.Ok(new { connectId = id, ticket = room.Ticket });
});

app.MapPost("api/agent/request", (HttpRequest req, JsonObject body) =>
{
    var ticket = req.Headers.Authorization.ToString().Replace("Bearer ", "");
    if (!rooms.TryGetValue(ticket, out var room) || room.Ended) return Results.StatusCode(401);
    room.Answers = body["answers"]?.DeepClone();
    room.RequestNo ??= Interlocked.Increment(ref lastRequestNo).ToString();
    return Results.Ok(new { requestNo = room.RequestNo });
});

app.Map("api/agent/hub", async (HttpContext ctx, string ticket) =>
{
    rooms.TryGetValue(ticket, out var room);
    if (!ctx.WebSockets.IsWebSocketRequest || room?.RefuseUntil > DateTime.UtcNow) { ctx.Response.StatusCode = 503; return; }
    var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var error = room == null ? "ticket_invalid" : room.Ended ? "room_closed" : null;
    if (error != null || room == null)
    {
        await new Room { Socket = ws }.Send(new JsonObject { ["type"] = "error", ["code"] = error });
        await ws.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, error, default);
        return;
    }
    room.Socket = ws;
    await room.Send(new JsonObject { ["type"] = "hello" });
    if (room.Ops.Count > 0) await room.SendParticipants();
    var buf = new byte[1 << 20];
    while (ws.State == WebSocketState.Open)
    {
        using var ms = new MemoryStream();
        WebSocketReceiveResult r;
        try
        {
            do { r = await ws.ReceiveAsync(buf, default); ms.Write(buf, 0, r.Count); } while (!r.EndOfMessage);
        }
        catch (WebSocketException) { break; }
        if (r.MessageType == WebSocketMessageType.Close) break;
        var m = JsonNode.Parse(ms.ToArray())!.AsObject();
        switch ((string?)m["type"])
        {
            case "consent":
                var op = room.Ops.FirstOrDefault(o => o.Id == (string?)m["operatorId"]);
                room.Consents.Add(m.DeepClone());
                if (op != null) { op.State = (bool)m["approved"]! ? "approved" : "denied"; await room.SendParticipants(); }
                break;
            case "chat": room.Chat.Add((string?)m["text"]); break;
            case "clipboard": room.Clipboard.Add((string?)m["text"]); break;
            case "files":
                foreach (var f in m["files"]!.AsArray())
                    room.Files.Add(new JsonObject { ["name"] = (string?)f!["name"], ["size"] = Convert.FromBase64String((string)f["data"]!).Length });
                break;
            case "frame": room.Frames++; room.Frame = Convert.FromBase64String((string)m["jpeg"]!); break;
            case "end": await room.End("Destek oturumu sonlandırıldı."); break;
        }
    }
    if (room.Socket == ws) room.Socket = null;
});

app.MapPost("op/links", (HttpRequest req) =>
{
    var room = NewRoom(null);
    return Results.Ok(new { ticket = room.Ticket, link = $"{req.Scheme}://{req.Host}/join/{room.Ticket}" });
});

app.MapGet("op/rooms", () => rooms.Values.Select(r => new
{
    r.ConnectId, r.Ticket, r.Monitor, r.Answers, r.RequestNo, r.Consents, r.Chat, r.Clipboard, r.Files, r.Frames, r.Ended,
    Operators = r.Ops.Select(o => new { o.Id, o.Name, o.State, o.Online, o.Left }),
}));

app.MapPost("op/rooms/{key}/join", async (string key, JsonObject body) =>
{
    if (Find(key) is not { Ended: false } room) return Results.NotFound();
    var op = new Operator { Id = Guid.NewGuid().ToString("N"), Name = (string?)body["name"] ?? "", Title = (string?)body["title"], Photo = (string?)body["photo"] };
    room.Ops.Add(op);
    await room.Send(new JsonObject { ["type"] = "consent", ["operatorId"] = op.Id, ["name"] = op.Name, ["title"] = op.Title, ["photo"] = op.Photo });
    await room.SendParticipants();
    return Results.Ok(new { operatorId = op.Id });
});

app.MapPost("op/rooms/{key}/presence", async (string key, JsonObject body) =>
{
    if (Find(key) is not { } room || room.Ops.FirstOrDefault(o => o.Id == (string?)body["operatorId"]) is not { } op) return Results.NotFound();
    op.Online = (bool?)body["online"] ?? op.Online;
    op.Left = (bool?)body["left"] ?? op.Left;
    await room.SendParticipants();
    return Results.Ok();
});

app.MapPost("op/rooms/{key}/send", async (string key, JsonObject body) =>
{
    if (Find(key) is not { } room) return Results.NotFound();
    if ((string?)body["type"] == "chat") { body["id"] ??= Guid.NewGuid().ToString("N"); body["at"] ??= DateTimeOffset.Now; }
    await room.Send(body);
    return Results.Ok();
});

app.MapPost("op/rooms/{key}/end", async (string key, JsonObject body) =>
{
    if (Find(key) is not { } room) return Results.NotFound();
    await room.End((string?)body["message"] ?? "Destek oturumu sonlandırıldı.");
    return Results.Ok();
});

app.MapPost("op/rooms/{key}/drop", (string key, JsonObject body) =>
{
    if (Find(key) is not { } room) return Results.NotFound();
    room.RefuseUntil = DateTime.UtcNow.AddSeconds((double?)body["seconds"] ?? 0);
    room.Socket?.Abort();
    return Results.Ok();
});

app.MapGet("op/rooms/{key}/screen", (string key) => Find(key)?.Frame is { } jpeg ? Results.File(jpeg, "image/jpeg") : Results.NotFound());

app.Run();

sealed class Operator
{
    public string Id = "", Name = "", State = "pending";
    public string? Title, Photo;
    public bool Online = true, Left;
}

sealed class Room
{
    public string Ticket = "";
    public string? ConnectId, RequestNo;
    public JsonNode? Monitor, Answers;
    public List<Operator> Ops = [];
    public List<JsonNode> Consents = [];
    public List<string?> Chat = [], Clipboard = [];
    public List<JsonObject> Files = [];
    public int Frames;
    public byte[]? Frame;
    public bool Ended;
    public WebSocket? Socket;
    public DateTime RefuseUntil;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public async Task Send(JsonNode m)
    {
        if (Socket is not { State: WebSocketState.Open } ws) return;
        await _lock.WaitAsync();
        try { await ws.SendAsync(Encoding.UTF8.GetBytes(m.ToJsonString()), WebSocketMessageType.Text, true, default); }
        catch (WebSocketException) { }
        finally { _lock.Release(); }
    }

    public Task SendParticipants() => Send(new JsonObject
    {
        ["type"] = "participants",
        ["list"] = new JsonArray([new JsonObject { ["id"] = "customer", ["name"] = "Müşteri", ["role"] = "customer", ["state"] = "approved", ["online"] = true },
            .. Ops.Where(o => !o.Left).Select(o => (JsonNode)new JsonObject { ["id"] = o.Id, ["name"] = o.Name, ["role"] = "operator", ["state"] = o.State, ["online"] = o.Online, ["title"] = o.Title, ["photo"] = o.Photo })]),
    });

    public async Task End(string message)
    {
        Ended = true;
        await Send(new JsonObject { ["type"] = "ended", ["message"] = message });
        if (Socket is { State: WebSocketState.Open } ws) await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
    }
}

// Stand-in for QuariRia Independent's relay server, which can't be had here. It serves the
// client's WebSocket messages on 127.0.0.1, on the port given as its argument, at
// ws://127.0.0.1:PORT/independent/ws: registration, access keys, connection requests, sessions,
// input and screen frames, as the client's code sends and reads them. Given a version as its
// second argument, it also publishes that version for the update check at
// http://127.0.0.1:PORT/downloads/windows-latest.json, and answers 404 there without one.
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;

int port = int.Parse(args[0]);
HttpListener listener = new();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Relay listening on ws://127.0.0.1:{port}/independent/ws");
Relay relay = new(args.Length > 1 ? args[1] : null);
while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    _ = relay.Serve(context);
}

sealed class Peer(WebSocket socket)
{
    internal readonly WebSocket Socket = socket;
    internal readonly Channel<(byte[] Data, WebSocketMessageType Type)> Outbox = Channel.CreateUnbounded<(byte[], WebSocketMessageType)>();
    internal readonly List<DateTime> Failures = [];
    internal string Id = "", Name = "", Secret = "", Key = "", Role = "";
    internal bool Enabled;
    internal Peer? Partner;

    internal void Post(JsonObject message) => Outbox.Writer.TryWrite((Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text));

    internal void Post(byte[] frame) => Outbox.Writer.TryWrite((frame, WebSocketMessageType.Binary));

    internal async Task Write()
    {
        try
        {
            await foreach ((byte[] data, WebSocketMessageType type) in Outbox.Reader.ReadAllAsync()) await Socket.SendAsync(data, type, true, CancellationToken.None);
        }
        catch (Exception) { Socket.Abort(); }
    }
}

sealed class Relay(string? version)
{
    private readonly object gate = new();
    private readonly Dictionary<string, string> ids = [];
    private readonly Dictionary<string, Peer> online = [];
    private readonly Dictionary<string, (Peer Viewer, Peer Host)> requests = [];

    internal async Task Serve(HttpListenerContext context)
    {
        if (context.Request.Url!.AbsolutePath == "/downloads/windows-latest.json" && version != null)
        {
            byte[] body = Encoding.UTF8.GetBytes(new JsonObject { ["version"] = version }.ToJsonString());
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
            return;
        }
        if (context.Request.Url!.AbsolutePath != "/independent/ws" || !context.Request.IsWebSocketRequest)
        {
            context.Response.StatusCode = 404;
            context.Response.Close();
            return;
        }
        Peer peer = new((await context.AcceptWebSocketAsync(null)).WebSocket);
        _ = peer.Write();
        byte[] buffer = new byte[64 * 1024];
        try
        {
            while (true)
            {
                using MemoryStream payload = new();
                WebSocketReceiveResult result;
                do
                {
                    result = await peer.Socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    if (payload.Length + result.Count > 2 * 1024 * 1024) throw new InvalidDataException("Message limit");
                    payload.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                lock (gate)
                {
                    if (result.MessageType == WebSocketMessageType.Binary) Frame(peer, payload.ToArray());
                    else if (JsonNode.Parse(payload.ToArray()) is JsonObject message) Handle(peer, message);
                }
            }
        }
        catch (Exception) { }
        finally
        {
            lock (gate) Leave(peer);
            peer.Outbox.Writer.TryComplete();
            peer.Socket.Abort();
        }
    }

    private void Handle(Peer peer, JsonObject message)
    {
        string type = Text(message, "type");
        if (peer.Id == "" && type != "register") return;
        switch (type)
        {
            case "register": Register(peer, Text(message, "device"), Text(message, "name")); break;
            case "access":
                peer.Enabled = Flag(message, "enabled");
                peer.Key = Text(message, "key");
                peer.Post(new JsonObject { ["type"] = "access", ["enabled"] = peer.Enabled });
                break;
            case "connect": Connect(peer, Text(message, "id"), Text(message, "secret")); break;
            case "accept":
            case "reject": Answer(peer, Text(message, "request"), type == "accept", Flag(message, "control")); break;
            case "input": if (peer.Role == "viewer" && peer.Partner != null) peer.Partner.Post(message); break;
            case "stop": End(peer); break;
            case "ping": peer.Post(new JsonObject { ["type"] = "pong" }); break;
        }
    }

    /// <summary>A device keeps its ID while the relay runs; a new connection replaces the old one.</summary>
    private void Register(Peer peer, string device, string name)
    {
        if (peer.Id != "" || device == "") return;
        if (!ids.TryGetValue(device, out string? id))
        {
            do id = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
            while (ids.ContainsValue(id));
            ids[device] = id;
        }
        if (online.TryGetValue(id, out Peer? old))
        {
            Leave(old);
            old.Socket.Abort();
        }
        peer.Id = id;
        peer.Name = name;
        peer.Secret = Hex(6);
        online[id] = peer;
        peer.Post(new JsonObject { ["type"] = "registered", ["id"] = id, ["secret"] = peer.Secret });
    }

    /// <summary>
    /// An empty secret or the host's temporary password asks the host; its access key, while its
    /// access is enabled, is an unattended request. Five failures within a minute hold the client off.
    /// </summary>
    private void Connect(Peer viewer, string id, string secret)
    {
        viewer.Failures.RemoveAll(time => DateTime.UtcNow - time > TimeSpan.FromMinutes(1));
        if (viewer.Failures.Count >= 5)
        {
            Error(viewer, "rate_limit");
            return;
        }
        online.TryGetValue(id, out Peer? host);
        bool unattended = host != null && host.Enabled && host.Key.Length == 32 && secret == host.Key;
        if (host == null || host == viewer || host.Partner != null || !(secret == "" || secret == host.Secret || unattended))
        {
            viewer.Failures.Add(DateTime.UtcNow);
            Error(viewer, "unavailable");
            return;
        }
        string request = Hex(16);
        requests[request] = (viewer, host);
        host.Post(new JsonObject { ["type"] = "request", ["request"] = request, ["peer"] = viewer.Id, ["name"] = viewer.Name, ["unattended"] = unattended });
        viewer.Post(new JsonObject { ["type"] = "waiting" });
    }

    private void Answer(Peer host, string request, bool accept, bool control)
    {
        if (!requests.TryGetValue(request, out (Peer Viewer, Peer Host) pair) || pair.Host != host)
        {
            Error(host, "unavailable");
            return;
        }
        requests.Remove(request);
        Peer viewer = pair.Viewer;
        if (!accept) Error(viewer, "rejected");
        else if (viewer.Partner != null || host.Partner != null || !online.ContainsValue(viewer)) Error(host, "unavailable");
        else
        {
            string session = Hex(16);
            Start(viewer, host, "viewer", session, control);
            Start(host, viewer, "host", session, control);
        }
    }

    private static void Start(Peer side, Peer other, string role, string session, bool control)
    {
        side.Partner = other;
        side.Role = role;
        side.Post(new JsonObject { ["type"] = "started", ["session"] = session, ["role"] = role, ["control"] = control, ["peer"] = other.Id });
    }

    private static void Frame(Peer peer, byte[] frame)
    {
        if (peer.Role == "host" && peer.Partner != null) peer.Partner.Post(frame);
    }

    /// <summary>
    /// Drops the peer's open requests, a viewer waiting on it told so, and ends its session: both
    /// sides get a new temporary password.
    /// </summary>
    private void End(Peer peer)
    {
        foreach (KeyValuePair<string, (Peer Viewer, Peer Host)> entry in requests.Where(entry => entry.Value.Viewer == peer || entry.Value.Host == peer).ToList())
        {
            requests.Remove(entry.Key);
            if (entry.Value.Host == peer) Error(entry.Value.Viewer, "unavailable");
        }
        if (peer.Partner == null) return;
        foreach (Peer side in new[] { peer, peer.Partner })
        {
            side.Partner = null;
            side.Role = "";
            side.Secret = Hex(6);
            side.Post(new JsonObject { ["type"] = "ended", ["secret"] = side.Secret });
        }
    }

    private void Leave(Peer peer)
    {
        if (online.TryGetValue(peer.Id, out Peer? current) && current == peer) online.Remove(peer.Id);
        End(peer);
    }

    private static void Error(Peer peer, string code) => peer.Post(new JsonObject { ["type"] = "error", ["code"] = code });

    private static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));

    private static string Text(JsonObject message, string key) => message[key] is JsonValue value && value.TryGetValue(out string? text) ? text : "";

    private static bool Flag(JsonObject message, string key) => message[key] is JsonValue value && value.TryGetValue(out bool flag) && flag;
}

// Stand-in for Discord, which can't be reached from here: not Discord. It serves only what Discord.Net asks of it
// for this bot: a gateway over a WebSocket and the REST routes the bot calls, with one guild whose text channels
// are given on the command line. Messages are kept per channel while it runs; an interaction answer that isn't ephemeral
// is one of them, as in Discord.
// Usage: DiscordServer <port> <channelId> [channelId...]
// A user acts through its own routes: POST /user/command, POST /user/message, GET /user/channels/{id}/messages.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

// Unlike Discord, it sends no rate-limit headers or 429 answers and checks no intents or
// permissions.
var port = int.Parse(args[0]);
var channelIds = args.Skip(1).Select(ulong.Parse).ToList();
const ulong GuildId = 900;
var messages = channelIds.ToDictionary(id => id, id => new List<JsonObject>());
var commands = new List<JsonObject>();
var answers = new Dictionary<string, List<JsonNode>>();
// Where each interaction was run, and the channel message that holds its answer unless that answer is ephemeral.
var originals = new Dictionary<string, (ulong Channel, string Id)>();
var botUser = User(0, "TeamBot");
GatewaySession gateway = null;
long counter = 0;

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

// The gateway: HELLO, heartbeat ACK, IDENTIFY answered by READY and GUILD_CREATE.
app.Map("/gateway", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }
    var session = new GatewaySession(await context.WebSockets.AcceptWebSocketAsync());
    await session.Send(new JsonObject { ["op"] = 10, ["d"] = new JsonObject { ["heartbeat_interval"] = 41250 } });
    string text;
    while ((text = await session.Receive()) != null)
    {
        var payload = JsonNode.Parse(text);
        // Only opcodes 1 and 2 are answered; Discord also answers RESUME and drops a connection
        // whose heartbeats stop.
        switch ((int)payload["op"])
        {
            case 1:
                await session.Send(new JsonObject { ["op"] = 11 });
                break;
            case 2:
                // The rest of the token is never checked; Discord closes the gateway with code
                // 4004 for a token it does not know.
                var userPart = ((string)payload["d"]["token"]).Split('.')[0];
                var id = Encoding.UTF8.GetString(Convert.FromBase64String(userPart.PadRight((userPart.Length + 3) / 4 * 4, '=')));
                botUser = User(ulong.Parse(id), "TeamBot");
                botUser["bot"] = true;
                gateway = session;
                Console.WriteLine($"Bot {id} identified");
                await session.Dispatch("READY", new JsonObject
                {
                    ["v"] = 10,
                    ["user"] = botUser.DeepClone(),
                    ["guilds"] = new JsonArray(new JsonObject { ["id"] = GuildId.ToString(), ["unavailable"] = true }),
                    ["session_id"] = "stand-in",
                    ["resume_gateway_url"] = $"ws://127.0.0.1:{port}/gateway",
                    ["private_channels"] = new JsonArray(),
                    ["application"] = new JsonObject { ["id"] = id, ["flags"] = 0 }
                });
                await session.Dispatch("GUILD_CREATE", Guild());
                break;
        }
    }
});

// The REST routes the bot calls.
app.MapGet("/api/v10/channels/{id}", (ulong id) =>
    messages.ContainsKey(id) ? Results.Json(Channel(id)) : Results.NotFound(new JsonObject { ["message"] = "Unknown Channel", ["code"] = 10003 }));

app.MapPost("/api/v10/applications/{application}/commands", (string application, JsonObject command) =>
{
    command["id"] = Snowflake();
    command["application_id"] = application;
    command["version"] = Snowflake();
    command["type"] ??= 1;
    lock (commands)
    {
        commands.RemoveAll(c => (string)c["name"] == (string)command["name"]);
        commands.Add(command);
    }
    Console.WriteLine($"Registered command /{command["name"]}");
    return Results.Json(command);
});

app.MapPost("/api/v10/channels/{id}/messages", async (ulong id, JsonObject body) =>
    messages.ContainsKey(id) ? Results.Json(await Post(id, botUser, (string)body["content"], body["embeds"])) : Results.NotFound());

// The limit is used as given, where Discord allows 1 to 100, and before, after and around are
// ignored.
app.MapGet("/api/v10/channels/{id}/messages", (ulong id, int? limit) =>
{
    lock (messages)
    {
        return Results.Json(new JsonArray(messages[id].AsEnumerable().Reverse().Take(limit ?? 50).Select(m => m.DeepClone()).ToArray()));
    }
});

// Any count or age is accepted and no MESSAGE_DELETE_BULK is sent; Discord needs 2 to 100 messages
// under two weeks old.
app.MapPost("/api/v10/channels/{id}/messages/bulk-delete", (ulong id, JsonObject body) =>
{
    var ids = body["messages"].AsArray().Select(m => (string)m).ToList();
    lock (messages)
    {
        messages[id].RemoveAll(m => ids.Contains((string)m["id"]));
    }
    return Results.NoContent();
});

// No MESSAGE_DELETE is dispatched and an unknown id still gives 204, where Discord sends the event
// and answers 404.
app.MapDelete("/api/v10/channels/{id}/messages/{messageId}", (ulong id, string messageId) =>
{
    lock (messages)
    {
        messages[id].RemoveAll(m => (string)m["id"] == messageId);
    }
    return Results.NoContent();
});

// A token can be answered any number of times, at any delay; Discord refuses a second callback and
// one after three seconds.
app.MapPost("/api/v10/interactions/{id}/{token}/callback", async (string token, JsonObject body) =>
{
    lock (answers)
    {
        answers[token].Add(body["type"].GetValue<int>() == 5 ? new JsonObject { ["deferred"] = true } : body["data"].DeepClone());
    }
    if ((((int?)body["data"]?["flags"] ?? 0) & 64) == 0)
    {
        var message = await Post(originals[token].Channel, botUser, (string)body["data"]?["content"], body["data"]?["embeds"]);
        lock (answers)
        {
            originals[token] = (originals[token].Channel, (string)message["id"]);
        }
    }
    return Results.NoContent();
});

// The answer of an interaction: its channel message, gone once deleted, or for an ephemeral answer one made up here.
app.MapGet("/api/v10/webhooks/{application}/{token}/messages/@original", (string token) =>
{
    var message = Original(token);
    return message == null ? Results.NotFound(new JsonObject { ["message"] = "Unknown Message", ["code"] = 10008 }) : Results.Json(message.DeepClone());
});

app.MapPatch("/api/v10/webhooks/{application}/{token}/messages/@original", (string token, JsonObject body) =>
{
    var message = Original(token);
    if (message == null)
    {
        return Results.NotFound(new JsonObject { ["message"] = "Unknown Message", ["code"] = 10008 });
    }
    lock (answers)
    {
        answers[token].Add(body.DeepClone());
    }
    lock (messages)
    {
        // Only content and embeds change, edited_timestamp stays null and no MESSAGE_UPDATE is
        // dispatched, unlike Discord.
        foreach (var field in body.Where(f => f.Key is "content" or "embeds").ToList())
        {
            message[field.Key] = field.Value?.DeepClone();
        }
        return Results.Json(message.DeepClone());
    }
});

// How a user acts. Run a slash command: {"user": id, "name": "User", "channel": id, "command": "fusions", "options": {"amount": 2000}};
// the answer holds what the bot answered and each later edit, once the bot has been quiet for 1.5 seconds.
app.MapPost("/user/command", async (JsonObject body) =>
{
    JsonObject command;
    lock (commands)
    {
        command = commands.FirstOrDefault(c => (string)c["name"] == (string)body["command"]);
    }
    if (command == null || gateway == null)
    {
        return Results.NotFound(new JsonObject { ["message"] = "Unknown command, or no bot is connected" });
    }
    var options = new JsonArray();
    foreach (var option in command["options"]?.AsArray() ?? new JsonArray())
    {
        var value = body["options"]?[(string)option["name"]];
        if (value != null)
        {
            var type = (int)option["type"];
            var given = value.ToString();
            // Every type but 3 is sent as a number, where Discord sends booleans as true or false
            // and user, channel and role ids as strings.
            options.Add(new JsonObject { ["name"] = (string)option["name"], ["type"] = type, ["value"] = type == 3 ? given : JsonValue.Create(double.Parse(given)) });
        }
    }
    var token = "interaction-" + Snowflake();
    var answer = new List<JsonNode>();
    var channelId = (ulong)body["channel"];
    lock (answers)
    {
        answers[token] = answer;
        originals[token] = (channelId, null);
    }
    await gateway.Dispatch("INTERACTION_CREATE", new JsonObject
    {
        ["id"] = Snowflake(),
        ["application_id"] = botUser["id"].DeepClone(),
        ["type"] = 2,
        ["token"] = token,
        ["version"] = 1,
        ["guild_id"] = GuildId.ToString(),
        ["channel_id"] = channelId.ToString(),
        ["channel"] = Channel(channelId),
        ["member"] = Member(User((ulong)body["user"], (string)body["name"])),
        ["data"] = new JsonObject { ["id"] = command["id"].DeepClone(), ["name"] = command["name"].DeepClone(), ["type"] = 1, ["options"] = options },
        ["entitlements"] = new JsonArray(),
        ["locale"] = "en-US"
    });
    var count = 0;
    var quietSince = DateTime.Now;
    while (DateTime.Now - quietSince < TimeSpan.FromSeconds(answer.Count == 0 ? 15 : 1.5))
    {
        await Task.Delay(100);
        lock (answers)
        {
            if (answer.Count != count)
            {
                count = answer.Count;
                quietSince = DateTime.Now;
            }
        }
    }
    lock (answers)
    {
        return Results.Json(new JsonObject { ["answers"] = new JsonArray(answer.Select(a => a.DeepClone()).ToArray()) });
    }
});

// Post a message as a user: {"user": id, "name": "User", "globalName": "Bob", "channel": id, "content": "text"}.
app.MapPost("/user/message", async (JsonObject body) =>
{
    var author = User((ulong)body["user"], (string)body["name"]);
    author["global_name"] = (string)body["globalName"];
    return Results.Json(await Post((ulong)body["channel"], author, (string)body["content"], null));
});

// Read a channel's messages, oldest first.
app.MapGet("/user/channels/{id}/messages", (ulong id) =>
{
    lock (messages)
    {
        return Results.Json(new JsonArray(messages[id].Select(m => m.DeepClone()).ToArray()));
    }
});

app.MapFallback((HttpContext context) =>
{
    Console.WriteLine($"Not served: {context.Request.Method} {context.Request.Path}");
    return Results.NotFound();
});

Console.WriteLine($"Discord stand-in listening on http://127.0.0.1:{port}");
app.Run();

string Snowflake() =>
    ((((ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1420070400000UL) << 22) | (ulong)(Interlocked.Increment(ref counter) & 0x3FFFFF)).ToString();

JsonObject User(ulong id, string name) => new JsonObject
{
    ["id"] = id.ToString(),
    ["username"] = name ?? $"user{id}",
    ["global_name"] = name ?? $"user{id}",
    ["discriminator"] = "0",
    ["avatar"] = null
};

JsonObject Member(JsonObject user) => new JsonObject
{
    ["user"] = user,
    ["roles"] = new JsonArray(),
    ["joined_at"] = DateTime.UtcNow.ToString("o"),
    ["deaf"] = false,
    ["mute"] = false,
    ["permissions"] = "0"
};

JsonObject Channel(ulong id) => new JsonObject
{
    ["id"] = id.ToString(),
    ["type"] = 0,
    ["guild_id"] = GuildId.ToString(),
    ["name"] = $"channel-{id}",
    ["position"] = channelIds.IndexOf(id),
    ["permission_overwrites"] = new JsonArray()
};

JsonObject Guild() => new JsonObject
{
    ["id"] = GuildId.ToString(),
    ["name"] = "Team",
    ["unavailable"] = false,
    ["owner_id"] = botUser["id"].DeepClone(),
    ["member_count"] = 1,
    ["joined_at"] = DateTime.UtcNow.ToString("o"),
    ["roles"] = new JsonArray(new JsonObject { ["id"] = GuildId.ToString(), ["name"] = "@everyone", ["permissions"] = "0", ["position"] = 0, ["color"] = 0 }),
    ["emojis"] = new JsonArray(),
    ["stickers"] = new JsonArray(),
    ["features"] = new JsonArray(),
    ["channels"] = new JsonArray(channelIds.Select(id => (JsonNode)Channel(id)).ToArray()),
    ["threads"] = new JsonArray(),
    ["members"] = new JsonArray(Member(botUser.DeepClone().AsObject())),
    ["presences"] = new JsonArray(),
    ["voice_states"] = new JsonArray(),
    ["guild_scheduled_events"] = new JsonArray(),
    ["stage_instances"] = new JsonArray()
};

JsonObject Original(string token)
{
    (ulong Channel, string Id) original;
    lock (answers)
    {
        original = originals[token];
    }
    // Before any visible answer, and on each call for an ephemeral one, a new empty message with a
    // new id is made up; Discord gives 404 before any answer.
    if (original.Id == null)
    {
        return new JsonObject { ["id"] = Snowflake(), ["channel_id"] = original.Channel.ToString(), ["author"] = botUser.DeepClone(), ["content"] = "", ["timestamp"] = DateTime.UtcNow.ToString("o") };
    }
    lock (messages)
    {
        return messages[original.Channel].FirstOrDefault(m => (string)m["id"] == original.Id);
    }
}

// Keeps the message in its channel and tells the bot, as Discord does, with MESSAGE_CREATE.
async Task<JsonObject> Post(ulong channelId, JsonObject author, string content, JsonNode embeds)
{
    // Empty content and any length are accepted; Discord refuses an empty message and content over
    // 2000 characters.
    var message = new JsonObject
    {
        ["id"] = Snowflake(),
        ["channel_id"] = channelId.ToString(),
        ["guild_id"] = GuildId.ToString(),
        ["author"] = author.DeepClone(),
        ["content"] = content ?? "",
        ["timestamp"] = DateTime.UtcNow.ToString("o"),
        ["edited_timestamp"] = null,
        ["tts"] = false,
        ["mention_everyone"] = false,
        ["mentions"] = new JsonArray(),
        ["mention_roles"] = new JsonArray(),
        ["attachments"] = new JsonArray(),
        ["embeds"] = embeds?.DeepClone() ?? new JsonArray(),
        ["pinned"] = false,
        ["type"] = 0
    };
    lock (messages)
    {
        messages[channelId].Add(message);
    }
    if (gateway != null)
    {
        var created = message.DeepClone().AsObject();
        created["member"] = new JsonObject { ["roles"] = new JsonArray(), ["joined_at"] = DateTime.UtcNow.ToString("o"), ["deaf"] = false, ["mute"] = false };
        await gateway.Dispatch("MESSAGE_CREATE", created);
    }
    return message;
}

class GatewaySession(WebSocket socket)
{
    private readonly SemaphoreSlim sending = new SemaphoreSlim(1);
    private int sequence;

    public async Task Send(JsonObject payload)
    {
        await sending.WaitAsync();
        try
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(payload.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            sending.Release();
        }
    }

    public Task Dispatch(string name, JsonObject data) =>
        Send(new JsonObject { ["op"] = 0, ["t"] = name, ["s"] = Interlocked.Increment(ref sequence), ["d"] = data });

    public async Task<string> Receive()
    {
        var buffer = new byte[8192];
        using var text = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            WebSocketReceiveResult result;
            try
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            }
            catch (WebSocketException)
            {
                return null;
            }
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }
            text.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                return Encoding.UTF8.GetString(text.ToArray());
            }
        }
        return null;
    }
}

// Stand-in for the Star Sonata game server, which can't be had here: not the real game.
// It speaks the wire format of stubs/StarSonataApi (one JSON object a line over TCP) on a loopback port.
// Usage: GameServer <port> <user:password:Character1,Character2> [more accounts...]
// A line typed at its console reaches every client as a game notice (no username).
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

var port = int.Parse(args[0]);
var accounts = args.Skip(1).Select(a => a.Split(':', 3)).ToDictionary(a => a[0], a => (Password: a[1], Characters: a[2].Split(',')));
var players = new List<Player>();

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Game stand-in listening on 127.0.0.1:{port}");
_ = Task.Run(async () =>
{
    while (true)
    {
        var tcp = await listener.AcceptTcpClientAsync();
        _ = Task.Run(() => Serve(tcp));
    }
});

string line;
while ((line = Console.ReadLine()) != null)
{
    Broadcast(null, "Team", "", line);
}
await Task.Delay(-1);

void Broadcast(Player from, string channel, string username, string text)
{
    var message = Text(channel, username, text);
    lock (players)
    {
        foreach (var player in players.Where(p => p != from))
        {
            player.Send(message);
        }
    }
}

JsonObject Text(string channel, string username, string text) =>
    new JsonObject { ["type"] = "text", ["channel"] = channel, ["username"] = username, ["text"] = text };

async Task Serve(TcpClient tcp)
{
    using var connection = tcp;
    var stream = tcp.GetStream();
    var reader = new StreamReader(stream);
    var player = new Player(new StreamWriter(stream) { AutoFlush = true });
    try
    {
        string received;
        while ((received = await reader.ReadLineAsync()) != null)
        {
            var message = JsonNode.Parse(received);
            var type = (string)message["type"];
            if (player.Name == null)
            {
                var username = (string)message["username"] ?? "";
                if (type != "login" || !accounts.TryGetValue(username, out var account) || account.Password != (string)message["password"])
                {
                    Console.WriteLine($"Refused login for '{username}'");
                    player.Send(new JsonObject { ["type"] = "login", ["ok"] = false });
                    return;
                }
                Console.WriteLine($"{username} logged in");
                player.Name = account.Characters[0];
                player.LoginTime = DateTime.Now;
                player.Send(new JsonObject { ["type"] = "login", ["ok"] = true });
                player.Send(new JsonObject { ["type"] = "characters", ["names"] = new JsonArray(account.Characters.Select(c => (JsonNode)c).ToArray()) });
                lock (players)
                {
                    players.Add(player);
                }
            }
            else if (type == "select")
            {
                player.Name = (string)message["character"];
                Console.WriteLine($"Playing as {player.Name}");
            }
            else if (type == "chat")
            {
                var channel = (string)message["channel"];
                var text = (string)message["text"];
                if (text == "/age")
                {
                    var minutes = (int)(DateTime.Now - player.LoginTime).TotalMinutes;
                    player.Send(Text("Team", "", $"You have played this character for {minutes} minutes."));
                    continue;
                }
                Console.WriteLine($"[{channel}] {player.Name}: {text}");
                Broadcast(player, channel, player.Name, text);
            }
        }
    }
    catch (IOException)
    {
    }
    finally
    {
        lock (players)
        {
            players.Remove(player);
        }
    }
}

class Player(StreamWriter writer)
{
    public string Name { get; set; }
    public DateTime LoginTime { get; set; }

    public void Send(JsonNode message)
    {
        try
        {
            lock (writer)
            {
                writer.WriteLine(message.ToJsonString());
            }
        }
        catch (IOException)
        {
        }
    }
}

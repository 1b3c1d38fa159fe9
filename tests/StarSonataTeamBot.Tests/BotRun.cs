using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using StarSonataApi.Messages.Incoming;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StarSonataTeamBot.Tests;

// One run of the built bot in a temporary copy of its output folder, against the game and Discord stand-ins,
// each a child process on a free loopback port. Settings start from the example StarSonataInfo.json.
public sealed class BotRun : IDisposable
{
    public static readonly string Root = FindRoot();
    static readonly string Build = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
    /// <summary>
    /// The first PATH entry holding a dotnet file; PATH is split on ':', and First throws if no
    /// entry has one.
    /// </summary>
    public static readonly string Dotnet = Environment.GetEnvironmentVariable("PATH").Split(':').Select(p => Path.Combine(p, "dotnet")).First(File.Exists);

    public readonly string Folder = Directory.CreateTempSubdirectory("teambot").FullName;
    public readonly JsonNode Settings;
    public readonly int GamePort = FreePort(), DiscordPort = FreePort();
    public ChildProcess Bot, Game, Discord;
    readonly HttpClient http = new();

    public BotRun()
    {
        // The bot must already be built; working on a copy keeps configuration edits out of the
        // build output.
        CopyFolder(Path.Combine(Root, "src/StarSonataTeamBot/bin", Build, "net10.0"), Folder);
        Settings = JsonNode.Parse(File.ReadAllText(Path.Combine(Folder, "Configuration/StarSonataInfo.json")));
        Settings["ServerUrl"] = $"127.0.0.1:{GamePort}";
        Settings["DiscordApiUrl"] = $"http://127.0.0.1:{DiscordPort}/api/v10/";
        Settings["DiscordGatewayUrl"] = $"ws://127.0.0.1:{DiscordPort}/gateway";
    }

    public void WriteFile(string name, string content) => File.WriteAllText(Path.Combine(Folder, "Configuration", name), content);

    public string ReadFile(string name) => File.ReadAllText(Path.Combine(Folder, "Configuration", name));

    // Starts the stand-ins and the bot, and waits until the bot has logged into the game.
    public void Start(string waitFor = "logged in", Dictionary<string, string> environment = null)
    {
        // Player logs in with password pw, so only the player and other accounts suit it.
        Game = new ChildProcess(Dotnet, Stub("GameServer"), $"{GamePort} teambot:secret:Alpha,TeamBot player:pw:Bob,BobAlt other:pw:Carol");
        Discord = new ChildProcess(Dotnet, Stub("DiscordServer"), $"{DiscordPort} 1001 1002 1003 1004 1005 1006 1007 1008 1009");
        Game.WaitFor("listening");
        Discord.WaitFor("listening");
        // Settings is written only here, so it must be changed before Start.
        WriteFile("StarSonataInfo.json", Settings.ToJsonString());
        Bot = new ChildProcess(Dotnet, "StarSonataTeamBot.dll", "", Folder, environment);
        (waitFor == "logged in" ? Game : Bot).WaitFor(waitFor);
    }

    static string Stub(string name) => Path.Combine(Root, "stubs", name, "bin", Build, "net10.0", name + ".dll");

    // Runs a slash command as a user in a channel; returns all the bot answered, as JSON text.
    public string Command(string command, object options = null, ulong user = 2001, ulong channel = 1009) =>
        Send("/user/command", new JsonObject { ["user"] = user, ["name"] = "Ann", ["channel"] = channel, ["command"] = command, ["options"] = System.Text.Json.JsonSerializer.SerializeToNode(options) });

    public string Message(ulong channel, string content, ulong user = 2002, string globalName = "Dave") =>
        Send("/user/message", new JsonObject { ["user"] = user, ["name"] = "dave", ["globalName"] = globalName, ["channel"] = channel, ["content"] = content });

    public string Messages(ulong channel) => Relaxed(http.GetStringAsync($"http://127.0.0.1:{DiscordPort}/user/channels/{channel}/messages").Result);

    string Send(string route, JsonObject body) =>
        Relaxed(http.PostAsync($"http://127.0.0.1:{DiscordPort}{route}", new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);

    // The JSON text with only quotes, backslashes and control characters escaped.
    static string Relaxed(string json) => JsonNode.Parse(json).ToJsonString(new System.Text.Json.JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    // A player logged into the game stand-in; what it hears is kept in heard, as "channel username: text".
    public StarSonataApi.StarSonataApi Player(List<string> heard, string user = "player")
    {
        var player = new StarSonataApi.StarSonataApi();
        player.SetServerUrl($"127.0.0.1:{GamePort}");
        player.Initialise();
        // Subscribed before login, so nothing sent once the read loop starts is missed; a line
        // reads, for example, "Team Bob: hi".
        player.WhenMessageReceived.Subscribe(m =>
        {
            if (m is TextMessage t)
            {
                lock (heard)
                {
                    heard.Add($"{t.Message.Channel} {t.Message.Username}: {t.Message.Message}");
                }
            }
        });
        player.TryLoginAsync(user, "pw").Wait();
        Assert.True(player.IsConnected);
        return player;
    }

    public static void Eventually(Func<bool> check, string what, int seconds = 15)
    {
        // Polls every 100 ms until check is true, failing the test once the given seconds have
        // passed.
        var until = DateTime.Now.AddSeconds(seconds);
        while (!check())
        {
            Assert.True(DateTime.Now < until, "Timed out waiting for: " + what);
            Thread.Sleep(100);
        }
    }

    public static bool Has(List<string> heard, string text)
    {
        // Locked because the Player subscription adds to heard from its read loop.
        lock (heard)
        {
            return heard.Any(h => h.Contains(text));
        }
    }

    public void Dispose()
    {
        // A bot that restarted itself is no child of the test's: it is found by its working folder.
        foreach (var process in Directory.GetDirectories("/proc").Where(d => new DirectoryInfo(d + "/cwd").Exists && new DirectoryInfo(d + "/cwd").LinkTarget == Folder))
        {
            Process.GetProcessById(int.Parse(Path.GetFileName(process))).Kill();
        }
        foreach (var child in new[] { Bot, Game, Discord })
        {
            child?.Dispose();
        }
        // A folder that cannot be deleted is left behind rather than failing the test.
        try
        {
            Directory.Delete(Folder, true);
        }
        catch (IOException)
        {
        }
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output to the first folder holding stubs; if there is none,
        // Parent becomes null and this throws.
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
        {
            dir = dir.Parent;
        }
        return dir.FullName;
    }

    static void CopyFolder(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }
}

// A child process whose output lines are kept, and whose standard input stays open for typing.
public sealed class ChildProcess : IDisposable
{
    readonly Process process;
    readonly StringBuilder output = new();

    public ChildProcess(string program, string dll, string arguments, string folder = null, Dictionary<string, string> environment = null)
    {
        var start = new ProcessStartInfo(program, $"{dll} {arguments}")
        {
            WorkingDirectory = folder ?? Environment.CurrentDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var pair in environment ?? new())
        {
            start.Environment[pair.Key] = pair.Value;
        }
        process = Process.Start(start);
        // Standard output and error land in one buffer in arrival order; the final null Data adds
        // an empty line.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output
    {
        get { lock (output) return output.ToString(); }
    }

    public bool HasExited => process.HasExited;

    public void Type(string line) => process.StandardInput.WriteLine(line);

    /// <summary>
    /// Searches all output so far, so a line printed before the call still counts; on timeout the
    /// message shows the output.
    /// </summary>
    public void WaitFor(string text, int seconds = 30) => BotRun.Eventually(() => Output.Contains(text), $"'{text}' in:\n{Output}", seconds);

    public void Dispose()
    {
        if (!process.HasExited)
        {
            // Kill(true) ends the whole process tree; waiting for exit lets the folder be deleted
            // afterwards.
            process.Kill(true);
        }
        process.WaitForExit();
    }
}

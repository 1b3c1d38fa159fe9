// Stand-in for the Star Sonata game client library, which no package registry serves.
// Written from the bot's own calls only. It talks to stubs/GameServer: one JSON object a line over TCP.
using StarSonataApi.Messages.Incoming;
using StarSonataApi.Messages.Outgoing;
using StarSonataApi.Objects;
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reactive.Subjects;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace StarSonataApi
{
    public class StarSonataApi
    {
        private readonly Subject<IncomingMessage> messages = new Subject<IncomingMessage>();
        private readonly object writeLock = new object();
        private string serverUrl;
        private string host;
        private int port;
        private TcpClient tcpClient;
        private StreamWriter writer;

        public bool IsConnected { get; private set; }

        public IObservable<IncomingMessage> WhenMessageReceived => messages;

        public void SetServerUrl(string url)
        {
            serverUrl = url;
        }

        // Reads "host:port" from the server url.
        public void Initialise()
        {
            var uri = new Uri(serverUrl.Contains("://") ? serverUrl : "tcp://" + serverUrl);
            host = uri.Host;
            port = uri.Port;
        }

        public async Task TryLoginAsync(string username, string password)
        {
            IsConnected = false;
            tcpClient?.Dispose();
            tcpClient = new TcpClient();
            await tcpClient.ConnectAsync(host, port);
            var stream = tcpClient.GetStream();
            var reader = new StreamReader(stream);
            writer = new StreamWriter(stream) { AutoFlush = true };

            writer.WriteLine(new JsonObject { ["type"] = "login", ["username"] = username, ["password"] = password }.ToJsonString());
            var reply = JsonNode.Parse(await reader.ReadLineAsync() ?? "{}");
            if ((string)reply["type"] != "login" || reply["ok"]?.GetValue<bool>() != true)
            {
                tcpClient.Dispose();
                return;
            }

            IsConnected = true;
            _ = Task.Run(() => ReadLoop(reader, tcpClient));
        }

        public async Task SendChatAsync(string text, MessageChannel channel)
        {
            Write(new JsonObject { ["type"] = "chat", ["channel"] = channel.ToString(), ["text"] = text });
        }

        public async Task SendMessage(OutgoingMessage message)
        {
            Write(message.ToJson());
        }

        private void Write(JsonObject message)
        {
            if (!IsConnected)
            {
                throw new InvalidOperationException("Not connected to the game server.");
            }
            lock (writeLock)
            {
                writer.WriteLine(message.ToJsonString());
            }
        }

        private async Task ReadLoop(StreamReader reader, TcpClient connection)
        {
            try
            {
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    var message = JsonNode.Parse(line);
                    switch ((string)message["type"])
                    {
                        case "characters":
                            messages.OnNext(new CharacterList
                            {
                                Characters = message["names"].AsArray().Select(n => new Character { Name = (string)n }).ToList()
                            });
                            break;
                        case "text":
                            messages.OnNext(new TextMessage
                            {
                                Message = new ChatMessage
                                {
                                    Channel = Enum.Parse<MessageChannel>((string)message["channel"]),
                                    Username = (string)message["username"] ?? "",
                                    Message = (string)message["text"]
                                }
                            });
                            break;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is JsonException)
            {
                Console.WriteLine("Game connection lost: " + ex.Message);
            }
            if (connection == tcpClient)
            {
                IsConnected = false;
            }
        }
    }
}

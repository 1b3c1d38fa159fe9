/*
 * Runs a bridge between a Star Sonata game account and a Discord bot. It loads JSON settings,
 * starts the Discord client and resolves the Discord channels named in the settings, then logs the
 * game account in and selects a character. Each game text message fans out to independent
 * handlers. These relay chat, post team, base, production and galaxy alerts as coloured diff
 * blocks, answer in-game calculator commands and drive the team fleet through game chat commands.
 * Discord messages in mapped channels flow into game chat once the login state is Ready, and a
 * static watchdog restarts the process when its health check goes unanswered.
 */
using Discord;
using Discord.Net.Rest;
using Discord.WebSocket;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StarSonataApi;
using StarSonataApi.Messages.Incoming;
using StarSonataApi.Messages.Outgoing;
using StarSonataTeamBot.Configuration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.Serialization.DataContracts;
using System.Threading;
using System.Threading.Tasks;


namespace StarSonataTeamBot
{
    /// <summary>
    /// Holds all bot state in the one instance that Main creates. The game API handle and the
    /// connection flags are static so that the static watchdog methods can reach them.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Serializes console writes from the channel setups, which run concurrently in
        /// SetupChannelAsync.
        /// </summary>
        static object consoleLock = new object();
        public static bool checkingConnection = false;
        /// <summary>
        /// Health flag for the watchdog: OnlineCheck clears it and HandleAutoReconnect sets it
        /// again. It starts true, so nothing restarts before the first check.
        /// </summary>
        public static bool connectedToServer = true;
        /// <summary>
        /// Time of the most recent failed login, written under a lock on this instance.
        /// </summary>
        DateTime? lastError;

        /// <summary>
        /// Watchdog that never returns. Each cycle waits 6 seconds, sends a check, then gives an
        /// answer 10 seconds to set connectedToServer. Without an answer it waits 5 more seconds,
        /// starts a new dotnet process running the bot's own dll and exits this one. A healthy
        /// cycle takes about 16 seconds.
        /// </summary>
        public static async Task LoopingCode()
        {
            while (true)
            {
                await Task.Delay(6000);
                checkingConnection = true;
                OnlineCheck();
                await Task.Delay(10000);
                if (!connectedToServer)
                {
                    await Task.Delay(5000);
                    checkingConnection = false;
                    Process.Start("dotnet", "StarSonataTeamBot.dll");
                    Environment.Exit(0);
                }
                else
                {
                    checkingConnection = false;
                }
            }
        }
        /// <summary>
        /// Clears the flag before sending /age to team chat, so only a matching message processed
        /// after this point can mark the connection healthy. The send is not awaited.
        /// </summary>
        public static void OnlineCheck()
        {
            connectedToServer = false;
            ssApi.SendChatAsync("/age", StarSonataApi.Objects.MessageChannel.Team);
        }
        /// <summary>
        /// Relaunches the bot in a new dotnet process after a one-second pause and ends the current
        /// one.
        /// </summary>
        public static async Task HardRestart()
        {
            await Task.Delay(1000);
            Process.Start("dotnet", "StarSonataTeamBot.dll");
            Environment.Exit(0);
        }
        DateTime startTime;
        /// <summary>
        /// Login lifecycle: Discord messages are forwarded to the game only in Ready, and
        /// ManuallyStopped makes TryGameLoginAsync give up.
        /// </summary>
        private enum EAppState
        {
            WaitingForLogin,
            ManuallyStopped,
            Ready
        }
        private EAppState AppState { get; set; } = EAppState.WaitingForLogin;
        /// <summary>
        /// State to return to when leaving ManuallyStopped; TryGameLoginAsync records Ready here if
        /// a login succeeds while stopped.
        /// </summary>
        private EAppState PreStoppedState { get; set; }
        static StarSonataApi.StarSonataApi ssApi;
        /// <summary>
        /// Minutes between failed login attempts, copied from ReconnectDelay.
        /// </summary>
        static float waitTime;
        static bool usingChatRelay;
        /// <summary>
        /// Allows one login sequence at a time; TryGameLoginAsync takes it without waiting and
        /// skips the attempt if it is held.
        /// </summary>
        readonly SemaphoreSlim loginSemaphore = new SemaphoreSlim(1);


        /// <summary>
        /// Ensures that only the first character list received leads to a SelectCharacter message.
        /// </summary>
        bool canRun = true;
        bool skippedSpam;
        /// <summary>
        /// Last post time keyed by exact construction message text, used by SendBaseAlerts to
        /// throttle repeats.
        /// </summary>
        private Dictionary<string, DateTime> lastSentTimes = new Dictionary<string, DateTime>();

        /// <summary>
        /// Blocks the entry thread on the async startup so the process stays alive for as long as
        /// MainAsync runs.
        /// </summary>
        public static void Main(string[] args)
            => new Program().MainAsync().GetAwaiter().GetResult();

        static DiscordSocketConfig discordSocket;
        public Settings configSettings;

        /// <summary>
        /// Writes Discord client log entries to the console and completes synchronously.
        /// </summary>
        private Task Log(LogMessage msg)
        {
            Console.WriteLine(msg.ToString());
            return Task.CompletedTask;
        }

        /// <summary>
        /// Startup order matters. Settings load first because LoadSocketConfig reads
        /// configSettings. The Discord client is started before channels are looked up. Both game
        /// event subscriptions are attached before the game login starts, so handlers exist when
        /// the login produces the character list.
        /// </summary>
        public async Task MainAsync()
        {
            Settings settings = await LoadSettingsAsync();
            if (settings != null)
            {
                waitTime = settings.ReconnectDelay;
                usingChatRelay = settings.RelayChats;
                configSettings = settings;
            }
            else
            {
                // Missing or unreadable settings end startup here, so nothing else runs.
                Console.WriteLine("Critical error: Failed to load settings. Exiting...");
                return;
            }

            DiscordSocketConfig discordConfig = await LoadSocketConfig();
            if (discordConfig == null)
            {
                return;
            }
            Console.WriteLine("Loaded discord config");

            var client = new DiscordSocketClient(discordConfig);
            client.Log += Log;
            // Slash commands are registered each time the client reports Ready, using the same
            // settings object.
            client.Ready += async () =>
            {
                Console.WriteLine("Bot Is Connected");
                var slashCommandHandler = new SlashCommandHandler(client, settings);
                await slashCommandHandler.InitializeAsync();
            };
            await client.LoginAsync(TokenType.Bot, settings.DiscordToken);
            await client.StartAsync();


            // Relay channels are fetched directly. An ID of 0 leaves the field null, and so does a
            // channel that is missing or not a message channel. RelayChatMessages treats a null
            // field as "do not relay".
            if (settings.RelayChats)
            {
                Console.WriteLine("Setting Up Chat Relays....");

                if (settings.AllChatChannel != 0)
                {
                    _allChatChannel = await client.GetChannelAsync(settings.AllChatChannel) as IMessageChannel;
                }
                else
                {
                    Console.WriteLine("Skipped All Chat Channel - ID set to 0");
                }

                if (settings.TradeChatChannel != 0)
                {
                    _tradeChatChannel = await client.GetChannelAsync(settings.TradeChatChannel) as IMessageChannel;
                }
                else
                {
                    Console.WriteLine("Skipped Trade Chat Channel - ID set to 0");
                }

                if (settings.TeamChatChannel != 0)
                {
                    _teamChatChannel = await client.GetChannelAsync(settings.TeamChatChannel) as IMessageChannel;
                }
                else
                {
                    Console.WriteLine("Skipped Team Chat Channel - ID set to 0");
                }

                Console.WriteLine("Finished Chat Relay Setup");
            }
            else
            {
                Console.WriteLine("Chat Relay is disabled, Skipping.");
            }

            // The four alert channel lookups start together and run concurrently, each writing its
            // field through the callback. A failed lookup is only reported, and startup continues
            // with that field null.
            var setupTasks = new List<Task<bool>>();

            setupTasks.Add(SetupChannelAsync(client, settings.BaseAlertsChannel, "Base Alerts Channel", settings.UseBaseAlerts, c => _baseAlertsChannel = c));
            // The production channel is gated by the base alerts flag, because construction alerts
            // are produced by SendBaseAlerts.
            setupTasks.Add(SetupChannelAsync(client, settings.ChannelToPostProdAlerts, "Prod Alerts Channel", settings.UseBaseAlerts, c => _prodAlertsChannel = c));
            setupTasks.Add(SetupChannelAsync(client, settings.TeamAlertsChannel, "Team Alerts Channel", settings.UseTeamAlerts, c => _teamAlertsChannel = c));
            setupTasks.Add(SetupChannelAsync(client, settings.FleetAlertsChannel, "Fleet Alerts Channel", settings.EnableStandingFleet, c => _fleetAlertsChannel = c));

            // Wait for all channel setups to complete
            bool[] results = await Task.WhenAll(setupTasks);

            // Check if any channel setup failed
            if (results.Any(r => !r))
            {
                Console.WriteLine("Some channels failed to initialize. Check the logs for details.");
            }

            // The game API is created after the Discord side, so the handlers below can post to
            // the channels already resolved.
            ssApi = new StarSonataApi.StarSonataApi();
            ssApi.SetServerUrl(settings.ServerUrl);
            ssApi.Initialise();

            // Discord to game: the bot's own posts are ignored (only their length is logged),
            // everything is ignored until the game login is Ready, and only channels listed in
            // ChannelMappings.Discord are forwarded.
            client.MessageReceived += async message =>
            {
                if (message.Author.Id == client.CurrentUser.Id)
                {
                    Console.WriteLine(message.Content.Length);
                    return;
                }

                if (AppState != EAppState.Ready)
                    return;

                DiscordGameChannelMapping channelMapping = settings.ChannelMappings.Discord.FirstOrDefault(c => c.Discord == message.Channel.Id);
                if (channelMapping == null)
                    return;

                // The mapping's Game string is parsed by name into a game chat channel, so a name
                // that matches no MessageChannel member throws and lands in the catch. Example:
                // Game "Team" sends "(DisplayName): hello" to team chat.
                try
                {
                    // send message form discord to ingame chat
                    ssApi.SendChatAsync("(" + message.Author.GlobalName + "): " + message.Content, (StarSonataApi.Objects.MessageChannel)Enum.Parse(typeof(StarSonataApi.Objects.MessageChannel), channelMapping.Game));
                }
                catch
                {
                    Console.WriteLine("Failed to send a message to team chat from discord.");
                }
            };

            // Character selection: the first CharacterList picks the character whose name matches
            // CharacterName, otherwise the first character listed.
            ssApi.WhenMessageReceived
                .Where(msg => msg is CharacterList)
                .Subscribe(msg =>
                {
                    // Cleared before selecting, so any later character list is ignored.
                    if (canRun == true)
                    {
                        // if we've not selected a character... do that
                        canRun = false;


                        CharacterList characterList = (CharacterList)msg;
                        // Both sides are lowercased, so a setting of "MyPilot" matches a character
                        // named "mypilot".
                        var character = characterList.Characters.FirstOrDefault(c => c.Name.ToLower() == settings.CharacterName.ToLower());
                        if (character == null)
                        {
                            character = characterList.Characters.First();
                            Console.WriteLine($"Could not find character with name {settings.CharacterName}, falling back to first character ({character.Name})");
                        }

                        ssApi.SendMessage(new SelectCharacter(character));
                    }

                });


            // Every game text message goes to each enabled handler as a separate task. Their
            // failures are gathered by the single WhenAll below, so one failing handler does not
            // stop the others from completing.
            ssApi.WhenMessageReceived
    .Where(m => m is TextMessage)
    .Subscribe(async m =>
    {
        TextMessage msg = (TextMessage)m;

        var tasks = new List<Task>();

        // Fleet ALERTS

        if (settings.EnableStandingFleet)
        {
            tasks.Add(HandleFleetCommands(msg, ssApi, settings, _fleetAlertsChannel));
        }


        // Manhours & Savings
        if (settings.EnableIngameManhoursAndSavings)
        {
            tasks.Add(HandleManhoursAndSavingsCommands(msg, ssApi, settings));
        }


        if (settings.AutoReconnect)
        {
            tasks.Add(HandleAutoReconnect(msg));
        }

        if (settings.RelayChats)
        {
            tasks.Add(RelayChatMessages(msg, settings, _allChatChannel, _teamChatChannel, _tradeChatChannel));
        }

        if (settings.UseTeamAlerts)
        {
            tasks.Add(SendTeamAlerts(msg, _teamAlertsChannel, settings));
        }

        if (settings.UseBaseAlerts)
        {
            tasks.Add(SendBaseAlerts(msg, _baseAlertsChannel, _prodAlertsChannel, settings, lastSentTimes));
        }

        try
        {
            // Galaxy alerts run for every message, independent of any settings flag.
            tasks.Add(HandleGalaxyAlerts(msg, _baseAlertsChannel, settings));
        }
        catch (Exception ex)
        {
            Console.Write($"Error: T289 - Something went wrong {ex}");
            throw;
        }

        try
        {
            // Awaiting WhenAll rethrows the first failure, and only its message is logged; the
            // subscription stays in place for the next message.
            await Task.WhenAll(tasks);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error: Something went wrong handling a game message: {ex.Message}");
        }

    });

            // Returns once the account is logged in, or right away if another login holds the
            // semaphore. After 30 failures it starts another round itself.
            await TryGameLoginAsync(ssApi, client, settings);

            // With auto-reconnect on, the watchdog loop runs here forever; otherwise the infinite
            // delay keeps the process alive.
            if (settings.AutoReconnect)
            {
                await LoopingCode();
            }
            await Task.Delay(-1);
        }


        /// <summary>
        /// Returns true when the channel is disabled or was found. Returns false when it is enabled
        /// with ID 0, when the lookup gives nothing or a non-message channel, or when the lookup
        /// throws. The callback also runs with a null channel, so the field is overwritten whenever
        /// setup reaches the lookup.
        /// </summary>
        private async Task<bool> SetupChannelAsync(DiscordSocketClient client, ulong channelId, string channelName, bool isEnabled, Action<IMessageChannel?> assignChannel)
        {
            try
            {
                lock (consoleLock)
                {
                    Console.WriteLine($"{channelName}: {(isEnabled ? "Enabled" : "Disabled")}");
                }
                if (!isEnabled)
                {
                    return true; // Skip setup if the channel is disabled
                }
                if (channelId == 0)
                {
                    lock (consoleLock)
                    {
                        Console.WriteLine($"Error: {channelName} is enabled but the channel ID is 0.");
                    }
                    return false; // Indicate failure
                }

                // The cast yields null for a channel that exists but cannot hold messages, and
                // that is reported as a failure.
                var channel = await client.GetChannelAsync(channelId) as IMessageChannel;
                assignChannel(channel);

                lock (consoleLock)
                {
                    Console.WriteLine($"{channelName}: {(channel != null ? "Initialized" : "Failed to initialize")}");
                }

                return channel != null; // Return true if the channel is found

            }
            catch (Exception ex)
            {
                lock (consoleLock)
                {
                    Console.WriteLine($"Error setting up {channelName}: {ex.Message}");
                }
                return false; // Indicate failure
            }
        }

        /// <summary>
        /// Reloads TeamGalaxies.json on every message, so edits take effect without a restart. Each
        /// entry needs Name, Discord ID and Galaxies keys; a missing key throws, is logged and
        /// rethrown to the WhenAll in MainAsync.
        /// </summary>
        private async Task HandleGalaxyAlerts(TextMessage msg, IMessageChannel? baseAlertsChannel, Settings? settings)
        {

            try
            {
                string message = msg.Message.Message;
                var jsonData = File.ReadAllText("Configuration/TeamGalaxies.json");
                var playerData = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(jsonData);

                // Players are checked independently, so a message naming galaxies owned by several
                // players pings each of them.
                foreach (var player in playerData)
                {
                    string playerName = player["Name"].ToString();
                    string discordID = player["Discord ID"].ToString();
                    List<string> galaxies = JsonConvert.DeserializeObject<List<string>>(player["Galaxies"].ToString());

                    foreach (string searchString in galaxies)
                    {
                        // Only the first of a player's galaxies found in the message is
                        // considered, since both branches below stop that player's loop. A message
                        // with a username is player chat and never raises an alert.
                        if (message.Contains(searchString))
                        {
                            if (string.IsNullOrEmpty(msg.Message.Username))
                            {

                                string messageContent = msg.Message.Message;

                                // A system message saying a galaxy is "no longer maintained"
                                // becomes a red diff block prefixed with a mention of the owner.
                                // Example: ID 123 gives "<@123> ```diff - text```".
                                if (messageContent.Contains("no longer maintained"))
                                {
                                    messageContent = "```diff\n- " + messageContent + "\n```";

                                    if (ulong.TryParse(discordID, out ulong userIDNumber))
                                    {
                                        messageContent = $"<@{userIDNumber}> {messageContent}";
                                        if (baseAlertsChannel != null)
                                        {
                                            await baseAlertsChannel.SendMessageAsync(messageContent);
                                        }
                                    }
                                    else
                                    {
                                        Console.WriteLine("Invalid Discord ID for player " + playerName + ": " + discordID);
                                    }
                                }
                                break;
                            }
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Write($"Error: T422 - Something went wrong {ex}");
                throw;
            }




        }

        /// <summary>
        /// Attack and termite warnings post immediately to the base alerts channel. Construction
        /// messages pass spam filtering and a per-text cooldown before PostMessage sends them to
        /// the production channel. Nothing is posted unless the base alerts channel was resolved,
        /// even for production posts.
        /// </summary>
        private async Task SendBaseAlerts(TextMessage msg, IMessageChannel? baseAlertsChannel, IMessageChannel? prodAlertsChannel, Settings? settings, Dictionary<string, DateTime> lastSentTimes)
        {
            if (settings.UseBaseAlerts && baseAlertsChannel != null)
            {
                string messageContent = msg.Message.Message;


                // An attack counts only when the text has both "is under attack" and "[WARNING]".
                if (messageContent.Contains("A termite mound has formed") || (messageContent.Contains("is under attack") && messageContent.Contains("[WARNING]")))
                {
                    string redMessage = "```diff\n- " + messageContent + "\n```";
                    await SendAlertMessageToChannel(baseAlertsChannel, redMessage, settings.BaseAlertsChannel);
                }
                else
                {
                    if (messageContent.Contains("Construction"))
                    {
                        if (!IsSpamMessage(messageContent))
                        {
                            // Cooldown example: with MinutesBetweenSpam 10, a text first posted at
                            // minute 0 is dropped at minute 5 and posted again at minute 10, which
                            // also resets its timestamp. Each distinct text keeps its own entry.
                            if (lastSentTimes.ContainsKey(messageContent))
                            {
                                DateTime lastSentTime = lastSentTimes[messageContent];
                                TimeSpan timeSinceLastSent = DateTime.Now - lastSentTime;

                                if (timeSinceLastSent.TotalMinutes >= settings.MinutesBetweenSpam)
                                {
                                    // PostMessage is not awaited and catches its own Discord
                                    // errors. "finished" in the text makes the block green,
                                    // otherwise it is red.
                                    PostMessage(messageContent, messageContent.Contains("finished"), prodAlertsChannel);
                                    lastSentTimes[messageContent] = DateTime.Now;
                                }
                                else
                                {
                                    Console.WriteLine("Trying to post message but it's not been long enough yet");
                                }
                            }
                            else
                            {
                                PostMessage(messageContent, messageContent.Contains("finished"), prodAlertsChannel);
                                lastSentTimes[messageContent] = DateTime.Now;
                            }


                        }
                    }
                }
            }
        }

        /// <summary>
        /// Membership changes become diff blocks, where Discord shows a "+" line green and a "-"
        /// line red. Other messages leave colorCode empty and post nothing.
        /// </summary>
        private async Task SendTeamAlerts(TextMessage msg, IMessageChannel? teamAlertsChannel, Settings settings)
        {
            if (settings.UseTeamAlerts && teamAlertsChannel != null)
            {
                string messageToCheck = msg.Message.Message;

                string colorCode = "";

                if (messageToCheck.Contains("has joined your team.") || messageToCheck.Contains("has been promoted"))
                {
                    colorCode = "+"; // Green for joining team or being promoted
                }
                else if (messageToCheck.Contains("has left your team.") || messageToCheck.Contains("has been demoted"))
                {
                    colorCode = "-"; // Red for leaving team or being demoted
                }
                if (!string.IsNullOrEmpty(colorCode))
                {
                    string formattedMessage = $"```diff\n{colorCode} {msg.Message.Message}\n```";
                    await SendAlertMessageToChannel(teamAlertsChannel, formattedMessage, settings.TeamAlertsChannel);
                }
            }
        }

        /// <summary>
        /// Relays player chat only: messages without a username are skipped, and the game channel's
        /// enum name picks All, Team or Trade. Other channels and unresolved Discord channels are
        /// ignored. Output has the form "username: text".
        /// </summary>
        private async Task RelayChatMessages(TextMessage msg, Settings settings, IMessageChannel? allChatChannel, IMessageChannel? teamChatChannel, IMessageChannel? tradeChatChannel)
        {
            if (settings.RelayChats)
            {
                string channelName = msg.Message.Channel.ToString();

                if (channelName == "All" && !string.IsNullOrEmpty(msg.Message.Username) && allChatChannel != null)
                {
                    await SendMessageToChannel(allChatChannel, msg.Message.Username, msg.Message.Message, settings.AllChatChannel);
                }
                else if (channelName == "Team" && !string.IsNullOrEmpty(msg.Message.Username) && teamChatChannel != null)
                {
                    await SendMessageToChannel(teamChatChannel, msg.Message.Username, msg.Message.Message, settings.TeamChatChannel);
                }
                else if (channelName == "Trade" && !string.IsNullOrEmpty(msg.Message.Username) && tradeChatChannel != null)
                {
                    await SendMessageToChannel(tradeChatChannel, msg.Message.Username, msg.Message.Message, settings.TradeChatChannel);
                }
            }
        }

        /// <summary>
        /// Marks the connection healthy when a message containing "played this character for"
        /// arrives; LoopingCode reads the flag 10 seconds after sending its check.
        /// </summary>
        private async Task HandleAutoReconnect(TextMessage msg)
        {
            // Get connection status to ss game

            if (msg.Message.Message.Contains("played this character for"))
            {
                connectedToServer = true;
            }
        }

        /// <summary>
        /// Both commands reply in team chat wherever they were typed, and both take their numbers
        /// from the text after the first space of the whole message.
        /// </summary>
        private async Task HandleManhoursAndSavingsCommands(TextMessage msg, StarSonataApi.StarSonataApi ssApi, Settings settings)
        {
            if (msg.Message.Message.Contains("!manhours "))
            {
                string manhoursString = msg.Message.Message;

                // With no space, IndexOf gives -1 and Substring(0) keeps the whole text, which
                // then fails to parse and yields the usage reply.
                int firstSpaceIndex = manhoursString.IndexOf(' ');
                string numbersSubstring = manhoursString.Substring(firstSpaceIndex + 1).Trim();
                // Exactly two tokens are needed. Extra spaces between the numbers create empty
                // tokens and also yield the usage reply.
                string[] numbers = numbersSubstring.Split(' ');

                if (numbers.Length == 2 && double.TryParse(numbers[0], out double manhours) && double.TryParse(numbers[1], out double maxWorkers))
                {
                    double bonusSpeed = settings.ConstructionBonusMax;
                    // Worked example: 3600 manhours and 10 workers give 3600 seconds, or 1.00
                    // hours without bonus. With ConstructionBonusMax 50 the time is divided by
                    // 1.5, giving 2400 seconds, or 0.67 hours.
                    float seconds = (float)(manhours / maxWorkers * 10);


                    float secondsNonBonus = (float)(manhours / maxWorkers * 10);
                    float minutesNonBonus = secondsNonBonus / 60f;
                    float hoursNonBonus = minutesNonBonus / 60f;

                    float buildSpeedBonus = (float)bonusSpeed / 100;
                    seconds /= buildSpeedBonus + 1;
                    float mins = seconds / 60;
                    float hours = mins / 60;

                    string formattedNumber = hours.ToString("F2");
                    string formattedNumberNonBonus = hoursNonBonus.ToString("F2");

                    ssApi.SendChatAsync("Prod Build Time [" + settings.ConstructionBonusMax.ToString() + "%]:  " + formattedNumber + " hours.  Normal Build Time [No Bonus]: " + formattedNumberNonBonus + " hours.", StarSonataApi.Objects.MessageChannel.Team);
                }
                else
                {
                    ssApi.SendChatAsync("Invalid !manhours command. Usage: !manhours <manhours> <max_workers>", StarSonataApi.Objects.MessageChannel.Team);
                }
            }

            if (msg.Message.Message.Contains("!savings"))
            {
                string savingsString = msg.Message.Message;
                int firstSpaceIndex = savingsString.IndexOf(' ');
                string numbersSubstring = savingsString.Substring(firstSpaceIndex + 1).Trim();

                if (double.TryParse(numbersSubstring, out double amountToBuild))
                {
                    // Multiplying by the amount and dividing by it again leaves 0.9^log10(amount),
                    // so only the amount's magnitude matters. 100 gives 1 - 0.81 = 19%, and 1000
                    // gives 27.1%, which rounds to 27.
                    double total = (1 - (amountToBuild * Math.Pow(0.9, Math.Log10(amountToBuild)) / amountToBuild)) * 100;

                    int roundedTotal = (int)Math.Round(total);
                    // Savings above 27% are capped: 10000 computes 34% and reports 27%.
                    if (roundedTotal > 27)
                    {
                        roundedTotal = 27;
                    }
                    // Example: 1000 builds at 27% gives floor(270) = 270 extra builds.
                    double amountExtraYouCanBuild = (Math.Floor((amountToBuild / 100.0) * roundedTotal));

                    ssApi.SendChatAsync($"You will make a saving of: {roundedTotal}%. If you build {amountToBuild}, you will save approximately {amountExtraYouCanBuild} builds worth **Check BP for discount**.", StarSonataApi.Objects.MessageChannel.Team);
                }
                else
                {
                    ssApi.SendChatAsync("Invalid !savings command. Usage: !savings <amount_to_build>", StarSonataApi.Objects.MessageChannel.Team);
                }
            }
        }

        /// <summary>
        /// Each command is matched by substring and checked independently, so one message holding
        /// several command strings triggers each of them in this order. The fleet's public/private
        /// mode lives only in isInPublicMode, which starts private on every process start.
        /// </summary>
        private async Task HandleFleetCommands(TextMessage msg, StarSonataApi.StarSonataApi ssApi, Settings settings, IMessageChannel? fleetAlertsChannel)
        {
            if (msg.Message.Message.Contains(settings.CheckFleetStatus))
            {
                if (isInPublicMode)
                {
                    ssApi.SendChatAsync("Team Fleet Status: Public", StarSonataApi.Objects.MessageChannel.Team);

                }
                else
                {
                    ssApi.SendChatAsync("Team Fleet Status: Private", StarSonataApi.Objects.MessageChannel.Team);
                }
            }

            if (msg.Message.Message.Contains(settings.CreateFleetCommand))
            {
                ssApi.SendChatAsync("/squadcreate", StarSonataApi.Objects.MessageChannel.Team);
                ssApi.SendChatAsync("Team Fleet has been recreated", StarSonataApi.Objects.MessageChannel.Team);

                // The alert goes out only when a fleet channel ID is configured; otherwise its
                // text is written to the console.
                if (settings.FleetAlertsChannel != 0)
                {
                    string messageToSend = msg.Message.Username + ": Reset the team fleet";
                    await SendAlertMessageToChannel(fleetAlertsChannel, messageToSend, settings.FleetAlertsChannel);
                }
                else
                {
                    Console.WriteLine("Tried to send a fleet alert but there is no channel set for the alerts. The alert was: " + msg.Message.Username + ": Reset the team fleet");
                }
            }

            if (msg.Message.Message.Contains(settings.FleetKickCommand))
            {
                // Everything after the command, minus leading whitespace, becomes the target.
                // Example: with a kick command of "!kick", the text "!kick   Bob Smith" sends
                // "/squadboot Bob Smith".
                int index = msg.Message.Message.IndexOf(settings.FleetKickCommand) + settings.FleetKickCommand.Length;
                while (index < msg.Message.Message.Length && char.IsWhiteSpace(msg.Message.Message[index]))
                {
                    index++;
                }

                string wordsAfterBoot = msg.Message.Message.Substring(index);
                ssApi.SendChatAsync("/squadboot " + wordsAfterBoot, StarSonataApi.Objects.MessageChannel.Team);
            }

            if (msg.Message.Message.Contains(settings.ToggleFleetPublicCommand))// MAKE FLEET PUBLIC OR PRIVATE
            {
                // Going private posts a green block and going public a red one.
                if (isInPublicMode == true)//IS PUBLIC SO MAKE PRIVATE
                {
                    isInPublicMode = false;
                    ssApi.SendChatAsync("Team Fleet No Longer In Public Mode", StarSonataApi.Objects.MessageChannel.Team);

                    string greenMessage = "```diff\n+ " + msg.Message.Username + " set the team fleet to private \n```";
                    await SendAlertMessageToChannel(fleetAlertsChannel, greenMessage, settings.FleetAlertsChannel);
                }
                else //IS PRIVATE SO MAKE PUBLIC
                {
                    isInPublicMode = true;
                    ssApi.SendChatAsync("Team Fleet Now In Public Mode", StarSonataApi.Objects.MessageChannel.Team);

                    string redMessage = "```diff\n- " + msg.Message.Username + " set the team fleet to public \n```";
                    await SendAlertMessageToChannel(fleetAlertsChannel, redMessage, settings.FleetAlertsChannel);
                }
            }

            if (msg.Message.Message.Contains(settings.JoinFleetCommand)) // INVITE PEOPLE TO THE TEAM FLEET
            {
                // Stops when the message also holds the kick, toggle or status command, so those
                // commands do not also send invites.
                if ((msg.Message.Message.Contains(settings.FleetKickCommand) || msg.Message.Message.Contains(settings.ToggleFleetPublicCommand)) || msg.Message.Message.Contains(settings.CheckFleetStatus))
                {
                    return;
                }

                // The sender is invited first; the lookup below then invites the alts of the
                // sender's group.
                if (msg.Message.Username != null)
                {
                    ssApi.SendChatAsync($"/squadinvite " + msg.Message.Username, StarSonataApi.Objects.MessageChannel.Team);
                }


                // The lookup is by exact character name. With no match, mainCharacter is null and
                // the sender is told they are not listed.
                var (mainCharacter, altCharacters) = await GetCharactersToInvite(msg.Message.Username, 0);

                if (mainCharacter != null)
                {
                    if (mainCharacter != null && altCharacters.Any())
                    {
                        if (altCharacters.Count > 0)
                        {
                            if (msg.Message.Username != "")
                            {
                                // Every alt in the group is invited, including the sender when the
                                // sender is one of them.
                                foreach (string altchar in altCharacters)
                                {
                                    ssApi.SendChatAsync($"/squadinvite " + altchar, StarSonataApi.Objects.MessageChannel.Team);
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (msg.Message.Username != "")
                    {
                        ssApi.SendChatAsync($"Hey " + msg.Message.Username + ", You're not part of a squad on the list", StarSonataApi.Objects.MessageChannel.Team);
                    }
                }
            }
        }


        /// <summary>
        /// Requests unprivileged intents plus message content, which the Discord relay needs to
        /// read message text. Optional settings point the gateway and REST API at other hosts, and
        /// empty values keep the library defaults. Reads configSettings, so MainAsync must set it
        /// first.
        /// </summary>
        private async Task<DiscordSocketConfig> LoadSocketConfig()
        {
            DiscordSocketConfig discordConfig = new DiscordSocketConfig
            {
                GatewayIntents = GatewayIntents.AllUnprivileged | GatewayIntents.MessageContent,
                LogLevel = LogSeverity.Info
            };
            if (!string.IsNullOrEmpty(configSettings.DiscordGatewayUrl))
            {
                discordConfig.GatewayHost = configSettings.DiscordGatewayUrl;
            }
            if (!string.IsNullOrEmpty(configSettings.DiscordApiUrl))
            {
                discordConfig.RestClientProvider = _ => DefaultRestClientProvider.Instance(configSettings.DiscordApiUrl);
            }

            return discordConfig;
        }

        /// <summary>
        /// Returns null when the file cannot be read, the JSON is invalid, or it deserializes to
        /// null (for example a file containing only null). Other exceptions propagate to MainAsync.
        /// </summary>
        private async Task<Settings> LoadSettingsAsync()
        {
            {
                try
                {
                    string json = await File.ReadAllTextAsync("Configuration/StarSonataInfo.json");
                    Settings settings = JsonConvert.DeserializeObject<Settings>(json);

                    if (settings != null)
                    {
                        return settings;
                    }
                    else
                    {
                        Console.WriteLine("Error loading settings: Deserialization failed.");
                        return null;
                    }
                }
                catch (IOException ex)
                {
                    Console.WriteLine("Error loading settings: " + ex.Message);
                    return null;
                }
                catch (JsonException ex)
                {
                    Console.WriteLine("Error loading settings: " + ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Posts "username: content"; a null channel only logs the configured ID.
        /// </summary>
        private async Task SendMessageToChannel(IMessageChannel channel, string username, string content, ulong channelId)
        {
            if (channel != null)
            {
                await channel.SendMessageAsync(username + ": " + content);
            }
            else
            {
                Console.WriteLine($"Error: Could not find channel with ID {channelId}");
            }
        }

        /// <summary>
        /// Like SendMessageToChannel but posts the content unchanged, for preformatted alerts.
        /// </summary>
        private async Task SendAlertMessageToChannel(IMessageChannel channel, string content, ulong channelId)
        {
            if (channel != null)
            {
                await channel.SendMessageAsync(content);
            }
            else
            {
                Console.WriteLine($"Error: Could not find channel with ID {channelId}");
            }
        }
        /// <summary>
        /// Fleet mode as last set through the toggle command; it is never read back from the game.
        /// </summary>
        bool isInPublicMode = false;

        /// <summary>
        /// A message is spam when it contains any configured keyword as a substring; an empty
        /// SpamItems list marks nothing as spam.
        /// </summary>
        private bool IsSpamMessage(string messageContent)
        {
            return configSettings.SpamItems.Any(keyword => messageContent.Contains(keyword));
        }

        /// <summary>
        /// async void, so callers cannot await it or observe its errors, and Discord send failures
        /// are caught and logged here. With SendAlertsToTeamChat on, the plain text is also echoed
        /// to team chat, even when the Discord channel is null.
        /// </summary>
        private async void PostMessage(string messageContent, bool isFinishedMessage, IMessageChannel channelToSendMessage)
        {
            string formattedMessage = isFinishedMessage ? "```diff\n+ " + messageContent + "\n```" : "```diff\n- " + messageContent + "\n```";
            if (channelToSendMessage != null)
            {
                try
                {
                    await channelToSendMessage.SendMessageAsync(formattedMessage);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to post a production alert to discord: " + ex.Message);
                }
            }

            if (configSettings.SendAlertsToTeamChat)
            {
                ssApi.SendChatAsync(messageContent, StarSonataApi.Objects.MessageChannel.Team);
            }
        }

        /// <summary>
        /// Makes up to 30 login attempts spaced waitTime minutes apart and reports each failure to
        /// ErrorChannel. After 30 failures it pauses 5 minutes and calls itself for another round
        /// of 30. A success sets AppState to Ready, which opens the Discord-to-game relay.
        /// </summary>
        private async Task TryGameLoginAsync(
            StarSonataApi.StarSonataApi ssApi,
            DiscordSocketClient discordApi,
            Settings settings)
        {
            bool connected = false;
            bool semaphoreEntered = false;

            try
            {
                // A zero timeout makes this a try-acquire: a second caller returns immediately
                // instead of queueing a second login sequence.
                semaphoreEntered = await loginSemaphore.WaitAsync(0).ConfigureAwait(false);

                if (!semaphoreEntered)
                {
                    return; // Exit if the semaphore couldn't be acquired
                }

                for (int i = 0; i < 30; i++)
                {
                    if (AppState == EAppState.ManuallyStopped)
                    {
                        return;
                    }

                    AppState = EAppState.WaitingForLogin;


                    try
                    {
                        // Login exceptions are discarded; IsConnected alone decides success.
                        await ssApi.TryLoginAsync(settings.GameUsername, settings.GamePassword);
                    }
                    catch (Exception)
                    {
                    }

                    if (!ssApi.IsConnected)
                    {
                        lock (this)
                        {
                            lastError = DateTime.Now;
                        }

                        if (await discordApi.GetChannelAsync(settings.ErrorChannel) is IMessageChannel errorChannel)
                        {
                            await errorChannel.SendMessageAsync(
                                $"Error: Login attempt {i + 1} of 30 failed. Trying again in {waitTime} minutes.");
                        }
                        else
                        {
                            Console.WriteLine("Error, No error channel found with the listed ID");
                        }

                        await Task.Delay(TimeSpan.FromMinutes(waitTime));
                    }
                    else
                    {
                        connected = true;

                        // If the state became ManuallyStopped during the attempt, the connection
                        // is kept but the app stays stopped, and Ready is recorded for when it
                        // resumes.
                        if (AppState == EAppState.ManuallyStopped)
                        {
                            PreStoppedState = EAppState.Ready;
                            break;
                        }

                        AppState = EAppState.Ready;
                        break;
                    }
                }

                if (!connected)
                {
                    lock (this)
                    {
                        lastError = DateTime.Now;
                    }

                    await Task.Delay(TimeSpan.FromMinutes(5));

                    // The semaphore is released before the recursive call so that call can acquire
                    // it. The flag is cleared so the finally block does not release it a second
                    // time.
                    loginSemaphore.Release();
                    semaphoreEntered = false;
                    await TryGameLoginAsync(ssApi, discordApi, settings);
                }
            }
            finally
            {
                if (semaphoreEntered)
                {
                    loginSemaphore.Release();
                }
            }
        }
        IMessageChannel? _teamChatChannel;
        IMessageChannel? _tradeChatChannel;
        IMessageChannel? _allChatChannel;
        IMessageChannel? _fleetAlertsChannel;
        IMessageChannel? _teamAlertsChannel;
        IMessageChannel? _baseAlertsChannel;
        IMessageChannel? _prodAlertsChannel;


        /// <summary>
        /// Reads TeamCharacters.json, a list of groups with MainCharacterName, AltCharacters and
        /// DiscordID. A nonzero ID selects the group by DiscordID; otherwise a group matches when
        /// the name equals its main or any alt exactly, case included. The first matching group
        /// wins. With none, main is null and the list is empty.
        /// </summary>
        public static async Task<(string MainCharacter, List<string> AltCharacters)> GetCharactersToInvite(string characterToFind, ulong optionalIDtoCheck = 0)
        {
            // Read the JSON file
            var charactersFile = await File.ReadAllTextAsync("Configuration/TeamCharacters.json");
            var teamData = JsonConvert.DeserializeObject<List<dynamic>>(charactersFile);

            dynamic matchingGroup;

            // Search for the group based on the provided criteria
            if (optionalIDtoCheck != 0)
            {
                // Search by Discord ID if optionalIDtoCheck is provided
                matchingGroup = teamData.FirstOrDefault(group =>
                    Convert.ToUInt64(group.DiscordID) == optionalIDtoCheck);
            }
            else
            {
                // Search by character name in MainCharacterName or AltCharacters
                matchingGroup = teamData.FirstOrDefault(group =>
                {
                    var mainMatch = group.MainCharacterName == characterToFind;
                    return mainMatch || ((JArray)group.AltCharacters).Any(alt => alt.ToString() == characterToFind);
                });
            }


            // If no group is found, return empty results
            if (matchingGroup == null)
            {
                return (null, new List<string>());
            }

            // Extract the MainCharacterName
            string mainCharacterName = matchingGroup.MainCharacterName.ToString();

            // Extract the AltCharacters, filtering out empty strings
            List<string> altCharacters = ((JArray)matchingGroup.AltCharacters)
                .Where(alt => !string.IsNullOrWhiteSpace(alt.ToString()))
                .Select(alt => alt.ToString())
                .ToList();

            // Return the MainCharacterName and AltCharacters
            return (mainCharacterName, altCharacters);
        }
    }
}

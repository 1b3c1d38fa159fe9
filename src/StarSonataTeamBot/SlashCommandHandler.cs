/*
 * Registers a fixed set of global Discord slash commands and answers them with game calculators
 * and small JSON-backed lists. InitializeAsync first registers the commands, then attaches
 * HandleInteraction, which switches on the command name and awaits one handler per name. The
 * calculator handlers (fusions, manhours, savings) compute from the options and reply once. The
 * list handlers read files under Configuration, relative to the working directory, on every call,
 * and rewrite a whole file when they change it. The owner and galaxy commands share
 * TeamGalaxies.json through LoadData and SaveData, editing the loaded JArray in place before
 * saving it; many handlers reply or defer first and later edit that original response, so their
 * helpers expect an already acknowledged interaction.
 */
using Discord.WebSocket;
using Discord;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StarSonataTeamBot.Configuration;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace StarSonataTeamBot
{

    public class SlashCommandHandler
    {
        /// <summary>
        /// Socket client used both to create the global commands and to raise the
        /// InteractionCreated event that drives every handler.
        /// </summary>
        private readonly DiscordSocketClient _client;
        /// <summary>
        /// Supplies the DiscordAdminUsers collection that gates /clear and /adminremoveowner. The
        /// manhours handler does not use it and reads its own Settings from a file instead.
        /// </summary>
        private readonly Settings _settings;
        private JObject data;

        /// <summary>
        /// Only stores the dependencies; nothing talks to Discord until InitializeAsync is awaited.
        /// </summary>
        public SlashCommandHandler(DiscordSocketClient client, Settings settings)
        {
            _client = client;
            _settings = settings;
        }

        /// <summary>
        /// Registration is awaited before the event is attached, so interactions are handled only
        /// once every command has been created; if any registration throws, the exception
        /// propagates out and HandleInteraction is never attached.
        /// </summary>
        public async Task InitializeAsync()
        {
            await RegisterCommandsAsync();
            _client.InteractionCreated += HandleInteraction;
        }
        /// <summary>
        /// Fetches the current global commands and deletes them one at a time, awaiting each
        /// deletion in turn.
        /// </summary>
        private async Task DeleteExistingGlobalCommands()
        {
            var globalCommands = await _client.GetGlobalApplicationCommandsAsync();
            foreach (var command in globalCommands)
            {
                await command.DeleteAsync();
            }
        }

        /// <summary>
        /// Each builder's name must match a case string in HandleInteraction's switch, and each
        /// option name must match the name that handler looks up, or the command reaches the
        /// default branch or fails its option lookup.
        /// </summary>
        private async Task RegisterCommandsAsync()
        {
            // Number options reach the handler as a double, which is why HandleFusionCommand casts
            // the option value to double.
            var fusionCommand = new SlashCommandBuilder()
                .WithName("fusions")
                .WithDescription("Calculates the remaining time based on fusion cells")
                .AddOption("amount", ApplicationCommandOptionType.Number, "Number of fusion cells", isRequired: true);

            // The single name option is read positionally with First() in HandleAugCommand, so
            // adding options ahead of it would change what is searched.
            var augCommand = new SlashCommandBuilder()
                .WithName("aug")
                .WithDescription("Lookup augs from the list")
                .AddOption("name", ApplicationCommandOptionType.String, "Aug Name", isRequired: true);

            // All three options are declared as strings and parsed later with TryParse, so
            // non-numeric text gets a friendly error reply instead of being rejected by Discord.
            var manhoursCommand = new SlashCommandBuilder()
                .WithName("manhours")
                .WithDescription("Another command description")
                .AddOption("manhours", ApplicationCommandOptionType.String, "Manhours", isRequired: true)
                .AddOption("maxworkers", ApplicationCommandOptionType.String, "Max Workforce", isRequired: true)
                .AddOption("completion", ApplicationCommandOptionType.String, "Percent Complete? (0 by default)", isRequired: false);

            // Both options are Number, so both arrive as doubles; the second is required here, yet
            // the handler still treats a missing or zero value as "no cost given".
            var savingsCommand = new SlashCommandBuilder()
                .WithName("savings")
                .WithDescription("Calculate savings amount for bulk builds")
                .AddOption("amount", ApplicationCommandOptionType.Number, "Build Amount", isRequired: true)
                .AddOption("creditcostperbuild", ApplicationCommandOptionType.Number, "Credit Cost Per Unit", isRequired: true);

            var listGalaxiesCommand = new SlashCommandBuilder()
                .WithName("listgals")
                .WithDescription("List Galaxies owned by named player")
                .AddOption("owner", ApplicationCommandOptionType.String, "Owner Name", isRequired: true);

            var addGalaxiesCommand = new SlashCommandBuilder()
                .WithName("addgal")
                .WithDescription("Add galaxy to owners list")
                .AddOption("owner", ApplicationCommandOptionType.String, "Owner Name", isRequired: true)
                .AddOption("galaxy", ApplicationCommandOptionType.String, "Galaxy Name", isRequired: true);

            var removeGalaxiesCommand = new SlashCommandBuilder()
                .WithName("removegal")
                .WithDescription("remove galaxy from owners list")
                .AddOption("owner", ApplicationCommandOptionType.String, "Owner Name", isRequired: true)
                .AddOption("galaxy", ApplicationCommandOptionType.String, "Galaxy Name", isRequired: true);

            // The Discord ID is taken as a string and stored unchanged in the owner's JSON entry
            // under the "Discord ID" key.
            var addOwnerCommand = new SlashCommandBuilder()
                .WithName("addowner")
                .WithDescription("Add name to owners list")
                .AddOption("owner", ApplicationCommandOptionType.String, "Owner Name", isRequired: true)
                .AddOption("discordid", ApplicationCommandOptionType.String, "Owner Discord ID", isRequired: true);

            var galaxiesCommand = new SlashCommandBuilder()
                .WithName("galaxies")
                .WithDescription("Lists all galaxies");

            var ownersCommand = new SlashCommandBuilder()
                .WithName("owners")
                .WithDescription("Lists all owners");

            var stellasCommand = new SlashCommandBuilder()
                .WithName("stellas")
                .WithDescription("Lists all known stella DGs");

            var addStellaCommand = new SlashCommandBuilder()
                .WithName("addstella")
                .WithDescription("Add location to Stellas list")
                .AddOption("galaxy", ApplicationCommandOptionType.String, "Galaxy Name", isRequired: true)
                .AddOption("dg", ApplicationCommandOptionType.String, "DG Number", isRequired: true);

            var cyborgsCommand = new SlashCommandBuilder()
                .WithName("cyborgs")
                .WithDescription("Lists all known cyborg DGs");

            var addCyborgCommand = new SlashCommandBuilder()
                .WithName("addcyborg")
                .WithDescription("Add location to cyborg list")
                .AddOption("galaxy", ApplicationCommandOptionType.String, "Galaxy Name", isRequired: true)
                .AddOption("dg", ApplicationCommandOptionType.String, "DG Number", isRequired: true);

            var ubersCommand = new SlashCommandBuilder()
                .WithName("ubers")
                .WithDescription("Lists all known uber DGs");

            // The name option is matched as a case-insensitive substring, so one call can move
            // several ubers at once.
            var updateubersCommand = new SlashCommandBuilder()
                .WithName("updateuberlocation")
                .WithDescription("Update known uber locations")
                .AddOption("name", ApplicationCommandOptionType.String, "Uber Name (Can be partial e.g Sputty or Watt", isRequired: true)
                .AddOption("location", ApplicationCommandOptionType.String, "Uber Location", isRequired: true);

            var squadlistCommand = new SlashCommandBuilder()
                .WithName("squad")
                .WithDescription("List Squad Member");

            var whoisCommand = new SlashCommandBuilder()
                .WithName("whois")
                .WithDescription("Who Is lookup")
                .AddOption("name", ApplicationCommandOptionType.String, "Name to lookup", isRequired: true);

            // Admin-only at run time: HandleRemoveOwnerCommand checks the caller against the
            // configured admin users before it changes anything.
            var removeOwnerCommand = new SlashCommandBuilder()
                .WithName("adminremoveowner")
                .WithDescription("Remove owner from list")
                .AddOption("name", ApplicationCommandOptionType.String, "Name to remove", isRequired: true);

            // /clear command
            var clearCommand = new SlashCommandBuilder()
                .WithName("clear")
                .WithDescription("Remove Messages")
                .AddOption("amount", ApplicationCommandOptionType.Number, "Number of messages to remove", isRequired: true);

            // Register all commands
            await _client.CreateGlobalApplicationCommandAsync(fusionCommand.Build());
            // The registrations are awaited in sequence, so a failure on one command stops the
            // ones after it and surfaces to InitializeAsync.
            await _client.CreateGlobalApplicationCommandAsync(augCommand.Build());
            await _client.CreateGlobalApplicationCommandAsync(manhoursCommand.Build());
            await _client.CreateGlobalApplicationCommandAsync(savingsCommand.Build());
            await _client.CreateGlobalApplicationCommandAsync(listGalaxiesCommand.Build());
            await _client.CreateGlobalApplicationCommandAsync(addGalaxiesCommand.Build());
            await _client.CreateGlobalApplicationCommandAsync(removeGalaxiesCommand.Build());
            await _client.CreateGlobalApplicationCommandAsync(addOwnerCommand.Build());
            await _client.CreateGlobalApplicationCommandAsync(galaxiesCommand.Build());
            await _client.CreateGlobalApplicationCommandAsync(ownersCommand.Build());
            await _client.CreateGlobalApplicationCommandAsync(stellasCommand.Build());
            await _client.CreateGlobalApplicationCommandAsync(cyborgsCommand.Build());
            await _client.CreateGlobalApplicationCommandAsync(addStellaCommand.Build());
            await _client.CreateGlobalApplicationCommandAsync(addCyborgCommand.Build());
            await _client.CreateGlobalApplicationCommandAsync(ubersCommand.Build());
            await _client.CreateGlobalApplicationCommandAsync(updateubersCommand.Build());
            await _client.CreateGlobalApplicationCommandAsync(squadlistCommand.Build());
            await _client.CreateGlobalApplicationCommandAsync(whoisCommand.Build());
            await _client.CreateGlobalApplicationCommandAsync(removeOwnerCommand.Build());
            // Register the /clear command
            await _client.CreateGlobalApplicationCommandAsync(clearCommand.Build());
        }
        /// <summary>
        /// Handles the /clear slash command, which deletes a specified number of messages from the channel where the command was invoked.
        /// </summary>
        /// <remarks>The /clear command is an admin-only command. Only users with administrative privileges can execute this
        /// command. Messages are deleted in batches to comply with Discord's rate limits. If fewer messages exist than the
        /// specified count, all available messages are deleted.</remarks>
        /// <param name="command">The slash command context, which must contain an 'amount' option specifying the number of messages to delete.
        /// The command must be executed by a user with administrative privileges in a text channel.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public async Task HandleClearCommand(SocketSlashCommand command)
        {

            
            // The nested catch below reports any failure to the user, and if that reply itself
            // fails, for example because the interaction was already deferred, it logs both
            // messages to the console.
            try
            {

                // /clear declares a single option, so the first option is the amount.
                var countOption = command.Data.Options.First().Value;
                // A Number option is boxed as a double; any other runtime type falls through to
                // the "Invalid count value." reply.
                if (countOption is double doubleCount)
                {
                   
                    // The cast truncates toward zero, so an amount of 3.9 deletes 3 messages and
                    // 0.5 becomes 0, which the positive check below rejects.
                    int count = (int)doubleCount;
                    var userId = command.User.Id;
                    // The admin check comes before the count checks, so a non-admin gets the
                    // admin-only reply whatever amount was given.
                    if (_settings.DiscordAdminUsers.Contains(userId))
                    {

                        // Validate count
                        if (count <= 0)
                        {
                            // These early replies use RespondAsync because nothing has
                            // acknowledged the interaction yet; after DeferAsync below, that call
                            // could not be used.
                            await command.RespondAsync("Count must be a positive number.", ephemeral: true);
                            return;
                        }

                        // Set a reasonable maximum limit based on your needs
                        const int maxLimit = 100;
                        // With the cap at 100 and one added below, at most 101 messages are
                        // requested from the channel.
                        if (count > maxLimit)
                        {
                            await command.RespondAsync($"Count cannot exceed {maxLimit}.", ephemeral: true);
                            return;
                        }

                        // Increase count to include the /clear command itself
                        count += 1;

                        // Deferring creates the command's own response message in the channel, not
                        // ephemeral; from here on the result must be delivered with
                        // ModifyOriginalResponseAsync.
                        await command.DeferAsync(); // Show loading state for the user
                        // A channel that is not an ITextChannel makes this cast throw, which the
                        // outer catch turns into an error reply.
                        var channel = (ITextChannel)command.Channel; // Get the channel where the command was used

                        // Fetch messages in the channel (including the /clear command's own response, which is kept to edit below)
                        var response = await command.GetOriginalResponseAsync();
                        // The deferred response is excluded so the later edit has a message to
                        // change. Example: amount 25 gives count 26; up to 26 recent messages are
                        // fetched, the response is filtered out and at most 26 are kept, so the
                        // requested 25 messages plus one more can be removed.
                        var messages = (await channel.GetMessagesAsync(count).FlattenAsync()).Where(m => m.Id != response.Id).Take(count);

                        // Batch messages in groups of 10
                        var batches = messages.Select((msg, index) => new { msg, index = index / 10 })
                                              .GroupBy(x => x.index);

                        // Process each batch with a rate limit delay
                        foreach (var batch in batches)
                        {
                            // The pause comes before each batch, including the first, so three
                            // batches add about 1.5 seconds in total.
                            await Task.Delay(500); // Rate limit delay (500ms)
                            var batchMessages = batch.Select(x => x.msg).ToList();
                            // Deletes the whole batch in one bulk call rather than one request per
                            // message.
                            await channel.DeleteMessagesAsync(batchMessages);
                        }

                        // Edit the original response to notify success
                        await command.ModifyOriginalResponseAsync(msg => msg.Content = $"Deleted {count - 1} messages!");
                    }
                    else
                    {
                        // Non-admins get an ephemeral refusal and nothing is fetched or deleted.
                        await command.RespondAsync("This is an admin-only command!", ephemeral: true);
                    }

                }
                else
                {
                    // Reached when the option value is not a double.
                    await command.RespondAsync("Invalid count value.", ephemeral: true);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await command.RespondAsync("An error occurred while using the /clear command: " + ex.Message, ephemeral: true);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to send error message to user: " + e.Message);
                    Console.WriteLine("Original error: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Removes the specified owner and all associated galaxies from the owner list if the owner exists.
        /// </summary>
        /// <remarks>If the specified owner is found, the owner and all their associated galaxies are removed
        /// from persistent storage. If the owner does not exist, no changes are made. The method also saves the updated
        /// owner list before returning.</remarks>
        /// <param name="owner">The name of the owner to remove, along with all galaxies associated with that owner. The comparison is
        /// case-insensitive.</param>
        /// <returns>true if the owner and all their galaxies were successfully removed; otherwise, false.</returns>
        private bool RemoveOwnerAndGalaxies(string owner)
        {
            var playerData = LoadData();
            // Matching here ignores case, unlike the other owner lookups in this class, which use
            // exact string equality.
            var ownerToRemove = playerData.FirstOrDefault(p => p["Name"].ToString().Equals(owner, StringComparison.OrdinalIgnoreCase));
            if (ownerToRemove != null)
            {
                // The owner's galaxies live inside the owner object, so removing that one array
                // element removes them too.
                playerData.Remove(ownerToRemove);
                // The file is rewritten only when an owner was found; a miss leaves
                // TeamGalaxies.json untouched.
                SaveData(playerData);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Single entry point for InteractionCreated; it dispatches slash commands by name and
        /// awaits the handler, so one command is fully processed before this task completes.
        /// </summary>
        private async Task HandleInteraction(SocketInteraction arg)
        {
            // The handlers below wrap their own work in try/catch blocks, so this catch mostly
            // sees failures from the dispatch itself or from the unknown-command reply.
            try
            {
                // Interactions that are not slash commands, such as buttons or autocomplete, are
                // ignored without any reply.
                if (arg is SocketSlashCommand command)
                {
                    // These case strings must stay identical to the names given to WithName in
                    // RegisterCommandsAsync.
                    switch (command.Data.Name)
                    {
                        case "fusions":
                            await HandleFusionCommand(command);
                            break;
                        case "aug":
                            await HandleAugCommand(command);
                            break;
                        case "manhours":
                            await HandleManhoursCommand(command);
                            break;
                        case "savings":
                            await HandleSavingsCommand(command);
                            break;
                        case "listgals":
                            await HandleListGalsCommand(command);
                            break;
                        case "addgal":
                            await HandleAddGalaxyCommand(command);
                            break;
                        case "removegal":
                            await HandleRemoveGalaxyCommand(command);
                            break;
                        case "addowner":
                            await HandleAddOwnerCommand(command);
                            break;
                        case "galaxies":
                            await HandleListAllGalsCommand(command);
                            break;
                        case "owners":
                            await HandleListOwnersCommand(command);
                            break;
                        case "stellas":
                            await HandleDisplayStellaDataCommand(command);
                            break;
                        case "addstella":
                            await HandleAddStellaLocationCommand(command);
                            break;
                        case "cyborgs":
                            await HandleDisplayCyborgDataCommand(command);
                            break;
                        case "addcyborg":
                            await HandleAddCyborgLocationCommand(command);
                            break;
                        case "ubers":
                            await HandleDisplayUberDataCommand(command);
                            break;
                        case "updateuberlocation":
                            await HandleChangeUberLocationCommand(command);
                            break;
                        case "squad":
                            await HandleListPlayersCharactersCommand(command);
                            break;
                        case "whois":
                            await HandleWhoIsCommand(command);
                            break;
                        case "adminremoveowner":
                            await HandleRemoveOwnerCommand(command);
                            break;
                        case "clear":
                            await HandleClearCommand(command);
                            break;
                        default:
                            // Covers commands that Discord still lists but this switch no longer
                            // handles; this reply is not ephemeral.
                            await command.RespondAsync("Unknown command.");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the full exception, including its stack trace, rather than only the
                // message.
                Console.WriteLine($"Error in HandleInteraction: {ex}");

                if (arg is SocketSlashCommand cmd)
                {
                    // If the failing handler had already responded, this reply can itself throw,
                    // and that exception leaves the event handler.
                    await cmd.RespondAsync("An error occurred while processing your request. Please try again later.", ephemeral: true);
                }
            }
        }
        /// <summary>
        /// Converts a fusion cell count into ownership time, assuming 100 cells last 10 minutes.
        /// </summary>
        private async Task HandleFusionCommand(SocketSlashCommand command)
        {

            try
            {
                // Retrieve the number of fusion cells from the first option (index 0)
                var fusionCells = (double)command.Data.Options.First().Value;

                // Calculate remaining minutes for 100 fusion cells extracting by 10 minutes
                var minutes = (int)fusionCells / 100 * 10;

                // Convert remaining minutes to days, hours, and minutes
                int remainingDays = minutes / 1440;
                // Example: 15000 cells gives 1500 minutes, which is 1 day (1440), then 60 / 60 = 1
                // hour, and 1500 % 60 = 0 minutes.
                int remainingHours = (minutes % 1440) / 60;
                // Taking minutes % 60 directly gives the same result as taking it after removing
                // days, because 1440 is a multiple of 60.
                int remainingMinutes = minutes % 60;

                string result = "";

                // Build the result string based on remaining time
                if (remainingDays > 0)
                {
                    // Each part is appended only when it is nonzero, so fewer than 100 cells leave
                    // result empty and the reply has a blank duration.
                    result += $"{remainingDays} day{(remainingDays > 1 ? "s" : "")} ";
                }
                if (remainingHours > 0)
                {
                    result += $"{remainingHours} hour{(remainingHours > 1 ? "s" : "")} ";
                }
                if (remainingMinutes > 0)
                {
                    result += $"{remainingMinutes} minute{(remainingMinutes > 1 ? "s" : "")}";
                }

                // Here's the output to the console
                Console.WriteLine($"The galaxy will remain owned for {result} with {fusionCells} fusion cells");

                // Send the response back to the user
                await command.RespondAsync($"The galaxy will remain owned for {result} with {fusionCells} fusion cells", ephemeral: true);


            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Searches the aug list by a name fragment and replies with the stats of up to the embed's
        /// field limit of matches.
        /// </summary>
        private async Task HandleAugCommand(SocketSlashCommand command)
        {

            try
            {
                // Retrieve the aug name from the first option (index 0)
                string augName = command.Data.Options.First().Value.ToString();

                // Load the JSON data from the file
                string jsonAugs = File.ReadAllText("Configuration/augstats.json");

                // Deserialize the JSON into a list of Item objects
                List<Item> items = JsonConvert.DeserializeObject<List<Item>>(jsonAugs);

                // Search for the item by name (case-insensitive, partial match)
                List<Item> matchingItems = items.Where(item => item.Name.Contains(augName, StringComparison.OrdinalIgnoreCase)).ToList();

                if (matchingItems.Any())
                {
                    EmbedBuilder embedBuilder = new EmbedBuilder
                    {
                        Title = "Matching Augmenters",
                        Color = Color.Green
                    };

                    // Take caps the fields at the builder's MaxFieldCount so the embed stays
                    // within its field limit; extra matches are silently left out.
                    foreach (var foundItem in matchingItems.Take(EmbedBuilder.MaxFieldCount))
                    {
                        // Each statistic becomes a "key: value" line in that item's field, in the
                        // order the Statistics collection yields them.
                        string stats = string.Join("\n", foundItem.Statistics.Select(stat => $"{stat.Key}: {stat.Value}"));
                        embedBuilder.AddField(foundItem.Name, stats);
                    }

                    await command.RespondAsync(embed: embedBuilder.Build(), ephemeral: true);
                }
                else
                {
                    // An empty match list gets a plain ephemeral text reply instead of an empty
                    // embed.
                    await command.RespondAsync("No matching items found.", ephemeral: true);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // The exception message is appended straight after the sentence, without a
                    // separating space.
                    await command.RespondAsync("An error occurred while processing your request. Please try again later." + ex.Message, ephemeral: true);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to send error message to user: " + e.Message);
                    Console.WriteLine("Original error: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Estimates the time left on a build from total manhours, maximum workforce, percent
        /// already done and a construction speed bonus read from configuration.
        /// </summary>
        private async Task HandleManhoursCommand(SocketSlashCommand command)
        {
            try
            {
                // Extract parameters from the command options
                string manhours = command.Data.Options.First(o => o.Name == "manhours").Value.ToString();
                string maxWorkforce = command.Data.Options.First(o => o.Name == "maxworkers").Value.ToString();
                // Completion is optional; a missing option or a null value becomes "0", so the
                // build is treated as not started.
                string completion = command.Data.Options.FirstOrDefault(o => o.Name == "completion")?.Value?.ToString() ?? "0";

                // Both values must parse as doubles in the current culture's number format;
                // otherwise the else branch asks for valid input.
                if (double.TryParse(manhours, out double manhourValue) &&
                    double.TryParse(maxWorkforce, out double maxWorkforceValue))
                {
                    // Completion must be a whole number from 0 to 100, so "50.5" or "150" gets the
                    // error reply and nothing is computed.
                    if (!int.TryParse(completion, out int completionValue) || completionValue < 0 || completionValue > 100)
                    {
                        await command.RespondAsync("Invalid completion percentage. Please provide a value between 0 and 100.", ephemeral: true);
                        return;
                    }

                    // This is a separate Settings object read from StarSonataInfo.json on every
                    // call, not the injected _settings.
                    var settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText("Configuration/StarSonataInfo.json"));

                    // Example: completion 25 gives 0.25, so 0.75 of the work remains.
                    double completionPercentage = completionValue / 100.0;
                    double remainingCompletion = 1 - completionPercentage;

                    // Use the configured constructionBonusMax value, or 100 if there are no settings
                    double constructionBonusMax = settings?.ConstructionBonusMax ?? 100;

                    // Calculate the time in seconds
                    float seconds = (float)((manhourValue / maxWorkforceValue) * 10.0 * remainingCompletion);

                    // Calculate time with construction bonus speed as a separate variable
                    float constructionBonusSpeed = (float)constructionBonusMax / 100f;
                    // The bonus percentage becomes an extra speed multiplier: 100% gives 1 + 1 =
                    // 2, halving 72000 seconds to 36000.
                    float secondsWithBonus = seconds / (constructionBonusSpeed + 1);
                    float minutesWithBonus = secondsWithBonus / 60;
                    float hoursWithBonus = minutesWithBonus / 60;

                    // Calculate remaining days, hours, and minutes
                    int remainingDays = (int)hoursWithBonus / 24;
                    // Continuing the example, 36000 seconds is 600 minutes or 10 hours, so days =
                    // 10 / 24 = 0 and hours = 10 % 24 = 10.
                    int remainingHours = (int)hoursWithBonus % 24;
                    // 600 minutes % 60 = 0, so the example reads "0 days, 10 hours, 0 minutes";
                    // every unit is shown, even when zero.
                    int remainingMinutes = (int)minutesWithBonus % 60;

                    // Format the time string
                    string timeString = $"{remainingDays} day{(remainingDays == 1 ? "" : "s")}, {remainingHours} hour{(remainingHours == 1 ? "" : "s")}, {remainingMinutes} minute{(remainingMinutes == 1 ? "" : "s")}";

                    // Construct an embed with the calculated values
                    Embed embed = new EmbedBuilder()
                        .WithTitle($"If the build is currently at {completionValue}%, it will take")
                        .WithDescription($"{timeString} to complete with a construction bonus speed of {constructionBonusMax}%.")
                        .WithColor(Discord.Color.Green)
                        .Build();

                    // Respond to the user with the embed
                    await command.RespondAsync(embed: embed, ephemeral: true);
                }
                else
                {
                    // Reached when manhours or max workers is not a number; completion is only
                    // checked after both pass.
                    await command.RespondAsync("Invalid input. Please provide valid manhours and max workers values.", ephemeral: true);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await command.RespondAsync("An error occurred while running the manhours command: " + ex.Message, ephemeral: true);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to send error message to user: " + e.Message);
                    Console.WriteLine("Original error: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Estimates the bulk-build discount for a build amount and, when a unit cost is given, the
        /// resulting totals.
        /// </summary>
        private async Task HandleSavingsCommand(SocketSlashCommand command)
        {
            try
            {

                double amountToBuild = (double)command.Data.Options.First(o => o.Name == "amount").Value;
                // A missing option becomes 0.0, and a zero or negative cost selects the
                // percentage-only reply below.
                double creditCostPerUnit = (double)(command.Data.Options.FirstOrDefault(o => o.Name == "creditcostperbuild")?.Value ?? 0.0);
                bool buildCostInput = creditCostPerUnit > 0;

                // Since amount * x / amount is x, this reduces to (1 - 0.9^log10(amount)) * 100:
                // 10 units give 10%, 100 units give 19%, 1000 units give about 27.1%, and 1 unit
                // gives 0%.
                double total = (1 - (amountToBuild * Math.Pow(.9, Math.Log10(amountToBuild))) / amountToBuild) * 100;

                int roundedTotal = (int)Math.Round(total);

                // The discount is capped at 27%, so any amount from about 1000 units up reports
                // the same saving.
                if (roundedTotal > 27)
                {
                    roundedTotal = 27;
                }

                // Savings use the rounded percentage: 100 units at 1000 credits each save 1000 *
                // 100 * 0.19 = 19000.
                double savings = creditCostPerUnit * amountToBuild * (roundedTotal / 100.0);

                if (!buildCostInput)
                {
                    await command.RespondAsync
                    ($"You will save {roundedTotal}% if you build {amountToBuild} units.", ephemeral: true);
                }
                else
                {
                    // Continuing the example: 100000 - 19000 = 81000 total, and 81000 / 100 = 810
                    // per unit.
                    double totalCost = (creditCostPerUnit * amountToBuild) - savings;

                    // The "n0" format rounds to whole credits and adds group separators in the
                    // current culture, so 19000 shows as 19,000 in an English culture.
                    string savingsString = string.Format("{0:n0}", savings);
                    string totalCostString = string.Format("{0:n0}", (totalCost));
                    double individualCost = totalCost / (amountToBuild);
                    string individualCostString = string.Format("{0:n0}", individualCost);

                    Embed embed = new EmbedBuilder()
                    .WithTitle($"You will save {roundedTotal}% if you build {amountToBuild} units")
                    .WithDescription($"Total Build Cost: {totalCostString} \nTotal Savings: {savingsString} \nCost Per Unit: {individualCostString}")
                    .WithFooter($"Remember to check the blueprint doesn't say *Denotes no discount*")
                    .WithColor(Color.Green)
                    .Build();

                    await command.RespondAsync(embed: embed, ephemeral: true);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await command.RespondAsync("An error occurred while calculating savings: " + ex.Message, ephemeral: true);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to send error message to user: " + e.Message);
                    Console.WriteLine("Original error: " + ex.Message);
                }
            }

        }
        /// <summary>
        /// Shows one owner's galaxies, answering first with a placeholder that ListGals later
        /// replaces.
        /// </summary>
        private async Task HandleListGalsCommand(SocketSlashCommand command)
        {

            try
            {
                var owner = command.Data.Options.First(o => o.Name == "owner").Value.ToString();
                // This initial reply must exist before ListGals, which only edits the original
                // response.
                await command.RespondAsync("Processing your request...", ephemeral: true);

                var playerData = LoadData();
                // Title-casing the input makes it comparable with names stored by /addowner,
                // because ListGals matches names exactly.
                string formattedOwner = ConvertToTitleCase(owner);

                await ListGals(formattedOwner, playerData, command);
            }
            catch (Exception ex)
            {
                try
                {
                    await command.ModifyOriginalResponseAsync(msg => msg.Content = "An error occurred while listing galaxy information: " + ex.Message);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to send error message to user: " + e.Message);
                    Console.WriteLine("Original error: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Adds a galaxy to an owner's entry, saves the file, then shows the owner's updated list
        /// by editing the placeholder reply.
        /// </summary>
        private async Task HandleAddGalaxyCommand(SocketSlashCommand command)
        {

            try
            {

                // Get the owner and galaxy parameters from the command options
                var owner = command.Data.Options.First(o => o.Name == "owner").Value.ToString();
                var galaxyName = command.Data.Options.First(o => o.Name == "galaxy").Value.ToString();

                // Convert the owner and galaxy name to title case
                string formattedOwner = ConvertToTitleCase(owner);
                string formattedGalaxyName = ConvertToTitleCase(galaxyName);

                // The placeholder is sent before any file work so the interaction is acknowledged
                // before the later edits and the one-second pause.
                await command.RespondAsync("Processing your request...", ephemeral: true);

                var playerData = LoadData();

                // The one-second pause only delays the progress message; nothing in this method
                // waits on it.
                await Task.Delay(1000);

                await command.ModifyOriginalResponseAsync(msg =>
                {
                    msg.Content = $"Adding {formattedGalaxyName} to {formattedOwner}'s list...";
                });
                // Add the galaxy to the specified owner's list
                AddGalaxyToList(formattedOwner, formattedGalaxyName, playerData);

                // Save data to the file
                SaveData(playerData);

                // playerData was changed in place by AddGalaxyToList, so the listing shows the new
                // galaxy without reloading the file; an unknown owner leaves the data unchanged
                // and the listing reports that no player was found.
                await ListGals(formattedOwner, playerData, command);
            }
            catch (Exception ex)
            {
                try
                {
                    await command.ModifyOriginalResponseAsync(msg => msg.Content = "An error occurred while trying to add a galaxy: " + ex.Message);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to send error message to user: " + e.Message);
                    Console.WriteLine("Original error: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Removes a galaxy from an owner's entry, saves, and shows the remaining list, using the
        /// same respond-then-edit flow as /addgal.
        /// </summary>
        private async Task HandleRemoveGalaxyCommand(SocketSlashCommand command)
        {

            try
            {
                var owner = command.Data.Options.First(o => o.Name == "owner").Value.ToString();
                var galaxyName = command.Data.Options.First(o => o.Name == "galaxy").Value.ToString();

                string formattedOwner = ConvertToTitleCase(owner);
                string formattedGalaxyName = ConvertToTitleCase(galaxyName);

                await command.RespondAsync("Processing your request...", ephemeral: true);

                var playerData = LoadData();

                await command.ModifyOriginalResponseAsync(msg =>
                {
                    msg.Content = $"Removing {formattedGalaxyName} from {formattedOwner}'s list...";
                });

                // Here the pause comes after the progress edit, so the "Removing..." text stays
                // visible for about a second before the list replaces it.
                await Task.Delay(1000);

                // Remove the galaxy from the specified owner's list
                RemoveGalaxyFromList(formattedOwner, formattedGalaxyName, playerData);

                // Save data to the file
                SaveData(playerData);

                // SaveData runs even when no matching galaxy was found, rewriting the file with
                // unchanged content.
                await ListGals(formattedOwner, playerData, command);
            }
            catch (Exception ex)
            {
                try
                {
                    await command.ModifyOriginalResponseAsync(msg => msg.Content = "An error occurred while trying to remove a galaxy: " + ex.Message);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to send error message to user: " + e.Message);
                    Console.WriteLine("Original error: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Adds a new owner with an empty galaxy list, then replaces the progress text with the
        /// full owner list.
        /// </summary>
        private async Task HandleAddOwnerCommand(SocketSlashCommand command)
        {

            try
            {

                // Get the owner and Discord ID parameters from the command options
                var owner = command.Data.Options.First(o => o.Name == "owner").Value.ToString();
                var discordID = command.Data.Options.First(o => o.Name == "discordid").Value.ToString();

                string formattedOwner = ConvertToTitleCase(owner);

                await command.RespondAsync("Processing your request...", ephemeral: true);

                // The "Adding" message is shown before AddOwnerToList runs, so it appears even
                // when the owner already exists and nothing is added.
                await command.ModifyOriginalResponseAsync(msg =>
                {
                    msg.Content = $"Adding {formattedOwner} to the owner list!";
                });

                // Add the owner to the list
                await AddOwnerToList(formattedOwner, discordID);

                // ListOwners reloads the file, so the list reflects whatever AddOwnerToList saved.
                await ListOwners(command);

            }
            catch (Exception ex)
            {
                try
                {
                    await command.ModifyOriginalResponseAsync(msg => msg.Content = "An error occurred while trying to add an owner to the list: " + ex.Message);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to send error message to user: " + e.Message);
                    Console.WriteLine("Original error: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Lists every owner with at least one galaxy; the placeholder reply is sent first because
        /// ListAllGals only edits it.
        /// </summary>
        private async Task HandleListAllGalsCommand(SocketSlashCommand command)
        {

            try
            {

                // After this reply, a RespondAsync in the catch below would be a second response
                // to the same interaction, which is why it sits inside its own try block.
                await command.RespondAsync("Processing your request...", ephemeral: true);

                await ListAllGals(command);
            }
            catch (Exception ex)
            {
                try
                {
                    await command.RespondAsync("An error occurred while trying to list galaxies: " + ex.Message, ephemeral: true);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to send error message to user: " + e.Message);
                    Console.WriteLine("Original error: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Lists every owner name, using the same reply-then-edit flow as the galaxy listings.
        /// </summary>
        private async Task HandleListOwnersCommand(SocketSlashCommand command)
        {

            try
            {
                await command.RespondAsync("Processing your request...", ephemeral: true);
                await ListOwners(command);
            }
            catch (Exception ex)
            {
                try
                {
                    await command.RespondAsync("An error occurred while trying to list owners: " + ex.Message, ephemeral: true);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to send error message to user: " + e.Message);
                    Console.WriteLine("Original error: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Shows every entry of stellas.json as an inline embed field named by galaxy with the DG
        /// as its value.
        /// </summary>
        private async Task HandleDisplayStellaDataCommand(SocketSlashCommand command)
        {

            try
            {
                var storedJson = File.ReadAllText("Configuration/stellas.json");
                // The file is read as UberData records, the same shape used for ubers and cyborgs,
                // and only their Name and Location are used.
                List<UberData> stellaData = JsonConvert.DeserializeObject<List<UberData>>(storedJson);

                EmbedBuilder embedBuilder = new EmbedBuilder()
                    .WithTitle("Stellas")
                    .WithDescription($"Stella DG Locations:")
                    .WithColor(Color.Green);

                // A file holding "null" or an empty array gets a plain text reply rather than an
                // embed with no fields.
                if (stellaData == null || stellaData.Count == 0)
                {
                    await command.RespondAsync("No Stella Data Found", ephemeral: true);
                    return;
                }
                foreach (UberData stella in stellaData)
                {
                    // Inline fields let Discord show up to three entries per row.
                    embedBuilder.AddField(stella.Name, stella.Location, true);
                }
                await command.RespondAsync("Updated Stella Data:", embed: embedBuilder.Build(), ephemeral: true);
            }
            catch (Exception ex)
            {
                try
                {
                    await command.RespondAsync("An error occurred while displaying Stella data: " + ex.Message, ephemeral: true);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to send error message to user: " + e.Message);
                    Console.WriteLine("Original error: " + ex.Message);
                }
            }

        }
        /// <summary>
        /// Appends one galaxy and DG pair to stellas.json and replies with a fixed confirmation
        /// embed rather than the list itself.
        /// </summary>
        private async Task HandleAddStellaLocationCommand(SocketSlashCommand command)
        {


            try
            {
                // Both options are required at registration; the null-conditional chain still
                // yields null if an option is absent, and that null is stored as is.
                var galaxy = command.Data.Options.FirstOrDefault(o => o.Name == "galaxy")?.Value?.ToString();
                var dg = command.Data.Options.FirstOrDefault(o => o.Name == "dg")?.Value?.ToString();

                EmbedBuilder embedBuilder = new EmbedBuilder()
                    .WithTitle("Stella Locations")
                    .WithDescription($"List has been updated. Please use /stellas to view the updated list.")
                    .WithColor(Color.Green);

                string filePath = "Configuration/stellas.json";
                string existingContent = File.ReadAllText(filePath);
                // An empty or "null" file deserializes to null, so the list starts empty; a
                // missing file throws and is reported by the catch.
                List<Stellas> existingData = JsonConvert.DeserializeObject<List<Stellas>>(existingContent) ?? new List<Stellas>();

                Stellas newLocation = new Stellas
                {
                    Name = galaxy,
                    Location = dg
                };

                // Entries are appended without a duplicate check, so adding the same pair twice
                // stores it twice.
                existingData.Add(newLocation);

                string serializedData = JsonConvert.SerializeObject(existingData, Formatting.Indented);
                // The whole list is written back with indentation, replacing the previous file
                // contents.
                File.WriteAllText(filePath, serializedData);

                await command.RespondAsync("Updated Stella List:", embed: embedBuilder.Build(), ephemeral: true);
                Console.WriteLine("Stellas added and file updated.");
            }
            catch (Exception ex)
            {
                try
                {
                    await command.RespondAsync("An error occurred while adding stella data: " + ex.Message, ephemeral: true);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to send error message to user: " + e.Message);
                    Console.WriteLine("Original error: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Same as the stella display but over cyborgs.json, with one inline field per entry.
        /// </summary>
        private async Task HandleDisplayCyborgDataCommand(SocketSlashCommand command)
        {

            try
            {
                var storedJson = File.ReadAllText("Configuration/cyborgs.json");
                List<UberData> cyborgData = JsonConvert.DeserializeObject<List<UberData>>(storedJson);
                EmbedBuilder embedBuilder = new EmbedBuilder()
                    .WithTitle("Cyborgs")
                    .WithDescription($"Cyborg DG Locations:")
                    .WithColor(Color.Green);

                if (cyborgData == null || cyborgData.Count == 0)
                {
                    await command.RespondAsync("No Cyborg Data Found", ephemeral: true);
                    return;
                }
                foreach (UberData cyborg in cyborgData)
                {
                    embedBuilder.AddField(cyborg.Name, cyborg.Location, true);
                }
                await command.RespondAsync("Updated Cyborg Data:", embed: embedBuilder.Build(), ephemeral: true);
            }
            catch (Exception ex)
            {
                try
                {
                    await command.RespondAsync("An error occurred while displaying Cyborg data: " + ex.Message, ephemeral: true);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to send error message to user: " + e.Message);
                    Console.WriteLine("Original error: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Same flow as /addstella but against cyborgs.json; the entries are written with the
        /// Stellas type and read back as UberData by /cyborgs.
        /// </summary>
        private async Task HandleAddCyborgLocationCommand(SocketSlashCommand command)
        {


            try
            {
                var galaxy = command.Data.Options.FirstOrDefault(o => o.Name == "galaxy")?.Value?.ToString();
                var dg = command.Data.Options.FirstOrDefault(o => o.Name == "dg")?.Value?.ToString();

                EmbedBuilder embedBuilder = new EmbedBuilder()
                    .WithTitle("Cyborg Locations")
                    .WithDescription($"List has been updated. Please use /cyborgs to view the updated list.")
                    .WithColor(Color.Green);

                string filePath = "Configuration/cyborgs.json";
                string existingContent = File.ReadAllText(filePath);
                // As with stellas, an empty file starts a new list, while a missing file goes to
                // the catch.
                List<Stellas> existingData = JsonConvert.DeserializeObject<List<Stellas>>(existingContent) ?? new List<Stellas>();

                Stellas newLocation = new Stellas
                {
                    Name = galaxy,
                    Location = dg
                };

                existingData.Add(newLocation);

                string serializedData = JsonConvert.SerializeObject(existingData, Formatting.Indented);
                // Each call rewrites the whole cyborgs.json file with the appended list.
                File.WriteAllText(filePath, serializedData);

                await command.RespondAsync("Updated Cyborg List:", embed: embedBuilder.Build(), ephemeral: true);
                Console.WriteLine("Cyborg added and file updated.");
            }
            catch (Exception ex)
            {
                try
                {
                    await command.RespondAsync("An error occurred with the add cyborg command: " + ex.Message, ephemeral: true);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to send error message to user: " + e.Message);
                    Console.WriteLine("Original error: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Shows every uber in ubers.json with its location as inline fields; unlike the stella and
        /// cyborg displays, there is no branch for an empty list.
        /// </summary>
        private async Task HandleDisplayUberDataCommand(SocketSlashCommand command)
        {

            try
            {
                var json = File.ReadAllText("Configuration/ubers.json");
                List<UberData> uberData = JsonConvert.DeserializeObject<List<UberData>>(json);

                EmbedBuilder embedBuilder = new EmbedBuilder()
                   .WithTitle("Uber Data")
                   .WithDescription($"List of Ubers and their locations:")
                   .WithColor(Color.Green);

                // Adding more fields than the embed builder allows makes it throw, and the catch
                // then reports the error.
                foreach (UberData uber in uberData)
                {
                    embedBuilder.AddField(uber.Name, uber.Location, true);
                }
                await command.RespondAsync("Updated Uber Data:", embed: embedBuilder.Build(), ephemeral: true);

            }
            catch (Exception ex)
            {
                try
                {
                    await command.RespondAsync("An error occurred while displaying Uber data: " + ex.Message, ephemeral: true);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to send error message to user: " + e.Message);
                    Console.WriteLine("Original error: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Moves every uber whose name contains the given text to a new location and saves
        /// ubers.json.
        /// </summary>
        private async Task HandleChangeUberLocationCommand(SocketSlashCommand command)
        {
            try
            {
                var partialUberName = command.Data.Options.FirstOrDefault(o => o.Name == "name")?.Value?.ToString();
                var newLocation = command.Data.Options.FirstOrDefault(o => o.Name == "location")?.Value?.ToString();

                string storedJson = File.ReadAllText("Configuration/ubers.json");
                // The file is read fresh on each call, so concurrent edits made by hand are picked
                // up before the change is applied.
                List<UberData> uberData = JsonConvert.DeserializeObject<List<UberData>>(storedJson);

                // Find all uber names that contain the partial name, ignoring case
                List<UberData> matchingUbers = uberData.Where(u => u.Name.Contains(partialUberName, StringComparison.OrdinalIgnoreCase)).ToList();

                // With no match, the file is left untouched and the user is told nothing matched.
                if (matchingUbers.Count > 0)
                {

                    // Update the location for each matching uber name
                    foreach (var uber in matchingUbers)
                    {
                        // Every match gets the same new location; a short fragment such as "a" can
                        // move many ubers at once.
                        uber.Location = newLocation;
                    }

                    // Convert the updated data back to JSON
                    string updatedJson = JsonConvert.SerializeObject(uberData, Formatting.Indented);

                    // Write the updated JSON back to the file
                    File.WriteAllText("Configuration/ubers.json", updatedJson);
                    // The count tells the user how many entries a partial name hit, which shows
                    // when a fragment matched more than intended.
                    await command.RespondAsync($"Location of {matchingUbers.Count} Uber(s) matching the name '{partialUberName}' has been updated to '{newLocation}.", ephemeral: true);
                }
                else
                {
                    await command.RespondAsync($"No Uber(s) matching the name '{partialUberName}' found in the list.", ephemeral: true);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await command.RespondAsync("An error occurred while changing the Uber location: " + ex.Message, ephemeral: true);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to send error message to user: " + e.Message);
                    Console.WriteLine("Original error: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Lists the caller's main character and alts, looked up by the caller's own Discord user
        /// ID.
        /// </summary>
        private async Task HandleListPlayersCharactersCommand(SocketSlashCommand command)
        {

            try
            {
                // The placeholder reply must exist because DisplaySquad delivers its result by
                // editing it.
                await command.RespondAsync("Fetching squad data...", ephemeral: true);
                var userID = command.User.Id;
                // The user ID comes from the invoking user, so there is no option for looking up
                // another player's squad.
                await DisplaySquad(userID, command);

            }
            catch (Exception ex)
            {
                try
                {
                    await command.RespondAsync("An error occurred while fetching squad data " + ex.Message, ephemeral: true);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to send error message to user: " + e.Message);
                    Console.WriteLine("Original error: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Looks up which main character owns a given name; the result is posted publicly because
        /// the deferral below is not ephemeral.
        /// </summary>
        private async Task HandleWhoIsCommand(SocketSlashCommand command)
        {
            try
            {
                // The only option is a String, so the boxed value casts directly to string.
                string characterName = (string)command.Data.Options.First().Value;

                // Acknowledge the command without responding immediately.
                await command.DeferAsync();

                // WhoIs edits the deferred response and catches its own errors, so a failed lookup
                // still replaces the loading state.
                await WhoIs(characterName, command);
            }
            catch (Exception ex)
            {
                try
                {
                    await command.RespondAsync("An error occurred while running the who is command: " + ex.Message, ephemeral: true);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to send error message to user: " + e.Message);
                    Console.WriteLine("Original error: " + ex.Message);
                }

            }
        }
        /// <summary>
        /// Admin-only: deletes an owner entry, with its galaxies, from TeamGalaxies.json.
        /// </summary>
        private async Task HandleRemoveOwnerCommand(SocketSlashCommand command)
        {

            try
            {
                string ownerName = (string)command.Data.Options.First().Value;

                // The check runs before deferring, so non-admins get an immediate ephemeral
                // refusal and the data is never loaded.
                if (!_settings.DiscordAdminUsers.Contains(command.User.Id))
                {
                    await command.RespondAsync("This is an admin-only command!", ephemeral: true);
                    return;
                }

                // Acknowledge the command immediately
                await command.DeferAsync();

                // Convert the owner name to title case
                string formattedOwner = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(ownerName.ToLower());

                // Call a method to remove the owner and their galaxies from the player list
                bool removed = RemoveOwnerAndGalaxies(formattedOwner);

                // Update the original response with the result
                string responseMessage = removed ? "Owner removed!" : "Owner not found.";
                // Edits the deferred response, which is public because DeferAsync was called
                // without ephemeral.
                await command.ModifyOriginalResponseAsync(msg => msg.Content = responseMessage);
            }
            catch (Exception ex)
            {
                try
                {
                    await command.RespondAsync("An error occurred while trying to remove an owner: " + ex.Message, ephemeral: true);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to send error message to user: " + e.Message);
                    Console.WriteLine("Original error: " + ex.Message);
                }

            }
        }
        /// <summary>
        /// Finds the roster group whose main name or alt list contains the name, ignoring case, and
        /// edits the deferred response with the owner.
        /// </summary>
        private async Task WhoIs(string name, SocketSlashCommand command)
        {
            try
            {
                string storedJson = await File.ReadAllTextAsync("Configuration/TeamCharacters.json");
                // Entries are dynamic JObjects, so property access like MainCharacterName is
                // resolved at run time; an entry without that property throws when cast and
                // compared, which the catch reports.
                List<dynamic> data = JsonConvert.DeserializeObject<List<dynamic>>(storedJson);
                // AltCharacters takes part only when it is a JSON array; entries whose alts are
                // missing or not an array are matched on the main name alone. The first matching
                // group wins.
                var dataMatch = data.FirstOrDefault(group => ((string)group.MainCharacterName).Equals(name, StringComparison.OrdinalIgnoreCase) ||
                (group.AltCharacters is JArray altCharacters && altCharacters.Any(alt => alt.ToString().Equals(name, StringComparison.OrdinalIgnoreCase))));
                var messageBuilder = new StringBuilder();
                messageBuilder.AppendLine("**Character Lookup**");

                // Check if the name matches a main or alt character
                if (dataMatch != null)
                {
                    // The reply echoes the name as typed but gives the main character's name as
                    // stored in the file.
                    messageBuilder.AppendLine($"{name} is owned by {dataMatch.MainCharacterName}");
                }
                else
                {
                    messageBuilder.AppendLine($"{name} is not listed in the roster.");
                }

                // Requires a prior DeferAsync or reply; editing an unacknowledged interaction
                // fails.
                await command.ModifyOriginalResponseAsync(msg => msg.Content = messageBuilder.ToString());
            }
            catch (Exception ex)
            {
                await command.ModifyOriginalResponseAsync(msg => msg.Content = "An error occurred while processing the command: " + ex.Message);

            }

        }
        /// <summary>
        /// Gets a main character and its alts for a Discord user from Program.GetCharactersToInvite
        /// and writes them into the existing response.
        /// </summary>
        private async Task DisplaySquad(ulong discordID, SocketSlashCommand command)
        {
            try
            {
                // Retrieve the main character and alt characters
                var (mainCharacter, altCharacters) = await Program.GetCharactersToInvite("Discord Command", discordID);

                // Send the list of characters back to the user
                if (mainCharacter != null)
                {
                    // Create a string with the main character name followed by the alt characters
                    var messageBuilder = new StringBuilder();
                    // The main name is bolded with Discord markdown on the first line.
                    messageBuilder.AppendLine($"**{mainCharacter}**");

                    // A main character with an empty alt collection still gets a reply, saying no
                    // characters were found.
                    if (altCharacters.Any())
                    {
                        messageBuilder.AppendLine("Characters:");
                        foreach (var altCharacter in altCharacters)
                        {
                            messageBuilder.AppendLine($"- {altCharacter}");
                        }
                    }
                    else
                    {
                        messageBuilder.AppendLine("No characters found.");
                    }

                    // Send the message back to the user
                    await command.ModifyOriginalResponseAsync(msg => msg.Content = messageBuilder.ToString());
                }
                else
                {
                    // A null main character means the lookup found nothing for this Discord ID.
                    await command.ModifyOriginalResponseAsync(msg => msg.Content = "No squad/character data found for this player.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Original error: " + ex.Message);
                // This edit is not guarded, so if it fails too the exception passes to
                // HandleListPlayersCharactersCommand's catch.
                await command.ModifyOriginalResponseAsync(msg => msg.Content = "An error occurred while fetching squad data " + ex.Message);
            }
        }
        /// <summary>
        /// Builds one embed field per owner that has galaxies, with one galaxy per line, and writes
        /// it into the existing response.
        /// </summary>
        private async Task ListAllGals(SocketSlashCommand command)
        {
            try
            {
                string json = File.ReadAllText("Configuration/TeamGalaxies.json");
                // Deserializing into object values leaves nested JSON arrays as JArray, which is
                // what the cast below relies on.
                List<Dictionary<string, object>> galaxyData = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(json);

                EmbedBuilder embedBuilder = new EmbedBuilder()
                    .WithTitle("Owners and Galaxies")
                    .WithColor(Color.Green);

                foreach (var entry in galaxyData)
                {
                    string owner = entry["Name"].ToString();
                    // An owner entry whose Galaxies is not an array makes this cast throw, sending
                    // the whole listing to the catch.
                    JArray galaxyList = (JArray)entry["Galaxies"];

                    // Owners with no galaxies are left out of the embed rather than shown with an
                    // empty field.
                    if (galaxyList.Count > 0)
                    {
                        string description = string.Join("\n", galaxyList.Select(g => g.ToString()));
                        embedBuilder.AddField(owner, description);
                    }
                }

                // Without a single field, such as no owners or no owner holding a galaxy, the
                // text-only reply is sent instead of an empty embed.
                if (embedBuilder.Fields.Any())
                {
                    await command.ModifyOriginalResponseAsync(msg =>
                    {
                        msg.Embed = embedBuilder.Build();
                        msg.Content = $"Here are the owners and their galaxies:";
                    });
                }
                else
                {
                    await command.ModifyOriginalResponseAsync(msg =>
                    {
                        msg.Content = "No owners or galaxies found in the list.";
                    });
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await command.ModifyOriginalResponseAsync(msg =>
                    {
                        msg.Content = "An error occurred while listing the galaxies: " + ex.Message;
                    });
                }
                catch (Exception)
                {
                    Console.WriteLine("Error listing galaxies, something went wrong with displaying this error to the user and you are seeing this to prevent the bot crashing");
                }
            }
        }
        /// <summary>
        /// Appends a new owner record unless one with exactly the same name already exists, and
        /// saves the file.
        /// </summary>
        private async Task AddOwnerToList(string owner, string discordID)
        {

            try
            {
                var playerData = LoadData();

                // Exact, case-sensitive comparison; callers title-case the name first so the same
                // owner typed differently is still caught.
                bool ownerExists = playerData.Any(p => p["Name"].ToString() == owner);
                if (ownerExists)
                {
                    // A duplicate only logs to the console; the caller is not told, and the owner
                    // list is shown as if the add succeeded.
                    Console.WriteLine("Owner already exists in list");
                    return;
                }

                // This is the record shape the other galaxy methods expect: Name and Galaxies are
                // read by the listings, while the Discord ID is only stored.
                var newPlayerObject = new JObject
                {
                    ["Name"] = owner,
                    ["Discord ID"] = discordID,
                    ["Galaxies"] = new JArray()
                };
                playerData.Add(newPlayerObject);

                SaveData(playerData);

                // The pause happens after the save and only delays the owner list that the caller
                // shows next.
                await Task.Delay(1000);
            }
            catch (Exception)
            {

                Console.WriteLine("Something went wrong with the Add Owner command, you are seeing this to prevent a crash");
                // Rethrowing lets HandleAddOwnerCommand's catch report the failure to the user
                // after it is logged here.
                throw;
            }
        }
        /// <summary>
        /// Lists every owner name, one per line, in the embed description, in file order.
        /// </summary>
        private async Task ListOwners(SocketSlashCommand command)
        {
            try
            {
                var playerData = LoadData();

                // Extract the names of the players using LINQ
                List<string> ownerList = playerData.Select(p => p["Name"].ToString()).ToList();
                EmbedBuilder embedBuilder = new EmbedBuilder()
                  .WithTitle("List of Owners")
                   .WithDescription(string.Join("\n", ownerList))
                  .WithColor(Color.Green);

                await command.ModifyOriginalResponseAsync(msg =>
                {
                    msg.Embed = embedBuilder.Build();
                    msg.Content = $"Here are the current owners:";
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine("Something went wrong when listing owners " + ex.Message);
                // This edit assumes the interaction was already answered, as the callers do before
                // calling this method.
                await command.ModifyOriginalResponseAsync(msg => msg.Content = "An error occurred while trying to list owners: " + ex.Message);
            }
        }
        /// <summary>
        /// Removes a galaxy from one owner's list in place; the caller saves afterwards, and
        /// nothing is returned to say whether anything changed.
        /// </summary>
        private void RemoveGalaxyFromList(string owner, string galaxyName, JArray playerData)
        {

            try
            {
                // Owner and galaxy are compared exactly, so both must already be title-cased the
                // way they were stored.
                var player = playerData.FirstOrDefault(p => p["Name"].ToString() == owner);

                if (player != null)
                {
                    var galaxyList = player["Galaxies"] as JArray;
                    var galaxyToRemove = galaxyList?.FirstOrDefault(g => g.ToString() == galaxyName);

                    if (galaxyToRemove != null)
                    {
                        // Only the first matching galaxy is removed; a duplicate name stored twice
                        // leaves one copy behind.
                        galaxyList.Remove(galaxyToRemove);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the caller still saves and lists whatever
                // the data now holds.
                Console.WriteLine("Somewthing went wrong when removing galaxies from the list: " + ex.Message);
            }
        }
        /// <summary>
        /// Adds a galaxy to one owner's list in place unless that exact name is already present; an
        /// unknown owner leaves the data unchanged.
        /// </summary>
        private void AddGalaxyToList(string owner, string galaxyName, JArray playerData)
        {
            try
            {
                var player = playerData.FirstOrDefault(p => p["Name"].ToString() == owner);

                if (player != null)
                {
                    var galaxyList = player["Galaxies"] as JArray ?? new JArray(); // Ensure Galaxies is not null

                    // Check if the galaxy already exists in the list
                    if (!galaxyList.Any(g => g.ToString() == galaxyName))
                    {
                        galaxyList.Add(galaxyName);
                    }
                }
            }
            catch (Exception ex)
            {
                // As with removal, errors are logged here and the caller goes on to save and list.
                Console.WriteLine("Error when adding galaxy to list: " + ex.Message);
            }

        }
        /// <summary>
        /// Shows one owner's galaxies from data already loaded by the caller and edits the existing
        /// response with them.
        /// </summary>
        private async Task ListGals(string owner, JArray playerData, SocketSlashCommand command)
        {
            try
            {
                // Exact name match, which is why the handlers title-case the owner before calling
                // this method.
                var player = playerData.FirstOrDefault(p => p["Name"].ToString() == owner);

                if (player != null)
                {
                    // An owner without a Galaxies property makes this line throw, and the catch
                    // below reports it.
                    var galaxyList = player["Galaxies"].ToObject<List<string>>();
                    EmbedBuilder embedBuilder = new EmbedBuilder()
                        .WithTitle($"{owner}'s Galaxies")
                        .WithDescription(string.Join("\n", galaxyList))
                        .WithColor(Color.Green);
                    await command.ModifyOriginalResponseAsync(msg =>
                    {
                        msg.Embed = embedBuilder.Build();
                        msg.Content = $"Here are the galaxies owned by {owner}:";
                    });
                }
                else
                {
                    // Both a misspelled name and a name typed differently from the stored one
                    // reach this branch.
                    await command.ModifyOriginalResponseAsync(msg =>
                    {
                        msg.Content = "No player by that name found on the list, did you spell it correctly?";
                    });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Something went wrong when listing galaxies " + ex.Message);
                await command.ModifyOriginalResponseAsync(msg => msg.Content = "An error occurred while listing galaxy information: " + ex.Message);
            }
        }

        /// <summary>
        /// Keeps only digits, '.' and '-' from a stat string and parses what remains: "+12.5%"
        /// becomes 12.5, while "1-2" stays "1-2", fails to parse and gives 0.
        /// </summary>
        private static double ParseStatValue(string value)
        {
            string cleanedValue = new string(value.Where(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
            // TryParse uses the current culture's number format, and any text that does not parse
            // yields 0 instead of an exception.
            return double.TryParse(cleanedValue, out double result) ? result : 0;
        }
        /// <summary>
        /// Overwrites TeamGalaxies.json with the whole indented array; every galaxy and owner
        /// change goes through here.
        /// </summary>
        private void SaveData(JArray playerData)
        {
            string json = playerData.ToString(Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText("Configuration/TeamGalaxies.json", json);
        }
        /// <summary>
        /// Reads and parses TeamGalaxies.json on every call; a missing file, invalid JSON or a root
        /// that is not an array makes it throw to the caller.
        /// </summary>
        private JArray LoadData()
        {
            string json = File.ReadAllText("Configuration/TeamGalaxies.json");
            JArray array = JArray.Parse(json);
            return array;
        }
        /// <summary>
        /// Lowercases the text, then capitalizes the first character of each space-separated word:
        /// "mY gALAXY" becomes "My Galaxy".
        /// </summary>
        private string ConvertToTitleCase(string owner)
        {
            // Splitting on single spaces keeps empty entries for repeated spaces, so the spacing
            // survives the join.
            string[] words = owner.ToLower().Split(' ');
            // Only the first character is raised, so "alpha-beta" becomes "Alpha-beta" and the
            // empty entries from repeated spaces pass through unchanged.
            string formattedOwner = string.Join(' ', words.Select(w => w.Length > 0 ? char.ToUpper(w[0]) + w.Substring(1) : w));
            return formattedOwner;
        }



    }
}

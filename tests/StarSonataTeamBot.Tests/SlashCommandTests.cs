/*
 * Exercises the bot's discord slash commands through one shared bot. Before start, the fixture
 * writes its data files: empty galaxy, stella and cyborg lists, three augs, Bob's roster and three
 * ubers. run.Command sends a command as user 2002 or 2999 when one is given; with no user given,
 * the caller passes the admin checks. It returns the reply as JSON text with escaped newlines.
 * Files rewritten during a test are read by the next command, and data one test adds stays for the
 * later ones.
 */
using Xunit;

namespace StarSonataTeamBot.Tests;

// One bot, with its commands registered, serves all the slash command tests.
public sealed class SlashBot : IDisposable
{
    public readonly BotRun Run = new();

    public SlashBot()
    {
        // The output folder's own data files change when the bot is run there by hand: these tests start from empty lists.
        foreach (var file in new[] { "TeamGalaxies.json", "stellas.json", "cyborgs.json" })
        {
            Run.WriteFile(file, "[]");
        }
        // Name searches ignore case: "alpha" finds the first two augs but not Beta Aug.
        Run.WriteFile("augstats.json", """[{"Name":"Alpha Aug","Statistics":{"Damage":"10%"}},{"Name":"ALPHA Boost","Statistics":{"Speed":"5%"}},{"Name":"Beta Aug","Statistics":{"Shield":"3%"}}]""");
        // This roster drives /squad and /whois. Discord ID 2001 is the caller /squad answers for
        // by default, and 2999 has no entry.
        Run.WriteFile("TeamCharacters.json", """[{"MainCharacterName":"Bob","DiscordID":2001,"AltCharacters":["BobAlt","BobTrader",""]}]""");
        Run.WriteFile("ubers.json", """[{"Name":"Sputty Major","Location":"DG 1"},{"Name":"Sputty Minor","Location":"DG 2"},{"Name":"Watt","Location":"DG 3"}]""");
        Run.Start();
        Run.Discord.WaitFor("Registered command /clear");
    }

    public void Dispose() => Run.Dispose();
}

public class SlashCommandTests(SlashBot bot) : IClassFixture<SlashBot>
{
    readonly BotRun run = bot.Run;

    [Fact]
    public void StartUpRegistersTwentyCommandsAndSetsUpChannels()
    {
        // Counts the output lines that begin with the registration text. Each of the four alert
        // channels must then report Initialized, with no failure summary.
        Assert.Equal(20, run.Discord.Output.Split('\n').Count(l => l.StartsWith("Registered command /")));
        foreach (var channel in new[] { "Base Alerts Channel", "Prod Alerts Channel", "Team Alerts Channel", "Fleet Alerts Channel" })
        {
            Assert.Contains(channel + ": Initialized", run.Bot.Output);
        }
        Assert.DoesNotContain("Some channels failed", run.Bot.Output);
    }

    [Fact]
    public void StartUpWithAnEnabledChannelOfIdZeroSaysSo()
    {
        // This needs its own run, because a zero ID on an enabled alert channel makes start-up
        // report a failure.
        using var zero = new BotRun();
        zero.Settings["FleetAlertsChannel"] = 0;
        zero.Start("Some channels failed to initialize");
        Assert.Contains("Error: Fleet Alerts Channel is enabled but the channel ID is 0.", zero.Bot.Output);
    }

    [Fact]
    public void FusionsGiveTheTimeLeft()
    {
        // 2000 cells lasting 200 minutes works out to 10 cells per minute.
        Assert.Contains("The galaxy will remain owned for 3 hours 20 minutes with 2000 fusion cells", run.Command("fusions", new { amount = 2000 }));
    }

    [Fact]
    public void AugFindsEveryAugWhoseNameHoldsTheText()
    {
        var answer = run.Command("aug", new { name = "alpha" });
        Assert.Contains("Alpha Aug", answer);
        Assert.Contains("ALPHA Boost", answer);
        Assert.Contains("Speed: 5%", answer);
        Assert.DoesNotContain("Beta Aug", answer);
        Assert.Contains("No matching items found.", run.Command("aug", new { name = "gamma" }));
        // Thirty matches are written but the reply holds 25, so the results are capped there.
        run.WriteFile("augstats.json", System.Text.Json.JsonSerializer.Serialize(Enumerable.Range(1, 30).Select(i => new { Name = $"Delta {i}", Statistics = new { Speed = "1%" } })));
        Assert.Equal(25, run.Command("aug", new { name = "delta" }).Split("Speed: 1%").Length - 1);
    }

    [Fact]
    public void ManhoursGiveTheTimeLeftAndRefuseABadCompletion()
    {
        var answer = run.Command("manhours", new { manhours = "10000000", maxworkers = "500" });
        Assert.Contains("If the build is currently at 0%, it will take", answer);
        // 10,000,000 manhours with 500 workers take 27 hours 46 minutes from 0%, and half of that,
        // 13 hours 53 minutes, from 50%. A completion above 100 is refused.
        Assert.Contains("1 day, 3 hours, 46 minutes to complete with a construction bonus speed of 100%.", answer);
        Assert.Contains("0 days, 13 hours, 53 minutes", run.Command("manhours", new { manhours = "10000000", maxworkers = "500", completion = "50" }));
        Assert.Contains("Invalid completion percentage.", run.Command("manhours", new { manhours = "1000", maxworkers = "5", completion = "101" }));
    }

    [Fact]
    public void SavingsGiveCostsForBulkBuilds()
    {
        // For 1000 units at 100 credits, 27% off 100,000 gives a 73,000 total, 27,000 saved and 73
        // per unit. For 10 units the saving is 10%, and a cost of 0 is accepted.
        var answer = run.Command("savings", new { amount = 1000, creditcostperbuild = 100 });
        Assert.Contains("You will save 27% if you build 1000 units", answer);
        Assert.Contains(@"Total Build Cost: 73,000 \nTotal Savings: 27,000 \nCost Per Unit: 73", answer);
        Assert.Contains("You will save 10% if you build 10 units.", run.Command("savings", new { amount = 10, creditcostperbuild = 0 }));
    }

    [Fact]
    public void OwnersAndGalaxiesAreKeptInTeamGalaxies()
    {
        // Owners and galaxies are stored title-cased, so "bob smith" becomes Bob Smith and CAROL
        // becomes Carol. Lookups ignore case, and replies list every entry one per line.
        run.Command("addowner", new { owner = "bob smith", discordid = "3003" });
        Assert.Contains(@"Bob Smith\nCarol", run.Command("addowner", new { owner = "CAROL", discordid = "3004" }));
        run.Command("addgal", new { owner = "bob smith", galaxy = "alpha prime" });
        Assert.Contains(@"Alpha Prime\nBeta", run.Command("addgal", new { owner = "Bob Smith", galaxy = "beta" }));
        Assert.Contains("Bob Smith's Galaxies", run.Command("listgals", new { owner = "BOB SMITH" }));
        Assert.Contains(@"Alpha Prime\nBeta", run.Command("galaxies"));
        Assert.Contains(@"Bob Smith\nCarol", run.Command("owners"));

        // The reply lists the owner's remaining galaxies, and the removal is written to
        // TeamGalaxies.json.
        var removed = run.Command("removegal", new { owner = "bob smith", galaxy = "Alpha Prime" });
        Assert.Contains("\"description\":\"Beta\"", removed);
        Assert.DoesNotContain("Alpha Prime", run.ReadFile("TeamGalaxies.json"));
        Assert.Contains("No player by that name found on the list", run.Command("listgals", new { owner = "nobody" }));

        // User 2002 is refused and the file keeps Carol. After an admin removes her, a second
        // removal finds no owner.
        Assert.Contains("This is an admin-only command!", run.Command("adminremoveowner", new { name = "carol" }, user: 2002));
        Assert.Contains("Carol", run.ReadFile("TeamGalaxies.json"));
        Assert.Contains("Owner removed!", run.Command("adminremoveowner", new { name = "carol" }));
        Assert.Contains("Owner not found.", run.Command("adminremoveowner", new { name = "carol" }));
        Assert.DoesNotContain("Carol", run.ReadFile("TeamGalaxies.json"));
    }

    [Fact]
    public void BrokenDataFilesGiveTheUserAnError()
    {
        var galaxies = run.ReadFile("TeamGalaxies.json");
        var characters = run.ReadFile("TeamCharacters.json");
        // The finally block puts the files back, so later tests on the shared bot read valid data
        // even if an assertion here fails.
        try
        {
            // With truncated JSON, each command answers with its own error text.
            run.WriteFile("TeamGalaxies.json", "[{");
            run.WriteFile("TeamCharacters.json", "[{");
            Assert.Contains("An error occurred while trying to list owners: ", run.Command("owners"));
            Assert.Contains("An error occurred while trying to add an owner to the list: ", run.Command("addowner", new { owner = "dan", discordid = "3005" }));
            Assert.Contains("An error occurred while listing galaxy information: ", run.Command("listgals", new { owner = "bob" }));
            Assert.Contains("An error occurred while fetching squad data ", run.Command("squad"));
            // Valid JSON whose owner has no Galaxies list still gives the listing error.
            run.WriteFile("TeamGalaxies.json", """[{"Name":"Zoe","Discord ID":"3005"}]""");
            Assert.Contains("An error occurred while listing galaxy information: ", run.Command("listgals", new { owner = "zoe" }));
        }
        finally
        {
            run.WriteFile("TeamGalaxies.json", galaxies);
            run.WriteFile("TeamCharacters.json", characters);
        }
    }

    [Fact]
    public void StellasAndCyborgsAreAddedAndListed()
    {
        // Both lists start empty from the fixture. Each add replies with the updated list, and the
        // listings show name and value pairs.
        Assert.Contains("No Stella Data Found", run.Command("stellas"));
        Assert.Contains("No Cyborg Data Found", run.Command("cyborgs"));
        run.Command("addstella", new { galaxy = "Alpha", dg = "12" });
        run.Command("addstella", new { galaxy = "Beta", dg = "7" });
        run.Command("addcyborg", new { galaxy = "Gamma", dg = "3" });
        Assert.Contains("Updated Cyborg List:", run.Command("addcyborg", new { galaxy = "Delta", dg = "4" }));
        var stellas = run.Command("stellas");
        Assert.Contains("{\"name\":\"Alpha\",\"value\":\"12\"", stellas);
        Assert.Contains("{\"name\":\"Beta\",\"value\":\"7\"", stellas);
        var cyborgs = run.Command("cyborgs");
        Assert.Contains("{\"name\":\"Gamma\",\"value\":\"3\"", cyborgs);
        Assert.Contains("{\"name\":\"Delta\",\"value\":\"4\"", cyborgs);
    }

    [Fact]
    public void UberLocationsAreUpdatedByPartialName()
    {
        // 'sputty' matches both Sputty names by part of the name, while Watt keeps DG 3.
        Assert.Contains("Location of 2 Uber(s) matching the name 'sputty' has been updated to 'DG 9.", run.Command("updateuberlocation", new { name = "sputty", location = "DG 9" }));
        var ubers = run.Command("ubers");
        Assert.Contains("{\"name\":\"Sputty Major\",\"value\":\"DG 9\"", ubers);
        Assert.Contains("{\"name\":\"Sputty Minor\",\"value\":\"DG 9\"", ubers);
        Assert.Contains("{\"name\":\"Watt\",\"value\":\"DG 3\"", ubers);
        Assert.Contains("No Uber(s) matching the name", run.Command("updateuberlocation", new { name = "zorg", location = "DG 1" }));
    }

    [Fact]
    public void SquadListsTheCallersCharacters()
    {
        // Removing the escaped carriage returns lets the check hold whatever line endings the
        // reply uses.
        Assert.Contains(@"**Bob**\nCharacters:\n- BobAlt\n- BobTrader", run.Command("squad").Replace("\\r", ""));
        Assert.Contains("No squad/character data found for this player.", run.Command("squad", user: 2999));
    }

    [Fact]
    public void WhoIsNamesTheMainOfAnAltOrAMain()
    {
        // The reply repeats the name as typed, and both an alt and a main lead to the main.
        Assert.Contains("bobalt is owned by Bob", run.Command("whois", new { name = "bobalt" }));
        Assert.Contains("Bob is owned by Bob", run.Command("whois", new { name = "Bob" }));
        Assert.Contains("Zed is not listed in the roster.", run.Command("whois", new { name = "Zed" }));
    }

    [Fact]
    public void ClearDeletesMessagesForAdminsOnly()
    {
        // Four messages go to the unmapped channel 1009. Clearing 2 removes the newest two, three
        // and four, leaves two, and posts its confirmation in the same channel.
        foreach (var text in new[] { "one", "two", "three", "four" })
        {
            run.Message(1009, text);
        }
        Assert.Contains("This is an admin-only command!", run.Command("clear", new { amount = 2 }, user: 2002));
        // A non-admin caller is refused, and a count of 0 is rejected.
        Assert.Contains("Count must be a positive number.", run.Command("clear", new { amount = 0 }));
        Assert.Contains("Deleted 2 messages!", run.Command("clear", new { amount = 2 }));
        var left = run.Messages(1009);
        Assert.Contains("\"two\"", left);
        Assert.DoesNotContain("\"three\"", left);
        Assert.Contains("Deleted 2 messages!", left);
    }
}

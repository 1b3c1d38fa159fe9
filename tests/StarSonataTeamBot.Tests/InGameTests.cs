using Xunit;

namespace StarSonataTeamBot.Tests;

// One bot in the game as TeamBot, with Bob and Carol as players on the game stand-in.
public sealed class InGameBot : IDisposable
{
    public readonly BotRun Run = new();
    /// <summary>
    /// These lists collect everything each player hears in game, and the tests poll them.
    /// </summary>
    public readonly List<string> BobHeard = new(), CarolHeard = new();
    public readonly StarSonataApi.StarSonataApi Bob, Carol;

    public InGameBot()
    {
        // Alerts also go to team chat, Hydrogen items count as spam, and !kick is the kick
        // command. Tests below rely on each of these settings.
        Run.Settings["SendAlertsToTeamChat"] = true;
        Run.Settings["SpamItems"] = new System.Text.Json.Nodes.JsonArray("Hydrogen");
        Run.Settings["FleetKickCommand"] = "!kick";
        // Bob owns Alpha Prime and Beta under discord ID 3003, and the unmaintained-galaxy alert
        // mentions that ID.
        Run.WriteFile("TeamGalaxies.json", """[{"Name":"Bob","Discord ID":"3003","Galaxies":["Alpha Prime","Beta"]}]""");
        // Bob's two alts are the characters that !joinfleet invites besides Bob.
        Run.WriteFile("TeamCharacters.json", """[{"MainCharacterName":"Bob","DiscordID":2001,"AltCharacters":["BobAlt","BobTrader"]}]""");
        Run.Start();
        // Waiting here means the players are added only once the bot is in game.
        Run.Game.WaitFor("Playing as TeamBot");
        Bob = Run.Player(BobHeard);
        Carol = Run.Player(CarolHeard, "other");
    }

    public void Dispose() => Run.Dispose();
}

public class InGameTests(InGameBot game) : IClassFixture<InGameBot>
{
    readonly BotRun run = game.Run;

    void Notice(string text) => run.Game.Type(text);

    void Bob(string text, StarSonataApi.Objects.MessageChannel channel = StarSonataApi.Objects.MessageChannel.Team) => game.Bob.SendChatAsync(text, channel).Wait();

    void CarolHears(string text) => BotRun.Eventually(() => BotRun.Has(game.CarolHeard, text), text);

    /// <summary>
    /// On failure, the reason includes the channel's whole contents.
    /// </summary>
    void Posted(ulong channel, string text) => BotRun.Eventually(() => run.Messages(channel).Contains(text), $"{text} in {channel}: {run.Messages(channel)}");

    [Fact]
    public void GameChatIsRelayedToItsDiscordChannels()
    {
        // A join notice goes to the team alerts, not to the team chat channel, so Zed never shows
        // in 1003.
        Notice("Zed has joined your team.");
        Bob("hello all", StarSonataApi.Objects.MessageChannel.All);
        Bob("wts aug", StarSonataApi.Objects.MessageChannel.Trade);
        Bob("hello team");
        Posted(1001, "Bob: hello all");
        Posted(1002, "Bob: wts aug");
        Posted(1003, "Bob: hello team");
        Assert.DoesNotContain("Zed", run.Messages(1003));
    }

    [Fact]
    public void DiscordChatInMappedChannelsReachesTheGame()
    {
        run.Message(1009, "not mapped");
        run.Message(1001, "hi all");
        run.Message(1003, "hi team", globalName: "Dave");
        CarolHears("All TeamBot: (Dave): hi all");
        CarolHears("Team TeamBot: (Dave): hi team");
        Bob("ping");
        Posted(1003, "Bob: ping");
        // The pause gives a wrongly relayed message time to arrive before the negative checks. By
        // then the mapped messages and Bob's ping have come through.
        Thread.Sleep(1000);
        Assert.False(BotRun.Has(game.CarolHeard, "not mapped"));
        // The bot's own relayed lines must not come back into the game.
        Assert.False(BotRun.Has(game.CarolHeard, "(TeamBot)"));
    }

    [Fact]
    public void TeamNoticesAreAlertedInGreenOrRed()
    {
        // Joins and promotions are posted as + lines, which show green in a diff block. Leaves and
        // demotions are posted as - lines, which show red.
        Notice("Dan has joined your team.");
        Notice("Dan has been promoted to Officer");
        Notice("Eve has left your team.");
        Notice("Fay has been demoted to Member");
        Posted(1006, @"```diff\n+ Dan has joined your team.\n```");
        Posted(1006, @"```diff\n+ Dan has been promoted to Officer\n```");
        Posted(1006, @"```diff\n- Eve has left your team.\n```");
        Posted(1006, @"```diff\n- Fay has been demoted to Member\n```");
    }

    [Fact]
    public void TermitesAndAttacksAreBaseAlerts()
    {
        // A plain attack notice is not posted, but the [WARNING] form and termite mounds are.
        Notice("Your base in Beta is under attack");
        Notice("A termite mound has formed in Gamma");
        Notice("[WARNING] Your base in Delta is under attack");
        Posted(1004, @"```diff\n- A termite mound has formed in Gamma\n```");
        Posted(1004, @"```diff\n- [WARNING] Your base in Delta is under attack\n```");
        Assert.DoesNotContain("base in Beta", run.Messages(1004));
    }

    [Fact]
    public void ConstructionNoticesAreProductionAlertsButNotSpamOrRepeats()
    {
        // Hydrogen Tank is dropped by the SpamItems setting. Finished builds are posted as + lines
        // and stopped ones as - lines.
        Notice("Construction of Hydrogen Tank finished");
        Notice("Construction of Laser finished");
        Notice("Construction of Shield has stopped");
        Posted(1005, @"```diff\n+ Construction of Laser finished\n```");
        Posted(1005, @"```diff\n- Construction of Shield has stopped\n```");
        CarolHears("Team TeamBot: Construction of Laser finished");
        // The same notice sent again soon is held back, which the bot logs, so Laser is posted
        // only once.
        Notice("Construction of Laser finished");
        run.Bot.WaitFor("not been long enough yet");
        Assert.Single(run.Messages(1005).Split("Laser").Skip(1));
        Assert.DoesNotContain("Hydrogen", run.Messages(1005));
    }

    [Fact]
    public void AProductionAlertThatDiscordCannotTakeStillReachesTeamChat()
    {
        using var down = new BotRun();
        down.Settings["SendAlertsToTeamChat"] = true;
        down.Start();
        var heard = new List<string>();
        down.Player(heard);
        down.Discord.Dispose();
        down.Game.Type("Construction of Laser finished");
        BotRun.Eventually(() => BotRun.Has(heard, "Team TeamBot: Construction of Laser finished"), "the alert on team chat");
        down.Bot.WaitFor("Failed to post a production alert to discord");
        // The team notice also fails to reach discord, and that shows as the general handling
        // error. The bot must stay running.
        down.Game.Type("Dan has joined your team.");
        down.Bot.WaitFor("Error: Something went wrong handling a game message");
        Assert.False(down.Bot.HasExited);
    }

    [Fact]
    public void UnmaintainedGalaxiesMentionTheirOwner()
    {
        // Only Beta appears in TeamGalaxies.json, so only Beta is posted, with an @ mention of its
        // owner's ID 3003.
        Notice("Gamma is no longer maintained");
        Notice("Beta is no longer maintained");
        Posted(1004, @"<@3003> ```diff\n- Beta is no longer maintained\n```");
        Assert.DoesNotContain("Gamma is no longer", run.Messages(1004));
    }

    [Fact]
    public void FleetCommandsRunTheTeamFleet()
    {
        // !fleetpublic toggles the mode: the first call makes the fleet public and posts a - line,
        // the second makes it private and posts a + line. !fleetstatus reports each state.
        Bob("!fleetstatus");
        CarolHears("Team Fleet Status: Private");
        Bob("!fleetpublic");
        CarolHears("Team Fleet Now In Public Mode");
        Posted(1007, @"```diff\n- Bob set the team fleet to public \n```");
        Bob("!fleetstatus");
        CarolHears("Team Fleet Status: Public");
        Bob("!fleetpublic");
        Posted(1007, @"```diff\n+ Bob set the team fleet to private \n```");
        Bob("!newfleet");
        CarolHears("Team TeamBot: /squadcreate");
        CarolHears("Team Fleet has been recreated");
        Posted(1007, "Bob: Reset the team fleet");
        // The double space still gives /squadboot Zed.
        Bob("!kick  Zed");
        CarolHears("Team TeamBot: /squadboot Zed");
        Bob("!joinfleet");
        CarolHears("/squadinvite Bob");
        CarolHears("/squadinvite BobAlt");
        CarolHears("/squadinvite BobTrader");
        // Carol has no entry in TeamCharacters.json, so she is invited herself and told she is on
        // no squad.
        game.Carol.SendChatAsync("!joinfleet", StarSonataApi.Objects.MessageChannel.Team).Wait();
        BotRun.Eventually(() => BotRun.Has(game.BobHeard, "/squadinvite Carol"), "Carol invited");
        run.Game.WaitFor("/squadinvite Carol");
        BotRun.Eventually(() => BotRun.Has(game.BobHeard, "Hey Carol, You're not part of a squad on the list"), "Carol told she is on no squad");
        // BobAlt is invited only once overall, so Carol's request invites nobody from Bob's list.
        Assert.Equal(1, run.Game.Output.Split("/squadinvite BobAlt").Length - 1);
    }

    [Fact]
    public void ManhoursAndSavingsAnswerOnTeamChat()
    {
        // The expected full-bonus time of 0.28 hours is half the 0.56 hours with no bonus.
        Bob("!manhours 100000 500");
        CarolHears("Prod Build Time [100%]:  0.28 hours.  Normal Build Time [No Bonus]: 0.56 hours.");
        // Without the worker count, the command answers with its usage text.
        Bob("!manhours 5");
        CarolHears("Invalid !manhours command. Usage: !manhours <manhours> <max_workers>");
        // 1000 builds at 27% save about 270, and a non-number amount gets the usage text.
        Bob("!savings 1000");
        CarolHears("You will make a saving of: 27%. If you build 1000, you will save approximately 270 builds worth **Check BP for discount**.");
        Bob("!savings lots");
        CarolHears("Invalid !savings command. Usage: !savings <amount_to_build>");
    }
}

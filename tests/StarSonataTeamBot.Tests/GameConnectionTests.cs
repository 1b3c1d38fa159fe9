using Xunit;

namespace StarSonataTeamBot.Tests;

public class GameConnectionTests
{
    [Fact]
    public void AWrongPasswordIsReportedAndTriedAgain()
    {
        using var run = new BotRun();
        run.Settings["GamePassword"] = "wrong";
        run.Settings["ReconnectDelay"] = 0.05;
        run.Start("Finished Chat Relay Setup");
        // A wrong password makes every login fail. The message counts attempts out of 30 and gives
        // the ReconnectDelay setting back as minutes.
        BotRun.Eventually(() => run.Messages(1008).Contains("Error: Login attempt 2 of 30 failed. Trying again in 0.05 minutes."), "two failed attempts", 30);
        Assert.Contains("Error: Login attempt 1 of 30 failed.", run.Messages(1008));
        Assert.Contains("Refused login for 'teambot'", run.Game.Output);
    }

    [Fact]
    public void AfterThirtyFailedLoginsAndFiveMinutesTheLoginStartsAgain()
    {
        using var run = new BotRun();
        run.Settings["GamePassword"] = "wrong";
        run.Settings["ReconnectDelay"] = 0.001;
        run.Settings["AutoReconnect"] = false;
        run.Start("Finished Chat Relay Setup");
        BotRun.Eventually(() => run.Messages(1008).Contains("Error: Login attempt 30 of 30 failed."), "thirty failed attempts", 60);
        // Split yields three pieces only when the first-attempt message appears twice, which needs
        // a new round of attempts after the thirty failures. This holds even with AutoReconnect
        // off.
        BotRun.Eventually(() => run.Messages(1008).Split("Error: Login attempt 1 of 30 failed.").Length == 3, "the login to start again", 360);
    }

    [Fact]
    public void AnUnknownCharacterFallsBackToTheFirst()
    {
        using var run = new BotRun();
        run.Settings["CharacterName"] = "Nobody";
        run.Start();
        run.Game.WaitFor("Playing as Alpha");
        Assert.Contains("Could not find character with name Nobody, falling back to first character (Alpha)", run.Bot.Output);
    }

    [Fact]
    public void WhenTheGameStopsAnsweringTheBotRestartsItself()
    {
        using var run = new BotRun();
        run.Start();
        Thread.Sleep(20000);
        Assert.False(run.Bot.HasExited);
        run.Game.Dispose();
        BotRun.Eventually(() => run.Bot.HasExited, "the bot to end", 40);
        BotRun.Eventually(() => run.Bot.Output.Split("Loaded discord config").Length == 3, "the restarted bot's output");
    }

    [Fact]
    public void WithoutAutoReconnectTheBotDoesNotRestart()
    {
        using var run = new BotRun();
        run.Settings["AutoReconnect"] = false;
        run.Start();
        Thread.Sleep(25000);
        Assert.False(run.Bot.HasExited);
        // Exactly one login in the game output means the bot neither restarted nor logged in again
        // during the 25 seconds.
        Assert.Single(run.Game.Output.Split("teambot logged in").Skip(1));
    }
}

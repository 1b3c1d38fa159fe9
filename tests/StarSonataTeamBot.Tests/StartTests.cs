/*
 * Starts the bot directly with its settings file deleted, and expects a critical error message and
 * the process to exit.
 */
using Xunit;

namespace StarSonataTeamBot.Tests;

public class StartTests
{
    [Fact]
    public void WithoutSettingsFileTheBotSaysSoAndEnds()
    {
        using var run = new BotRun();
        File.Delete(Path.Combine(run.Folder, "Configuration/StarSonataInfo.json"));
        using var bot = new ChildProcess(BotRun.Dotnet, "StarSonataTeamBot.dll", "", run.Folder);
        BotRun.Eventually(() => bot.HasExited, "the bot to end");
        Assert.Contains("Critical error: Failed to load settings. Exiting...", bot.Output);
    }
}

/*
 * Plain data holders that pair numeric Discord channel ids with game channel names, grouped into
 * two mapping collections.
 */
using System.Collections.Generic;

namespace StarSonataTeamBot
{
    public class DiscordGameLink
    {
        public IEnumerable<DiscordGameChannelMapping> Discord;
        public IEnumerable<DiscordGameChannelMapping> Game;
    }

    public class DiscordGameChannelMapping
    {
        public ulong Discord { get; set; }
        public string Game { get; set; }
    }
}

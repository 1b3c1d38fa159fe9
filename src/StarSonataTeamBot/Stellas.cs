/*
 * Holds a name paired with a location, both as settable strings.
 */
using Discord;
using Discord.Commands;
using StarSonataApi;

namespace StarSonataTeamBot
{
    public class Stellas
    {
        public string Name { get; set; }
        public string Location { get; set; }
    }
}

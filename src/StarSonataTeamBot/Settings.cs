/*
 * Holds the bot's configuration as plain public read-write properties, grouped by Discord
 * connection, game login, chat relay, alerts, fleet and construction options, with no logic or
 * validation of its own.
 */
using System.Collections.Generic;

namespace StarSonataTeamBot.Configuration
{
    /// <summary>
    /// With no constructor or initialisers, any property left unassigned reads as null for strings
    /// and lists, zero for numbers and false for flags.
    /// </summary>
    public class Settings
    {
        public string DiscordToken { get; set; }
        public string DiscordApiUrl { get; set; }
        public string DiscordGatewayUrl { get; set; }
        public List<ulong> DiscordAdminUsers { get; set; }

        public string ServerUrl { get; set; }
        public string GameUsername { get; set; }
        public string GamePassword { get; set; }
        public string CharacterName { get; set; }
        /// <summary>
        /// This is a float, unlike the double settings below, so it keeps only about seven
        /// significant digits.
        /// </summary>
        public float ReconnectDelay { get; set; }
        public bool AutoReconnect { get; set; }

        public bool RelayChats { get; set; }
        public ulong AllChatChannel { get; set; }
        public ulong TradeChatChannel { get; set; }
        public ulong TeamChatChannel { get; set; }
        public DiscordGameLink ChannelMappings { get; set; }
        public ulong ErrorChannel { get; set; }

        public bool UseBaseAlerts { get; set; }
        public ulong BaseAlertsChannel { get; set; }
        public ulong ChannelToPostProdAlerts { get; set; }
        public bool SendAlertsToTeamChat { get; set; }
        /// <summary>
        /// This stays null rather than empty when never assigned, so a foreach over it would throw
        /// a NullReferenceException.
        /// </summary>
        public List<string> SpamItems { get; set; }
        public double MinutesBetweenSpam { get; set; }

        public bool UseTeamAlerts { get; set; }
        public ulong TeamAlertsChannel { get; set; }

        public bool EnableStandingFleet { get; set; }
        public ulong FleetAlertsChannel { get; set; }
        public string CheckFleetStatus { get; set; }
        public string CreateFleetCommand { get; set; }
        public string FleetKickCommand { get; set; }
        public string ToggleFleetPublicCommand { get; set; }
        public string JoinFleetCommand { get; set; }

        public bool EnableIngameManhoursAndSavings { get; set; }
        /// <summary>
        /// This reads as 0.0 when unset, so code using it gets no bonus ceiling unless a value is
        /// supplied.
        /// </summary>
        public double ConstructionBonusMax { get; set; }
    }
}

// Stand-in for the Star Sonata game client library: the message and object types the bot uses.
using StarSonataApi.Objects;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace StarSonataApi.Objects
{
    public enum MessageChannel
    {
        All,
        Team,
        Trade
    }

    public class Character
    {
        public string Name { get; set; }
    }

    public class ChatMessage
    {
        public MessageChannel Channel { get; set; }
        public string Username { get; set; }
        public string Message { get; set; }
    }
}

namespace StarSonataApi.Messages.Incoming
{
    public abstract class IncomingMessage
    {
    }

    public class CharacterList : IncomingMessage
    {
        public List<Character> Characters { get; set; }
    }

    public class TextMessage : IncomingMessage
    {
        public ChatMessage Message { get; set; }
    }
}

namespace StarSonataApi.Messages.Outgoing
{
    public abstract class OutgoingMessage
    {
        internal abstract JsonObject ToJson();
    }

    public class SelectCharacter : OutgoingMessage
    {
        public SelectCharacter(Character character)
        {
            Character = character;
        }

        public Character Character { get; }

        internal override JsonObject ToJson() => new JsonObject { ["type"] = "select", ["character"] = Character.Name };
    }
}

/*
 * Holds a named item whose statistics map string keys to string values.
 */
using System.Collections.Generic;

namespace StarSonataTeamBot
{
    public class Item
    {
        public string Name { get; set; }
        public Dictionary<string, string> Statistics { get; set; }
    }
}

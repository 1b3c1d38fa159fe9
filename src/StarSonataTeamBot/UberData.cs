/*
 * Holds a name and a location as two settable strings.
 */
namespace StarSonataTeamBot
{
    public class UberData
    {
        public string Name { get; set; }
        public string Location { get; set; }
    }
}

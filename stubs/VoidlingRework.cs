// Stand-in for the optional boss-fight mod that the plugin reads by reflection: only its fight
// stage, which the start sets.
namespace VoidlingRework
{
    public class VoidlingReworkPlugin
    {
        /// <summary>0 outside the fight.</summary>
        public static int FightStage { get; set; }
    }
}

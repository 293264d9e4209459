// Stand-in for RoR2's teams: TeamIndex, TeamComponent, TeamMask.
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Unlike the game's enum, Lunar and Void are missing, so Count is 3.
    /// </summary>
    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral,
        Player,
        Monster,
        Count
    }

    public partial class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public partial struct TeamMask
    {
        public byte a;

        public static TeamMask allButNeutral => new TeamMask { a = (byte)((1 << (int)TeamIndex.Count) - 2) };

        public bool HasTeam(TeamIndex team) => team >= 0 && team < TeamIndex.Count && (a & (1 << (int)team)) != 0;

        public void RemoveTeam(TeamIndex team)
        {
            if (team >= 0 && team < TeamIndex.Count) a &= (byte)~(1 << (int)team);
        }
    }
}

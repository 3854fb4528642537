/*
 * Names the phases a match can be in: setup, running, or round over.
 */
namespace SpaceVox.Core
{
    public enum MatchState
    {
        Setup,
        Running,
        RoundOver,
    }
}

/*
 * Ship controls as two float axes and three on/off flags.
 */
namespace SpaceVox.Dynamics
{
    public struct ShipInput
    {
        public float thrust;
        public float turn;
        public bool fire;
        public bool special;
        public bool shield;
    }
}

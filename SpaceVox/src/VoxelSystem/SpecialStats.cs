/*
 * Label strings plus cooldown, energy cost, draw time, damage and range of one special.
 */
namespace SpaceVox.VoxelSystem
{
    public struct SpecialStats
    {
        public string name;
        public string tag;
        public string summary;
        public float cooldown;
        public int energyCost;
        public float drawSeconds;
        public float damage;
        public float range;
    }
}

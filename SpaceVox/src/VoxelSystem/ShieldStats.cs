/*
 * Shield figures: rating, capacity, duration, cooldown and integer energy cost.
 */
namespace SpaceVox.VoxelSystem
{
    public struct ShieldStats
    {
        public int rating;
        public float capacity;
        public float duration;
        public float cooldown;
        public int energyCost;
    }
}

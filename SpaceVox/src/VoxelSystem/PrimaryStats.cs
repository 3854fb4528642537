using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    /// <summary>
    /// The authored stats of one primary weapon.
    /// </summary>
    public struct PrimaryStats
    {
        public string name;
        public string summary;
        public float damage;
        public float cooldown;
        public float speed;

        /// <summary>Time to live of a shot.</summary>
        public float lifetime;
        public float radius;
        public float brightness;

        /// <summary>How many bolts one trigger pull puts out.</summary>
        public int bolts;

        public int shrapnel;
        public float shrapnelDamage;

        public int minBlocks;

        /// <summary>
        /// Damage per second with every bolt landing: damage times bolts over
        /// the cooldown.
        /// </summary>
        public float Firepower => damage * Mathf.Max(1, bolts) / Mathf.Max(cooldown, 0.01f);
    }
}

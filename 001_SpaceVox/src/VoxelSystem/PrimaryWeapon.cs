using System;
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

    /// <summary>
    /// The gun and the special a ship is built with, as one selection.
    /// </summary>
    [Serializable]
    public struct ShipArmament : System.IEquatable<ShipArmament>
    {
        public PrimaryWeapon primary;
        public SpecialAbility special;

        public ShipArmament(PrimaryWeapon primary, SpecialAbility special)
        {
            this.primary = primary;
            this.special = special;
        }

        /// <summary>Blaster plus nothing: the plain default.</summary>
        public static ShipArmament Plain => new ShipArmament(PrimaryWeapon.Blaster, SpecialAbility.None);

        public bool Equals(ShipArmament other) => primary == other.primary && special == other.special;
        public override bool Equals(object obj) => obj is ShipArmament other && Equals(other);
        /// <summary>
        /// Hash combines the two enum values, so members with equal fields match, as Equals
        /// requires.
        /// </summary>
        public override int GetHashCode() => ((int)primary * 31) + (int)special;

        /// <summary>
        /// Readable name: the primary's name and the special's name joined by " + ".
        /// </summary>
        public override string ToString() => Armaments.Primary(primary).name + " + " + Armaments.Special(special).name;
    }
}

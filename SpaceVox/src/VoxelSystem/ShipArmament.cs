using System;

namespace SpaceVox.VoxelSystem
{
    /// <summary>
    /// The gun and the special a ship is built with, as one selection.
    /// </summary>
    [Serializable]
    public struct ShipArmament : IEquatable<ShipArmament>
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

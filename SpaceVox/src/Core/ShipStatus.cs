namespace SpaceVox.Core
{
    /// <summary>
    /// Everything on a ship that is worth showing about it, gathered from the components that own the
    /// underlying state rather than re-derived here.
    /// </summary>
    public struct ShipStatus
    {
        /// <summary>
        /// False once the ship is destroyed, by the loss of its core or all its crew.
        /// </summary>
        public bool alive;
        public int crew;
        public int crewStart;
        /// <summary>Thrust power, 0-1.</summary>
        public float powerRatio;
        /// <summary>
        /// Whether the ship is browned out.
        /// </summary>
        public bool brownedOut;
        public bool hasCore;
        /// <summary>Combat power now.</summary>
        public float energy;
        /// <summary>Combat power when full.</summary>
        public float energyCapacity;
        /// <summary>Low on power: the guns are going quiet until it climbs.</summary>
        public bool energyStarved;
        /// <summary>1 is a sound ship, 0 falling apart.</summary>
        public float integrity;
        /// <summary>
        /// Rounds won by this ship's side.
        /// </summary>
        public int wins;
        /// <summary>Special readiness, 0..1.</summary>
        public float specialCharge;
        /// <summary>Shield readiness, 0..1.</summary>
        public float shieldCharge;
        /// <summary>
        /// Whether the ship carries a special at all.
        /// </summary>
        public bool hasSpecial;
        public bool shieldUp;
    }
}

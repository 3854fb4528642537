namespace SpaceVox.Core
{
    /// <summary>Which start loadout one side uses.</summary>
    public enum StartTier
    {
        /// <summary>
        /// Tiers of starting loadout.
        /// </summary>
        Tier1,
        Tier2,
        Tier3,
        /// <summary>
        /// The open loadout, outside the tiers.
        /// </summary>
        Open,
    }
}

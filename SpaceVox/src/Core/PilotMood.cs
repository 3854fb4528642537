namespace SpaceVox.Core
{
    /// <summary>
    /// How a pilot's portrait reacts to the state of their ship.
    /// </summary>
    public enum PilotMood
    {
        /// <summary>
        /// From calm to panicked as the ship's state worsens.
        /// </summary>
        Healthy,
        Focused,
        Stressed,
        Panicked,
        /// <summary>Hit reaction.</summary>
        Flinch,
        /// <summary>Round victory.</summary>
        Victory,
    }
}

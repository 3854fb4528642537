namespace SpaceVox.Dynamics
{
    /// <summary>
    /// How alert the computer opponent is.
    /// </summary>
    public enum AiDifficulty
    {
        /// <summary>
        /// Ascending alertness.
        /// </summary>
        Easy,

        Normal,

        Hard,
    }
}

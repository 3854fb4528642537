namespace SpaceVox.Core
{
    /// <summary>
    /// The themes StarVox ships, named for where they play.
    /// </summary>
    public enum MusicTrack
    {
        /// <summary>No music.</summary>
        None,
        /// <summary>The title and splash art.</summary>
        Menu,
        /// <summary>A running match.</summary>
        Battle,
        /// <summary>Ship chooser and shipyard.</summary>
        Intro,
    }
}

namespace SpaceVox.Core
{
    /// <summary>
    /// The themes StarVox ships, named for where they play.
    /// </summary>
    public enum MusicTrack
    {
        /// <summary>No music.</summary>
        None,
        /// <summary>Ship chooser and shipyard.</summary>
        Menu,
        /// <summary>A running match.</summary>
        Battle,
        /// <summary>The title and splash art.</summary>
        Intro,
    }
}

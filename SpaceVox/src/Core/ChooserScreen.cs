namespace SpaceVox.Core
{
    /// <summary>Which part of the shipyard is on screen.</summary>
    public enum ChooserScreen
    {
        /// <summary>Nothing - the match has the screen.</summary>
        Hidden,
        /// <summary>Picking a chassis class for one or both players.</summary>
        Chooser,
        /// <summary>The full-screen shipyard.</summary>
        Assembly,
        /// <summary>StarVox's splash art and rules crawl.</summary>
        Title,
        /// <summary>The network lobby.</summary>
        Lobby,
    }
}

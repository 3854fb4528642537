namespace SpaceVox.Net
{
    /// <summary>
    /// Offline is the default value, the state before sign-in.
    /// </summary>
    public enum SessionState
    {
        Offline,
        SigningIn,
        Ready,
        Hosting,
        Joining,
        Connected,
        /// <summary>Sign-in failed; the lobby offers to try again.</summary>
        Problem,
    }
}

using UnityEngine;

namespace SpaceVox.Core
{
    /// <summary>
    /// Quits the game.
    /// </summary>
    public static class GameQuit
    {
        public const string Label = "QUIT GAME";

        /// <summary>Restores the time scale, then closes the game.</summary>
        public static void Request()
        {
            // A paused screen may have stopped time; restore it before quitting.
            Time.timeScale = 1f;
            Application.Quit();
        }
    }
}

using SpaceVox.Core;
using SpaceVox.Play;
using SpaceVox.VoxelSystem;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SpaceVox.Tests.Duel
{
    /// <summary>Starts rounds in the scene the start program builds, and steers them.</summary>
    static class Arena
    {
        public const float Frame = 1f / 60f;

        /// <summary>A fresh scene with a round running and both ships built; no saucer unless asked.</summary>
        public static MatchManager StartRound(ShipBlueprint first = null, ShipBlueprint second = null,
            bool firstAi = false, bool secondAi = false, int seed = 7, bool ufo = false)
        {
            MatchManager match = Prepare(first, second, seed);
            match.UfoEnabled = ufo;
            match.SetAiControlled(0, firstAi);
            match.SetAiControlled(1, secondAi);
            match.StartMatch();
            Engine.Frame(Frame);
            return match;
        }

        /// <summary>A fresh scene with the loadouts set and no saucer, the round not yet started.</summary>
        public static MatchManager Prepare(ShipBlueprint first = null, ShipBlueprint second = null, int seed = 7)
        {
            MatchManager match = GameScene.BuildArena();
            UnityEngine.Random.InitState(seed);
            match.UfoEnabled = false;
            match.SetLoadout(0, first ?? ShipPresets.Lance());
            match.SetLoadout(1, second ?? ShipPresets.Lance());
            return match;
        }

        /// <summary>Puts a ship at rest at a spot, nose turned the given degrees from up.</summary>
        public static void Place(ShipVoxelBody ship, Vector2 position, float degrees)
        {
            ship.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, 0f, degrees));
            ship.Body.linearVelocity = Vector3.zero;
            ship.Body.angularVelocity = Vector3.zero;
        }

        /// <summary>Holds a key of the keyboard for a while, then lets it go.</summary>
        public static void Hold(string key, float seconds)
        {
            Keyboard.current.Press(key);
            try { Engine.Run(seconds, Frame); }
            finally { Keyboard.current.Release(key); }
            Engine.Frame(Frame);
        }
    }
}

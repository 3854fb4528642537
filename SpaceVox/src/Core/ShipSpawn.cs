using System;
using UnityEngine;

namespace SpaceVox.Core
{
    /// <summary>
    /// Where one side's ship starts a round, and the material its shell is drawn with.
    /// </summary>
    [Serializable]
    public struct ShipSpawn
    {
        /// <summary>
        /// The world-plane position.
        /// </summary>
        public Vector2 position;
        public float rotation;
        public Vector2 velocity;
        /// <summary>
        /// The material for this side's ship shell.
        /// </summary>
        public Material shellMaterial;
    }
}

using UnityEngine;
using SpaceVox.VoxelSystem;

namespace SpaceVox.Core
{
    /// <summary>
    /// A piece of loose debris: consumable mesh with a small rigid body attached.
    /// </summary>
    public class DebrisPiece
    {
        public GameObject gameObject;
        public Transform transform;
        public Rigidbody body;
        public Renderer renderer;
        public float expireTime;
        public float spawnTime;
        public VoxelType type;
        /// <summary>
        /// A piece that is not live and has an expireTime is presumably due for reuse or removal,
        /// but the code here does not show how either happens.
        /// </summary>
        public Rigidbody source;
        public float popTime;
        public bool live;
        public Material defaultMaterial;
        public bool glowing;
        public Color glowColor;
        public float glowPhase;
        public float breathe;
        /// <summary>Scales the glow of a piece's color.</summary>
        public float glowStrength = 1f;
        /// <summary>The piece is a core voxel pickup.</summary>
        public bool isCorePickup;
        /// <summary>Edge length of the mesh.</summary>
        public float baseSize;
    }
}

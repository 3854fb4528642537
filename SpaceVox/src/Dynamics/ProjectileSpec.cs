/*
 * Holds the tuning values for one shot: damage and splash share, lifetime and self-hit grace, size
 * and glow, impulse, homing and shrapnel. Tooltips explain the less obvious fields in Unity's
 * inspector.
 */
using System.Runtime.InteropServices;
using UnityEngine;

namespace SpaceVox.Dynamics
{
    /// <summary>
    /// Sequential layout keeps the fields in memory in the order written, so reordering them
    /// changes the layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ProjectileSpec
    {
        public float damage;
        public float splashFraction;
        public float lifetime;
        public float selfHitGrace;
        public float radius;
        [Tooltip("Size the bolt is drawn at, next to a one-voxel shot. 0 follows the radius.")]
        public float visualScale;
        public float impactImpulse;
        [Tooltip("Multiplies the bolt's glow. Above 1 it blooms harder. 0 is treated as 1.")]
        public float brightness;
        public int stackDepth;
        [Tooltip("Fired by the alien UFO: it passes through the saucer itself.")]
        public bool fromUfo;
        [Tooltip("Degrees a second the shot turns toward its target. 0 flies straight.")]
        public float homing;
        [Tooltip("Pieces thrown out when the shot bursts, on impact or on command.")]
        public int shrapnel;
        public float shrapnelDamage;
    }
}

/*
 * Six cube faces as one-bit byte flags; All sets bits 0–5, value 63.
 */
using System;

namespace SpaceVox.VoxelSystem
{
    [Flags]
    public enum FaceMask : byte
    {
        None = 0,
        PosX = 1 << 0,
        NegX = 1 << 1,
        PosY = 1 << 2,
        NegY = 1 << 3,
        PosZ = 1 << 4,
        NegZ = 1 << 5,
        All = PosX | NegX | PosY | NegY | PosZ | NegZ,
    }
}

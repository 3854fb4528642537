/*
 * Blueprint problems as one-bit flags that combine with OR, e.g. Empty | NoCrew is 1 + 8 = 9.
 */
using System;

namespace SpaceVox.VoxelSystem
{
    [Flags]
    public enum BlueprintIssue
    {
        None = 0,
        Empty = 1 << 0,
        MissingCore = 1 << 1,
        MultipleCores = 1 << 2,
        NoCrew = 1 << 3,
        CrewNotEnclosed = 1 << 4,
        Disconnected = 1 << 5,
        OverCredits = 1 << 6,
        OverVoxelCap = 1 << 7,
        OverSpan = 1 << 8,
        NotEnoughCrew = 1 << 9,
    }
}

/*
 * Byte-sized voxel kinds; Empty is 0, so zeroed data reads as Empty.
 */
namespace SpaceVox.VoxelSystem
{
    public enum VoxelType : byte
    {
        Empty,
        Shell,
        Crew,
        Energy,
        Weapon,
        Thruster,
        Core,
        SlaveCrew,
    }
}

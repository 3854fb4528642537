/*
 * Names the six primary weapon choices, numbered 0 to 5.
 */
namespace SpaceVox.VoxelSystem
{
    public enum PrimaryWeapon
    {
        Blaster,
        PulseLaser,
        TwinCannons,
        PlasmaLance,
        FusionOrb,
        FocusBeam,
    }
}

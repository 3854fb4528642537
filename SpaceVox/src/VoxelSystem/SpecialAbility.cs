/*
 * Special abilities; None is value 0, so a default field holds None.
 */
namespace SpaceVox.VoxelSystem
{
    public enum SpecialAbility
    {
        None,
        RearMissile,
        TrackerMissile,
        MicroBlink,
        AegisPulse,
        MiniDrones,
    }
}

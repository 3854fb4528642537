/*
 * Byte-sized packet tags numbered 0–11 in order; reordering shifts later values.
 */
namespace SpaceVox.Net
{
    public enum PacketType : byte
    {
        Hello,
        Loadout,
        Ready,
        RoundStart,
        RoundEnd,
        ToSetup,
        Input,
        Snapshot,
        Voxels,
        Killed,
        Scooped,
        Enter,
    }
}

/*
 * Five ship archetypes, numbered 0 to 4 in declared order.
 */
namespace SpaceVox.VoxelSystem
{
    public enum ShipArchetype
    {
        Dart,
        Lance,
        Barge,
        Manta,
        Bastion,
    }
}

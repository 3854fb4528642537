namespace SpaceVox.Core
{
}

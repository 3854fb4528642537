/*
 * Names three networking roles: offline, hosting, or joining as client.
 */
namespace SpaceVox.Net
{
    public enum NetRole
    {
        Offline,
        Host,
        Client,
    }
}

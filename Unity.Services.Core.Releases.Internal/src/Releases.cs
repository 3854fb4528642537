/*
 * Holds two strings that outside code can read but only internal setters can assign.
 */
namespace Unity.Services.Core.Releases.Internal
{
    using Unity.Services.Core.Internal;


    class Releases : IReleases, IServiceComponent
    {
        public string Pointer { get; internal set; }
        public string ReleaseName { get; internal set; }
    }
}

// Stand-in for Unity Services Core's internal component interfaces, written for this project.
namespace Unity.Services.Core.Internal
{
    /// <summary>Marks a component that the services core registers and hands to other components.</summary>
    public interface IServiceComponent
    {
    }

    /// <summary>The release a build of the services belongs to; other components read it, never set it.</summary>
    public interface IReleases : IServiceComponent
    {
        string Pointer { get; }
        string ReleaseName { get; }
    }
}

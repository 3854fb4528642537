// Stand-in for UnityEngine.Object, written for this project.
namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }

    /// <summary>A holder: keeps what it is given, draws nothing.</summary>
    public class Material : Object
    {
    }
}

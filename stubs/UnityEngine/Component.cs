// Stand-in for UnityEngine.Component and Rigidbody, written for this project.
namespace UnityEngine
{
    public class Component : Object
    {
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public Vector3 centerOfMass { get; set; }
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
    }
}

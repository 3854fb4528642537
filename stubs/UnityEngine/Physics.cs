// Stand-in for Unity's 3D physics as this project uses it, written for this project: rigid
// bodies moving in the XY plane and spinning about z, box and sphere colliders, the queries the
// game calls, and OnCollisionEnter when colliders of two bodies come to overlap (detection only,
// no collision response).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force,
        Acceleration,
        Impulse,
        VelocityChange,
    }

    /// <summary>
    /// Unity also defines None, FreezePosition, FreezeRotation and FreezeAll in this enum, which
    /// are missing here.
    /// </summary>
    [Flags]
    public enum RigidbodyConstraints
    {
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
    }

    public class Rigidbody : Component
    {
        [SerializeField] float massValue = 1f;
        /// <summary>
        /// The centre of mass and the inertia tensor are fixed defaults here, while Unity derives
        /// both from the attached colliders and the mass unless a script sets them.
        /// </summary>
        [SerializeField] Vector3 centerOfMassValue;
        [SerializeField] Vector3 inertiaValue = new Vector3(1f / 6f, 1f / 6f, 1f / 6f);
        [SerializeField] bool kinematic;
        [SerializeField] bool gravity = true;
        [SerializeField] float linearDampingValue;
        [SerializeField] float angularDampingValue = 0.05f;
        [SerializeField] RigidbodyConstraints constraintsValue;
        [SerializeField] float maxAngularVelocityValue = 7f;
        Vector3 velocity;
        Vector3 spin;
        internal Vector3 force;
        internal Vector3 acceleration;
        internal Vector3 torque;

        public float mass { get => massValue; set => massValue = Mathf.Max(1e-7f, value); }
        public Vector3 centerOfMass { get => centerOfMassValue; set => centerOfMassValue = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMassValue);
        public Vector3 inertiaTensor { get => inertiaValue; set => inertiaValue = value; }
        /// <summary>
        /// Only stored here: AngularFrom never applies this rotation, while Unity uses it to orient
        /// the principal axes of the inertia tensor.
        /// </summary>
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
        public bool isKinematic { get => kinematic; set => kinematic = value; }
        public bool useGravity { get => gravity; set => gravity = value; }
        public float linearDamping { get => linearDampingValue; set => linearDampingValue = value; }
        public float angularDamping { get => angularDampingValue; set => angularDampingValue = value; }
        public RigidbodyConstraints constraints { get => constraintsValue; set => constraintsValue = value; }
        public float maxAngularVelocity { get => maxAngularVelocityValue; set => maxAngularVelocityValue = value; }

        public Vector3 linearVelocity { get => velocity; set => velocity = Constrain(value); }
        public Vector3 angularVelocity
        {
            get => spin;
            set
            {
                spin = ConstrainSpin(value);
                if (spin.magnitude > maxAngularVelocityValue) spin = spin.normalized * maxAngularVelocityValue;
            }
        }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public Vector3 GetPointVelocity(Vector3 worldPoint)
            => velocity + Vector3.Cross(spin, worldPoint - worldCenterOfMass);

        public void AddForce(Vector3 value, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: force += value; break;
                case ForceMode.Acceleration: acceleration += value; break;
                case ForceMode.Impulse: linearVelocity = velocity + value / massValue; break;
                case ForceMode.VelocityChange: linearVelocity = velocity + value; break;
            }
        }

        /// <summary>The linear part, and the torque about the centre of mass.</summary>
        public void AddForceAtPosition(Vector3 value, Vector3 worldPoint, ForceMode mode = ForceMode.Force)
        {
            AddForce(value, mode);
            Vector3 moment = Vector3.Cross(worldPoint - worldCenterOfMass, value);
            switch (mode)
            {
                case ForceMode.Force: torque += moment; break;
                case ForceMode.Acceleration: torque += moment * massValue; break;
                case ForceMode.Impulse: angularVelocity = spin + AngularFrom(moment); break;
                case ForceMode.VelocityChange: angularVelocity = spin + AngularFrom(moment * massValue); break;
            }
        }

        Vector3 AngularFrom(Vector3 moment) => new Vector3(
            inertiaValue.x > 0f ? moment.x / inertiaValue.x : 0f,
            inertiaValue.y > 0f ? moment.y / inertiaValue.y : 0f,
            inertiaValue.z > 0f ? moment.z / inertiaValue.z : 0f);

        Vector3 Constrain(Vector3 v)
        {
            if ((constraintsValue & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((constraintsValue & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((constraintsValue & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            return v;
        }

        Vector3 ConstrainSpin(Vector3 w)
        {
            if ((constraintsValue & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if ((constraintsValue & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
            if ((constraintsValue & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
            return w;
        }

        /// <summary>One fixed step: the forces gathered since the last step, then the pose.</summary>
        internal void Integrate(float dt)
        {
            if (kinematic)
            {
                force = acceleration = torque = Vector3.zero;
                return;
            }
            Vector3 a = force / massValue + acceleration;
            if (gravity) a += Physics.gravity;
            linearVelocity = (velocity + a * dt) / (1f + dt * linearDampingValue);
            angularVelocity = (spin + AngularFrom(torque) * dt) / (1f + dt * angularDampingValue);
            force = acceleration = torque = Vector3.zero;

            // The body turns about its centre of mass, which moves with the linear velocity.
            Vector3 centre = worldCenterOfMass + velocity * dt;
            float angle = spin.magnitude * dt * Mathf.Rad2Deg;
            Quaternion turned = angle > 0f ? Quaternion.AngleAxis(angle, spin) * rotation : rotation;
            transform.rotation = turned;
            transform.position = centre - turned * Vector3.Scale(transform.lossyScale, centerOfMassValue);
        }
    }

    public class Collider : Component
    {
        [SerializeField] bool enabledValue = true;
        [SerializeField] bool trigger;

        public bool enabled { get => enabledValue; set => enabledValue = value; }
        public bool isTrigger { get => trigger; set => trigger = value; }
        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>();

        internal bool Live => enabledValue && !destroyed && gameObject.activeInHierarchy;

        /// <summary>The point of the collider nearest the position; the position itself when inside.</summary>
        public virtual Vector3 ClosestPoint(Vector3 position) => transform.position;

        /// <summary>Radius of a circle about <see cref="WorldCentre"/> holding the whole shape.</summary>
        internal virtual float Reach => 0f;
        internal virtual Vector3 WorldCentre => transform.position;

        /// <summary>Distance along the ray at which a sphere of the radius first touches; false on a miss.</summary>
        internal virtual bool Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, out float distance)
        {
            distance = 0f;
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] Vector3 centerValue;
        [SerializeField] Vector3 sizeValue = Vector3.one;

        public Vector3 center { get => centerValue; set => centerValue = value; }
        public Vector3 size { get => sizeValue; set => sizeValue = value; }

        internal override Vector3 WorldCentre => transform.TransformPoint(centerValue);
        internal Vector3 HalfExtents => Vector3.Scale(sizeValue, transform.lossyScale) * 0.5f;
        internal override float Reach => new Vector2(HalfExtents.x, HalfExtents.y).magnitude;

        /// <summary>A position in the box's own frame, centred on the box.</summary>
        internal Vector3 ToBox(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - WorldCentre);
        internal Vector3 FromBox(Vector3 local) => WorldCentre + transform.rotation * local;

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = ToBox(position), h = HalfExtents;
            return FromBox(new Vector3(Mathf.Clamp(local.x, -h.x, h.x), Mathf.Clamp(local.y, -h.y, h.y), Mathf.Clamp(local.z, -h.z, h.z)));
        }

        internal override bool Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, out float distance)
        {
            // In the box's frame the sweep is a ray against the box grown by the radius, with
            // rounded corners.
            Vector2 o = ToBox(origin), d = Quaternion.Inverse(transform.rotation) * direction;
            Vector3 h = HalfExtents;
            distance = 0f;
            Vector2 nearest = new Vector2(Mathf.Clamp(o.x, -h.x, h.x), Mathf.Clamp(o.y, -h.y, h.y));
            if ((o - nearest).sqrMagnitude <= radius * radius) return true;

            float enter = 0f, exit = maxDistance;
            if (!Slab(o.x, d.x, h.x + radius, ref enter, ref exit) || !Slab(o.y, d.y, h.y + radius, ref enter, ref exit))
                return false;
            Vector2 p = o + d * enter;
            if (Mathf.Abs(p.x) > h.x && Mathf.Abs(p.y) > h.y)
            {
                var corner = new Vector2(Mathf.Sign(p.x) * h.x, Mathf.Sign(p.y) * h.y);
                if (!Physics.RayCircle(o, d, corner, radius, out enter) || enter > maxDistance) return false;
            }
            distance = enter;
            return true;
        }

        static bool Slab(float origin, float direction, float half, ref float enter, ref float exit)
        {
            if (Mathf.Abs(direction) < 1e-8f) return Mathf.Abs(origin) <= half;
            float t1 = (-half - origin) / direction, t2 = (half - origin) / direction;
            if (t1 > t2) (t1, t2) = (t2, t1);
            enter = Mathf.Max(enter, t1);
            exit = Mathf.Min(exit, t2);
            return enter <= exit;
        }
    }

    public class SphereCollider : Collider
    {
        [SerializeField] Vector3 centerValue;
        [SerializeField] float radiusValue = 0.5f;

        public Vector3 center { get => centerValue; set => centerValue = value; }
        public float radius { get => radiusValue; set => radiusValue = value; }

        internal override Vector3 WorldCentre => transform.TransformPoint(centerValue);
        internal override float Reach
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radiusValue * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 offset = position - WorldCentre;
            return offset.magnitude <= Reach ? position : WorldCentre + offset.normalized * Reach;
        }

        internal override bool Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, out float distance)
        {
            distance = 0f;
            if (((Vector2)(origin - WorldCentre)).magnitude <= Reach + radius) return true;
            return Physics.RayCircle(origin, direction, WorldCentre, Reach + radius, out distance) && distance <= maxDistance;
        }
    }

    /// <summary>
    /// Unity's RaycastHit also carries normal, transform and further members that this one lacks.
    /// </summary>
    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    /// <summary>What OnCollisionEnter receives: the other side of the contact.</summary>
    public class Collision
    {
        /// <summary>
        /// Unity's Collision also gives contacts, impulse and transform; only these members exist
        /// here.
        /// </summary>
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody { get; internal set; }
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Vector3 relativeVelocity { get; internal set; }
    }

    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static int NameToLayer(string layerName) => Physics.Layers.TryGetValue(layerName ?? string.Empty, out int layer) ? layer : -1;

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static readonly List<Collider> colliders = new List<Collider>();
        static readonly bool[,] ignored = new bool[32, 32];
        static HashSet<(int, int)> touching = new HashSet<(int, int)>();
        static Dictionary<string, int> layers;

        /// <summary>The project's layers, read from ProjectSettings/Layers.txt shipped beside the game.</summary>
        internal static Dictionary<string, int> Layers
        {
            get
            {
                if (layers != null) return layers;
                layers = new Dictionary<string, int>();
                string path = Path.Combine(AppContext.BaseDirectory, "ProjectSettings", "Layers.txt");
                // Without the file no layer names are known, so NameToLayer gives -1 even for
                // Default, which Unity always maps to layer 0 as a built-in layer.
                if (!File.Exists(path)) return layers;
                foreach (string line in File.ReadAllLines(path))
                {
                    string text = line.Trim();
                    if (text.Length == 0 || text.StartsWith("#")) continue;
                    int space = text.IndexOf(' ');
                    if (space > 0 && int.TryParse(text.Substring(0, space), out int index)) layers[text.Substring(space + 1).Trim()] = index;
                }
                return layers;
            }
        }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            ignored[layer1, layer2] = ignore;
            ignored[layer2, layer1] = ignore;
        }

        internal static void ResetScene()
        {
            bodies.Clear();
            colliders.Clear();
            touching.Clear();
            // Every pair set by IgnoreLayerCollision is cleared here along with the scene, while
            // Unity's layer collision matrix is global physics state and is not reset with a
            // scene.
            Array.Clear(ignored, 0, ignored.Length);
        }

        internal static void ComponentAdded(Component component)
        {
            if (component is Rigidbody body) bodies.Add(body);
            else if (component is Collider collider) colliders.Add(collider);
        }

        internal static void ComponentRemoved(Component component)
        {
            if (component is Rigidbody body) bodies.Remove(body);
            else if (component is Collider collider) colliders.Remove(collider);
        }

        static bool Accepts(Collider c, int layerMask, QueryTriggerInteraction triggers)
            => c.Live && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            foreach (Collider c in colliders)
            {
                if (count >= results.Length) break;
                if (!Accepts(c, layerMask, queryTriggerInteraction)) continue;
                if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) results[count++] = c;
            }
            return count;
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            direction = direction.normalized;
            int count = 0;
            foreach (Collider c in colliders)
            {
                if (count >= results.Length) break;
                if (!Accepts(c, layerMask, queryTriggerInteraction)) continue;
                // Far colliders are passed over before the exact test.
                float reach = c.Reach + radius;
                Vector2 toCentre = c.WorldCentre - origin;
                float along = Mathf.Clamp(Vector2.Dot(toCentre, direction), 0f, maxDistance);
                if ((toCentre - (Vector2)direction * along).sqrMagnitude > reach * reach) continue;
                if (!c.Cast(origin, radius, direction, maxDistance, out float distance)) continue;
                Vector3 centre = origin + direction * distance;
                results[count++] = new RaycastHit
                {
                    collider = c,
                    distance = distance,
                    point = distance > 0f ? c.ClosestPoint(centre) : Vector3.zero,
                };
            }
            return count;
        }

        /// <summary>First crossing of a ray with a circle in the XY plane.</summary>
        internal static bool RayCircle(Vector2 origin, Vector2 direction, Vector2 centre, float radius, out float distance)
        {
            Vector2 m = origin - centre;
            float b = Vector2.Dot(m, direction), c = m.sqrMagnitude - radius * radius;
            float disc = b * b - c;
            distance = 0f;
            if (disc < 0f || (c > 0f && b > 0f)) return false;
            distance = Mathf.Max(0f, -b - Mathf.Sqrt(disc));
            return true;
        }

        /// <summary>Moves every body one step, then reports contacts that began.</summary>
        internal static void Simulate(float dt)
        {
            foreach (Rigidbody body in bodies.ToArray())
            {
                if (!body.destroyed && body.gameObject.activeInHierarchy) body.Integrate(dt);
            }
            DetectContacts();
        }

        static void DetectContacts()
        {
            var live = new List<Collider>();
            foreach (Collider c in colliders)
            {
                // Triggers are left out of contact detection and no OnTriggerEnter is ever sent,
                // while Unity sends trigger messages when a trigger collider starts to overlap
                // another.
                if (c.Live && !c.isTrigger) live.Add(c);
            }
            var now = new HashSet<(int, int)>();
            var began = new List<(Collider, Collider)>();
            for (int i = 0; i < live.Count; i++)
            {
                Collider a = live[i];
                Rigidbody bodyA = a.attachedRigidbody;
                Vector3 centreA = a.WorldCentre;
                float reachA = a.Reach;
                for (int j = i + 1; j < live.Count; j++)
                {
                    Collider b = live[j];
                    Rigidbody bodyB = b.attachedRigidbody;
                    // Pairs are tested whether or not their bodies are kinematic; Unity sends no
                    // collision messages for a kinematic body against a static collider or another
                    // kinematic body.
                    if (bodyA == bodyB || (bodyA == null && bodyB == null)) continue;
                    if (ignored[a.gameObject.layer, b.gameObject.layer]) continue;
                    float reach = reachA + b.Reach;
                    if (((Vector2)(b.WorldCentre - centreA)).sqrMagnitude > reach * reach) continue;
                    if (!Overlaps(a, b)) continue;
                    var key = Key(bodyA, a, bodyB, b);
                    if (!now.Add(key)) continue;
                    if (!touching.Contains(key)) began.Add((a, b));
                }
            }
            // Only the start of a contact is reported here; Unity also sends OnCollisionStay while
            // the contact lasts and OnCollisionExit when it ends.
            touching = now;
            foreach (var (a, b) in began)
            {
                Rigidbody bodyA = a.attachedRigidbody, bodyB = b.attachedRigidbody;
                Vector3 relative = (bodyA != null ? bodyA.linearVelocity : Vector3.zero)
                    - (bodyB != null ? bodyB.linearVelocity : Vector3.zero);
                Tell(bodyA != null ? bodyA.gameObject : a.gameObject, b, bodyB, relative);
                Tell(bodyB != null ? bodyB.gameObject : b.gameObject, a, bodyA, relative);
            }
        }

        static (int, int) Key(Rigidbody bodyA, Collider a, Rigidbody bodyB, Collider b)
        {
            int x = bodyA != null ? bodyA.GetInstanceID() : a.GetInstanceID();
            int y = bodyB != null ? bodyB.GetInstanceID() : b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        static void Tell(GameObject receiver, Collider other, Rigidbody otherBody, Vector3 relativeVelocity)
        {
            if (receiver == null || receiver.destroyed) return;
            var collision = new Collision { collider = other, rigidbody = otherBody, relativeVelocity = relativeVelocity };
            foreach (Component c in receiver.components.ToArray())
            {
                if (c is MonoBehaviour mb && mb.isActiveAndEnabled) Engine.Send(mb, "OnCollisionEnter", collision);
            }
        }

        /// <summary>Shapes in the XY plane: separating axes for two boxes, nearest points otherwise.</summary>
        static bool Overlaps(Collider a, Collider b)
        {
            if (a is BoxCollider boxA && b is BoxCollider boxB) return BoxesOverlap(boxA, boxB);
            if (a is SphereCollider sphere) return ((Vector2)(b.ClosestPoint(sphere.WorldCentre) - sphere.WorldCentre)).magnitude <= sphere.Reach;
            if (b is SphereCollider other) return ((Vector2)(a.ClosestPoint(other.WorldCentre) - other.WorldCentre)).magnitude <= other.Reach;
            return false;
        }

        static bool BoxesOverlap(BoxCollider a, BoxCollider b)
        {
            Vector2[] axes = { a.transform.right, a.transform.up, b.transform.right, b.transform.up };
            Vector2 delta = b.WorldCentre - a.WorldCentre;
            foreach (Vector2 axis in axes)
            {
                float ra = Projected(a, axis), rb = Projected(b, axis);
                if (Mathf.Abs(Vector2.Dot(delta, axis)) > ra + rb) return false;
            }
            return true;
        }

        static float Projected(BoxCollider box, Vector2 axis)
        {
            Vector3 h = box.HalfExtents;
            return Mathf.Abs(Vector2.Dot(box.transform.right, axis)) * h.x + Mathf.Abs(Vector2.Dot(box.transform.up, axis)) * h.y;
        }
    }
}

using System.Collections.Generic;
using SpaceVox.Core;
using SpaceVox.VoxelSystem;
using UnityEngine;

namespace SpaceVox.Dynamics
{
    /// <summary>
    /// The shield a ship raises by scooping: four energy cubes inside the sweep
    /// window wrap it in a translucent shell for a few seconds. A pulse can also
    /// raise it with a limited capacity.
    ///
    /// It is a sphere local to the ship: a shot's segment is tested against the
    /// sphere and, if it crosses, the impact is absorbed at the surface.
    ///
    /// It rides on the ShipVoxelBody rather than on the debris scoop so the two stay
    /// decoupled — the scoop only announces that a cube went in.
    /// </summary>
    [RequireComponent(typeof(ShipVoxelBody))]
    public class EnergyShield : MonoBehaviour
    {
        /// <summary>Cubes that must arrive inside the window, counting the one that closes it.</summary>
        public const int CubesToTrigger = 4;
        /// <summary>Seconds between the first and the fourth scoop.</summary>
        public const float SweepWindow = 2.5f;
        /// <summary>Seconds a scooped shield lasts.</summary>
        public const float Duration = 5f;
        /// <summary>Seconds before the end at which the shell starts to flicker.</summary>
        public const float WarningTime = 1f;

        /// <summary>
        /// The shader the shell is built on when no material is wired from a prefab.
        /// </summary>
        private const string ShaderName = "SpaceVox/Shield";

        [Tooltip("How far the shell stands off the farthest voxel.")]
        [SerializeField] private float margin = 0.6f;
        [SerializeField] private Material material;
        [SerializeField] private float rippleDuration = 0.9f;

        private static readonly int VisibleId = Shader.PropertyToID("_Visible");
        private static readonly int RippleId = Shader.PropertyToID("_Ripple");
        private static readonly List<EnergyShield> activeShields = new List<EnergyShield>();

        private readonly List<float> scoopTimes = new List<float>();
        private ShipVoxelBody voxelBody;
        private Transform shell;
        private MeshRenderer shellRenderer;
        private MaterialPropertyBlock block;
        private Material runtimeMaterial;
        private Vector2 rippleCentre;
        private float rippleStart = -100f;
        private float remaining;
        private float total = Duration;
        private float capacityLeft = float.PositiveInfinity;
        private float radius = 1f;

        /// <summary>
        /// Every raised shield, across every ship.
        /// </summary>
        public static IReadOnlyList<EnergyShield> Active
        {
            get { return activeShields; }
        }

        public bool IsActive { get; private set; }
        public float Remaining { get { return remaining; } }
        public float Radius { get { return radius; } }
        public ShipVoxelBody Ship { get { return voxelBody; } }
        /// <summary>Shots swallowed over this shield's lifetime — for tests and the HUD.</summary>
        public int Absorbed { get; private set; }
        /// <summary>
        /// How many times this shield has been raised, counting players who are out.
        /// A ship eliminated early has no shield at any later instant, so "was it
        /// active" misses it; this says it was raised.
        /// </summary>
        public int Activations { get; private set; }

        /// <summary>The shell's renderer, exposed so the screenshot pack can pin the colour.</summary>
        public MeshRenderer ShellRenderer { get { return shellRenderer; } }

        /// <summary>True in the final stretch, when the shell flickers and says time is nearly up.</summary>
        public bool IsWarning
        {
            // The warning span is the shorter of 1 second and 35% of the shield's total. For
            // example, a 2-second pulse warns for its last 0.7 seconds.
            get { return IsActive && remaining <= Mathf.Min(WarningTime, total * 0.35f); }
        }

        /// <summary>True for a shield raised by the scoop window: it soaks every shot until it runs out.</summary>
        public bool IsSurge { get; private set; }

        /// <summary>Damage the shield can still soak.</summary>
        public float CapacityLeft { get { return IsActive ? capacityLeft : 0f; } }

        /// <summary>Pulses that collapsed under more damage than they had left.</summary>
        public int Collapses { get; private set; }

        /// <summary>Fires on any ship raising any shield — the toast facet rides on it.</summary>
        public static event System.Action<EnergyShield> OnAnyActivated;
        /// <summary>
        /// Fires whenever a raised shield absorbs a shot, with where it struck.
        /// </summary>
        public static event System.Action<EnergyShield, Vector3> OnAnyAbsorbed;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            activeShields.Clear();
            OnAnyActivated = null;
            OnAnyAbsorbed = null;
        }

        /// <summary>Drops every raised shield.</summary>
        public static void DeactivateAll()
        {
            for (int i = activeShields.Count - 1; i >= 0; i--) activeShields[i].Deactivate();
        }

        public void SetMaterial(Material shellMaterial)
        {
            material = shellMaterial;
            if (shellRenderer != null) shellRenderer.sharedMaterial = ResolveMaterial();
        }

        private void Awake()
        {
            voxelBody = GetComponent<ShipVoxelBody>();
            block = new MaterialPropertyBlock();
        }

        private void OnEnable()
        {
            DebrisScoop.OnAnyScooped += HandleScooped;
            voxelBody.OnGridRebuilt += RecomputeRadius;
            if (voxelBody.Grid != null) RecomputeRadius();
        }

        private void OnDisable()
        {
            DebrisScoop.OnAnyScooped -= HandleScooped;
            voxelBody.OnGridRebuilt -= RecomputeRadius;
            Deactivate();
        }

        private void OnDestroy()
        {
            if (runtimeMaterial != null) Destroy(runtimeMaterial);
        }

        private void RecomputeRadius()
        {
            var size = voxelBody.Grid.size;
            radius = new Vector2(size.x, size.y).magnitude * 0.5f * voxelBody.VoxelSize + margin;
            if (shell != null) shell.localScale = new Vector3(radius * 2f, radius * 2f, 1f);
        }

        private void HandleScooped(ShipVoxelBody ship, VoxelType type, Vector3 position)
        {
            if (ship != voxelBody || type != VoxelType.Energy) return;

            float now = Time.time;
            scoopTimes.Add(now);
            for (int i = scoopTimes.Count - 1; i >= 0; i--)
            {
                // Drops scoops older than the window, so four energy cubes have to land within 2.5
                // seconds of the newest one.
                if (now - scoopTimes[i] > SweepWindow) scoopTimes.RemoveAt(i);
            }
            if (scoopTimes.Count < CubesToTrigger) return;

            // Cleared on trigger, so a fifth cube starts a new count instead of re-raising the
            // shield at once.
            scoopTimes.Clear();
            Activate();
        }

        /// <summary>Raises the shield explicitly, bypassing the scoop window. For tests and the HUD.</summary>
        public void Activate()
        {
            if (voxelBody.IsDestroyed) return;
            remaining = Duration;
            total = Duration;
            // A surge has unlimited capacity and soaks every shot until its timer runs out.
            capacityLeft = float.PositiveInfinity;
            IsSurge = true;
            Raise();
        }

        public bool ActivatePulse(float duration, float capacity)
        {
            if (voxelBody.IsDestroyed || duration <= 0f) return false;
            // A pulse can't replace a running surge, but it can refresh or replace a running
            // pulse.
            if (IsActive && IsSurge) return false; // a surge owns the bubble until it ends
            remaining = duration;
            total = duration;
            // A negative capacity is raised to zero, so the first damaging hit collapses that
            // pulse.
            capacityLeft = Mathf.Max(0f, capacity);
            IsSurge = false;
            Raise();
            return true;
        }


        private void Raise()
        {
            // Counted on every raise, including a refresh of a shield that is already up.
            Activations++;
            if (!IsActive)
            {
                IsActive = true;
                activeShields.Add(this);
                EnsureShell();
                shellRenderer.enabled = true;
                // Clears any old ripple so a freshly raised shell shows none.
                rippleStart = -100f;
            }
            ApplyVisuals();
            OnAnyActivated?.Invoke(this);
        }

        public void Deactivate()
        {
            // Partial scoop counts are dropped even when no shield is up, so a disable or expiry
            // starts the window over.
            scoopTimes.Clear();
            if (!IsActive) return;
            IsActive = false;
            IsSurge = false;
            remaining = 0f;
            activeShields.Remove(this);
            if (shellRenderer != null) shellRenderer.enabled = false;
        }

        private void FixedUpdate()
        {
            if (!IsActive) return;
            remaining -= Time.fixedDeltaTime;
            if (remaining <= 0f) Deactivate();
        }

        private void Update()
        {
            if (IsActive) ApplyVisuals();   // animates the warning flicker and the ripple
        }

        /// <summary>
        /// Whether the segment from <paramref name="origin"/> along
        /// <paramref name="direction"/> for <paramref name="distance"/> crosses the
        /// shell, grown by the shot's own radius. Reports how far in, so a caller can
        /// place the ripple where the shot struck.
        /// </summary>
        public bool Intersects(Vector2 origin, Vector2 direction, float distance,
            float shotRadius, out float hitDistance)
        {
            hitDistance = 0f;
            if (!IsActive) return false;

            Vector2 centre = transform.position;
            float grown = radius + shotRadius;
            Vector2 toCentre = centre - origin;

            // A shot that starts inside the shell came from the ship itself —
            // treating it as a hit would eat its own shots.
            if (toCentre.sqrMagnitude < radius * radius) return false;

            // The closest approach is clamped onto the segment, so a shot ending short of the
            // shell, or pointing away, misses. direction is taken as unit length.
            float along = Mathf.Clamp(Vector2.Dot(toCentre, direction), 0f, distance);
            float off = (toCentre - direction * along).sqrMagnitude;
            if (off > grown * grown) return false;

            // This steps back from the closest point to where the segment enters the grown circle.
            // It is zero when the shot's start is already within the grown radius.
            hitDistance = Mathf.Max(0f, along - Mathf.Sqrt(grown * grown - off));
            return true;
        }

        /// <summary>Swallows a shot and shows the wave travelling out from where it landed.</summary>
        public void Absorb(Vector3 point)
        {
            Absorb(point, 0f);
        }

        public float Absorb(Vector3 point, float damage)
        {
            Ripple(point);
            // A surge swallows any damage. A pulse swallows damage up to what it has left,
            // including an exact match.
            if (IsSurge || damage <= capacityLeft)
            {
                if (!IsSurge) capacityLeft -= damage;
                return 0f;
            }

            // Damage past the remaining capacity is returned to the caller, and the pulse
            // collapses.
            float spill = damage - capacityLeft;
            capacityLeft = 0f;
            Collapses++;
            Deactivate();
            return spill;
        }

        private void Ripple(Vector3 point)
        {
            Absorbed++;
            EnsureShell();

            // World point, back into the quad's own space, where the shader measures from.
            Vector3 local = shell.InverseTransformPoint(new Vector3(point.x, point.y, shell.position.z));
            // The quad spans -0.5 to 0.5 in local space, so doubling maps the hit point onto -1 to
            // 1.
            rippleCentre = new Vector2(local.x, local.y) * 2f;
            rippleStart = Time.time;
            OnAnyAbsorbed?.Invoke(this, point);
        }

        private void ApplyVisuals()
        {
            if (shellRenderer == null) return;

            float visible = 1f;
            if (IsWarning)
            {
                // A hard click between full and dark, fast enough to read as a warning
                // rather than as the shell going out. Driven from the clock, not toggled,
                // so it cannot get stuck off or on.
                visible = Mathf.Sin(Time.time * 32f) > 0f ? 1f : 0.2f;
            }

            float rippleAge = Time.time - rippleStart;
            // The ripple age is still sent after it expires, and the w channel tells the shader to
            // hide it.
            float rippleActive = rippleAge < rippleDuration ? 1f : 0f;

            shellRenderer.GetPropertyBlock(block);
            block.SetFloat(VisibleId, visible);
            block.SetVector(RippleId, new Vector4(rippleCentre.x, rippleCentre.y, rippleAge, rippleActive));
            shellRenderer.SetPropertyBlock(block);
        }

        private void EnsureShell()
        {
            if (shell != null) return;

            var go = new GameObject("EnergyShield");
            go.layer = gameObject.layer;
            shell = go.transform;
            // Parented to the ship so the shell follows it and stays centred.
            shell.SetParent(transform, false);
            // Set slightly toward negative z from the ship.
            shell.localPosition = new Vector3(0f, 0f, -0.4f);
            shell.localScale = new Vector3(radius * 2f, radius * 2f, 1f);

            // A plain quad with its own MeshFilter and MeshRenderer.
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = Resources.GetBuiltinResource<Mesh>("Quad.fbx");
            shellRenderer = go.AddComponent<MeshRenderer>();
            shellRenderer.sharedMaterial = ResolveMaterial();
            shellRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            shellRenderer.receiveShadows = false;
            // Built hidden. Raise enables it, so a ripple on an inactive shield creates the shell
            // without showing it.
            shellRenderer.enabled = false;

            go.AddComponent<WrapGhost>();
        }

        private Material ResolveMaterial()
        {
            if (material != null) return material;
            if (runtimeMaterial == null)
            {
                var shader = Shader.Find(ShaderName);
                if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
                // If neither shader is found, Shader.Find returns null.
                runtimeMaterial = new Material(shader) { name = "EnergyShield_Runtime" };
            }
            return runtimeMaterial;
        }
    }
}

using System;
using SpaceVox.Core;
using SpaceVox.VoxelSystem;
using UnityEngine;
using UnityEngine.Rendering;

namespace SpaceVox.Dynamics
{
    /// <summary>
    /// The glowing rings drawn round the planet.
    ///
    /// The rings are line meshes, broken into segments, with a set of small light
    /// motes riding them. Motes are plain quads, not particles: they ride a fixed
    /// ellipse, so their place at any moment comes from a formula and an angle. A
    /// mote that is knocked off drifts under its own momentum and fades away, and a
    /// fresh one returns later. Stretches of ring touched by a disturbance go dark
    /// and fade back in after a delay.
    /// </summary>
    public class PlanetRing : MonoBehaviour
    {
        public const string RingShaderName = "SpaceVox/NeonRing";
        public const int LineSegments = 96;

        [SerializeField] private Material material;

        [Tooltip("Degrees the main rings are turned on screen.")]
        [SerializeField] private float tilt = 22f;
        [Tooltip("Short axis as a share of the long one: how far the rings are tipped toward the viewer.")]
        [SerializeField, Range(0.05f, 1f)] private float flatten = 0.3f;
        [SerializeField] private float secondaryTilt = -24f;
        [SerializeField, Range(0.05f, 1f)] private float secondaryFlatten = 0.26f;
        [SerializeField] private float lineWidth = 0.07f;
        [SerializeField] private RingLine[] lines = DefaultLines();

        [Header("Motes")]
        [Tooltip("Light motes riding the rings. 24 is the old ring's 40, cut by 40%.")]
        [SerializeField, Range(0, 64)] private int moteCount = 24;
        [SerializeField] private float moteSize = 0.22f;
        [Tooltip("Seconds a knocked-off mote takes to fade away.")]
        [SerializeField] private float moteFadeSeconds = 1.4f;
        [Tooltip("Seconds before a fresh mote fades in where one was lost.")]
        [SerializeField] private float moteReturnSeconds = 5f;
        [Tooltip("Seconds a disrupted stretch of ring stays dark before it starts to fade back in.")]
        [SerializeField] private float ringRecoverDelay = 0.5f;
        [Tooltip("Seconds a dark stretch of ring takes to fade back to full.")]
        [SerializeField] private float ringRecoverSeconds = 2.2f;
        [SerializeField] private float projectileRadius = 0.8f;
        [SerializeField] private float shipRadius = 1.8f;

        private struct Mote
        {
            public int line;          // which ring it rides
            public float angle;       // position being ridden, radians
            public float speed;       // angular speed, radians per second, signed
            public bool free;         // knocked off: drifting under its own momentum
            public float fade;        // 1 riding, 0 gone
            public float returnAt;    // Time.time at which a spent mote may return
            public Vector2 position;  // world position
            public Vector2 velocity;  // used while free
        }

        [Serializable]
        public struct RingLine
        {
            [Tooltip("Half the long axis, in world units.")]
            public float radius;
            public Color colour;
            [Tooltip("Dashes round the whole ellipse; 0 draws a solid line.")]
            public float dashes;
            [Range(0f, 1f)] public float fill;
            [Tooltip("Dash lengths per second the pattern creeps round.")]
            public float drift;
            /// <summary>False: a ring of the main set. True: a faint secondary
            /// one, drawn with its own tilt and flattening.</summary>
            public bool secondary;
        }

        private Mote[] motes;
        private Vector3[] moteVertices;
        private Color[] moteColours;
        private Mesh lineMesh;
        private Mesh moteMesh;
        private MeshRenderer lineRenderer;
        private MeshRenderer moteRenderer;
        private Material runtimeMaterial;
        private BlastField hookedBlasts;
        private float reach;

        // One entry per line segment, four vertices apiece.
        private float[] segFade;
        private float[] segReturnAt;
        private Vector2[] segMid;
        private Color[] lineColours;
        // The mesh's resting colours before any fade, so a segment is scaled from
        // the value it was built with.
        private Color[] lineBaseColours;

        private const float FarDepth = 3.2f;
        private const float NearDepth = -3.2f;

        public int LineCount => lines.Length;
        public int MoteCapacity => motes == null ? 0 : motes.Length;
        public float Tilt => tilt;
        public float Flatten => flatten;
        public float MoteFadeSeconds => moteFadeSeconds;
        public float MoteReturnSeconds => moteReturnSeconds;
        public MeshRenderer Renderer => lineRenderer;
        public MeshRenderer MoteRenderer => moteRenderer;
        public Mesh LineMesh => lineMesh;
        public float Reach => reach;
        public int Disturbances { get; private set; }
        public float RingRecoverDelay => ringRecoverDelay;
        public float RingRecoverSeconds => ringRecoverSeconds;

        /// <summary>
        /// Raised once per disturbance that knocks at least one mote off, with the
        /// position and the number of motes knocked off.
        /// </summary>
        public event Action<Vector3, int> OnDisturbed;

        /// <summary>Motes still riding a ring, as distinct from knocked off.</summary>
        public int RidingMotes
        {
            get
            {
                int n = 0;
                for (int i = 0; i < motes.Length; i++)
                {
                    // A mote counts as riding only once it is back at full brightness, so one
                    // fading back in is neither riding nor loose.
                    if (!motes[i].free && motes[i].fade >= 1f) n++;
                }
                return n;
            }
        }

        public int LooseMotes
        {
            get
            {
                int n = 0;
                for (int i = 0; i < motes.Length; i++)
                {
                    if (motes[i].free && motes[i].fade > 0f) n++;
                }
                return n;
            }
        }

        /// <summary>
        /// Five main rings, staggered in brightness and grain, and two faint
        /// secondary ones drawn with a different tilt.
        /// </summary>
        public static RingLine[] DefaultLines()
        {
            var green = new Color(0.08f, 1f, 0.28f);
            var violet = new Color(0.62f, 0.18f, 1f);
            var cyan = new Color(0.05f, 0.8f, 1f);
            var haze = new Color(0.15f, 0.3f, 1f, 0.6f);
            return new[]
            {
                // The inner band: a solid bright ring.
                new RingLine { radius = 4.6f, colour = cyan, dashes = 0f, fill = 1f },
                // The wide outer rings, in opposite directions, broken into dashes
                // that creep round.
                new RingLine { radius = 5.3f, colour = green, dashes = 7f, fill = 0.9f, drift = 0.05f },
                new RingLine { radius = 5.9f, colour = violet, dashes = 11f, fill = 0.82f, drift = -0.04f },
                // Fine dusty rings further out.
                new RingLine { radius = 6.6f, colour = green, dashes = 46f, fill = 0.55f, drift = 0.35f },
                new RingLine { radius = 7.3f, colour = violet, dashes = 64f, fill = 0.42f, drift = -0.3f },
                // Faint secondary rings at a different tilt.
                new RingLine { radius = 6.2f, colour = haze, dashes = 0f, fill = 1f, secondary = true },
                new RingLine { radius = 8.0f, colour = haze, dashes = 0f, fill = 1f, secondary = true },
            };
        }

        public void Configure(float fadeSeconds, float returnSeconds)
        {
            // Fade time is floored at 0.01 because Update divides by it.
            moteFadeSeconds = Mathf.Max(0.01f, fadeSeconds);
            moteReturnSeconds = Mathf.Max(0f, returnSeconds);
        }

        /// <summary>
        /// Sets the ring material and rebinds it on both renderers.
        /// </summary>
        public void SetMaterial(Material ringMaterial)
        {
            material = ringMaterial;
            Material resolved = ResolveMaterial();
            if (lineRenderer != null) lineRenderer.sharedMaterial = resolved;
            if (moteRenderer != null) moteRenderer.sharedMaterial = resolved;
        }

        /// <summary>
        /// The point at angle on an ellipse: squash the circle to the short axis,
        /// then turn it by the tilt.
        /// </summary>
        public static Vector2 EllipsePoint(float radius, float flatten, float tiltDegrees, float angle)
        {
            float x = Mathf.Cos(angle) * radius;
            float y = Mathf.Sin(angle) * radius * flatten;
            float rad = tiltDegrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rad);
            float sin = Mathf.Sin(rad);
            return new Vector2(x * cos - y * sin, x * sin + y * cos);
        }

        /// <summary>
        /// Points on the upper half of the ellipse lie on the far side and are drawn
        /// behind the planet; the rest are drawn in front of it.
        /// </summary>
        public static bool IsFarSide(float angle)
        {
            return Mathf.Sin(angle) > 0f;
        }

        public Vector3 PointOn(int line, float angle)
        {
            RingLine l = lines[line];
            Vector2 p = EllipsePoint(l.radius, l.secondary ? secondaryFlatten : flatten,
                l.secondary ? secondaryTilt : tilt, angle);
            return transform.position + (Vector3)p;
        }

        /// <summary>
        /// Where a mote is and how lit. Exists so the behaviour can be asserted in
        /// edit mode without rendering.
        /// </summary>
        public bool TryGetMote(int index, out Vector3 position, out float fade, out bool free)
        {
            position = default;
            fade = 0f;
            free = false;
            if (motes == null || index < 0 || index >= motes.Length) return false;
            position = motes[index].position;
            fade = motes[index].fade;
            free = motes[index].free;
            return true;
        }

        /// <summary>
        /// A disturbance darkens the ring segments within its radius and knocks off
        /// every riding mote within it. <paramref name="push"/> is the disturbing
        /// body's velocity, partly passed on to the motes, so they drift away along
        /// the way it was moving.
        /// </summary>
        public int Disturb(Vector2 world, float radius, Vector2 push = default)
        {
            if (motes == null) return 0;
            int darkened = DisruptSegments(world, radius);

            int dislodged = 0;
            float now = Time.time;
            for (int i = 0; i < motes.Length; i++)
            {
                // Motes already loose, or still fading back in below half brightness, are left
                // alone so one passing body cannot knock the same mote off twice.
                if (motes[i].free || motes[i].fade < 0.5f) continue;
                Vector2 toMote = motes[i].position - world;
                if (toMote.sqrMagnitude > radius * radius) continue;
                // A mote sitting right on the disturbance has no direction away from it, so it is
                // sent straight up rather than normalising a near-zero vector.
                Vector2 away = toMote.sqrMagnitude > 1e-6f ? toMote.normalized : Vector2.up;
                motes[i].free = true;
                // Each mote is thrown outward at 1.6 units per second plus a quarter of the body's
                // velocity; a ship at 8 units per second adds 2 along its heading.
                motes[i].velocity = away * 1.6f + push * 0.25f;
                // The return time counts from the knock: the fade-out plus the wait, so with the
                // defaults a mote may return 1.4 + 5 = 6.4 seconds later.
                motes[i].returnAt = now + moteFadeSeconds + moteReturnSeconds;
                dislodged++;
            }
            // OnDisturbed is raised only when motes were knocked off, while the Disturbances
            // counter also counts hits that only darkened segments.
            if (dislodged == 0)
            {
                // A hit that only darkens the ring still counts as a disturbance.
                if (darkened > 0) Disturbances++;
                return 0;
            }

            Disturbances++;
            OnDisturbed?.Invoke(world, dislodged);
            return dislodged;
        }

        // --- taking the ring apart, piece by piece ---------------------------
        private int DisruptSegments(Vector2 world, float radius)
        {
            if (segFade == null) return 0;
            float r2 = radius * radius;
            // The recovery delay is folded into the return time here, so a segment darkened again
            // while fading restarts from 0 and waits the full delay once more.
            float now = Time.time + ringRecoverDelay;
            int darkened = 0;
            for (int s = 0; s < segFade.Length; s++)
            {
                if ((segMid[s] - world).sqrMagnitude > r2) continue;
                segFade[s] = 0f;
                segReturnAt[s] = now;
                darkened++;
            }
            return darkened;
        }

        /// <summary>
        /// How many segments are not yet back to full brightness. A segment that has
        /// not been touched still runs at 1, so this stays 0 right up until a
        /// disturbance reaches the ring.
        /// </summary>
        public int DisruptedSegments { get; private set; }
        public int SegmentCount => segFade == null ? 0 : segFade.Length;

        public float SegmentFade(int line, int segment)
        {
            return segFade[line * LineSegments + segment];
        }

        /// <summary>
        /// Sets how long a disrupted segment stays dark and how long it takes to
        /// fade back in.
        /// </summary>
        public void ConfigureRecovery(float delay, float seconds)
        {
            ringRecoverDelay = Mathf.Max(0f, delay);
            // Recovery time is floored at 0.01 because RecoverSegments divides by it.
            ringRecoverSeconds = Mathf.Max(0.01f, seconds);
        }

        private void RecoverSegments(float now, float dt)
        {
            if (segFade == null) return;
            int stillLost = 0;
            bool changed = false;
            for (int s = 0; s < segFade.Length; s++)
            {
                // The overwhelming majority of calls leave every segment alone.
                if (segFade[s] >= 1f) continue;
                if (now >= segReturnAt[s])
                {
                    segFade[s] = Mathf.Min(1f, segFade[s] + dt / ringRecoverSeconds);
                }
                if (segFade[s] < 1f) stillLost++;
                int v = s * 4;
                float f = segFade[s];
                for (int k = 0; k < 4; k++)
                {
                    // Alpha is scaled from the colour the segment was built with, not from the
                    // current one, so repeated fades never compound; a segment at fade 0.5 on the
                    // haze ring shows alpha 0.3.
                    Color c = lineBaseColours[v + k];
                    c.a *= f;
                    lineColours[v + k] = c;
                }
                changed = true;
            }
            DisruptedSegments = stillLost;
            // The colour array is pushed to the mesh only when some segment moved, since uploading
            // every frame would cost the same whatever the ring's state.
            if (changed) lineMesh.SetColors(lineColours);
        }

        public void Restore()
        {
            if (segFade != null)
            {
                for (int s = 0; s < segFade.Length; s++) segFade[s] = 1f;
            }
            // Segments at full fade are skipped by RecoverSegments, so the resting
            // colours have to be put back here.
            if (lineMesh != null && lineBaseColours != null)
            {
                lineColours = (Color[])lineBaseColours.Clone();
                lineMesh.SetColors(lineColours);
            }
            // Motes go straight back to their ride point at full brightness, skipping fade-out and
            // return time.
            for (int i = 0; i < motes.Length; i++)
            {
                motes[i].free = false;
                motes[i].fade = 1f;
                motes[i].position = PointOn(motes[i].line, motes[i].angle);
            }
        }

        private void Awake()
        {
            Build();
        }

        private void Build()
        {
            // Build runs from both Awake and OnEnable; the existing line mesh marks it done, so
            // re-enabling does not rebuild the meshes and lose disruption state.
            if (lineMesh != null) return;
            reach = 0f;
            // Reach is the largest long-axis radius; flattening only shortens the other axis, so
            // no ring point lies further out.
            for (int i = 0; i < lines.Length; i++) reach = Mathf.Max(reach, lines[i].radius);
            BuildLineMesh();
            BuildMotes();
        }

        private void OnEnable()
        {
            Build();
            EnsureRenderers();
        }

        private void OnDestroy()
        {
            if (lineMesh != null) Destroy(lineMesh);
            if (moteMesh != null) Destroy(moteMesh);
            if (runtimeMaterial != null) Destroy(runtimeMaterial);
            if (hookedBlasts != null) hookedBlasts.OnDetonated -= HandleDetonated;
        }

        // --- wiring ----------------------------------------------------------
        private void FixedUpdate()
        {
            HookBlasts();
            PollProjectiles();
            PollShips();
        }

        private void HookBlasts()
        {
            BlastField now = BlastField.Instance;
            // BlastField.Instance can change between steps, so the handler is moved from the old
            // instance to the new one rather than added twice.
            if (now == hookedBlasts) return;
            if (hookedBlasts != null) hookedBlasts.OnDetonated -= HandleDetonated;
            hookedBlasts = now;
            if (hookedBlasts != null) hookedBlasts.OnDetonated += HandleDetonated;
        }

        private bool InReach(Vector2 world, float slack)
        {
            // Bodies are tested against the outermost radius plus their own slack first, so those
            // far from the planet skip the per-mote and per-segment loops.
            float r = reach + slack;
            return (world - (Vector2)transform.position).sqrMagnitude <= r * r;
        }

        private void HandleDetonated(Vector3 position, BlastSpec spec)
        {
            // Blast size is the larger of its radius and 30% of its flash size; a flash of 10 with
            // radius 2 disturbs within 3.
            float size = Mathf.Max(spec.radius, spec.flashSize * 0.3f);
            if (InReach(position, size)) Disturb(position, size);
        }

        private void PollProjectiles()
        {
            ProjectilePool pool = ProjectilePool.Instance;
            if (pool == null) return;
            var active = pool.Active;
            for (int i = 0; i < active.Count; i++)
            {
                Rigidbody rb = active[i].Body;
                if (!InReach(rb.position, projectileRadius)) continue;
                Disturb(rb.position, projectileRadius, rb.linearVelocity);
            }
        }

        private void PollShips()
        {
            MatchManager match = MatchManager.Instance;
            if (match == null || match.State != MatchState.Running) return;
            var ships = match.Ships;
            for (int i = 0; i < ships.Count; i++)
            {
                ShipVoxelBody ship = ships[i];
                if (ship == null || ship.IsDestroyed || ship.Body == null) continue;
                Vector2 world = ship.Body.worldCenterOfMass;
                if (!InReach(world, shipRadius)) continue;
                Disturb(world, shipRadius, ship.Body.linearVelocity);
            }
        }

        // --- behaviour --------------------------------------------------------
        void Update()
        {
            float now = Time.time;
            float dt = Time.deltaTime;

            // Darkened segments recover even on a ring with no motes.
            RecoverSegments(now, dt);
            if (motes == null || motes.Length == 0) return;

            for (int i = 0; i < motes.Length; i++)
            {
                if (motes[i].free)
                {
                    motes[i].position += motes[i].velocity * dt;
                    // Drift speed decays exponentially with time rather than per frame, so a loose
                    // mote slows the same way at any frame rate, losing about 55% of its speed
                    // each second.
                    motes[i].velocity *= Mathf.Exp(-dt * 0.8f);
                    motes[i].fade = Mathf.Max(0f, motes[i].fade - dt / moteFadeSeconds);
                    // A mote rejoins the ring only once it has faded fully and its return time has
                    // passed; it keeps its old angle, so it reappears where it would have ridden,
                    // fading in over 0.8 seconds.
                    if (motes[i].fade <= 0f && now >= motes[i].returnAt)
                    {
                        motes[i].free = false;
                    }
                }
                else
                {
                    // The angle is wrapped into 0 to 2π so it never grows without bound and
                    // IsFarSide keeps reading a sensible value.
                    motes[i].angle = Mathf.Repeat(motes[i].angle + motes[i].speed * dt, Mathf.PI * 2f);
                    motes[i].position = PointOn(motes[i].line, motes[i].angle);
                    if (motes[i].fade < 1f)
                    {
                        motes[i].fade = Mathf.Min(1f, motes[i].fade + dt / 0.8f);
                    }
                }
                WriteMote(i);
            }
            moteMesh.SetVertices(moteVertices);
            moteMesh.SetColors(moteColours);
        }

        private void WriteMote(int index)
        {
            Vector2 local = motes[index].position - (Vector2)transform.position;
            // Knocked-off motes always come forward: they are moving away from the
            // planet, so leaving them behind it would hide them.
            float depth = !motes[index].free && IsFarSide(motes[index].angle) ? FarDepth : NearDepth;
            float h = moteSize * 0.5f;
            int v = index * 4;
            // The four corners form a diamond around the centre, half of moteSize from it, in the
            // same winding order as the triangles built in BuildMotes.
            moteVertices[v] = new Vector3(local.x - h, local.y, depth);
            moteVertices[v + 1] = new Vector3(local.x, local.y + h, depth);
            moteVertices[v + 2] = new Vector3(local.x + h, local.y, depth);
            moteVertices[v + 3] = new Vector3(local.x, local.y - h, depth);

            Color c = lines[motes[index].line].colour;
            c.a = motes[index].fade;
            moteColours[v] = moteColours[v + 1] = moteColours[v + 2] = moteColours[v + 3] = c;
        }

        // --- meshes -----------------------------------------------------------
        private void BuildLineMesh()
        {
            lineMesh = new Mesh { name = "PlanetRingLines" };
            int segments = lines.Length * LineSegments;
            var vertices = new Vector3[segments * 4];
            var colours = new Color[segments * 4];
            var uvs = new Vector2[segments * 4];
            var packed = new Vector2[segments * 4];
            var triangles = new int[segments * 6];

            segFade = new float[segments];
            segReturnAt = new float[segments];
            segMid = new Vector2[segments];
            int seg = 0;
            for (int li = 0; li < lines.Length; li++)
            {
                RingLine line = lines[li];
                float flat = line.secondary ? secondaryFlatten : flatten;
                float lineTilt = line.secondary ? secondaryTilt : tilt;
                float dashCount = Mathf.Max(0f, line.dashes);
                for (int i = 0; i < LineSegments; i++)
                {
                    // Each ring is cut into LineSegments equal slices of angle, so segment s of
                    // line li sits at index li * LineSegments + s, which SegmentFade relies on.
                    float a0 = (i / (float)LineSegments) * Mathf.PI * 2f;
                    float a1 = ((i + 1) / (float)LineSegments) * Mathf.PI * 2f;
                    Vector2 p0 = EllipsePoint(line.radius, flat, lineTilt, a0);
                    Vector2 p1 = EllipsePoint(line.radius, flat, lineTilt, a1);
                    Vector2 along = (p1 - p0).normalized;
                    Vector2 across = new Vector2(-along.y, along.x) * (lineWidth * 0.5f);
                    // Depth is chosen once per segment from its mid-angle, so a whole quad sits
                    // either behind or in front of the planet, never across it.
                    float depth = IsFarSide((a0 + a1) * 0.5f) ? FarDepth : NearDepth;

                    segFade[seg] = 1f;
                    // Segment midpoints are stored in world space at build time; DisruptSegments
                    // compares against them, so they do not follow the planet if it moves later.
                    segMid[seg] = (Vector2)transform.position + (p0 + p1) * 0.5f;

                    int v = seg * 4;
                    vertices[v] = new Vector3(p0.x - across.x, p0.y - across.y, depth);
                    vertices[v + 1] = new Vector3(p0.x + across.x, p0.y + across.y, depth);
                    vertices[v + 2] = new Vector3(p1.x + across.x, p1.y + across.y, depth);
                    vertices[v + 3] = new Vector3(p1.x - across.x, p1.y - across.y, depth);

                    // The first texcoord runs along the ring in dash units and across
                    // it from 0 to 1; the second carries the dash fill and drift.
                    float along0 = i / (float)LineSegments * dashCount;
                    float along1 = (i + 1) / (float)LineSegments * dashCount;
                    uvs[v] = new Vector2(along0, 0f);
                    uvs[v + 1] = new Vector2(along0, 1f);
                    uvs[v + 2] = new Vector2(along1, 1f);
                    uvs[v + 3] = new Vector2(along1, 0f);
                    // A solid line gets fill 1, so whatever fill value the inspector holds, it
                    // never breaks into dashes.
                    var pack = new Vector2(dashCount > 0f ? line.fill : 1f, line.drift);

                    for (int k = 0; k < 4; k++)
                    {
                        colours[v + k] = line.colour;
                        packed[v + k] = pack;
                    }

                    int t = seg * 6;
                    triangles[t] = v;
                    triangles[t + 1] = v + 1;
                    triangles[t + 2] = v + 2;
                    triangles[t + 3] = v;
                    triangles[t + 4] = v + 2;
                    triangles[t + 5] = v + 3;
                    seg++;
                }
            }
            // The resting colours are kept as a separate copy because lineColours is overwritten
            // with faded values.
            lineBaseColours = (Color[])colours.Clone();
            lineColours = colours;
            lineMesh.MarkDynamic();
            lineMesh.vertices = vertices;
            lineMesh.colors = colours;
            lineMesh.uv = uvs;
            lineMesh.uv2 = packed;
            lineMesh.triangles = triangles;
            lineMesh.RecalculateBounds();
        }

        private void BuildMotes()
        {
            // With no rings to ride, no motes are made, which also keeps the modulo below from
            // dividing by zero.
            int count = lines.Length == 0 ? 0 : moteCount;
            motes = new Mote[count];
            moteVertices = new Vector3[count * 4];
            moteColours = new Color[count * 4];
            var uvs = new Vector2[count * 4];
            var touched = new Vector2[count * 4];
            var triangles = new int[count * 6];

            // A fixed seed gives the same mote layout and speeds every run.
            var rng = new System.Random(7919);
            for (int i = 0; i < count; i++)
            {
                int line = i % lines.Length;
                motes[i].line = line;
                motes[i].angle = (float)(rng.NextDouble() * Math.PI * 2.0);
                // Alternate motes ride in opposite directions.
                motes[i].speed = (0.05f + (float)rng.NextDouble() * 0.09f) * (i % 2 == 0 ? 1f : -1f);
                motes[i].fade = 1f;
                motes[i].position = PointOn(line, motes[i].angle);

                int v = i * 4;
                for (int k = 0; k < 4; k++) touched[v + k] = new Vector2(1f, 0f);

                int t = i * 6;
                triangles[t] = v;
                triangles[t + 1] = v + 1;
                triangles[t + 2] = v + 2;
                triangles[t + 3] = v;
                triangles[t + 4] = v + 2;
                triangles[t + 5] = v + 3;
            }

            moteMesh = new Mesh { name = "PlanetRingMotes" };
            moteMesh.MarkDynamic();
            for (int i = 0; i < count; i++) WriteMote(i);
            moteMesh.vertices = moteVertices;
            moteMesh.colors = moteColours;
            moteMesh.uv = uvs;
            moteMesh.uv2 = touched;
            moteMesh.triangles = triangles;

            // Knocked-off motes drift off the rings, so the bounds are fixed and
            // padded well past reach rather than recalculated.
            moteMesh.bounds = new Bounds(Vector3.zero, new Vector3(reach * 2f + 12f, reach * 2f + 12f, 8f));
        }

        // --- renderers -------------------------------------------------------
        /// <summary>
        /// The two meshes are drawn by child objects of the planet, created on
        /// demand.
        /// </summary>
        private void EnsureRenderers()
        {
            if (lineRenderer == null) lineRenderer = EnsureChild("RingLines", lineMesh);
            if (moteRenderer == null) moteRenderer = EnsureChild("RingMotes", moteMesh);
        }

        private MeshRenderer EnsureChild(string childName, Mesh mesh)
        {
            Transform child = transform.Find(childName);
            if (child == null)
            {
                child = new GameObject(childName) { layer = gameObject.layer }.transform;
                child.SetParent(transform, false);
            }
            // If the planet is scaled, scale the rings the other way so they stay
            // at their own size.
            Vector3 ls = transform.lossyScale;
            // Dividing by the parent's world scale cancels it, so rings keep their world-unit
            // size; each axis is floored at 0.0001 to avoid dividing by zero.
            child.localScale = new Vector3(
                1f / Mathf.Max(ls.x, 1e-4f),
                1f / Mathf.Max(ls.y, 1e-4f),
                1f / Mathf.Max(ls.z, 1e-4f));
            // The child is centred on the planet because mote and line vertices are laid out
            // relative to transform.position.
            child.position = transform.position;

            if (!child.TryGetComponent(out MeshFilter filter)) filter = child.gameObject.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            if (!child.TryGetComponent(out MeshRenderer rend)) rend = child.gameObject.AddComponent<MeshRenderer>();
            rend.sharedMaterial = ResolveMaterial();
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            if (child.GetComponent<WrapGhost>() == null) child.gameObject.AddComponent<WrapGhost>();
            return rend;
        }

        private Material ResolveMaterial()
        {
            // A material set on the component wins; otherwise one runtime material is made once
            // and shared by both renderers, then destroyed in OnDestroy.
            if (material != null) return material;
            if (runtimeMaterial == null)
            {
                Shader shader = Shader.Find(RingShaderName);
                // When the ring shader cannot be found, the URP unlit shader is used instead so
                // the rings still draw.
                if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
                runtimeMaterial = new Material(shader) { name = "NeonRing_Runtime" };
            }
            return runtimeMaterial;
        }
    }
}

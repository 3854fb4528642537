using System;
using System.Collections.Generic;
using UnityEngine;
using SpaceVox.Dynamics;
using SpaceVox.VoxelSystem;

namespace SpaceVox.Core
{
    public class DebrisPool : MonoBehaviour
    {
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        [SerializeField] private GameObject debrisPrefab;
        [SerializeField] private int prewarm = 64;
        [SerializeField] private int maxActive = 400;
        [SerializeField] private float scatterSpeed = 1f;
        [SerializeField] private float debrisMass = 0.1f;
        [SerializeField] private string debrisLayerName = "Debris";
        [SerializeField] private string shipLayerName = "Ship";
        [SerializeField] private Material fallbackMaterial;
        [Tooltip("Seconds a piece lasts. 0 keeps it until the planet, a scoop or a round reset removes it.")]
        [SerializeField] private float lifetime;
        [Header("Pickup glow: scoopable cubes pulse in their role colour so they read as pickups")]
        [SerializeField] private float pulseSpeed = 3.4f;
        [Tooltip("HDR emission at the dim end of the pulse, as a multiple of the role colour.")]
        [SerializeField] private float glowLow = 0.7f;
        [Tooltip("HDR emission at the bright end of the pulse.")]
        [SerializeField] private float glowHigh = 2.6f;
        [Tooltip("How much the cube swells and shrinks as it pulses, as a fraction of its size.")]
        [SerializeField, Range(0f, 0.15f)] private float breatheAmount = 0.065f;

        [Header("Stranded crew: a loose Crew cube beats a bright green pulse, the loudest thing in the arena")]
        [SerializeField] private float crewPulseSpeed = 5.2f;
        [SerializeField] private float crewGlowLow = 1.6f;
        [SerializeField] private float crewGlowHigh = 5.5f;
        [Tooltip("A Core cube is the best salvage, so it pulses harder and a little faster.")]
        [SerializeField] private float corePulseBoost = 1.6f;

        private readonly Stack<DebrisPiece> free = new Stack<DebrisPiece>();
        private readonly List<DebrisPiece> active = new List<DebrisPiece>();
        private readonly Dictionary<Rigidbody, DebrisPiece> byBody = new Dictionary<Rigidbody, DebrisPiece>();
        private readonly Dictionary<(Material, VoxelType), Material> glowMaterials = new Dictionary<(Material, VoxelType), Material>();

        private int debrisLayer = -1;
        private MaterialPropertyBlock glowBlock;

        // Pieces with a pending pop. When this is zero and lifetime is 0, FixedUpdate has nothing
        // to check and skips the whole active-list walk.
        private int litCount;

        public static DebrisPool Instance { get; private set; }
        public int ActiveCount => active.Count;
        public IReadOnlyList<DebrisPiece> Active => active;
        public int FreeCount => free.Count;

        // Pieces that popped, in total, across every round.
        public int PoppedCount { get; private set; }
        public float Lifetime => lifetime;
        public int MaxActive => maxActive;

        // Scoopable pieces currently pulsing. Zero, before the first breaking cube and again once
        // every pickup is gone, so Update can stop instead of visiting the whole pool each frame.
        public int ScoopableCount { get; private set; }
        public event Action<Vector3, Color> OnDebrisPopped;

        // Pooled statics stay alive across Domain Reload Disabled play sessions, so a stale handle
        // from an earlier round would shadow the live pool.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Instance = null;

        private void Awake()
        {
            Instance = this;
            debrisLayer = LayerMask.NameToLayer(debrisLayerName);

            int ship = LayerMask.NameToLayer(shipLayerName);
            if (debrisLayer >= 0)
            {
                // Debris ignores other debris and ships, so loose cubes neither pile up nor shove
                // ships; both are skipped if the layer name is unknown.
                Physics.IgnoreLayerCollision(debrisLayer, debrisLayer, true);
                if (ship >= 0) Physics.IgnoreLayerCollision(debrisLayer, ship, true);
            }

            // All pieces are built before any goes on the free stack.
            var warmed = new List<DebrisPiece>(prewarm);
            for (int i = 0; i < prewarm; i++) warmed.Add(CreatePiece());
            for (int i = 0; i < warmed.Count; i++) free.Push(warmed[i]);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // The glow clones are created at runtime, so the pool destroys them itself.
            foreach (var material in glowMaterials.Values)
                if (material != null) Destroy(material);
            glowMaterials.Clear();
        }

        // One beat of the crew pulse for a given clock time and per-piece phase. Kept separate from Update
        // so it can be checked without a live pool.
        public static float CrewPulse(float time, float speed, float phase)
        {
            float wave = 0.5f + 0.5f * Mathf.Sin(time * speed + phase);
            // Squaring keeps the result in 0 to 1 but holds it near zero longer, so the beat rests
            // dim and then flares briefly.
            return wave * wave; // ease-in: the rest happens near the gently lit end, the flare just after
        }
        public float CrewGlowLow => crewGlowLow;
        public float CrewGlowHigh => crewGlowHigh;

        // Layered on top of each scoopable piece's own flat vertex colour. Common cubes pulse over
        // the gentle [glowLow, glowHigh] emission; loose crew run a much sharper, brighter beat
        // (crewPulseSpeed over [crewGlowLow, crewGlowHigh]) so they read as the prize on the field, not
        // another mineral. One MaterialPropertyBlock, reused, so neither the
        // shared material nor the voxel mesh's own vertex colours are touched.
        private void Update()
        {
            // Early-out before touching MaterialPropertyBlock: when there is nothing to pulse, the rest
            // of the arena should pay nothing for this feature at all.
            if (ScoopableCount == 0) return;
            glowBlock ??= new MaterialPropertyBlock();

            float time = Time.time;
            for (int i = 0; i < active.Count; i++)
            {
                var piece = active[i];
                if (!piece.glowing || !piece.live || piece.renderer == null)
                    continue;

                float speed = pulseSpeed * (piece.isCorePickup ? 1.25f : 1f);
                float phase01 = 0.5f + 0.5f * Mathf.Sin(time * speed + piece.glowPhase);
                float glow = Mathf.Lerp(glowLow, glowHigh, phase01) * piece.glowStrength;

                if (piece.type == VoxelType.Crew)
                {
                    // Crew replace the common pulse entirely, so glowStrength and the core
                    // speed-up do not apply to them.
                    phase01 = CrewPulse(time, crewPulseSpeed, piece.glowPhase);
                    glow = Mathf.Lerp(crewGlowLow, crewGlowHigh, phase01);
                }

                glowBlock.SetColor(EmissionId, piece.glowColor * glow);
                piece.renderer.SetPropertyBlock(glowBlock);
                // Scale swings symmetrically around baseSize: phase01 0 gives
                // baseSize*(1-breathe), 1 gives baseSize*(1+breathe), e.g. size 1 and breathe
                // 0.065 spans 0.935 to 1.065.
                piece.transform.localScale = Vector3.one * (piece.baseSize * (1f + piece.breathe * (phase01 - 0.5f) * 2f));
            }
        }

        // One shared instance per (base material, type), so a piece glows its own role colour without
        // giving every piece its own material asset. Each pair is cloned only once.
        private Material GlowMaterialFor(Material source, VoxelType type)
        {
            if (source == null || !source.HasProperty(EmissionId)) return null;

            var key = (source, type);
            // A cached clone destroyed elsewhere compares equal to null, so it is rebuilt rather
            // than returned.
            if (glowMaterials.TryGetValue(key, out var cached) && cached != null)
                return cached;

            var variant = new Material(source) { name = source.name + "_Pickup" };
            variant.EnableKeyword("_EMISSION");
            variant.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            // The clone's own emission stays black so a piece shows no glow unless a property
            // block is set on its renderer.
            variant.SetColor(EmissionId, Color.black); // the pulse supplies all emission, via property block

            glowMaterials[key] = variant;
            return variant;
        }

        // Decide whether a freshly taken piece (new from CreatePiece, or recycled via free) should
        // pulse: only role-tagged pickup types do, at whatever intensity the caller asked for.
        private void ApplyGlow(DebrisPiece piece, VoxelType type, float size)
        {
            // A recycled piece may still carry the last owner's glow state, so it is cleared
            // before deciding afresh.
            piece.glowing = false;
            piece.renderer?.SetPropertyBlock(null);

            if (piece.renderer == null || !DebrisScoop.IsScoopable(type))
                return;

            Material variant = GlowMaterialFor(piece.renderer.sharedMaterial, type);
            if (variant == null) return;

            // Swaps in the shared emissive clone; Spawn sets the base material first, so the clone
            // is keyed on the material this piece will actually show.
            piece.renderer.sharedMaterial = variant;
            piece.glowing = true;
            piece.isCorePickup = type == VoxelType.Core;
            Color baseColor = VoxelPalette.ColorOf(type);
            float peak = Mathf.Max(baseColor.maxColorComponent, 0.05f);
            // Pushes the role colour halfway toward full brightness so dark roles still glow.
            // Example: (0.2, 0.4, 0.1) has peak 0.4, normalises to (0.5, 1, 0.25), giving (0.35,
            // 0.7, 0.175). The 0.05 floor stops a near-black colour dividing by almost zero.
            piece.glowColor = Color.Lerp(baseColor, new Color(baseColor.r / peak, baseColor.g / peak, baseColor.b / peak, 1f), 0.5f);
            piece.glowStrength = piece.isCorePickup ? corePulseBoost : 1f;
            piece.breathe = breatheAmount * (piece.isCorePickup ? 1.25f : 1f);
            piece.baseSize = size;
            // A random phase over one full turn (about 2π) so neighbouring pickups do not pulse in
            // lockstep.
            piece.glowPhase = UnityEngine.Random.value * 6.2832f;
        }

        public DebrisPiece Spawn(Vector3 position, Quaternion rotation, float size, Material material,
            Vector3 linearVelocity, Vector3 angularVelocity, Vector3 outward, float scatterScale = 1f,
            VoxelType type = VoxelType.Empty, Rigidbody source = null)
        {
            // At the cap the oldest piece is recycled: index 0 is the earliest Spawn still active,
            // since new pieces are appended.
            if (active.Count >= maxActive)
                Release(0);

            DebrisPiece piece = free.Count > 0 ? free.Pop() : CreatePiece();
            piece.transform.SetPositionAndRotation(position, rotation);
            piece.transform.localScale = Vector3.one * size;

            if (piece.renderer != null)
            {
                Material target = material != null ? material
                               : fallbackMaterial != null ? fallbackMaterial
                               : piece.defaultMaterial;
                if (target != null) piece.renderer.sharedMaterial = target;
            }
            ApplyGlow(piece, type, size);

            // Scatter stays in the play plane, matching the frozen Z position on every body.
            outward.z = 0f;
            Vector3 sideways = outward.sqrMagnitude > 1e-6f
                ? outward.normalized
                : (Vector3)UnityEngine.Random.insideUnitCircle.normalized;
            sideways += (Vector3)UnityEngine.Random.insideUnitCircle * 0.5f;
            // Kick magnitude is scatterSpeed*scatterScale times 0.6 to 1.2, plus up to half that
            // again from the jitter.
            Vector3 kick = sideways * (scatterSpeed * scatterScale * UnityEngine.Random.Range(0.6f, 1.2f));

            // Activated before velocities are set so the body is live when they are assigned.
            piece.gameObject.SetActive(true);
            piece.body.linearVelocity = linearVelocity + kick;
            piece.body.angularVelocity = angularVelocity;
            piece.spawnTime = Time.fixedTime;
            // With lifetime 0 the expiry is infinite, so the expire test in FixedUpdate never
            // fires for it.
            piece.expireTime = lifetime > 0f ? piece.spawnTime + lifetime : float.PositiveInfinity;
            piece.popTime = 0f;
            piece.type = type;
            piece.source = source;

            piece.live = true;
            if (DebrisScoop.IsScoopable(type)) ScoopableCount++;
            GravityWell.Register(piece.body);
            active.Add(piece);
            return piece;
        }

        // Marks a piece to pop `delay` seconds from now. False when the body is not ours,
        // already gone, or already lit.
        public bool TryIgnite(Rigidbody body, float delay)
        {
            if (body == null || !byBody.TryGetValue(body, out DebrisPiece piece)) return false;
            // A piece already lit keeps its first pop time; a repeat ignite does not push it
            // later.
            if (!piece.live || piece.popTime > 0f) return false;

            piece.popTime = Time.fixedTime + Mathf.Max(0.01f, delay);
            litCount++;
            return true;
        }

        public bool TryGetPiece(Rigidbody body, out DebrisPiece piece)
        {
            piece = null;
            return body != null && byBody.TryGetValue(body, out piece);
        }

        // Finds the nearest live loose cube of this role within radius of a position.
        // Linear over the active list; the pool is a few hundred pieces at most.
        public bool TryFindNear(VoxelType type, Vector3 position, float radius, out DebrisPiece found)
        {
            found = null;
            // Starts at the radius squared so only pieces inside the radius can win; a piece
            // exactly on it still counts.
            float best = radius * radius;
            for (int i = 0; i < active.Count; i++)
            {
                DebrisPiece piece = active[i];
                if (!piece.live || piece.type != type || piece.transform == null) continue;
                float d = (piece.transform.position - position).sqrMagnitude;
                if (d > best) continue;
                best = d;
                found = piece;
            }
            return found != null;
        }

        // Used when a piece turns out to have been wanted: nothing pops, nothing scatters.
        public bool Collect(DebrisPiece piece)
        {
            if (piece == null || !piece.live) return false;
            // Linear search; the live check above already rejects pieces that were freed.
            int index = active.IndexOf(piece);
            if (index < 0) return false;
            Release(index);
            return true;
        }

        // Returns every active piece to the pool, e.g. on a round reset.
        public void ReleaseAll()
        {
            for (int i = active.Count - 1; i >= 0; i--) Release(i);
        }

        // Scans the active list every fixed step for pieces whose pop is due or whose lifetime ran out.
        private void FixedUpdate()
        {
            // Skip the scan outright when nothing in the pool can pop or age.
            if (litCount == 0 && lifetime <= 0f) return;

            float now = Time.fixedTime;
            // Walks backwards because Release removes the current index; a forward walk would skip
            // the piece shifted into its slot.
            for (int i = active.Count - 1; i >= 0; i--)
            {
                DebrisPiece piece = active[i];
                // Zero means unlit, so popTime must be strictly positive for a lit piece;
                // TryIgnite clamps the delay to at least 0.01 s so a lit piece never reads as
                // unlit.
                if (piece.popTime > 0f && now >= piece.popTime)
                {
                    PoppedCount++;
                    Color popColor = Color.white;
                    Material mat = piece.renderer != null ? piece.renderer.sharedMaterial : null;
                    if (mat != null && mat.HasProperty(BaseColorId))
                        popColor = mat.GetColor(BaseColorId);
                    Vector3 popPosition = piece.body.position;
                    // Colour and position are read before Release, which deactivates the piece and
                    // clears its state; the event fires after so handlers see an already-freed
                    // piece.
                    Release(i);
                    OnDebrisPopped?.Invoke(popPosition, popColor);
                }
                else if (piece.expireTime <= now)
                {
                    Release(i);
                }
            }
        }

        private void Release(int index)
        {
            DebrisPiece piece = active[index];
            active.RemoveAt(index);

            piece.live = false;
            // Release is the only place litCount and ScoopableCount go down, so every removal from
            // active must go through it or the FixedUpdate and Update early-outs would misfire.
            if (piece.popTime > 0f) litCount--;
            // Read before the type is cleared below; this must mirror the increment in Spawn,
            // which tests the same type.
            if (DebrisScoop.IsScoopable(piece.type)) ScoopableCount--;
            piece.popTime = 0f;
            piece.type = VoxelType.Empty;
            piece.source = null;
            if (piece.glowing)
            {
                piece.glowing = false;
                piece.renderer?.SetPropertyBlock(null);
                // Restores the size the breathe pulse was swinging around, so a recycled piece
                // does not keep a mid-pulse scale.
                piece.transform.localScale = Vector3.one * piece.baseSize;
            }

            // Unregistered before going back to the free stack so the gravity well never acts on
            // an inactive body.
            GravityWell.Unregister(piece.body);
            piece.body.linearVelocity = Vector3.zero;
            piece.body.angularVelocity = Vector3.zero;
            piece.gameObject.SetActive(false);
            free.Push(piece);
        }

        private DebrisPiece CreatePiece()
        {
            GameObject go;
            if (debrisPrefab != null)
            {
                // Parented under the pool so pieces share its hierarchy and are destroyed with it.
                go = Instantiate(debrisPrefab, transform);
            }
            else
            {
                // Without a prefab, every pooled piece is a primitive cube.
                go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.transform.SetParent(transform, false);
            }
            go.name = "Debris";

            var body = go.GetComponent<Rigidbody>();
            if (body == null) body = go.AddComponent<Rigidbody>();
            body.mass = debrisMass;
            body.useGravity = false;
            body.linearDamping = 0f;
            body.angularDamping = 0f;
            // Pieces move only in the XY plane and spin only about Z.
            body.constraints = RigidbodyConstraints.FreezePositionZ
                             | RigidbodyConstraints.FreezeRotationX
                             | RigidbodyConstraints.FreezeRotationY;

            if (go.GetComponent<ToroidalWrap>() == null)
                go.AddComponent<ToroidalWrap>();

            if (debrisLayer >= 0) SetLayerRecursively(go, debrisLayer);

            var pieceRenderer = go.GetComponentInChildren<Renderer>();
            // A wrap ghost is added only to a mesh renderer with a mesh filter, and never twice
            // for a reused prefab.
            if (pieceRenderer is MeshRenderer && pieceRenderer.GetComponent<MeshFilter>() != null
                && pieceRenderer.GetComponent<WrapGhost>() == null)
                pieceRenderer.gameObject.AddComponent<WrapGhost>();

            go.SetActive(false);

            var piece = new DebrisPiece
            {
                gameObject = go,
                transform = go.transform,
                body = body,
                renderer = pieceRenderer,
                defaultMaterial = pieceRenderer != null ? pieceRenderer.sharedMaterial : null
            };
            // Every created piece, pooled or live, is findable by its body, which is how TryIgnite
            // and TryGetPiece map a physics hit back to a piece.
            byBody[body] = piece;

            return piece;
        }

        private static void SetLayerRecursively(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform)
                SetLayerRecursively(child.gameObject, layer);
        }
    }
}

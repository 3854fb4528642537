using System;
using System.Collections.Generic;
using SpaceVox.Core;
using SpaceVox.Dynamics;
using SpaceVox.Net;
using UnityEngine;

namespace SpaceVox.VoxelSystem
{
    [RequireComponent(typeof(Rigidbody))]
    public class ShipVoxelBody : MonoBehaviour
    {
        [SerializeField] private float voxelSize = 0.5f;
        [SerializeField] private bool registerWithGravity = true;

        [Tooltip("Each voxel is drawn at this fraction of its cell, leaving a thin gap between " +
                 "neighbours. 1 draws a solid hull.")]
        [SerializeField, Range(0.8f, 1f)] private float voxelVisualScale = 0.94f;
        [SerializeField] private bool breakApartOnDeath = true;
        [SerializeField] private float deathScatter = 3f;

        [Tooltip("Destroying any voxel next to a Crew voxel kills that Crew voxel. Off: Crew only " +
                 "die when shot directly.")]
        [SerializeField] private bool breachOnAnyNeighbor = true;

        [Tooltip("A Crew voxel killed this way also kills the Crew voxels next to it.")]
        [SerializeField] private bool cascadeCrewBreach = false;

        [Tooltip("Hull that loses its last path to a living Crew voxel breaks off as a drifting chunk.")]
        [SerializeField] private bool severDisconnected = true;

        [Tooltip("Severed pieces smaller than this become loose debris instead of a chunk.")]
        [SerializeField] private int minChunkVoxels = 2;
        [SerializeField] private float chunkSeparationSpeed = 0.5f;
        [SerializeField] private ChunkSettings chunkSettings = ChunkSettings.Default;
        [SerializeField] private VoxelTypeDef[] typeDefs;
        [SerializeField] private DebrisPool debrisPool;

        [Tooltip("Draws Hull blocks that have taken a hit or two as thinning, see-through plates. " +
                 "Empty: the HullScorch shader is looked up.")]
        [SerializeField] private Material scorchMaterial;

        private readonly Dictionary<Vector3Int, BoxCollider> colliders =
            new Dictionary<Vector3Int, BoxCollider>();
        private readonly Material[] fallbackMaterials = new Material[SolidTypes.Length];
        private readonly Material[] materialOverrides = new Material[SolidTypes.Length];
        private readonly List<Vector3Int> cellScratch = new List<Vector3Int>();
        private readonly List<Vector3Int> breachScratch = new List<Vector3Int>();
        private readonly VoxelMesher mesher = new VoxelMesher();
        private readonly VoxelConnectivity connectivity = new VoxelConnectivity();
        private readonly List<List<Vector3Int>> islands = new List<List<Vector3Int>>();

        private Mesh mesh;
        private int batchDepth;
        private bool dirtyInBatch;
        private bool removedSinceCheck;
        private bool shipDestroyed;
        private bool scorchDirty;
        private bool trimDirty;
        private Color trimColour = Color.clear;
        private Mesh trimMesh;
        private MeshRenderer trimRenderer;
        private VoxelTypeDef[] effectiveDefs;
        private bool meshDirty;
        private readonly HashSet<Vector3Int> fadedHull = new HashSet<Vector3Int>();
        private Mesh scorchMesh;
        private MeshRenderer scorchRenderer;
        private readonly List<Vector3> scorchVertices = new List<Vector3>();
        private readonly List<Color> scorchColours = new List<Color>();
        private readonly List<int> scorchTriangles = new List<int>();
        private MeshFilter visualFilter;
        private MeshRenderer visualRenderer;
        private bool startedWithCore;
        private bool directPending;
        private Vector3Int directCell;
        private Vector3 directHitPoint;

        public VoxelGrid Grid { get; private set; }
        public Rigidbody Body { get; private set; }
        public float VoxelSize => voxelSize;
        public float VoxelVisualScale => voxelVisualScale;
        public bool IsDestroyed => shipDestroyed;
        // True once a ship built with a Core loses it. A Core-less blob is debris, not a ship, so
        // it never counts as having lost its Core.
        public bool CoreLost => startedWithCore && VoxelValidator.CoreCount(Grid) == 0;

        // Thruster voxels still contributing thrust, measured in cells. depth stays the authored
        // count, so a half-lost Thruster column reads as reduced rather than gone. 0 with at least
        // one Thruster still built means the ship has no engine left and drifts.
        public int WorkingThrusterCount
        {
            get
            {
                if (Grid == null)
                {
                    return 0;
                }
                IReadOnlyList<ThrusterStack> stacks = Grid.ThrusterStacks;
                int total = 0;
                // depth is summed only for exposed stacks. A stack that is not exposed contributes
                // nothing, whatever its depth.
                for (int i = 0; i < stacks.Count; i++)
                {
                    if (stacks[i].exposed)
                    {
                        total += stacks[i].depth;
                    }
                }
                return total;
            }
        }

        // Destroyed is a separate event. A destroyed ship cannot drift.
        public bool IsAdrift => !shipDestroyed && Grid != null && WorkingThrusterCount == 0;

        // Weapon voxels still able to fire, measured in cells. 0 with at least one Weapon still
        // built means the ship cannot fight, the same count WeaponController acts on.
        public int WorkingWeaponCount
        {
            get
            {
                if (Grid == null)
                {
                    return 0;
                }
                IReadOnlyList<WeaponStack> stacks = Grid.WeaponStacks;
                int total = 0;
                for (int i = 0; i < stacks.Count; i++)
                {
                    if (stacks[i].exposed)
                    {
                        total += stacks[i].depth;
                    }
                }
                return total;
            }
        }

        // Still able to move or fight, but not both healthy.
        public bool IsCrippled => !shipDestroyed && Grid != null &&
                                  (WorkingThrusterCount == 0 || WorkingWeaponCount == 0);

        public int StartingVoxelCount { get; private set; }
        public int StartingCrewCount { get; private set; }

        public float DeathScatter
        {
            get => deathScatter;
            // Negative scatter is clamped to zero.
            set => deathScatter = Mathf.Max(0f, value);
        }

        public bool BreachOnAnyNeighbor
        {
            get => breachOnAnyNeighbor;
            set => breachOnAnyNeighbor = value;
        }

        public bool CascadeCrewBreach
        {
            get => cascadeCrewBreach;
            set => cascadeCrewBreach = value;
        }

        public BreachRules BreachRules => new BreachRules
        {
            breachOnAnyNeighbor = breachOnAnyNeighbor,
            cascadeCrewBreach = cascadeCrewBreach
        };

        public bool CoreLossIsFatal { get; set; } = true;

        public event Action<Vector3Int, Voxel> OnVoxelDestroyed;
        public event Action<Vector3Int, Voxel, Vector3> OnDirectHitDestroyed;
        public event Action<BreachInfo> OnDecompression;
        public event Action<float, Vector3> OnDamaged;
        public event Action OnShipDestroyed;

        // A damaged-but-surviving voxel's new health and the hit position. Runtime only.
        public event Action<Vector3Int, float, Vector3> OnVoxelHealthChanged;

        public event Action OnGridRebuilt;
        public event Action<VoxelChunk> OnChunkSevered;
        public event Action<Vector3Int, VoxelType> OnVoxelGrafted;

        // True while OnVoxelDestroyed fires for the cell that was just shot. A spontaneous collapse
        // is the same voxel removed for another reason and reads as false.
        public bool LastDestroyWasDirect { get; private set; }
        public int LivingCrewCount => Grid == null ? 0 : Grid.LivingCrewCount;
        public int GraftedCount { get; private set; }

        // Fires for every voxel piece a ship spawns as debris, with the type's own colour.
        // Remote-driven debris raises it through RaiseVoxelPopped.
        public static event Action<Vector3, VoxelType, Color> OnVoxelPopped;

        /// <summary>
        /// This clears static subscribers when play mode starts, so handlers from an earlier
        /// session do not survive when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => OnVoxelPopped = null;

        public static void RaiseVoxelPopped(Vector3 position, VoxelType type, Color color) =>
            OnVoxelPopped?.Invoke(position, type, color);

        // Same fallback ladder as SpawnDebris, so a pop matches how this ship's fragments read.
        public Material MaterialOf(VoxelType type) => GetMaterial(type);

        // Edit-mode callers never reach SpawnDebris, so resolve the colour the same way it does:
        // the material's tint, then the authored palette.
        public Color ColorOf(VoxelType type)
        {
            Material material = GetMaterial(type);
            // Materials without a _BaseColor property fall back to the palette colour rather than
            // reading an unset value.
            return material != null && material.HasProperty(BaseColorId)
                ? material.GetColor(BaseColorId)
                : VoxelPalette.ColorOf(type);
        }

        /// <summary>
        /// This makes the grid centred on the transform. For a size of 5 the centre is 2, so cell 2
        /// maps to local 0 and cell 0 maps to -2 cells times voxelSize.
        /// </summary>
        private Vector3 GridCenterCells => (Vector3)(Grid.size - Vector3Int.one) * 0.5f;

        public static readonly Vector3Int ForwardCell = Vector3Int.up;
        public static readonly Vector3 LocalForward = Vector3.up;
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly VoxelType[] SolidTypes = VoxelMesher.SolidTypes;

        private void Awake()
        {
            Body = GetComponent<Rigidbody>();
            // Movement is kept in the XY plane, with only spin about z allowed. Gravity and
            // damping are turned off so only GravityWell and thrust move the ship.
            Body.useGravity = false;
            Body.linearDamping = 0f;
            Body.angularDamping = 0f;
            Body.constraints = RigidbodyConstraints.FreezePositionZ |
                               RigidbodyConstraints.FreezeRotationX |
                               RigidbodyConstraints.FreezeRotationY;
        }

        private void OnEnable()
        {
            if (registerWithGravity)
            {
                GravityWell.Register(Body);
            }
        }

        private void OnDisable()
        {
            GravityWell.Unregister(Body);
        }

        private void OnDestroy()
        {
            if (mesh != null)
            {
                Destroy(mesh);
            }
            if (scorchMesh != null)
            {
                Destroy(scorchMesh);
            }
            if (trimMesh != null)
            {
                Destroy(trimMesh);
            }
            // Without a scorch material each overlay made its own, which goes with the ship.
            if (scorchMaterial == null)
            {
                if (scorchRenderer != null)
                {
                    Destroy(scorchRenderer.sharedMaterial);
                }
                if (trimRenderer != null)
                {
                    Destroy(trimRenderer.sharedMaterial);
                }
            }
        }

        // Once per frame, not per cell: a volley hitting dozens of blocks would otherwise re-mesh
        // the grid for every one of them.
        private void LateUpdate()
        {
            if (meshDirty)
            {
                meshDirty = false;
                // meshDirty is cleared before the rebuild, so a flag raised again during the
                // rebuild is seen next frame.
                RebuildMesh();
                // Recess pockets only exist while surrounding Hull is faded.
                scorchDirty = true;
            }
            if (scorchDirty)
            {
                RebuildScorch();
            }
            if (trimDirty)
            {
                RebuildTrim();
            }
        }

        // A Hull block fades to see-through once it has taken damage, and further gone it develops
        // a glowing gash.
        public const float FadeBelow = 0.9f;
        public const float RimBelow = 0.6f;
        public const float MinimumOpacity = 0.18f;

        // How much of the Hull's life has gone, as three bands rather than a smooth ramp so a block
        // visibly steps from fine to scratched to breaking rather than dimming on every scratch.
        public static int ScorchStage(float health, float maxHealth)
        {
            if (maxHealth <= 0f)
            {
                return 0;
            }
            // The bands use the fraction of max health. Above 0.9 is stage 0, above 0.6 up to 0.9
            // is stage 1, and 0.6 or lower is stage 2. A max of 0 or less always reads as fresh.
            float fraction = health / maxHealth;
            if (fraction <= RimBelow)
            {
                return 2;
            }
            return fraction <= FadeBelow ? 1 : 0;
        }

        // Faded only from FadeBelow down. A fresh Hull block keeps its exact opacity from the
        // shader property rather than being baked in: baking a half-transparent vertex colour made
        // the whole plate read as low-alpha and the planets behind the ship showed clean through.
        public static float HullOpacity(float health, float maxHealth)
        {
            if (maxHealth <= 0f)
            {
                return 1f;
            }
            // The fraction is used directly as alpha, floored so a nearly dead plate never
            // vanishes. For example, 0.5 health gives 0.5 alpha and 0.1 gives 0.18.
            return Mathf.Clamp(health / maxHealth, MinimumOpacity, 1f);
        }

        // Red spreads in across the rim's band rather than switching on at a threshold.
        public static float RimStrength(float health, float maxHealth)
        {
            if (maxHealth <= 0f)
            {
                return 0f;
            }
            // The rim is zero at a fraction of 0.6 and full at 0.2, rising linearly between them.
            // A fraction of 0.4 gives 0.5.
            return Mathf.Clamp01((RimBelow - health / maxHealth) / (RimBelow - 0.2f));
        }

        // Refills rather than reallocates every frame a plate is cut in: hits land constantly while
        // a volley is up, and a fresh list, Mesh and material each time was the allocation spike.
        private void RebuildScorch()
        {
            scorchDirty = false;
            ScorchedCount = 0;
            if (Grid == null)
            {
                return;
            }

            scorchVertices.Clear();
            scorchColours.Clear();
            scorchTriangles.Clear();

            float maxHealth = Grid.GetTypeDef(VoxelType.Shell).maxHealth;
            Material hullMaterial = GetMaterial(VoxelType.Shell);
            Color baseColour = hullMaterial != null
                ? (hullMaterial.HasProperty(BaseColorId)
                    ? hullMaterial.GetColor(BaseColorId)
                    : hullMaterial.color)
                : Color.grey;
            // This brightens the colour past the material's own tint so the faded plate still
            // reads against the hull beneath it.
            baseColour *= 1.35f;

            // Health only changes inside ApplyDamage, which marks this dirty, so the faded set is
            // current here. A full Grid.Bounds scan every LateUpdate was the per-frame cost the
            // set above exists to avoid.
            foreach (Vector3Int cell in fadedHull)
            {
                // A cell collected at the last mesh rebuild may have been removed since then, so
                // missing cells are skipped.
                if (!Grid.TryGet(cell, out Voxel voxel))
                {
                    continue;
                }
                AddFadedHull(cell, baseColour, voxel.health, maxHealth);
                ScorchedCount++;
            }

            // The renderer is hidden rather than given an empty mesh. The overlay object is only
            // created the first time there is something to draw.
            if (ScorchedCount == 0)
            {
                if (scorchRenderer != null)
                {
                    scorchRenderer.enabled = false;
                }
                return;
            }

            // If neither an assigned material nor the shader can be found, the overlay is skipped
            // and the counts stay as computed.
            if (!EnsureScorch())
            {
                return;
            }
            scorchMesh.Clear();
            scorchMesh.SetVertices(scorchVertices);
            scorchMesh.SetColors(scorchColours);
            scorchMesh.SetTriangles(scorchTriangles, 0);
            scorchMesh.RecalculateBounds();
            scorchRenderer.enabled = true;
        }

        private const float PlateGap = 0.012f;

        // The plate keeps the hull's shape, faded by how hurt the block is, and picks up a red glow
        // once it has passed RimBelow. Nothing about the block blinks: the colour is baked per
        // vertex from its health.
        private void AddFadedHull(Vector3Int cell, Color baseColour, float health, float maxHealth)
        {
            Vector3 centre = CellToLocal(cell);
            // The plate sits just in front of the voxel's front face, at negative z, so it draws
            // over the block.
            centre.z = -(voxelSize * 0.5f + PlateGap);
            float half = voxelSize * voxelVisualScale * 0.5f;
            Color hull = baseColour;
            hull.a = HullOpacity(health, maxHealth);
            AddQuad(centre, half, half, hull);

            float red = RimStrength(health, maxHealth);
            // A faint rim is not worth four extra quads.
            if (red <= 0.02f)
            {
                return;
            }
            // The gash bars thicken as the rim strengthens, from 7% to 16% of the half width.
            float shell = half * Mathf.Lerp(0.07f, 0.16f, red);
            Color molten = new Color(2.6f, 0.7f, 0.12f, 0.95f * Mathf.Lerp(0.35f, 1f, red));
            // The bars sit slightly nearer the camera than the plate so they draw over it instead
            // of fighting it for depth.
            AddQuad(centre + new Vector3(0f, half - shell, -0.003f), half, shell, molten);
            AddQuad(centre + new Vector3(0f, -half + shell, -0.003f), half, shell, molten);
            AddQuad(centre + new Vector3(half - shell, 0f, -0.003f), shell, half, molten);
            AddQuad(centre + new Vector3(-half + shell, 0f, -0.003f), shell, half, molten);
        }

        private void AddQuad(Vector3 centre, float halfWidth, float halfHeight, Color colour)
        {
            int first = scorchVertices.Count;
            scorchVertices.Add(centre + new Vector3(-halfWidth, -halfHeight, 0f));
            scorchVertices.Add(centre + new Vector3(-halfWidth, halfHeight, 0f));
            scorchVertices.Add(centre + new Vector3(halfWidth, halfHeight, 0f));
            scorchVertices.Add(centre + new Vector3(halfWidth, -halfHeight, 0f));
            for (int i = 0; i < 4; i++)
            {
                scorchColours.Add(colour);
            }
            scorchTriangles.Add(first);
            scorchTriangles.Add(first + 1);
            scorchTriangles.Add(first + 2);
            scorchTriangles.Add(first);
            scorchTriangles.Add(first + 2);
            scorchTriangles.Add(first + 3);
        }

        // Drawn by a second mesh and renderer rather than added to the main mesh.
        private bool EnsureScorch() => EnsureOverlay("HullScorch", ref scorchMesh, ref scorchRenderer);

        private bool EnsureOverlay(string objectName, ref Mesh overlayMesh,
                                   ref MeshRenderer overlayRenderer)
        {
            if (overlayRenderer != null)
            {
                return true;
            }
            Material material = scorchMaterial;
            if (material == null)
            {
                Shader shader = Shader.Find("SpaceVox/HullScorch");
                if (shader == null)
                {
                    return false;
                }
                material = new Material(shader) { name = "HullScorch_Runtime" };
            }

            GameObject overlay = new GameObject(objectName);
            overlay.transform.SetParent(transform, false);
            overlay.layer = gameObject.layer;
            MeshFilter filter = overlay.AddComponent<MeshFilter>();
            overlayRenderer = overlay.AddComponent<MeshRenderer>();
            overlayRenderer.sharedMaterial = material;
            overlayRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            overlayRenderer.receiveShadows = false;
            overlayMesh = new Mesh { name = objectName + "Mesh" };
            overlayMesh.MarkDynamic();
            filter.sharedMesh = overlayMesh;
            overlay.AddComponent<WrapGhost>();
            return true;
        }

        // Outlines the player's own ship so it stays legible among the others. A fully transparent
        // colour hides the trim.
        public void SetTrim(Color colour)
        {
            trimColour = colour;
            trimDirty = true;
        }

        public Color TrimColor => trimColour;
        public int TrimSegmentCount { get; private set; }
        public MeshRenderer TrimRenderer => trimRenderer;

        // Only exposed faces: plating drawn over an interior wall or another block would sit
        // inside the shape and be invisible, which reads as no marker at all.
        private void RebuildTrim()
        {
            trimDirty = false;
            TrimSegmentCount = 0;
            if (Grid == null || trimColour.a <= 0f)
            {
                if (trimRenderer != null)
                {
                    trimRenderer.enabled = false;
                }
                return;
            }

            // The trim reuses the scorch scratch lists. This is only sound because RebuildScorch
            // and RebuildTrim run one after the other in LateUpdate and each clears the lists
            // first.
            scorchVertices.Clear();
            scorchColours.Clear();
            scorchTriangles.Clear();

            float half = voxelSize * voxelVisualScale * 0.5f;
            // For example, a 0.5 voxel gives a bar 0.04 thick.
            float thickness = voxelSize * 0.08f;
            // This is a little further forward than the scorch plate, so the trim draws over it.
            float plateZ = -(voxelSize * 0.5f + 0.02f);
            Color glow = new Color(trimColour.r * 1.3f, trimColour.g * 1.3f, trimColour.b * 1.3f,
                                   0.95f);
            Vector3Int[] outward =
            {
                Vector3Int.right, Vector3Int.left, Vector3Int.up, Vector3Int.down
            };

            foreach (VoxelType type in VoxelMesher.SolidTypes)
            {
                foreach (Vector3Int cell in Grid.CellsOfType(type))
                {
                    for (int f = 0; f < outward.Length; f++)
                    {
                        // The bar sits half a thickness inside the face plane: on the plane itself
                        // a strip that slightly overlaps the block behind it wins only half its
                        // fragments and falls through completely wherever it spans a seam.
                        if (Grid.TypeAt(cell + outward[f]) != VoxelType.Empty)
                        {
                            continue;
                        }
                        Vector3 centre = CellToLocal(cell);
                        centre.z = plateZ;
                        if (outward[f].x != 0)
                        {
                            // For a side face the bar is thin in x and spans the full height. The
                            // up and down branch is the same bar turned.
                            AddQuad(centre + new Vector3(outward[f].x *
                                    (half - thickness * 0.5f), 0f, 0f),
                                    thickness * 0.5f, half, glow);
                        }
                        else
                        {
                            AddQuad(centre + new Vector3(0f, outward[f].y *
                                    (half - thickness * 0.5f), 0f),
                                    half, thickness * 0.5f, glow);
                        }
                        TrimSegmentCount++;
                    }
                }
            }

            // The overlay object is only created once there is a segment to draw.
            if (TrimSegmentCount == 0 || !EnsureOverlay("PlayerTrim", ref trimMesh, ref trimRenderer))
            {
                return;
            }
            trimMesh.Clear();
            trimMesh.SetVertices(scorchVertices);
            trimMesh.SetColors(scorchColours);
            trimMesh.SetTriangles(scorchTriangles, 0);
            trimMesh.RecalculateBounds();
            trimRenderer.enabled = true;
        }

        public void SetTypeMaterial(VoxelType type, Material material)
        {
            // Type values start at 1 for the first solid type, so subtracting 1 gives the array
            // slot. None and any value past the solid types are ignored.
            int index = (int)type - 1;
            if (index < 0 || index >= materialOverrides.Length)
            {
                return;
            }
            materialOverrides[index] = material;
            if (Grid == null)
            {
                return;
            }
            // The defs are resolved again so the override also reaches the grid and any chunk made
            // from now on.
            effectiveDefs = ResolveDefs();
            Grid.SetTypeDefs(effectiveDefs);
            RebuildMesh();
        }

        public void BreakApart()
        {
            if (Grid == null)
            {
                return;
            }

            // Angular velocity and centre of mass are read once, before any removal shifts the
            // mass, so every fragment scatters around the same pivot.
            Vector3 angularVelocity = Body.angularVelocity;
            Vector3 centerOfMass = Body.worldCenterOfMass;
            cellScratch.Clear();
            // Cells are copied out first because Grid.Remove changes the per-type collections
            // while they would otherwise be enumerated.
            for (int t = 0; t < SolidTypes.Length; t++)
            {
                foreach (Vector3Int cell in Grid.CellsOfType(SolidTypes[t]))
                {
                    cellScratch.Add(cell);
                }
            }

            BeginBatch();
            for (int i = 0; i < cellScratch.Count; i++)
            {
                Vector3Int cell = cellScratch[i];
                Vector3 world = CellToWorld(cell);
                if (Grid.Remove(cell, out Voxel voxel))
                {
                    SpawnDebris(world, voxel.type, Body.GetPointVelocity(world), angularVelocity,
                                world - centerOfMass, deathScatter);
                }
            }
            EndBatch();
        }

        public void Kill()
        {
            if (Grid == null || shipDestroyed)
            {
                return;
            }
            // A ship that is not ours belongs to the server: a replica that died locally would
            // leave nothing to match the server's death data against.
            if (NetAuthority.IsReplica && !NetAuthority.ApplyingRemote)
            {
                return;
            }
            Die();
        }

        private void Die()
        {
            // The flag is set before the event fires, so a listener that damages the ship again
            // cannot enter Die a second time.
            shipDestroyed = true;
            OnShipDestroyed?.Invoke();
            if (breakApartOnDeath)
            {
                BreakApart();
                // Deactivating runs OnDisable, which takes the body back out of the gravity well.
                gameObject.SetActive(false);
            }
        }

        public Vector3 CellToLocal(Vector3Int cell) =>
            ((Vector3)cell - GridCenterCells) * voxelSize;

        public Vector3 CellToWorld(Vector3Int cell) => transform.TransformPoint(CellToLocal(cell));

        public bool WorldToCell(Vector3 world, out Vector3Int cell)
        {
            Vector3 local = transform.InverseTransformPoint(world);
            // Rounding picks the nearest cell centre. A point exactly between two cells resolves
            // by RoundToInt's rounding.
            cell = Vector3Int.RoundToInt(local / voxelSize + GridCenterCells);
            return Grid.InBounds(cell);
        }

        public bool TryGetCell(Collider hitCollider, out Vector3Int cell)
        {
            cell = default;
            if (Grid == null || !(hitCollider is BoxCollider box)
                || box.attachedRigidbody != Body)
            {
                return false;
            }
            // Each collider's centre was placed at CellToLocal, so inverting that formula recovers
            // the cell. This only holds while the grid size matches the one the colliders were
            // built for, which is why ExpandGrid rebuilds them.
            cell = Vector3Int.RoundToInt(box.center / voxelSize + GridCenterCells);
            return Grid.TypeAt(cell) != VoxelType.Empty;
        }

        // A Weapon voxel may only be grafted with open space or another Weapon ahead of it, a
        // Thruster voxel with open space or another Thruster behind it, and nothing may block a
        // Weapon's line of fire or a Thruster's exhaust.
        private bool CanGraftAt(VoxelType type, Vector3Int cell)
        {
            Vector3Int forward = VoxelDirections.Forward;
            if (Grid.TypeAt(cell - forward) == VoxelType.Weapon && type != VoxelType.Weapon)
            {
                return false;
            }
            if (Grid.TypeAt(cell + forward) == VoxelType.Thruster && type != VoxelType.Thruster)
            {
                return false;
            }
            if (type == VoxelType.Weapon)
            {
                VoxelType ahead = Grid.TypeAt(cell + forward);
                return ahead == VoxelType.Empty || ahead == VoxelType.Weapon;
            }
            if (type == VoxelType.Thruster)
            {
                VoxelType behind = Grid.TypeAt(cell - forward);
                return behind == VoxelType.Empty || behind == VoxelType.Thruster;
            }
            return true;
        }

        // How far from the cell a cube was caught in a graft may land, in cells.
        private const int GraftReach = 2;

        // The empty cell beside the hull nearest a caught cube where it may bolt on. The cell can
        // lie outside the grid; Graft grows the grid to hold it. The scan order breaks ties, so the
        // same catch always picks the same cell, which the network replay relies on.
        public bool TryFindGraftCell(VoxelType type, Vector3 worldPosition, out Vector3Int cell)
        {
            cell = default;
            if (Grid == null)
            {
                return false;
            }
            Vector3 caught = transform.InverseTransformPoint(worldPosition) / voxelSize + GridCenterCells;
            caught.z = 0f;
            Vector3Int near = Vector3Int.RoundToInt(caught);
            bool found = false;
            float best = float.MaxValue;
            for (int dy = -GraftReach; dy <= GraftReach; dy++)
            {
                for (int dx = -GraftReach; dx <= GraftReach; dx++)
                {
                    Vector3Int candidate = new Vector3Int(near.x + dx, near.y + dy, 0);
                    if (Grid.TypeAt(candidate) != VoxelType.Empty || !BesideHull(candidate) ||
                        !CanGraftAt(type, candidate))
                    {
                        continue;
                    }
                    float distanceSqr = ((Vector3)candidate - caught).sqrMagnitude;
                    if (distanceSqr < best)
                    {
                        best = distanceSqr;
                        cell = candidate;
                        found = true;
                    }
                }
            }
            return found;
        }

        // Bolts a scooped cube onto the hull next to where it was caught. False when no cell
        // takes it.
        public bool Graft(VoxelType type, Vector3 worldPosition, out Vector3Int cell)
        {
            if (!TryFindGraftCell(type, worldPosition, out cell))
            {
                return false;
            }
            if (!Grid.InBounds(cell))
            {
                Vector3Int padLow = new Vector3Int(Mathf.Max(0, -cell.x), Mathf.Max(0, -cell.y), 0);
                Vector3Int padHigh = new Vector3Int(Mathf.Max(0, cell.x - (Grid.size.x - 1)),
                                                    Mathf.Max(0, cell.y - (Grid.size.y - 1)), 0);
                ExpandGrid(padLow, padHigh);
                cell += padLow;
            }
            // A grafted thruster vents backwards, like every built one.
            Grid.Set(cell, type, type == VoxelType.Thruster ? VoxelGrid.DefaultThrusterFacing : Vector3Int.zero);
            GraftedCount++;
            OnVoxelGrafted?.Invoke(cell, type);
            return true;
        }

        private bool BesideHull(Vector3Int cell)
        {
            return Grid.TypeAt(cell + Vector3Int.right) != VoxelType.Empty ||
                   Grid.TypeAt(cell + Vector3Int.left) != VoxelType.Empty ||
                   Grid.TypeAt(cell + Vector3Int.up) != VoxelType.Empty ||
                   Grid.TypeAt(cell + Vector3Int.down) != VoxelType.Empty;
        }

        private void ExpandGrid(Vector3Int padLow, Vector3Int padHigh)
        {
            Vector3 cell0World = CellToWorld(Vector3Int.zero);
            // The old grid is unhooked before the swap so it can no longer call back into this
            // body.
            Grid.OnVoxelChanged -= HandleVoxelChanged;
            Grid = Grid.Expanded(padLow, padHigh);
            Grid.OnVoxelChanged += HandleVoxelChanged;

            // CellToWorld depends on the grid size, so the ship has to move by the same amount the
            // mesh origin does or the two would disagree about where the nose is.
            Vector3 shift = cell0World - CellToWorld(padLow);
            // The whole object moves by the difference between old cell 0 and the world position
            // of the same block after padding. This keeps surviving blocks still in world space
            // even though the grid's centre has moved.
            transform.position += shift;
            // The Rigidbody position is set as well, so physics does not snap the ship back to its
            // old pose on the next step.
            Body.position = transform.position;

            ClearColliders();
            for (int t = 0; t < SolidTypes.Length; t++)
            {
                foreach (Vector3Int cell in Grid.CellsOfType(SolidTypes[t]))
                {
                    AddCollider(cell);
                }
            }
            RefreshAfterChange();
        }

        public void Build(VoxelGrid grid)
        {
            GraftedCount = 0;
            if (Grid != null)
            {
                // The previous grid is unhooked so its later edits cannot reach this body.
                Grid.OnVoxelChanged -= HandleVoxelChanged;
            }
            Grid = grid;
            shipDestroyed = false;
            // These starting counts are taken before validation so they describe the ship exactly
            // as it was loaded.
            StartingVoxelCount = grid.Count;
            // This is recorded once, so CoreLost cannot turn true for a ship that never had a
            // Core.
            startedWithCore = VoxelValidator.CoreCount(grid) > 0;
            StartingCrewCount = grid.CellsOfType(VoxelType.Crew).Count;

            effectiveDefs = ResolveDefs();
            Grid.SetTypeDefs(effectiveDefs);

            // Loaded ships are author content, so a mis-built one is a data mistake: say so rather
            // than letting a plausible-looking ship fail silently in play.
            if (!VoxelValidator.ValidateCrew(Grid, null))
            {
                Debug.LogWarning("Ship built with Crew voxels that are not enclosed by Hull.", this);
            }
            if (!VoxelValidator.HasRequiredCore(Grid))
            {
                Debug.LogWarning($"Ship built with {VoxelValidator.CoreCount(Grid)} Core voxels; " +
                                 "a valid ship has exactly 1 and is powerless without it.", this);
            }

            ClearColliders();
            for (int t = 0; t < SolidTypes.Length; t++)
            {
                foreach (Vector3Int cell in Grid.CellsOfType(SolidTypes[t]))
                {
                    AddCollider(cell);
                }
            }

            // The grid is subscribed only after the colliders are built, so the initial build does
            // not send every cell back through HandleVoxelChanged.
            Grid.OnVoxelChanged += HandleVoxelChanged;
            EnsureVisual();
            RefreshAfterChange();
        }

        public void BeginBatch()
        {
            batchDepth++;
        }

        public void EndBatch()
        {
            // The depth is clamped at 0 so an unmatched EndBatch cannot leave a negative depth
            // that would swallow later flushes.
            batchDepth = Math.Max(0, batchDepth - 1);
            if (batchDepth > 0)
            {
                return;
            }
            if (dirtyInBatch)
            {
                dirtyInBatch = false;
                Flush();
            }
        }

        // Consumed here, not on HandleVoxelChanged: the set event fires for damage and grafting too.
        public void ApplyDamage(Vector3Int cell, float amount, Vector3 hitWorldPos)
        {
            if (Grid == null || !Grid.InBounds(cell))
            {
                return;
            }
            // A replicated grid is rebuilt from server voxel data, and a single APPLY_DAMAGE
            // arriving out of order on top of it would land on a cell that data no longer agrees
            // about. The effects below it stay local, which is the point.
            if (NetAuthority.IsReplica && !NetAuthority.ApplyingRemote)
            {
                return;
            }
            ref Voxel voxel = ref Grid.At(cell);
            if (voxel.type == VoxelType.Empty)
            {
                return;
            }
            // What the hit actually removed, clamped at the voxel's remaining health. A turret with
            // 2 plasma damage against 1 HP eats 1, and reporting the full amount puts a hit
            // marker's figure on the scoreboard with nothing behind it.
            float applied = Mathf.Min(amount, Mathf.Max(0f, voxel.health));
            // Health drops by the full amount, not the clamped one, so an overkill hit leaves it
            // negative. The destroyed test only needs it at or below zero.
            voxel.health -= amount;
            bool destroyed = voxel.health <= 0f;
            // A destroyed block, or a hit that removed nothing, leaves the scorch overlay alone
            // here. Removal reaches the overlay through RefreshAfterChange instead.
            if (!destroyed && applied > 0f && VoxelTypeDefaults.IsHull(voxel.type))
            {
                // Only a Hull block visibly changes when it crosses a band edge, so folding that
                // into the mesh is what lets hits on an already-scratched plate go by for free.
                float maxHealth = Grid.GetTypeDef(VoxelType.Shell).maxHealth;
                int before = ScorchStage(voxel.health, maxHealth);
                // ScorchStage with health plus amount is the stage before this hit. A plate that
                // just left stage 0 needs a full re-mesh, because the main mesh learns which Hull
                // to fade from CollectFadedHull inside RebuildMesh. For example, with max 10, a
                // hit of 1 on 9.5 HP takes the fraction from 0.95 to 0.85, stage 0 to 1, so
                // meshDirty is set. A plate already faded only needs its overlay redrawn.
                if (before > 0 && ScorchStage(voxel.health + amount, maxHealth) == 0)
                {
                    meshDirty = true;
                }
                else if (before > 0)
                {
                    scorchDirty = true;
                }
            }
            if (applied > 0f)
            {
                OnDamaged?.Invoke(applied, hitWorldPos);
            }
            if (!destroyed && applied > 0f)
            {
                OnVoxelHealthChanged?.Invoke(cell, voxel.health, hitWorldPos);
            }
            if (destroyed)
            {
                DestroyVoxel(cell, hitWorldPos);
            }
        }

        public void ApplyBlast(Vector3Int cell, float amount, float neighbourFraction,
                               Vector3 hitWorldPos)
        {
            if (Grid == null)
            {
                return;
            }
            // A neighbour fraction outside 0 to 1 is clamped. A fraction of 0 confines the blast
            // to the cell that was hit.
            float neighbourAmount = amount * Mathf.Clamp01(neighbourFraction);
            Vector3Int[] directions = VoxelDirections.All;
            // The batch keeps the hit cell and its neighbours from each triggering its own sever
            // pass and re-mesh.
            BeginBatch();
            // Stored for DestroyVoxel to read, which runs synchronously inside the call below, so
            // only the cell that was shot counts as a direct hit.
            directCell = cell;
            directHitPoint = hitWorldPos;
            directPending = true;
            ApplyDamage(cell, amount, hitWorldPos);
            // The flag drops before the neighbours are hit, so a neighbour destroyed by splash
            // never counts as direct.
            directPending = false;
            if (neighbourAmount > 0f)
            {
                for (int i = 0; i < directions.Length; i++)
                {
                    ApplyDamage(cell + directions[i], neighbourAmount, hitWorldPos);
                }
            }
            EndBatch();
        }

        public void ApplyDamageInSphere(Vector3 worldCenter, float radius, float amount,
                                        bool falloff = false)
        {
            if (Grid == null)
            {
                return;
            }
            Vector3Int center =
                Vector3Int.RoundToInt(transform.InverseTransformPoint(worldCenter) / voxelSize +
                                      GridCenterCells);
            // The extra cell of reach covers the half-voxel boundary. For a radius of 1 and a
            // voxel of 0.5, extent is 3 and the effective radius is 1.25.
            int extent = Mathf.CeilToInt(radius / voxelSize) + 1;
            // A cell counts when its centre is within radius plus half a voxel, so a blast that
            // touches a block's face still reaches it.
            float radiusWithBoundary = radius + voxelSize * 0.5f;
            float radiusSqr = radiusWithBoundary * radiusWithBoundary;

            BeginBatch();
            for (int x = -extent; x <= extent; x++)
            {
                for (int y = -extent; y <= extent; y++)
                {
                    for (int z = -extent; z <= extent; z++)
                    {
                        Vector3Int cell = center + new Vector3Int(x, y, z);
                        // This skips both out-of-bounds and empty cells before paying for the
                        // world-space distance.
                        if (!Grid.TryGet(cell, out _))
                        {
                            continue;
                        }
                        float distanceSqr = (CellToWorld(cell) - worldCenter).sqrMagnitude;
                        if (distanceSqr > radiusSqr)
                        {
                            continue;
                        }
                        // With falloff the damage is linear, full at the centre and zero at the
                        // effective radius. A cell halfway out takes half the amount.
                        float applied = falloff
                            ? amount * (1f - Mathf.Sqrt(distanceSqr) / radiusWithBoundary)
                            : amount;
                        if (applied > 0f)
                        {
                            ApplyDamage(cell, applied, worldCenter);
                        }
                    }
                }
            }
            EndBatch();
        }

        public void DestroyVoxel(Vector3Int cell, Vector3 hitWorldPos)
        {
            if (Grid == null || !Grid.TryGet(cell, out Voxel voxel))
            {
                return;
            }
            // The other edge of the contract above: a replica only loses a voxel the server said it
            // lost.
            if (NetAuthority.IsReplica && !NetAuthority.ApplyingRemote)
            {
                return;
            }

            // Position and velocities are captured before removal. Once the batch ends, the mass
            // properties are rebuilt around the smaller ship and the centre of mass moves.
            Vector3 world = CellToWorld(cell);
            Vector3 linearVelocity = Body.linearVelocity;
            Vector3 angularVelocity = Body.angularVelocity;
            Vector3 outward = world - Body.worldCenterOfMass;
            bool wasPressurized = voxel.IsPressurized;
            // The breach has to be worked out before Remove, while the voxel's exposed faces and
            // type are still in the grid.
            BreachInfo breach = wasPressurized ? ComputeBreach(cell, voxel, hitWorldPos) : default;

            BeginBatch();
            Grid.Remove(cell, out _);
            SpawnDebris(world, voxel.type, linearVelocity, angularVelocity, outward,
                        1f);

            // Only the exact cell ApplyBlast aimed at, while its flag is up, counts as direct.
            // Splash damage, breaches and severed debris all read as indirect.
            bool directHit = directPending && cell == directCell;
            LastDestroyWasDirect = directHit;
            OnVoxelDestroyed?.Invoke(cell, voxel);
            if (directHit)
            {
                OnDirectHitDestroyed?.Invoke(cell, voxel, directHitPoint);
            }
            // This is reset straight after the events so a later collapse or breach in the same
            // call chain reads as indirect.
            LastDestroyWasDirect = false;
            if (wasPressurized)
            {
                OnDecompression?.Invoke(breach);
            }
            // breachScratch is shared by the recursive DestroyVoxel calls below. Each level works
            // only on the entries it appended after its own starting count and trims exactly those
            // off again, so nested breaches never see or drop each other's cells.
            int before = breachScratch.Count;
            Grid.CollectCrewBreaches(cell, voxel.type, BreachRules, breachScratch);
            for (int i = before; i < breachScratch.Count; i++)
            {
                // Breached Crew are passed the original voxel's position as the hit point, so
                // their breach normals face back toward the first blast.
                DestroyVoxel(breachScratch[i], world);
            }
            breachScratch.RemoveRange(before, breachScratch.Count - before);
            EndBatch();

            // The death check runs after EndBatch, so severing has already happened and the Crew
            // and Core counts describe the ship that is actually left. The shipDestroyed guard
            // stops a nested breach call from dying twice.
            if (!shipDestroyed && (Grid.LivingCrewCount == 0 ||
                                   (CoreLossIsFatal && CoreLost)))
            {
                Die();
            }
        }

        private BreachInfo ComputeBreach(Vector3Int cell, Voxel voxel, Vector3 hitWorldPos)
        {
            Vector3 localHit = transform.InverseTransformPoint(hitWorldPos);
            Vector3 voxelLocal = CellToLocal(cell);
            // Only in-plane faces are candidate normals; with none of them exposed, all four are.
            FaceMask exposed = voxel.exposedFaces & (FaceMask.PosX | FaceMask.NegX |
                                                      FaceMask.PosY | FaceMask.NegY);
            if (exposed == FaceMask.None)
            {
                exposed = FaceMask.PosX | FaceMask.NegX | FaceMask.PosY | FaceMask.NegY;
            }
            // Up is the default normal, used only if no direction in VoxelDirections.All matches
            // an allowed face.
            Vector3 normal = Vector3.up;
            float bestSqr = float.MaxValue;
            Vector3Int[] directions = VoxelDirections.All;
            for (int i = 0; i < directions.Length; i++)
            {
                // Only faces in the candidate mask are tried. Among them, the face whose centre is
                // nearest the hit point becomes the breach normal.
                if ((exposed & VoxelDirections.ToMask(directions[i])) == FaceMask.None)
                {
                    continue;
                }
                Vector3 faceCenter = voxelLocal + (Vector3)directions[i] * (voxelSize * 0.5f);
                float distanceSqr = (faceCenter - localHit).sqrMagnitude;
                if (distanceSqr < bestSqr)
                {
                    bestSqr = distanceSqr;
                    normal = directions[i];
                }
            }

            return new BreachInfo
            {
                cell = cell,
                localNormal = normal,
                worldPosition = transform.TransformPoint(voxelLocal + normal * (voxelSize * 0.5f)),
                type = voxel.type
            };
        }

        private void SpawnDebris(Vector3 worldPos, VoxelType type, Vector3 linearVelocity,
                                 Vector3 angularVelocity, Vector3 outward, float scatterScale)
        {
            OnVoxelPopped?.Invoke(worldPos, type, ColorOf(type));
            DebrisPool pool = debrisPool != null ? debrisPool : DebrisPool.Instance;
            if (pool == null)
            {
                return;
            }
            pool.Spawn(worldPos, transform.rotation, voxelSize, GetMaterial(type), linearVelocity,
                       angularVelocity, outward, scatterScale, type, Body);
        }

        private void HandleVoxelChanged(Vector3Int cell, Voxel voxel)
        {
            // Only a removal can cut the hull apart, so only a removal asks for a connectivity
            // pass.
            if (voxel.type == VoxelType.Empty)
            {
                RemoveCollider(cell);
                removedSinceCheck = true;
            }
            else
            {
                AddCollider(cell);
            }

            // Inside a batch, only collider upkeep happens at once. Severing and the rebuild wait
            // for the outermost EndBatch.
            if (batchDepth > 0)
            {
                dirtyInBatch = true;
                return;
            }
            Flush();
        }

        private void Flush()
        {
            // Severing runs before the refresh so mass and mesh are rebuilt once for the ship as
            // it is after pieces break off.
            if (removedSinceCheck)
            {
                removedSinceCheck = false;
                if (severDisconnected)
                {
                    SeverDisconnected();
                }
            }
            RefreshAfterChange();
        }

        private void SeverDisconnected()
        {
            // The islands list is filled by FindSevered, and a return of 0 means nothing broke
            // off.
            if (connectivity.FindSevered(Grid, islands) == 0)
            {
                return;
            }
            // Each Detach edits this grid again, so hold a batch open and let it flush once.
            batchDepth++;
            for (int i = 0; i < islands.Count; i++)
            {
                Detach(islands[i]);
            }
            batchDepth--;
            // The Detach edits set these flags again. Clearing them stops the debris removals of
            // small islands from running another connectivity pass or refresh on top of the one
            // Flush is about to do.
            dirtyInBatch = false;
            removedSinceCheck = false;
        }

        // A fragment below the threshold is too small to fly off convincingly and would clutter the
        // arena, so it pops to debris like any other destroyed voxel.
        private void Detach(List<Vector3Int> island)
        {
            // The centre of mass is read before the island is removed. It is both the pivot that
            // debris scatters from and the origin of the separation push.
            Vector3 oldCenter = Body.worldCenterOfMass;
            // With the default of 2, a lone severed voxel becomes debris and any pair or larger
            // becomes a chunk.
            if (island.Count < minChunkVoxels)
            {
                for (int i = 0; i < island.Count; i++)
                {
                    Vector3 world = CellToWorld(island[i]);
                    if (Grid.Remove(island[i], out Voxel voxel))
                    {
                        SpawnDebris(world, voxel.type, Body.linearVelocity, Body.angularVelocity,
                                    world - oldCenter, 1f);
                        OnVoxelDestroyed?.Invoke(island[i], voxel);
                    }
                }
                return;
            }

            // The fragment uses the same grid size and keeps the same cell coordinates. With the
            // chunk placed at this ship's transform, every block stays exactly where it was drawn.
            VoxelGrid fragment = new VoxelGrid(Grid.size);
            fragment.SetTypeDefs(effectiveDefs);
            for (int i = 0; i < island.Count; i++)
            {
                if (Grid.Remove(island[i], out Voxel voxel))
                {
                    fragment.Set(island[i], voxel.type, voxel.facing);
                    // Health is copied across so a scratched plate stays scratched on the chunk.
                    fragment.At(island[i]).health = voxel.health;
                }
            }

            GameObject chunkObject = new GameObject(name + " Chunk") { layer = gameObject.layer };
            chunkObject.transform.SetPositionAndRotation(transform.position, transform.rotation);
            VoxelChunk chunk = chunkObject.AddComponent<VoxelChunk>();
            chunk.Initialize(fragment, voxelSize, voxelVisualScale, CurrentMaterials(), debrisPool,
                             chunkSettings);

            // Push the fragment along the direction it sits from the parent, in the ship's
            // pitch-locked plane. A fragment centred on the parent's centre of mass gets no push.
            Vector3 newCenter = chunk.Body.worldCenterOfMass;
            Vector3 awayFromParent = newCenter - oldCenter;
            awayFromParent.z = 0f;
            // This tolerance keeps a fragment sitting on the parent's centre from normalising a
            // near-zero vector.
            Vector3 push = awayFromParent.sqrMagnitude > 1e-6f
                ? awayFromParent.normalized * chunkSeparationSpeed
                : Vector3.zero;
            // The chunk inherits the velocity of the parent at its own centre, including the spin
            // contribution, and then adds the push.
            chunk.Body.linearVelocity = Body.GetPointVelocity(newCenter) + push;
            chunk.Body.angularVelocity = Body.angularVelocity;
            OnChunkSevered?.Invoke(chunk);
        }

        private void AddCollider(Vector3Int cell)
        {
            if (colliders.ContainsKey(cell))
            {
                return;
            }
            BoxCollider box = gameObject.AddComponent<BoxCollider>();
            box.center = CellToLocal(cell);
            box.size = Vector3.one * voxelSize;
            colliders[cell] = box;
        }

        private void RemoveCollider(Vector3Int cell)
        {
            if (!colliders.TryGetValue(cell, out BoxCollider box))
            {
                return;
            }
            colliders.Remove(cell);
            // Destroy takes effect at the end of the frame, so the box is disabled first to stop
            // it taking hits in the meantime.
            box.enabled = false;
            Destroy(box);
        }

        private void ClearColliders()
        {
            foreach (BoxCollider box in colliders.Values)
            {
                // Disabling first keeps these boxes from touching anything for the rest of this
                // frame.
                box.enabled = false;
                Destroy(box);
            }
            colliders.Clear();
        }

        private void RefreshAfterChange()
        {
            RebuildMassProperties();
            RebuildMesh();
            scorchDirty = true;
            trimDirty = true;
            OnGridRebuilt?.Invoke();
        }

        private void RebuildMassProperties()
        {
            VoxelMass.Apply(Body, Grid, voxelSize);
        }

        private void EnsureVisual()
        {
            // The visual child is made once, on the first Build, and reused by later builds.
            if (visualFilter != null)
            {
                return;
            }
            GameObject visual = new GameObject("VoxelVisual");
            visual.transform.SetParent(transform, false);
            visual.layer = gameObject.layer;
            visualFilter = visual.AddComponent<MeshFilter>();
            visualRenderer = visual.AddComponent<MeshRenderer>();
            mesh = new Mesh { name = "ShipVoxelMesh" };
            mesh.MarkDynamic();
            visualFilter.sharedMesh = mesh;
            visual.AddComponent<WrapGhost>();
        }

        private void RebuildMesh()
        {
            if (mesh == null)
            {
                return;
            }
            // The faded set has to be collected before the mesher runs, since the mesher draws
            // those cells differently.
            CollectFadedHull();
            mesher.Rebuild(Grid, voxelSize, mesh, voxelVisualScale, fadedHull);
            // The materials are set again on every rebuild so a SetTypeMaterial change shows
            // without any other step.
            visualRenderer.sharedMaterials = CurrentMaterials();
        }

        // Only Shell cells are scanned: they are the only blocks drawn faded.
        private void CollectFadedHull()
        {
            fadedHull.Clear();
            if (Grid == null)
            {
                return;
            }
            float maxHealth = Grid.GetTypeDef(VoxelType.Shell).maxHealth;
            foreach (Vector3Int cell in Grid.CellsOfType(VoxelType.Shell))
            {
                if (ScorchStage(Grid.At(cell).health, maxHealth) > 0)
                {
                    fadedHull.Add(cell);
                }
            }
        }

        public int ScorchedCount { get; private set; }
        public MeshRenderer ScorchRenderer => scorchRenderer;
        public bool IsFaded(Vector3Int cell) => fadedHull.Contains(cell);

        private Material[] CurrentMaterials()
        {
            Material[] materials = new Material[SolidTypes.Length];
            for (int i = 0; i < materials.Length; i++)
            {
                materials[i] = GetMaterial(SolidTypes[i]);
            }
            return materials;
        }

        private VoxelTypeDef[] ResolveDefs()
        {
            VoxelTypeDef[] defs = VoxelTypeDefaults.Create();
            if (typeDefs != null)
            {
                foreach (VoxelTypeDef incoming in typeDefs)
                {
                    if (incoming.type == VoxelType.Empty)
                    {
                        continue;
                    }
                    for (int i = 0; i < defs.Length; i++)
                    {
                        if (defs[i].type == incoming.type)
                        {
                            // Hull health is not overridable: it always keeps the default.
                            if (incoming.maxHealth > 0f && !VoxelTypeDefaults.IsHull(incoming.type))
                            {
                                defs[i].maxHealth = incoming.maxHealth;
                            }
                            if (incoming.mass > 0f)
                            {
                                defs[i].mass = incoming.mass;
                            }
                            if (incoming.thrust > 0f)
                            {
                                defs[i].thrust = incoming.thrust;
                            }
                            if (incoming.energyCapacity > 0f)
                            {
                                defs[i].energyCapacity = incoming.energyCapacity;
                            }
                            if (incoming.material != null)
                            {
                                defs[i].material = incoming.material;
                            }
                        }
                    }
                }
            }
            // Applied last so neither an authored asset nor a prefab reference wins over an
            // explicit per-type choice.
            for (int i = 0; i < defs.Length; i++)
            {
                // This uses the same type-to-index mapping as SetTypeMaterial.
                int index = (int)defs[i].type - 1;
                if (index >= 0 && index < materialOverrides.Length &&
                    materialOverrides[index] != null)
                {
                    defs[i].material = materialOverrides[index];
                }
            }
            return defs;
        }

        private Material GetMaterial(VoxelType type)
        {
            int index = (int)type - 1;
            if (index < 0 || index >= SolidTypes.Length)
            {
                return null;
            }

            if (effectiveDefs != null)
            {
                foreach (VoxelTypeDef def in effectiveDefs)
                {
                    if (def.type == type && def.material != null)
                    {
                        return def.material;
                    }
                }
            }

            // A built-in material is made at most once per type and reused, so repeated calls and
            // debris share it.
            if (fallbackMaterials[index] == null)
            {
                // This tries the URP Lit shader first and falls back to the built-in Standard
                // shader.
                Shader shader = Shader.Find("Universal Render Pipeline/Lit") ??
                                Shader.Find("Standard");
                Material material = new Material(shader) { name = "Voxel_" + type };
                material.color = VoxelTypeDefaults.ColorOf(type);
                if (type == VoxelType.Core)
                {
                    material.EnableKeyword("_EMISSION");
                    material.SetColor("_EmissionColor", VoxelPalette.Core * VoxelPalette.CoreEmission);
                }
                else if (type == VoxelType.Crew)
                {
                    material.EnableKeyword("_EMISSION");
                    material.SetColor("_EmissionColor", VoxelPalette.CrewGlow * VoxelPalette.CrewEmission);
                }
                fallbackMaterials[index] = material;
            }
            return fallbackMaterials[index];
        }
    }
}

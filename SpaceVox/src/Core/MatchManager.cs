using System;
using System.Collections.Generic;
using SpaceVox.Dynamics;
using SpaceVox.VoxelSystem;
using UnityEngine;

namespace SpaceVox.Core
{
    /// <summary>
    /// Runs Polar Payload duels: lays out the ships, starts rounds, decides a
    /// winner and restarts. The ship count comes from the spawn list, so 2-4
    /// player games just need the same number of spawns, input readers and
    /// control schemes.
    /// </summary>
    public class MatchManager : MonoBehaviour
    {
        [SerializeField] private GameObject shipPrefab;
        [SerializeField] private ShipSpawn[] spawns = {
            new ShipSpawn { position = new Vector2(-10f, 0f), rotation = 0f,   velocity = new Vector2(0f,  7.746f) },
            new ShipSpawn { position = new Vector2( 10f, 0f), rotation = 180f, velocity = new Vector2(0f, -7.746f) }
        };
        [Tooltip("Half the arena's width and height. Objects wrap at these edges.")]
        [SerializeField] private Vector2 arenaHalfExtents = ToroidalWrap.DefaultHalfExtents;
        [Tooltip("Ships start each round on opposite sides of the planet at this " +
                 "distance from it, in a circular orbit. 0 keeps the spawns exactly " +
                 "as set.")]
        [SerializeField] private float startRadius = 20f;
        [Tooltip("The line the ships start on is turned to a new random angle every round.")]
        [SerializeField] private bool randomStartAngle = true;
        [SerializeField] private float resetDelay = 3f;
        [SerializeField] private bool startOnPlay = true;
        [SerializeField] private ProgressionRules progressionRules = new ProgressionRules();
        [Tooltip("The alien UFO that harasses the leading ship during a duel.")]
        [SerializeField] private bool alienUfo = true;
        private readonly List<ShipVoxelBody> ships = new List<ShipVoxelBody>();
        private int[] wins = Array.Empty<int>();
        private ShipBlueprint[] loadouts = Array.Empty<ShipBlueprint>();
        private bool[] aiControlled = Array.Empty<bool>();
        private ShipArmament[] armaments = Array.Empty<ShipArmament>();
        private AiDifficulty aiDifficulty = AiDifficulty.Normal;

        /// <summary>Ship index of the last round's winner, or <see cref="NoWinner"/>.</summary>
        public int LastWinner { get; private set; } = NoWinner;
        public const int NoWinner = -1;

        /// <summary>
        /// Shared material for the Energy surge shield shell. Empty falls back to a
        /// built-in glowing one.
        /// </summary>
        [Tooltip("The glowing shell of the Energy surge shield. Empty falls back to a plain one.")]
        [SerializeField] private Material shieldMaterial;

        /// <summary>Angle (degrees, from the planet) the ships start on this round.</summary>
        public float StartAngle { get; private set; } = FixedStartAngle;

        /// <summary>Degrees from the planet both ships start at when not randomised.</summary>
        public const float FixedStartAngle = 180f;
        private float resetAt;
        private bool outcomePending;
        private MatchProgression progression;
        private AlienUfo ufo;
        private float? forcedStartAngle;
        private ShipBudget salvagePrices;

        public static MatchManager Instance { get; private set; }
        public MatchState State { get; private set; }
        public IReadOnlyList<ShipVoxelBody> Ships => ships;
        public int PlayerCount => spawns.Length;
        public int RoundNumber { get; private set; }
        public float ResetDelay => resetDelay;
        public Vector2 ArenaHalfExtents => arenaHalfExtents;
        public float StartRadius => startRadius;

        /// <summary>
        /// Forces every round onto this angle (degrees, from the planet) unless an
        /// instance angle is set with <see cref="SetStartAngle"/>. Null is the
        /// gameplay default.
        /// </summary>
        public static float? PinnedStartAngle { get; set; }

        /// <summary>
        /// Forces every round onto one angle (degrees, from the planet). Null
        /// hands the choice back to <see cref="PinnedStartAngle"/> and the spread.
        /// </summary>
        public void SetStartAngle(float? degrees) { forcedStartAngle = degrees; }

        /// <summary>
        /// Puts a ship into a circular orbit around <c>centre</c> at the given angle
        /// (degrees): velocity is perpendicular to the radial direction and has the
        /// given speed, and the ship's rotation follows the start angle.
        /// </summary>
        public static void OrbitalStart(Vector2 centre, float radius, float angle,
                                        float speed, out Vector2 position,
                                        out float rotation, out Vector2 velocity)
        {
            float radians = angle * Mathf.Deg2Rad;
            Vector2 radial = new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
            position = centre + radial * radius;
            // The velocity is the radial turned a quarter clockwise, so each ship orbits
            // clockwise. At angle 0 the radial is (1, 0) and the velocity is (0, -speed).
            velocity = new Vector2(radial.y, -radial.x) * speed;
            // Rotation is the start angle less 180, wrapped into 0-360: a ship at 180 degrees
            // faces 0, and one at 0 degrees faces 180, matching the default spawns.
            rotation = Mathf.Repeat(angle - 180f, 360f);
        }

        /// <summary>
        /// Shared ledger of salvage and credits. If the ship roster changes
        /// between rounds the ledger is rebuilt rather than left out of step.
        /// </summary>
        public MatchProgression Progression
        {
            get
            {
                // A roster size that no longer matches the ledger rebuilds it, which also clears
                // every player's credits and salvage back to the tier's starting amount.
                if (progression == null || progression.PlayerCount != spawns.Length)
                {
                    // The tier survives the rebuild; only the per-player figures start over.
                    StartTier keptTier = progression != null ? progression.Tier : StartTier.Open;
                    progression = new MatchProgression(spawns.Length, progressionRules);
                    progression.SetTier(keptTier);
                }
                return progression;
            }
        }

        /// <summary>The alien UFO during a duel, or null before the first round.</summary>
        public AlienUfo Ufo => ufo;

        /// <summary>Whether the UFO harasses this arena at all.</summary>
        public bool UfoEnabled
        {
            get => alienUfo;
            set
            {
                alienUfo = value;
                if (!value && ufo != null) ufo.EndRound();
            }
        }

        /// <summary>The prices salvage is valued at. Falls back to the default prices.</summary>
        public ShipBudget SalvagePrices
        {
            get => salvagePrices ?? ShipBudget.Default;
            set => salvagePrices = value;
        }

        /// <summary>The resolved spawn a ship will use on the next round.</summary>
        public ShipSpawn GetSpawn(int player) => spawns[player];

        public event Action<MatchState> OnStateChanged;
        public event Action OnRoundStarted;
        public event Action<ShipVoxelBody> OnShipEliminated;
        public event Action<int> OnRoundEnded;
        /// <summary>Fires once when a set's rounds are all spent and it rolls over.</summary>
        public event Action<int> OnSetCompleted;
        /// <summary>Fires whenever a ship scoops a cube worth salvage.</summary>
        public event Action<int, VoxelType, int> OnSalvaged;

        /// <summary>
        /// Clears the statics before entering play, so a previous play session's
        /// singleton and pinned angle do not survive when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Instance = null;
            PinnedStartAngle = null;
        }

        public int GetWins(int player)
        {
            if (player < 0 || player >= wins.Length) return 0;
            return wins[player];
        }

        public bool IsAlive(int player)
        {
            return player >= 0 && player < ships.Count &&
                   ships[player] != null && !ships[player].IsDestroyed;
        }

        /// <summary>How many ships are still alive this round.</summary>
        public int AliveCount()
        {
            int alive = 0;
            for (int i = 0; i < ships.Count; ++i) if (IsAlive(i)) ++alive;
            return alive;
        }

        public void Configure(GameObject prefab, ShipSpawn[] newSpawns)
        {
            shipPrefab = prefab;
            if (newSpawns != null) spawns = newSpawns;
        }

        /// <summary>
        /// Changes where (and whether) ships start on the circle around the planet.
        /// </summary>
        public void SetStartOrbit(float radius, bool randomAngle)
        {
            startRadius = Mathf.Max(0f, radius);
            randomStartAngle = randomAngle;
        }

        public void SetLoadout(int player, ShipBlueprint blueprint)
        {
            if (player < 0 || player >= spawns.Length) return;
            if (loadouts.Length != spawns.Length) Array.Resize(ref loadouts, spawns.Length);
            loadouts[player] = blueprint;
        }

        public ShipBlueprint GetLoadout(int player)
        {
            return player >= 0 && player < loadouts.Length ? loadouts[player] : null;
        }

        public void SetArmament(int player, ShipArmament armament)
        {
            if (player < 0 || player >= spawns.Length) return;
            if (armaments.Length != spawns.Length) Array.Resize(ref armaments, spawns.Length);
            armaments[player] = armament;
        }

        /// <summary>What a player's free arsenal choice resolves to this round.</summary>
        public ShipArmament GetArmament(int player)
        {
            return player >= 0 && player < armaments.Length ? armaments[player] : ShipArmament.Plain;
        }

        /// <summary>Marks a seat as computer-piloted. Takes effect on the next round.</summary>
        public void SetAiControlled(int player, bool ai)
        {
            if (player < 0 || player >= spawns.Length) return;
            if (aiControlled.Length != spawns.Length) Array.Resize(ref aiControlled, spawns.Length);
            aiControlled[player] = ai;
        }

        public AiDifficulty AiDifficulty
        {
            get => aiDifficulty;
            set => aiDifficulty = value;
        }

        public bool IsAiControlled(int player)
        {
            return player >= 0 && player < aiControlled.Length && aiControlled[player];
        }

        /// <summary>
        /// Drops every battlefield object so the arena can be dressed between duels.
        /// A finished set is settled on the way.
        /// </summary>
        public void ReturnToSetup()
        {
            // This has to be read before the state changes, since afterwards the state is Setup
            // and the set would never be settled.
            bool rolledOver = State == MatchState.RoundOver && Progression.SetComplete;
            ClearShips();
            VoxelChunk.ClearAll();
            if (DebrisPool.Instance != null) DebrisPool.Instance.ReleaseAll();
            if (ProjectilePool.Instance != null) ProjectilePool.Instance.ReleaseAll();
            if (BlastField.Instance != null) BlastField.Instance.Clear();
            outcomePending = false;
            // The set is advanced before Setup is announced, so listeners to the state change
            // already see the settled credits.
            if (rolledOver) Progression.AdvanceSet();
            SetState(MatchState.Setup);
            // This fires after the state change, so its listeners see the arena already in Setup.
            if (rolledOver) OnSetCompleted?.Invoke(Progression.SetsCompleted);
        }

        /// <summary>
        /// Clears the hull, debris and fields, then builds and starts a round.
        /// </summary>
        public void StartMatch()
        {
            // A network replica only starts a round when the host allows it; the host
            // carries the seed and the start angle.
            if (SpaceVox.Net.NetAuthority.IsReplica && !SpaceVox.Net.NetAuthority.AllowRoundStart)
                return;
            if (shipPrefab == null)
            {
                Debug.LogError("MatchManager has no ship prefab assigned.", this);
                return;
            }
            ClearShips();
            VoxelChunk.ClearAll();
            if (DebrisPool.Instance != null) DebrisPool.Instance.ReleaseAll();
            if (ProjectilePool.Instance != null) ProjectilePool.Instance.ReleaseAll();
            if (BlastField.Instance != null) BlastField.Instance.Clear();
            // Wins are kept across rounds and only cleared when the player count changes.
            if (wins.Length != spawns.Length) wins = new int[spawns.Length];

            MiniDrone.ClearAll();
            // The host picks the round's seed and seeds the random stream with it.
            int seed = 0;
            if (SpaceVox.Net.NetAuthority.IsHost)
            {
                // The upper bound is exclusive, so the seed runs from 1 to int.MaxValue - 1.
                seed = UnityEngine.Random.Range(1, int.MaxValue);
                // Seeding here, before LayOutStarts, makes the random start angle come from this
                // seed.
                UnityEngine.Random.InitState(seed);
            }
            LayOutStarts();
            // The round's identity goes out before the ships exist, so the clients build
            // theirs against the same start angle and seed.
            if (SpaceVox.Net.NetAuthority.IsHost) SpaceVox.Net.NetAuthority.RaiseRoundStarting(seed, StartAngle);

            // The ships list is filled in spawn order, so a ship's index in it is its player
            // number everywhere else.
            for (int i = 0; i < spawns.Length; ++i) ships.Add(SpawnShip(i));
            // Pilots are assigned only once every ship exists, because each one targets the next
            // ship in the list.
            for (int i = 0; i < ships.Count; ++i) AssignPilot(i);
            outcomePending = false;
            RoundNumber++;
            SetState(MatchState.Running);
            StartUfo();
            OnRoundStarted?.Invoke();
        }

        /// <summary>
        /// Ends the round, starting the results-screen delay.
        /// </summary>
        /// <remarks>
        /// Does nothing unless a round is actually running: a win recorded against a
        /// round that is finished, not yet started or already over would otherwise
        /// count a second time and reset again.
        /// </remarks>
        public void EndMatch(int winner)
        {
            if (State != MatchState.Running) return;
            LastWinner = winner;
            // NoWinner and any out-of-range index record the round without adding a win.
            if (winner >= 0 && winner < wins.Length) wins[winner]++;
            // A drawn round still counts toward the set.
            Progression.RecordRound();
            resetAt = Time.time + resetDelay;
            SetState(MatchState.RoundOver);
            OnRoundEnded?.Invoke(winner);
        }

        private void Awake()
        {
            // The last instance to wake becomes the singleton; an earlier one is not destroyed.
            Instance = this;
            ToroidalWrap.SetArena(arenaHalfExtents);
        }

        private void OnEnable()
        {
            DebrisScoop.OnAnyScooped += HandleScooped;
        }

        private void OnDisable()
        {
            DebrisScoop.OnAnyScooped -= HandleScooped;
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Credits a scoop to whichever player's ship scooped it.
        /// </summary>
        private void HandleScooped(ShipVoxelBody ship, VoxelType type, Vector3 position)
        {
            // Scoops outside a running round, such as during the results delay, earn nothing.
            if (State != MatchState.Running) return;
            int player = ships.IndexOf(ship);
            // Ships from an earlier round are no longer in the list and are ignored.
            if (player < 0) return;
            int worth = Progression.RecordSalvage(player, type, SalvagePrices);
            OnSalvaged?.Invoke(player, type, worth);
        }

        private void Start()
        {
            if (startOnPlay) StartMatch();
        }

        private void Update()
        {
            // The flag is cleared before resolving, so a destruction raised during resolution is
            // handled next frame.
            if (outcomePending)
            {
                outcomePending = false;
                ResolveOutcome();
            }

            // Replicas never restart on their own; the round start reaches them through the host.
            if (State == MatchState.RoundOver && Time.time >= resetAt
                && !SpaceVox.Net.NetAuthority.IsReplica)
            {
                // With roundsPerSet at 0 SetComplete stays false, so rounds restart forever.
                if (Progression.SetComplete)
                {
                    ReturnToSetup();
                    return;
                }
                StartMatch();
            }
        }

        /// <summary>
        /// Places the ships for this round.
        /// </summary>
        /// <remarks>
        /// With <see cref="startRadius"/> positive the ships start spread evenly
        /// around the planet at that radius, in circular orbits at the planet's
        /// orbit speed there. Zero keeps whatever the spawns were set to.
        /// </remarks>
        private void LayOutStarts()
        {
            // With no radius or no spawns, StartAngle keeps its previous value.
            if (startRadius <= 0f || spawns.Length == 0) return;
            // An instance angle wins over the static pin, which wins over the random or fixed
            // choice.
            StartAngle = forcedStartAngle ?? PinnedStartAngle ?? (randomStartAngle
                ? UnityEngine.Random.Range(0f, 360f) : FixedStartAngle);
            GravityWell planet = GravityWell.Instance;
            Vector2 centre = planet != null ? (Vector2)planet.Center : Vector2.zero;
            for (int i = 0; i < spawns.Length; ++i)
            {
                // Without a planet the speed falls back to each spawn's own speed, so every ship
                // in a layout can differ.
                float speed = planet != null ? planet.OrbitSpeedAt(startRadius) : spawns[i].velocity.magnitude;
                // Ships are spaced evenly: with four players at start angle 30 they sit at 30,
                // 120, 210 and 300 degrees.
                OrbitalStart(centre, startRadius, StartAngle + i * 360f / spawns.Length, speed,
                             out spawns[i].position, out spawns[i].rotation, out spawns[i].velocity);
            }
        }

        private ShipVoxelBody SpawnShip(int index)
        {
            ShipSpawn spawn = spawns[index];
            var go = Instantiate(shipPrefab, spawn.position, Quaternion.Euler(0f, 0f, spawn.rotation));
            go.name = "Ship P" + (index + 1);

            var ship = go.GetComponent<ShipVoxelBody>();
            if (spawn.shellMaterial != null)
                ship.SetTypeMaterial(VoxelType.Shell, spawn.shellMaterial);

            // Which seat a ship reads comes from its position in <c>ships</c>.
            // On a client of a networked arena every seat reads the first control
            // scheme, and only the client's own seat is driven by its keyboard.
            var input = go.GetComponent<ShipInputReader>();
            if (input != null)
            {
                bool networkedArena = SpaceVox.Net.NetAuthority.IsOnline;
                // Offline, seat i reads control scheme i, so the number of schemes has to match
                // the spawns.
                input.SetPlayer(networkedArena ? 0 : index);
                if (networkedArena && index != SpaceVox.Net.NetAuthority.LocalSeat)
                {
                    // A seat that is not this client's is driven by remote input. The
                    // reader stays off entirely, so the client's own keyboard can never
                    // land on a ship it does not own.
                    input.enabled = false;
                    go.AddComponent<SpaceVox.Net.RemoteShipInput>();
                }
            }

            // The trim colour follows the seat index, not the control scheme.
            go.GetComponent<ShipVoxelBody>().SetTrim(VoxelPalette.TrimForPlayer(index));

            // Every ship gets an Energy surge shield; the shared material, when set,
            // gives it its glowing shell.
            var energyShield = go.GetComponent<EnergyShield>();
            if (energyShield == null) energyShield = go.AddComponent<EnergyShield>();
            if (shieldMaterial != null) energyShield.SetMaterial(shieldMaterial);

            ShipArmament armament = GetArmament(index);
            var weapons = go.GetComponent<ShipWeapons>();
            if (weapons != null) weapons.SetPrimary(armament.primary);

            var special = go.GetComponent<ShipSpecial>();
            if (special == null) special = go.AddComponent<ShipSpecial>();
            special.SetAbility(armament.special);

            var shield = go.GetComponent<ShipShield>();
            if (shield == null) shield = go.AddComponent<ShipShield>();
            shield.SetPrimary(armament.primary);

            var test = go.GetComponent<TestShipBuilder>();
            if (test != null)
            {
                test.InitialVelocity = spawn.velocity;
                test.Blueprint = GetLoadout(index);
            }

            ship.OnShipDestroyed += () => HandleShipDestroyed(ship);
            return ship;
        }

        private void AssignPilot(int index)
        {
            ShipVoxelBody ship = ships[index];
            bool ai = IsAiControlled(index);

            // The ship special aims at the other ship whether or not it is piloted.
            ShipSpecial special = ship.GetComponent<ShipSpecial>();
            if (special != null)
                special.SetTarget(ships.Count > 1 ? ships[(index + 1) % ships.Count] : null);

            var pilot = ship.GetComponent<ShipAiPilot>();
            if (pilot == null && ai) pilot = ship.gameObject.AddComponent<ShipAiPilot>();
            // A human-piloted ship without a pilot component needs no further setup.
            if (pilot == null) return;

            var reader = ship.GetComponent<ShipInputReader>();
            // Online, the input reader's state is decided at spawn and left alone here.
            if (reader != null && !SpaceVox.Net.NetAuthority.IsOnline) reader.enabled = !ai;

            pilot.SetDifficulty(aiDifficulty);
            pilot.SetTarget(ships.Count > 1 ? ships[(index + 1) % ships.Count] : null);
            // An existing pilot on a human seat stays attached but is switched off.
            pilot.enabled = ai;
        }

        private void HandleShipDestroyed(ShipVoxelBody ship)
        {
            if (State != MatchState.Running) return;
            OnShipEliminated?.Invoke(ship);

            // Several ships can be destroyed in one physics step, so the decision
            // waits for Update, which sees every destruction from the step.
            outcomePending = true;
        }

        private void ResolveOutcome()
        {
            if (State != MatchState.Running) return;
            if (SpaceVox.Net.NetAuthority.IsReplica) return;
            int alive = 0;
            int winner = -1;
            for (int i = 0; i < ships.Count; ++i)
            {
                // Winner ends as the highest-indexed survivor, which is only used when exactly one
                // is left.
                if (IsAlive(i)) { alive++; winner = i; }
            }
            // If everyone died in the same step the round is a draw.
            if (alive <= 1) EndMatch(alive == 1 ? winner : NoWinner);
        }

        private void ClearShips()
        {
            for (int i = 0; i < ships.Count; ++i)
                if (ships[i] != null) Destroy(ships[i].gameObject);
            ships.Clear();
        }

        /// <summary>
        /// Brings the UFO up for the new round, creating it once.
        /// </summary>
        private void StartUfo()
        {
            if (!alienUfo) return;
            if (ufo == null)
            {
                ufo = new GameObject("AlienUfo").AddComponent<AlienUfo>();
                ufo.transform.SetParent(transform, false);
                // The UFO keeps the list itself, so it sees each round's new ships without being
                // told again.
                ufo.SetShips(ships);
            }
            ufo.BeginRound();
        }

        private void SetState(MatchState next)
        {
            // Every state but Running ends the UFO, shields and drones, including Setup and
            // RoundOver.
            if (next != MatchState.Running && ufo != null) ufo.EndRound();
            // Shields and drones belong to the round that has just ended.
            if (next != MatchState.Running) EnergyShield.DeactivateAll();
            if (next != MatchState.Running) MiniDrone.ClearAll();
            State = next;
            OnStateChanged?.Invoke(next);
        }
    }
}

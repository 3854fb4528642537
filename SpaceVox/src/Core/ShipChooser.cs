using System;
using System.Collections.Generic;
using SpaceVox.Dynamics;
using SpaceVox.VoxelSystem;
using UnityEngine;

namespace SpaceVox.Core
{
    /// <summary>
    /// Owns everything before a match: the chooser screens, each side's loadout and budget, the ship
    /// assembly, the AI switches, and handing the finished setup to <see cref="MatchManager"/>.
    /// </summary>
    public class ShipChooser : MonoBehaviour
    {
        /// <summary>
        /// Skips setup and starts the match straight away. Static, so it is reset when play mode
        /// starts.
        /// </summary>
        public static bool SkipOnLoad;

        /// <summary>Skips the title screen and opens on the chooser.</summary>
        public static bool SkipTitle;

        /// <summary>Acts as if the scene had no lobby.</summary>
        public static bool SkipLobby;

        public const int DefaultSeed = 17;

        [SerializeField] private MatchManager match;

        [SerializeField] private ShipBudget budget = new ShipBudget();

        [SerializeField]
        private ShipArchetype[] defaultShips = { ShipArchetype.Lance, ShipArchetype.Manta };

        [Tooltip("Which players start with a computer pilot. Each can be switched on the chooser.")]
        [SerializeField]
        private bool[] aiByDefault = { false, true };

        private ShipBlueprint[] selections = Array.Empty<ShipBlueprint>();
        private BlueprintReport[] reports = Array.Empty<BlueprintReport>();
        private ShipArchetype[] randomClass = Array.Empty<ShipArchetype>();
        private int[] presetIndex = Array.Empty<int>();
        private bool[] randomAny = Array.Empty<bool>();
        private bool[] aiPilots = Array.Empty<bool>();
        private bool[] userPicked = Array.Empty<bool>();
        private bool[] customDesign = Array.Empty<bool>();

        private bool started;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            SkipOnLoad = false;
            SkipTitle = false;
            SkipLobby = false;
        }

        public ChooserScreen Screen { get; private set; }

        /// <summary>The assembly draft being edited, or -1 outside the assembly screen.</summary>
        public int EditingPlayer { get; private set; } = -1;

        public string StatusMessage { get; private set; } = string.Empty;

        /// <summary>Number of players this chooser sets up.</summary>
        public int PlayerCount => selections.Length;

        public ShipBudget Budget => budget;

        /// <summary>Per-player credits. Grows between sets; the chooser rebuilds from it after a set.</summary>
        private ShipBudget[] playerBudgets = Array.Empty<ShipBudget>();

        /// <summary>Switch to a start tier and refit the picks to its budgets.</summary>
        public void SetStartTier(StartTier tier)
        {
            if (match == null)
                match = MatchManager.Instance;
            if (match == null)
                return;

            if (!started)
                EnsureSelections();
            match.Progression.SetTier(tier);
            // Credits come from the progression, so budgets are rebuilt after SetTier and before
            // the refit reads them.
            RefreshBudgets();
            // Passing true lets untouched defaults re-roll against the new tier's credits.
            RefitSelections(true);
            for (int i = 0; i < setNotes.Length; i++)
                setNotes[i] = string.Empty;
            OnTierChanged?.Invoke();
        }

        public StartTier Tier => match != null ? match.Progression.Tier : StartTier.Open;

        public MatchProgression Progression => match != null ? match.Progression : null;

        public ShipBudget GetBudget(int player)
        {
            // Builds the budgets on first use so a caller before Start still gets per-player
            // credits.
            if (playerBudgets.Length == 0)
                RefreshBudgets();
            // An index outside the players falls back to the shared budget, not to a player's own
            // credits.
            return player >= 0 && player < playerBudgets.Length ? playerBudgets[player] : budget;
        }

        public event Action OnTierChanged;
        public event Action OnDifficultyChanged;

        /// <summary>One-line note about what the last completed set earned for a player.</summary>
        public string GetSetNote(int player) =>
            player >= 0 && player < setNotes.Length ? setNotes[player] : string.Empty;

        private string[] setNotes = Array.Empty<string>();

        public event Action OnSetCompleted;

        /// <summary>The assembly draft. Null until the assembly screen is first opened.</summary>
        public ShipAssembly Assembly => assembly;

        private ShipAssembly assembly;

        private ShipArmament[] armaments = Array.Empty<ShipArmament>();

        /// <summary>What a player's ship is armed with. Empty until the first selection runs.</summary>
        public ShipArmament GetArmament(int player) =>
            player >= 0 && player < armaments.Length ? armaments[player] : ShipArmament.Plain;

        public void SetArmament(int player, ShipArmament armament)
        {
            if (!started)
                EnsureSelections();
            if (player < 0 || player >= armaments.Length || armaments[player].Equals(armament))
                return;
            armaments[player] = armament;
            OnSelectionChanged?.Invoke(player);
        }

        public void CyclePrimary(int player, int step)
        {
            var a = GetArmament(player);
            int index = Array.IndexOf(Armaments.Primaries, a.primary);
            int count = Armaments.Primaries.Length;
            // Wraps the index in both directions: C# % keeps the sign of the left side, so adding
            // count and taking % again keeps a negative step in range. With 4 primaries, index 0
            // and step -1 give (-1 % 4 + 4) % 4 = 3. An unknown weapon has IndexOf -1, so step 1
            // lands on slot 0.
            a.primary = Armaments.Primaries[((index + step) % count + count) % count];
            SetArmament(player, a);
        }

        public void CycleSpecial(int player, int step)
        {
            var a = GetArmament(player);
            int index = Array.IndexOf(Armaments.Specials, a.special);
            int count = Armaments.Specials.Length;
            // Same two-sided wrap as the primary cycle. With 3 specials, index 2 and step 1 give
            // 0, and index 0 and step -1 give 2.
            a.special = Armaments.Specials[((index + step) % count + count) % count];
            SetArmament(player, a);
        }

        /// <summary>The shield a player's ship carries, read off its hull and primary weapon.</summary>
        public ShieldStats GetShield(int player) =>
            Armaments.ShieldFor(GetSelection(player), GetArmament(player).primary);

        public ShipBlueprint GetSelection(int player)
        =>
            player >= 0 && player < selections.Length ? selections[player] : null;

        public BlueprintReport GetReport(int player)
            => player >= 0 && player < reports.Length ? reports[player] : null;

        /// <summary>
        /// The chosen class preset's index into <see cref="ShipPresets.All"/>, or -1 when the
        /// pick was a random hull.
        /// </summary>
        public int GetPresetIndex(int player)
            => player >= 0 && player < presetIndex.Length ? presetIndex[player] : -1;

        /// <summary>
        /// The class a player's random rolls use when they are pinned to one class.
        /// </summary>
        public ShipArchetype GetRandomClass(int player)
            => player >= 0 && player < randomClass.Length ? randomClass[player] : ShipArchetype.Dart;

        /// <summary>
        /// Set a player's random-roll class. This pins the roll to that class until it is
        /// switched off.
        /// </summary>
        public void SetRandomClass(int player, ShipArchetype archetype)
        {
            if (player < 0 || player >= randomClass.Length)
                return;
            randomClass[player] = archetype;
            randomAny[player] = false;
        }

        /// <summary>Whether a player's rolls may pick any hull class.</summary>
        public bool IsRandomAny(int player) =>
            player >= 0 && player < randomAny.Length && randomAny[player];

        /// <summary>Switch a player's rolls between one pinned class and any hull class.</summary>
        public void SetRandomAny(int player, bool any)
        {
            if (!started)
                EnsureSelections();
            if (player >= 0 && player < randomAny.Length)
                randomAny[player] = any;
        }

        /// <summary>Randomize every player.</summary>
        public void RandomizeBoth()
        {
            for (int player = 0; player < PlayerCount; player++)
                Randomize(player);
        }

        /// <summary>The seed the last random roll used, for the chooser's record line.</summary>
        public int LastRandomSeed { get; private set; }

        /// <summary>The difficulty handed to the match's computer pilots.</summary>
        public AiDifficulty Difficulty { get; private set; } = AiDifficulty.Normal;

        public void SetDifficulty(AiDifficulty level)
        {
            if (Difficulty == level)
                return;
            Difficulty = level;
            if (match != null)
                match.AiDifficulty = level;
            OnDifficultyChanged?.Invoke();
        }

        public bool IsAi(int player) => player >= 0 && player < aiPilots.Length && aiPilots[player];

        public void SetAi(int player, bool ai)
        {
            if (!started)
                EnsureSelections();
            if (player < 0 || player >= aiPilots.Length || aiPilots[player] == ai)
                return;
            aiPilots[player] = ai;
            OnSelectionChanged?.Invoke(player);
        }

        public bool CanLaunch
        {
            get
            {
                if (match == null || reports.Length == 0)
                    return false;
                for (int i = 0; i < reports.Length; i++)
                {
                    // Every player must be legal. With no reports, launch is blocked.
                    if (!reports[i].IsLegal)
                        return false;
                }

                return true;
            }
        }

        /// <summary>Pick a class preset for a player.</summary>
        public void SelectPreset(int player, ShipArchetype archetype)
        {
            if (!SetSelection(player, ShipPresets.Create(archetype)))
                return;
            // Runs after SetSelection, which resets presetIndex to -1, so the preset slot
            // survives.
            presetIndex[player] = Array.IndexOf(ShipPresets.All, archetype);
            armaments[player] = Armaments.ForArchetype(archetype);
            OnSelectionChanged?.Invoke(player);
        }

        public void Randomize(int player)
        {
            RandomizeFromSeed(player, NextSeed());
        }

        public void RandomizeFromSeed(int player, int seed)
        {
            if (!started)
                EnsureSelections();
            if (player < 0 || player >= selections.Length)
                return;
            LastRandomSeed = seed;
            var limits = GetBudget(player);
            // randomAny picks between any-class and pinned-class generation. The armament below
            // has to follow the same choice.
            var blueprint = randomAny[player]
                ? ShipGenerator.GenerateAny(seed, limits)
                : ShipGenerator.GenerateVaried(randomClass[player], seed, limits);
            // SetSelection clears presetIndex and customDesign and marks the pick as the user's.
            // The callers then set class and armament afterwards.
            if (!SetSelection(player, blueprint))
                return;
            armaments[player] = Armaments.ForArchetype(
                randomAny[player] ? ShipGenerator.RollArchetype(seed) : randomClass[player]);
            OnSelectionChanged?.Invoke(player);
        }

        /// <summary>
        /// Reroll the open player's draft in place with a new seed.
        /// </summary>
        public void RandomizeAssembly(int player)
        {
            if (assembly == null)
                return;
            LastRandomSeed = NextSeed();
            assembly.RandomizeVaried(
                IsRandomAny(player), GetRandomClass(player), LastRandomSeed);
        }

        /// <summary>Randomize a chosen class with a fixed seed.</summary>
        public void Randomize(int player, ShipArchetype archetype, int seed)
        {
            if (!SetSelection(player, ShipGenerator.Generate(archetype, seed, GetBudget(player))))
                return;
            randomClass[player] = archetype;
            armaments[player] = Armaments.ForArchetype(archetype);
            OnSelectionChanged?.Invoke(player);
        }

        /// <summary>Take a blueprint built in the assembly as a side's pick.</summary>
        public void SelectCustom(int player, ShipBlueprint blueprint)
        {
            // The blueprint is cloned so later edits in the assembly do not change the stored
            // pick.
            if (blueprint == null || !SetSelection(player, blueprint.Clone()))
                return;
            // Set after SetSelection, which clears it. Custom designs are never regenerated by a
            // refit.
            customDesign[player] = true;
            OnSelectionChanged?.Invoke(player);
        }

        private System.Random seeds;

        public int NextSeed()
        {
            seeds ??= new System.Random();
            // Seeds stay in the range 0 to 999999.
            return seeds.Next(0, 1000000);
        }

        public void OpenAssembly(int player)
        {
            if (player < 0 || player >= selections.Length)
                return;
            EnsureAssembly();
            EditingPlayer = player;
            // The budget is set before loading so the draft is checked against this player's
            // credits.
            assembly.SetBudget(GetBudget(player));
            assembly.Load(selections[player]);
            StatusMessage = string.Empty;
            SetScreen(ChooserScreen.Assembly);
        }

        public void CloseAssembly()
        {
            if (Screen != ChooserScreen.Assembly)
                return;
            // EditingPlayer is cleared before the pick is committed, but the index is kept here to
            // pass along.
            int player = EditingPlayer;
            EditingPlayer = -1;
            SelectCustom(player, assembly.Blueprint);
            SetScreen(ChooserScreen.Chooser);
        }

        /// <summary>Where player designs are written.</summary>
        public string SaveFolder { get; set; }

        public string SaveDesign()
        {
            if (assembly == null)
                return null;
            try
            {
                var path = ShipLibrary.Save(assembly.Blueprint, SaveFolder);
                StatusMessage = $"Saved {System.IO.Path.GetFileName(path)}";
                return path;
            }
            catch (Exception e) when (e is System.IO.IOException
                                      || e is UnauthorizedAccessException)
            {
                StatusMessage = $"Could not save: {e.Message}";
                return null;
            }
        }

        public List<string> ListDesigns() => ShipLibrary.List(SaveFolder);

        public bool LoadDesign(string path)
        {
            EnsureAssembly();
            if (!ShipLibrary.TryLoad(path, out var blueprint))
            {
                StatusMessage = $"Could not load {System.IO.Path.GetFileName(path)}";
                return false;
            }
            assembly.Load(blueprint);
            StatusMessage = $"Loaded {blueprint.Name}";
            return true;
        }

        public bool Launch()
        {
            if (!CanLaunch)
                return false;
            match.AiDifficulty = Difficulty;
            for (int player = 0; player < selections.Length; player++)
            {
                // The match gets clones, so edits made in the chooser after launch do not reach
                // the running ships.
                match.SetLoadout(player, selections[player].Clone());
                match.SetArmament(player, armaments[player]);
                match.SetAiControlled(player, aiPilots[player]);
            }

            // The screen hides before OnLaunching and StartMatch, so listeners see the chooser
            // already closed.
            SetScreen(ChooserScreen.Hidden);
            OnLaunching?.Invoke();
            match.StartMatch();
            OnLaunched?.Invoke();
            return true;
        }

        public void Open()
        {
            if (match == null)
                return;
            match.ReturnToSetup();
            EditingPlayer = -1;
            SetScreen(ChooserScreen.Chooser);
        }

        private void Start()
        {
            if (match == null)
                match = MatchManager.Instance;
            if (match != null)
            {
                // Salvage is priced from the same budget the chooser uses.
                match.SalvagePrices = budget;
                match.OnSetCompleted += HandleSetCompleted;
            }
            EnsureSelections();
            // started is set only after EnsureSelections, so later calls skip the lazy setup.
            started = true;
            if (SkipOnLoad)
            {
                // Skipping setup still needs built selections, but only starts a match that is
                // still in setup.
                if (match != null && match.State == MatchState.Setup)
                    match.StartMatch();
                return;
            }

            if (match != null && match.State == MatchState.Setup)
                SetScreen(!SkipTitle && GetComponent<TitleSplashView>() != null
                    ? ChooserScreen.Title
                    : ChooserScreen.Chooser);
        }

        private void OnDestroy()
        {
            if (match != null)
                match.OnSetCompleted -= HandleSetCompleted;
        }

        /// <summary>
        /// After a set, refresh the budgets, note what each player earned and return to the chooser.
        /// </summary>
        private void HandleSetCompleted(int sets)
        {
            if (!started)
                EnsureSelections();
            // Budgets must be rebuilt before the loop, because the notes and the revalidation read
            // the credits the finished set just awarded.
            RefreshBudgets();
            var rules = match.Progression.Rules;
            // Loops over setNotes, which EnsureSelections sizes together with selections, reports
            // and playerBudgets, so every index used here is in range for all four arrays.
            for (int player = 0; player < setNotes.Length; player++)
            {
                int salvage = match.Progression.GetLastSalvage(player);
                setNotes[player] = $"Set {sets} done:  +{rules.creditsPerSet} credits, +{salvage} salvage  =  {match.Progression.GetCredits(player)} credits";
                // Revalidates the kept pick against the new credits without replacing it, so a
                // ship that no longer fits stays selected and shows up as not legal, which blocks
                // CanLaunch until the player changes it.
                BlueprintValidator.Validate(selections[player], playerBudgets[player], reports[player]);
                OnSelectionChanged?.Invoke(player);
            }

            EditingPlayer = -1;
            SetScreen(ChooserScreen.Chooser);
            OnSetCompleted?.Invoke();
        }

        /// <summary>Per-player budgets: shared caps, own credits.</summary>
        private void RefreshBudgets()
        {
            // Without a match the chooser assumes two players. EnsureSelections uses the same
            // fallback, so the arrays and budgets stay the same length.
            int count = match != null ? match.PlayerCount : 2;
            if (playerBudgets.Length != count)
                playerBudgets = new ShipBudget[count];
            for (int i = 0; i < count; i++)
            {
                // Each player gets their own copy so setting credits below leaves the shared caps
                // in budget unchanged.
                playerBudgets[i] = budget.Copy();
                // Without a match every player gets the shared budget's credits.
                playerBudgets[i].credits = match != null ? match.Progression.GetCredits(i) : budget.credits;
            }
        }

        /// <summary>A side starts on a class preset it can afford, else generates one that fits.</summary>
        private ShipBlueprint DefaultSelection(int player, out int presetSlot)
        {
            var preferred = defaultShips != null && defaultShips.Length > 0
                ? defaultShips[player % defaultShips.Length]
                : ShipPresets.All[player % ShipPresets.All.Length];
            randomClass[player] = preferred;
            armaments[player] = Armaments.ForArchetype(preferred);

            var preset = ShipPresets.Create(preferred);
            // The preset is kept only when it is legal under the player's own credits. Otherwise a
            // hull of the same class is generated to fit.
            if (BlueprintValidator.Validate(preset, GetBudget(player), reports[player]).IsLegal)
            {
                presetSlot = Array.IndexOf(ShipPresets.All, preferred);
                return preset;
            }

            presetSlot = -1;
            // A fixed seed per player makes the fallback ship the same on every run with the same
            // budget.
            return ShipGenerator.Generate(preferred, DefaultSeed + player, GetBudget(player));
        }

        /// <summary>
        /// A resized ruleset narrows what fits and a new tier changes what is owned, so keep the
        /// picks rather than resetting them and refit the ones now over a limit. The opening
        /// defaults re-roll when requested.
        /// </summary>
        private void RefitSelections(bool resetDefaults)
        {
            for (int i = 0; i < selections.Length; i++)
            {
                var limits = GetBudget(i);
                // Only a default the player never touched is swapped for a fresh default. A kept
                // pick is regenerated only when it is not a custom design and fails on credits,
                // voxel cap or span. Other failures leave it as it is.
                if (resetDefaults && !userPicked[i])
                {
                    selections[i] = DefaultSelection(i, out presetIndex[i]);
                }
                else if (resetDefaults && !customDesign[i] && !BlueprintValidator
                        .Validate(selections[i], limits, reports[i]).IsLegal
                    && (reports[i].Has(BlueprintIssue.OverCredits)
                        || reports[i].Has(BlueprintIssue.OverVoxelCap)
                        || reports[i].Has(BlueprintIssue.OverSpan)))
                {
                    // The replacement uses a new random seed, so a refit ship differs from one
                    // refit to the next. It keeps the pinned randomClass even when the rolls are
                    // set to any class.
                    selections[i] = ShipGenerator.Generate(
                        randomClass[i], NextSeed(), limits);
                    armaments[i] = Armaments.ForArchetype(randomClass[i]);
                    presetIndex[i] = -1;
                }
                // Runs for every player, including ones just replaced, so each report matches the
                // selection and budget it now has.
                BlueprintValidator.Validate(selections[i], limits, reports[i]);
                OnSelectionChanged?.Invoke(i);
            }
        }

        private void EnsureSelections()
        {
            int count = match != null ? match.PlayerCount : 2;
            // Returns early when the count is unchanged, so repeated calls keep existing picks. A
            // new count rebuilds every per-player array and drops all earlier picks.
            if (selections.Length == count)
                return;

            selections = new ShipBlueprint[count];
            reports = new BlueprintReport[count];
            randomClass = new ShipArchetype[count];
            presetIndex = new int[count];
            randomAny = new bool[count];
            aiPilots = new bool[count];
            userPicked = new bool[count];
            customDesign = new bool[count];
            setNotes = new string[count];
            armaments = new ShipArmament[count];
            // Budgets come before the loop because DefaultSelection and the validation read them.
            RefreshBudgets();
            for (int i = 0; i < count; i++)
            {
                aiPilots[i] = aiByDefault != null && i < aiByDefault.Length && aiByDefault[i];
                reports[i] = new BlueprintReport();
                // New players roll from any class until SetRandomClass pins one.
                randomAny[i] = true;
                setNotes[i] = string.Empty;
                // DefaultSelection also fills randomClass, armaments and the report, so those are
                // set before the validation below.
                selections[i] = DefaultSelection(i, out presetIndex[i]);
                BlueprintValidator.Validate(selections[i], GetBudget(i), reports[i]);
            }
        }

        /// <summary>Online seat, or -1 when playing offline.</summary>
        public int OnlineSeat { get; private set; } = -1;

        public bool IsOnline => OnlineSeat >= 0;

        /// <summary>Why the lobby is showing, carried to it by whatever sends it there.</summary>
        public string LobbyNotice { get; set; } = string.Empty;

        /// <summary>
        /// Whether this scene has a lobby at all. The lobby is built separately for online play
        /// (<see cref="LobbyView"/>), and a scene without one has nowhere to send a pilot.
        /// </summary>
        public bool HasLobby =>
            !SkipLobby && GetComponent<LobbyView>() != null;

        /// <summary>Leave the title screen for the lobby, or the Ship Yard when there is none.</summary>
        public void LeaveTitle()
        {
            if (Screen != ChooserScreen.Title)
                return;
            SetScreen(HasLobby ? ChooserScreen.Lobby : ChooserScreen.Chooser);
        }

        /// <summary>Leave the title or lobby for the Ship Yard.</summary>
        public void EnterShipYard()
        {
            if (Screen == ChooserScreen.Title || Screen == ChooserScreen.Lobby)
                SetScreen(ChooserScreen.Chooser);
        }

        /// <summary>Send the pilot to the lobby screen, whatever they were doing.</summary>
        public void ShowLobby(string notice)
        {
            IsSparring = false;
            LobbyNotice = notice ?? string.Empty;
            if (match != null && match.State != MatchState.Setup)
                match.ReturnToSetup();
            EditingPlayer = -1;
            SetScreen(ChooserScreen.Lobby);
        }

        /// <summary>Offline versus a computer pilot.</summary>
        public void StartVersusAi(AiDifficulty level)
        {
            OnlineSeat = -1;
            SetAi(0, false);
            // Player 1 is the computer pilot. These calls assume at least two players and do
            // nothing for a missing seat.
            SetAi(1, true);
            SetDifficulty(level);
            EnterShipYard();
        }

        /// <summary>
        /// Offline versus a computer pilot, launched straight away when both picks are legal.
        /// </summary>
        public void StartSparring(AiDifficulty level)
        {
            IsSparring = true;
            OnlineSeat = -1;
            SetAi(0, false);
            SetAi(1, true);
            SetDifficulty(level);
            EnterShipYard();
            // Sparring launches at once only when both picks are legal. Otherwise it stays in the
            // Ship Yard.
            if (CanLaunch)
                Launch();
        }

        /// <summary>This session is practice against a computer pilot.</summary>
        public bool IsSparring { get; private set; }

        /// <summary>Stop counting this session as practice.</summary>
        public void EndSparring() => IsSparring = false;

        /// <summary>
        /// Join an online match as a seat. Both players already share a match; this only decides which
        /// of them this client drives.
        /// </summary>
        public void BeginOnline(int seat)
        {
            if (!started)
                EnsureSelections();
            IsSparring = false;
            OnlineSeat = seat;
            SetAi(0, false);
            SetAi(1, false);
            EditingPlayer = -1;
            if (Screen != ChooserScreen.Chooser)
                SetScreen(ChooserScreen.Chooser);
            else
                OnScreenChanged?.Invoke();
        }

        /// <summary>Drop online play and return both sides to offline defaults.</summary>
        public void EndOnline()
        {
            OnlineSeat = -1;
            SetAi(0, false);
            // Player 1 goes back to its configured default pilot rather than always to a computer
            // one.
            SetAi(1, aiByDefault != null && aiByDefault.Length > 1 && aiByDefault[1]);
        }

        /// <summary>
        /// Take a pick that arrived from the network. It is validated against this client's
        /// budget, since the sender may be running a different one.
        /// </summary>
        public void ApplyRemote(int player, ShipBlueprint blueprint, ShipArmament armament)
        {
            if (!started)
                EnsureSelections();
            if (player < 0 || player >= selections.Length || blueprint == null)
                return;
            selections[player] = blueprint;
            armaments[player] = armament;
            presetIndex[player] = -1;
            userPicked[player] = true;
            // A remote pick is marked custom so a refit never replaces it with a local roll.
            customDesign[player] = true;
            BlueprintValidator.Validate(blueprint, GetBudget(player), reports[player]);
            OnSelectionChanged?.Invoke(player);
        }

        private void EnsureAssembly()
        {
            // The draft is built once. Later players get their budget through SetBudget in
            // OpenAssembly.
            assembly ??= new ShipAssembly(GetBudget(Mathf.Max(0, EditingPlayer)));
        }

        private bool SetSelection(int player, ShipBlueprint blueprint)
        {
            if (!started)
                EnsureSelections();
            if (player < 0 || player >= selections.Length)
                return false;
            selections[player] = blueprint;
            // Any new pick is treated as a user pick that is not from a preset and not custom.
            // Callers restore whichever of these apply.
            presetIndex[player] = -1;
            userPicked[player] = true;
            customDesign[player] = false;
            BlueprintValidator.Validate(blueprint, GetBudget(player), reports[player]);
            return true;
        }

        private void SetScreen(ChooserScreen next)
        {
            // Events fire only on a real screen change.
            if (Screen == next)
                return;
            Screen = next;
            OnScreenChanged?.Invoke();
        }

        public event Action OnScreenChanged;
        public event Action<int> OnSelectionChanged;
        public event Action OnLaunched;
        public event Action OnLaunching;
    }
}

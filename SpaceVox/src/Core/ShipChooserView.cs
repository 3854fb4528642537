/*
 * Draws the shipyard screens with Unity's immediate-mode GUI and passes pointer and keyboard input
 * to the ShipChooser on the same object. OnGUI acts only on repaint events and picks a view from
 * chooser.Screen: the pilot chooser with per-pilot panels, settings and a launch bar; the
 * block-by-block assembly grid; or, during a match, a pause menu or a faint pause hint. Clicks
 * reach the code through the PointerUi instance, which Update samples, while typed characters,
 * Escape and Backspace come from the current keyboard. Display strings are cached per pilot and
 * per assembly. They are rebuilt only after chooser events or ShipAssembly.OnChanged mark them
 * dirty.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using SpaceVox.Dynamics;
using SpaceVox.VoxelSystem;

namespace SpaceVox.Core
{
    [RequireComponent(typeof(ShipChooser))]
    public class ShipChooserView : MonoBehaviour
    {
        /// <summary>
        /// Multiplier on the player's hull tint in ColorFor. The default of 1.9 draws hull blocks
        /// brighter than the palette's base hull colour, and the inspector limits the value to 1–3.
        /// </summary>
        [SerializeField, Range(1f, 3f)] private float hullBrightness = 1.9f;

        /// <summary>
        /// Order of the blocks offered in the assembly palette. paletteLabels is built in the same
        /// order, so index i in both arrays always names the same type.
        /// </summary>
        private static readonly VoxelType[] Palette = { VoxelType.Shell, VoxelType.Crew, VoxelType.Core,
            VoxelType.Energy, VoxelType.Weapon, VoxelType.Thruster };
        /// <summary>
        /// Upper limit on the design name that HandleText enforces; Backspace in Update can shorten
        /// the name down to empty.
        /// </summary>
        private const int MaxNameLength = 24;
        /// <summary>
        /// RefreshDesignList keeps only the first five paths that ListDesigns returns, so any
        /// further saved designs do not appear in the Load list.
        /// </summary>
        private const int MaxListedDesigns = 5;
        /// <summary>
        /// Dropdown id for the class picker on the assembly screen. The chooser panels use the
        /// player index as their id, so this value keeps the two apart as long as there are fewer
        /// than 100 players.
        /// </summary>
        private const int AssemblyDropdownId = 100;
        /// <summary>
        /// Control hints indexed by player number. ControlsFor falls back to a generic line for any
        /// player past these two entries.
        /// </summary>
        private static readonly string[] ControlHints =
        {
            "W A D, Space | SPECIAL L-Shift/E/RMB | SHIELD S",
            "Arrows, R-Ctrl | SPECIAL R-Shift | SHIELD Down",
        };

        /// <summary>
        /// Most colours pass straight through to the shared PointerUi theme. The two grid colours
        /// are fixed values, built anew on each access.
        /// </summary>
        private Color backgroundColor { get { return ui.groundColor; } }
        private Color panelColor { get { return ui.panelColor; } }
        private Color gridColor { get { return new Color(0.03f, 0.04f, 0.1f); } }
        private Color gridLineColor { get { return new Color(0.12f, 0.16f, 0.34f); } }
        private Color goodColor { get { return ui.goodColor; } }
        private Color badColor { get { return ui.badColor; } }
        private Color warnColor { get { return ui.warnColor; } }

        /// <summary>
        /// One PointerUi holds the pointer state and the styles for every draw call here. Pointer
        /// exposes it so other components read the same instance.
        /// </summary>
        private readonly PointerUi ui = new PointerUi();
        /// <summary>
        /// Issue lines for the assembly readout, refilled by RebuildAssemblyText. designPaths and
        /// designNames below are parallel lists: entry i in each belongs to the same saved design.
        /// </summary>
        private readonly List<string> issueLines = new List<string>();
        private readonly List<string> designPaths = new List<string>();
        private readonly List<string> designNames = new List<string>();

        /// <summary>
        /// The per-player caches start empty, so the first EnsurePlayerText call sees a length
        /// mismatch and sizes them. Every array from here through shieldLines is indexed by player
        /// and rebuilt together.
        /// </summary>
        private string[] playerTitles = new string[0];
        private string[] assemblyTitles = new string[0];
        private string[] summaries = new string[0];
        private string[] statLines = new string[0];
        private string[] issueSummaries = new string[0];
        private string[] primaryNames = new string[0];
        private string[] primaryStats = new string[0];
        private string[] triggerLines = new string[0];
        private string[] specialNames = new string[0];
        private string[] specialStats = new string[0];
        private string[] shieldLines = new string[0];
        private string assemblyShieldLine = string.Empty;
        /// <summary>
        /// True for a player whose cached text must be rebuilt before the next draw.
        /// HandleSelectionChanged and the first sizing set it; RebuildSummary clears it.
        /// </summary>
        private bool[] summaryDirty = new bool[0];
        private string budgetLine = string.Empty;
        private string[] tierLabels = new string[0];
        private string creditsLine = string.Empty;
        /// <summary>
        /// Lines for the assembly screen, rebuilt together by RebuildAssemblyText whenever
        /// assemblyDirty is set.
        /// </summary>
        private string voxelsLine = string.Empty;
        private string powerLine = string.Empty;
        private string nameLine = string.Empty;
        /// <summary>
        /// Starts true so the first assembly draw builds its text even if no change event has fired
        /// yet.
        /// </summary>
        private bool assemblyDirty = true;

        private ShipChooser chooser;
        /// <summary>
        /// The assembly this view is subscribed to for OnChanged. It is tracked so the handler is
        /// removed from the same instance it was added to.
        /// </summary>
        private ShipAssembly watchedAssembly;
        /// <summary>
        /// The keyboard whose onTextInput feeds HandleText. Update replaces it whenever
        /// Keyboard.current is a different object.
        /// </summary>
        private Keyboard textSource;
        private string[] classNames;
        private string[] randomOptions;
        private string[] paletteLabels;
        private bool designListOpen;
        /// <summary>
        /// Drag-painting state for HandleGridInput: 0 is idle, 1 is placing and 2 is erasing.
        /// </summary>
        private int paintMode;
        /// <summary>
        /// While this is true during a match, OnGUI draws the pause menu instead of the match hint.
        /// </summary>
        private bool paused;
        /// <summary>
        /// Fetched lazily in PortraitSetFor; onlineSync below is fetched lazily by OnlineSync.
        /// </summary>
        private SidePanelHud portraitHud;
        private SpaceVox.Net.NetMatchSync onlineSync;

        public PointerUi Pointer { get { return ui; } }
        /// <summary>
        /// Square build grid, centred horizontally and placed 10% down the screen. Its side is the
        /// smaller of 80% of the screen height and 46% of the width. At 1920x1080 that is min(864,
        /// 883.2) = 864 pixels, at x = (1920 - 864) / 2 = 528 and y = 108. It is recomputed on
        /// every access, so it follows window resizes.
        /// </summary>
        public Rect GridRect
        {
            get
            {
                float size = Mathf.Min(Screen.height * 0.8f, Screen.width * 0.46f);
                return new Rect((Screen.width - size) * 0.5f, Screen.height * 0.10f, size, size);
            }
        }

        /// <summary>
        /// Maps a GUI-space point to a blueprint cell whose origin is the grid centre and whose y
        /// axis points up, the reverse of GUI y. With an 864-pixel grid, GridSpan 9 and HalfSpan 4,
        /// each cell is 96 pixels. A point 10 pixels right of and below the top-left corner is in
        /// column 0, row 0, which gives cell (-4, 4). Returns false with a default cell when there
        /// is no assembly or the point is outside the grid.
        /// </summary>
        public bool GuiToCell(Vector2 guiPosition, out Vector2Int cell)
        {
            cell = default;
            ShipAssembly assembly = chooser.Assembly;
            Rect grid = GridRect;
            if (assembly == null || !grid.Contains(guiPosition))
            {
                return false;
            }
            float cellSize = grid.width / assembly.GridSpan;
            cell = new Vector2Int(
                Mathf.FloorToInt((guiPosition.x - grid.x) / cellSize) - assembly.HalfSpan,
                assembly.HalfSpan - Mathf.FloorToInt((guiPosition.y - grid.y) / cellSize));
            // Rect.Contains includes the far edges, so a point exactly on the right or bottom
            // border floors to one column or row past the grid. InGrid rejects such cells.
            return assembly.InGrid(cell);
        }

        /// <summary>
        /// Inverse of GuiToCell: cell (x, y) starts at column x + HalfSpan and row HalfSpan - y.
        /// Unlike GuiToCell it does not check for a missing assembly, so callers use it only while
        /// an assembly exists.
        /// </summary>
        public Rect CellRect(Vector2Int cell)
        {
            ShipAssembly assembly = chooser.Assembly;
            Rect grid = GridRect;
            float cellSize = grid.width / assembly.GridSpan;
            return new Rect(grid.x + (cell.x + assembly.HalfSpan) * cellSize,
                grid.y + (assembly.HalfSpan - cell.y) * cellSize, cellSize, cellSize);
        }

        private void Awake()
        {
            // Builds the cached label arrays. classNames mirrors ShipPresets.All by index, and
            // randomOptions puts "Any" first so that dropdown entry i + 1 stands for preset i.
            // RandomOption and PickRandomOption rely on this mapping.
            chooser = GetComponent<ShipChooser>();
            classNames = new string[ShipPresets.All.Length];
            for (int i = 0; i < classNames.Length; i++)
            {
                classNames[i] = ShipPresets.All[i].ToString();
            }
            randomOptions = new string[classNames.Length + 1];
            randomOptions[0] = "Any";
            for (int i = 0; i < classNames.Length; i++)
            {
                randomOptions[i + 1] = classNames[i];
            }
        }

        private void OnEnable()
        {
            // Handlers are added here and removed in OnDisable, so a disable/enable cycle never
            // leaves two subscriptions.
            chooser.OnSelectionChanged += HandleSelectionChanged;
            chooser.OnScreenChanged += HandleScreenChanged;
        }
        private void OnDisable()
        {
            // Leaving pause here puts Time.timeScale back to 1 if the view is disabled while
            // paused.
            LeavePause();
            chooser.OnSelectionChanged -= HandleSelectionChanged;
            chooser.OnScreenChanged -= HandleScreenChanged;
            if (watchedAssembly != null)
            {
                watchedAssembly.OnChanged -= HandleAssemblyChanged;
            }
            watchedAssembly = null;
            // Passing null unhooks HandleText from the keyboard it was attached to.
            SetTextSource(null);
        }

        private void HandleSelectionChanged(int player)
        {
            // Selection events can arrive before EnsurePlayerText has sized summaryDirty, or for a
            // player outside its range. Such events are ignored, and a fresh sizing marks every
            // player dirty anyway.
            if (player >= 0 && player < summaryDirty.Length)
            {
                summaryDirty[player] = true;
            }
        }

        public bool IsPaused { get { return paused; } }
        /// <summary>
        /// Time freezes only in a local, non-sparring match. Online or in a sparring room the menu
        /// appears while the game keeps running.
        /// </summary>
        private void SetPaused(bool value)
        {
            paused = value;
            Time.timeScale = value && !chooser.IsOnline && !chooser.IsSparring ? 0f : 1f;
            ui.SuppressPress();
        }
        /// <summary>
        /// Ends a pause without touching pointer state. The guard makes it do nothing when the view
        /// is not paused, so calling it on every screen change or disable never overrides a
        /// timeScale that was set elsewhere.
        /// </summary>
        private void LeavePause()
        {
            if (!paused) { return; }
            paused = false;
            Time.timeScale = 1f;
        }

        /// <summary>
        /// Runs on every chooser screen switch. It clears pause, closes the design list, stops any
        /// drag painting and forces the assembly text to rebuild.
        /// </summary>
        private void HandleScreenChanged()
        {
            LeavePause();
            ui.SuppressPress();
            designListOpen = false;
            paintMode = 0;
            assemblyDirty = true;
            // The OnChanged subscription moves only when the assembly object itself changes, so an
            // assembly shown again keeps exactly one handler.
            if (!ReferenceEquals(chooser.Assembly, watchedAssembly))
            {
                if (watchedAssembly != null)
                {
                    watchedAssembly.OnChanged -= HandleAssemblyChanged;
                }
                watchedAssembly = chooser.Assembly;
                if (watchedAssembly != null)
                {
                    watchedAssembly.OnChanged += HandleAssemblyChanged;
                }
            }
        }
        /// <summary>
        /// Only marks the text stale. The rebuild happens lazily on the next draw or on the next
        /// read of AssemblyShieldLine.
        /// </summary>
        private void HandleAssemblyChanged() { assemblyDirty = true; }

        private void Update()
        {
            // Pointer sampling comes first so it still runs every frame when no keyboard is
            // present and the method returns early.
            ui.Sample();

            Keyboard keyboard = Keyboard.current;
            // Rebinds text input whenever Keyboard.current changes identity, including changes to
            // or from null.
            if (!ReferenceEquals(keyboard, textSource))
            {
                SetTextSource(keyboard);
            }
            if (keyboard == null)
            {
                return;
            }

            // Escape means different things on different screens. During a match it toggles pause,
            // and on the assembly screen it closes the grid. On the chooser screen this method
            // does nothing with it.
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                if (chooser.Screen == ChooserScreen.Hidden)
                {
                    LobbyView lobby = GetComponent<LobbyView>();
                    // While the game is not paused, a LobbyView on this object gets the first
                    // claim on Escape. If ProceedIfChallenger returns true, the key is used up and
                    // no pause happens. Once paused, Escape always resumes.
                    if (!paused && lobby != null && lobby.ProceedIfChallenger())
                    {
                        return;
                    }
                    SetPaused(!paused);
                }
                else if (chooser.Screen == ChooserScreen.Assembly)
                {
                    chooser.CloseAssembly();
                }
            }
            else if (chooser.Screen == ChooserScreen.Assembly && keyboard.backspaceKey.wasPressedThisFrame)
            {
                // Backspace removes one character per press through Rename. An empty name is left
                // as it is.
                string name = chooser.Assembly.Blueprint.Name;
                if (name.Length > 0)
                {
                    chooser.Assembly.Rename(name.Substring(0, name.Length - 1));
                }
            }
        }

        private void SetTextSource(Keyboard keyboard)
        {
            if (textSource != null)
            {
                textSource.onTextInput -= HandleText;
            }
            textSource = keyboard;
            if (textSource != null)
            {
                textSource.onTextInput += HandleText;
            }
        }

        /// <summary>
        /// Receives each typed character from the keyboard's onTextInput. Characters are ignored
        /// outside the assembly screen. Only letters, digits, space, hyphen and underscore are
        /// accepted, and characters past MaxNameLength are dropped rather than replacing earlier
        /// ones.
        /// </summary>
        private void HandleText(char character)
        {
            if (chooser.Screen != ChooserScreen.Assembly)
            {
                return;
            }
            if (!char.IsLetterOrDigit(character) && character != ' ' && character != '-' && character != '_')
            {
                return;
            }
            string name = chooser.Assembly.Blueprint.Name;
            if (name.Length < MaxNameLength)
            {
                chooser.Assembly.Rename(name + character);
            }
        }

        /// <summary>
        /// Only repaint events draw; layout and input events are skipped because PointerUi samples
        /// input on its own. A GUI.depth of -100 draws this view above any GUI script with a higher
        /// depth.
        /// </summary>
        private void OnGUI()
        {
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }
            GUI.depth = -100;
            // BeginFrame and EndFrame bracket every draw call of the frame. An early return inside
            // a draw method still reaches EndFrame here.
            ui.BeginFrame();

            if (chooser.Screen == ChooserScreen.Chooser)
            {
                DrawChooser();
            }
            else if (chooser.Screen == ChooserScreen.Assembly)
            {
                DrawAssembly();
            }
            else if (chooser.Screen == ChooserScreen.Hidden)
            {
                if (paused) { DrawPause(); } else { DrawMatchHint(); }
            }

            ui.EndFrame();
        }

        /// <summary>
        /// Shown during an unpaused match: a hint at 45% opacity in the bottom-left corner.
        /// </summary>
        private void DrawMatchHint()
        {
            float unit = ui.Unit;
            Color saved = GUI.contentColor;
            GUI.contentColor = new Color(1f, 1f, 1f, 0.45f);
            GUI.Label(new Rect(unit, Screen.height - unit * 4f, unit * 40f, unit * 3f), "Esc: pause", ui.Small);
            GUI.contentColor = saved;
        }

        /// <summary>
        /// Covers the screen with a dimmed overlay. The title is drawn twice, first offset in the
        /// shadow colour and then in the accent colour, and three buttons are stacked 2 units apart
        /// below it.
        /// </summary>
        private void DrawPause()
        {
            float unit = ui.Unit;
            float width = Screen.width;
            float height = Screen.height;

            PointerUi.Fill(new Rect(0, 0, width, height), new Color(0f, 0.02f, 0.08f, 0.72f));

            Color saved = GUI.contentColor;
            GUI.contentColor = ui.shadowColor;
            GUI.Label(new Rect(unit * 0.35f, height * 0.2f + unit * 0.35f, width, unit * 6.5f), "PAUSED", ui.Title);
            GUI.contentColor = ui.accentColor;
            GUI.Label(new Rect(0, height * 0.2f, width, unit * 6.5f), "PAUSED", ui.Title);
            GUI.contentColor = saved;

            float buttonWidth = unit * 40f;
            float buttonHeight = unit * 6f;
            float bx = (width - buttonWidth) * 0.5f;
            float by = height * 0.2f + unit * 10f;

            // Resume goes through SetPaused, so timeScale returns to 1.
            if (ui.BigButton(new Rect(bx, by, buttonWidth, buttonHeight), "RESUME", ui.goodColor, true, "Back to the duel. Esc also resumes.")) { SetPaused(false); }
            // The label, hint and action of the second button depend on the kind of match. An
            // online match is left through the session; a sparring room is closed and the lobby is
            // shown; a local duel reopens the chooser. If NetSession.Instance is null, both
            // network cases fall through to chooser.Open().
            if (ui.BigButton(new Rect(bx, by + buttonHeight + unit * 2f, buttonWidth, buttonHeight),
                    chooser.IsOnline ? "LEAVE MATCH" : chooser.IsSparring ? "CLOSE ROOM AND LEAVE" : "RETURN TO SHIPYARD",
                    ui.frameColor, true,
                    chooser.IsOnline ? "Disconnect and go back to the lobby."
                        : chooser.IsSparring ? "Close your open room and go back to the lobby."
                        : "Leave the duel and go back to the Shipyard."))
            {
                LeavePause();
                if (chooser.IsOnline && Net.NetSession.Instance != null)
                {
                    Net.NetSession.Instance.Leave("YOU LEFT THE MATCH.", true);
                }
                else if (chooser.IsSparring && Net.NetSession.Instance != null)
                {
                    Net.NetSession.Instance.Leave("ROOM CLOSED.", false);
                    chooser.ShowLobby("ROOM CLOSED.");
                }
                else
                {
                    chooser.Open();
                }
                // Returning right after the screen change skips the quit button and the hint for
                // the rest of this frame.
                return;
            }
            if (ui.BigButton(new Rect(bx, by + (buttonHeight + unit * 2f) * 2f, buttonWidth, buttonHeight), GameQuit.Label, ui.badColor, true, "Close StarVox. Alt+F4 also works.")) { GameQuit.Request(); }

            // PointerUi's current hint text is shown centred below the buttons.
            Tinted(new Rect(0f, by + (buttonHeight + unit * 2f) * 3f, width, unit * 3f), ui.Hint, ui.Centered, ui.textColor);
        }

        /// <summary>
        /// Sizes every per-player cache to chooser.PlayerCount, using the length of summaries as
        /// the marker, and returns at once when the size already matches. A resize drops all old
        /// text, sets the fixed titles and marks every player dirty. budgetLine and paletteLabels
        /// are computed only here, so they reflect chooser.Budget as it was at the last resize.
        /// </summary>
        private void EnsurePlayerText()
        {
            int players = chooser.PlayerCount;
            if (summaries.Length == players)
            {
                return;
            }
            playerTitles = new string[players];
            assemblyTitles = new string[players];
            summaries = new string[players];
            statLines = new string[players];
            issueSummaries = new string[players];
            primaryNames = new string[players];
            primaryStats = new string[players];
            triggerLines = new string[players];
            specialNames = new string[players];
            specialStats = new string[players];
            shieldLines = new string[players];
            summaryDirty = new bool[players];
            for (int i = 0; i < players; i++)
            {
                playerTitles[i] = "PILOT " + (i + 1);
                assemblyTitles[i] = "BUILD A SHIP  -  PILOT " + (i + 1);
                summaryDirty[i] = true;
            }
            ShipBudget budget = chooser.Budget;
            budgetLine = "EACH SHIP: UP TO " + budget.maxVoxels + " BLOCKS";

            paletteLabels = new string[Palette.Length];
            for (int i = 0; i < Palette.Length; i++)
            {
                int cost = budget.CostOf(Palette[i]);
                // A zero cost shows "free". A cost of 12 gives "   12", and Core also gets
                // "(exactly 1)" appended.
                string costText = cost > 0 ? "   " + cost : "   free";
                string name = VoxelTypeDefaults.DisplayName(Palette[i]);
                paletteLabels[i] = name + costText + (Palette[i] == VoxelType.Core ? "  (exactly 1)" : string.Empty);
            }
        }

        /// <summary>
        /// Rebuilds every cached line for one pilot from the chooser's report, armament and shield,
        /// clearing the dirty flag first. POWER shows powerRatio as a rounded percentage, so 0.756
        /// becomes 76%.
        /// </summary>
        private void RebuildSummary(int player)
        {
            summaryDirty[player] = false;
            BlueprintReport report = chooser.GetReport(player);
            summaries[player] = "CREDITS " + report.cost + " / " + chooser.GetBudget(player).credits
                + "   LEFT " + report.creditsRemaining;
            statLines[player] = "CREW " + report.crewCount + "  ENERGY " + report.energyCount
                + "  BLOCKS " + report.voxelCount + "  POWER " + Mathf.RoundToInt(report.powerRatio * 100f) + "%";

            ShipArmament armament = chooser.GetArmament(player);
            PrimaryStats primary = Armaments.Primary(armament.primary);
            SpecialStats special = Armaments.Special(armament.special);
            primaryNames[player] = primary.name.ToUpperInvariant();
            primaryStats[player] = PrimaryLine(primary);
            triggerLines[player] = TriggerLine(armament.primary);
            specialNames[player] = special.name.ToUpperInvariant();
            specialStats[player] = SpecialLine(special);
            shieldLines[player] = ShieldLine(chooser.GetShield(player));

            if (report.IsLegal)
            {
                issueSummaries[player] = "READY TO FIGHT";
                return;
            }
            // For an illegal ship, only the first issue in AllIssues order is described and the
            // rest are counted. With three issues the line is the first issue's text plus "  (+2
            // more)".
            string first = string.Empty;
            int others = 0;
            foreach (BlueprintIssue issue in BlueprintValidator.AllIssues)
            {
                if (report.Has(issue))
                {
                    if (first.Length == 0)
                    {
                        first = BlueprintValidator.Describe(issue, report);
                    }
                    else
                    {
                        others++;
                    }
                }
            }
            issueSummaries[player] = others > 0 ? first + "  (+" + others + " more)" : first;
        }

        /// <summary>Short stat lines the chooser prints for an armament.</summary>
        public static string PrimaryLine(PrimaryStats stats)
        {
            // Optional parts appear only when they apply: the bolt count when above 1, BURST when
            // shrapnel is positive, and NEEDS when more than one gun block is required. RATE is
            // the reciprocal of the cooldown, so a cooldown of 0.5 reads "RATE x2.0". A damage of
            // 1.25 reads "DMG x1.25".
            return "DMG x" + stats.damage.ToString("0.00") + (stats.bolts > 1 ? " x" + stats.bolts : string.Empty)
                + "  RATE x" + (1f / stats.cooldown).ToString("0.0") + "  SPEED x" + stats.speed.ToString("0.0")
                + (stats.shrapnel > 0 ? "  BURST " + stats.shrapnel : string.Empty)
                + (stats.minBlocks > 1 ? "  NEEDS " + stats.minBlocks + " GUN BLOCKS" : string.Empty);
        }
        public static string TriggerLine(PrimaryWeapon weapon) { return "FIRE: " + Armaments.TriggerHint(weapon); }
        public static string SpecialLine(SpecialStats stats)
        {
            // A cooldown of zero or less stands for an empty special slot and gets a fixed line
            // instead of stats.
            if (stats.cooldown <= 0f)
            {
                return "NOTHING ON THE SECOND TRIGGER";
            }
            // The "0.#" format drops a trailing zero, so a cooldown of 4 prints "4s" and 2.5
            // prints "2.5s". DMG appears only for positive damage.
            return "COOLDOWN " + stats.cooldown.ToString("0.#") + "s  ENERGY " + stats.energyCost
                + (stats.damage > 0f ? "  DMG " + stats.damage.ToString("0.#") : string.Empty)
                + "  RANGE " + stats.range.ToString("0");
        }
        public static string ShieldLine(ShieldStats stats)
        {
            // Duration and recharge always show one decimal place, so a duration of 3 prints
            // "3.0s". Capacity shows at most one decimal place.
            return "SHIELD " + stats.rating + "  SOAKS " + stats.capacity.ToString("0.#") + "  UP "
                + stats.duration.ToString("0.0") + "s  RECHARGE " + stats.cooldown.ToString("0.0") + "s  ENERGY "
                + stats.energyCost;
        }

        /// <summary>Shield line for one pilot's ship, for views that keep no row per pilot.</summary>
        public string GetShieldLine(int player)
        {
            // Sizing first lets this work even before the chooser screen has drawn. The player
            // index must still be below PlayerCount.
            EnsurePlayerText();
            if (summaryDirty[player])
            {
                RebuildSummary(player);
            }
            return shieldLines[player];
        }

        /// <summary>Shield line for the ship being built, at its rolled rating.</summary>
        public string AssemblyShieldLine
        {
            get
            {
                // Reading this property rebuilds all the assembly text when it is stale, so
                // chooser.Assembly must be set.
                if (assemblyDirty)
                {
                    RebuildAssemblyText();
                }
                return assemblyShieldLine;
            }
        }

        /// <summary>
        /// Builds the assembly readout strings, and nameLine gets an underscore after the name. The
        /// systems count adds thruster and weapon systems: with 3 Energy, 4 thruster systems and 2
        /// weapon systems, and a powerRatio of 0.5, the line reads "POWER  50%  (3 Energy for 6
        /// systems)".
        /// </summary>
        private void RebuildAssemblyText()
        {
            assemblyDirty = false;
            ShipAssembly assembly = chooser.Assembly;
            BlueprintReport report = assembly.Report;
            ShipBudget budget = assembly.Budget;
            nameLine = assembly.Blueprint.Name + "_";
            creditsLine = "CREDITS LEFT  " + report.creditsRemaining + " / " + budget.credits;
            voxelsLine = "BLOCKS  " + report.voxelCount + " / " + budget.maxVoxels;
            int systems = report.thrusterSystems + report.weaponSystems;
            powerLine = "POWER  " + Mathf.RoundToInt(report.powerRatio * 100f) + "%  ("
                + report.energyCount + " Energy for " + systems + " systems)";
            // An EditingPlayer below zero is raised to 0, so the shield line then uses pilot 1's
            // primary weapon.
            int editing = Mathf.Max(0, chooser.EditingPlayer);
            // The shield comes from the blueprint under construction and the editing pilot's
            // primary weapon. It is recomputed each time the assembly text is marked dirty.
            assemblyShieldLine = ShieldLine(Armaments.ShieldFor(assembly.Blueprint, chooser.GetArmament(editing).primary));

            // issueLines use the Describe overload without the report, unlike the pilot summaries,
            // which pass it.
            issueLines.Clear();
            foreach (BlueprintIssue issue in BlueprintValidator.AllIssues)
            {
                if (report.Has(issue))
                {
                    issueLines.Add(BlueprintValidator.Describe(issue));
                }
            }
        }

        /// <summary>
        /// Takes a snapshot of the saved designs; it runs only when the Load list opens. A file
        /// named Heavy_Lancer, with any extension, is listed as "Heavy Lancer".
        /// </summary>
        private void RefreshDesignList()
        {
            designPaths.Clear();
            designNames.Clear();
            List<string> all = chooser.ListDesigns();
            for (int i = 0; i < all.Count && i < MaxListedDesigns; i++)
            {
                designPaths.Add(all[i]);
                designNames.Add(System.IO.Path.GetFileNameWithoutExtension(all[i]).Replace('_', ' '));
            }
        }

        /// <summary>
        /// Draws the chooser: background, scanlines, a shadowed title and the quit button. Below
        /// them it draws one panel per pilot in the left 64% of the panel band, a settings or
        /// online panel on the right, and the launch bar at the bottom.
        /// </summary>
        private void DrawChooser()
        {
            EnsurePlayerText();
            float unit = ui.Unit;
            float width = Screen.width;
            float height = Screen.height;
            PointerUi.Fill(new Rect(0, 0, width, height), backgroundColor);
            DrawScanlines(height, width);

            Color saved = GUI.contentColor;
            GUI.contentColor = ui.shadowColor;
            GUI.Label(new Rect(unit * 0.35f, unit * 1.35f, width, unit * 6.5f), "SHIPYARD", ui.Title);
            GUI.contentColor = ui.accentColor;
            GUI.Label(new Rect(0f, unit * 1f, width, unit * 6.5f), "SHIPYARD", ui.Title);
            GUI.contentColor = saved;
            Tinted(new Rect(0f, unit * 7.4f, width, unit * 2.6f), "PICK A SHIP FOR EACH PILOT, SET THE MATCH, THEN LAUNCH", ui.Centered, ui.dimTextColor);
            if (ui.Button(new Rect(width - unit * 25f, unit * 1.5f, unit * 22f, unit * 5f), GameQuit.Label, true, false, "Close StarVox. Alt+F4 also works.")) { GameQuit.Request(); }

            float marginX = width * 0.03f;
            float gap = width * 0.015f;
            float panelTop = unit * 11f;
            float panelBottom = height - unit * 16.5f;
            float panelHeight = panelBottom - panelTop - unit * 3.2f;
            // Example at 1920 pixels wide: the margin is 57.6 and the gap 28.8, so panelsWide =
            // 1920 - 115.2 - 28.8 = 1776 and the pilot slots take 1136.64. Two pilots each get
            // (1136.64 - 28.8) / 2 = 553.92 pixels.
            float panelsWide = width - marginX * 2f - gap;
            float slotWidth = panelsWide * 0.64f;
            int players = chooser.PlayerCount;
            // Max(1, players) keeps the division defined when PlayerCount is zero.
            float playerWidth = (slotWidth - gap * (players - 1)) / Mathf.Max(1, players);
            for (int player = 0; player < players; player++)
            {
                Rect slot = new Rect(marginX + player * (playerWidth + gap), panelTop, playerWidth, panelHeight);
                // In an online match only the local seat gets the editable panel; the other seat
                // is drawn read-only.
                if (chooser.IsOnline && player != chooser.OnlineSeat)
                {
                    DrawRemotePanel(player, slot);
                }
                else
                {
                    DrawPlayerPanel(player, slot);
                }
            }
            // The settings slot takes the width left over after the pilot slots and one gap.
            Rect settings = new Rect(marginX + slotWidth + gap, panelTop, width - marginX * 2f - slotWidth - gap, panelHeight);
            if (chooser.IsOnline)
            {
                DrawOnlinePanel(settings);
            }
            else
            {
                DrawSettingsPanel(settings);
            }

            // The bar runs from panelBottom down to 2 units above the bottom of the screen.
            DrawBottomBar(new Rect(marginX, panelBottom, width - marginX * 2f, height - panelBottom - unit * 2f));
        }

        /// <summary>
        /// Draws dark horizontal bands at least 4 pixels apart. Each band is 30% of the step but
        /// never thinner than 1 pixel.
        /// </summary>
        private void DrawScanlines(float height, float width)
        {
            float step = Mathf.Max(4f, ui.Unit * 0.7f);
            Color line = new Color(0f, 0f, 0f, 0.18f);
            for (float y = 0f; y < height; y += step)
            {
                PointerUi.Fill(new Rect(0f, y, width, Mathf.Max(1f, step * 0.3f)), line);
            }
        }

        /// <summary>A tier's short button label: "OPEN 8K" or "T1 500" (numbers match ProgressionRules).</summary>
        public static string TierLabel(StartTier tier, ProgressionRules rules)
        {
            // The Open tier shows thousands with a K only when the amount divides evenly, so 12000
            // reads "OPEN 12K" and 2500 reads "OPEN 2500". Other tiers are numbered from the enum
            // value plus one, so a tier with value 1 reads "T2" followed by its credits.
            int credits = rules.CreditsFor(tier);
            if (tier == StartTier.Open)
            {
                return "OPEN " + (credits % 1000 == 0 ? (credits / 1000) + "K" : credits.ToString());
            }
            return "T" + ((int)tier + 1) + " " + credits;
        }

        /// <summary>
        /// Lays the panel out from top to bottom with a running y: start tier buttons, then the
        /// budget and progress lines, then AI difficulty, then one human/computer row per pilot.
        /// </summary>
        private void DrawSettingsPanel(Rect panel)
        {
            float unit = ui.Unit;
            ui.Panel(panel, "MATCH SETTINGS");
            float margin = unit * 1.6f;
            float x = panel.x + margin;
            float inner = panel.width - margin * 2f;
            float y = panel.y + unit * 5.2f;

            Tinted(new Rect(x, y, inner, unit * 3f), "START TIER", ui.Bold, ui.accentColor);
            y += unit * 3.4f;
            // When there is no progression object, a default ProgressionRules supplies the credit
            // numbers.
            ProgressionRules rules = chooser.Progression != null ? chooser.Progression.Rules : new ProgressionRules();
            // The tier buttons come from casting 0 to count-1 to StartTier, so this loop relies on
            // the enum's values running consecutively from zero.
            int tierCount = System.Enum.GetValues(typeof(StartTier)).Length;
            float tierGap = unit * 0.8f;
            float tierWidth = (inner - tierGap * (tierCount - 1)) / tierCount;
            // Labels are cached and rebuilt only when the tier count changes,
            // rather than joined every repaint.
            if (tierLabels.Length != tierCount)
            {
                tierLabels = new string[tierCount];
                for (int i = 0; i < tierCount; i++)
                {
                    tierLabels[i] = TierLabel((StartTier)i, rules);
                }
            }
            for (int tier = 0; tier < tierCount; tier++)
            {
                // The detail text is rebuilt on every repaint, unlike the cached labels. Tier1 and
                // Open each get one extra sentence.
                string detail = ((StartTier)tier == StartTier.Open ? "Open" : "Tier " + (tier + 1)) + ": every ship starts with "
                    + rules.CreditsFor((StartTier)tier) + " credits. Picking a tier restarts the game."
                    + ((StartTier)tier == StartTier.Tier1 ? " Small ships first; grow them with salvage." : string.Empty)
                    + ((StartTier)tier == StartTier.Open ? " Plenty to build and test anything." : string.Empty);
                // The button whose index equals the chooser's current tier is drawn as selected.
                if (ui.Button(new Rect(x + tier * (tierWidth + tierGap), y, tierWidth, unit * 4.6f),
                        tierLabels[tier], true, (int)chooser.Tier == tier, detail))
                {
                    chooser.SetStartTier((StartTier)tier);
                }
            }
            y += unit * 5.4f;
            Tinted(new Rect(x, y, inner, unit * 2.6f), budgetLine, ui.Small, ui.dimTextColor);
            y += unit * 2.7f;
            string setLine = SetProgressLine(rules);
            Tinted(new Rect(x, y, inner, unit * 4.4f), setLine, ui.Small, ui.dimTextColor);
            y += unit * 4.8f;

            Tinted(new Rect(x, y, inner, unit * 3f), "AI DIFFICULTY", ui.Bold, ui.accentColor);
            y += unit * 3.4f;
            // Button index i is cast straight to AiDifficulty and compared with it, so this order
            // must match the order of that enum.
            string[] difficulties = { "EASY", "NORMAL", "HARD" };
            string[] hints =
            {
                "Easy: the computer misses a lot and fires in slow bursts.",
                "Normal: a fair fight. Some scatter, steady bursts.",
                "Hard: tight aim and a fast trigger.",
            };
            float diffGap = unit * 0.8f;
            float diffWidth = (inner - diffGap * 2f) / 3f;
            for (int i = 0; i < difficulties.Length; i++)
            {
                if (ui.Button(new Rect(x + i * (diffWidth + diffGap), y, diffWidth, unit * 4.6f),
                        difficulties[i], true, (int)chooser.Difficulty == i, hints[i]))
                {
                    chooser.SetDifficulty((AiDifficulty)i);
                }
            }
            y += unit * 6.2f;

            Tinted(new Rect(x, y, inner, unit * 3f), "PILOTS", ui.Bold, ui.accentColor);
            y += unit * 3.4f;
            for (int player = 0; player < chooser.PlayerCount; player++)
            {
                bool ai = chooser.IsAi(player);
                // The trim alpha is forced to 1 so the swatch is opaque, whatever the alpha of the
                // palette colour.
                Color trim = VoxelPalette.TrimForPlayer(player);
                trim.a = 1f;
                PointerUi.Fill(new Rect(x, y + unit * 0.8f, unit * 2.2f, unit * 2.2f), trim);
                Tinted(new Rect(x + unit * 3f, y, unit * 6f, unit * 3.8f), "P" + (player + 1), ui.Bold, ui.textColor);
                // The two toggles share the space to the right of the 9.5-unit label column
                // equally, with a 0.8-unit gap between them.
                float toggleWidth = (inner - unit * 9.5f - unit * 0.8f) * 0.5f;
                float toggleX = x + unit * 9.5f;
                if (ui.Button(new Rect(toggleX, y, toggleWidth, unit * 3.8f), "HUMAN", true, !ai,
                        "Player " + (player + 1) + " flies with the keyboard: " + ControlsFor(player) + "."))
                {
                    chooser.SetAi(player, false);
                }
                if (ui.Button(new Rect(toggleX + toggleWidth + unit * 0.8f, y, toggleWidth, unit * 3.8f), "COMPUTER", true, ai,
                        "The computer flies this ship at the difficulty above."))
                {
                    chooser.SetAi(player, true);
                }
                y += unit * 4f;
                Tinted(new Rect(x + unit * 3f, y, inner - unit * 3f, unit * 2.6f),
                    ai ? "Flown by the computer" : ControlsFor(player), ui.Small, ui.dimTextColor);
                y += unit * 3.6f;
            }
        }

        private static string ControlsFor(int player)
        {
            return player < ControlHints.Length ? ControlHints[player] : "Player " + (player + 1) + " keys";
        }

        /// <summary>
        /// Returns an empty string when there is no progression. Once any round or set has been
        /// played, the current position is put in front of the rule text, with the round capped at
        /// roundsPerSet. With 1 set done, 3 rounds played in the set and 3 rounds per set, it reads
        /// "SET 2, ROUND 3 OF 3".
        /// </summary>
        private string SetProgressLine(ProgressionRules rules)
        {
            MatchProgression progression = chooser.Progression;
            if (progression == null)
            {
                return string.Empty;
            }
            string rule = "After every " + rules.roundsPerSet + " rounds you return here: +"
                + rules.creditsPerSet + " credits and the value of the cubes you scooped (up to "
                + rules.maxCredits + ").";
            if (progression.SetsCompleted > 0 || progression.RoundsInSet > 0)
            {
                return "SET " + (progression.SetsCompleted + 1) + ", ROUND "
                    + Mathf.Min(progression.RoundsInSet + 1, rules.roundsPerSet) + " OF " + rules.roundsPerSet
                    + ".  " + rule;
            }
            return rule;
        }

        /// <summary>
        /// The status line above the bar shows PointerUi's hint if there is one. Otherwise it shows
        /// the first blocking issue in the bad colour, or a ready message in green. Offline, the
        /// bar then holds Randomize for both pilots and a Launch button; while CanLaunch is false
        /// that button is disabled and carries the blocker as its hint.
        /// </summary>
        private void DrawBottomBar(Rect bar)
        {
            float unit = ui.Unit;
            float gap = unit * 2f;
            bool launchable = chooser.CanLaunch;

            string reasonText = ui.Hint;
            Color reasonColor = ui.textColor;
            if (reasonText.Length == 0)
            {
                string blocker = FirstBlocker();
                if (blocker.Length > 0)
                {
                    reasonText = blocker;
                    reasonColor = ui.badColor;
                }
                else
                {
                    reasonText = "Both ships are ready. LAUNCH DUEL starts the fight. Esc returns here.";
                    reasonColor = ui.goodColor;
                }
            }
            // The status line sits just above the bar, in the space between the panels and the
            // bar.
            Tinted(new Rect(bar.x, bar.y - unit * 3.2f, bar.width, unit * 3f), reasonText, ui.Centered, reasonColor);

            float sideWidth = bar.width * 0.36f;
            if (chooser.IsOnline)
            {
                DrawOnlineBottomBar(bar, sideWidth, gap);
                return;
            }
            if (ui.BigButton(new Rect(bar.x, bar.y, sideWidth, bar.height), "RANDOMIZE", ui.frameColor, true,
                    "Rolls a brand new ship for both pilots from scratch, within their credits. Use the buttons on each ship to roll one pilot."))
            {
                chooser.RandomizeBoth();
            }
            if (ui.BigButton(new Rect(bar.x + sideWidth + gap, bar.y, bar.width - sideWidth - gap, bar.height),
                    "LAUNCH DUEL", launchable ? ui.goodColor : ui.disabledColor, launchable,
                    launchable ? "Start the duel." : FirstBlocker()))
            {
                chooser.Launch();
            }
        }

        /// <summary>Online has no Launch (the host starts the duel when both are ready) and two lobbies, so:
        /// RANDOMIZE rolls only your own ship, and your button toggles your READY state.</summary>
        private void DrawOnlineBottomBar(Rect bar, float randomWidth, float gap)
        {
            Net.NetMatchSync sync = OnlineSync;
            int seat = chooser.OnlineSeat;
            // Legality here comes only from your own seat's report, so the opponent's ship has no
            // effect on your READY button.
            bool legal = chooser.GetReport(seat).IsLegal;
            bool ready = sync != null && sync.LocalReady;

            // Randomize is locked while you are marked ready.
            if (ui.BigButton(new Rect(bar.x, bar.y, randomWidth, bar.height), "RANDOMIZE", ui.frameColor, !ready,
                    "Rolls a new ship for you from scratch, within your credits."))
            {
                chooser.Randomize(seat);
            }
            string label = ready ? "READY - WAITING (CLICK TO CANCEL)" : "READY";
            // The colour is warn while waiting, green when your ship is legal and grey otherwise.
            // The button stays clickable while you are ready even if your ship became illegal, so
            // a ready pilot can always cancel.
            Color color = ready ? ui.warnColor : legal ? ui.goodColor : ui.disabledColor;
            if (ui.BigButton(new Rect(bar.x + randomWidth + gap, bar.y, bar.width - randomWidth - gap, bar.height),
                    label, color, legal || ready,
                    legal ? "Tell your opponent you are ready. The host starts the duel when both of you are." : FirstBlocker()))
            {
                if (sync != null)
                {
                    // Toggles your ready state; without a NetMatchSync the click changes nothing.
                    sync.SetReady(!ready);
                }
            }
        }

        /// <summary>The first reason anyone in the match cannot launch, as the bottom bar phrases it for
        /// the pilots.</summary>
        private string FirstBlocker()
        {
            // Checks pilots in order and issues in AllIssues order, and returns the first issue
            // found; an empty result means nothing blocks. A report that is not legal but matches
            // no issue in AllIssues produces nothing for that pilot.
            for (int player = 0; player < chooser.PlayerCount; player++)
            {
                BlueprintReport report = chooser.GetReport(player);
                if (!report.IsLegal)
                {
                    foreach (BlueprintIssue issue in BlueprintValidator.AllIssues)
                    {
                        if (report.Has(issue))
                        {
                            return "PLAYER " + (player + 1) + ": " + BlueprintValidator.Describe(issue, report);
                        }
                    }
                }
            }
            return string.Empty;
        }

        // ----- online seats -----

        /// <summary>The portraits from the pilot's own SidePanelHud slot.</summary>
        private PilotPortraitSet PortraitSetFor(int player)
        {
            // The SidePanelHud is looked up again on each call until one is found. When none
            // exists the result is null, and DrawCard receives a null set.
            if (portraitHud == null)
            {
                portraitHud = GetComponent<SidePanelHud>();
            }
            PilotPortraitController slot = portraitHud != null ? portraitHud.GetPortrait(player) : null;
            return slot != null ? slot.Portraits : null;
        }

        /// <summary>Panel title: in an online match the wire handles are authoritative.</summary>
        private string PanelTitle(int player)
        {
            // Offline titles come from the cached playerTitles, so EnsurePlayerText must already
            // have run. Online, the local seat shows the session handle and the other seat shows
            // the opponent's handle, or "PILOT" while that handle is empty.
            Net.NetSession session = Net.NetSession.Instance;
            if (!chooser.IsOnline || session == null)
            {
                return playerTitles[player];
            }
            if (player != chooser.OnlineSeat)
            {
                return "OPPONENT: " + (session.OpponentHandle.Length > 0 ? session.OpponentHandle : "PILOT");
            }
            return "YOU: " + session.Handle;
        }

        /// <summary>
        /// The component is cached after the first successful GetComponent. While it is absent,
        /// every read searches again and returns null.
        /// </summary>
        private Net.NetMatchSync OnlineSync
        {
            get
            {
                if (onlineSync == null)
                {
                    onlineSync = GetComponent<Net.NetMatchSync>();
                }
                return onlineSync;
            }
        }

        /// <summary>The foe's own panel (online): read-only mirror of the ship they picked. No pick, edit
        /// or randomise buttons.</summary>
        private void DrawRemotePanel(int player, Rect panel)
        {
            // Uses the same layout and cached lines as the upper half of DrawPlayerPanel. It ends
            // with the opponent's ready state instead of any buttons.
            if (summaryDirty[player])
            {
                RebuildSummary(player);
            }
            float unit = ui.Unit;
            Color trim = VoxelPalette.TrimForPlayer(player);
            trim.a = 1f;
            ui.Panel(panel, PanelTitle(player), trim);
            float margin = unit * 1.6f;
            float x = panel.x + margin;
            float inner = panel.width - margin * 2f;
            float y = panel.y + unit * 5.2f;
            float photo = unit * 13f;
            // Portraits on this screen are always drawn in the healthy mood.
            PilotPortraitView.DrawCard(new Rect(x, y, photo, photo), PortraitSetFor(player), PilotMood.Healthy, trim);

            Rect gridRect = new Rect(x + photo + unit * 1.2f, y, inner - photo - unit * 1.2f, unit * 13f);
            PointerUi.Fill(gridRect, gridColor);
            PointerUi.Outline(gridRect, gridLineColor, Mathf.Max(1f, unit * 0.2f));
            ShipBlueprint blueprint = chooser.GetSelection(player);
            DrawBlueprint(new Rect(gridRect.x + unit, gridRect.y + unit, gridRect.width - unit * 2f, gridRect.height - unit * 2f),
                blueprint, player, unit * 2.6f);
            y += unit * 13.8f;
            GUI.Label(new Rect(x, y, inner, unit * 3.4f), blueprint.Name.ToUpperInvariant(), ui.Bold);
            y += unit * 3.8f;
            Tinted(new Rect(x, y, inner, unit * 2.8f), statLines[player], ui.Label, ui.dimTextColor);
            y += unit * 3.6f;
            Tinted(new Rect(x, y, inner, unit * 2.8f), "PRIMARY: " + primaryNames[player], ui.Label, ui.textColor);
            y += unit * 2.9f;
            Tinted(new Rect(x, y, inner, unit * 2.4f), primaryStats[player], ui.Small, ui.dimTextColor);
            y += unit * 3.2f;
            Tinted(new Rect(x, y, inner, unit * 2.8f), "SPECIAL: " + specialNames[player], ui.Label, ui.textColor);
            y += unit * 2.9f;
            Tinted(new Rect(x, y, inner, unit * 2.4f), specialStats[player], ui.Small, ui.dimTextColor);
            y += unit * 3.2f;
            Tinted(new Rect(x, y, inner, unit * 2.8f), shieldLines[player], ui.Small, ui.dimTextColor);
            y += unit * 4f;
            Net.NetMatchSync sync = OnlineSync;
            bool remoteReady = sync != null && sync.RemoteReady;
            Tinted(new Rect(x, y, inner, unit * 4f), remoteReady ? "READY" : "CHOOSING A SHIP...",
                ui.Bold, remoteReady ? ui.goodColor : ui.warnColor);
        }

        /// <summary>The settings slot becomes the shared online panel: your keys, ready state, leave.</summary>
        private void DrawOnlinePanel(Rect panel)
        {
            // Reads live state on every repaint: your seat (seat 0 is marked as host), both ready
            // flags and the key names. A null sync counts as not ready.
            float unit = ui.Unit;
            ui.Panel(panel, "ONLINE DUEL");
            float margin = unit * 1.6f;
            float x = panel.x + margin;
            float inner = panel.width - margin * 2f;
            float y = panel.y + unit * 5.2f;
            Net.NetSession session = Net.NetSession.Instance;
            Net.NetMatchSync sync = OnlineSync;

            Tinted(new Rect(x, y, inner, unit * 2.8f), "YOU ARE PILOT " + (chooser.OnlineSeat + 1)
                + (chooser.OnlineSeat == 0 ? " (HOST)" : ""), ui.Label, ui.accentColor);
            y += unit * 3.4f;
            Tinted(new Rect(x, y, inner, unit * 2.8f), "YOU: " + (sync != null && sync.LocalReady ? "READY" : "BUILDING"),
                ui.Label, sync != null && sync.LocalReady ? ui.goodColor : ui.warnColor);
            y += unit * 3f;
            Tinted(new Rect(x, y, inner, unit * 2.8f), (session != null && session.OpponentHandle.Length > 0
                    ? session.OpponentHandle : "OPPONENT") + ": " + (sync != null && sync.RemoteReady ? "READY" : "BUILDING"),
                ui.Label, sync != null && sync.RemoteReady ? ui.goodColor : ui.warnColor);
            y += unit * 4.5f;

            Tinted(new Rect(x, y, inner, unit * 2.8f), "YOUR KEYS", ui.Bold, ui.accentColor);
            y += unit * 3.2f;
            // Key names come from input slot 0 whatever seat you hold. DrawLoadout shows the
            // special key the same way when online.
            Tinted(new Rect(x, y, inner, unit * 2.6f), "FLY: " + ShipInputReader.FlyKeys(0), ui.Small, ui.textColor);
            y += unit * 2.7f;
            Tinted(new Rect(x, y, inner, unit * 2.6f), "FIRE: " + ShipInputReader.FireKey(0), ui.Small, ui.textColor);
            y += unit * 2.7f;
            Tinted(new Rect(x, y, inner, unit * 2.6f), "SPECIAL: " + ShipInputReader.SpecialKey(0), ui.Small, ui.textColor);
            y += unit * 2.7f;
            Tinted(new Rect(x, y, inner, unit * 2.6f), "SHIELD: " + ShipInputReader.ShieldKey(0), ui.Small, ui.textColor);
            y += unit * 4f;
            Tinted(new Rect(x, y, inner, unit * 5.4f), "The host starts the duel when both pilots are READY.",
                ui.Small, ui.dimTextColor);

            // The button sits 7 units above the bottom of the panel; with no session a click does
            // nothing.
            if (ui.Button(new Rect(x, panel.yMax - unit * 7f, inner, unit * 5f), "LEAVE MATCH", true, false,
                    "Disconnect and go back to the lobby."))
            {
                if (session != null)
                {
                    session.Leave("YOU LEFT THE MATCH.", true);
                }
            }
        }

        /// <summary>
        /// Draws one editable pilot panel: a portrait, a fitted preview of the selected blueprint,
        /// the cached summary lines, the loadout cyclers, one button per preset, Randomize with its
        /// class dropdown, and Build/Edit. The layout advances a running y, and DrawLoadout returns
        /// the y where it stopped.
        /// </summary>
        private void DrawPlayerPanel(int player, Rect panel)
        {
            if (summaryDirty[player])
            {
                RebuildSummary(player);
            }

            float unit = ui.Unit;
            Color trim = VoxelPalette.TrimForPlayer(player);
            trim.a = 1f;
            ui.Panel(panel, PanelTitle(player), trim);

            float margin = unit * 1.6f;
            float x = panel.x + margin;
            float inner = panel.width - margin * 2f;
            float y = panel.y + unit * 5.2f;

            BlueprintReport report = chooser.GetReport(player);

            float photo = unit * 13f;
            PilotPortraitView.DrawCard(new Rect(x, y, photo, photo), PortraitSetFor(player), PilotMood.Healthy, trim);

            // The preview fills the width beside the 13-unit portrait, with a one-unit border
            // inside it.
            Rect gridRect = new Rect(x + photo + unit * 1.2f, y, inner - photo - unit * 1.2f, unit * 13f);
            PointerUi.Fill(gridRect, gridColor);
            PointerUi.Outline(gridRect, gridLineColor, Mathf.Max(1f, unit * 0.2f));
            ShipBlueprint blueprint = chooser.GetSelection(player);
            DrawBlueprint(new Rect(gridRect.x + unit, gridRect.y + unit, gridRect.width - unit * 2f, gridRect.height - unit * 2f),
                blueprint, player, unit * 2.6f);
            y += unit * 13.8f;

            GUI.Label(new Rect(x, y, inner, unit * 3.4f), blueprint.Name.ToUpperInvariant(), ui.Bold);
            y += unit * 3.6f;
            // Credit colour thresholds: overspending is bad, fewer than 40 credits left is a
            // warning (25 left, for example), and 40 or more is good.
            Color summaryColor = report.creditsRemaining < 0 ? ui.badColor
                : report.creditsRemaining < 40 ? ui.warnColor : ui.goodColor;
            Tinted(new Rect(x, y, inner, unit * 2.8f), summaries[player], ui.Label, summaryColor);
            y += unit * 2.9f;
            Tinted(new Rect(x, y, inner, unit * 2.8f), statLines[player], ui.Label, ui.dimTextColor);
            y += unit * 3.2f;
            Tinted(new Rect(x, y, inner, unit * 4.4f), issueSummaries[player], ui.Small,
                report.IsLegal ? ui.goodColor : ui.badColor);
            y += unit * 4.6f;

            y = DrawLoadout(player, x, y, inner);

            // The preset buttons split the inner width evenly, and the one that matches
            // GetPresetIndex is highlighted.
            int presetCount = ShipPresets.All.Length;
            float presetGap = unit * 0.7f;
            float presetWidth = (inner - presetGap * (presetCount - 1)) / presetCount;
            for (int i = 0; i < presetCount; i++)
            {
                string hint = classNames[i] + ": " + ShipPresets.Describe(ShipPresets.All[i])
                    + ". Sets this pilot's ship to the ready-made one.";
                if (ui.Button(new Rect(x + i * (presetWidth + presetGap), y, presetWidth, unit * 4.4f),
                        classNames[i].ToUpperInvariant(), true, chooser.GetPresetIndex(player) == i, hint))
                {
                    chooser.SelectPreset(player, ShipPresets.All[i]);
                }
            }
            y += unit * 5.4f;

            float halfWidth = (inner - unit * 0.7f) * 0.5f;
            if (ui.Button(new Rect(x, y, halfWidth, unit * 4.4f), "RANDOMIZE", true, false,
                    "Rolls a new ship for this pilot from scratch. Pick a class beside it to roll only that kind."))
            {
                chooser.Randomize(player);
            }
            int current = RandomOption(player);
            // The dropdown id is the player index, which keeps each pilot's dropdown state
            // separate. A changed pick is written back through PickRandomOption.
            int picked = ui.Dropdown(player, new Rect(x + halfWidth + unit * 0.7f, y, halfWidth, unit * 4.4f), randomOptions, current,
                "What Randomize rolls: any class, or one kind of ship.");
            if (picked != current)
            {
                PickRandomOption(player, picked);
            }

            y += unit * 5.4f;
            if (ui.Button(new Rect(x, y, inner, unit * 4.4f), "BUILD / EDIT", true, false, "Open the build grid to place blocks by hand."))
            {
                chooser.OpenAssembly(player);
            }
        }

        /// <summary>The armament picker: one cycler for the primary trigger, one for the special.</summary>
        private float DrawLoadout(int player, float x, float y, float inner)
        {
            // Steps from each row go straight to CyclePrimary and CycleSpecial. The cached names
            // and stats shown here change only after HandleSelectionChanged marks the pilot dirty.
            float unit = ui.Unit;
            Tinted(new Rect(x, y, inner, unit * 2.8f), "LOADOUT", ui.Bold, ui.accentColor);
            y += unit * 3f;

            ShipArmament armament = chooser.GetArmament(player);
            int step = DrawLoadoutRow(x, y, inner, primaryNames[player],
                "Primary fire: " + Armaments.Primary(armament.primary).summary + " Fired by every Weapon block.");
            if (step != 0)
            {
                chooser.CyclePrimary(player, step);
            }
            y += unit * 3.9f;
            Tinted(new Rect(x, y, inner, unit * 2.4f), primaryStats[player], ui.Small, ui.dimTextColor);
            y += unit * 2.5f;
            Tinted(new Rect(x, y, inner, unit * 2.4f), triggerLines[player], ui.Small, ui.accentColor);
            y += unit * 2.5f;

            step = DrawLoadoutRow(x, y, inner, specialNames[player],
                "Special: " + Armaments.Special(armament.special).summary + " Key: " + ShipInputReader.SpecialKey(chooser.IsOnline ? 0 : player) + ".");
            if (step != 0)
            {
                chooser.CycleSpecial(player, step);
            }
            y += unit * 3.9f;
            Tinted(new Rect(x, y, inner, unit * 2.4f), specialStats[player], ui.Small, ui.dimTextColor);
            y += unit * 2.5f;
            Tinted(new Rect(x, y, inner, unit * 2.6f), shieldLines[player], ui.Small, VoxelPalette.Energy);
            return y + unit * 3f;
        }

        /// <summary>One loadout row: previous, the part's name, next. Returns -1, +1 or 0.</summary>
        private int DrawLoadoutRow(float x, float y, float inner, string label, string hint)
        {
            // Clicking the name does the same as ">" and steps forward. If more than one button
            // reports a click in the same frame, the later one in this order decides.
            float unit = ui.Unit;
            float edge = unit * 4f;
            float gap = unit * 0.6f;
            int step = 0;
            if (ui.Button(new Rect(x, y, edge, unit * 3.6f), "<", true, false, hint))
            {
                step = -1;
            }
            if (ui.Button(new Rect(x + edge + gap, y, inner - (edge + gap) * 2f, unit * 3.6f), label, true, false, hint))
            {
                step = 1;
            }
            if (ui.Button(new Rect(x + inner - edge, y, edge, unit * 3.6f), ">", true, false, hint))
            {
                step = 1;
            }
            return step;
        }

        private void DrawAssembly()
        {
            // Sizes the per-pilot arrays first, because assemblyTitles and paletteLabels come from
            // EnsurePlayerText.
            EnsurePlayerText();
            if (assemblyDirty)
            {
                RebuildAssemblyText();
            }
            ShipAssembly assembly = chooser.Assembly;
            // The clamp keeps the title index valid when EditingPlayer is -1 or out of range.
            int player = Mathf.Clamp(chooser.EditingPlayer, 0, assemblyTitles.Length - 1);
            float unit = ui.Unit;
            float width = Screen.width;

            Rect grid = GridRect;
            PointerUi.Fill(new Rect(0, 0, width, Screen.height), backgroundColor);
            Tinted(new Rect(0, unit * 1.2f, width, unit * 5f), assemblyTitles[player], ui.Title, ui.accentColor);
            Tinted(new Rect(grid.x, grid.y - unit * 3.2f, grid.width, unit * 3f), "FRONT", ui.Centered, ui.dimTextColor);
            Tinted(new Rect(grid.x, grid.yMax + unit * 0.2f, grid.width, unit * 3f), "REAR  (thrusters push out of this side)", ui.Centered, ui.dimTextColor);

            // The side columns fill the space to the left and right of the grid, with 3% outer
            // margins. Each column gets a panel one unit larger on every side.
            Rect left = new Rect(width * 0.03f, grid.y, grid.x - width * 0.05f, grid.height);
            Rect right = new Rect(grid.xMax + width * 0.02f, grid.y, width * 0.97f - grid.xMax - width * 0.02f, grid.height);
            ui.Panel(new Rect(left.x - unit, left.y - unit, left.width + unit * 2f, left.height + unit * 2f));
            ui.Panel(new Rect(right.x - unit, right.y - unit, right.width + unit * 2f, right.height + unit * 2f));
            PointerUi.Outline(new Rect(grid.x - unit * 0.4f, grid.y - unit * 0.4f,
                grid.width + unit * 0.8f, grid.height + unit * 0.8f), ui.frameColor, Mathf.Max(2f, unit * 0.3f));

            // Drawing happens before HandleGridInput, so blocks placed this frame appear on the
            // next repaint.
            DrawGrid(assembly, grid, player);
            DrawTools(assembly, left, player);
            DrawReadout(assembly, right);
            HandleGridInput(assembly);

            Tinted(new Rect(0f, Screen.height - unit * 4.2f, width, unit * 3f),
                ui.Hint.Length > 0 ? ui.Hint : "Left click places, right click erases. Type to rename the design.",
                ui.Centered, ui.Hint.Length > 0 ? ui.textColor : ui.dimTextColor);
        }

        /// <summary>
        /// Draws span + 1 lines in each direction so the outer edge is closed, then one inset
        /// square per block, then warning outlines. Unenclosed crew are outlined after disconnected
        /// blocks, so their colour shows when a cell is both.
        /// </summary>
        private void DrawGrid(ShipAssembly assembly, Rect grid, int player)
        {
            int span = assembly.GridSpan;
            float size = grid.width / span;
            PointerUi.Fill(grid, gridColor);
            for (int i = 0; i <= span; i++)
            {
                PointerUi.Fill(new Rect(grid.x + i * size, grid.y, 1f, grid.height), gridLineColor);
                PointerUi.Fill(new Rect(grid.x, grid.y + i * size, grid.width, 1f), gridLineColor);
            }

            float inset = size * 0.05f;
            // Each block is inset by 5% of a cell on every side, which leaves the grid lines
            // visible between blocks.
            foreach (KeyValuePair<Vector2Int, VoxelType> voxel in assembly.Blueprint)
            {
                Rect cell = CellRect(voxel.Key);
                PointerUi.Fill(new Rect(cell.x + inset, cell.y + inset, cell.width - inset * 2f, cell.height - inset * 2f),
                    ColorFor(voxel.Value, player));
            }

            BlueprintReport report = assembly.Report;
            // The outline width is 12% of a cell but at least 2 pixels.
            float mark = Mathf.Max(2f, size * 0.12f);
            for (int i = 0; i < report.disconnected.Count; i++)
            {
                PointerUi.Outline(CellRect(report.disconnected[i]), warnColor, mark);
            }
            for (int i = 0; i < report.unenclosedCrew.Count; i++)
            {
                PointerUi.Outline(CellRect(report.unenclosedCrew[i]), badColor, mark);
            }

            Vector2Int hovered;
            // The hover outline is hidden while any dropdown is open, matching HandleGridInput,
            // which ignores the grid at those times.
            if (!ui.DropdownOpen && GuiToCell(ui.Position, out hovered))
            {
                PointerUi.Outline(CellRect(hovered), Color.white, 2f);
                // The faint mirrored outline is skipped for column 0 and for the Core brush.
                if (assembly.Mirror && hovered.x != 0 && assembly.Brush != VoxelType.Core)
                {
                    PointerUi.Outline(CellRect(ShipAssembly.MirrorOf(hovered)), new Color(1f, 1f, 1f, 0.4f), 2f);
                }
            }
        }

        /// <summary>
        /// A press inside the grid starts a stroke: left to place, right to erase, with left
        /// winning if both arrive in one frame. While either button is held, the stroke paints
        /// every cell under the pointer, even after the pointer leaves and re-enters the grid. A
        /// press outside the grid starts nothing, and releasing both buttons ends the stroke.
        /// </summary>
        private void HandleGridInput(ShipAssembly assembly)
        {
            // An open dropdown cancels any stroke, so a click on the list does not paint the cell
            // beneath it.
            if (ui.DropdownOpen)
            {
                paintMode = 0;
                return;
            }
            bool inside = GuiToCell(ui.Position, out Vector2Int cell);
            if (inside && ui.LeftPressed)
            {
                paintMode = 1;
            }
            else if (inside && ui.RightPressed)
            {
                paintMode = 2;
            }
            if (inside && paintMode == 1)
            {
                assembly.Place(cell);
            }
            else if (inside && paintMode == 2)
            {
                assembly.Erase(cell);
            }
            if (!ui.LeftHeld && !ui.RightHeld)
            {
                paintMode = 0;
            }
        }

        /// <summary>
        /// The palette swatches set the assembly's brush. Below them come the mirror toggle,
        /// Randomize with its class dropdown under AssemblyDropdownId, Clear, and a usage note.
        /// </summary>
        private void DrawTools(ShipAssembly assembly, Rect column, int player)
        {
            float unit = ui.Unit;
            float y = column.y;
            GUI.Label(new Rect(column.x, y, column.width, unit * 3.5f), "PALETTE", ui.Bold);
            y += unit * 4.5f;
            for (int i = 0; i < Palette.Length; i++)
            {
                Rect row = new Rect(column.x, y, column.width, unit * 4.3f);
                if (ui.SwatchButton(row, paletteLabels[i], ColorFor(Palette[i], player), assembly.Brush == Palette[i],
                        PaletteHint(Palette[i])))
                {
                    assembly.Brush = Palette[i];
                }
                y += unit * 4.8f;
            }
            y += unit * 1.5f;
            if (ui.Button(new Rect(column.x, y, column.width, unit * 5f), assembly.Mirror ? "Mirror symmetry: ON" : "Mirror symmetry: OFF", true, assembly.Mirror))
            {
                assembly.Mirror = !assembly.Mirror;
            }
            y += unit * 6.5f;
            float half = (column.width - unit * 0.8f) * 0.5f;
            if (ui.Button(new Rect(column.x, y, half, unit * 5f), "Randomize", true, false))
            {
                chooser.RandomizeAssembly(player);
            }
            int current = RandomOption(player);
            int picked = ui.Dropdown(AssemblyDropdownId, new Rect(column.x + half + unit * 0.8f, y, half, unit * 5f), randomOptions, current);
            if (picked != current)
            {
                PickRandomOption(player, picked);
            }
            y += unit * 6.5f;
            if (ui.Button(new Rect(column.x, y, half, unit * 5f), "Clear", true, false))
            {
                assembly.Clear();
            }
            y += unit * 7f;
            Tinted(new Rect(column.x, y, column.width, unit * 9f),
                "Left click places, right click erases.\nType to rename the design.", ui.Small, ui.dimTextColor);
        }

        /// <summary>One-line hint for each palette block; null for any other type.</summary>
        private static string PaletteHint(VoxelType type)
        {
            switch (type)
            {
                case VoxelType.Shell:
                    return "Hull: tough armour. It also seals Crew in: every Crew needs Hull or Crew on all four sides.";
                case VoxelType.Crew:
                    return "Crew: they fly the ship and keep it alive. Needs 1 Crew for every 2 Energy. Lose them all and the ship is out.";
                case VoxelType.Core:
                    return "Core: the reactor. Exactly 1 per ship; bury it inside the hull. No Core, no power.";
                case VoxelType.Energy:
                    return "Energy: powers 2 engines or guns each. Bursts when shot.";
                case VoxelType.Weapon:
                    return "Weapon: fires forward. Several in a row fire one bigger, slower-charging shot.";
                case VoxelType.Thruster:
                    return "Thruster: pushes the ship forward from the back. Stacks in a row add thrust.";
                // Types outside Palette get null, which the swatch then receives as its hint.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Shows the name field; the credit, block and power lines coloured from the report; the
        /// shield line; and legality, with one line per issue. Then come the status, Save/Load/Done
        /// and the optional design list. A fixed 23.5-unit block is reserved below the ready line,
        /// however many issues there are.
        /// </summary>
        private void DrawReadout(ShipAssembly assembly, Rect column)
        {
            float unit = ui.Unit;
            float y = column.y;
            BlueprintReport report = assembly.Report;

            GUI.Label(new Rect(column.x, y, column.width, unit * 3.5f), "DESIGN", ui.Bold);
            y += unit * 4.5f;
            Rect nameField = new Rect(column.x, y, column.width, unit * 5f);
            PointerUi.Fill(nameField, gridColor);
            PointerUi.Outline(nameField, ui.frameColor, 1f);
            GUI.Label(new Rect(nameField.x + unit, nameField.y, nameField.width - unit * 2f, nameField.height), nameLine, ui.Label);
            y += unit * 6.5f;

            Tinted(new Rect(column.x, y, column.width, unit * 3.5f), creditsLine, ui.Label, report.creditsRemaining < 0 ? badColor : ui.textColor);
            y += unit * 3.5f;
            Tinted(new Rect(column.x, y, column.width, unit * 3.5f), voxelsLine, ui.Label, report.Has(BlueprintIssue.OverVoxelCap) ? badColor : ui.textColor);
            y += unit * 3.5f;
            Tinted(new Rect(column.x, y, column.width, unit * 3.5f), powerLine, ui.Label, report.powerRatio < 1f ? warnColor : ui.textColor);
            y += unit * 3.5f;
            Tinted(new Rect(column.x, y, column.width, unit * 3f), assemblyShieldLine, ui.Small, VoxelPalette.Energy);
            y += unit * 4f;
            if (report.IsLegal)
            {
                Tinted(new Rect(column.x, y, column.width, unit * 3.5f), "READY TO FIGHT", ui.Bold, goodColor);
            }
            else
            {
                Tinted(new Rect(column.x, y, column.width, unit * 3.5f), "NOT READY YET", ui.Bold, badColor);
                // Issues stack in rows of 3 units below the NOT READY line.
                for (int i = 0; i < issueLines.Count; i++)
                {
                    Tinted(new Rect(column.x, y + unit * 3.6f + i * unit * 3f, column.width, unit * 3f),
                        issueLines[i], ui.Small, badColor);
                }
            }

            y += unit * 23.5f;
            // The assembly's last refused action takes precedence over the chooser's status
            // message.
            string status = assembly.LastRefusal.Length > 0 ? assembly.LastRefusal : chooser.StatusMessage;
            Tinted(new Rect(column.x, y, column.width, unit * 3.5f), status, ui.Small, warnColor);
            y += unit * 4f;
            float half = (column.width - unit * 0.8f) * 0.5f;
            if (ui.Button(new Rect(column.x, y, half, unit * 5f), "Save", true, false)) { chooser.SaveDesign(); }
            // Load toggles the list, and the saved designs are rescanned only when the list opens.
            if (ui.Button(new Rect(column.x + half + unit * 0.8f, y, half, unit * 5f), "Load", true, designListOpen))
            {
                designListOpen = !designListOpen;
                if (designListOpen)
                {
                    RefreshDesignList();
                }
            }
            y += unit * 6f;
            if (ui.Button(new Rect(column.x, y, column.width, unit * 5.5f), "Done", true, false)) { chooser.CloseAssembly(); }
            y += unit * 7f;

            if (!designListOpen)
            {
                return;
            }
            if (designNames.Count == 0)
            {
                Tinted(new Rect(column.x, y, column.width, unit * 3.5f), "No saved designs yet", ui.Small, ui.dimTextColor);
            }
            for (int i = 0; i < designNames.Count; i++)
            {
                // Paths and names share indices, so row i loads designPaths[i]; choosing a design
                // closes the list.
                if (ui.Button(new Rect(column.x, y + i * unit * 4.4f, column.width, unit * 4f), designNames[i], true, false))
                {
                    chooser.LoadDesign(designPaths[i]);
                    designListOpen = false;
                }
            }
        }

        /// <summary>
        /// Fits a blueprint's occupied bounds into the area, centred, with square cells capped at
        /// largestCell. For a 200x100 area, bounds of 5x3 cells and a largestCell of 26: min(40,
        /// 33.3) = 33.3, which is capped to 26. A null blueprint, or one with no bounds, draws
        /// nothing.
        /// </summary>
        private void DrawBlueprint(Rect area, ShipBlueprint blueprint, int player, float largestCell)
        {
            if (blueprint == null || !blueprint.TryGetBounds(out Vector2Int min, out Vector2Int max))
            {
                return;
            }
            Vector2Int span = max - min + Vector2Int.one;
            float cell = Mathf.Min(largestCell, Mathf.Min(area.width / span.x, area.height / span.y));
            float originX = area.center.x - span.x * cell * 0.5f;
            float originY = area.center.y - span.y * cell * 0.5f;
            float inset = cell * 0.05f;
            foreach (KeyValuePair<Vector2Int, VoxelType> voxel in blueprint)
            {
                float x = originX + (voxel.Key.x - min.x) * cell;
                // max.y minus y flips the blueprint so its highest row is drawn at the top.
                float y = originY + (max.y - voxel.Key.y) * cell;
                PointerUi.Fill(new Rect(x + inset, y + inset, cell - inset * 2f, cell - inset * 2f),
                    ColorFor(voxel.Value, player));
            }
        }

        /// <summary>
        /// Returns an index into randomOptions: 0 for Any, otherwise the preset index plus one. A
        /// class that is not in ShipPresets.All makes IndexOf return -1, which also gives 0.
        /// </summary>
        private int RandomOption(int player)
        {
            return chooser.IsRandomAny(player) ? 0 : System.Array.IndexOf(ShipPresets.All, chooser.GetRandomClass(player)) + 1;
        }

        /// <summary>
        /// An option of 0 or below selects Any; any other option selects the preset at option - 1.
        /// </summary>
        private void PickRandomOption(int player, int option)
        {
            if (option <= 0)
            {
                chooser.SetRandomAny(player, true);
                return;
            }
            chooser.SetRandomClass(player, ShipPresets.All[option - 1]);
        }

        /// <summary>
        /// Non-hull types use the shared palette colour. Hull types use the player's hull colour
        /// scaled by hullBrightness. Multiplying a Color by a float scales alpha as well, so alpha
        /// is reset to 1; a channel of 0.5 at 1.9 becomes 0.95.
        /// </summary>
        private Color ColorFor(VoxelType type, int player)
        {
            if (!VoxelTypeDefaults.IsHull(type))
            {
                return VoxelPalette.ColorOf(type);
            }
            Color hull = VoxelPalette.HullForPlayer(player) * hullBrightness;
            hull.a = 1f;
            return hull;
        }

        /// <summary>
        /// Restores the previous content colour so a tint never carries over to later labels.
        /// </summary>
        private static void Tinted(Rect rect, string text, GUIStyle style, Color color)
        {
            Color saved = GUI.contentColor;
            GUI.contentColor = color;
            GUI.Label(rect, text, style);
            GUI.contentColor = saved;
        }
    }
}

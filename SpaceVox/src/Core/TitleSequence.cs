using System;
using UnityEngine;

namespace SpaceVox.Core
{
    /// <summary>
    /// What part of the title screen the player is on. The view lets only one of the artwork image and
    /// the scrolling crawl exist at a time, and fades between them so they never stack.
    /// </summary>
    public enum TitlePhase
    {
        /// <summary>The key art with PRESS START. Waiting for the player.</summary>
        Title,
        /// <summary>The crossfade from the art to the crawl.</summary>
        Fade,
        /// <summary>"Star Wars"-style text filling the screen as it scrolls away.</summary>
        Crawl,
        /// <summary>
        /// Terminal. Update does nothing here and Advance leaves it unchanged.
        /// </summary>
        Finished,
    }

    /// <summary>
    /// The state behind the title screen: its phase, how far the rules crawl has scrolled, and the rules
    /// text itself. Input and drawing live in <see cref="TitleSplashView"/>.
    /// </summary>
    [Serializable]
    public class TitleSequence
    {
        /// <summary>
        /// Used as the divisor in the alpha ramps, so 0.35 s of fade goes from fully art to fully
        /// crawl.
        /// </summary>
        public const float DefaultFadeSeconds = 0.35f;

        /// <summary>Seconds the title art waits before the crawl begins on its own. 0 = only the player moves it.</summary>
        public const float DefaultIdleSeconds = 6f;

        /// <summary>What the crawl prints. Lines that start with '#' are headings.</summary>
        public static readonly string[] RulesLines =
        {
            "# STARVOX",
            "ZERO-G DUELS IN VOXEL SHIPS",
            "",
            "# OBJECTIVE",
            "Out-duel your opponent across rounds.",
            "Blast their ship apart, then salvage",
            "the wreckage to upgrade your own.",
            "Every 3 rounds you return to the Shipyard.",
            "",
            "# SHIP BUILDING",
            "Spend credits on Hull, Thrusters, Weapons,",
            "Crew and Core, or hit RANDOMIZE.",
            "Every ship needs 1 Core, Crew sealed in Hull,",
            "and 1 Crew for every 2 Energy.",
            "",
            "# WEAPONS & ENERGY",
            "Every shot, special and shield spends ENERGY",
            "from your ENERGY bar. Energy blocks refill it;",
            "run dry and the guns go quiet until it climbs.",
            "TAP FIRE for most weapons: one tap, one shot.",
            "HOLD FIRE for the Barge's Focus Beam: a steady",
            "stream that drains your energy fast.",
            "HOLD FIRE with the Bastion's Fusion Orb to keep",
            "orbs flying, then RELEASE to detonate them.",
            "Each class has its own primary and special;",
            "swap them in the Shipyard's LOADOUT panel.",
            "Every ship has a short SHIELD on a recharge:",
            "the fewer guns you carry, the stronger it is.",
            "",
            "# PICKUPS",
            "Scoop the glowing cubes from wreckage:",
            "Energy, Weapon, Thruster, Core and Crew",
            "bolt onto your hull as upgrades.",
            "Grab 4 or more Energy in a quick sweep",
            "for a 5 second full SHIELD.",
            "Shoot the rogue alien saucer for bonus cubes.",
            "",
            "# CONTROLS & ARENA",
            "P1: W thrust, A D turn, SPACE fire (tap or hold),",
            "LEFT SHIFT / E / RIGHT-CLICK special, S shield.",
            "P2: UP thrust, LEFT RIGHT turn, RIGHT CTRL fire,",
            "RIGHT SHIFT special, DOWN shield.",
            "A ship is destroyed when its Core or all its",
            "Crew are gone: the round ends at once.",
            "There is no brake: thrust adds speed.",
            "The planet's gravity pulls everything in,",
            "and touching it is fatal.",
            "The arena wraps: leave one edge,",
            "arrive at the opposite one.",
            "",
            "PRESS ENTER FOR THE SHIPYARD",
        };

        /// <summary>Current phase.</summary>
        public TitlePhase Phase { get; private set; }

        /// <summary>Seconds spent in the current phase.</summary>
        public float PhaseTime { get; private set; }

        /// <summary>How far the crawl has scrolled, in line heights.</summary>
        public float CrawlOffset { get; private set; }

        /// <summary>How many times the crawl has wrapped around.</summary>
        public int Loops { get; private set; }

        /// <summary>Length of one crawl pass, in line heights. Supplied live by the view's own layout.</summary>
        public float CrawlLength { get; set; } = 100f;

        /// <summary>How long the art-to-crawl crossfade takes on its own. Player input shortens it.</summary>
        public float fadeSeconds = DefaultFadeSeconds;

        /// <summary>
        /// Seconds on the title before it fades on its own toward the rules and start. The player can
        /// always advance or skip first. 0 = wait for the player indefinitely.
        /// </summary>
        [Tooltip("Seconds on the title before it fades on its own. 0 waits for the player.")]
        public float idleAdvanceSeconds = DefaultIdleSeconds;

        /// <summary>Crawl speed, in line heights per second.</summary>
        public float crawlSpeed = 4.2f;

        /// <summary>
        /// The artwork's own opacity, 0-1. The crossfade between art and text rides on this.
        /// </summary>
        public float ArtAlpha
        {
            get
            {
                switch (Phase)
                {
                    case TitlePhase.Title:    return 1f;
                    case TitlePhase.Fade:
                        // The 1e-4 floor keeps a zero fadeSeconds from dividing by zero. A zero
                        // fade makes the crossfade a one-frame cut.
                        return 1f - Mathf.Clamp01(PhaseTime / Mathf.Max(fadeSeconds, 1e-4f));
                    default:                  return 0f;       // Crawl and Finished: the crawl owns the screen
                }
            }
        }

        /// <summary>The crawl's opacity, 0-1. Mirrors <see cref="ArtAlpha"/>, so the crawl fades up while the art fades down.</summary>
        public float CrawlAlpha
        {
            get
            {
                switch (Phase)
                {
                    case TitlePhase.Title:    return 0f;
                    case TitlePhase.Fade:
                        // This is always 1 - ArtAlpha during the fade, so the two opacities sum to
                        // 1. Halfway through a 0.35 s fade, at 0.175 s, both are 0.5.
                        return Mathf.Clamp01(PhaseTime / Mathf.Max(fadeSeconds, 1e-4f));
                    default:                  return 1f;       // Crawl and Finished: the crawl owns the screen
                }
            }
        }

        /// <summary>True once the title has finished and the chooser can take over.</summary>
        public bool IsFinished => Phase == TitlePhase.Finished;

        /// <summary>Restart the title sequence.</summary>
        public void Begin()
        {
            // This resets everything, including Loops, so re-entering the title starts the crawl
            // from the bottom.
            Phase = TitlePhase.Title;
            PhaseTime = 0f;
            CrawlOffset = 0f;
            Loops = 0;
        }

        /// <summary>Move to the next phase. On the title this begins the crossfade.</summary>
        public void Advance()
        {
            switch (Phase)
            {
                case TitlePhase.Title:
                    Enter(TitlePhase.Fade);
                    break;
                // Advancing during the fade skips the crawl entirely and ends the sequence.
                case TitlePhase.Fade:
                case TitlePhase.Crawl:
                    Enter(TitlePhase.Finished);
                    break;
            }
        }

        /// <summary>Jump straight to the end (Escape, or the chooser screen being opened while it is up).</summary>
        public void Skip() => Enter(TitlePhase.Finished);

        /// <summary>Advance the sequence by one frame.</summary>
        public void Update(float dt)
        {
            // PhaseTime stays frozen once finished.
            if (Phase == TitlePhase.Finished) return;
            PhaseTime += dt;

            switch (Phase)
            {
                case TitlePhase.Title:
                    // Walk away from the image on its own when nobody moves it, so a player who is not yet at
                    // the keyboard does not sit on the splash art indefinitely. A key press or click wins first.
                    if (idleAdvanceSeconds > 0f && PhaseTime >= idleAdvanceSeconds) Enter(TitlePhase.Fade);
                    break;
                case TitlePhase.Fade:
                    // When PhaseTime crosses fadeSeconds the phase moves on. PhaseTime is reset,
                    // so any leftover time past the boundary is dropped.
                    if (PhaseTime >= fadeSeconds)
                        Enter(TitlePhase.Crawl);
                    break;
                case TitlePhase.Crawl:
                    CrawlOffset += crawlSpeed * dt;
                    if (CrawlOffset >= CrawlLength)
                    {
                        // Wrap rather than ending, so the crawl is there if the player is still reading.
                        CrawlOffset -= CrawlLength;
                        Loops++;
                    }
                    break;
            }
        }

        private void Enter(TitlePhase next)
        {
            Phase = next;
            PhaseTime = 0f;
            // Only entering the crawl zeroes the offset, so skipping to Finished keeps the last
            // scroll position.
            if (next == TitlePhase.Crawl) CrawlOffset = 0f;
        }

        /// <summary>
        /// The largest rect of the given aspect ratio that fits inside the screen, centred. The title
        /// art is drawn in such a rect so a widescreen image is not stretched on a narrow screen, and a
        /// squarer one keeps its proportions too.
        /// </summary>
        public static Rect FitRect(Rect screen, float aspect)
        {
            // Degenerate input returns the screen unchanged rather than dividing by zero.
            if (aspect <= 0f || screen.width <= 0f || screen.height <= 0f) return screen;
            float width = screen.width;
            float height = width / aspect;
            // The rect is fitted to width first, and the height is taken if it would overflow. A
            // 16:9 image on a 1000x1000 screen gives 1000x562.5 at y 218.75.
            if (height > screen.height)
            {
                height = screen.height;
                width = height * aspect;
            }
            return new Rect(screen.x + (screen.width - width) * 0.5f,
                            screen.y + (screen.height - height) * 0.5f, width, height);
        }
    }
}

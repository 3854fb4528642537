using System;
using UnityEngine;

namespace SpaceVox.Core
{
    /// <summary>
    /// The art behind one pilot's cockpit - a mood for every reaction, each one its own
    /// animation, plus glass cracks that appear with the damage.
    ///
    /// Every mood has its own frames, each drawn whole. The 3 x 2 sheet is accepted as
    /// one still image per mood (<see cref="sheet"/>), used for any mood with no frames.
    /// </summary>
    [CreateAssetMenu(menuName = "SpaceVox/Pilot Portrait Set", fileName = "PilotPortraits")]
    public class PilotPortraitSet : ScriptableObject
    {
        /// <summary>Columns of the 3 x 2 sheet, mapping mood enum order 0..5 to the
        /// authored cells by position.</summary>
        public const int SheetColumns = 3;
        /// <summary>
        /// Two rows of three cells give six, one per mood; a mood value past 5 would land outside
        /// the sheet.
        /// </summary>
        public const int SheetRows = 2;

        /// <summary>Playback speed when none is set.</summary>
        public const float DefaultFramesPerSecond = 12f;

        [Header("Or one still 3 x 2 sheet (used for any mood with no frames)")]
        public Texture2D sheet;

        [Header("Glass cracks, lightest first (drawn over the portrait)")]
        public Sprite crackLight;
        public Sprite crackMedium;
        public Sprite crackHeavy;

        [Tooltip("Playback speed of every animation below.")]
        public float framesPerSecond = DefaultFramesPerSecond;

        [Header("Looping moods")]
        public Sprite[] healthy = new Sprite[0];
        public Sprite[] focused = new Sprite[0];
        public Sprite[] stressed = new Sprite[0];
        public Sprite[] panicked = new Sprite[0];
        public Sprite[] victory = new Sprite[0];

        [Header("One-shot, played when the ship is hit")]
        public Sprite[] impactFlinch = new Sprite[0];

        [Tooltip(
             "Fraction of each cell trimmed from every edge, to cut off the gutters "
             + "between frames.")]
        [Range(0f, 0.1f)]
        public float sheetInset = 0.012f;

        /// <summary>The animation for a mood, possibly empty.</summary>
        public Sprite[] FramesFor(PilotMood mood)
        {
            switch (mood)
            {
                case PilotMood.Healthy: return healthy;
                case PilotMood.Focused: return focused;
                case PilotMood.Stressed: return stressed;
                case PilotMood.Panicked: return panicked;
                case PilotMood.Flinch: return impactFlinch;
                // Victory, and any value not listed above, shares the victory frames.
                default: return victory;
            }
        }

        /// <summary>Test and editor entry.</summary>
        public void SetFrames(PilotMood mood, Sprite[] frames)
        {
            // Null is stored as an empty array so FramesFor never hands back null for frames set
            // here.
            frames = frames ?? new Sprite[0];
            switch (mood)
            {
                case PilotMood.Healthy: healthy = frames; break;
                case PilotMood.Focused: focused = frames; break;
                case PilotMood.Stressed: stressed = frames; break;
                case PilotMood.Panicked: panicked = frames; break;
                case PilotMood.Flinch: impactFlinch = frames; break;
                default: victory = frames; break;
            }
        }

        public int FrameCount(PilotMood mood)
        {
            var frames = FramesFor(mood);
            return frames == null ? 0 : frames.Length;
        }

        /// <summary>The flinch is a clip played through once; every other mood loops.</summary>
        public static bool Loops(PilotMood mood)
        {
            return mood != PilotMood.Flinch;
        }

        /// <summary>How long one pass of a mood's animation runs, in seconds. Zero when
        /// there is nothing to play, so callers show the still image.</summary>
        public float Duration(PilotMood mood)
        {
            // Six flinch frames at 12 fps last 0.5 s.
            return framesPerSecond > 0f ? FrameCount(mood) / framesPerSecond : 0f;
        }

        /// <summary>
        /// Which frame of a <paramref name="frameCount"/>-frame animation to show
        /// <paramref name="elapsed"/> seconds in. Looping animations wrap; one-shots
        /// clamp on the last frame. Pure so the flinch's "plays exactly once" contract
        /// can be checked without waiting it out.
        /// </summary>
        public static int FrameAt(float elapsed, float framesPerSecond, int frameCount, bool loop)
        {
            if (frameCount <= 1 || framesPerSecond <= 0f) return 0;
            // The small epsilon keeps float error from dropping an exact frame edge onto the
            // previous frame: 0.25 s at 12 fps gives 3, not 2.
            int index = Mathf.FloorToInt(Mathf.Max(0f, elapsed) * framesPerSecond + 0.0001f);
            // A one-shot holds its last frame after the end: 10 frames asked for with a 6-frame
            // clip shows frame 5.
            return loop ? index % frameCount : Mathf.Min(index, frameCount - 1);
        }

        public Sprite CrackFor(int stage)
        {
            // Any stage of 3 or more gets the heavy crack; 0 and negative stages get none.
            if (stage >= PilotPortraitLogic.CrackStages) return crackHeavy;
            if (stage == 2) return crackMedium;
            return stage == 1 ? crackLight : null;
        }

        /// <summary>
        /// The texture and UV to draw for one mood, or false when there is nothing to
        /// draw.
        ///
        /// Animated moods use their own frames; the sheet is the fallback, drawn as the
        /// whole of its mood's cell with only a thin inset so the gutters between cells
        /// never show.
        /// </summary>
        public bool TryGetPortrait(PilotMood mood, int frame, out Texture texture, out Rect uv)
        {
            var frames = FramesFor(mood);
            if (frames != null && frames.Length > 0
                && TryGetSprite(frames[Mathf.Clamp(frame, 0, frames.Length - 1)], out texture, out uv))
            {
                return true;
            }

            texture = null;
            uv = default;
            if (sheet == null) return false;

            texture = sheet;
            uv = SheetCell(mood, sheetInset);
            return true;
        }

        public bool TryGetCrack(int stage, out Texture texture, out Rect uv)
        {
            return TryGetSprite(CrackFor(stage), out texture, out uv);
        }

        /// <summary>
        /// The UV of one mood's cell within the 3 x 2 grid, shrunk toward its centre by
        /// <paramref name="inset"/> on every edge.
        ///
        /// The grid puts row 0 at the TOP of the texture. UV space has its origin at
        /// the BOTTOM, so row 0 maps to the HIGHER v band.
        /// </summary>
        public static Rect SheetCell(PilotMood mood, float inset)
        {
            int column = (int)mood % SheetColumns;
            int row = (int)mood / SheetColumns;
            float width = 1f / SheetColumns;
            float height = 1f / SheetRows;
            // Mood 4 is column 1, row 1, giving x 0.333 and y 0; mood 0 is at y 0.5.
            var cell = new Rect(column * width, 1f - (row + 1) * height, width, height);
            float insetU = width * inset;
            float insetV = height * inset;
            // With inset 0.012, a 0.333-wide cell loses 0.004 on each side.
            return new Rect(cell.x + insetU, cell.y + insetV,
                            cell.width - insetU * 2f, cell.height - insetV * 2f);
        }

        private static bool TryGetSprite(Sprite sprite, out Texture texture, out Rect uv)
        {
            texture = null;
            uv = default;
            if (sprite == null || sprite.texture == null) return false;
            texture = sprite.texture;
            var rect = sprite.textureRect;
            // Pixel rect turned into 0..1 UV by the texture size, so atlased sprites draw only
            // their own region.
            uv = new Rect(rect.x / texture.width, rect.y / texture.height,
                          rect.width / texture.width, rect.height / texture.height);
            return true;
        }
    }
}

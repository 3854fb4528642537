/*
 * Builds and caches the briefing portrait placeholder textures in code: one face per mood and one
 * crack overlay per damage stage. Face and Crack build a texture through NewTexture and a Build
 * method on first request and keep it in a static array, so later calls return the same instance
 * until ResetStatics destroys and clears both arrays at session start. A face is a head made of
 * ellipses over a mood background, with an expression grid stamped on top. A crack is a set of
 * seeded random walks on a transparent texture, and CrackPixelCount reads one back to count its
 * visible pixels.
 */
using UnityEngine;

namespace SpaceVox.Core
{
    /// <summary>
    /// Pixel-art placeholders for the pilot briefing portraits, built in code.
    /// One mood face per story beat plus a numbered crack overlay — the briefing
    /// swaps these until hand-drawn 3:4 art lands.
    /// </summary>
    public static class PortraitPlaceholders
    {
        public const int Width = 24;
        public const int Height = 20;
        /// <summary>
        /// The crack overlay is twice the face size in each dimension.
        /// </summary>
        public const int CrackWidth = 48;
        public const int CrackHeight = 40;

        // '.' clear, 'X' head, 'o' mouth accent (recoloured per mood).
        // Row order follows image orientation — index 0 is the top row.
        static readonly string[][] Expressions =
        {
            new[] { "........", ".X....X.", "........", ".X....X.", "..XXXX.." }, // neutral
            new[] { ".XX..XX.", ".X....X.", "........", "........", "..XXXX.." }, // smug
            new[] { "XX....XX", ".X....X.", "........", ".XooooX.", ".XXXXXX." }, // alarmed
            new[] { ".X....X.", "oX....Xo", "........", "..XXXX..", "..XooX.." }, // devoted
            new[] { "XX....XX", "XX....XX", "........", "..XXXX..", "........" }, // broken
            new[] { ".X....X.", "X.X..X.X", "........", "XooooooX", ".XXXXXX." }, // defiant
        };

        static readonly Color[] Backgrounds =
        {
            new Color(0.10f, 0.30f, 0.32f), // teal
            new Color(0.34f, 0.26f, 0.08f), // amber
            new Color(0.36f, 0.10f, 0.10f), // crimson
            new Color(0.75f, 0.08f, 0.08f), // red
            new Color(1.00f, 0.85f, 0.60f), // peach
            new Color(0.95f, 0.80f, 0.30f), // gold
        };

        static readonly Texture2D[] faces = new Texture2D[PilotPortraitLogic.MoodCount];
        /// <summary>
        /// Sized one past CrackStages so a stage number indexes it directly; slot 0 is never filled
        /// because Crack clamps stages to at least 1.
        /// </summary>
        static readonly Texture2D[] cracks = new Texture2D[PilotPortraitLogic.CrackStages + 1];

        // Static field clearing is disabled under persistent domains, so destroy
        // the cached textures (built with HideFlags.HideAndDontSave, which nothing
        // else unloads) and drop them when a fresh session starts.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            for (int i = 0; i < faces.Length; i++)
            {
                if (faces[i] != null) Object.Destroy(faces[i]);
                faces[i] = null;
            }
            for (int i = 0; i < cracks.Length; i++)
            {
                if (cracks[i] != null) Object.Destroy(cracks[i]);
                cracks[i] = null;
            }
        }

        /// <summary>Background colour of the mood's placeholder, for snapshot tests.</summary>
        public static Color BackgroundOf(PilotMood mood) => Backgrounds[(int)mood];

        public static Texture2D Face(PilotMood mood)
        {
            int i = (int)mood;
            if (faces[i] == null) faces[i] = BuildFace(mood);
            return faces[i];
        }

        public static Texture2D Crack(int stage)
        {
            // Zero, negative or too-large stages fall back to the nearest valid stage, so there is
            // no empty-overlay texture.
            stage = Mathf.Clamp(stage, 1, PilotPortraitLogic.CrackStages);
            if (cracks[stage] == null) cracks[stage] = BuildCrack(stage);
            return cracks[stage];
        }

        public static int CrackPixelCount(int stage)
        {
            // Counting goes through Crack, so it uses the same clamped, cached texture; a pixel
            // crossed by two strokes counts once.
            Color32[] pixels = Crack(stage).GetPixels32();
            int count = 0;
            for (int i = 0; i < pixels.Length; i++)
                if (pixels[i].a > 0) count++;
            return count;
        }

        static Texture2D NewTexture(string name, int width, int height)
        {
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false)
                { name = name };
            // Point filtering keeps the pixel-art edges hard when the texture is scaled up.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            // HideAndDontSave keeps the texture out of scene saves and unloads, which is why
            // ResetStatics destroys it.
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }

        static Texture2D BuildFace(PilotMood mood)
        {
            var tex = NewTexture("PortraitPlaceholder_" + mood, Width, Height);
            var px = new Color[Width * Height];
            var bg = Backgrounds[(int)mood];
            var face = new Color(0.32f, 0.34f, 0.38f);
            var eye = new Color(0.85f, 0.45f, 0.10f);
            var skin = new Color(0.72f, 0.50f, 0.36f);
            var mouth = new Color(0.08f, 0.06f, 0.06f);
            var helmet = new Color(0.22f, 0.24f, 0.27f);

            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    // SetPixels fills from the bottom row, so yu counts rows from the top of the
                    // image; shoulders at yu 16 and above therefore sit at the bottom.
                    int yu = Height - 1 - y; // top-first rows -> y-up texel
                    float nx = (x - 11.5f) / 8f, ny = (yu - 9f) / 8.5f;
                    float helmetD = nx * nx + ny * ny;
                    float fnx = (x - 11.5f) / 5.2f, fny = (yu - 9.5f) / 5.6f;
                    float faceD = fnx * fnx + fny * fny;
                    // Later layers overwrite earlier ones: background, then shoulders, then
                    // helmet, then skin; for example x=11, yu=9 gives helmetD of about 0.004 and
                    // faceD of about 0.017, so the pixel ends up as skin.
                    Color c = bg;
                    if (yu >= 16 && Mathf.Abs(x - 11.5f) < 10f) c = helmet; // shoulders
                    if (helmetD <= 1f) c = helmetD > 0.78f ? eye : face; // visor rim
                    if (faceD <= 1f) c = skin;
                    px[y * Width + x] = c;
                }
            }

            var rows = Expressions[(int)mood];
            for (int r = 0; r < rows.Length; r++)
            {
                for (int col = 0; col < rows[r].Length; col++)
                {
                    char ch = rows[r][col];
                    if (ch == '.') continue;
                    // Places the 8-wide grid in columns 8 to 15.
                    int x = 12 - 4 + col;
                    // Grid rows 0 to 2 land on rows 6 to 8 from the top, and rows 3 and 4 skip a
                    // line to land on rows 10 and 11.
                    int yu = 9 - 3 + r + (r >= 3 ? 1 : 0);
                    px[(Height - 1 - yu) * Width + x] = ch == 'o' ? Color.white : mouth;
                }
            }

            tex.SetPixels(px);
            // No mipmaps, and the pixel data stays readable, which GetPixels32 in CrackPixelCount
            // needs.
            tex.Apply(false, false);
            return tex;
        }

        static Texture2D BuildCrack(int stage)
        {
            var tex = NewTexture("PortraitCrack_" + stage, CrackWidth, CrackHeight);
            // Color32 defaults to zero alpha, so anything not on a stroke stays transparent.
            var px = new Color32[CrackWidth * CrackHeight];
            // Every stage reseeds with the same value and draws in the same order, so a higher
            // stage redraws all of a lower stage's strokes and then adds more.
            var rng = new System.Random(977);
            int segments = stage * 4;
            var center = new Vector2(CrackWidth * 0.72f, CrackHeight * 0.7f);

            for (int s = 0; s < segments; s++)
            {
                Vector2 from;
                // Stage 1 draws 4 strokes from the centre, stage 2 adds 4 from a second origin,
                // and every later stroke starts at a third.
                if (s < 4) from = center;
                else if (s < 8) from = new Vector2(CrackWidth * 0.18f, CrackHeight * 0.25f);
                else from = new Vector2(CrackWidth * 0.40f, CrackHeight * 0.85f);

                float ang = (float)rng.NextDouble() * 6.2832f;
                // Strokes run 12 to 33.6 one-pixel steps, since CrackWidth is 48.
                float length = CrackWidth * (0.25f + (float)rng.NextDouble() * 0.45f);
                var p = from;
                for (float t = 0f; t < length; t++)
                {
                    ang += ((float)rng.NextDouble() - 0.5f) * 0.7f;
                    p += new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                    int x = Mathf.RoundToInt(p.x), y = Mathf.RoundToInt(p.y);
                    // A walk that leaves the texture ends that stroke early rather than wrapping.
                    if (x < 0 || y < 0 || x >= CrackWidth || y >= CrackHeight) break;
                    // Alpha fades from 235 at the stroke start toward 120 at its full length.
                    byte a = (byte)Mathf.Lerp(235f, 120f, t / length);
                    px[y * CrackWidth + x] = new Color32(225, 240, 255, a);
                }
            }

            tex.SetPixels32(px);
            tex.Apply(false, false);
            return tex;
        }
    }
}

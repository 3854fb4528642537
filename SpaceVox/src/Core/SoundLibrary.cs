using System;
using System.Text;
using UnityEngine;

namespace SpaceVox.Core
{
    /// <summary>
    /// One set of clip alternatives for a cue, with its volume and pitch
    /// variation.
    /// </summary>
    [Serializable]
    public class SoundSet
    {
        public string name;
        public AudioClip[] clips = Array.Empty<AudioClip>();
        [Range(0f, 1.5f)] public float volume = 1f;

        /// <summary>Each play is pitched up or down by up to this fraction of 1.</summary>
        [Tooltip("Each play is pitched up or down by up to this fraction.")]
        [Range(0f, 0.3f)] public float pitchJitter = 0.04f;

        public bool HasClips => clips != null && clips.Length > 0;

        /// <summary>A random clip for one play; null when the set is empty.</summary>
        public AudioClip Pick()
        {
            // Random.Range with int arguments excludes the upper bound, so every index stays
            // within the array.
            return HasClips ? clips[UnityEngine.Random.Range(0, clips.Length)] : null;
        }
    }

    /// <summary>
    /// Which clips play for what. Clips are organised in folders under
    /// SfxFolder:
    ///   <cue> folder         -> cues[(int)cue], one clip played per event
    ///   Weapon_N folders     -> weaponsByDepth, by weapon stack depth
    ///   Thruster_Loop folder -> thrusterLoop, looped while a thruster burns
    /// </summary>
    [CreateAssetMenu(menuName = "SpaceVox/Sound Library", fileName = "SoundLibrary")]
    public class SoundLibrary : ScriptableObject
    {
        public const string SfxFolder = "Assets/Audio/Sfx";
        public const string WeaponFolderPrefix = "Weapon_";
        public const string ThrusterFolder = "Thruster_Loop";

        /// <summary>
        /// Number of weapon stack depths the library has sound sets for.
        /// </summary>
        public const int WeaponDepths = 6;

        /// <summary>Element 0 is a one-voxel gun.</summary>
        [Tooltip("Weapon fire by stack depth: element 0 is a one-voxel gun. "
               + "The last set also serves every deeper stack.")]
        public SoundSet[] weaponsByDepth = Array.Empty<SoundSet>();

        /// <summary>One set per SoundCue, in enum order.</summary>
        [Tooltip("One set per SoundCue, in enum order.")]
        public SoundSet[] cues = Array.Empty<SoundSet>();

        /// <summary>The looping thruster clip.</summary>
        public AudioClip thrusterLoop;

        /// <summary>Number of SoundCue values.</summary>
        public static int CueCount => Enum.GetValues(typeof(SoundCue)).Length;

        /// <summary>
        /// The folder name for a cue: its enum name with an underscore put
        /// before every capital letter after the first.
        /// </summary>
        public static string FolderFor(SoundCue cue)
        {
            string name = cue.ToString();
            var sb = new StringBuilder(name.Length + 4);
            for (int i = 0; i < name.Length; i++)
            {
                // For example, a cue named "ShieldUp" maps to the folder "Shield_Up".
                if (i > 0 && char.IsUpper(name[i])) sb.Append('_');
                sb.Append(name[i]);
            }
            return sb.ToString();
        }

        /// <summary>Folder for the clips of weapon stacks of one depth.</summary>
        public static string WeaponFolder(int depth) => WeaponFolderPrefix + depth;

        /// <summary>
        /// Index of the set a stack depth plays, clamped into the array;
        /// -1 when there are no sets.
        /// </summary>
        public static int WeaponSetIndex(int depth, int count)
        {
            // Depth 1 maps to index 0; depth 0 or below also plays the one-voxel set, and depths
            // past the array reuse the last set.
            return count > 0 ? Mathf.Clamp(depth, 1, count) - 1 : -1;
        }

        /// <summary>The set a stack of this depth plays, or null to stay silent.</summary>
        public SoundSet WeaponSet(int depth)
        {
            int chosen = WeaponSetIndex(depth, weaponsByDepth != null ? weaponsByDepth.Length : 0);
            if (chosen < 0) return null;

            // Search toward the single-voxel set first, then the deeper ones.
            for (int i = chosen; i >= 0; i--)
                if (weaponsByDepth[i] != null && weaponsByDepth[i].HasClips)
                    return weaponsByDepth[i];
            for (int i = chosen + 1; i < weaponsByDepth.Length; i++)
                if (weaponsByDepth[i] != null && weaponsByDepth[i].HasClips)
                    return weaponsByDepth[i];
            return null;
        }

        /// <summary>The set for a cue, or null when it has none.</summary>
        public SoundSet Cue(SoundCue cue)
        {
            int i = (int)cue;
            // A cues array shorter than the enum returns null for the later cues instead of
            // throwing.
            return cues != null && i >= 0 && i < cues.Length ? cues[i] : null;
        }
    }
}

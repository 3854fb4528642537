using SpaceVox.VoxelSystem;
using UnityEngine;

namespace SpaceVox.Core
{
    /// <summary>
    /// The shipyard's interface sounds: a click when the shipyard opens or is left, a short tick as the
    /// cursor lands on each ship, blips when a module is fitted or refused, and a fanfare as the launch
    /// button is hit. One small component watching <see cref="ShipChooser"/>'s events, so the interface
    /// needs no reference to the audio at all - and one place to turn it off.
    /// </summary>
    [RequireComponent(typeof(ShipChooser))]
    public class UiAudio : MonoBehaviour
    {
        /// <summary>
        /// This depends on ShipChooser, which RequireComponent guarantees is present for Awake.
        /// </summary>
        private ShipChooser chooser;
        private ShipAssembly assembly;
        private ChooserScreen previous;
        private bool launched;

        private void Awake()
        {
            chooser = GetComponent<ShipChooser>();
        }

        private void OnEnable()
        {
            chooser.OnScreenChanged += HandleScreenChanged;
            chooser.OnSelectionChanged += HandleSelectionChanged;
            chooser.OnLaunching += HandleLaunched;
        }

        private void OnDisable()
        {
            chooser.OnScreenChanged -= HandleScreenChanged;
            chooser.OnSelectionChanged -= HandleSelectionChanged;
            chooser.OnLaunching -= HandleLaunched;
            // Unhooking the assembly here stops a disabled component from still playing sounds.
            Listen(null);
        }

        private static void Play(SoundCue cue)
        {
            if (GameAudio.Instance != null) GameAudio.Instance.Play(cue);
        }

        private void HandleScreenChanged()
        {
            ChooserScreen screen = chooser.Screen;
            if (screen == ChooserScreen.Assembly)
            {
                // Listen swaps handlers. Entering with the same assembly again does not subscribe
                // twice.
                Listen(chooser.Assembly);   // the live assembly only exists while we are on it
                Play(SoundCue.UiClick);
            }
            else if (screen == ChooserScreen.Chooser && previous == ChooserScreen.Hidden && launched)
            {
                // Coming back after launching is a cancel, not the usual open. The flag is spent
                // here, so a later open from hidden is the usual one again.
                launched = false;
                Play(SoundCue.UiBack);
            }
            else if (screen == ChooserScreen.Chooser && previous == ChooserScreen.Assembly)
            {
                Play(SoundCue.UiClick);     // backing out of the shipyard
            }
            // The previous screen is recorded after the checks, so each branch compares against
            // the screen before this change.
            previous = screen;
        }

        private void HandleSelectionChanged(int player)
        {
            if (chooser.Screen == ChooserScreen.Chooser) Play(SoundCue.UiSelect);
        }

        private void HandleLaunched()
        {
            launched = true;
            Play(SoundCue.UiLaunch);
        }

        private void Listen(ShipAssembly target)
        {
            if (assembly == target) return;
            if (assembly != null)
            {
                assembly.OnChanged -= HandleAssemblyChanged;
                assembly.OnRefused -= HandleAssemblyRefused;
            }
            assembly = target;
            if (assembly == null) return;
            assembly.OnChanged += HandleAssemblyChanged;
            assembly.OnRefused += HandleAssemblyRefused;
        }

        private void HandleAssemblyChanged()
        {
            // A change fired while off the shipyard screen is silent.
            if (chooser.Screen == ChooserScreen.Assembly) Play(SoundCue.UiPlace);
        }

        private void HandleAssemblyRefused() => Play(SoundCue.UiRefuse);
    }
}

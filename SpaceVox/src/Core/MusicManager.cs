using UnityEngine;

namespace SpaceVox.Core
{
    /// <summary>
    /// The menu, battle and title music, faded in and out around the match.
    ///
    /// Each piece has its own looping source and its own fader: the wanted one fades
    /// up, the others fade down and stop once they are silent.
    /// </summary>
    public class MusicManager : MonoBehaviour
    {
        public const string MenuClipName = "Music_Menu";
        public const string BattleClipName = "Music_Battle";
        public const string IntroClipName = "Music_Intro";

        public const string AudioFolder = "Assets/Audio";

        /// <summary>
        /// Left unset, Start falls back to the MatchManager singleton; if neither exists no events
        /// are hooked and Target keeps its default value.
        /// </summary>
        [SerializeField] private MatchManager match;
        [SerializeField] private AudioClip menuClip;
        [SerializeField] private AudioClip battleClip;
        [SerializeField] private AudioClip introClip;
        /// <summary>
        /// Master gain: each source plays at its fader level times this, so 0.55 with a fader at
        /// 0.5 gives 0.275.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float volume = 0.55f;
        /// <summary>
        /// A fader crosses the full 0..1 range in this many seconds; zero or less makes every
        /// change instant.
        /// </summary>
        [SerializeField] private float fadeSeconds = 1.5f;

        private AudioSource menuSource;
        private AudioSource battleSource;
        private AudioSource introSource;
        /// <summary>
        /// Held so OnDestroy can unsubscribe from the same chooser that Start subscribed to.
        /// </summary>
        private ShipChooser chooser;

        /// <summary>The most recently woken instance.</summary>
        public static MusicManager Instance { get; private set; }

        public MusicTrack Target { get; private set; }
        public float MenuLevel { get; private set; }
        public float BattleLevel { get; private set; }
        public float IntroLevel { get; private set; }
        public AudioClip IntroClip => introClip;
        public bool IsIntroPlaying => introSource != null && introSource.isPlaying;
        public float FadeSeconds => fadeSeconds;
        public AudioClip MenuClip => menuClip;
        public AudioClip BattleClip => battleClip;

        /// <summary>Whether the source is actually producing sound, as opposed to having
        /// been given a clip and asked to start.</summary>
        public bool IsMenuPlaying => menuSource != null && menuSource.isPlaying;
        public bool IsBattlePlaying => battleSource != null && battleSource.isPlaying;

        /// <summary>
        /// Clears the singleton on entering play mode, since statics carry over when
        /// domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Instance = null;
        }

        /// <summary>The menu track during ship select, the battle track in every other
        /// state.</summary>
        public static MusicTrack TrackFor(MatchState state)
        {
            // Any state other than Setup, including ones added later, gets the battle track.
            return state == MatchState.Setup ? MusicTrack.Menu : MusicTrack.Battle;
        }

        /// <summary>
        /// The title screen of ship select gets the intro theme; every other screen
        /// follows <see cref="TrackFor(MatchState)"/>.
        /// </summary>
        public static MusicTrack TrackFor(MatchState state, ChooserScreen screen)
        {
            return state == MatchState.Setup && screen == ChooserScreen.Title
                ? MusicTrack.Intro
                : TrackFor(state);
        }

        /// <summary>
        /// One fade step. Separate from Tick so the rate is testable without playing
        /// audio. A non-positive fade time jumps straight to the target.
        /// </summary>
        public static float FadeStep(float level, bool wanted, float deltaTime, float fadeSeconds)
        {
            float target = wanted ? 1f : 0f;
            // Guards the division below; without it a zero fade time would divide by zero.
            if (fadeSeconds <= 0f) return target;
            // The step is a fraction of the full range: with fadeSeconds 1.5 and a 60 fps frame
            // (0.0167 s) the level moves about 0.011 per tick, reaching 1 from 0 in 1.5 s.
            return Mathf.MoveTowards(level, target, deltaTime / fadeSeconds);
        }

        public void SetIntroClip(AudioClip intro)
        {
            introClip = intro;
            // A source playing the old clip keeps playing it until it stops; the new clip starts
            // only on the next Play.
            if (introSource != null) introSource.clip = intro;
        }

        public void SetClips(AudioClip menu, AudioClip battle)
        {
            menuClip = menu;
            battleClip = battle;
            if (menuSource != null) menuSource.clip = menu;
            if (battleSource != null) battleSource.clip = battle;
        }

        public void SetTarget(MusicTrack track)
        {
            // Only records the wish; nothing audible changes until the next Tick moves the faders.
            Target = track;
        }

        /// <summary>Advance the faders and apply them to the sources. Extracted from
        /// Update so tests can drive it under EditMode.</summary>
        public void Tick(float deltaTime)
        {
            // All three faders run every tick, so during a crossfade the outgoing and incoming
            // tracks play together for up to fadeSeconds.
            MenuLevel = FadeStep(MenuLevel, Target == MusicTrack.Menu, deltaTime, fadeSeconds);
            BattleLevel = FadeStep(BattleLevel, Target == MusicTrack.Battle, deltaTime, fadeSeconds);
            Apply(menuSource, menuClip, MenuLevel);
            IntroLevel = FadeStep(IntroLevel, Target == MusicTrack.Intro, deltaTime, fadeSeconds);
            Apply(battleSource, battleClip, BattleLevel);
            Apply(introSource, introClip, IntroLevel);
        }

        private void Awake()
        {
            // Set unconditionally so an instance left over from an earlier play
            // session never keeps the slot.
            Instance = this;
            // Sources are created here, before any Start, so Tick from another object's Start or a
            // test finds them in place.
            menuSource = CreateSource(menuClip);
            battleSource = CreateSource(battleClip);
            introSource = CreateSource(introClip);
        }

        private void Start()
        {
            if (match == null) match = MatchManager.Instance;
            // Without a match no subscription is made, and OnDestroy then has nothing to remove.
            if (match == null) return;
            chooser = Object.FindFirstObjectByType<ShipChooser>();
            // The screen only changes the target during Setup, but it is watched in every
            // state so the title and menu tracks swap the moment the screen changes.
            if (chooser != null) chooser.OnScreenChanged += Refresh;
            match.OnStateChanged += HandleStateChanged;
            Refresh();
        }

        private void OnDestroy()
        {
            // Clears the slot only if it still points here, so a newer instance that woke later
            // keeps it.
            if (Instance == this) Instance = null;
            if (match != null) match.OnStateChanged -= HandleStateChanged;
            if (chooser != null) chooser.OnScreenChanged -= Refresh;
        }

        private void Update()
        {
            // Unscaled time so a paused game does not hold the music mid-fade.
            Tick(Time.unscaledDeltaTime);
        }

        private void HandleStateChanged(MatchState state) => Refresh();

        private void Refresh()
        {
            if (match == null) return;
            // With no chooser in the scene the screen is taken to be Title, so ship select plays
            // the intro theme.
            SetTarget(TrackFor(match.State,
                chooser != null ? chooser.Screen : ChooserScreen.Title));
        }

        /// <summary>Looping, 2D (the music has no position), silent at birth.</summary>
        private AudioSource CreateSource(AudioClip clip)
        {
            var source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;
            source.spatialBlend = 0f;
            source.volume = 0f;
            source.clip = clip;
            return source;
        }

        private void Apply(AudioSource source, AudioClip clip, float level)
        {
            if (source == null) return;
            // Volume is written even when the clip is null, so a source keeps tracking its fader
            // if a clip is assigned to it later.
            source.volume = level * volume;
            if (clip == null) return;
            // Stop once it hits zero rather than playing forever at zero: a looping
            // piece left running inaudibly is a decoder, a voice and a mix slot spent
            // on nothing.
            if (level <= 0f)
            {
                if (source.isPlaying) source.Stop();
                return;
            }
            // A source already playing is left alone, so a fade back up continues the loop where
            // it was rather than restarting it.
            if (source.isPlaying) return;
            // An unloaded clip does not start on Play(), so load its data first and
            // play only once it is loaded; this is retried every tick until it is.
            if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
            if (clip.loadState == AudioDataLoadState.Loaded) source.Play();
        }
    }
}

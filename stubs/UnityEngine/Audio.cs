// Stand-ins for Unity's audio, written for this project: holders that keep their samples and
// settings and play nothing; a source reads as playing for the length of its clip.
namespace UnityEngine
{
    public enum AudioDataLoadState
    {
        Unloaded,
        Loaded,
    }

    public class AudioClip : Object
    {
        float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[lengthSamples * channels],
            };

        public bool SetData(float[] source, int offsetSamples)
        {
            System.Array.Copy(source, 0, data, offsetSamples * channels, System.Math.Min(source.Length, data.Length - offsetSamples * channels));
            return true;
        }

        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        float startedAt;
        bool playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        /// <summary>
        /// Nothing here plays a clip on wake, unlike Unity; only Play starts the timed playback.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }

        public bool isPlaying
        {
            get
            {
                if (!playing || clip == null) return false;
                if (loop) return true;
                // Playing is judged by the clock alone: a 2 s clip at pitch 0.5 reads as playing
                // for 4 s.
                return Time.unscaledTime - startedAt < clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch));
            }
        }

        public void Play()
        {
            playing = true;
            startedAt = Time.unscaledTime;
        }

        public void Stop() => playing = false;
    }
}

// Stand-in for Unity's AudioSource: holds its clip and settings and tracks play time; nothing is heard.
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0
    }

    public class AudioSource : Behaviour
    {
        private bool playing;
        private float startedAt;
        private float startTime;
        private float oneShotEndsAt = float.NegativeInfinity;
        private AudioClip playingClip;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        /// <summary>
        /// This value is only stored. Nothing here starts playback when the source awakes, whereas
        /// Unity plays the clip on awake while this is true.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public float time
        {
            get
            {
                if (!ClipPlaying())
                {
                    return playing ? 0f : startTime;
                }
                float position = startTime + (Time.unscaledTime - startedAt) * pitch;
                return loop && playingClip.length > 0f ? position % playingClip.length : position;
            }
            set
            {
                startTime = value;
                startedAt = Time.unscaledTime;
            }
        }

        public bool isPlaying
        {
            get { return ClipPlaying() || Time.unscaledTime < oneShotEndsAt; }
        }

        /// <summary>
        /// This only records the clip and start time. Unity also outputs the clip's sound.
        /// </summary>
        public void Play()
        {
            if (clip == null)
            {
                return;
            }
            playingClip = clip;
            playing = true;
            startedAt = Time.unscaledTime;
        }

        public void Stop()
        {
            playing = false;
            startTime = 0f;
            oneShotEndsAt = float.NegativeInfinity;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null)
            {
                return;
            }
            float ends = Time.unscaledTime + (pitch > 0f ? clip.length / pitch : clip.length);
            if (ends > oneShotEndsAt)
            {
                oneShotEndsAt = ends;
            }
        }

        private bool ClipPlaying()
        {
            if (!playing || playingClip == null || playingClip != clip)
            {
                return false;
            }
            if (loop)
            {
                return true;
            }
            return startTime + (Time.unscaledTime - startedAt) * pitch < playingClip.length;
        }
    }
}

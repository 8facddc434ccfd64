// Stand-in for Unity's AudioClip: a named buffer of samples with its length; nothing is played.
using System;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0,
        OGGVORBIS = 14
    }

    public class AudioClip : Object
    {
        private float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        /// <summary>
        /// This is private here, unlike Unity's AudioClip, where frequency can be read.
        /// </summary>
        private int frequency { get; set; }

        public float length
        {
            get { return frequency > 0 ? (float)samples / frequency : 0f; }
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
            {
                throw new ArgumentException("AudioClip.Create needs a positive length, channel count and frequency.");
            }
            AudioClip clip = new AudioClip();
            clip.name = name;
            clip.samples = lengthSamples;
            clip.channels = channels;
            clip.frequency = frequency;
            return clip;
        }

        internal static AudioClip FromHeader(string name, int lengthSamples, int channels, int frequency)
        {
            AudioClip clip = new AudioClip();
            clip.name = name;
            clip.samples = lengthSamples;
            clip.channels = channels;
            clip.frequency = frequency;
            return clip;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples)
            {
                return false;
            }
            if (this.data == null)
            {
                this.data = new float[samples * channels];
            }
            int start = offsetSamples * channels;
            Array.Copy(data, 0, this.data, start, Math.Min(data.Length, this.data.Length - start));
            return true;
        }
    }
}

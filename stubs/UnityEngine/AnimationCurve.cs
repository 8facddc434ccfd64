// Stand-in for Unity's AnimationCurve and Keyframe: a list of keys sorted by time.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Keyframe
    {
        public float time;
        public float value;
        internal float inTangent;
        internal float outTangent;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
            inTangent = 0f;
            outTangent = 0f;
        }
    }

    public class AnimationCurve
    {
        private readonly List<Keyframe> keyList = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys)
        {
            foreach (Keyframe key in keys)
            {
                AddKey(key);
            }
        }

        public int length
        {
            get { return keyList.Count; }
        }

        /// <summary>
        /// The weight argument is ignored in this stub. Unity's AnimationCurve.SmoothTangents uses
        /// it to shape the smoothed tangents.
        /// </summary>
        public void SmoothTangents(int index, float weight)
        {
            Keyframe key = keyList[index];
            float slope = 0f;
            if (index > 0 && index < keyList.Count - 1)
            {
                Keyframe before = keyList[index - 1];
                Keyframe after = keyList[index + 1];
                float inSlope = (key.value - before.value) / (key.time - before.time);
                float outSlope = (after.value - key.value) / (after.time - key.time);
                slope = (inSlope + outSlope) * 0.5f;
            }
            key.inTangent = slope;
            key.outTangent = slope;
            keyList[index] = key;
        }

        public int AddKey(float time, float value)
        {
            return AddKey(new Keyframe(time, value));
        }

        private int AddKey(Keyframe key)
        {
            int index = 0;
            while (index < keyList.Count && keyList[index].time < key.time)
            {
                index++;
            }
            if (index < keyList.Count && keyList[index].time == key.time)
            {
                return -1;
            }
            keyList.Insert(index, key);
            return index;
        }
    }
}

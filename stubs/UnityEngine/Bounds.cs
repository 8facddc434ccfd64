// Stand-in for Unity's Bounds: an axis-aligned box given by center and extents.
using System;

namespace UnityEngine
{
    public struct Bounds : IEquatable<Bounds>
    {
        private Vector3 boundsCenter;
        private Vector3 boundsExtents;

        public Bounds(Vector3 center, Vector3 size)
        {
            boundsCenter = center;
            boundsExtents = size * 0.5f;
        }

        public Vector3 center
        {
            get { return boundsCenter; }
            set { boundsCenter = value; }
        }

        public Vector3 size
        {
            get { return boundsExtents * 2f; }
            set { boundsExtents = value * 0.5f; }
        }

        public Vector3 extents
        {
            get { return boundsExtents; }
            set { boundsExtents = value; }
        }

        public Vector3 min
        {
            get { return boundsCenter - boundsExtents; }
        }

        public Vector3 max
        {
            get { return boundsCenter + boundsExtents; }
        }

        /// <summary>
        /// This is internal here, while Unity's Bounds.SetMinMax is public.
        /// </summary>
        internal void SetMinMax(Vector3 min, Vector3 max)
        {
            boundsExtents = (max - min) * 0.5f;
            boundsCenter = min + boundsExtents;
        }

        public void Encapsulate(Vector3 point)
        {
            SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        }

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.min);
            Encapsulate(bounds.max);
        }

        public void Expand(Vector3 amount)
        {
            boundsExtents += amount * 0.5f;
        }

        public bool Contains(Vector3 point)
        {
            Vector3 lo = min;
            Vector3 hi = max;
            return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
        }

        public Vector3 ClosestPoint(Vector3 point)
        {
            return Vector3.Max(min, Vector3.Min(max, point));
        }

        public float SqrDistance(Vector3 point)
        {
            return (ClosestPoint(point) - point).sqrMagnitude;
        }

        public bool Equals(Bounds other)
        {
            return boundsCenter.Equals(other.boundsCenter) && boundsExtents.Equals(other.boundsExtents);
        }

        public override bool Equals(object obj)
        {
            return obj is Bounds b && Equals(b);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(boundsCenter, boundsExtents);
        }

        public override string ToString()
        {
            return "Center: " + boundsCenter + ", Extents: " + boundsExtents;
        }
    }
}

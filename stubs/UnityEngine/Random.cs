// Stand-in for Unity's Random: a pseudo-random source.
namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random source = new System.Random();

        /// <summary>
        /// Unity's Random.value and float Range can return the upper bound; here NextDouble stays
        /// below 1, so neither ever reaches it.
        /// </summary>
        public static float value
        {
            get { return (float)source.NextDouble(); }
        }

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (float)source.NextDouble() * (maxInclusive - minInclusive);
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            return maxExclusive > minInclusive ? source.Next(minInclusive, maxExclusive) : minInclusive;
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = source.NextDouble() * System.Math.PI * 2.0;
                double r = System.Math.Sqrt(source.NextDouble());
                return new Vector2((float)(System.Math.Cos(angle) * r), (float)(System.Math.Sin(angle) * r));
            }
        }
    }
}

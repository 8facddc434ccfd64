using GlobalEnums;
using UnityEngine;

namespace WeaverCrestMod
{
    // One probe shape, given as its hull points.
    internal sealed class WeaverHitboxDefinition
    {
        /// <summary>
        /// The array is stored as given, not copied.
        /// </summary>
        internal WeaverHitboxDefinition(Vector2[] points)
        {
            Points = points;
        }

        internal Vector2[] Points { get; private set; }
    }
}

// Stand-in for the game's nested fade groups: a base behaviour and a sprite-renderer group holding its base colour.
using UnityEngine;

namespace TeamCherry.NestedFadeGroup
{
    public abstract class NestedFadeGroupBase : MonoBehaviour
    {
    }

    public class NestedFadeGroupSpriteRenderer : NestedFadeGroupBase
    {
        public Color BaseColor { get; set; } = Color.white;
    }
}

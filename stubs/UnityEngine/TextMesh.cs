// Stand-in for Unity's TextMesh: holds its text and layout settings; nothing is drawn.
namespace UnityEngine
{
    /// <summary>
    /// Only two of Unity's nine anchors exist in this stub; their numbers match Unity's.
    /// </summary>
    public enum TextAnchor
    {
        UpperLeft = 0,
        MiddleCenter = 4
    }

    public enum TextAlignment
    {
        Left = 0,
        Center = 1
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text { get; set; } = string.Empty;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }
}

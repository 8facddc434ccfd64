// Stand-in for Unity's RectTransform: a UI transform that holds its rectangle.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Rect rect { get; internal set; }
    }
}

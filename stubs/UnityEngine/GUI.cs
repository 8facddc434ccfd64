// Stand-in for Unity's immediate-mode GUI (GUI, GUIUtility, Event): holds the GUI state; nothing is drawn.
namespace UnityEngine
{
    public enum EventType
    {
        Repaint = 7
    }

    public sealed class Event
    {
        public EventType type { get; set; }

        public static Event current { get; set; }
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void Box(Rect position, string text)
        {
        }

        public static void Label(Rect position, string text)
        {
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            float a = angle * Mathf.Deg2Rad;
            float c = Mathf.Cos(a);
            float s = Mathf.Sin(a);
            Matrix4x4 m = Matrix4x4.identity;
            m.m00 = c;
            m.m01 = -s;
            m.m10 = s;
            m.m11 = c;
            m.m03 = pivotPoint.x - c * pivotPoint.x + s * pivotPoint.y;
            m.m13 = pivotPoint.y - s * pivotPoint.x - c * pivotPoint.y;
            GUI.matrix = m * GUI.matrix;
        }
    }
}

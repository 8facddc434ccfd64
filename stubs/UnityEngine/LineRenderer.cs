// Stand-in for Unity's LineRenderer and TrailRenderer: hold their points, widths and colours; nothing is drawn.
namespace UnityEngine
{
    public enum LineTextureMode
    {
        Stretch = 0
    }

    public enum LineAlignment
    {
        View = 0
    }

    public class LineRenderer : Renderer
    {
        // A new line holds two points, a start and an end.
        private Vector3[] points = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        /// <summary>
        /// Stored apart from startWidth and endWidth, and it starts null. In Unity those two widths
        /// are read from and written to the line's width curve, so setting one changes the other;
        /// here none of them affects the others.
        /// </summary>
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;
        public LineAlignment alignment { get; set; } = LineAlignment.View;

        public int positionCount
        {
            get { return points.Length; }
            set
            {
                Vector3[] resized = new Vector3[System.Math.Max(0, value)];
                System.Array.Copy(points, resized, System.Math.Min(points.Length, resized.Length));
                points = resized;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            points[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            return points[index];
        }

        public void SetPositions(Vector3[] positions)
        {
            System.Array.Copy(positions, points, System.Math.Min(positions.Length, points.Length));
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool autodestruct { get; set; }
        public bool emitting { get; set; } = true;
    }
}

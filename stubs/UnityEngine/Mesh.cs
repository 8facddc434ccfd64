// Stand-in for Unity's Mesh: holds vertices, uvs and triangles and works out its bounds.
namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] vertexData = new Vector3[0];
        private Vector2[] uvData = new Vector2[0];
        private int[] triangleData = new int[0];
        private Color[] colorData = new Color[0];

        public Bounds bounds { get; set; }
        public int vertexCount { get { return vertexData.Length; } }

        public Vector3[] vertices
        {
            get { return (Vector3[])vertexData.Clone(); }
            set
            {
                vertexData = value != null ? (Vector3[])value.Clone() : new Vector3[0];
                RecalculateBounds();
            }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])uvData.Clone(); }
            set { uvData = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        }

        public int[] triangles
        {
            get { return (int[])triangleData.Clone(); }
            // Indices are not checked against the vertex count here. Unity rejects a triangle
            // array whose indices point past the vertices, and logs an error.
            set { triangleData = value != null ? (int[])value.Clone() : new int[0]; }
        }

        public Color[] colors
        {
            get { return (Color[])colorData.Clone(); }
            set { colorData = value != null ? (Color[])value.Clone() : new Color[0]; }
        }

        public Color32[] colors32
        {
            get
            {
                Color32[] result = new Color32[colorData.Length];
                for (int i = 0; i < colorData.Length; i++)
                {
                    result[i] = colorData[i];
                }
                return result;
            }
            set
            {
                colorData = new Color[value != null ? value.Length : 0];
                for (int i = 0; i < colorData.Length; i++)
                {
                    colorData[i] = value[i];
                }
            }
        }

        public void MarkDynamic()
        {
        }

        public void RecalculateBounds()
        {
            if (vertexData.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = vertexData[0];
            Vector3 max = vertexData[0];
            for (int i = 1; i < vertexData.Length; i++)
            {
                min = Vector3.Min(min, vertexData[i]);
                max = Vector3.Max(max, vertexData[i]);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }
}

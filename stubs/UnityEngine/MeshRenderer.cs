// Stand-in for Unity's MeshRenderer and MeshFilter: hold the mesh and its materials; nothing is drawn.
namespace UnityEngine
{
    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                MeshFilter filter = gameObject != null ? gameObject.GetComponent<MeshFilter>() : null;
                if (filter == null || filter.sharedMesh == null)
                {
                    return new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);
                }
                return WorldBounds(filter.sharedMesh.bounds);
            }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}

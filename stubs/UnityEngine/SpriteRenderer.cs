// Stand-in for Unity's SpriteRenderer: holds its sprite, tint and flips; nothing is drawn.
namespace UnityEngine
{
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }

        public override Bounds bounds
        {
            get
            {
                if (sprite == null)
                {
                    return new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);
                }
                Bounds local = sprite.bounds;
                Vector3 center = new Vector3(flipX ? -local.center.x : local.center.x, flipY ? -local.center.y : local.center.y, local.center.z);
                return WorldBounds(new Bounds(center, local.size));
            }
        }
    }
}

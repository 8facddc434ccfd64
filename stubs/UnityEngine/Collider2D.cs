// Stand-in for Unity's 2D colliders: shapes placed by the transform, with bounds used by the Physics2D queries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct ColliderDistance2D
    {
        public Vector2 normal { get; set; }
        public float distance { get; set; }
        public bool isValid { get; set; }

        public bool isOverlapped
        {
            get { return distance < 0f; }
        }
    }

    public class Collider2D : Behaviour
    {
        internal static readonly List<Collider2D> all = new List<Collider2D>();

        public Collider2D()
        {
            all.Add(this);
        }

        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public LayerMask excludeLayers { get; set; }

        public Rigidbody2D attachedRigidbody
        {
            get { return gameObject != null ? gameObject.GetComponentInParent<Rigidbody2D>(true) : null; }
        }

        internal bool Queryable
        {
            get { return !destroyed && isActiveAndEnabled; }
        }

        // The shape's outline in world space; a circle gives its centre and radius instead.
        internal virtual Vector2[] WorldOutline()
        {
            Vector3 p = transform.TransformPoint(offset);
            return new[] { new Vector2(p.x, p.y) };
        }

        public virtual Bounds bounds
        {
            get
            {
                Vector2[] pts = WorldOutline();
                Vector2 min = pts[0];
                Vector2 max = pts[0];
                foreach (Vector2 p in pts)
                {
                    min = new Vector2(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y));
                    max = new Vector2(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y));
                }
                Bounds b = new Bounds();
                b.SetMinMax(new Vector3(min.x, min.y, transform.position.z), new Vector3(max.x, max.y, transform.position.z));
                return b;
            }
        }

        public bool OverlapPoint(Vector2 point)
        {
            // OverlapPoint tests the point against the axis-aligned bounds box, not the shape as
            // Unity does, so a point in a corner of a circle's box counts as overlapping.
            Bounds b = bounds;
            return point.x >= b.min.x && point.x <= b.max.x && point.y >= b.min.y && point.y <= b.max.y;
        }

        public Vector2 ClosestPoint(Vector2 position)
        {
            // ClosestPoint clamps to the bounds box, not to the shape's edge as Unity does, so for
            // a circle or a rotated box the result can lie outside the shape.
            Bounds b = bounds;
            return new Vector2(Mathf.Clamp(position.x, b.min.x, b.max.x), Mathf.Clamp(position.y, b.min.y, b.max.y));
        }

        public ColliderDistance2D Distance(Collider2D collider)
        {
            // Distance is measured between the two bounds boxes, not between the shapes as Unity
            // measures it.
            Bounds a = bounds;
            Bounds o = collider.bounds;
            float dx = Math.Max(a.min.x - o.max.x, o.min.x - a.max.x);
            float dy = Math.Max(a.min.y - o.max.y, o.min.y - a.max.y);
            float distance = dx > 0f && dy > 0f ? (float)Math.Sqrt(dx * dx + dy * dy) : Math.Max(dx, dy);
            Vector2 pointA = ClosestPoint(o.center);
            Vector2 pointB = collider.ClosestPoint(pointA);
            Vector2 normal = (pointB - pointA).normalized;
            return new ColliderDistance2D { normal = normal, distance = distance, isValid = true };
        }

        public int Cast(Vector2 position, float angle, Vector2 direction, ContactFilter2D contactFilter, List<RaycastHit2D> results, float distance, bool ignoreSiblingColliders)
        {
            results.Clear();
            // The swept shape is the bounds box moved to position, and angle is never read,
            // whereas Unity casts the collider's own shape.
            Bounds b = bounds;
            Vector3 here = transform.position;
            Vector2 center = new Vector2(b.center.x - here.x + position.x, b.center.y - here.y + position.y);
            Rigidbody2D body = attachedRigidbody;
            foreach (RaycastHit2D hit in Physics2D.Sweep(center, new Vector2(b.extents.x, b.extents.y), direction, distance, c =>
                c != this && contactFilter.Accepts(c) && ((1 << c.gameObject.layer) & excludeLayers) == 0 && !Physics2D.GetIgnoreCollision(this, c)
                && !(ignoreSiblingColliders && body != null && c.attachedRigidbody == body)))
            {
                results.Add(hit);
            }
            return results.Count;
        }

        public uint GetShapeHash()
        {
            HashCode h = new HashCode();
            h.Add(GetType());
            foreach (Vector2 p in WorldOutline())
            {
                h.Add(p);
            }
            return (uint)h.ToHashCode();
        }

        public Mesh CreateMesh(bool useBodyPosition, bool useBodyRotation)
        {
            // useBodyPosition and useBodyRotation are ignored, so the mesh is always in world
            // space, built as a fan of triangles from the outline's first point.
            Vector2[] outline = WorldOutline();
            if (outline.Length < 3)
            {
                return null;
            }
            Vector3[] vertices = new Vector3[outline.Length];
            for (int i = 0; i < outline.Length; i++)
            {
                vertices[i] = outline[i];
            }
            int[] triangles = new int[(outline.Length - 2) * 3];
            for (int i = 0; i < outline.Length - 2; i++)
            {
                triangles[i * 3] = 0;
                triangles[i * 3 + 1] = i + 1;
                triangles[i * 3 + 2] = i + 2;
            }
            Mesh mesh = new Mesh();
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            return mesh;
        }

        internal override void DestroyComponent()
        {
            all.Remove(this);
            base.DestroyComponent();
        }

        internal Vector2[] Transformed(IList<Vector2> local)
        {
            Vector2[] result = new Vector2[local.Count];
            for (int i = 0; i < local.Count; i++)
            {
                Vector3 p = transform.TransformPoint(local[i] + offset);
                result[i] = new Vector2(p.x, p.y);
            }
            return result;
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        internal override Vector2[] WorldOutline()
        {
            float x = size.x * 0.5f;
            float y = size.y * 0.5f;
            return Transformed(new[] { new Vector2(-x, -y), new Vector2(x, -y), new Vector2(x, y), new Vector2(-x, y) });
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;

        internal override Vector2[] WorldOutline()
        {
            Vector2[] local = new Vector2[24];
            for (int i = 0; i < local.Length; i++)
            {
                float a = i * Mathf.PI * 2f / local.Length;
                local[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius;
            }
            return Transformed(local);
        }
    }

    public class PolygonCollider2D : Collider2D
    {
        private readonly List<Vector2[]> paths = new List<Vector2[]>();

        public int pathCount
        {
            get { return paths.Count; }
            set
            {
                while (paths.Count < value)
                {
                    paths.Add(new Vector2[0]);
                }
                if (paths.Count > value)
                {
                    paths.RemoveRange(value, paths.Count - value);
                }
            }
        }

        public Vector2[] points
        {
            get { return paths.Count > 0 ? (Vector2[])paths[0].Clone() : new Vector2[0]; }
            set { SetPath(0, value); }
        }

        public Vector2[] GetPath(int index)
        {
            return (Vector2[])paths[index].Clone();
        }

        public void SetPath(int index, Vector2[] points)
        {
            if (index >= paths.Count)
            {
                pathCount = index + 1;
            }
            paths[index] = points != null ? (Vector2[])points.Clone() : new Vector2[0];
        }

        internal override Vector2[] WorldOutline()
        {
            List<Vector2> all = new List<Vector2>();
            foreach (Vector2[] p in paths)
            {
                all.AddRange(p);
            }
            return all.Count > 0 ? Transformed(all) : base.WorldOutline();
        }
    }

    public class EdgeCollider2D : Collider2D
    {
        private Vector2[] edgePoints = { new Vector2(-0.5f, 0f), new Vector2(0.5f, 0f) };

        public Vector2[] points
        {
            get { return (Vector2[])edgePoints.Clone(); }
            set { edgePoints = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        }

        internal override Vector2[] WorldOutline()
        {
            return edgePoints.Length > 0 ? Transformed(edgePoints) : base.WorldOutline();
        }
    }

    public class CompositeCollider2D : Collider2D
    {
        public enum GeometryType
        {
            Outlines = 0,
            Polygons = 1
        }

        public GeometryType geometryType { get; set; }

        // The paths are the outlines of the other colliders on this object, in local space.
        private List<Vector2[]> Paths()
        {
            List<Vector2[]> paths = new List<Vector2[]>();
            // Every other collider on the object becomes its own path, with nothing merged and
            // geometryType never read, whereas Unity merges only the colliders set to be used by
            // the composite.
            foreach (Collider2D c in gameObject.GetComponents<Collider2D>())
            {
                if (c != this)
                {
                    Vector2[] world = c.WorldOutline();
                    Vector2[] local = new Vector2[world.Length];
                    for (int i = 0; i < world.Length; i++)
                    {
                        Vector3 p = transform.InverseTransformPoint(world[i]);
                        local[i] = new Vector2(p.x, p.y) - offset;
                    }
                    paths.Add(local);
                }
            }
            return paths;
        }

        public int pathCount
        {
            get { return Paths().Count; }
        }

        public int GetPathPointCount(int index)
        {
            return Paths()[index].Length;
        }

        public int GetPath(int index, Vector2[] points)
        {
            Vector2[] path = Paths()[index];
            int n = Math.Min(path.Length, points.Length);
            Array.Copy(path, points, n);
            return n;
        }

        internal override Vector2[] WorldOutline()
        {
            List<Vector2> all = new List<Vector2>();
            foreach (Vector2[] p in Paths())
            {
                all.AddRange(p);
            }
            return all.Count > 0 ? Transformed(all) : base.WorldOutline();
        }
    }
}

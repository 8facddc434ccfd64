// Stand-in for Unity's 2D physics result and filter types: RaycastHit2D, ContactFilter2D, Collision2D, ContactPoint2D.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity's RaycastHit2D converts implicitly to bool, giving true when a collider was hit; this
    /// stub has no such conversion, so a test like if (hit) does not compile.
    /// </summary>
    public struct RaycastHit2D
    {
        private readonly Collider2D hitCollider;

        internal RaycastHit2D(Collider2D collider, Vector2 point, Vector2 normal, float distance)
        {
            hitCollider = collider;
            this.point = point;
            this.normal = normal;
            this.distance = distance;
        }

        public Collider2D collider
        {
            get { return hitCollider; }
        }

        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
        public float distance { get; set; }
    }

    public struct ContactFilter2D
    {
        public bool useTriggers;
        internal bool useLayerMask;
        internal LayerMask layerMask;

        public void SetLayerMask(LayerMask layerMask)
        {
            this.layerMask = layerMask;
            useLayerMask = true;
        }

        internal bool Accepts(Collider2D c)
        {
            if (c.isTrigger && !useTriggers)
            {
                return false;
            }
            if (useLayerMask && ((1 << c.gameObject.layer) & layerMask) == 0)
            {
                return false;
            }
            return true;
        }
    }

    public struct ContactPoint2D
    {
        public Vector2 normal { get; set; }
    }

    public class Collision2D
    {
        internal readonly List<ContactPoint2D> contacts = new List<ContactPoint2D>();

        public Collider2D collider { get; set; }

        public GameObject gameObject
        {
            get { return collider != null ? collider.gameObject : null; }
        }

        public int contactCount
        {
            get { return contacts.Count; }
        }

        public ContactPoint2D GetContact(int index)
        {
            return contacts[index];
        }
    }
}

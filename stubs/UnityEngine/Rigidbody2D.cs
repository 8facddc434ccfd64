// Stand-in for Unity's Rigidbody2D: holds its body settings and velocity; a physics step moves it by its velocity (no forces, no contacts).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RigidbodyType2D
    {
        Dynamic = 0,
        Kinematic = 1,
        Static = 2
    }

    public enum RigidbodyInterpolation2D
    {
        None = 0,
        Interpolate = 1
    }

    [Flags]
    public enum RigidbodyConstraints2D
    {
        None = 0,
        FreezePositionX = 1,
        FreezePositionY = 2,
        FreezeRotation = 4
    }

    public sealed class Rigidbody2D : Component
    {
        internal static readonly List<Rigidbody2D> all = new List<Rigidbody2D>();

        private Vector2? pendingPosition;

        public Rigidbody2D()
        {
            all.Add(this);
        }

        public Vector2 linearVelocity { get; set; }

        public Vector2 velocity
        {
            get { return linearVelocity; }
            set { linearVelocity = value; }
        }

        public float angularVelocity { get; set; }
        public float gravityScale { get; set; } = 1f;
        public RigidbodyType2D bodyType { get; set; }
        public RigidbodyInterpolation2D interpolation { get; set; }
        public RigidbodyConstraints2D constraints { get; set; }
        public bool simulated { get; set; } = true;

        public Vector2 position
        {
            get
            {
                Vector3 p = transform.position;
                return new Vector2(p.x, p.y);
            }
            set { transform.position = new Vector3(value.x, value.y, transform.position.z); }
        }

        public float rotation
        {
            get { return transform.rotation.eulerAngles.z; }
            set { transform.rotation = Quaternion.Euler(0f, 0f, value); }
        }

        public void MovePosition(Vector2 position)
        {
            pendingPosition = position;
        }

        /// <summary>
        /// Empty here, since bodies never sleep in this stub; Unity wakes a sleeping body.
        /// </summary>
        public void WakeUp()
        {
        }

        public int GetAttachedColliders(Collider2D[] results)
        {
            int n = 0;
            foreach (Collider2D c in gameObject.GetComponentsInChildren<Collider2D>(true))
            {
                if (n < results.Length && c.attachedRigidbody == this)
                {
                    results[n++] = c;
                }
            }
            return n;
        }

        internal void Step(float dt)
        {
            if (destroyed || !simulated || gameObject == null || !gameObject.activeInHierarchy || bodyType == RigidbodyType2D.Static)
            {
                pendingPosition = null;
                return;
            }
            if (pendingPosition.HasValue)
            {
                position = pendingPosition.Value;
                pendingPosition = null;
                return;
            }
            Vector2 v = linearVelocity;
            if ((constraints & RigidbodyConstraints2D.FreezePositionX) != 0)
            {
                v.x = 0f;
            }
            if ((constraints & RigidbodyConstraints2D.FreezePositionY) != 0)
            {
                v.y = 0f;
            }
            if (v != Vector2.zero)
            {
                position += v * dt;
            }
            if (angularVelocity != 0f && (constraints & RigidbodyConstraints2D.FreezeRotation) == 0)
            {
                rotation += angularVelocity * dt;
            }
        }

        internal override void DestroyComponent()
        {
            all.Remove(this);
            base.DestroyComponent();
        }
    }
}

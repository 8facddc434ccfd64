// Stand-in for Unity's Physics2D: queries test the bounds of active, enabled colliders; Simulate moves bodies by their velocity
// and sends trigger messages between overlapping colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum SimulationMode2D
    {
        FixedUpdate = 0,
        Update = 1,
        Script = 2
    }

    public static class Physics2D
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        private static readonly HashSet<(int, int)> ignoredPairs = new HashSet<(int, int)>();

        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);
        public static float defaultContactOffset { get; set; } = 0.01f;
        public static bool queriesHitTriggers { get; set; } = true;
        public static SimulationMode2D simulationMode { get; set; } = SimulationMode2D.FixedUpdate;

        // Bodies

        public static bool Simulate(float step)
        {
            foreach (Rigidbody2D body in Rigidbody2D.all.ToArray())
            {
                body.Step(step);
            }
            // Bodies only move and trigger messages are sent; unlike Unity, contacts are not
            // resolved and no OnCollisionEnter2D, OnCollisionStay2D or OnCollisionExit2D messages
            // are sent.
            SendTriggerMessages();
            return true;
        }

        private static Dictionary<(int, int), (Collider2D, Collider2D)> triggerContacts = new Dictionary<(int, int), (Collider2D, Collider2D)>();

        // Pairs of active, enabled colliders whose bounds overlap and of which one is a trigger (not on the same body, not
        // ignored, not excluded by layer) get OnTriggerEnter2D, then OnTriggerStay2D while they overlap, then OnTriggerExit2D.
        private static void SendTriggerMessages()
        {
            Collider2D[] live = Collider2D.all.FindAll(c => c.Queryable).ToArray();
            Dictionary<(int, int), (Collider2D, Collider2D)> now = new Dictionary<(int, int), (Collider2D, Collider2D)>();
            for (int i = 0; i < live.Length; i++)
            {
                for (int j = i + 1; j < live.Length; j++)
                {
                    Collider2D a = live[i];
                    Collider2D b = live[j];
                    Rigidbody2D body = a.attachedRigidbody;
                    // Neither collider needs a Rigidbody2D here. Unity sends trigger messages only
                    // when at least one collider of the pair has one, so two triggers without
                    // bodies report contacts here that Unity would never send.
                    if ((a.isTrigger || b.isTrigger) && (body == null || body != b.attachedRigidbody) && !GetIgnoreCollision(a, b)
                        && ((1 << b.gameObject.layer) & a.excludeLayers) == 0 && ((1 << a.gameObject.layer) & b.excludeLayers) == 0)
                    {
                        Bounds x = a.bounds;
                        Bounds y = b.bounds;
                        if (x.min.x <= y.max.x && x.max.x >= y.min.x && x.min.y <= y.max.y && x.max.y >= y.min.y)
                        {
                            now[PairKey(a, b)] = (a, b);
                        }
                    }
                }
            }
            Dictionary<(int, int), (Collider2D, Collider2D)> before = triggerContacts;
            triggerContacts = now;
            foreach (KeyValuePair<(int, int), (Collider2D, Collider2D)> pair in now)
            {
                SendTrigger(before.ContainsKey(pair.Key) ? "OnTriggerStay2D" : "OnTriggerEnter2D", pair.Value.Item1, pair.Value.Item2);
            }
            foreach (KeyValuePair<(int, int), (Collider2D, Collider2D)> pair in before)
            {
                if (!now.ContainsKey(pair.Key))
                {
                    SendTrigger("OnTriggerExit2D", pair.Value.Item1, pair.Value.Item2);
                }
            }
        }

        private static void SendTrigger(string message, Collider2D a, Collider2D b)
        {
            if (a != null && a.gameObject != null)
            {
                a.gameObject.SendMessage(message, b, SendMessageOptions.DontRequireReceiver);
            }
            if (b != null && b.gameObject != null)
            {
                b.gameObject.SendMessage(message, a, SendMessageOptions.DontRequireReceiver);
            }
        }

        /// <summary>
        /// The body is empty here; in Unity this call pushes pending Transform changes into the
        /// physics world.
        /// </summary>
        public static void SyncTransforms()
        {
        }

        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null)
            {
                return;
            }
            (int, int) key = PairKey(collider1, collider2);
            if (ignore)
            {
                ignoredPairs.Add(key);
            }
            else
            {
                ignoredPairs.Remove(key);
            }
        }

        public static bool GetIgnoreCollision(Collider2D collider1, Collider2D collider2)
        {
            return collider1 != null && collider2 != null && ignoredPairs.Contains(PairKey(collider1, collider2));
        }

        private static (int, int) PairKey(Collider2D a, Collider2D b)
        {
            int x = a.GetInstanceID();
            int y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        // No layer pair is set to ignore each other in this stand-in.
        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            return false;
        }

        // Query core

        private static Predicate<Collider2D> MaskFilter(int layerMask, float minDepth, float maxDepth)
        {
            return c =>
            {
                if (((1 << c.gameObject.layer) & layerMask) == 0 || (c.isTrigger && !queriesHitTriggers))
                {
                    return false;
                }
                float z = c.transform.position.z;
                return z >= minDepth && z <= maxDepth;
            };
        }

        private static List<Collider2D> Candidates(Predicate<Collider2D> accept)
        {
            List<Collider2D> result = new List<Collider2D>();
            foreach (Collider2D c in Collider2D.all.ToArray())
            {
                if (c.Queryable && accept(c))
                {
                    result.Add(c);
                }
            }
            return result;
        }

        private static Collider2D[] OverlapArea(Vector2 min, Vector2 max, Predicate<Collider2D> accept)
        {
            List<Collider2D> result = new List<Collider2D>();
            foreach (Collider2D c in Candidates(accept))
            {
                Bounds b = c.bounds;
                if (b.min.x <= max.x && b.max.x >= min.x && b.min.y <= max.y && b.max.y >= min.y)
                {
                    result.Add(c);
                }
            }
            return result.ToArray();
        }

        private static Collider2D[] OverlapCircleCore(Vector2 point, float radius, Predicate<Collider2D> accept)
        {
            List<Collider2D> result = new List<Collider2D>();
            foreach (Collider2D c in Candidates(accept))
            {
                if ((c.ClosestPoint(point) - point).sqrMagnitude <= radius * radius)
                {
                    result.Add(c);
                }
            }
            return result.ToArray();
        }

        private static void BoxExtents(Vector2 size, float angle, out Vector2 half)
        {
            float a = angle * Mathf.Deg2Rad;
            float c = Math.Abs(Mathf.Cos(a));
            float s = Math.Abs(Mathf.Sin(a));
            // The rotated box becomes the axis-aligned box around it, so angled queries reach
            // further than Unity's exact rotated box. For example, size (2, 1) at 45 degrees gives
            // half extents of about (1.06, 1.06).
            half = new Vector2((size.x * c + size.y * s) * 0.5f, (size.x * s + size.y * c) * 0.5f);
        }

        // Sweeps a box of the given half extents from center along direction, against collider bounds; nearest first.
        internal static List<RaycastHit2D> Sweep(Vector2 center, Vector2 half, Vector2 direction, float distance, Predicate<Collider2D> accept)
        {
            List<RaycastHit2D> hits = new List<RaycastHit2D>();
            Vector2 dir = direction.normalized;
            if (float.IsInfinity(distance) || distance > 1e6f)
            {
                distance = 1e6f;
            }
            foreach (Collider2D c in Candidates(accept))
            {
                Bounds b = c.bounds;
                Vector2 min = new Vector2(b.min.x - half.x, b.min.y - half.y);
                Vector2 max = new Vector2(b.max.x + half.x, b.max.y + half.y);
                if (RayBox(center, dir, distance, min, max, out float t, out Vector2 normal))
                {
                    hits.Add(new RaycastHit2D(c, c.ClosestPoint(center + dir * t), normal, t));
                }
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        private static bool RayBox(Vector2 origin, Vector2 dir, float distance, Vector2 min, Vector2 max, out float t, out Vector2 normal)
        {
            t = 0f;
            normal = -dir;
            if (origin.x >= min.x && origin.x <= max.x && origin.y >= min.y && origin.y <= max.y)
            {
                return true;
            }
            float tMin = float.NegativeInfinity;
            float tMax = float.PositiveInfinity;
            Vector2 enterNormal = Vector2.zero;
            for (int axis = 0; axis < 2; axis++)
            {
                float o = axis == 0 ? origin.x : origin.y;
                float d = axis == 0 ? dir.x : dir.y;
                float lo = axis == 0 ? min.x : min.y;
                float hi = axis == 0 ? max.x : max.y;
                if (Math.Abs(d) < 1e-9f)
                {
                    if (o < lo || o > hi)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (lo - o) / d;
                float t2 = (hi - o) / d;
                float sign = -1f;
                if (t1 > t2)
                {
                    float tmp = t1;
                    t1 = t2;
                    t2 = tmp;
                    sign = 1f;
                }
                if (t1 > tMin)
                {
                    tMin = t1;
                    enterNormal = axis == 0 ? new Vector2(sign, 0f) : new Vector2(0f, sign);
                }
                tMax = Math.Min(tMax, t2);
            }
            if (tMin > tMax || tMin < 0f || tMin > distance)
            {
                return false;
            }
            t = tMin;
            normal = enterNormal;
            return true;
        }

        private static RaycastHit2D First(List<RaycastHit2D> hits)
        {
            return hits.Count > 0 ? hits[0] : default(RaycastHit2D);
        }

        private static int Fill<T>(IList<T> source, T[] results)
        {
            int n = Math.Min(source.Count, results.Length);
            for (int i = 0; i < n; i++)
            {
                results[i] = source[i];
            }
            return n;
        }

        // Raycasts and casts

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return First(Sweep(origin, Vector2.zero, direction, distance, MaskFilter(layerMask, minDepth, maxDepth)));
        }

        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return Sweep(origin, Vector2.zero, direction, distance, MaskFilter(layerMask, minDepth, maxDepth)).ToArray();
        }

        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            Vector2 delta = end - start;
            return First(Sweep(start, Vector2.zero, delta, delta.magnitude, MaskFilter(layerMask, minDepth, maxDepth)));
        }

        public static RaycastHit2D BoxCast(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            BoxExtents(size, angle, out Vector2 half);
            return First(Sweep(origin, half, direction, distance, MaskFilter(layerMask, minDepth, maxDepth)));
        }

        public static RaycastHit2D[] BoxCastAll(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            BoxExtents(size, angle, out Vector2 half);
            return Sweep(origin, half, direction, distance, MaskFilter(layerMask, minDepth, maxDepth)).ToArray();
        }

        public static RaycastHit2D CircleCast(Vector2 origin, float radius, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            // The circle is swept as a square with half extent radius, so a collider near the
            // square's corners is hit here, where Unity's round cast would miss it.
            return First(Sweep(origin, new Vector2(radius, radius), direction, distance, MaskFilter(layerMask, minDepth, maxDepth)));
        }

        public static RaycastHit2D[] CircleCastAll(Vector2 origin, float radius, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return Sweep(origin, new Vector2(radius, radius), direction, distance, MaskFilter(layerMask, minDepth, maxDepth)).ToArray();
        }

        // Overlaps

        public static Collider2D OverlapPoint(Vector2 point, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            Collider2D[] all = OverlapArea(point, point, MaskFilter(layerMask, minDepth, maxDepth));
            return all.Length > 0 ? all[0] : null;
        }

        public static Collider2D[] OverlapPointAll(Vector2 point, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return OverlapArea(point, point, MaskFilter(layerMask, minDepth, maxDepth));
        }

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            return OverlapCircleCore(point, radius, MaskFilter(layerMask, minDepth, maxDepth));
        }

        public static Collider2D OverlapBox(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            Collider2D[] all = OverlapBoxAll(point, size, angle, layerMask, minDepth, maxDepth);
            return all.Length > 0 ? all[0] : null;
        }

        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity)
        {
            BoxExtents(size, angle, out Vector2 half);
            return OverlapArea(point - half, point + half, MaskFilter(layerMask, minDepth, maxDepth));
        }

        public static int OverlapBox(Vector2 point, Vector2 size, float angle, ContactFilter2D contactFilter, Collider2D[] results)
        {
            BoxExtents(size, angle, out Vector2 half);
            return Fill(OverlapArea(point - half, point + half, contactFilter.Accepts), results);
        }
    }
}

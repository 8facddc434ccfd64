/*
 * Swaps the polygon geometry of a NailSlash's private collider, reached through reflection, and
 * can put the captured geometry back. Each apply call first restores any earlier change, then
 * snapshots the collider's paths into a static table keyed by slash. ApplyNativeInset scales those
 * paths, Apply sets one fixed polygon, and ApplyAnimated stores frame paths that SetFrame writes
 * to the collider. For the three normal moves, SetFrame merges them into one convex hull that
 * reaches back over the hero's body. Restore and RestoreAll write snapshots back and drop them.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeaverCrestMod
{
    /// <summary>One-shot replacement of native attack geometry. Nothing is mutated
    /// without a concrete replacement and every original path can be restored.</summary>
    internal static class WeaverHitboxStore
    {
        /// <summary>
        /// When its value is null or not a PolygonCollider2D, the apply calls store no snapshot.
        /// </summary>
        private static readonly FieldInfo PolygonField = AccessTools.Field(typeof(NailSlash), "poly");
        /// <summary>
        /// At most one snapshot per slash, used by Restore.
        /// </summary>
        private static readonly Dictionary<NailSlash, WeaverHitboxSnapshot> Snapshots
            = new Dictionary<NailSlash, WeaverHitboxSnapshot>();

        internal static void ApplyNativeInset(NailSlash slash, float inset)
        {
            if (slash == null) return;
            // Restoring first makes the snapshot native, so insets don't compound: 0.8 then 0.5
            // gives 0.5 of native, not 0.4.
            Restore(slash);
            PolygonCollider2D collider = PolygonField.GetValue(slash) as PolygonCollider2D;
            if (collider == null) return;
            var snapshot = Capture(collider);
            Snapshots[slash] = snapshot;
            for (int path = 0; path < snapshot.Paths.Length; path++)
            {
                Vector2[] points = (Vector2[])snapshot.Paths[path].Clone();
                // Scales about the collider's local origin: inset 0.8 turns (2, 1) into (1.6,
                // 0.8). The clone keeps the snapshot intact.
                for (int point = 0; point < points.Length; point++) points[point] *= inset;
                collider.SetPath(path, points);
            }
        }

        internal static void Apply(NailSlash slash, WeaverHitboxDefinition definition)
        {
            // Under three points nothing changes, and any earlier change stays.
            if (slash == null || definition == null || definition.Points == null || definition.Points.Length < 3) return;
            Restore(slash);
            PolygonCollider2D collider = PolygonField.GetValue(slash) as PolygonCollider2D;
            if (collider == null) return;
            var snapshot = new WeaverHitboxSnapshot();
            snapshot.Collider = collider;
            snapshot.Paths = new Vector2[collider.pathCount][];
            for (int path = 0; path < collider.pathCount; path++) snapshot.Paths[path] = collider.GetPath(path);
            Snapshots[slash] = snapshot;
            // All native paths collapse into the single definition path.
            collider.pathCount = 1;
            collider.SetPath(0, definition.Points);
        }

        internal static void ApplyAnimated(NailSlash slash, string moveId, Vector2[][] framePaths)
        {
            // The first frame must be a polygon, or nothing is applied.
            if (slash == null || framePaths == null || framePaths.Length == 0 ||
                framePaths[0] == null || framePaths[0].Length < 3) return;
            Restore(slash);
            PolygonCollider2D collider = PolygonField.GetValue(slash) as PolygonCollider2D;
            if (collider == null) return;
            var snapshot = Capture(collider);
            snapshot.AnimatedFramePaths = framePaths;
            snapshot.MoveId = moveId;
            Snapshots[slash] = snapshot;
            // The frame geometry is already in place when this returns.
            SetFrame(slash, 0);
        }

        /// <summary>
        /// Acts only on slashes set up by ApplyAnimated; other snapshots hold no frame paths.
        /// </summary>
        internal static void SetFrame(NailSlash slash, int frameIndex)
        {
            WeaverHitboxSnapshot snapshot;
            if (slash == null || !Snapshots.TryGetValue(slash, out snapshot) ||
                snapshot.Collider == null || snapshot.AnimatedFramePaths == null ||
                snapshot.AnimatedFramePaths.Length == 0) return;
            Vector2[][] frames = snapshot.AnimatedFramePaths;
            int validCount = 0;
            // Null frames and frames under three points are skipped; counting first lets pathCount
            // match the paths written.
            for (int frame = 0; frame < frames.Length; frame++) if (frames[frame] != null && frames[frame].Length >= 3) validCount++;
            if (validCount == 0) return;
            Vector2[] fill = BuildCloseRangeFill(snapshot.MoveId, frames, snapshot.Collider);
            if (fill != null)
            {
                snapshot.Collider.pathCount = 1;
                snapshot.Collider.SetPath(0, fill);
                return;
            }
            // Each valid frame becomes its own path after WeaverSlashSkin's per-move transform.
            snapshot.Collider.pathCount = validCount;
            int write = 0;
            for (int frame = 0; frame < frames.Length; frame++)
            {
                if (frames[frame] != null && frames[frame].Length >= 3)
                    snapshot.Collider.SetPath(write++, WeaverSlashSkin.TransformHitboxPath(snapshot.MoveId, frames[frame]));
            }
        }

        /// <summary>
        /// Returns null for any other move, or when fewer than three points result, so SetFrame
        /// falls back to separate paths.
        /// </summary>
        private static Vector2[] BuildCloseRangeFill(string moveId, Vector2[][] frames, PolygonCollider2D collider)
        {
            if (moveId != "normal_1" && moveId != "normal_2" && moveId != "normal_3") return null;
            var points = new List<Vector2>();
            for (int frame = 0; frame < frames.Length; frame++)
            {
                if (frames[frame] == null || frames[frame].Length < 3) continue;
                Vector2[] transformed = WeaverSlashSkin.TransformHitboxPath(moveId, frames[frame]);
                for (int point = 0; point < transformed.Length; point++) points.Add(transformed[point]);
            }
            if (points.Count < 3) return null;
            HeroController hero = HeroController.instance;
            // Without a hero collider the hull covers only the slash points.
            Collider2D heroCollider = hero != null ? hero.GetComponent<Collider2D>() : null;
            if (heroCollider != null)
            {
                Bounds bounds = heroCollider.bounds;
                // Samples both hero edges just above the bottom and at mid-height, so the hull
                // reaches back over the body.
                float lowerY = bounds.min.y + 0.04f;
                Vector3[] heroSample = new Vector3[]
                {
                    new Vector3(bounds.min.x, lowerY),
                    new Vector3(bounds.max.x, lowerY),
                    new Vector3(bounds.min.x, bounds.center.y),
                    new Vector3(bounds.max.x, bounds.center.y)
                };
                // Path coordinates are collider-local minus the offset, so world points are
                // inverse-transformed and then the offset is subtracted.
                for (int index = 0; index < heroSample.Length; index++) points.Add((Vector2)collider.transform.InverseTransformPoint(heroSample[index]) - collider.offset);
                // Starts at the hero's leading edge and moves to the point furthest ahead in world
                // x for the facing direction.
                float advance = hero.cState.facingRight ? bounds.max.x : bounds.min.x;
                for (int point = 0; point < points.Count; point++)
                {
                    float pointX = collider.transform.TransformPoint(points[point] + collider.offset).x;
                    advance = hero.cState.facingRight ? Mathf.Max(advance, pointX) : Mathf.Min(advance, pointX);
                }
                // Adds a low point at that furthest x; facing right with hero edge 1.0 and a slash
                // point at world x 3.2, it lands at x 3.2.
                points.Add((Vector2)collider.transform.InverseTransformPoint(new Vector3(advance, lowerY)) - collider.offset);
            }
            return BuildConvexHull(points);
        }

        /// <summary>
        /// Monotone chain: sort by x then y, build a lower chain left to right, then an upper chain
        /// right to left. The sort reorders the caller's list.
        /// </summary>
        private static Vector2[] BuildConvexHull(List<Vector2> source)
        {
            source.Sort((Vector2 left, Vector2 right) =>
            {
                int comparison = left.x.CompareTo(right.x);
                return comparison != 0 ? comparison : left.y.CompareTo(right.y);
            });
            var unique = new List<Vector2>(source.Count);
            for (int index = 0; index < source.Count; index++)
                if (unique.Count == 0 || (source[index] - unique[unique.Count - 1]).sqrMagnitude > 0.000001f) unique.Add(source[index]);
            if (unique.Count < 3) return null;
            var hull = new List<Vector2>(unique.Count * 2);
            // A non-positive cross product pops the last point, so collinear points drop and the
            // hull runs counter-clockwise.
            for (int index = 0; index < unique.Count; index++)
            {
                while (hull.Count >= 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], unique[index]) <= 0) hull.RemoveAt(hull.Count - 1);
                hull.Add(unique[index]);
            }
            // The upper chain may not pop points of the finished lower chain.
            int lowerLimit = hull.Count;
            for (int index = unique.Count - 2; index >= 0; index--)
            {
                while (hull.Count > lowerLimit && Cross(hull[hull.Count - 2], hull[hull.Count - 1], unique[index]) <= 0) hull.RemoveAt(hull.Count - 1);
                hull.Add(unique[index]);
            }
            // The upper chain ends on the first point again. Example: (0,0), (1,0), (1,1), (0,1),
            // (0.5,0.5) give (0,0), (1,0), (1,1), (0,1).
            if (hull.Count > 1) hull.RemoveAt(hull.Count - 1);
            return hull.Count < 3 ? null : hull.ToArray();
        }

        /// <summary>
        /// Twice the signed triangle area; positive when origin, a, b turn counter-clockwise.
        /// </summary>
        private static float Cross(Vector2 origin, Vector2 a, Vector2 b)
        {
            return (a.x - origin.x) * (b.y - origin.y) - (a.y - origin.y) * (b.x - origin.x);
        }

        internal static void Restore(NailSlash slash)
        {
            WeaverHitboxSnapshot snapshot;
            if (slash == null || !Snapshots.TryGetValue(slash, out snapshot)) return;
            // A destroyed collider compares equal to null in Unity, so its snapshot is only
            // dropped.
            if (snapshot.Collider != null)
            {
                // Setting pathCount first brings back paths that Apply collapsed.
                snapshot.Collider.pathCount = snapshot.Paths.Length;
                for (int path = 0; path < snapshot.Paths.Length; path++) snapshot.Collider.SetPath(path, snapshot.Paths[path]);
            }
            Snapshots.Remove(slash);
        }

        internal static void RestoreAll()
        {
            // Keys are copied first because Restore removes entries during the loop.
            NailSlash[] slashes = new NailSlash[Snapshots.Count];
            Snapshots.Keys.CopyTo(slashes, 0);
            for (int i = 0; i < slashes.Length; i++) Restore(slashes[i]);
        }

        internal static Collider2D GetActiveCollider(NailSlash slash)
        {
            // Returns the current field value, replaced or not.
            return slash != null ? PolygonField.GetValue(slash) as Collider2D : null;
        }

        private static WeaverHitboxSnapshot Capture(PolygonCollider2D collider)
        {
            var snapshot = new WeaverHitboxSnapshot();
            snapshot.Collider = collider;
            snapshot.Paths = new Vector2[collider.pathCount][];
            for (int path = 0; path < collider.pathCount; path++) snapshot.Paths[path] = collider.GetPath(path);
            return snapshot;
        }
    }
}

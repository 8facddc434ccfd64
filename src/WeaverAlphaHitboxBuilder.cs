/*
 * Builds a collision outline from a texture's alpha channel, as a closed polygon in sprite-local
 * units. Pixels at or above the alpha threshold mark square blocks on a coarse grid. Each filled
 * block contributes directed sides wherever it borders empty space. The sides are chained into
 * closed loops, and the loop with the largest enclosed area is kept. Its corners are shifted by
 * the pivot and scaled by pixels per unit, then simplified until at most 128 vertices remain. Null
 * comes back whenever no polygon of at least three points survives.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeaverCrestMod
{
    /// <summary>
    /// Converts the crest sprite alpha into a block mask, traces the oriented boundary edges of
    /// the filled blocks, keeps the loop enclosing the largest area, then Douglas-Peucker
    /// simplification bounds the vertex count.
    /// </summary>
    internal static class WeaverAlphaHitboxBuilder
    {
        internal static Vector2[] Build(
            Texture2D texture,
            Vector2 pivot,
            float pixelsPerUnit,
            byte alphaThreshold,
            int blockSize,
            float simplifyTolerance)
        {
            // A missing texture or a non-positive scale yields null, the same result as an empty
            // or degenerate outline further down, so callers only need to handle null.
            if (texture == null || pixelsPerUnit <= 0f) return null;
            // Keeps the grid between 2 and 32 pixels per block, so the edge count stays bounded
            // even for a zero or huge request.
            blockSize = Mathf.Clamp(blockSize, 2, 32);
            // Ceiling division, so partial blocks at the right and top borders still get a cell: a
            // 100x70 texture with blockSize 8 gives a 13x9 grid.
            int gw = (texture.width + blockSize - 1) / blockSize;
            int gh = (texture.height + blockSize - 1) / blockSize;
            var blocks = new bool[gw, gh];
            // GetPixels32 lays pixels out row by row from the bottom, so index row + px addresses
            // pixel (px, py) with y growing upward.
            Color32[] pixels = texture.GetPixels32();
            for (int py = 0; py < texture.height; py++)
            {
                int row = py * texture.width;
                // A block counts as filled if any single pixel inside it meets the threshold,
                // which widens thin or faint shapes up to a whole block.
                for (int px = 0; px < texture.width; px++)
                    if (pixels[row + px].a >= alphaThreshold)
                        blocks[px / blockSize, py / blockSize] = true;
            }

            // edges keeps every boundary side in creation order, which is the order loops are
            // started from. outgoing indexes the same sides by their start corner so a walk can
            // find what follows each side.
            var edges = new List<Edge>();
            var outgoing = new Dictionary<IntPoint, List<Edge>>();
            for (int by = 0; by < gh; by++)
            for (int bx = 0; bx < gw; bx++)
            {
                if (!blocks[bx, by]) continue;
                int x0 = bx * blockSize;
                // Border blocks are clipped to the texture: in a 100-wide texture with blockSize
                // 8, the last column spans x 96 to 100 rather than 96 to 104.
                int x1 = Mathf.Min(texture.width, (bx + 1) * blockSize);
                int y0 = by * blockSize;
                int y1 = Mathf.Min(texture.height, (by + 1) * blockSize);
                // A side is emitted only where the neighbour is empty or off the grid, so sides
                // shared by two filled blocks vanish and only the outline remains. Sides run
                // bottom rightward, right upward, top leftward and left downward, which keeps the
                // filled block on each side's left.
                if (by == 0 || !blocks[bx, by - 1]) AddEdge(edges, outgoing, new IntPoint(x0, y0), new IntPoint(x1, y0));
                if (bx == gw - 1 || !blocks[bx + 1, by]) AddEdge(edges, outgoing, new IntPoint(x1, y0), new IntPoint(x1, y1));
                if (by == gh - 1 || !blocks[bx, by + 1]) AddEdge(edges, outgoing, new IntPoint(x1, y1), new IntPoint(x0, y1));
                if (bx == 0 || !blocks[bx - 1, by]) AddEdge(edges, outgoing, new IntPoint(x0, y1), new IntPoint(x0, y0));
            }

            // Corners are still in texture pixels here, with one point per traced side.
            List<IntPoint> loop = FindLargestLoop(edges, outgoing);
            if (loop == null || loop.Count < 3) return null;
            var points = new List<Vector2>(loop.Count);
            // The pivot is a fraction of the texture size: pivot (0.5, 0.5) on a 100x70 texture
            // puts the origin at pixel (50, 35).
            float originX = pivot.x * texture.width;
            float originY = pivot.y * texture.height;
            // Continuing that example with 100 pixels per unit, corner (100, 70) becomes (0.5,
            // 0.35).
            for (int i = 0; i < loop.Count; i++)
                points.Add(new Vector2(
                    (loop[i].X - originX) / pixelsPerUnit,
                    (loop[i].Y - originY) / pixelsPerUnit));

            List<Vector2> simplified = SimplifyClosed(points, Mathf.Max(0.005f, simplifyTolerance));
            float tolerance = Mathf.Max(0.005f, simplifyTolerance);
            // The tolerance grows by half each round, for example 0.01, 0.015, 0.0225 and so on.
            // It stops once 128 or fewer vertices remain or the tolerance reaches 0.5. Every round
            // simplifies the full unsimplified outline, so rounds do not compound.
            while (simplified.Count > 128 && tolerance < 0.5f)
            {
                tolerance *= 1.5f;
                simplified = SimplifyClosed(points, tolerance);
            }
            // As a last resort, the outline is sampled at evenly spaced indexes. With 300
            // vertices, slot i takes index i*300/128, so the last slot reads index 297 and the
            // order around the loop is kept.
            if (simplified.Count > 128)
            {
                var capped = new List<Vector2>(128);
                for (int i = 0; i < 128; i++)
                    capped.Add(simplified[i * simplified.Count / 128]);
                simplified = capped;
            }

            return simplified.Count >= 3 ? simplified.ToArray() : null;
        }

        /// <summary>
        /// Value-type pixel corner used as a dictionary and hash-set key. Implementing IEquatable
        /// lets those collections compare without boxing.
        /// </summary>
        private struct IntPoint : IEquatable<IntPoint>
        {
            internal int X;
            internal int Y;
            internal IntPoint(int x, int y) { X = x; Y = y; }
            public bool Equals(IntPoint other) { return X == other.X && Y == other.Y; }
            public override bool Equals(object obj) { return obj is IntPoint && Equals((IntPoint)obj); }
            /// <summary>
            /// unchecked lets the multiply wrap silently instead of throwing when a checked context
            /// is in force.
            /// </summary>
            public override int GetHashCode() { unchecked { return (X * 397) ^ Y; } }
        }

        /// <summary>
        /// Directed side between two corners. Equality compares Start and End in order, so a side
        /// and its reverse are different keys.
        /// </summary>
        private struct Edge : IEquatable<Edge>
        {
            internal IntPoint Start;
            internal IntPoint End;
            internal Edge(IntPoint start, IntPoint end) { Start = start; End = end; }
            public bool Equals(Edge other) { return Start.Equals(other.Start) && End.Equals(other.End); }
            public override bool Equals(object obj) { return obj is Edge && Equals((Edge)obj); }
            public override int GetHashCode()
            {
                unchecked { return (Start.GetHashCode() * 397) ^ End.GetHashCode(); }
            }
        }

        /// <summary>
        /// Records a side in both structures: the flat list fixes the walk order, and the
        /// per-corner list gives the candidates for continuing a walk.
        /// </summary>
        private static void AddEdge(
            List<Edge> edges,
            Dictionary<IntPoint, List<Edge>> outgoing,
            IntPoint start,
            IntPoint end)
        {
            var edge = new Edge(start, end);
            edges.Add(edge);
            List<Edge> list;
            if (!outgoing.TryGetValue(start, out list))
            {
                list = new List<Edge>();
                outgoing[start] = list;
            }
            list.Add(edge);
        }

        /// <summary>
        /// Starting from each side not yet claimed, the walk follows outgoing sides until it
        /// returns to its start corner. Each side is claimed by at most one walk. Walks that hit a
        /// corner with no unclaimed continuation are discarded. The result is the loop with the
        /// greatest absolute area, so an outer outline beats the holes and smaller islands inside
        /// or beside it.
        /// </summary>
        private static List<IntPoint> FindLargestLoop(
            List<Edge> edges,
            Dictionary<IntPoint, List<Edge>> outgoing)
        {
            // Claimed sides are never reused, so loops touching at a corner split into separate
            // loops instead of merging.
            var owned = new HashSet<Edge>();
            List<IntPoint> best = null;
            float bestArea = 0f;

            for (int i = 0; i < edges.Count; i++)
            {
                if (owned.Contains(edges[i])) continue;
                Edge first = edges[i];
                Edge current = first;
                IntPoint start = first.Start;
                var points = new List<IntPoint>();
                // One more step than there are sides bounds each walk even if it never closes.
                int guard = edges.Count + 1;
                while (guard-- > 0 && !owned.Contains(current))
                {
                    owned.Add(current);
                    points.Add(current.Start);
                    // Reaching the start corner closes the loop. The closing corner is not added
                    // again, so the list holds each corner once.
                    if (current.End.Equals(start)) break;
                    List<Edge> choices;
                    if (!outgoing.TryGetValue(current.End, out choices))
                    {
                        points.Clear();
                        break;
                    }
                    bool advanced = false;
                    // Where two filled blocks touch only diagonally, a corner has two outgoing
                    // sides. The first unclaimed one in creation order is taken.
                    for (int c = 0; c < choices.Count; c++)
                    {
                        if (owned.Contains(choices[c])) continue;
                        current = choices[c];
                        advanced = true;
                        break;
                    }
                    if (!advanced)
                    {
                        points.Clear();
                        break;
                    }
                }
                // Fewer than three corners covers both discarded walks and degenerate ones, since
                // neither can enclose area.
                if (points.Count < 3) continue;
                // Absolute value because holes are traced with the opposite turning direction and
                // would otherwise have negative area.
                float area = Mathf.Abs(SignedArea(points));
                if (area > bestArea)
                {
                    bestArea = area;
                    best = points;
                }
            }
            return best;
        }

        /// <summary>
        /// Shoelace formula over the closed loop, wrapping the last corner back to the first.
        /// Products use long so large pixel coordinates cannot overflow int. For the unit square
        /// (0,0),(1,0),(1,1),(0,1) the cross sum is 2, giving 1.
        /// </summary>
        private static float SignedArea(List<IntPoint> points)
        {
            long cross = 0L;
            for (int i = 0; i < points.Count; i++)
            {
                IntPoint a = points[i];
                IntPoint b = points[(i + 1) % points.Count];
                cross += (long)a.X * b.Y - (long)b.X * a.Y;
            }
            return cross * 0.5f;
        }

        private static List<Vector2> SimplifyClosed(List<Vector2> points, float tolerance)
        {
            // Three or fewer points cannot be simplified further and come back as a copy. A null
            // input gives an empty list.
            if (points == null || points.Count < 4)
                return points == null ? new List<Vector2>() : new List<Vector2>(points);

            // A closed polygon has no startpoint. Split at the horizontal extremes and
            // simplify the two arcs separately, otherwise the original first corner is always
            // preserved and the non-looping simplifier can keep every vertex.
            int left = 0;
            int right = 0;
            for (int i = 1; i < points.Count; i++)
            {
                // Strict comparisons keep the first index holding the minimum or maximum x, so
                // ties resolve to the earlier vertex.
                if (points[i].x < points[left].x) left = i;
                if (points[i].x > points[right].x) right = i;
            }
            // Equal indexes mean every point shares one x, leaving no pair of endpoints to split
            // at, so the points are returned unchanged.
            if (left == right) return new List<Vector2>(points);

            List<Vector2> upper = ExtractArc(points, left, right);
            List<Vector2> lower = ExtractArc(points, right, left);
            upper = SimplifyOpen(upper, tolerance);
            lower = SimplifyOpen(lower, tolerance);

            // Both arcs contain the left and right vertices. The lower arc's first and last points
            // are skipped so those two vertices appear only once.
            var simplified = new List<Vector2>(upper.Count + lower.Count - 2);
            simplified.AddRange(upper);
            for (int i = 1; i < lower.Count - 1; i++)
                simplified.Add(lower[i]);
            return simplified;
        }

        /// <summary>
        /// Copies the points from start to end inclusive, wrapping past the end of the list. With
        /// 10 points, start 7 and end 2 give 7, 8, 9, 0, 1, 2.
        /// </summary>
        private static List<Vector2> ExtractArc(List<Vector2> points, int start, int end)
        {
            var arc = new List<Vector2>();
            int index = start;
            arc.Add(points[index]);
            while (index != end)
            {
                index = (index + 1) % points.Count;
                arc.Add(points[index]);
            }
            return arc;
        }

        /// <summary>
        /// Ramer-Douglas-Peucker over an open polyline. Both endpoints are always kept, and the
        /// recursion marks which interior points survive. Squared tolerance is passed so distances
        /// never need a square root.
        /// </summary>
        private static List<Vector2> SimplifyOpen(List<Vector2> points, float tolerance)
        {
            if (points.Count <= 2) return new List<Vector2>(points);
            bool[] keep = new bool[points.Count];
            keep[0] = true;
            keep[points.Count - 1] = true;
            SimplifySection(points, 0, points.Count - 1, tolerance * tolerance, keep);
            var simplified = new List<Vector2>();
            for (int i = 0; i < points.Count; i++)
                if (keep[i]) simplified.Add(points[i]);
            return simplified;
        }

        private static void SimplifySection(
            List<Vector2> points, int first, int last, float toleranceSquared, bool[] keep)
        {
            // A section with no interior points has nothing to test.
            if (last <= first + 1) return;
            float largest = 0f;
            int split = -1;
            Vector2 a = points[first];
            Vector2 b = points[last];
            for (int i = first + 1; i < last; i++)
            {
                float distance = DistanceToSegmentSquared(points[i], a, b);
                if (distance > largest)
                {
                    largest = distance;
                    split = i;
                }
            }
            // split stays -1 when every interior point lies exactly on the chord. Otherwise, the
            // section is dropped only if the farthest point is within tolerance. Then both halves
            // are refined around the kept point.
            if (split < 0 || largest <= toleranceSquared) return;
            keep[split] = true;
            SimplifySection(points, first, split, toleranceSquared, keep);
            SimplifySection(points, split, last, toleranceSquared, keep);
        }

        /// <summary>
        /// Squared distance from a point to the segment, not to the infinite line. t is clamped to
        /// 0..1, so points beyond either end measure to the nearest endpoint.
        /// </summary>
        private static float DistanceToSegmentSquared(Vector2 point, Vector2 a, Vector2 b)
        {
            Vector2 delta = b - a;
            float lengthSquared = delta.sqrMagnitude;
            // A near-zero segment, such as an arc whose ends coincide, falls back to distance from
            // a alone, which avoids dividing by almost nothing.
            if (lengthSquared <= 0.000001f) return (point - a).sqrMagnitude;
            float t = Mathf.Clamp01(Vector2.Dot(point - a, delta) / lengthSquared);
            Vector2 projected = a + delta * t;
            return (point - projected).sqrMagnitude;
        }
    }
}

/*
 * Holds a Harmony patch that pauses PlayMaker state machines and a debug overlay for attack
 * collisions. The patch skips every update step of an Fsm whose component is reported as held by
 * WeaverEnemyControlLease. The overlay component snapshots scene colliders in LateUpdate, caches
 * their outlines by instance id, and draws them in OnGUI. It also draws labelled polygons that the
 * static Box, Circle and CircleSweep helpers record through Polygon into a shared list, each kept
 * for the frame or fixed step it was made in. Both parts log only their first error and then carry
 * on.
 */
namespace WeaverCrestMod
{
    using System.Collections.Generic;
    using System.Reflection;
    using System;
    using UnityEngine;
    using Object = UnityEngine.Object;
    using HarmonyLib;
    using HutongGames.PlayMaker;

    // Skips the FSM update loop of any enemy whose control is currently leased by the mod.
    [HarmonyPatch]
    internal static class WeaverWaltzFsmPatch
    {
        /// <summary>
        /// Set on the first failed hold check, so a failure that repeats every frame is logged once
        /// for the session.
        /// </summary>
        private static bool loggedFailure;

        /// <summary>
        /// Harmony patches each method yielded here, so the same prefix runs before Fsm.Update,
        /// FixedUpdate and LateUpdate alike.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var name in new[] { "Update", "FixedUpdate", "LateUpdate" })
                yield return AccessTools.Method(typeof(Fsm), name);
        }

        /// <summary>
        /// Returning false makes Harmony skip the original Fsm method, so a held FSM stays frozen
        /// in its current state until the lease is released.
        /// </summary>
        private static bool Prefix(Fsm __instance)
        {
            try
            {
                return !WeaverEnemyControlLease.IsHeld(__instance.FsmComponent);
            }
            catch (Exception error)
            {
                if (!loggedFailure)
                {
                    loggedFailure = true;
                    // Failing open runs the agent unconstrained for the rest of the session.
                    WeaverCrestPlugin.ModLog.LogError("Silk Waltz FSM hold check failed; FSMs run unhindered from here: " + error);
                }

                // Returning true lets the original method run, so the FSM keeps working even when
                // the check throws.
                return true;
            }
        }
    }

    // Draws when 'Show Attack Hitboxes' is set: outlines of active enemy-damaging and hero-damaging colliders,
    // the bounce probe, and the attack queries reported through Box, Circle, CircleSweep and Polygon.
    internal sealed class WeaverAttackDebug : MonoBehaviour
    {
        /// <summary>
        /// Outline cache keyed by collider instance id; GetShape fills it and LateUpdate evicts
        /// entries whose collider is gone or inactive.
        /// </summary>
        private readonly Dictionary<int, Shape> shapes = new Dictionary<int, Shape>();
        /// <summary>
        /// Scratch list reused every frame, because entries cannot be removed from the dictionary
        /// while it is being enumerated.
        /// </summary>
        private readonly List<int> expiredShapes = new List<int>();
        /// <summary>
        /// Collider snapshot taken in LateUpdate and drawn by OnGUI later in the same frame.
        /// </summary>
        private Collider2D[] colliders = new Collider2D[0];
        private bool wasEnabled;
        private bool reportedError;

        /// <summary>
        /// Static so the helpers can record shapes from any code path; the one component draws them
        /// all.
        /// </summary>
        private static readonly List<Query> Queries = new List<Query>();
        private static readonly Color AttackColor = new Color(0.10f, 1.0f, 1.0f);
        private static readonly Color QueryColor = new Color(1.0f, 0.85f, 0.10f);
        private static readonly Color DangerColor = new Color(1.0f, 0.20f, 0.25f);

        /// <summary>
        /// Always false in release builds, whatever the config says, and a missing config entry
        /// counts as off.
        /// </summary>
        internal static bool Enabled =>
            !WeaverFeatures.IsRelease && WeaverCrestPlugin.ShowAttackHitboxes != null && WeaverCrestPlugin.ShowAttackHitboxes.Value;

        // A query stays current for the frame or the fixed step it was made in.
        private static bool IsCurrent(Query query) =>
            query.Frame == Time.frameCount || query.FixedTime == Time.fixedTime;

        /// <summary>
        /// Callers pass a closed outline, with the last point joined back to the first; the array
        /// is stored as given and not copied.
        /// </summary>
        internal static void Polygon(Vector2[] points, string label)
        {
            if (!Enabled || points == null || points.Length < 2)
                return;
            // Stale queries are pruned on each call as well as never drawn, so the list only holds
            // the current frame or fixed step.
            for (var i = Queries.Count - 1; i >= 0; i--)
                if (!IsCurrent(Queries[i]))
                    Queries.RemoveAt(i);
            // At 512 current queries the oldest is dropped to make room, so a burst of calls
            // cannot grow the list without bound.
            if (Queries.Count >= 512)
                Queries.RemoveAt(0);
            Queries.Add(new Query
            {
                Points = points,
                Label = label,
                Frame = Time.frameCount,
                FixedTime = Time.fixedTime
            });
        }

        internal static void Box(Vector2 centre, Vector2 size, float angle, string label)
        {
            if (!Enabled)
                return;
            var local = new[]
            {
                new Vector2(-size.x, -size.y) * 0.5f, new Vector2(size.x, -size.y) * 0.5f,
                new Vector2(size.x, size.y) * 0.5f, new Vector2(-size.x, size.y) * 0.5f
            };
            // Corners are rotated by the angle in degrees around the centre; for example size
            // (2,1) at 90° turns corner (-1,-0.5) into centre + (0.5,-1).
            var radians = angle * Mathf.Deg2Rad;
            var cos = Mathf.Cos(radians);
            var sin = Mathf.Sin(radians);
            for (var i = 0; i < local.Length; i++)
                local[i] = centre + new Vector2(local[i].x * cos - local[i].y * sin, local[i].x * sin + local[i].y * cos);
            Polygon(local, label);
        }

        internal static void Circle(Vector2 centre, float radius, string label)
        {
            if (!Enabled)
                return;
            // 64 points spaced 2π/64 apart, starting at angle 0 and running counter-clockwise.
            var points = new Vector2[64];
            for (var i = 0; i < points.Length; i++)
            {
                var angle = i * Mathf.PI * 2.0f / points.Length;
                points[i] = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
            }
            Polygon(points, label);
        }

        // Outline of a circle swept along a direction: the front half of the end circle joined to the back half
        // of the start circle.
        internal static void CircleSweep(Vector2 centre, float radius, Vector2 direction, float distance, string label)
        {
            // An infinite distance (a cast with no limit) cannot be outlined, so such queries are
            // not recorded.
            if (!Enabled || float.IsInfinity(distance))
                return;
            var end = centre + direction.normalized * distance;
            // Clockwise from the left side over the front cap, then over the start circle's back cap.
            var heading = Mathf.Atan2(direction.y, direction.x) + Mathf.PI * 0.5f;
            // Indices 0–32 hold the end circle's front half (33 points) and 33–65 hold the start
            // circle's back half, so 66 points in all.
            var points = new Vector2[66];
            for (var i = 0; i <= 32; i++)
            {
                // For direction (1,0), heading is π/2: the end cap runs from end+(0,r) through
                // end+(r,0) to end+(0,-r), then subtracting π starts the back cap at centre+(0,-r)
                // and ends it at centre+(0,r).
                var angle = heading - i * Mathf.PI / 32.0f;
                points[i] = end + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                angle -= Mathf.PI;
                points[33 + i] = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
            }
            Polygon(points, label);
        }

        private void LateUpdate()
        {
            if (!Enabled)
            {
                // Clears only on the switch from on to off, so frames spent off cost nothing after
                // that.
                if (wasEnabled)
                {
                    // Nothing accumulates while the overlay is off.
                    shapes.Clear();
                    Queries.Clear();
                    colliders = new Collider2D[0];
                }
                wasEnabled = false;
                return;
            }
            wasEnabled = true;
            // Collects every Collider2D in the scene each frame the overlay is on; OnGUI filters
            // them afterwards.
            colliders = Object.FindObjectsByType<Collider2D>(FindObjectsSortMode.None);
            expiredShapes.Clear();
            foreach (var pair in shapes)
                if (pair.Value.Collider == null || !pair.Value.Collider.isActiveAndEnabled)
                    expiredShapes.Add(pair.Key);
            foreach (var id in expiredShapes)
                shapes.Remove(id);
        }

        private void OnDisable()
        {
            shapes.Clear();
            Queries.Clear();
            colliders = new Collider2D[0];
        }

        /// <summary>
        /// Returns the cached outline while the collider's shape hash is unchanged; any change in
        /// shape triggers a rebuild.
        /// </summary>
        private Shape GetShape(Collider2D collider)
        {
            var id = collider.GetInstanceID();
            var hash = collider.GetShapeHash();
            if (shapes.TryGetValue(id, out var cached) && cached.Hash == hash)
                return cached;

            // Edges are stored in the attached body's frame when there is one, which World maps
            // back to world space at draw time; the edge and composite branches convert to that
            // frame to match.
            var edges = new List<Edge>();
            // 'CreateMesh' builds the collider's shape as a mesh; its outline is drawn.
            var mesh = collider.CreateMesh(false, false);
            if (mesh != null)
            {
                try
                {
                    var vertices = mesh.vertices;
                    var triangles = mesh.triangles;
                    var count = new Dictionary<Edge, int>();
                    // Each triangle adds its three edges; for a quad split into triangles (0,1,2)
                    // and (0,2,3), the diagonal 0–2 counts twice and the four sides once, leaving
                    // four outline edges.
                    for (var i = 0; i + 2 < triangles.Length; i += 3)
                        for (var edge = 0; edge < 3; edge++)
                        {
                            var segment = new Edge(vertices[triangles[i + edge]], vertices[triangles[i + (edge + 1) % 3]]);
                            count.TryGetValue(segment, out var found);
                            count[segment] = found + 1;
                        }
                    // An edge shared by two triangles is inside the shape; the outline is what is left over.
                    foreach (var pair in count)
                        if (pair.Value == 1)
                            edges.Add(pair.Key);
                }
                finally
                {
                    // The mesh is a new object, and it is destroyed even if reading it throws, so
                    // rebuilding does not leave meshes behind.
                    Destroy(mesh);
                }
            }

            // Fallback used when the mesh gives no outline: an edge collider is an open polyline,
            // so n points give n−1 segments.
            if (edges.Count == 0 && collider is EdgeCollider2D edgeCollider)
            {
                var points = edgeCollider.points;
                for (var i = 1; i < points.Length; i++)
                {
                    var start = edgeCollider.transform.TransformPoint(points[i - 1] + edgeCollider.offset);
                    var end = edgeCollider.transform.TransformPoint(points[i] + edgeCollider.offset);
                    if (edgeCollider.attachedRigidbody != null)
                    {
                        start = BodyLocal(edgeCollider.attachedRigidbody, start);
                        end = BodyLocal(edgeCollider.attachedRigidbody, end);
                    }
                    edges.Add(new Edge(start, end));
                }
            }

            if (edges.Count == 0 && collider is CompositeCollider2D composite)
                for (var path = 0; path < composite.pathCount; path++)
                {
                    var points = new Vector2[composite.GetPathPointCount(path)];
                    composite.GetPath(path, points);
                    // Polygon paths are closed and wrap from the last point back to the first;
                    // outline paths do not, so four points give four or three segments.
                    var closed = composite.geometryType == CompositeCollider2D.GeometryType.Polygons;
                    var segments = closed ? points.Length : points.Length - 1;
                    for (var i = 0; i < segments; i++)
                    {
                        var start = composite.transform.TransformPoint(points[i] + composite.offset);
                        var end = composite.transform.TransformPoint(points[(i + 1) % points.Length] + composite.offset);
                        if (composite.attachedRigidbody != null)
                        {
                            start = BodyLocal(composite.attachedRigidbody, start);
                            end = BodyLocal(composite.attachedRigidbody, end);
                        }
                        edges.Add(new Edge(start, end));
                    }
                }

            var shape = new Shape { Collider = collider, Hash = hash, Edges = edges.ToArray() };
            shapes[id] = shape;
            return shape;
        }

        /// <summary>
        /// Rotates the stored point by the body's angle, then adds the body's position; a collider
        /// with no body keeps its edges in world space already.
        /// </summary>
        private static Vector2 World(Collider2D collider, Vector2 point)
        {
            var body = collider.attachedRigidbody;
            if (body == null)
                return point;

            var radians = body.rotation * Mathf.Deg2Rad;
            var cos = Mathf.Cos(radians);
            var sin = Mathf.Sin(radians);
            return body.position + new Vector2(point.x * cos - point.y * sin, point.x * sin + point.y * cos);
        }

        /// <summary>
        /// The inverse of World: subtract the body position, then rotate by minus its angle.
        /// </summary>
        private static Vector2 BodyLocal(Rigidbody2D body, Vector2 world)
        {
            var offset = world - body.position;
            var radians = -body.rotation * Mathf.Deg2Rad;
            var cos = Mathf.Cos(radians);
            var sin = Mathf.Sin(radians);
            return new Vector2(offset.x * cos - offset.y * sin, offset.x * sin + offset.y * cos);
        }

        // Draws a screen-space line as a thin rotated texture.
        private static void Line(Camera camera, Vector2 a, Vector2 b, Color color)
        {
            var screenA = camera.WorldToScreenPoint(a);
            var screenB = camera.WorldToScreenPoint(b);
            // A point behind the camera has a non-positive depth and would project to a mirrored
            // position, so the whole line is skipped.
            if (screenA.z <= 0 || screenB.z <= 0)
                return;
            // Screen space puts y = 0 at the bottom and GUI space puts it at the top, hence the
            // flip.
            var start = new Vector2(screenA.x, Screen.height - screenA.y);
            var end = new Vector2(screenB.x, Screen.height - screenB.y);
            var matrix = GUI.matrix;
            var previous = GUI.color;
            GUI.color = color;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(end.y - start.y, end.x - start.x) * Mathf.Rad2Deg, start);
            // A 1.5-pixel-tall texture is drawn along the rotated x axis, offset by half its
            // height so it is centred on the line.
            GUI.DrawTexture(new Rect(start.x, start.y - 0.75f, Vector2.Distance(start, end), 1.5f), Texture2D.whiteTexture);
            // The matrix and colour are restored so each line's rotation does not carry over to
            // the next one.
            GUI.matrix = matrix;
            GUI.color = previous;
        }

        private void OnGUI()
        {
            // Only Repaint events draw; layout and input events would repeat the same work for
            // nothing.
            if (!Enabled || Event.current.type != EventType.Repaint)
                return;
            var camera = Camera.main;
            if (camera == null)
                return;
            var depth = GUI.depth;
            var matrix = GUI.matrix;
            var previous = GUI.color;
            // A very low depth keeps the overlay above other GUI drawn by scripts.
            GUI.depth = -10000;
            try
            {
                GUI.Box(new Rect(12, 12, 665, 28), "碰撞调试  青：物理攻击  黄：实际攻击查询  红：敌伤/危险物  绿：反弹区");
                foreach (var collider in colliders)
                {
                    if (collider == null || !collider.isActiveAndEnabled || !collider.transform.IsOnHeroPlane())
                        continue;
                    var enemyDamager = collider.GetComponentInParent<DamageEnemies>();
                    var heroDamager = collider.GetComponentInParent<DamageHero>();
                    var bounceProbe = collider.gameObject.name == "Weaver Air Spin Bounce Probe";
                    // Enemy damagers marked manualTrigger are left out, so only their automatic
                    // hits are outlined.
                    var enemyHit = enemyDamager != null && enemyDamager.isActiveAndEnabled && !enemyDamager.manualTrigger;
                    var heroHit = heroDamager != null && heroDamager.isActiveAndEnabled;
                    if (!enemyHit && !heroHit && !bounceProbe)
                        continue;
                    // Skip colliders whose centre lies well outside the view.
                    var viewport = camera.WorldToViewportPoint(collider.bounds.center);
                    // Keeps colliders whose centre lies within half a screen beyond any edge, so
                    // large shapes partly in view still show.
                    if (viewport.x < -0.5f || viewport.x > 1.5f || viewport.y < -0.5f || viewport.y > 1.5f)
                        continue;
                    var shape = GetShape(collider);
                    // Precedence: the bounce probe is green, then an enemy-damaging collider is
                    // cyan, and only a collider that damages just the hero is red.
                    var color = bounceProbe ? Color.green : enemyHit ? AttackColor : DangerColor;
                    foreach (var edge in shape.Edges)
                        Line(camera, World(collider, edge.A), World(collider, edge.B), color);
                }

                foreach (var query in Queries)
                {
                    if (!IsCurrent(query))
                        continue;
                    // The modulo joins the last point back to the first, closing each outline.
                    for (var i = 0; i < query.Points.Length; i++)
                        Line(camera, query.Points[i], query.Points[(i + 1) % query.Points.Length], QueryColor);
                    var screen = camera.WorldToScreenPoint(query.Points[0]);
                    if (screen.z > 0)
                        GUI.Label(new Rect(screen.x, Screen.height - screen.y, 350, 20), query.Label);
                }
            }
            catch (Exception error)
            {
                if (!reportedError)
                {
                    reportedError = true;
                    WeaverCrestPlugin.ModLog.LogError("Attack collision overlay: " + error);
                }
            }
            finally
            {
                // Restored in finally, so an exception in the middle of drawing cannot leave the
                // GUI state changed for later OnGUI calls.
                GUI.depth = depth;
                GUI.matrix = matrix;
                GUI.color = previous;
            }
        }

        /// <summary>
        /// One recorded outline; Frame and FixedTime let IsCurrent keep it for either the render
        /// frame or the physics step it came from.
        /// </summary>
        private sealed class Query
        {
            internal Vector2[] Points;
            internal string Label;
            internal int Frame;
            internal float FixedTime;
        }

        private struct Edge : IEquatable<Edge>
        {
            // Mesh vertices and their transformed positions carry floating point noise; rounding makes a shared
            // triangle edge collapse to one key regardless of how its two triangles arrange its endpoints.
            internal Vector2 A;
            internal Vector2 B;

            internal Edge(Vector2 a, Vector2 b)
            {
                // Snaps each coordinate to 1/10000, then orders the endpoints so that (a,b) and
                // (b,a) become the same edge.
                a = new Vector2(Mathf.Round(a.x * 10000) / 10000, Mathf.Round(a.y * 10000) / 10000);
                b = new Vector2(Mathf.Round(b.x * 10000) / 10000, Mathf.Round(b.y * 10000) / 10000);
                var ordered = a.x < b.x || a.x == b.x && a.y <= b.y;
                A = ordered ? a : b;
                B = ordered ? b : a;
            }

            public bool Equals(Edge other) => A.Equals(other.A) && B.Equals(other.B);
            public override bool Equals(object obj) => obj is Edge edge && Equals(edge);
            /// <summary>
            /// Mixes both endpoints so reversed or shifted edges tend to hash apart; equality still
            /// compares both points exactly after rounding.
            /// </summary>
            public override int GetHashCode() => A.GetHashCode() * 397 ^ B.GetHashCode();
        }

        /// <summary>
        /// Cache entry: Hash is the collider's shape hash at build time and is compared by GetShape
        /// to decide on a rebuild.
        /// </summary>
        private sealed class Shape
        {
            internal Collider2D Collider;
            internal uint Hash;
            internal Edge[] Edges;
        }
    }

    /// <summary>
    /// Declares no members of its own, so it adds only what MonoBehaviour provides.
    /// </summary>
    internal sealed class WeaverMaskHudHost : MonoBehaviour { }
}

/*
 * Builds and drives a charged silk-lash attack: geometry helpers turn a 0-to-1 progress value into
 * points on an ellipse or on chained cubic Bezier arcs, and the tether methods bend a three-layer
 * line from the hero's hand to the needle. Sweeps sample circles along the needle path and the
 * thread. For each collider they try a projectile reflect, then a parry, then an enemy hit, then a
 * scene hit, with per-attack id sets so each object is struck once. An enemy hit that deals damage
 * spawns two or three satellite needles around it. UpdateChargedWhipSatellites aims each one,
 * launches it and flies it, sweeping its path and drawing its trail. CreateChargedWhipVisuals must
 * run first, because every line is parented to chargedWhipRoot.
 */
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// The hand point is 0.28 units in front of the hero and 0.48 above; facing is used as a
        /// sign, and callers pass 1 or -1. With the hero at (10, 5) facing left this gives (9.72,
        /// 5.48). Without a hero it is measured from the world origin.
        /// </summary>
        private Vector2 GetChargedWhipHand(float facing)
        {
            Vector3 position = hero != null ? hero.transform.position : Vector3.zero;
            return new Vector2(position.x + facing * 0.28f, position.y + 0.48f);
        }

        /// <summary>
        /// The angle runs from pi at progress 0 down to -pi at progress 1, so the point starts at
        /// the hand. At 0.25 it is over the top at (hand.x + facing*RadiusX, hand.y + RadiusY). At
        /// 0.5 it is at the far end, 2*RadiusX ahead. It then passes below and closes back at the
        /// hand. Progress is clamped, so values outside 0..1 hold at the hand.
        /// </summary>
        private Vector2 EvaluateChargedWhipEllipse(float progress, float facing)
        {
            Vector2 hand = GetChargedWhipHand(facing);
            float angle = Mathf.PI - (Mathf.PI * 2.0f * Mathf.Clamp01(progress));
            return new Vector2(
                hand.x + facing * ChargedWhipEllipseRadiusX * (1.0f + Mathf.Cos(angle)),
                hand.y + ChargedWhipEllipseRadiusY * Mathf.Sin(angle));
        }

        /// <summary>
        /// The out arc, thrust and return below are chained segments of one second swing. Each
        /// segment's end point equals the next segment's start point: (5.55, -0.34) and then (8.0,
        /// 0.04), both relative to the hand and mirrored by facing. This keeps the needle from
        /// jumping between segments, so edit those shared offsets in pairs. The out arc's controls
        /// sit below the hand, so the needle dips before it rises to the thrust start.
        /// </summary>
        private static Vector2 EvaluateChargedWhipSecondOutArc(Vector2 hand, float facing, float progress)
        {
            return EvaluateChargedWhipBezier(
                hand,
                hand + new Vector2(facing * 0.7f, -1.38f),
                hand + new Vector2(facing * 3.35f, -2.05f),
                hand + new Vector2(facing * 5.55f, -0.34f),
                progress);
        }

        /// <summary>
        /// The thrust runs almost level from 5.55 to 8.0 units ahead and feeds progress straight
        /// into the curve. Equal progress steps are therefore equal Bezier parameter steps, not
        /// equal distances.
        /// </summary>
        private static Vector2 EvaluateChargedWhipSecondThrust(Vector2 hand, float facing, float progress)
        {
            return EvaluateChargedWhipBezier(
                hand + new Vector2(facing * 5.55f, -0.34f),
                hand + new Vector2(facing * 6.25f, 0.02f),
                hand + new Vector2(facing * 7.35f, 0.1f),
                hand + new Vector2(facing * 8.0f, 0.04f),
                progress);
        }

        /// <summary>
        /// SmoothStep eases the return, so the needle leaves the far point slowly, speeds up
        /// through the middle and settles gently at the hand. Its controls lie above the outward
        /// path, so the return loops over it instead of retracing it.
        /// </summary>
        private static Vector2 EvaluateChargedWhipSecondReturn(Vector2 hand, float facing, float progress)
        {
            float eased = Mathf.SmoothStep(0.0f, 1.0f, Mathf.Clamp01(progress));
            return EvaluateChargedWhipBezier(
                hand + new Vector2(facing * 8.0f, 0.04f),
                hand + new Vector2(facing * 6.15f, 1.18f),
                hand + new Vector2(facing * 2.1f, 0.88f),
                hand,
                eased);
        }

        /// <summary>
        /// This is the cubic Bernstein form with t clamped to 0..1: t = 0 returns start and t = 1
        /// returns end. At t = 0.5 the weights are 1/8, 3/8, 3/8 and 1/8, so the midpoint is (start
        /// + 3*controlOne + 3*controlTwo + end) / 8.
        /// </summary>
        private static Vector2 EvaluateChargedWhipBezier(
            Vector2 start,
            Vector2 controlOne,
            Vector2 controlTwo,
            Vector2 end,
            float progress)
        {
            float t = Mathf.Clamp01(progress);
            float inverse = 1.0f - t;
            return (inverse * inverse * inverse * start) +
                (3.0f * inverse * inverse * t * controlOne) +
                (3.0f * inverse * t * t * controlTwo) +
                (t * t * t * end);
        }

        /// <summary>
        /// Existing visuals are destroyed first, so a repeated call does not leave an old root
        /// behind. The root must exist before CreateChargedWhipLine runs, because that method
        /// parents each line to it. The three lines share one path and differ in width (0.24,
        /// 0.115, 0.035) and sorting offset (4, 5, 6). Their start alphas 0.15, 0.62 and 0.98 are
        /// repeated as base alphas in ApplyChargedWhipMainLineAlpha, so change both together.
        /// </summary>
        private void CreateChargedWhipVisuals()
        {
            DestroyChargedWhipVisuals();
            chargedWhipRoot = new GameObject("Weaver Charged Silk Lash");
            chargedWhipOuterLine = CreateChargedWhipLine(
                "Silk bloom",
                0.24f,
                new Color(0.12f, 1.0f, 0.92f, 0.15f),
                GetCocoonGlowMaterial(),
                4);
            chargedWhipGlowLine = CreateChargedWhipLine(
                "Silk glow",
                0.115f,
                new Color(0.35f, 1.0f, 1.0f, 0.62f),
                GetCocoonGlowMaterial(),
                5);
            chargedWhipCoreLine = CreateChargedWhipLine(
                "Silk core",
                0.035f,
                new Color(1.0f, 1.0f, 1.0f, 0.98f),
                GetCocoonCoreMaterial(),
                6);
            chargedWhipMainNeedle = CreateChargedWhipNeedleVisual("Tethered needle", 1.12f);
            // The lines are collapsed to a zero-length segment at the hand. Until the first tether
            // update nothing is drawn stretched from a stale or default position.
            Vector2 hand = GetChargedWhipHand(
                hero != null && hero.cState.facingRight ? 1.0f : -1.0f);
            Vector3 handPoint = new Vector3(hand.x, hand.y, 0.0f);
            SetChargedWhipMainLinePositions(new[] { handPoint, handPoint });
        }

        /// <summary>
        /// Lines use world-space positions, so points computed in world coordinates by the tether
        /// and trail methods can be passed in unchanged. The end colour keeps the RGB and halves
        /// the alpha, which fades the line toward its last point. A null material leaves the
        /// renderer's default material in place. chargedWhipRoot must already be set, or SetParent
        /// is called on a null root.
        /// </summary>
        private LineRenderer CreateChargedWhipLine(
            string name,
            float width,
            Color colour,
            Material material,
            int sortingOffset)
        {
            GameObject segment = new GameObject(name);
            segment.transform.SetParent(chargedWhipRoot.transform, false);
            LineRenderer line = segment.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.widthMultiplier = width;
            line.widthCurve = GetCocoonWidthCurve(0.45f);
            line.numCapVertices = 5;
            line.numCornerVertices = 5;
            line.textureMode = LineTextureMode.Stretch;
            line.alignment = LineAlignment.View;
            line.startColor = colour;
            line.endColor = new Color(colour.r, colour.g, colour.b, colour.a * 0.5f);
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            if (material != null) line.sharedMaterial = material;
            SetBrutalSmashRendererSorting(line, sortingOffset);
            return line;
        }

        /// <summary>
        /// The tether is a cubic Bezier from the hand to the needle, sampled at 18 evenly spaced
        /// parameters, so points[0] is the hand and points[17] is the needle. This inline formula
        /// matches EvaluateChargedWhipBezier. The points are pushed to all three lines and returned
        /// so the caller can sweep the thread with the same shape.
        /// </summary>
        private Vector3[] UpdateChargedWhipTether(
            float progress,
            float facing,
            Vector2 needle,
            Vector2 travel)
        {
            Vector2 hand = GetChargedWhipHand(facing);
            Vector2 toNeedle = needle - hand;
            float distance = toNeedle.magnitude;
            // A travel shorter than 0.01 units (squared 0.0001) has no reliable direction, so the
            // needle end then bends along the hero's facing instead.
            Vector2 forward = travel.sqrMagnitude > 0.0001f
                ? travel.normalized
                : Vector2.right * facing;
            float paceProgress = Mathf.Clamp01(progress);
            // The flutter is a full sine wave over the attack. It is zero at progress 0, 0.5 and
            // 1, lifts the head control at 0.25 and lowers it at 0.75. Its size grows with reach
            // up to 1.25: at a distance of 4 it is 0.22 + 0.72 = 0.94.
            float flutter = Mathf.Sin(paceProgress * Mathf.PI * 2.0f) * Mathf.Min(1.25f, 0.22f + distance * 0.18f);
            Vector2 headControl = hand + new Vector2(
                facing * Mathf.Min(1.45f, 0.35f + distance * 0.28f),
                flutter);
            // The needle control sits behind the needle along its travel, so the thread arrives in
            // line with the needle's motion. At a distance of 4 it is min(2.1, 1.93) = 1.93 back,
            // while the head control is min(1.45, 1.47) = 1.45 forward of the hand.
            Vector2 needleControl = needle - forward * Mathf.Min(2.1f, 0.25f + distance * 0.42f);
            Vector3[] points = new Vector3[18];
            for (int index = 0; index < points.Length; index++)
            {
                float pointProgress = index / (float)(points.Length - 1);
                float inverse = 1.0f - pointProgress;
                Vector2 point = (inverse * inverse * inverse * hand) +
                    (3.0f * inverse * inverse * pointProgress * headControl) +
                    (3.0f * inverse * pointProgress * pointProgress * needleControl) +
                    (pointProgress * pointProgress * pointProgress * needle);
                points[index] = new Vector3(point.x, point.y, 0.0f);
            }
            SetChargedWhipMainLinePositions(points);
            return points;
        }

        /// <summary>
        /// This follow-up variant takes the hand from the caller instead of the hero and uses 16
        /// samples. verticalBend lifts the head control by its full value and the needle control by
        /// 22 percent of it, so a positive bend bows the whole thread upward. It also restores full
        /// line alpha, undoing any fade applied earlier. Vector2 samples widen to Vector3 with z =
        /// 0.
        /// </summary>
        private Vector3[] UpdateChargedWhipFollowupTether(
            Vector2 hand,
            Vector2 needle,
            Vector2 travel,
            float facing,
            float verticalBend)
        {
            Vector2 toNeedle = needle - hand;
            float distance = toNeedle.magnitude;
            Vector2 forward = travel.sqrMagnitude > 0.0001f
                ? travel.normalized
                : Vector2.right * facing;
            Vector2 headControl = hand + new Vector2(
                facing * Mathf.Min(1.6f, 0.3f + distance * 0.24f),
                verticalBend);
            Vector2 needleControl = needle - forward * Mathf.Min(1.85f, 0.2f + distance * 0.3f)
                + Vector2.up * verticalBend * 0.22f;
            Vector3[] points = new Vector3[16];
            for (int index = 0; index < points.Length; index++)
            {
                float progress = index / (float)(points.Length - 1);
                Vector2 point = EvaluateChargedWhipBezier(
                    hand,
                    headControl,
                    needleControl,
                    needle,
                    progress);
                points[index] = point;
            }
            SetChargedWhipMainLinePositions(points);
            ApplyChargedWhipMainLineAlpha(1.0f);
            return points;
        }

        /// <summary>
        /// All three layers receive the same array, so bloom, glow and core always trace an
        /// identical path.
        /// </summary>
        private void SetChargedWhipMainLinePositions(Vector3[] points)
        {
            SetChargedWhipLinePositions(chargedWhipOuterLine, points);
            SetChargedWhipLinePositions(chargedWhipGlowLine, points);
            SetChargedWhipLinePositions(chargedWhipCoreLine, points);
        }

        /// <summary>
        /// Null lines and empty arrays are ignored, leaving the previous shape in place.
        /// positionCount is set to the array length before SetPositions so that every point is
        /// drawn and no old points remain.
        /// </summary>
        private static void SetChargedWhipLinePositions(LineRenderer line, Vector3[] points)
        {
            if (line == null || points == null || points.Length == 0) return;
            line.positionCount = points.Length;
            line.SetPositions(points);
        }

        /// <summary>
        /// Each layer's alpha is its creation alpha scaled by the fade, with a per-layer ratio for
        /// the far end. The core keeps 72 percent at its end, while the other two keep half.
        /// </summary>
        private void ApplyChargedWhipMainLineAlpha(float alpha)
        {
            SetChargedWhipLineAlpha(chargedWhipOuterLine, alpha, 0.15f, 0.5f);
            SetChargedWhipLineAlpha(chargedWhipGlowLine, alpha, 0.62f, 0.5f);
            SetChargedWhipLineAlpha(chargedWhipCoreLine, alpha, 0.98f, 0.72f);
        }

        /// <summary>
        /// Only alpha changes, so colours set at creation survive any number of fades, and the fade
        /// is clamped to 0..1. Example: a fade of 0.5 on the glow line gives a start alpha of 0.31
        /// and an end alpha of 0.155.
        /// </summary>
        private static void SetChargedWhipLineAlpha(
            LineRenderer line,
            float alpha,
            float baseAlpha,
            float endRatio)
        {
            if (line == null) return;
            float strongAlpha = Mathf.Clamp01(alpha) * baseAlpha;
            Color startColour = line.startColor;
            Color endColour = line.endColor;
            startColour.a = strongAlpha;
            endColour.a = strongAlpha * endRatio;
            line.startColor = startColour;
            line.endColor = endColour;
        }

        /// <summary>
        /// The rotation is updated only when travel is longer than 0.01 units. A needle that stops
        /// keeps its last heading instead of snapping to angle zero.
        /// </summary>
        private void SetChargedWhipNeedlePose(Vector2 position, Vector2 travel)
        {
            if (chargedWhipMainNeedle == null) return;
            chargedWhipMainNeedle.transform.position = new Vector3(position.x, position.y, 0.0f);
            if (travel.sqrMagnitude > 0.0001f)
                SetChargedWhipNeedleAngle(
                    chargedWhipMainNeedle,
                    Mathf.Atan2(travel.y, travel.x) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// chargedWhipNeedleRotationOffset is added to every angle set here.
        /// ResolveChargedWhipNeedleVisual reads it from the source sprite's local z rotation, so
        /// the artwork's rest orientation is compensated for all needles.
        /// </summary>
        private void SetChargedWhipNeedleAngle(GameObject visual, float angle)
        {
            if (visual != null)
                visual.transform.rotation = Quaternion.Euler(
                    0.0f, 0.0f, angle + chargedWhipNeedleRotationOffset);
        }

        private void SweepChargedWhipMainNeedle(Vector2 from, Vector2 to, bool thrust)
        {
            SweepChargedWhipSegment(from, to, ChargedWhipSweepRadius, thrust);
        }

        /// <summary>
        /// Each consecutive pair of thread points is swept with the thread radius. Shared points
        /// are queried twice, once as a segment end and once as the next start, but the hit-id sets
        /// keep a target from being struck twice. Arrays with fewer than two points have no segment
        /// and are skipped.
        /// </summary>
        private void SweepChargedWhipThread(Vector3[] points, bool thrust)
        {
            if (points == null || points.Length < 2) return;
            for (int index = 1; index < points.Length; index++)
                SweepChargedWhipSegment(
                    points[index - 1],
                    points[index],
                    ChargedWhipThreadSweepRadius,
                    thrust);
        }

        /// <summary>
        /// Samples are 0.30 apart for radii of at least the main sweep radius and 0.16 apart for
        /// smaller ones. Both segment ends are included: a 1.0-long thread segment gives ceil(6.25)
        /// = 7 steps and 8 samples. A zero-length segment still runs one step, querying the same
        /// point twice. MarkChargedWhipParryProbe is called once per segment, before any query.
        /// </summary>
        private void SweepChargedWhipSegment(
            Vector2 from,
            Vector2 to,
            float radius,
            bool thrust)
        {
            MarkChargedWhipParryProbe();
            float length = Vector2.Distance(from, to);
            float stepSize = radius >= ChargedWhipSweepRadius ? 0.30f : 0.16f;
            int steps = Mathf.Max(1, Mathf.CeilToInt(length / stepSize));
            for (int step = 0; step <= steps; step++)
            {
                Vector2 point = Vector2.Lerp(from, to, step / (float)steps);
                Collider2D[] hits = WeaverAttackQueries.OverlapCircleAll(
                    point,
                    radius,
                    -5,
                    float.NegativeInfinity,
                    float.PositiveInfinity,
                    "SweepChargedWhipSegment");
                // The checks run in a fixed order and the first success ends handling for that
                // collider. A reflected projectile or a parried attack is therefore never also
                // damaged. Colliders that are not attack targets fall through to the scene
                // interaction.
                for (int hitIndex = 0; hitIndex < hits.Length; hitIndex++)
                {
                    Collider2D collider = hits[hitIndex];
                    if (TryReflectWeaverProjectile(
                        collider,
                        point,
                        "Charged silk lash"))
                        continue;
                    if (TryParryWeaverAttack(collider, point)) continue;
                    if (TryGetWeaverAttackTarget(collider, out HealthManager target))
                        TryHitChargedWhipTarget(
                            target,
                            point,
                            to - from,
                            thrust);
                    else
                        TryApplyChargedWhipSceneInteraction(
                            collider,
                            point,
                            to - from);
                }
            }
        }

        /// <summary>
        /// Add returning false means this target's id is already recorded for the main attack, so
        /// each enemy is struck by the lash at most once while the set holds its id. A thrust hit
        /// uses a 1.65 damage multiplier and a swing hit uses 1.35. Satellites spawn only when the
        /// response is DamageEnemy, so a hit that does not count as damaging the enemy spawns none.
        /// </summary>
        private void TryHitChargedWhipTarget(
            HealthManager target,
            Vector2 contact,
            Vector2 direction,
            bool thrust)
        {
            if (target == null ||
                !chargedWhipMainHitTargets.Add(target.GetInstanceID()))
                return;
            HitInstance hit = BuildChargedWhipHit(
                direction,
                thrust ? 1.65f : 1.35f,
                true);
            IHitResponder.Response response = target.Hit(hit);
            if (response != IHitResponder.Response.DamageEnemy) return;

            // The flag limits the log to the first damaging hit for as long as it stays set.
            if (!chargedWhipLoggedFirstHit)
            {
                chargedWhipLoggedFirstHit = true;
                WeaverCrestPlugin.ModLog.LogInfo(
                    "Charged silk lash hit '" +
                    target.gameObject.name +
                    "'.");
            }
            SpawnChargedWhipSatellites(target, contact, thrust);
        }

        /// <summary>
        /// A near-zero direction falls back to the hero's facing, so Direction always holds a real
        /// angle. Atan2 returns -180..180 degrees; adding 360 and wrapping gives 0..360, so a
        /// downward hit of -90 becomes 270. Damage is max(1, round(nailDamage * multiplier)):
        /// nailDamage 13 gives 21 for a thrust and 6 for a satellite's 0.45. fullEffects switches
        /// the first-hit flag, magnitude, effects profile and stun between full and reduced values.
        /// </summary>
        private HitInstance BuildChargedWhipHit(
            Vector2 direction,
            float multiplier,
            bool fullEffects)
        {
            if (direction.sqrMagnitude < 0.0001f)
                direction = hero != null && hero.cState.facingRight
                    ? Vector2.right
                    : Vector2.left;
            HitInstance hit = new HitInstance
            {
                Source = hero != null ? hero.gameObject : gameObject,
                IsFirstHit = fullEffects,
                AttackType = AttackTypes.Nail,
                NailElement = NailElements.None,
                IsUsingNeedleDamageMult = true,
                DamageScalingLevel = PlayerData.instance != null
                    ? PlayerData.instance.nailUpgrades + 1
                    : 1,
                DamageDealt = Mathf.Max(
                    1,
                    Mathf.RoundToInt(
                        (PlayerData.instance != null
                            ? PlayerData.instance.nailDamage
                            : 1) *
                        multiplier)),
                Direction = Mathf.Repeat(
                    Mathf.Atan2(direction.y, direction.x) *
                    Mathf.Rad2Deg +
                    360.0f,
                    360.0f),
                MagnitudeMultiplier = fullEffects ? 1.0f : 0.35f,
                Multiplier = 1.0f,
                HitEffectsType = fullEffects
                    ? EnemyHitEffectsProfile.EffectsTypes.Full
                    : EnemyHitEffectsProfile.EffectsTypes.Minimal,
                SilkGeneration = HitSilkGeneration.None,
                IsHeroDamage = true,
                IsNailTag = true,
                StunDamage = fullEffects ? 1.0f : 0.15f,
                NonLethal = false,
                CanTriggerBouncePod = true
            };
            return hit;
        }

        /// <summary>
        /// Random.Range with integer bounds excludes the upper bound, so two or three satellites
        /// spawn. Each is placed outside the target's hurtbox edge along a random direction, 1.85
        /// to 2.65 beyond the body extent. A candidate closer than 0.8 (squared 0.64) to an earlier
        /// satellite is rejected and retried. The tenth attempt is accepted regardless, so the
        /// inner loop always ends. chargedWhipRoot is required because the trail lines parent to
        /// it.
        /// </summary>
        private void SpawnChargedWhipSatellites(
            HealthManager target,
            Vector2 contact,
            bool thrust)
        {
            if (target == null || chargedWhipRoot == null) return;
            int count = UnityEngine.Random.Range(2, 4);
            Vector2 centre = GetChargedWhipTargetCentre(target);
            List<Vector2> chosenOffsets = new List<Vector2>(count);
            for (int index = 0; index < count; index++)
            {
                Vector2 offset = Vector2.zero;
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    float angle = UnityEngine.Random.Range(0.0f, 360.0f);
                    float radians = angle * Mathf.Deg2Rad;
                    Vector2 radial = new Vector2(
                        Mathf.Cos(radians),
                        Mathf.Sin(radians));
                    float bodyExtent = GetChargedWhipTargetExtent(
                        target,
                        radial);
                    float outside = UnityEngine.Random.Range(1.85f, 2.65f);
                    Vector2 candidate = radial * (bodyExtent + outside);
                    bool spaced = true;
                    for (int chosen = 0;
                        chosen < chosenOffsets.Count;
                        chosen++)
                    {
                        if ((candidate - chosenOffsets[chosen]).sqrMagnitude <
                            0.64f)
                        {
                            spaced = false;
                            break;
                        }
                    }
                    if (spaced || attempt == 9)
                    {
                        offset = candidate;
                        break;
                    }
                }
                chosenOffsets.Add(offset);
                // Each satellite starts turned 90 degrees from its radial direction, side-on to
                // the target. UpdateChargedWhipSatellites then rotates it to point inward.
                float initialAngle = Mathf.Atan2(offset.y, offset.x) *
                    Mathf.Rad2Deg;
                // Launches are staggered by 0.13 seconds per index plus up to 0.022 of jitter. The
                // third satellite therefore fires about 0.26 seconds after the first, given
                // similar aim and pause times.
                ChargedWhipSatellite satellite = new ChargedWhipSatellite
                {
                    Anchor = target,
                    Offset = offset,
                    Position = centre + offset,
                    PreviousPosition = centre + offset,
                    SpawnedAt = Time.unscaledTime,
                    AimDuration = UnityEngine.Random.Range(0.16f, 0.205f),
                    PauseDuration = UnityEngine.Random.Range(0.145f, 0.19f),
                    LaunchDelay = (index * 0.13f) + UnityEngine.Random.Range(0.0f, 0.022f),
                    InitialAngle = initialAngle + 90.0f,
                    Visual = CreateChargedWhipNeedleVisual("Woven needle", 0.82f)
                };
                if (satellite.Visual != null)
                {
                    satellite.Visual.transform.position = satellite.Position;
                    SetChargedWhipNeedleAngle(
                        satellite.Visual,
                        satellite.InitialAngle);
                }
                satellite.TrailGlow = CreateChargedWhipLine(
                    "Woven needle trail glow",
                    0.075f,
                    new Color(0.20f, 1.0f, 0.94f, 0.32f),
                    GetCocoonGlowMaterial(),
                    3);
                satellite.TrailCore = CreateChargedWhipLine(
                    "Woven needle trail core",
                    0.022f,
                    new Color(1.0f, 1.0f, 1.0f, 0.78f),
                    GetCocoonCoreMaterial(),
                    4);
                // The trails stay hidden until flight gives them at least two points.
                satellite.TrailGlow.enabled = false;
                satellite.TrailCore.enabled = false;
                chargedWhipSatellites.Add(satellite);
            }
        }

        /// <summary>
        /// The centre comes from the combined hurtbox bounds when any hurtbox is found. Otherwise
        /// it falls back to the target's transform position, or to the origin if there is no
        /// target.
        /// </summary>
        private Vector2 GetChargedWhipTargetCentre(HealthManager target)
        {
            Bounds bounds;
            if (TryGetChargedWhipTargetBounds(target, out bounds))
                    return bounds.center;
            return target != null ? (Vector2)target.transform.position : Vector2.zero;
        }

        /// <summary>
        /// The sum of |direction| times the box extents is how far the box reaches along that
        /// direction from its centre. Extents (1, 0.5) along (0.6, 0.8) give 0.6 + 0.4 = 1.0. When
        /// no hurtbox is found, 0.55 is assumed.
        /// </summary>
        private float GetChargedWhipTargetExtent(HealthManager target, Vector2 radial)
        {
            Bounds bounds;
            if (!TryGetChargedWhipTargetBounds(target, out bounds))
                return 0.55f;
            Vector3 extents = bounds.extents;
            return (Mathf.Abs(radial.x) * extents.x) +
                   (Mathf.Abs(radial.y) * extents.y);
        }

        /// <summary>
        /// Only active child colliders count. Each must pass IsNativeEnemyHurtbox and have this
        /// exact HealthManager as its nearest parent, which keeps colliders of nested enemies out
        /// of the box. The first match replaces the zero-size default and later ones enlarge it.
        /// When nothing matches, the default box at the transform is left in place and the method
        /// returns false.
        /// </summary>
        private bool TryGetChargedWhipTargetBounds(
            HealthManager target,
            out Bounds bounds)
        {
            bounds = new Bounds(
                target != null ? target.transform.position : Vector3.zero,
                Vector3.zero);
            if (target == null)
                return false;
            bool found = false;
            Collider2D[] colliders = target.GetComponentsInChildren<Collider2D>(false);
            for (int index = 0; index < colliders.Length; index++)
            {
                Collider2D collider = colliders[index];
                if (!IsNativeEnemyHurtbox(collider) ||
                    collider.GetComponentInParent<HealthManager>() != target)
                    continue;
                if (!found)
                {
                    bounds = collider.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(collider.bounds);
                }
            }
            return found;
        }

        /// <summary>
        /// The list is walked backward so that RemoveAt does not skip the next satellite. Unscaled
        /// time keeps aiming and flight independent of the game's time scale. Example: aim 0.18,
        /// pause 0.16 and a delay of 0.14 give a launch at age 0.48.
        /// </summary>
        private void UpdateChargedWhipSatellites()
        {
            float now = Time.unscaledTime;
            for (int index = chargedWhipSatellites.Count - 1; index >= 0; index--)
            {
                ChargedWhipSatellite satellite = chargedWhipSatellites[index];
                float age = now - satellite.SpawnedAt;
                float launchTime = satellite.AimDuration +
                    satellite.PauseDuration +
                    satellite.LaunchDelay;
                if (!satellite.Fired)
                {
                    // While the anchor is still an eligible target, the satellite follows its live
                    // centre. Otherwise it keeps the centre implied by its last position minus its
                    // offset, and stays where it was.
                    Vector2 liveCentre = satellite.Anchor != null &&
                        IsWeaverAttackTargetEligible(satellite.Anchor)
                        ? GetChargedWhipTargetCentre(satellite.Anchor)
                        : satellite.Position - satellite.Offset;
                    float localAge = Mathf.Clamp01(
                        age / satellite.AimDuration);
                    // The sideways jitter is a 16 rad/s sine of at most 0.055 units along the
                    // direction perpendicular to the offset. It shrinks linearly to zero as the
                    // aim phase ends.
                    float localVibration = Mathf.Sin(
                        age * 16.0f) * 0.055f * (1.0f - localAge);
                    Vector2 localSide = new Vector2(
                        -satellite.Offset.y,
                        satellite.Offset.x);
                    if (localSide.sqrMagnitude > 0.0001f)
                        localSide.Normalize();
                    satellite.Position = liveCentre +
                        satellite.Offset +
                        (localSide * localVibration);
                    satellite.PreviousPosition = satellite.Position;
                    float aimedAngle = Mathf.Atan2(
                        liveCentre.y - satellite.Position.y,
                        liveCentre.x - satellite.Position.x) * Mathf.Rad2Deg;
                    // The heading eases from the side-on start to pointing at the centre over
                    // AimDuration. It then holds through the pause and the launch delay, because
                    // localAge stays clamped at 1.
                    float visualAngle = Mathf.LerpAngle(
                        satellite.InitialAngle,
                        aimedAngle,
                        EaseOutCubic(localAge));
                    if (satellite.Visual != null)
                    {
                        satellite.Visual.transform.position = satellite.Position;
                        SetChargedWhipNeedleAngle(
                            satellite.Visual,
                            visualAngle);
                    }
                    // The flight direction is fixed toward the centre at the moment of launch and
                    // never steers afterward. The trail is restarted at the launch point, and the
                    // satellite first moves on the next update.
                    if (age >= launchTime)
                    {
                        Vector2 initialDirection = liveCentre - satellite.Position;
                        satellite.Direction = initialDirection.sqrMagnitude > 0.0001f
                            ? initialDirection.normalized
                            : hero != null && hero.cState.facingRight
                                ? Vector2.right
                                : Vector2.left;
                        satellite.Fired = true;
                        satellite.Trail.Clear();
                        satellite.Trail.Add(satellite.Position);
                    }
                }
                else
                {
                    // The flight is removed after ChargedWhipSatelliteFlightDuration seconds,
                    // counted from launch and not from spawn. Before moving, PreviousPosition is
                    // saved so that the sweep covers the whole distance travelled this frame.
                    float flightAge = age - launchTime;
                    if (flightAge >= ChargedWhipSatelliteFlightDuration)
                    {
                        DestroyChargedWhipSatellite(satellite);
                        chargedWhipSatellites.RemoveAt(index);
                        continue;
                    }
                    satellite.PreviousPosition = satellite.Position;
                    satellite.Position += satellite.Direction *
                        ChargedWhipSatelliteSpeed *
                        Time.unscaledDeltaTime;
                    if (satellite.Visual != null)
                    {
                        satellite.Visual.transform.position = satellite.Position;
                        SetChargedWhipNeedleAngle(
                            satellite.Visual,
                            Mathf.Atan2(
                                satellite.Direction.y,
                                satellite.Direction.x) * Mathf.Rad2Deg);
                    }
                    SweepChargedWhipSatellite(satellite);
                    UpdateChargedWhipSatelliteTrail(satellite);
                }
            }
        }

        /// <summary>
        /// The path from the previous to the current position is sampled every 0.28 units, with a
        /// 0.28 radius. Only enemy targets are hit here: no reflect, parry or scene check. Each
        /// satellite has its own HitTargets set, so it hits a given enemy once, while different
        /// satellites may each hit the same enemy. The reduced hit response is not checked.
        /// </summary>
        private void SweepChargedWhipSatellite(ChargedWhipSatellite satellite)
        {
            float distance = Vector2.Distance(
                satellite.PreviousPosition,
                satellite.Position);
            int steps = Mathf.Max(1, Mathf.CeilToInt(distance / 0.28f));
            for (int step = 0; step <= steps; step++)
            {
                Vector2 point = Vector2.Lerp(
                    satellite.PreviousPosition,
                    satellite.Position,
                    step / (float)steps);
                Collider2D[] hits = WeaverAttackQueries.OverlapCircleAll(
                    point,
                    0.28f,
                    -5,
                    float.NegativeInfinity,
                    float.PositiveInfinity,
                    "SweepChargedWhipSatellite");
                for (int hitIndex = 0; hitIndex < hits.Length; hitIndex++)
                {
                    if (TryGetWeaverAttackTarget(hits[hitIndex], out HealthManager target) &&
                        satellite.HitTargets.Add(target.GetInstanceID()))
                        target.Hit(BuildChargedWhipHit(
                            satellite.Direction,
                            0.45f,
                            false));
                }
            }
        }

        /// <summary>
        /// The trail keeps the newest seven positions and drops the oldest first. On the first
        /// flight frame it holds the launch point plus the new position, which is the two points
        /// needed to enable the lines.
        /// </summary>
        private void UpdateChargedWhipSatelliteTrail(ChargedWhipSatellite satellite)
        {
            satellite.Trail.Add(satellite.Position);
            while (satellite.Trail.Count > 7)
                satellite.Trail.RemoveAt(0);
            Vector3[] points = satellite.Trail.ToArray();
            satellite.TrailGlow.enabled = points.Length > 1;
            satellite.TrailCore.enabled = points.Length > 1;
            SetChargedWhipLinePositions(satellite.TrailGlow, points);
            SetChargedWhipLinePositions(satellite.TrailCore, points);
        }

        /// <summary>
        /// The hero's own colliders are skipped. A collider qualifies if it is on layer 19 or has a
        /// GrassCut, BreakableObject or TinkEffect on itself or a parent. The id used to avoid
        /// repeats prefers the grass, then the breakable, then the tink object, then the collider
        /// itself. The hit is still sent to the collider's own object. Multiplier 0 would already
        /// yield 1 damage through the minimum, and DamageDealt is set to 1 explicitly.
        /// </summary>
        private void TryApplyChargedWhipSceneInteraction(
            Collider2D collider,
            Vector2 contact,
            Vector2 direction)
        {
            if (collider == null || collider.transform.IsChildOf(hero.transform))
                return;
            GrassCut grass = collider.GetComponentInParent<GrassCut>();
            BreakableObject breakable = collider.GetComponentInParent<BreakableObject>();
            TinkEffect tinkEffect = collider.GetComponent<TinkEffect>() ??
                collider.GetComponentInParent<TinkEffect>();
            bool hazard = collider.gameObject.layer == 19;
            if (grass == null && breakable == null && tinkEffect == null && !hazard)
                return;
            GameObject sceneTarget = grass != null
                ? grass.gameObject
                : breakable != null
                    ? breakable.gameObject
                        : tinkEffect != null
                            ? tinkEffect.gameObject
                            : collider.gameObject;
            if (!chargedWhipSceneHitTargets.Add(sceneTarget.GetInstanceID()))
                return;
            HitInstance hit = BuildChargedWhipHit(
                direction,
                0.0f,
                true);
            hit.DamageDealt = 1;
            hit.CanTriggerBouncePod = true;
            HitTaker.Hit(collider.gameObject, hit, 3);
        }

        /// <summary>
        /// The lookup is skipped only when both the prefab and the sprite are cached. If only the
        /// prefab was found, later calls search again. The needle prefab is the first
        /// SpawnObjectFromGlobalPool action with a set object in the hero's silk-special FSM state
        /// "BossNeedle Cast", matched case-insensitively.
        /// </summary>
        private void ResolveChargedWhipNeedleVisual()
        {
            if (chargedWhipNeedlePrefab != null &&
                chargedWhipNeedleSourceSprite != null) return;
            chargedWhipNeedlePrefab = null;
            chargedWhipNeedleSourceSprite = null;
            PlayMakerFSM silkSpecial = hero != null
                ? hero.silkSpecialFSM
                : null;
            if (silkSpecial != null && silkSpecial.FsmStates != null)
            {
                for (int stateIndex = 0;
                    stateIndex < silkSpecial.FsmStates.Length &&
                    chargedWhipNeedlePrefab == null;
                    stateIndex++)
                {
                    FsmState state = silkSpecial.FsmStates[stateIndex];
                    if (state == null || state.Actions == null ||
                        !string.Equals(
                            state.Name,
                            "BossNeedle Cast",
                            StringComparison.OrdinalIgnoreCase))
                        continue;
                    for (int actionIndex = 0;
                        actionIndex < state.Actions.Length;
                        actionIndex++)
                    {
                        SpawnObjectFromGlobalPool spawn =
                            state.Actions[actionIndex] as SpawnObjectFromGlobalPool;
                        if (spawn == null || spawn.gameObject == null ||
                            spawn.gameObject.Value == null)
                            continue;
                        chargedWhipNeedlePrefab = spawn.gameObject.Value;
                        break;
                    }
                }
            }
            if (chargedWhipNeedlePrefab != null)
            {
                // Inactive sprites are included, and the first one with a Collection becomes the
                // source. Its local z rotation becomes the offset added to every needle angle. If
                // none is found, the offset keeps its previous value.
                tk2dSprite[] sprites =
                    chargedWhipNeedlePrefab.GetComponentsInChildren<tk2dSprite>(true);
                for (int index = 0; index < sprites.Length; index++)
                {
                    if (sprites[index] != null &&
                        sprites[index].Collection != null)
                    {
                        chargedWhipNeedleSourceSprite = sprites[index];
                        chargedWhipNeedleRotationOffset =
                            sprites[index].transform.localEulerAngles.z;
                        break;
                    }
                }
            }
            // The warning is logged once while the flag stays set, however often the lookup fails.
            if (chargedWhipNeedleSourceSprite == null &&
                !chargedWhipWarnedMissingNeedle)
            {
                chargedWhipWarnedMissingNeedle = true;
                WeaverCrestPlugin.ModLog.LogWarning(
                    "BossNeedle Cast was unavailable or its pooled needle had no "
                    + "tk2d sprite; using the procedural needle fallback for this "
                    + "scene.");
            }
        }
    }
}

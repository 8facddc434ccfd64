/*
 * Builds, animates and tears down a shell around the hero: tilted, wobbling line-renderer loops
 * grouped into strands, a translucent bubble sprite and a spinning rune overlay, all placed at a
 * centre a little above the hero. Each frame, UpdateCocoonGeometry moves the root, fades the
 * bubble and runes by spawn progress, live-strand share and time left, and redraws every loop. A
 * snapped strand plays a 0.34 s break before its objects are destroyed and it leaves the list.
 * TryCocoonAbsorbDamage lets an enemy projectile cost one strand and opens a 0.4 s grace window,
 * while body contact breaks every strand. Shots cut time from cocoonExpiresAt and add impulses
 * that ripple the loops for 0.55 s, and EndCocoon resets the shared per-cast fields together while
 * the lazily loaded audio and rune sprites stay cached in statics.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
{
    /// <summary>
    /// Deals one nail-type hit from the shell to an enemy and reports it only when the response is
    /// DamageEnemy, tagged with cocoonCastGeneration. Direction is 0 when the target point is at or
    /// right of the centre, otherwise CounterThrowArcDegrees, so the knockback points away from the
    /// hero.
    /// </summary>
    private void ApplyCocoonContactHit(HealthManager target, Vector2 centre, float multiplier)
    {
        // Damage is nailDamage times multiplier, rounded and floored at 1. For example 13 × 0.4 =
        // 5.2 gives 5, and 13 × 0.02 = 0.26 rounds to 0 but is raised to 1.
        HitInstance hit = new HitInstance
        {
            Source = hero != null ? hero.gameObject : gameObject,
            IsFirstHit = false,
            AttackType = AttackTypes.Nail,
            NailElement = NailElements.None,
            IsUsingNeedleDamageMult = true,
            DamageScalingLevel = PlayerData.instance.nailUpgrades + 1,
            DamageDealt = Mathf.Max(1, Mathf.RoundToInt(PlayerData.instance.nailDamage * multiplier)),
            Direction = target.TargetPoint.x >= centre.x ? 0f : CounterThrowArcDegrees,
            MagnitudeMultiplier = 0.5f,
            Multiplier = 1f,
            IgnoreInvulnerable = false,
            HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.Full,
            SilkGeneration = HitSilkGeneration.None,
            IsHeroDamage = true,
            IsNailTag = true,
            NonLethal = false,
        };
        IHitResponder.Response response = target.Hit(hit);
        // Any other response from Hit sends no report.
        if (response == IHitResponder.Response.DamageEnemy)
        {
            WeaverSilkSkillCast.TryReportSuccessfulEnemyHit(cocoonCastGeneration, target, target.TargetPoint);
        }
    }

    /// <summary>
    /// Runs every frame while a shell exists and does nothing without cocoonRoot. The root follows
    /// the centre so its children move with the hero. Radius falls back to 1.25 when the config
    /// entry is absent.
    /// </summary>
    private void UpdateCocoonGeometry()
    {
        if (cocoonRoot == null)
        {
            return;
        }

        Vector2 centre = GetCocoonCentre();
        cocoonRoot.transform.position = centre;
        float radius = WeaverCrestPlugin.CocoonRadius != null
            ? WeaverCrestPlugin.CocoonRadius.Value
            : 1.25f;
        float now = Time.time;
        // Stays 1 until the last 1.5 s before expiry, then falls to 0. With 0.75 s left it is 0.5.
        // Shots pull cocoonExpiresAt earlier, so they also bring this fade forward.
        float expiryFade = Mathf.Clamp01((cocoonExpiresAt - now) / 1.5f);

        UpdateCocoonBubble(radius, expiryFade);

        // Walks the list backwards so RemoveAt does not shift the next strand into an index
        // already visited.
        for (int i = cocoonStrands.Count - 1; i >= 0; i--)
        {
            CocoonStrand strand = cocoonStrands[i];
            float snapFade = 0f;
            if (strand.SnapStartedAt >= 0f)
            {
                // Snap progress over 0.34 s, the same duration as the snap flash. 0.17 s after the
                // snap it is 0.5. At 1 the strand's objects are destroyed and it leaves
                // cocoonStrands, so later counts use the shorter list.
                snapFade = Mathf.Clamp01((now - strand.SnapStartedAt) / 0.34f);
                if (snapFade >= 1f)
                {
                    DestroyCocoonStrand(strand);
                    cocoonStrands.RemoveAt(i);
                    continue;
                }
            }

            UpdateCocoonStrandGeometry(strand, centre, radius, now, expiryFade, snapFade);
        }
    }

    /// <summary>
    /// Bubble alpha is the product of config opacity, spawn fade, strand integrity and expiry fade,
    /// and its scale is set to the radius-based diameter.
    /// </summary>
    private void UpdateCocoonBubble(float radius, float expiryFade)
    {
        if (cocoonBubble == null)
        {
            return;
        }

        // Max(1, …) keeps the division defined when the strand list is empty.
        int totalStrands = Mathf.Max(1, cocoonStrands.Count);
        // Share of strands still unsnapped. For example, 2 live out of 4 gives 0.5, so the next
        // Lerp yields 0.625. Because snapped strands are removed after their animation, the share
        // can rise again as the list shrinks.
        float strandIntegrity = Mathf.Clamp01((float)cocoonLiveStrandCount / totalStrands);
        float opacity = WeaverCrestPlugin.CocoonSurfaceOpacity != null
            ? WeaverCrestPlugin.CocoonSurfaceOpacity.Value
            : 1f;
        // Normalised spawn time minus CocoonBubbleStartFraction, divided by 0.22, so the bubble
        // fades in over 0.22 spawn-durations after that point and eases through SmoothStep. A zero
        // spawn duration shows it at once.
        float spawnFade = cocoonSpawnDuration > 0f
            ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(((Time.time - cocoonSpawnStartedAt) / cocoonSpawnDuration - CocoonBubbleStartFraction) / 0.22000003f))
            : 1f;
        float alpha = 1f * opacity * spawnFade
            * Mathf.Lerp(0.25f, 1f, strandIntegrity)
            * Mathf.Lerp(0.4f, 1f, expiryFade);
        cocoonBubble.color = new Color(1f, 1f, 1f, alpha);

        float diameter = radius * 2f;
        cocoonBubble.transform.localScale = new Vector3(diameter, diameter, 1f);

        UpdateCocoonRuneOverlay(expiryFade);
    }

    /// <summary>
    /// Spins the overlay at spin degrees per second (default 22), driven by absolute Time.time, so
    /// the angle does not restart each cast.
    /// </summary>
    private void UpdateCocoonRuneOverlay(float expiryFade)
    {
        if (cocoonRuneOverlay == null)
        {
            return;
        }

        float spin = WeaverCrestPlugin.CocoonRuneOverlaySpin != null
            ? WeaverCrestPlugin.CocoonRuneOverlaySpin.Value
            : 22f;
        cocoonRuneOverlay.transform.localRotation = Quaternion.Euler(0f, 0f, Time.time * spin);

        float now = Time.time;
        float builtAt = cocoonSpawnStartedAt + cocoonSpawnDuration;
        // Runes start appearing only once the spawn has finished and reach full strength after
        // CocoonRuneFadeInDuration.
        float appear = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((now - builtAt) / CocoonRuneFadeInDuration));
        float multiplier = appear * Mathf.Lerp(0.4f, 1f, expiryFade);
        // cocoonRuneBaseAlphas is indexed in step with cocoonRuneRenderers, so both lists must
        // keep the same length and order. EndCocoon clears them together.
        for (int i = 0; i < cocoonRuneRenderers.Count; i++)
        {
            SpriteRenderer renderer = cocoonRuneRenderers[i];
            // Destroyed renderers compare equal to null in Unity and are skipped without losing
            // the index pairing.
            if (renderer == null)
            {
                continue;
            }

            Color color = renderer.color;
            color.a = cocoonRuneBaseAlphas[i] * multiplier;
            renderer.color = color;
        }
    }

    /// <summary>
    /// Redraws every loop of one strand. snapProgress runs 0..1 while it breaks, and inscribe runs
    /// 0..1 while the cast draws it in. Core and glow renderers get the same points with different
    /// width and alpha.
    /// </summary>
    private void UpdateCocoonStrandGeometry(CocoonStrand strand, Vector2 centre, float radius, float now, float expiryFade, float snapProgress)
    {
        bool snapping = strand.SnapStartedAt >= 0f;
        float whipStrength = WeaverCrestPlugin.CocoonSnapWhip != null
            ? WeaverCrestPlugin.CocoonSnapWhip.Value
            : 0.55f;
        // While snapping, both ends recede from BreakAngle by progressAngle, so the open arc spans
        // 2π − 2·progressAngle. At p = 0.5, 0.5^0.65 ≈ 0.637 gives progressAngle ≈ 2.0 rad and a
        // span of about 2.28 rad. At p = 1 the span reaches 0.
        float progressAngle = snapping ? Mathf.Pow(snapProgress, 0.65f) * Mathf.PI : 0f;
        // Whip decays quadratically. At the default 0.55 it is 0.55 at p = 0 and 0.1375 at p =
        // 0.5.
        float whipAmount = snapping ? whipStrength * (1f - snapProgress) * (1f - snapProgress) : 0f;
        // Radius shrinks by up to 30% as the snap completes.
        float collapse = snapping ? 0.3f * snapProgress : 0f;
        float dissolveFade = snapping ? Mathf.Clamp01(1f - snapProgress * snapProgress) : 1f;
        // For the first quarter of the snap the fade starts at 2.4 and eases to 1, brightening
        // loops whose base alpha is below 1 before the clamp in ApplyCocoonStrandStyle. After that
        // it follows 1 − p².
        if (snapping && snapProgress < 0.25f)
        {
            dissolveFade = Mathf.Lerp(2.4f, 1f, snapProgress / 0.25f);
        }

        float wobbleAmplitude = WeaverCrestPlugin.CocoonWobbleAmplitude != null
            ? WeaverCrestPlugin.CocoonWobbleAmplitude.Value
            : 0.075f;
        for (int li = 0; li < strand.Loops.Count; li++)
        {
            CocoonLoop loop = strand.Loops[li];
            if (loop.Core == null || loop.Glow == null)
            {
                continue;
            }

            // Not used once snapping starts. grow is normalised spawn time, shifted by 0.3 and
            // rescaled. Each loop's SpawnDelay then staggers it, so loops with larger delays
            // finish drawing later.
            float inscribe = 1f;
            if (!snapping && cocoonSpawnDuration > 0f)
            {
                float grow = (now - cocoonSpawnStartedAt) / cocoonSpawnDuration;
                float delayed = (grow - 0.3f) / Mathf.Max(CrossSlashSkillCaptureScanInterval, SprintBodyVisualSquash);
                inscribe = Mathf.Clamp01((delayed - loop.SpawnDelay) / Mathf.Max(CrossSlashSkillCaptureScanInterval, 1f - loop.SpawnDelay));
                inscribe = Mathf.SmoothStep(0f, 1f, inscribe);
            }
            bool building = inscribe < 1f;
            // Loops that have barely started are hidden with zero width and alpha but keep their
            // renderers.
            if (inscribe <= EffectDepthStep)
            {
                ApplyCocoonStrandStyle(loop.Core, 0f, 0f, 0f);
                ApplyCocoonStrandStyle(loop.Glow, 0f, 0f, 0f);
                continue;
            }

            // The loop flag changes only when the state changes. A closed ring joins its ends,
            // while building and snapping arcs stay open so the renderer does not draw a chord
            // across the gap.
            if (loop.Core.loop == (snapping || building))
            {
                bool closed = !snapping && !building;
                loop.Core.loop = closed;
                loop.Glow.loop = closed;
            }

            // Expiry dims strands only to 55%. The glow is 4.2× as wide as the core at 24% of its
            // alpha.
            float alphaScale = loop.AlphaScale * dissolveFade * Mathf.Lerp(0.55f, 1f, expiryFade);
            float widthScale = WeaverCrestPlugin.CocoonStrandWidth != null
                ? WeaverCrestPlugin.CocoonStrandWidth.Value
                : 1f;
            ApplyCocoonStrandStyle(loop.Core, 0.1f * widthScale, 1f * alphaScale, snapProgress);
            ApplyCocoonStrandStyle(loop.Glow, 0.42f * widthScale, 0.24f * alphaScale, snapProgress);

            // The ellipse spins over time by Tilt + TiltSpeed·t degrees. FlattenY squashes Y
            // before this rotation, so each loop reads as a tilted ring.
            float tilt = (loop.Tilt + now * loop.TiltSpeed) * Mathf.Deg2Rad;
            float cos = Mathf.Cos(tilt);
            float sin = Mathf.Sin(tilt);
            float baseRadius = radius * loop.RadiusScale * (1f - collapse);
            // span is used only while snapping, and drawSweep only while building, starting from
            // SpawnAngle.
            float span = snapping ? 2f * Mathf.PI - progressAngle * 2f : 0f;
            float drawSweep = 2f * Mathf.PI * inscribe;
            for (int i = 0; i < CocoonStrandSegments; i++)
            {
                // Open arcs (building or snapping) divide by one less than the 96 segments so the
                // last point sits exactly on fraction 1 and the arc spans its whole sweep. The
                // closed ring divides by all 96 so the last point stops short of the first,
                // because the renderer itself joins the two.
                float fraction = i / (CocoonStrandSegments - 1f);
                float angle = snapping
                    ? strand.BreakAngle + progressAngle + span * fraction
                    : (building ? loop.SpawnAngle + drawSweep * fraction : i / (float)CocoonStrandSegments * (Mathf.PI * 2f));
                // Two layered sines ripple the radius. At the default amplitude 0.075 the factor
                // stays within about 1 ± 0.1125.
                float wobbleMagnitude = 1f
                    + wobbleAmplitude * (Mathf.Sin(now * 2.4f + loop.Phase + angle * 2f)
                        + 0.5f * Mathf.Sin(now * 2.4f * 1.7f + loop.Phase * 1.3f + angle * 3f));
                if (snapping)
                {
                    // taper is 0 at both arc ends and 1 in the middle, so the whip shakes the free
                    // ends hardest: fraction 0 or 1 gets the full whipAmount, and 0.5 gets none.
                    float taper = 1f - Mathf.Abs(fraction * 2f - 1f);
                    wobbleMagnitude += whipAmount * (1f - taper) * Mathf.Sin(now * CocoonSnapWhipFrequency + loop.Phase + fraction * 9f);
                }
                float localX = Mathf.Cos(angle) * baseRadius * wobbleMagnitude;
                float localY = Mathf.Sin(angle) * baseRadius * loop.FlattenY * wobbleMagnitude;
                Vector2 offset = new Vector2(localX * cos - localY * sin, localX * sin + localY * cos);

                // Impulses are matched on the world angle of the rotated point, so a hit direction
                // ripples the same side of the shell whatever the loop's tilt.
                float worldAngle = Mathf.Atan2(offset.y, offset.x);
                float ruffle = EvaluateCocoonImpulses(worldAngle, now);
                // The length guard avoids normalising a near-zero offset when the radius has
                // collapsed.
                if (ruffle != 0f && offset.sqrMagnitude > 0.0001f)
                {
                    offset += offset.normalized * ruffle;
                }

                Vector2 point = centre + offset;
                // Writes indices 0 to CocoonStrandSegments − 1, so each renderer must already hold
                // that many positions.
                loop.Core.SetPosition(i, point);
                loop.Glow.SetPosition(i, point);
            }
        }
    }

    /// <summary>
    /// Destroys both renderers' objects for every loop and empties the loop list. The caller
    /// removes the strand itself from cocoonStrands.
    /// </summary>
    private void DestroyCocoonStrand(CocoonStrand strand)
    {
        for (int i = 0; i < strand.Loops.Count; i++)
        {
            CocoonLoop loop = strand.Loops[i];
            if (loop.Core != null)
            {
                Destroy(loop.Core.gameObject);
            }

            if (loop.Glow != null)
            {
                Destroy(loop.Glow.gameObject);
            }
        }

        strand.Loops.Clear();
    }

    /// <summary>
    /// Colour stays white and only alpha varies, clamped to 0..1. At p = 0.5 a core of width 0.1
    /// becomes 0.0775.
    /// </summary>
    private static void ApplyCocoonStrandStyle(LineRenderer line, float baseWidth, float alpha, float snapProgress)
    {
        Color color = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha));
        line.startColor = color;
        line.endColor = color;

        // Shrink as it cracks so the surviving threads read as ending.
        line.widthMultiplier = baseWidth * (1f - 0.45f * snapProgress);
    }

    /// <summary>
    /// Sums the radial push of all live impulses at one angle and prunes expired ones in the same
    /// backward pass. Because this runs per point, pruning happens on the first point drawn each
    /// frame.
    /// </summary>
    private float EvaluateCocoonImpulses(float worldAngle, float now)
    {
        float total = 0f;
        for (int i = cocoonImpulses.Count - 1; i >= 0; i--)
        {
            CocoonImpulse impulse = cocoonImpulses[i];
            float elapsed = now - impulse.StartedAt;
            // Impulses older than 0.55 s, or stamped in the future, are dropped.
            if (elapsed < 0f || elapsed >= 0.55f)
            {
                cocoonImpulses.RemoveAt(i);
                continue;
            }

            // Compared in degrees. Spread is floored at 1°, and points more than 2.5 spreads away
            // get nothing.
            float angleDelta = Mathf.Abs(Mathf.DeltaAngle(worldAngle * Mathf.Rad2Deg, impulse.AngleRadians * Mathf.Rad2Deg));
            float spread = Mathf.Max(1f, impulse.Spread);
            if (angleDelta > spread * 2.5f)
            {
                continue;
            }

            // A Gaussian falloff. With spread 30° and delta 30°, exp(−0.5) ≈ 0.607.
            float gaussian = Mathf.Exp(-(angleDelta * angleDelta) / (2f * spread * spread));
            // A damped oscillation that starts at 0 and peaks near 0.15 s at about 0.43 (sin 1.35
            // × e^−0.825). A negative strength, such as the block default −0.8, therefore dents
            // the shell inward first.
            float envelope = Mathf.Sin(elapsed * 9f) * Mathf.Exp(-elapsed * 5.5f);
            total += impulse.Strength * gaussian * envelope;
        }

        return total;
    }

    /// <summary>
    /// The direction is measured from the shell's current centre to the point.
    /// </summary>
    private void AddCocoonImpulse(Vector2 worldPoint, float strength, float spread)
    {
        AddCocoonDirectionImpulse(worldPoint - GetCocoonCentre(), strength, spread);
    }

    private void AddCocoonDirectionImpulse(Vector2 direction, float strength, float spread)
    {
        // A zero-length direction has no angle, so it adds nothing.
        if (direction.sqrMagnitude < 0.0001f)
        {
            return;
        }

        CocoonImpulse impulse = new CocoonImpulse
        {
            AngleRadians = Mathf.Atan2(direction.y, direction.x),
            Strength = strength,
            Spread = spread,
            StartedAt = Time.time,
        };
        cocoonImpulses.Add(impulse);
    }

    /// <summary>
    /// Centres on the hero, or on this component when there is no hero, raised by the vertical
    /// offset (default 0.25).
    /// </summary>
    private Vector2 GetCocoonCentre()
    {
        Vector2 heroPos = hero != null ? (Vector2)hero.transform.position : (Vector2)transform.position;
        float verticalOffset = WeaverCrestPlugin.CocoonVerticalOffset != null
            ? WeaverCrestPlugin.CocoonVerticalOffset.Value
            : 0.25f;
        return heroPos + new Vector2(0f, verticalOffset);
    }

    private bool HasSnappingCocoonStrands()
    {
        for (int i = 0; i < cocoonStrands.Count; i++)
        {
            if (cocoonStrands[i].SnapStartedAt >= 0f)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Starts the snap on the first unsnapped strand in list order and lowers the live count,
    /// floored at 0. Returns false, with no flash or sound, when every strand is already snapping.
    /// </summary>
    private bool SnapCocoonStrand(bool playSound)
    {
        for (int i = 0; i < cocoonStrands.Count; i++)
        {
            CocoonStrand strand = cocoonStrands[i];
            if (strand.SnapStartedAt >= 0f)
            {
                continue;
            }

            strand.SnapStartedAt = Time.time;
            cocoonLiveStrandCount = Mathf.Max(0, cocoonLiveStrandCount - 1);
            PlayCocoonSnapFlash();
            if (playSound)
            {
                PlayCocoonBreakSound();
            }

            return true;
        }

        return false;
    }

    private void PlayCocoonSnapFlash()
    {
        float radius = WeaverCrestPlugin.CocoonRadius != null
            ? WeaverCrestPlugin.CocoonRadius.Value
            : 1.25f;
        float peakAlpha = WeaverCrestPlugin.CocoonSnapFlashAlpha != null
            ? WeaverCrestPlugin.CocoonSnapFlashAlpha.Value
            : 0.75f;
        float flashScale = WeaverCrestPlugin.CocoonSnapFlashScale != null
            ? WeaverCrestPlugin.CocoonSnapFlashScale.Value
            : 2.8f;
        // The flash grows from 0.9 of the bubble diameter to flashScale times it over 0.34 s. With
        // radius 1.25 and defaults, that is 2.25 to 7.0 units.
        StartCoroutine(PlayCocoonFlash(GetCocoonCentre(), radius * 2f * 0.9f, radius * 2f * flashScale, peakAlpha, 0.34f));
    }

    /// <summary>
    /// Creates a temporary sprite and, each frame, grows it with an ease-out curve while its alpha
    /// falls linearly from peakAlpha to 0. The object is destroyed when the loop ends. It does
    /// nothing without a sprite or a positive duration.
    /// </summary>
    private IEnumerator PlayCocoonFlash(Vector2 position, float startDiameter, float endDiameter, float peakAlpha, float duration)
    {
        Sprite sprite = GetCocoonBubbleSprite();
        if (sprite == null || duration <= 0f)
        {
            yield break;
        }

        GameObject go = new GameObject("Weaver Cocoon Flash");
        go.transform.position = position;
        SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
        renderer.sprite = sprite;
        Material glow = GetCocoonGlowMaterial();
        if (glow != null)
        {
            renderer.sharedMaterial = glow;
        }
        SetBrutalSmashRendererSorting(renderer, 5);

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float progress = Mathf.Clamp01(elapsed / duration);
            // Eased growth: at progress 0.5 the diameter is 75% of the way to endDiameter.
            float diameter = Mathf.Lerp(startDiameter, endDiameter, 1f - (1f - progress) * (1f - progress));
            go.transform.localScale = new Vector3(diameter, diameter, 1f);
            renderer.color = new Color(1f, 1f, 1f, peakAlpha * (1f - progress));
            yield return null;
        }

        Destroy(go);
    }

    /// <summary>
    /// Gives every unsnapped strand the same snap time so they break together. The live count drops
    /// to zero either way, but the one flash and optional sound play only if at least one strand
    /// newly snapped.
    /// </summary>
    private void BreakAllCocoonStrands(bool playSound)
    {
        bool snapped = false;
        for (int i = 0; i < cocoonStrands.Count; i++)
        {
            if (cocoonStrands[i].SnapStartedAt < 0f)
            {
                cocoonStrands[i].SnapStartedAt = Time.time;
                snapped = true;
            }
        }

        cocoonLiveStrandCount = 0;
        if (snapped)
        {
            PlayCocoonSnapFlash();
            if (playSound)
            {
                PlayCocoonBreakSound();
            }
        }
    }

    internal bool TryConsumeCocoonForShot()
    {
        return TryConsumeCocoonForShot(1f);
    }

    /// <summary>
    /// A shot is paid in shell time, not strands: cocoonExpiresAt moves back by cost × multiplier
    /// (default 0.8 s). This can put expiry in the past, and this method does not end the shell
    /// itself.
    /// </summary>
    internal bool TryConsumeCocoonForShot(float costMultiplier)
    {
        if (!IsCocoonActive())
        {
            return false;
        }

        float costSeconds = WeaverCrestPlugin.CocoonShotDurationCost != null
            ? WeaverCrestPlugin.CocoonShotDurationCost.Value
            : 0.8f;
        cocoonExpiresAt -= costSeconds * costMultiplier;

        return true;
    }

    internal void ReportCocoonShotFired(Vector2 direction)
    {
        // Checks the cocoonActive field directly, not IsCocoonActive.
        if (!cocoonActive)
        {
            return;
        }

        float strength = WeaverCrestPlugin.CocoonShotImpulseStrength != null
            ? WeaverCrestPlugin.CocoonShotImpulseStrength.Value
            : CounterThrustVerticalOffset;
        float spread = WeaverCrestPlugin.CocoonShotImpulseSpread != null
            ? WeaverCrestPlugin.CocoonShotImpulseSpread.Value
            : HeartGrabSearchRadius;
        AddCocoonDirectionImpulse(direction, strength, spread);
    }

    private static float GetCocoonBlockImpulseStrength()
    {
        return WeaverCrestPlugin.CocoonBlockImpulseStrength != null
            ? WeaverCrestPlugin.CocoonBlockImpulseStrength.Value
            : -0.8f;
    }

    private static float GetCocoonBlockImpulseSpread()
    {
        return WeaverCrestPlugin.CocoonBlockImpulseSpread != null
            ? WeaverCrestPlugin.CocoonBlockImpulseSpread.Value
            : SprintSafeExitDangerScanRadius;
    }

    /// <summary>
    /// A true return means the hit is absorbed. Checks run in order: inactive or non-enemy hazards
    /// pass through, and a hit during grace is absorbed at no cost. A projectile costs one strand
    /// and starts 0.4 s of grace, so two projectiles 0.2 s apart break only one strand. Contact
    /// while the hero cannot take damage leaves the shell intact. Any other contact breaks every
    /// strand and still returns false, so the hit lands.
    /// </summary>
    internal bool TryCocoonAbsorbDamage(GameObject damageSource, GlobalEnums.HazardType hazardType)
    {
        if (!IsCocoonActive())
        {
            return false;
        }

        if (hazardType != GlobalEnums.HazardType.ENEMY)
        {
            return false;
        }

        if (Time.time < cocoonAbsorbGraceUntil)
        {
            return true;
        }

        if (IsCocoonProjectileSource(damageSource))
        {
            SnapCocoonStrand(true);
            cocoonAbsorbGraceUntil = Time.time + 0.4f;
            TinkCocoonProjectile(damageSource);
            return true;
        }

        if (hero != null && !hero.CanTakeDamage())
        {
            return false;
        }

        BreakCocoonFromContact();
        return false;
    }

    internal bool IsCocoonAbsorbGraceActive()
    {
        return cocoonActive && Time.time < cocoonAbsorbGraceUntil;
    }

    /// <summary>
    /// A null source is not a projectile. Otherwise a source counts as one when neither it nor any
    /// parent has a HealthManager.
    /// </summary>
    private static bool IsCocoonProjectileSource(GameObject damageSource)
    {
        if (damageSource == null)
        {
            return false;
        }

        return damageSource.GetComponentInParent<HealthManager>() == null;
    }

    /// <summary>
    /// Sends CocoonProjectileTinkEvent to every PlayMakerFSM on the source and its parents.
    /// </summary>
    private static void TinkCocoonProjectile(GameObject damageSource)
    {
        if (damageSource == null)
        {
            return;
        }

        PlayMakerFSM[] fsms = damageSource.GetComponentsInParent<PlayMakerFSM>();
        for (int i = 0; i < fsms.Length; i++)
        {
            if (fsms[i] != null)
            {
                fsms[i].SendEvent(CocoonProjectileTinkEvent);
            }
        }
    }

    private void BreakCocoonFromContact()
    {
        BreakAllCocoonStrands(true);
        WeaverCrestPlugin.ModLog.LogInfo("Cocoon shell torn off by body contact.");
    }

    /// <summary>
    /// Resets all per-cast state and destroys the root. The static audio clips and rune sprites are
    /// not touched, so they stay loaded for the next cast.
    /// </summary>
    private void EndCocoon()
    {
        RestoreCocoonCastAnimationControl();
        ReleaseCocoonCastHold();
        cocoonRuneRenderers.Clear();
        cocoonRuneBaseAlphas.Clear();
        cocoonActive = false;
        cocoonRoutine = null;
        cocoonLiveStrandCount = 0;
        cocoonAbsorbGraceUntil = 0f;
        cocoonStrands.Clear();
        cocoonContactCooldowns.Clear();
        cocoonImpulses.Clear();
        cocoonNeutralisedProjectiles.Clear();
        cocoonBubble = null;
        cocoonRuneOverlay = null;
        if (cocoonRoot != null)
        {
            Destroy(cocoonRoot);
            cocoonRoot = null;
        }
    }

    /// <summary>
    /// Releases the cast pose and hold only while the spawn is still running or the cast animation
    /// was stopped, and only once per cast. The shell itself stays active.
    /// </summary>
    internal void InterruptCocoonCastForBackstep()
    {
        if (!cocoonActive || cocoonCastInterrupted)
        {
            return;
        }

        // Once the cocoon is past its casting animation (its strands + runed
        // overlay are up), a backdash no longer cancels it.
        bool casting = Time.time < cocoonSpawnStartedAt + cocoonSpawnDuration || cocoonCastAnimationStopped;
        if (!casting)
        {
            return;
        }

        cocoonCastInterrupted = true;
        RestoreCocoonCastAnimationControl();
        ReleaseCocoonCastHold();
        WeaverCrestPlugin.ModLog.LogInfo("Backstep interrupts cocoon cast pose.");
    }

    /// <summary>
    /// The cast generation is cancelled before the routine stops and the state is cleared.
    /// </summary>
    private void CancelCocoon()
    {
        CancelWeaverSilkSkillCast(ref cocoonCastGeneration, "cocoon cancelled");
        if (cocoonRoutine != null)
        {
            StopCoroutine(cocoonRoutine);
        }
        EndCocoon();
    }

    /// <summary>
    /// Runs once. The flag is set before loading, so a failure is logged and never retried. Files
    /// are read from an Assets/Audio/SilkShot folder beside the plugin assembly, and missing files
    /// are skipped.
    /// </summary>
    private static void EnsureCocoonAudio()
    {
        if (cocoonAudioLoadAttempted)
        {
            return;
        }

        cocoonAudioLoadAttempted = true;
        try
        {
            string dir = Path.Combine(Path.GetDirectoryName(typeof(WeaverCrestPlugin).Assembly.Location), "Assets");
            dir = Path.Combine(dir, "Audio");
            dir = Path.Combine(dir, "SilkShot");

            cocoonBreakClips = LoadCocoonClipSet(dir, "silk_break_heavy_", 4, "Cocoon Strand Break");
            cocoonSwishClips = LoadCocoonClipSet(dir, "prop_web_swish_", 4, "Cocoon Cast");

            string tugPath = Path.Combine(dir, "silk_creak_strain_pre_break.wav");
            if (File.Exists(tugPath))
            {
                cocoonStrainClip = LoadPcmWave(tugPath, "Cocoon Strain Warning");
            }
        }
        catch (Exception ex)
        {
            WeaverCrestPlugin.ModLog.LogWarning("Cocoon audio load failed: " + ex);
        }
    }

    /// <summary>
    /// Loads prefix1.wav through prefix{count}.wav, skipping missing or unreadable files. May
    /// return an empty array.
    /// </summary>
    private static AudioClip[] LoadCocoonClipSet(string dir, string prefix, int count, string clipName)
    {
        List<AudioClip> clips = new List<AudioClip>();
        for (int i = 1; i <= count; i++)
        {
            string path = Path.Combine(dir, prefix + i.ToString() + ".wav");
            if (!File.Exists(path))
            {
                continue;
            }

            AudioClip clip = LoadPcmWave(path, clipName + " " + i.ToString());
            if (clip != null)
            {
                clips.Add(clip);
            }
        }

        return clips.ToArray();
    }

    /// <summary>
    /// Plays break clips in round-robin order through the cursor, as a positioned one-shot at the
    /// shell centre with a random pitch range. Volume defaults to 0.85.
    /// </summary>
    private void PlayCocoonBreakSound()
    {
        EnsureCocoonAudio();
        if (cocoonBreakClips == null || cocoonBreakClips.Length == 0)
        {
            return;
        }

        AudioClip clip = cocoonBreakClips[cocoonBreakClipCursor % cocoonBreakClips.Length];
        cocoonBreakClipCursor++;

        AudioEvent breakEvent = new AudioEvent();
        breakEvent.Clip = clip;
        breakEvent.PitchMin = CocoonBreakPitchMin;
        breakEvent.PitchMax = CocoonBreakPitchMax;
        breakEvent.Volume = WeaverCrestPlugin.CocoonBreakVolume != null
            ? WeaverCrestPlugin.CocoonBreakVolume.Value
            : 0.85f;
        breakEvent.SpawnAndPlayOneShot(GetCocoonCentre(), null);
    }

    private void PlayCocoonStrainSound()
    {
        EnsureCocoonAudio();
        PlayCocoonClip(cocoonStrainClip, CocoonStrainVolume);
    }

    private void PlayCocoonCastSound()
    {
        EnsureCocoonAudio();
        if (cocoonSwishClips == null || cocoonSwishClips.Length == 0)
        {
            return;
        }

        AudioClip clip = cocoonSwishClips[cocoonSwishClipCursor % cocoonSwishClips.Length];
        cocoonSwishClipCursor++;
        PlayCocoonClip(clip, CocoonCastVolume);
    }

    /// <summary>
    /// Plays through the hero's AudioSource and does nothing without a hero, a source or a clip.
    /// </summary>
    private void PlayCocoonClip(AudioClip clip, float volume)
    {
        AudioSource source = hero != null ? hero.GetComponent<AudioSource>() : null;
        if (clip == null || source == null)
        {
            return;
        }

        source.PlayOneShot(clip, volume);
    }

    /// <summary>
    /// Caches a single curve keyed by variation. Variation 0 gives a flat curve of 1, and 1 gives
    /// the full profile. CocoonWidthTimes must have at least as many entries as CocoonWidthProfile.
    /// </summary>
    private static AnimationCurve GetCocoonWidthCurve(float variation)
    {
        if (cocoonWidthCurve != null && Mathf.Approximately(cocoonWidthCurveVariation, variation))
        {
            return cocoonWidthCurve;
        }

        Keyframe[] keys = new Keyframe[CocoonWidthProfile.Length];
        for (int i = 0; i < keys.Length; i++)
        {
            keys[i] = new Keyframe(CocoonWidthTimes[i], Mathf.Lerp(1f, CocoonWidthProfile[i], variation));
        }

        AnimationCurve curve = new AnimationCurve(keys);
        for (int i = 0; i < curve.length; i++)
        {
            curve.SmoothTangents(i, 0f);
        }

        cocoonWidthCurve = curve;
        cocoonWidthCurveVariation = variation;
        return cocoonWidthCurve;
    }

    /// <summary>
    /// The flag is set first, so a missing resource is not retried and its sprite stays null.
    /// </summary>
    private static void EnsureCocoonRuneSprites()
    {
        if (cocoonRuneSpritesLoaded)
        {
            return;
        }

        cocoonRuneSpritesLoaded = true;
        cocoonRuneRingSprite = LoadCocoonEmbeddedSprite(CocoonRuneRingResource, "Spell_Rune__0001_rune_rage_summon");
        cocoonRuneGlyphSprite = LoadCocoonEmbeddedSprite(CocoonRuneGlyphResource, "Spell_Rune__0001_silk_bomb");
    }

    private static Sprite LoadCocoonEmbeddedSprite(string resourceName, string spriteName)
    {
        Assembly assembly = typeof(WeaverCombat).Assembly;
        using (Stream stream = assembly.GetManifestResourceStream(resourceName))
        {
            if (stream == null)
            {
                WeaverCrestPlugin.ModLog.LogWarning("Cocoon: missing embedded '" + resourceName + "'.");
                return null;
            }

            byte[] bytes = new byte[stream.Length];
            int read = 0;
            int chunk;
            // Stream.Read may return fewer bytes than asked for, so reading loops until the buffer
            // is full or the stream ends.
            while (read < bytes.Length && (chunk = stream.Read(bytes, read, bytes.Length - read)) > 0)
            {
                read += chunk;
            }

            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, bytes, false))
            {
                Destroy(texture);
                return null;
            }

            texture.name = spriteName;
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;

            // Using the texture height as pixels per unit makes every sprite one world unit tall,
            // whatever its resolution, so overlay scales read directly in units.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), texture.height, 0u, SpriteMeshType.FullRect);
            sprite.name = spriteName;
            return sprite;
        }
    }

    /// <summary>
    /// Returns null only when both sprites are missing. The ring is drawn at full size and the
    /// glyph at half size with 85% of the alpha.
    /// </summary>
    private static GameObject CreateCocoonRuneOverlay(Transform parent, float alpha)
    {
        EnsureCocoonRuneSprites();
        if (cocoonRuneRingSprite == null && cocoonRuneGlyphSprite == null)
        {
            return null;
        }

        float overlayScale = WeaverCrestPlugin.CocoonRuneOverlayScale != null
            ? WeaverCrestPlugin.CocoonRuneOverlayScale.Value
            : 1f;

        GameObject root = new GameObject("Shell rune overlay");
        root.transform.SetParent(parent, false);
        root.transform.localPosition = Vector3.zero;
        root.transform.localRotation = Quaternion.identity;
        root.transform.localScale = new Vector3(overlayScale, overlayScale, 1f);

        AddCocoonRuneLayer(root.transform, cocoonRuneRingSprite, "ring", alpha, 1f);
        AddCocoonRuneLayer(root.transform, cocoonRuneGlyphSprite, "glyph", alpha * 0.85f, 0.5f);
        return root;
    }

    /// <summary>
    /// A missing sprite simply leaves its layer out.
    /// </summary>
    private static void AddCocoonRuneLayer(Transform parent, Sprite sprite, string name, float alpha, float relativeScale)
    {
        if (sprite == null)
        {
            return;
        }

        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localScale = new Vector3(relativeScale, relativeScale, 1f);

        SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
        renderer.sprite = sprite;
        renderer.color = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha));
        Material glow = GetCocoonGlowMaterial();
        if (glow != null)
        {
            renderer.sharedMaterial = glow;
        }
    }
}
}

/*
 * Fires the Weaver crest's silk bullets and handles part of the crest's sprint attack. A single
 * shot or a volley first checks the feature, the hero and the config, may spend Cocoon, and then
 * starts one FlySilkBullet coroutine per bullet. That coroutine moves its bullet by hand each
 * frame under gravity, casts against terrain and enemies, damages the first enemy it reaches and
 * removes its visual in a finally block. The bullet sprite, both audio clips and the terrain
 * effect prefab are loaded on first use into static fields, each guarded by a flag so a failed
 * load is not retried. The sprint members keep the hero's sprint FSM in line with the Weaver dash
 * states, redirect dash-stab transitions, return a stranded Weaver Dash state to Idle, and reset
 * the shared sprintSustain state before the sustained slash coroutine starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Collections;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using InControl;
using GlobalEnums;
using TeamCherry.NestedFadeGroup;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// Walks from the collider up through its parents and looks at the active state of each
        /// enabled PlayMaker FSM for an action that grabs or stuns the hero. The first transform
        /// that carries such an action becomes source, and the method returns true. The walk ends
        /// after a transform that has a HealthManager, so it does not climb past the enemy into
        /// unrelated scene parents.
        /// </summary>
        private bool TryIdentifyScriptedGrabCollider(
            Collider2D collider,
            out GameObject source)
        {
            source = null;
            // Disabled or inactive colliders, the hero's own child colliders and charmed sources
            // are rejected before any FSM is read, and source stays null for them.
            if (!collider.enabled || !collider.gameObject.activeInHierarchy
                || collider.transform.IsChildOf(hero.transform)
                || WeaverNeedolinCharm.IsCharmedSource(collider.gameObject))
            {
                return false;
            }

            for (Transform current = collider.transform;
                current != null;
                current = current.parent)
            {
                PlayMakerFSM[] fsms = current.GetComponents<PlayMakerFSM>();
                foreach (PlayMakerFSM fsm in fsms)
                {
                    if (!fsm.enabled || fsm.Fsm == null)
                    {
                        continue;
                    }

                    // Only the state that is active right now is checked, so an FSM that grabs in
                    // some other state does not match until it enters that state.
                    FsmState state = fsm.Fsm.GetState(fsm.ActiveStateName);
                    if (state == null || state.Actions == null)
                    {
                        continue;
                    }
                    foreach (FsmStateAction action in state.Actions)
                    {
                        if (action == null || !action.Enabled)
                        {
                            continue;
                        }
                        // Actions are matched by the short type name, so any action class with one
                        // of these names counts, whatever its namespace.
                        string actionName = action.GetType().Name;
                        SetHeroStunned stun = action as SetHeroStunned;
                        // SetHeroStunned counts only when its stunned variable is set and
                        // currently holds true; a stun action that clears the stun does not match.
                        if (actionName == "CanHeroBeGrabbed"
                            || actionName == "CanHeroBeGrabbedV2"
                            || (stun != null && stun.stunned != null
                                && stun.stunned.Value))
                        {
                            source = current.gameObject;
                            return true;
                        }

                        // Some enemies check grab eligibility through a method call action instead
                        // of a dedicated action, so the method name string is compared as well.
                        CallMethodProper call = action as CallMethodProper;
                        if (call != null && call.methodName != null)
                        {
                            if (call.methodName.Value == "CanBeGrabbed"
                                || call.methodName.Value == "CanBeBarnacleGrabbed")
                            {
                                source = current.gameObject;
                                return true;
                            }
                        }
                    }
                }
                // This test runs after the FSMs on the same transform, so an enemy root with a
                // HealthManager still has its own FSMs inspected before the walk stops.
                if (current.GetComponent<HealthManager>() != null)
                {
                    break;
                }
            }
            return false;
        }


        /// <summary>
        /// Fires one bullet aimed by attack direction. The checks run in this order: crest feature,
        /// hero, equipped crest, config toggle, Cocoon. A missing config entry counts as enabled.
        /// </summary>
        internal void TryFireSilkBullet(AttackDirection attackDirection)
        {
            if (!WeaverFeatures.CocoonShell
                || hero == null
                || !IsWeaverEquipped())
            {
                return;
            }
            if (WeaverCrestPlugin.SilkBulletEnabled != null
                && !WeaverCrestPlugin.SilkBulletEnabled.Value)
            {
                return;
            }

            // When the require-Cocoon entry is missing, Cocoon is required.
            bool requireCocoon = WeaverCrestPlugin.SilkBulletRequireCocoon == null
                || WeaverCrestPlugin.SilkBulletRequireCocoon.Value;
            // Cocoon is spent before the velocity is worked out; when spending fails, no sound
            // plays and no bullet spawns.
            if (requireCocoon && !TryConsumeCocoonForShot())
            {
                return;
            }

            bool facingRight = hero.cState.facingRight;
            float sign = facingRight ? 1f : -1f;
            // The forward offset is multiplied by the facing sign, so the spawn point sits ahead
            // of the hero on whichever side the hero faces.
            Vector2 origin = (Vector2)hero.transform.position
                + new Vector2(SilkBulletSpawnForwardOffset * sign, SilkBulletSpawnVerticalOffset);
            Vector2 velocity = GetSilkBulletLaunchVelocity(attackDirection,
                sign);
            // A speed of zero in the config gives a zero velocity, and this returns before any
            // sound or coroutine starts.
            if (velocity.sqrMagnitude < 0.0001f)
            {
                return;
            }

            PlaySilkBulletShotSound();
            ReportCocoonShotFired(velocity);
            StartCoroutine(FlySilkBullet(origin, velocity));
        }


        /// <summary>
        /// Fires several bullets from one point along a shared aim, each with its own random tilt.
        /// With no count entry, four bullets fire. A count of zero or less returns before any
        /// Cocoon is spent.
        /// </summary>
        internal void TryFireSilkBulletVolley()
        {
            if (!WeaverFeatures.CocoonShell
                || hero == null
                || !IsWeaverEquipped())
            {
                return;
            }
            if (WeaverCrestPlugin.SilkBulletEnabled != null
                && !WeaverCrestPlugin.SilkBulletEnabled.Value)
            {
                return;
            }

            int count = WeaverCrestPlugin.SilkBulletVolleyCount != null
                ? WeaverCrestPlugin.SilkBulletVolleyCount.Value : 4;
            if (count <= 0)
            {
                return;
            }
            bool requireCocoon = WeaverCrestPlugin.SilkBulletRequireCocoon == null
                || WeaverCrestPlugin.SilkBulletRequireCocoon.Value;
            // The bullet count is passed along so the Cocoon check can account for the whole
            // volley at once.
            if (requireCocoon && !TryConsumeCocoonForShot(count))
            {
                return;
            }

            float spread = WeaverCrestPlugin.SilkBulletVolleySpread != null
                ? WeaverCrestPlugin.SilkBulletVolleySpread.Value
                : SilkBulletDefaultVolleySpread;
            float speed = GetSilkBulletConfig(
                WeaverCrestPlugin.SilkBulletSpeed, SilkBulletDefaultSpeed);

            // The volley launches from the hero's centre, shares one aim
            // and spends Cocoon once.
            Vector2 origin = (Vector2)hero.transform.position + new Vector2(0f, 1f);
            // The aim is worked out once from the volley origin, so every bullet spreads around
            // the same nearest target or the same facing fallback.
            Vector2 baseAim = GetSilkBulletVolleyAim(origin);

            PlaySilkBulletShotSound();
            for (int i = 0; i < count; i++)
            {
                // Each bullet draws its own angle in degrees about the z axis. With a spread of
                // 10, a bullet may tilt up to 10 degrees to either side of the base aim.
                float angle = UnityEngine.Random.Range(-spread, spread);
                Vector2 direction = (Vector2)(
                    Quaternion.Euler(0f, 0f, angle) * (Vector3)baseAim).normalized;
                Vector2 velocity = direction * speed;
                // The shot is reported once per bullet, while the sound above plays only once for
                // the whole volley.
                ReportCocoonShotFired(velocity);
                StartCoroutine(FlySilkBullet(origin, velocity));
            }
        }


        /// <summary>
        /// Aims at the nearest eligible target within the configured radius, measuring to the
        /// target's TargetPoint rather than to the collider. Several colliders of one enemy just
        /// test the same distance again. With no target, it aims in the facing direction raised by
        /// the launch angle. Facing left with the 10 degree default, the aim is about (-0.985,
        /// 0.174).
        /// </summary>
        private Vector2 GetSilkBulletVolleyAim(Vector2 origin)
        {
            float range = WeaverCrestPlugin.SilkBulletVolleyRange != null
                ? WeaverCrestPlugin.SilkBulletVolleyRange.Value
                : SilkBulletDefaultVolleyRange;
            Collider2D[] colliders =
                Physics2D.OverlapCircleAll(origin, range);

            HealthManager best = null;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < colliders.Length; i++)
            {
                HealthManager target;
                if (!TryGetWeaverAttackTarget(colliders[i], out target))
                {
                    continue;
                }
                float distance = Vector2.Distance(origin,
                    (Vector2)target.TargetPoint);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = target;
                }
            }

            Vector2 aim;
            if (best != null)
            {
                aim = (Vector2)best.TargetPoint - origin;
                // A target whose point sits exactly on the origin gives no direction, so the code
                // falls through to the facing fallback.
                if (aim.sqrMagnitude > 0.0001f)
                {
                    return aim.normalized;
                }
            }

            float sign = hero.cState.facingRight ? 1f : -1f;
            float angle = GetSilkBulletConfig(
                               WeaverCrestPlugin.SilkBulletLaunchAngle, 10f)
                           * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(angle) * sign,
                Mathf.Sin(angle)).normalized;
        }


        /// <summary>
        /// Upward shots lean 15 degrees from vertical toward the facing side. At speed 20 facing
        /// right that gives about (5.18, 19.32). Downward shots lean 20 degrees from straight down.
        /// Horizontal shots rise by the configured angle above the horizontal.
        /// </summary>
        private Vector2 GetSilkBulletLaunchVelocity(
            AttackDirection attackDirection,
            float sign)
        {
            float speed = GetSilkBulletConfig(
                WeaverCrestPlugin.SilkBulletSpeed, SilkBulletDefaultSpeed);
            float horizontalAngle = GetSilkBulletConfig(
                WeaverCrestPlugin.SilkBulletLaunchAngle, 10f);

            // Other directions fall back to horizontal.
            if (attackDirection == AttackDirection.upward)
            {
                float angle = 15f * Mathf.Deg2Rad;
                return new Vector2(Mathf.Sin(angle) * speed * sign,
                    Mathf.Cos(angle) * speed);
            }
            if (attackDirection == AttackDirection.downward)
            {
                float angle = 20f * Mathf.Deg2Rad;
                return new Vector2(Mathf.Sin(angle) * speed * sign,
                    -Mathf.Cos(angle) * speed);
            }

            float horizontal = horizontalAngle * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(horizontal) * speed * sign,
                Mathf.Sin(horizontal) * speed);
        }


        /// <summary>
        /// Moves one bullet by simple kinematics without a Rigidbody. The config is read once at
        /// launch, so a change in the settings does not affect bullets already in flight. The
        /// visual is added to silkBulletVisuals so DestroyActiveSilkBullets can remove it early.
        /// </summary>
        private IEnumerator FlySilkBullet(Vector2 origin,
            Vector2 velocity)
        {
            GameObject visual = CreateSilkBulletVisual(origin, velocity);
            if (visual != null)
            {
                silkBulletVisuals.Add(visual);
            }

            float gravity = GetSilkBulletConfig(
                WeaverCrestPlugin.SilkBulletGravity, SilkBulletDefaultGravity);
            float lifetime = GetSilkBulletConfig(
                WeaverCrestPlugin.SilkBulletLifetime, SilkBulletDefaultLifetime);
            float radius = GetSilkBulletConfig(
                WeaverCrestPlugin.SilkBulletHitRadius, SilkBulletDefaultHitRadius);
            // Only these two layers stop the bullet; other layers are handled only through the
            // target cast below.
            int terrainMask = LayerMask.GetMask(
                "Terrain", "Soft Terrain");
            Vector2 position = origin;
            float elapsed = 0f;
            bool impacted = false;
            bool struckTerrain = false;

            try
            {
                // The flight ends when its lifetime runs out or the hero is gone. In that case
                // impacted stays false, so no impact sound or effect plays.
                while (elapsed < lifetime && hero != null)
                {
                    float dt = Time.deltaTime;
                    // A frame with no time step, as while paused, neither ages nor moves the
                    // bullet.
                    if (dt <= 0f)
                    {
                        yield return null;
                        continue;
                    }

                    elapsed += dt;
                    // Gravity changes the velocity before the step is taken. With gravity 30 and
                    // dt 0.02, the vertical speed drops by 0.6 each frame.
                    velocity.y -= gravity * dt;
                    Vector2 step = velocity * dt;
                    float distance = step.magnitude;
                    // A near-zero step skips movement, but elapsed has already advanced, so the
                    // bullet still expires on time.
                    if (distance <= 0.0001f)
                    {
                        yield return null;
                        continue;
                    }

                    Vector2 direction = step / distance;
                    // Terrain is cast first, and the travel distance is cut to the terrain hit. An
                    // enemy beyond a wall within this same step is therefore never considered.
                    RaycastHit2D terrainHit = Physics2D.CircleCast(position,
                        radius, direction, distance, terrainMask);
                    float travel = terrainHit.collider != null
                        ? Mathf.Clamp(terrainHit.distance, 0f, distance)
                        : distance;

                    HealthManager target = null;
                    RaycastHit2D[] targetHits =
                        WeaverAttackQueries.CircleCastAll(position,
                            radius, direction, travel,
                            -5, float.NegativeInfinity, float.PositiveInfinity,
                            "FlySilkBullet");
                    float nearest = travel;
                    // Only hits within travel count, and the nearest eligible one wins; on a tie
                    // at equal distance the later hit in the array is kept.
                    for (int i = 0; i < targetHits.Length; i++)
                    {
                        HealthManager candidate;
                        if (TryGetWeaverAttackTarget(targetHits[i].collider,
                            out candidate) && targetHits[i].distance <= nearest)
                        {
                            target = candidate;
                            nearest = Mathf.Clamp(targetHits[i].distance, 0f,
                                travel);
                        }
                    }
                    if (target != null)
                    {
                        // Stopping at the enemy shortens this step, so the bullet ends on the
                        // target and not on terrain farther along.
                        travel = nearest;
                    }

                    position += direction * travel;

                    if (visual != null)
                    {
                        visual.transform.position = position;
                        // The visual is turned to face the velocity after gravity, so it tilts
                        // along its arc.
                        visual.transform.right = velocity.normalized;
                    }

                    // The enemy is checked before terrain. When both lie in one step, the enemy is
                    // at least as close, so it takes the hit and no terrain effect spawns.
                    if (target != null)
                    {
                        ApplySilkBulletDamage(target, position);
                        impacted = true;
                        break;
                    }
                    if (terrainHit.collider != null)
                    {
                        impacted = true;
                        struckTerrain = true;
                        break;
                    }
                    yield return null;
                }
            }
            finally
            {
                // The finally block runs after a break or when the loop ends. Impact audio and the
                // terrain effect play only on a real impact, and the visual is always untracked
                // and destroyed here.
                if (impacted)
                {
                    if (struckTerrain)
                    {
                        SpawnSilkBulletTerrainEffect(position, velocity);
                    }
                    PlaySilkBulletImpactSound(position);
                }
                if (visual != null)
                {
                    silkBulletVisuals.Remove(visual);
                    Destroy(visual);
                }
            }
        }


        /// <summary>
        /// Eligibility is checked again at impact time, since the target was chosen from a cast
        /// earlier in the same frame. Damage is the nail damage times the multiplier, rounded, with
        /// a minimum of 1. For example, 13 × 0.4 = 5.2 gives 5, and a multiplier of 0 still deals
        /// 1.
        /// </summary>
        private void ApplySilkBulletDamage(HealthManager target,
            Vector2 impactPoint)
        {
            if (!IsWeaverAttackTargetEligible(target)
                || PlayerData.instance == null)
            {
                return;
            }

            float multiplier = GetSilkBulletConfig(
                WeaverCrestPlugin.SilkBulletDamageMultiplier, SilkBulletDefaultDamageMultiplier);

            HitInstance hit = new HitInstance();
            // When the hero is gone, the hit is sourced from this component's own object.
            hit.Source = hero != null ? hero.gameObject : gameObject;
            hit.IsFirstHit = false;
            hit.AttackType = GlobalEnums.AttackTypes.Nail;
            hit.NailElement = global::NailElements.None;
            hit.IsUsingNeedleDamageMult = true;
            hit.DamageScalingLevel = PlayerData.instance.nailUpgrades + 1;
            hit.DamageDealt = Mathf.Max(1,
                Mathf.RoundToInt(PlayerData.instance.nailDamage * multiplier));
            // The hit direction is 0 when the target point is at or to the right of the impact
            // point; otherwise it is CounterThrowArcDegrees.
            hit.Direction = target.TargetPoint.x >= impactPoint.x
                ? 0f : CounterThrowArcDegrees;
            hit.MagnitudeMultiplier = 0.7f;
            hit.Multiplier = 1f;
            hit.IgnoreInvulnerable = false;
            hit.HitEffectsType =
                EnemyHitEffectsProfile.EffectsTypes.Standard;
            hit.SilkGeneration = HitSilkGeneration.PreventOnZero;
            hit.IsHeroDamage = true;
            hit.IsNailTag = true;
            hit.NonLethal = false;
            target.Hit(hit);
        }


        /// <summary>
        /// Returns null when the sprite could not be loaded. The bullet still flies and deals
        /// damage, just with nothing drawn.
        /// </summary>
        private GameObject CreateSilkBulletVisual(Vector2 position,
            Vector2 velocity)
        {
            Sprite sprite = GetEmbeddedSilkBulletSprite();
            if (sprite == null)
            {
                return null;
            }

            GameObject visual = new GameObject(
                "Weaver Silk Bullet (native Silkshot Architect bolt)");
            visual.transform.position = position;
            // The visual starts already facing its launch velocity, so its first frame matches the
            // flight direction.
            visual.transform.right = velocity.normalized;

            SpriteRenderer renderer = visual.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.color = Color.white;
            renderer.flipX = true;
            SetBrutalSmashRendererSorting(renderer, 4);
            return visual;
        }


        /// <summary>
        /// Destroys every tracked bullet visual and empties the list. The flight coroutines keep
        /// running, but Unity's null check treats a destroyed object as null, so they skip moving
        /// and destroying it.
        /// </summary>
        private void DestroyActiveSilkBullets()
        {
            for (int i = 0; i < silkBulletVisuals.Count; i++)
            {
                if (silkBulletVisuals[i] != null)
                {
                    Destroy(silkBulletVisuals[i]);
                }
            }
            silkBulletVisuals.Clear();
        }


        /// <summary>
        /// Lets every silk bullet setting fall back to a constant when its config entry was never
        /// bound.
        /// </summary>
        private static float GetSilkBulletConfig(ConfigEntry<float> entry,
            float fallback)
        {
            return entry != null ? entry.Value : fallback;
        }


        /// <summary>
        /// Loads the embedded bolt image once and caches the sprite. After the first attempt,
        /// whether it worked or not, the flag stops any reload, so a failed load keeps returning
        /// null.
        /// </summary>
        private static Sprite GetEmbeddedSilkBulletSprite()
        {
            if (silkBulletSprite != null)
            {
                return silkBulletSprite;
            }
            if (silkBulletSpriteLoadAttempted)
            {
                return null;
            }
            silkBulletSpriteLoadAttempted = true;

            Assembly assembly = typeof(WeaverCombat).Assembly;
            const string name =
                "WeaverCrest.Assets.Effects.SilkShotBullet." +
                "bullet_architect.png";
            using (Stream stream = assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    WeaverCrestPlugin.ModLog.LogWarning(
                        "Silk bullet: missing embedded Silkshot bolt texture.");
                    return null;
                }

                // Stream.Read may return fewer bytes than asked for, so the buffer is filled in a
                // loop. A short stream ends the loop, and the incomplete image is rejected below.
                byte[] bytes = new byte[stream.Length];
                int total = 0;
                while (total < bytes.Length)
                {
                    int read = stream.Read(bytes, total,
                        bytes.Length - total);
                    if (read <= 0)
                    {
                        break;
                    }
                    total += read;
                }
                if (total != bytes.Length)
                {
                    return null;
                }

                // The 2×2 size is only a starting size; LoadImage replaces it with the image's
                // real dimensions.
                Texture2D texture = new Texture2D(2, 2,
                    TextureFormat.RGBA32, false);
                if (!texture.LoadImage(bytes, false))
                {
                    // A texture that fails to decode is destroyed so it does not linger unused.
                    Destroy(texture);
                    return null;
                }
                texture.name = "Silkshot Architect bolt";
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                // The texture is kept in a static field together with the sprite created from it.
                silkBulletTexture = texture;

                // The pivot is centred, so the bullet rotates about its middle when
                // transform.right changes.
                silkBulletSprite = Sprite.Create(texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f), SilkBulletPixelsPerUnit,
                    0u, SpriteMeshType.FullRect);
                silkBulletSprite.name = "Web_Shot_Bullets__0002_shot_architect";
            }

            return silkBulletSprite;
        }


        /// <summary>
        /// Loads the shot and impact clips once from Assets/Audio/SilkShot beside the plugin
        /// assembly. Each clip is optional, and a missing file simply leaves that clip null.
        /// </summary>
        private static void EnsureSilkBulletAudio()
        {
            if (silkBulletAudioLoadAttempted)
            {
                return;
            }
            silkBulletAudioLoadAttempted = true;

            try
            {
                string assemblyPath = typeof(WeaverCrestPlugin).Assembly.Location;
                string assetDirectory = Path.Combine(
                    Path.GetDirectoryName(assemblyPath), "Assets");
                string audioDirectory = Path.Combine(
                    Path.Combine(assetDirectory, "Audio"), "SilkShot");
                string shotPath = Path.Combine(audioDirectory,
                    "hornet_weaver_silk_shot.wav");
                if (File.Exists(shotPath))
                {
                    silkBulletShotClip = LoadPcmWave(shotPath,
                        "Weaver Silk Bullet Shot");
                }
                string impactPath = Path.Combine(audioDirectory,
                    "orange_shot_impact.wav");
                if (File.Exists(impactPath))
                {
                    silkBulletImpactClip = LoadPcmWave(impactPath,
                        "Weaver Silk Bullet Impact");
                }
            }
            catch (Exception ex)
            {
                WeaverCrestPlugin.ModLog.LogWarning(
                    "Silk bullet audio load failed: " + ex);
            }

            // The warning fires only when both clips are missing; one missing clip alone is not
            // logged.
            if (silkBulletShotClip == null && silkBulletImpactClip == null)
            {
                WeaverCrestPlugin.ModLog.LogWarning(
                    "Silk bullet: no extracted Silkshot wavs found under " +
                    "Assets/Audio/SilkShot.");
            }
        }


        /// <summary>
        /// Plays through the hero's own AudioSource. Without a clip or a source, nothing plays.
        /// </summary>
        private void PlaySilkBulletShotSound()
        {
            EnsureSilkBulletAudio();
            AudioSource source = hero != null
                ? hero.GetComponent<AudioSource>() : null;
            if (silkBulletShotClip != null && source != null)
            {
                source.PlayOneShot(silkBulletShotClip, SilkBulletShotVolume);
            }
        }


        /// <summary>
        /// Plays at the impact point with a random pitch from 0.8 to 1.2, so repeated hits do not
        /// sound identical.
        /// </summary>
        private void PlaySilkBulletImpactSound(Vector2 position)
        {
            EnsureSilkBulletAudio();
            if (silkBulletImpactClip == null)
            {
                return;
            }

            AudioEvent evt = default(AudioEvent);
            evt.Clip = silkBulletImpactClip;
            evt.PitchMin = 0.8f;
            evt.PitchMax = 1.2f;
            evt.Volume = SilkBulletImpactVolume;
            evt.SpawnAndPlayOneShot(position, null);
        }


        /// <summary>
        /// The effect is turned against the incoming velocity so it points back along the bullet's
        /// path, and it is destroyed after 3 seconds.
        /// </summary>
        private static void SpawnSilkBulletTerrainEffect(Vector2 position,
            Vector2 velocity)
        {
            GameObject prefab = GetSilkBulletTerrainEffectPrefab();
            if (prefab == null)
            {
                return;
            }
            GameObject effect = UnityEngine.Object.Instantiate(prefab,
                position, Quaternion.identity);
            if (effect == null)
            {
                return;
            }
            if (velocity.sqrMagnitude > 0.0001f)
            {
                effect.transform.right = -velocity.normalized;
            }
            // Instantiate copies the source object's active state, so the instance is switched on
            // here in case the prefab is inactive.
            effect.SetActive(true);
            UnityEngine.Object.Destroy(effect, 3f);
        }


        /// <summary>
        /// Searches every loaded GameObject, assets included, for the named effect, ignoring case.
        /// If none is found it uses the game's enemy nail terrain thunk. The done flag stops a
        /// second search, and a null result stays null from then on.
        /// </summary>
        private static GameObject GetSilkBulletTerrainEffectPrefab()
        {
            if (silkBulletTerrainEffectPrefab != null)
            {
                return silkBulletTerrainEffectPrefab;
            }
            if (silkBulletTerrainEffectLookupDone)
            {
                return null;
            }
            silkBulletTerrainEffectLookupDone = true;

            GameObject[] prefabs = Resources.FindObjectsOfTypeAll<GameObject>();
            for (int i = 0; i < prefabs.Length; i++)
            {
                if (prefabs[i] != null && string.Equals(
                    prefabs[i].name, SilkBulletTerrainEffectName,
                    StringComparison.OrdinalIgnoreCase))
                {
                    silkBulletTerrainEffectPrefab = prefabs[i];
                    return silkBulletTerrainEffectPrefab;
                }
            }

            // The fallback is stored in the same cache, so later calls return it from the first
            // check.
            silkBulletTerrainEffectPrefab = GlobalSettings.Effects.EnemyNailTerrainThunk;
            if (silkBulletTerrainEffectPrefab == null)
            {
                WeaverCrestPlugin.ModLog.LogWarning(
                    "Silk bullet: no terrain impact effect prefab was available.");
            }
            return silkBulletTerrainEffectPrefab;
        }


        /// <summary>
        /// Adds the Weaver states to the hero's sprint FSM, or removes them, depending on whether
        /// the crest is equipped. The state count is compared before and after so the info line is
        /// logged only when the set of states changed.
        /// </summary>
        internal void SynchronizeWeaverSprintStates()
        {
            if (hero == null || hero.sprintFSM == null)
            {
                return;
            }

            Fsm fsm = hero.sprintFSM.Fsm;
            if (fsm.States == null)
            {
                return;
            }
            int before = fsm.States.Length;
            WeaverSprintStateRegistry.Apply(fsm, IsWeaverEquipped(),
                weaverSprintOriginalTargets);
            if (fsm.States.Length != before)
            {
                WeaverCrestPlugin.ModLog.LogInfo(
                    "Registered Weaver sprint states: Start, Antic, Attack, Skid.");
            }
        }


        /// <summary>
        /// Runs when the sprint FSM enters the Weaver dash. If a dash is already running, it keeps
        /// the FSM on the last recorded stage. On the frame a dash collision resumes, it goes back
        /// to the previous ground sprint state or to Idle. Otherwise it tries to start a dash
        /// collision attack.
        /// </summary>
        internal void StartRegisteredWeaverSprint()
        {
            // The previous state is read first because the SetState calls below would change it.
            FsmState previous = hero.sprintFSM.Fsm.PreviousActiveState;

            if (dashCollisionActive || sprintExecActive)
            {
                hero.sprintFSM.SetState(
                    lastWeaverSprintStage ?? WeaverDashAttackState);
                return;
            }
            if (Time.frameCount == dashCollisionResumeFrame)
            {
                hero.sprintFSM.SetState(previous != null
                    && previous.Name.StartsWith("Ground Sprint",
                        StringComparison.Ordinal)
                        ? previous.Name : "Idle");
                return;
            }

            float direction = hero.cState.facingRight ? 1f : -1f;
            // An earlier ground sprint sets the dash direction, even when it differs from the way
            // the hero faces.
            if (previous != null && previous.Name == "Ground Sprint R")
            {
                direction = 1f;
            }
            else if (previous != null && previous.Name == "Ground Sprint L")
            {
                direction = -1f;
            }

            // While on cooldown, or if the dash fails to start, the FSM is sent to Idle so it does
            // not sit in a Weaver state with no dash behind it.
            if (Time.time < sprintExecCooldownUntil
                || !StartDashCollisionAttack(null, direction, true))
            {
                hero.sprintFSM.SetState("Idle");
            }
        }


        /// <summary>
        /// Catches the sprint FSM stuck in a Weaver Dash state when no dash, dash motion, cleanup
        /// or sprint slash owns it. The counter resets whenever an owner exists or the state is
        /// something else, so only consecutive ownerless frames count.
        /// </summary>
        private void GuardOrphanedWeaverSprintState()
        {
            if (hero == null || hero.sprintFSM == null
                || !hero.sprintFSM.enabled || dashCollisionActive
                || dashCollisionMotionActive
                || dashCollisionCleanupPending || sprintExecActive)
            {
                weaverSprintOrphanFrames = 0;
                return;
            }
            string state = hero.sprintFSM.ActiveStateName;
            if (state == null
                || !state.StartsWith("Weaver Dash", StringComparison.Ordinal))
            {
                weaverSprintOrphanFrames = 0;
                return;
            }

            // A single frame is the normal handshake while the next fixed
            // action is being entered. Two consecutive frames means no owner.
            if (++weaverSprintOrphanFrames < 2)
            {
                return;
            }
            weaverSprintOrphanFrames = 0;
            WeaverCrestPlugin.ModLog.LogWarning(
                "Sprint FSM was left in '" + state +
                "' with no dash running; returning it to Idle.");
            hero.sprintFSM.SetState("Idle");
            // The sprint and attack flags are cleared with the state change so the hero is not
            // left marked as still sprinting or attacking.
            hero.cState.isSprinting = false;
            hero.cState.attacking = false;
            // Control is given back only when one of these flags shows input is blocked.
            if (hero.controlReqlinquished || !hero.acceptingInput
                || hero.hero_state == ActorStates.no_input)
            {
                hero.RegainControl();
            }
        }


        /// <summary>
        /// Records the stage even when the FSM cannot be set, so StartRegisteredWeaverSprint can
        /// return to it later. SetState is skipped when the FSM is already in that state.
        /// </summary>
        private void SetWeaverSprintStage(string name)
        {
            lastWeaverSprintStage = name;
            if (hero != null && hero.sprintFSM != null
                && hero.sprintFSM.enabled
                && hero.sprintFSM.ActiveStateName != name)
            {
                hero.sprintFSM.SetState(name);
            }
        }


        /// <summary>
        /// Rewrites a pending transition of the hero's sprint FSM through the ref parameter. States
        /// are synchronized first so the Weaver entry exists for GetState. Without the crest, a
        /// stale Weaver entry target goes back to the native Dash Stab Dir. With it, the four
        /// native dash-stab and attack states are sent to the Weaver entry instead.
        /// </summary>
        internal void RouteWeaverSprintState(Fsm fsm, ref FsmState target)
        {
            if (hero == null || hero.sprintFSM == null
                || fsm != hero.sprintFSM.Fsm || target == null)
            {
                return;
            }

            SynchronizeWeaverSprintStates();
            if (!IsWeaverEquipped())
            {
                if (target.Name == WeaverDashEntryState)
                {
                    target = fsm.GetState("Dash Stab Dir");
                }
                return;
            }
            if (target.Name == "Dash Stab Dir"
                || target.Name == "Start Attack"
                || target.Name == "Attack Antic"
                || target.Name == "Attack Dash Start")
            {
                target = fsm.GetState(WeaverDashEntryState);
            }
        }


        /// <summary>
        /// These slice properties read their config entry when it is bound and use a built-in
        /// fallback otherwise. The offsets default to 0.65 forward and 0.15 up, and the lift angle
        /// defaults to 8 degrees.
        /// </summary>
        private static float SustainedSprintSliceOffset
        {
            get
            {
                return WeaverCrestPlugin.SprintSliceOffsetX != null
                    ? WeaverCrestPlugin.SprintSliceOffsetX.Value : 0.65f;
            }
        }


        private static float SustainedSprintSliceVerticalOffset
        {
            get
            {
                return WeaverCrestPlugin.SprintSliceOffsetY != null
                    ? WeaverCrestPlugin.SprintSliceOffsetY.Value : 0.15f;
            }
        }


        private static float SustainedSprintSliceScale
        {
            get
            {
                return WeaverCrestPlugin.SprintSliceScale != null
                    ? WeaverCrestPlugin.SprintSliceScale.Value : AirSpinCooldown;
            }
        }


        private static float SustainedSprintSliceLiftAngle
        {
            get
            {
                return WeaverCrestPlugin.SprintSliceAngle != null
                    ? WeaverCrestPlugin.SprintSliceAngle.Value : 8f;
            }
        }


        /// <summary>
        /// The legacy execution flag is set from outside and read only through
        /// ShouldUseLegacySprintExecution.
        /// </summary>
        internal void SetLegacySprintExecutionEnabled(bool enabled)
        {
            useLegacySprintExecution = enabled;
        }


        private bool ShouldUseLegacySprintExecution()
        {
            return useLegacySprintExecution;
        }


        /// <summary>
        /// Starts the sustained run slash. It returns true when the input was handled: the slash is
        /// already running, another move or the cooldown blocks it, or it has just started. It
        /// returns false without the crest or hero, or when an unconfirmed start finds no ground
        /// sprint ready.
        /// </summary>
        private bool TryStartSustainedSprintAttack(
            DashStabNailAttack dashStab, bool nativeDashStabConfirmed)
        {
            if (!IsWeaverEquipped() || hero == null)
            {
                return false;
            }
            if (sprintExecActive)
            {
                return true;
            }

            float direction;
            // A confirmed native dash stab takes its direction from the sprint state name.
            // Otherwise a live ground sprint must exist and supplies the direction.
            if (nativeDashStabConfirmed)
            {
                direction = ResolveSustainedSprintDirection();
            }
            else if (!IsNativeGroundSprintReady(out direction))
            {
                return false;
            }
            // Other active moves and the cooldown take the input without starting a slash, so the
            // caller does not fall back to a native attack.
            if (executionActive
                || linkTimeActive || airSpinActive || downDiveActive
                || counterGuardActive || Time.time < sprintExecCooldownUntil)
            {
                return true;
            }

            // Every piece of sustained state is reset before the coroutine starts, so nothing
            // carries over from an earlier slash.
            sprintSustainMode = true;
            sprintSustainExiting = false;
            sprintSustainEndedByAttackRelease = false;
            sprintSustainHitEnemy = false;
            sprintSustainSceneTransitioning = false;
            sprintExecActive = true;
            sprintExecDashStab = dashStab;
            sprintSustainDirection = direction;
            sprintSustainNativeSprintState = direction > 0f
                ? "Ground Sprint R" : "Ground Sprint L";
            sprintSustainRunSpeed = ResolveSustainedSprintRunSpeed();
            sprintSustainEntryPosition = (Vector2)hero.transform.position;
            // Tap timing uses unscaled time, so changes to the time scale do not alter the combo
            // grace or the tap cadence.
            sprintSustainLastTapAt = Time.unscaledTime;
            sprintSustainCurrentComboGrace = SustainedSprintComboGrace;
            sprintSustainTapCadence = 0f;
            sprintSustainTapCadenceSamples = 0;
            // One strike is buffered and due at once, so the first slash comes out on the
            // coroutine's first check.
            sprintSustainNextStrikeAt = Time.unscaledTime;
            sprintSustainBufferedStrikes = 1;
            sprintSustainStrikeIndex = 0;
            sprintSustainCurrentBodyClip = null;
            sprintSustainTarget = null;
            sprintSustainSlowedTarget = null;
            sprintSustainTargetBody = null;
            sprintSustainSlowUntil = 0f;
            sprintSustainSlowAppliedFrame = -1;
            sprintSustainSceneInteractions.Clear();
            sprintSustainClashTimes.Clear();
            sprintSustainNextClashFreezeAt = 0f;
            ResolveSustainedSprintInteractionBackend();
            // The native dash stab and attack modules are suppressed before the coroutine starts,
            // so they cannot act in the same frame.
            SuppressNativeSprintDashStab();
            SuppressNativeSprintAttackModules();
            sprintExecRoutine = StartCoroutine(
                PlaySustainedSprintAttack());
            WeaverCrestPlugin.ModLog.LogInfo(
                "Sprint attack: started sustained Wanderer-style run slash " +
                "(state='" + hero.sprintFSM.ActiveStateName +
                "', speed=" +
                sprintSustainRunSpeed.ToString("0.00") + ").");
            return true;
        }


        /// <summary>
        /// Starts the slash from an attack press during a ground sprint. It tries the DashStab
        /// attack, then DashStabAlt, and the result may still be null. It returns true only if
        /// sustained mode is actually running, so blocked or cooldown outcomes that
        /// TryStartSustainedSprintAttack reports as handled return false here.
        /// </summary>
        private bool TryStartSustainedSprintAttackFromRunInput()
        {
            if (ShouldUseLegacySprintExecution() || sprintExecActive
                || !IsWeaverEquipped() || hero == null || input == null
                || !input.inputActions.Attack.WasPressed)
            {
                return false;
            }

            HeroController.ConfigGroup group = hero.CurrentConfigGroup;
            DashStabNailAttack dashStab = FindSustainedSprintDashStab(
                group != null ? group.DashStab : null);
            if (dashStab == null)
            {
                dashStab = FindSustainedSprintDashStab(
                    group != null ? group.DashStabAlt : null);
            }
            TryStartSustainedSprintAttack(dashStab, false);
            return sprintExecActive && sprintSustainMode;
        }


        /// <summary>
        /// Ready means grounded by both the state flag and the ground check, dash held, and the
        /// sprint FSM in Ground Sprint L or R. The last letter of the state name gives the
        /// direction.
        /// </summary>
        private bool IsNativeGroundSprintReady(out float direction)
        {
            direction = 0f;
            if (hero == null || input == null || hero.sprintFSM == null
                || !hero.sprintFSM.enabled
                || !hero.cState.onGround || !hero.CheckTouchingGround()
                || !input.inputActions.Dash.IsPressed)
            {
                return false;
            }

            string state = hero.sprintFSM.ActiveStateName ?? string.Empty;
            if (!string.Equals(state, "Ground Sprint L",
                    StringComparison.Ordinal)
                && !string.Equals(state, "Ground Sprint R",
                    StringComparison.Ordinal))
            {
                return false;
            }
            direction = state.EndsWith("R",
                StringComparison.Ordinal) ? 1f : -1f;
            return true;
        }


        /// <summary>
        /// Reads the direction from the sprint state name, testing " L" before " R", so a name
        /// containing both counts as left. Otherwise it uses the facing flag, and with no hero it
        /// returns -1.
        /// </summary>
        private float ResolveSustainedSprintDirection()
        {
            if (hero != null && hero.sprintFSM != null)
            {
                string state = hero.sprintFSM.ActiveStateName ?? string.Empty;
                if (state.IndexOf(" L", StringComparison.Ordinal) >= 0)
                {
                    return -1f;
                }
                if (state.IndexOf(" R", StringComparison.Ordinal) >= 0)
                {
                    return 1f;
                }
            }
            return hero != null && hero.cState.facingRight ? 1f : -1f;
        }

    }
}

/*
 * Runs the hero's counter guard. While a guard is active it keeps the hero protected and out of
 * recoil, works out which enemy caused the blocked hit and turns the hero toward it. It then plays
 * a riposte that catches enemies whose colliders touch the opaque pixels of the blade sprite and
 * carries them along an arc. A coroutine spawns a flurry of thrust slash effects, which are kept
 * in a list so they can be destroyed later. CleanupCounterGuard undoes the shared state: effects,
 * caught victims, protection, the animator realtime override, animation control and the guard
 * flags. CancelCounterGuard stops the guard coroutine before running that cleanup.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace WeaverCrestMod;

internal sealed partial class WeaverCombat : MonoBehaviour
{
    /// <summary>
    /// Spawns one flurry slash ahead of the hero on the facing side and records it. The hitIndex
    /// gives each slash its own height, reach, angle, size and range, and a small random jitter is
    /// added on top.
    /// </summary>
    private void SpawnCounterThrustSlash(HealthManager target, int hitIndex)
    {
        // If the slash visual cannot be spawned, nothing is created and nothing is added to the
        // tracking list.
        if (!WeaverCounterThrustSlashVisual.IsAvailable())
        {
            return;
        }

        // Uses the rigidbody position when there is one and falls back to the hero transform
        // otherwise.
        Vector2 heroPosition = heroBody != null
            ? heroBody.position
            : hero.transform.position;
        float facing = hero.cState.facingRight ? 1f : -1f;
        // Each of these values multiplies hitIndex by its own fractional constant and wraps the
        // result into [0,1), so nearby indices land far apart in the range instead of stepping
        // evenly. For example, sweepT is 0.31 for index 0 and Repeat(0.4142136 + 0.31) = 0.7242136
        // for index 1.
        float verticalT = Mathf.Repeat(
            hitIndex * 0.6180339f + DashCollisionFallbackAttackDuration,
            1f);
        float sweepT = Mathf.Repeat(hitIndex * 0.4142136f + 0.31f, 1f);
        float angleT = Mathf.Repeat(hitIndex * 0.7320508f + 0.09f, 1f);
        float scaleT = Mathf.Repeat(hitIndex * 0.2718282f + 0.43f, 1f);
        // The vertical offset runs from -0.92 up to CounterThrustScale as verticalT goes from 0 to
        // 1, with up to ±0.11 of random jitter.
        float sweep = Mathf.Lerp(-0.92f, CounterThrustScale, verticalT) +
            Random.Range(-0.11f, 0.11f);
        // Horizontal reach is a 0.55 base plus up to 1.9 from sweepT, plus ±0.1 jitter. With
        // sweepT 0.31 this gives about 0.55 + 0.589 = 1.139 before jitter.
        float reach = 0.55f + Mathf.Lerp(0f, 1.9f, sweepT) +
            Random.Range(-0.1f, 0.1f);
        Vector2 origin = heroPosition +
            new Vector2(
                facing * reach,
                CounterThrustVerticalOffset + sweep);
        // A slash whose vertical offset falls more than 0.08 below the centre line is passed to
        // Spawn with the belowCentre flag set.
        bool belowCentre = sweep < -0.08f;
        // The tilt runs from -12.5 to 12.5 degrees across angleT, plus ±1.2 degrees of jitter.
        float angle = Mathf.Lerp(-12.5f, 12.5f, angleT) +
            Random.Range(-1.2f, 1.2f);
        // Size is 0.86 to 1.08 times CounterThrustScale, then multiplied by a further random
        // factor of 0.97 to 1.03.
        float scale = CounterThrustScale *
            Mathf.Lerp(0.86f, 1.08f, scaleT) *
            Random.Range(0.97f, 1.03f);
        // The range multiplier uses a fifth wrapped sequence to interpolate from
        // CrossSlashSkillTravelRadiusScale at 0 to 1 at the top of the range.
        float rangeMultiplier = Mathf.Lerp(
            CrossSlashSkillTravelRadiusScale,
            1f,
            Mathf.Repeat(hitIndex * 0.381966f + 0.22f, 1f));
        // Drops entries whose objects Unity has already destroyed, so the list does not fill with
        // dead references across flurries.
        counterThrustSlashEffects.RemoveAll(item => item == null);
        // The sorting order rises with hitIndex, so each later slash draws above the earlier ones.
        GameObject effect = WeaverCounterThrustSlashVisual.Spawn(
            origin,
            facing,
            angle,
            belowCentre,
            scale,
            GetTopSortingLayerId(),
            SkillEffectBaseSortingOrder + 120 + hitIndex,
            rangeMultiplier);
        if (effect != null)
        {
            counterThrustSlashEffects.Add(effect);
        }
    }

    /// <summary>
    /// Spawns up to CounterThrustVisualCount slashes, one every CounterThrustVisualInterval
    /// seconds. Time is measured with unscaled delta time, so the timing does not change with
    /// Time.timeScale.
    /// </summary>
    private IEnumerator PlayCounterThrustShadowFlurry(HealthManager target)
    {
        int visual = 0;
        while (visual < CounterThrustVisualCount)
        {
            // A null target does not stop the flurry. Only a target that exists but is no longer
            // available ends it early, as does the guard ending.
            if (!counterGuardActive ||
                target != null && !IsCounterGuardTargetAvailable(target))
            {
                break;
            }
            SpawnCounterThrustSlash(target, visual);

            // The wait between slashes also ends as soon as the guard goes inactive, and the outer
            // check then breaks out of the loop.
            float elapsed = 0f;
            while (elapsed < CounterThrustVisualInterval &&
                counterGuardActive)
            {
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }
            visual++;
        }
        // Reached only when the routine runs to its end. When the routine is stopped from outside,
        // ClearCounterThrustSlashEffects clears this handle itself.
        counterThrustFlurryRoutine = null;
    }

    /// <summary>
    /// Plays the game's nail clash parry sound at the given position. Any exception is swallowed.
    /// </summary>
    private static void PlayCounterNativeParrySound(Vector2 position)
    {
        try
        {
            GlobalSettings.Effects.NailClashParrySound.SpawnAndPlayOneShot(
                position,
                null);
        }
        catch (Exception)
        {
            // The visual parry remains valid if the sound cannot be spawned.
        }
    }

    /// <summary>
    /// Stops the flurry first so it cannot spawn another slash after the list is cleared. It then
    /// destroys every effect that still exists.
    /// </summary>
    private void ClearCounterThrustSlashEffects()
    {
        if (counterThrustFlurryRoutine != null)
        {
            StopCoroutine(counterThrustFlurryRoutine);
            counterThrustFlurryRoutine = null;
        }

        for (int i = 0; i < counterThrustSlashEffects.Count; i++)
        {
            if (counterThrustSlashEffects[i] != null)
            {
                UnityEngine.Object.Destroy(counterThrustSlashEffects[i]);
            }
        }
        counterThrustSlashEffects.Clear();
    }

    /// <summary>
    /// Plays a clip by name through the hero's animation controller, when the controller has a clip
    /// of that name, and also directly on the given animator. A null clip falls back to looking up
    /// the fallback name on the animator. If that also fails, the fallback name is still tried on
    /// the controller.
    /// </summary>
    private void PlayCounterBodyClip(
        tk2dSpriteAnimator animator,
        tk2dSpriteAnimationClip clip,
        string fallback)
    {
        tk2dSpriteAnimationClip playableClip = clip;
        if (playableClip == null && animator != null)
        {
            playableClip = animator.GetClipByName(fallback);
        }

        string clipName = playableClip != null ? playableClip.name : fallback;
        if (hero != null &&
            hero.AnimCtrl != null &&
            hero.AnimCtrl.GetClip(clipName) != null)
        {
            hero.AnimCtrl.PlayClipForced(clipName);
        }
        if (animator != null && playableClip != null)
        {
            // The realtime override is applied before Play, so it is already in place when the
            // clip starts.
            PrepareCounterBodyAnimator(animator);
            animator.Play(playableClip);
        }
    }

    /// <summary>
    /// Only the first call takes effect until cleanup. It remembers the animator's original
    /// realtime value and then forces it to true. The overridden flag blocks later calls, so the
    /// saved original is never replaced by the forced true. If the reflected field is missing, the
    /// animator is still recorded but the flag stays false.
    /// </summary>
    private void PrepareCounterBodyAnimator(tk2dSpriteAnimator animator)
    {
        if (animator == null || counterBodyAnimatorRealtimeOverridden)
        {
            return;
        }

        counterBodyAnimator = animator;
        if (AnimatorRealtimeField != null)
        {
            counterBodyAnimatorWasRealtime = (bool)AnimatorRealtimeField.GetValue(animator);
            AnimatorRealtimeField.SetValue(animator, true);
            counterBodyAnimatorRealtimeOverridden = true;
        }
    }

    /// <summary>
    /// Looks up any hero clips that are still missing by name on every call; the ??= assignments
    /// leave clips already found alone. The Lace audio bundle is loaded at most once per scene load
    /// generation. Once both audio clips are loaded, later calls return early for good. A load that
    /// fails is tried again only after SceneLoadGeneration changes.
    /// </summary>
    private void EnsureCounterAssets()
    {
        tk2dSpriteAnimator heroAnimator = hero != null
            ? hero.GetComponent<tk2dSpriteAnimator>()
            : null;
        if (heroAnimator != null)
        {
            counterParryStanceClip ??= heroAnimator.GetClipByName("Parry Stance Ground");
            counterParryRecoverClip ??= heroAnimator.GetClipByName("Parry Recover Ground");
            counterParryClashClip ??= heroAnimator.GetClipByName("Parry Clash");
            counterWandererChargeClip ??= heroAnimator.GetClipByName("Slash_Charged");
        }

        if (counterAssetsAttempted && counterRapidSlashAudio != null && counterRapidStabAudio != null)
        {
            return;
        }
        if (counterAssetsAttempted && counterAssetsLoadGeneration == SceneLoadGeneration)
        {
            return;
        }

        counterAssetsAttempted = true;
        counterAssetsLoadGeneration = SceneLoadGeneration;
        // The bundle is released in the finally block, whether the two loads succeed or throw.
        string[] bundleNames = { "sfxstatic_assets_laceboss.bundle" };
        try
        {
            LoadAllOutBundles(bundleNames);
            counterRapidSlashAudio = LoadPhantomDiveAsset(
                "Assets/Audio/SFX/HornetEnemy/Lace/lace_multi_slash.wav",
                typeof(AudioClip)) as AudioClip;
            counterRapidStabAudio = LoadPhantomDiveAsset(
                "Assets/Audio/SFX/HornetEnemy/Lace/lace_multi_stab.wav",
                typeof(AudioClip)) as AudioClip;
            // Logs which counter assets were resolved, which helps when a riposte plays without
            // sound or a clip is missing.
            WeaverCrestPlugin.ModLog.LogInfo(
                "Counter assets: parry=" + (counterParryStanceClip != null) +
                ", wandererCharge=" + (counterWandererChargeClip != null) +
                ", customThrustSlash=" + WeaverCounterThrustSlashVisual.IsAvailable() +
                ", audio=" + (counterRapidSlashAudio != null) + ".");
        }
        catch (Exception exception)
        {
            WeaverCrestPlugin.ModLog.LogWarning(
                "Counter assets unavailable: " + exception.Message);
        }
        finally
        {
            ReleaseAllOutDiskBundles(bundleNames);
        }
    }

    /// <summary>
    /// Scans every GameObject that Resources.FindObjectsOfTypeAll returns, including inactive ones
    /// and loaded assets. It returns the first object whose name matches, ignoring case, or null if
    /// none does.
    /// </summary>
    private static GameObject FindLoadedCounterAsset(string name)
    {
        GameObject[] objects = Resources.FindObjectsOfTypeAll<GameObject>();
        for (int i = 0; i < objects.Length; i++)
        {
            if (objects[i] != null &&
                string.Equals(
                    objects[i].name,
                    name,
                    StringComparison.OrdinalIgnoreCase))
            {
                return objects[i];
            }
        }
        return null;
    }

    /// <summary>
    /// A null clip plays nothing. Otherwise it plays a one-shot sound at the given volume, with
    /// pitch randomised between 0.98 and CounterThrustScale.
    /// </summary>
    private void PlayCounterAudio(AudioClip clip, Vector2 position, float volume)
    {
        if (clip == null)
        {
            return;
        }

        AudioEvent audioEvent = new()
        {
            Clip = clip,
            PitchMin = 0.98f,
            PitchMax = CounterThrustScale,
            Volume = volume
        };
        audioEvent.SpawnAndPlayOneShot(position, null);
    }

    /// <summary>
    /// Resolves the enemy behind a blocked hit in three stages, accepting a result only if it is
    /// available. First it checks a HealthManager or DamageHero owner above the source. Next it
    /// checks owner-like reflected fields. Last it picks the best-scoring nearby enemy. The result
    /// may be null.
    /// </summary>
    private HealthManager ResolveCounterGuardTarget(GameObject damageSource)
    {
        HealthManager target = ResolveCounterHealthManager(damageSource);
        if (IsCounterGuardTargetAvailable(target))
        {
            return target;
        }

        target = ResolveCounterReferencedOwner(damageSource);
        if (IsCounterGuardTargetAvailable(target))
        {
            return target;
        }

        return FindCounterGuardTargetByTrajectory(damageSource);
    }

    /// <summary>
    /// Returns the nearest HealthManager above the source without checking availability; the caller
    /// does that check. Failing that, it reads the DamageHero's health manager through reflection,
    /// and any failure there yields null.
    /// </summary>
    private static HealthManager ResolveCounterHealthManager(
        GameObject source)
    {
        if (source == null)
        {
            return null;
        }

        HealthManager target = source.GetComponentInParent<HealthManager>();
        if (target != null)
        {
            return target;
        }

        DamageHero damageHero = source.GetComponentInParent<DamageHero>();
        if (damageHero != null && DamageHeroHealthManagerField != null)
        {
            try
            {
                return DamageHeroHealthManagerField.GetValue(damageHero) as HealthManager;
            }
            catch
            {
                // Damage ownership is optional and may be unavailable.
            }
        }
        return null;
    }

    /// <summary>
    /// Walks the source and up to three of its ancestors, four levels in all. It reads every
    /// instance field whose lowercase name contains owner, source, creator, attacker or caster. The
    /// first field that resolves to an available HealthManager wins.
    /// </summary>
    private HealthManager ResolveCounterReferencedOwner(GameObject source)
    {
        Transform scan = source != null ? source.transform : null;
        for (int depth = 0; scan != null && depth < 4; depth++, scan = scan.parent)
        {
            Component[] components = scan.GetComponents<Component>();
            for (int component = 0; component < components.Length; component++)
            {
                if (components[component] == null)
                {
                    continue;
                }

                // Reflecting over some component types can throw; such components are skipped.
                FieldInfo[] fields;
                try
                {
                    fields = components[component].GetType().GetFields(
                        BindingFlags.Instance |
                        BindingFlags.Public |
                        BindingFlags.NonPublic);
                }
                catch
                {
                    continue;
                }

                for (int field = 0; field < fields.Length; field++)
                {
                    FieldInfo info = fields[field];
                    string name = info.Name.ToLowerInvariant();
                    bool ownerLikeName = name.Contains("owner") ||
                        name.Contains("source") ||
                        name.Contains("creator") ||
                        name.Contains("attacker") ||
                        name.Contains("caster");
                    if (!ownerLikeName)
                    {
                        continue;
                    }

                    object value;
                    try { value = info.GetValue(components[component]); }
                    catch { continue; }
                    // The value may be a HealthManager, another Component or a GameObject. The
                    // last two are resolved to the nearest HealthManager above them, and any other
                    // type resolves to nothing.
                    HealthManager target = value as HealthManager;
                    Component valueComponent = value as Component;
                    GameObject gameObject = value as GameObject;
                    if (target == null && valueComponent != null)
                    {
                        target = valueComponent.GetComponentInParent<HealthManager>();
                    }
                    if (target == null && gameObject != null)
                    {
                        target = gameObject.GetComponentInParent<HealthManager>();
                    }
                    if (IsCounterGuardTargetAvailable(target))
                    {
                        return target;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Scores each available enemy that is in the scene and on the hero plane and within
    /// ChargedWhipSatelliteSpeed units of the hero. The score is its distance, plus a misalignment
    /// penalty of up to 20 when the source's rigidbody is moving. Example with the source moving:
    /// an enemy 3 units away along the velocity line scores 3, while one 2 units away at a right
    /// angle scores 2 + 10 = 12, so the first is chosen.
    /// </summary>
    private HealthManager FindCounterGuardTargetByTrajectory(GameObject damageSource)
    {
        // FindObjectsOfTypeAll also returns inactive objects and prefabs, which is why the scene
        // validity check follows.
        HealthManager[] targets = Resources.FindObjectsOfTypeAll<HealthManager>();
        Vector2 heroPosition = heroBody != null
            ? heroBody.position
            : (Vector2)hero.transform.position;
        Rigidbody2D projectile = damageSource != null
            ? damageSource.GetComponentInParent<Rigidbody2D>()
            : null;
        Vector2 incoming = projectile != null
            ? projectile.linearVelocity
            : Vector2.zero;
        // A squared magnitude of 0.25 means a speed threshold of 0.5 units per second. Slower
        // sources are ranked by distance alone.
        bool hasIncoming = incoming.sqrMagnitude > 0.25f;
        if (hasIncoming)
        {
            incoming.Normalize();
        }

        HealthManager best = null;
        float bestScore = float.MaxValue;
        for (int i = 0; i < targets.Length; i++)
        {
            HealthManager target = targets[i];
            if (!IsCounterGuardTargetAvailable(target) ||
                !target.gameObject.scene.IsValid() ||
                !target.transform.IsOnHeroPlane())
            {
                continue;
            }

            Vector2 point = target.TargetPoint;
            float distance = Vector2.Distance(heroPosition, point);
            if (distance > ChargedWhipSatelliteSpeed)
            {
                continue;
            }

            float score = distance;
            if (hasIncoming)
            {
                Vector2 toHero = heroPosition - point;
                // An enemy within 0.1 units of the hero has no usable direction, so it keeps its
                // plain distance score.
                if (toHero.sqrMagnitude > 0.01f)
                {
                    float incomingAlignment = Vector2.Dot(
                        toHero.normalized,
                        incoming);
                    score += (1f - incomingAlignment) * 10f;
                }
            }
            if (score < bestScore)
            {
                bestScore = score;
                best = target;
            }
        }
        return best;
    }

    /// <summary>
    /// A target must pass the general attack eligibility check and also have an active native enemy
    /// hurtbox.
    /// </summary>
    private bool IsCounterGuardTargetAvailable(HealthManager target)
    {
        return IsWeaverAttackTargetEligible(target) &&
            HasActiveNativeEnemyHurtbox(target);
    }

    /// <summary>
    /// If the guard is off, it ends any protection still held. If the hero is dead or in a hazard
    /// death or respawn, it cancels the whole guard. Otherwise it makes sure protection has started
    /// and reasserts no-damage and invincibility on every call. It also cancels any recoil or hurt
    /// state that has begun.
    /// </summary>
    internal void MaintainCounterGuardProtection()
    {
        if (!counterGuardActive)
        {
            if (counterGuardProtectionActive)
            {
                StopCounterGuardProtection();
            }
            return;
        }

        if (hero == null ||
            hero.cState == null ||
            hero.cState.dead ||
            hero.cState.hazardDeath ||
            hero.cState.hazardRespawning)
        {
            CancelCounterGuard();
            return;
        }

        if (!counterGuardProtectionActive)
        {
            StartCounterGuardProtection();
        }

        // The damage mode and invincibility are written again on each call, so any change made
        // elsewhere during the guard is overwritten on the next call.
        hero.damageMode = GlobalEnums.DamageMode.NO_DAMAGE;
        PlayerData data = PlayerData.instance;
        if (data != null)
        {
            data.isInvincible = true;
        }

        // A recoil flag, fake hurt or a playing hurt animation all count as recoil. Each one is
        // cleared, and the controller's hurt animation flag is reset through reflection.
        bool nativeRecoilActive = hero.AnimCtrl != null &&
            hero.AnimCtrl.IsPlayingHurtAnim;
        if (hero.cState.recoiling ||
            hero.cState.recoilFrozen ||
            hero.cState.fakeHurt ||
            nativeRecoilActive)
        {
            hero.CancelDamageRecoilSimple();
            hero.cState.recoiling = false;
            hero.cState.recoilFrozen = false;
            hero.cState.fakeHurt = false;
            if (hero.AnimCtrl != null)
            {
                HeroHurtAnimationField.SetValue(hero.AnimCtrl, false);
            }
        }
    }

    /// <summary>
    /// Takes the shared "counter" protection key and records the original damage mode and
    /// invincibility only on the first start. Repeat calls just reapply no-damage and
    /// invincibility.
    /// </summary>
    private void StartCounterGuardProtection()
    {
        if (hero == null)
        {
            return;
        }

        if (!counterGuardProtectionActive)
        {
            AcquireWeaverProtection("counter");
            counterGuardOriginalDamageMode = hero.damageMode;
            counterGuardOriginalPlayerInvincible =
                PlayerData.instance != null && PlayerData.instance.isInvincible;
            counterGuardProtectionActive = true;
        }

        hero.SetDamageMode(GlobalEnums.DamageMode.NO_DAMAGE);
        PlayerData data = PlayerData.instance;
        if (data != null)
        {
            data.isInvincible = true;
        }
    }

    /// <summary>
    /// Releases the "counter" protection key. Calls made while protection is not held do nothing.
    /// </summary>
    private void StopCounterGuardProtection()
    {
        if (!counterGuardProtectionActive)
        {
            return;
        }

        ReleaseWeaverProtection("counter");
        counterGuardProtectionActive = false;
    }

    /// <summary>
    /// The guard coroutine is stopped even when the guard is already inactive, but the full cleanup
    /// runs only while it is active.
    /// </summary>
    private void CancelCounterGuard()
    {
        if (counterGuardRoutine != null)
        {
            StopCoroutine(counterGuardRoutine);
            counterGuardRoutine = null;
        }
        if (!counterGuardActive)
        {
            return;
        }
        CleanupCounterGuard();
    }

    /// <summary>
    /// Tears down every piece of guard state. awardedParry is read before counterGuardTriggered is
    /// reset further down, and no parry is awarded during scene transition cleanup.
    /// counterGuardActive is cleared near the end, after the other resets.
    /// </summary>
    private void CleanupCounterGuard()
    {
        EndSprintBodyProxy();
        ClearSprintMotionBlurObjects();
        ClearCounterThrustSlashEffects();
        bool awardedParry = counterGuardTriggered && !sceneTransitionCleanupInProgress;
        if (awardedParry)
        {
            // Mathf.Max only ever extends the recovery window and never shortens it. If it already
            // ends 1 second from now, it stays there instead of dropping to 0.42 seconds.
            counterRecoveryInvulnerabilityUntil = Mathf.Max(
                counterRecoveryInvulnerabilityUntil,
                Time.unscaledTime + 0.42f);
        }
        EndNativeCounterGuardStance(false);
        counterHeroBox = null;
        EndCounterVictimStunPose();
        ReleaseCounterRiposteCatches();
        DisposeCounterImportedBody();
        ReleaseCounterGuardVictim();
        StopCounterGuardProtection();
        RestoreHeroSortingAfterSkillEffects();
        if (counterBodyAnimatorRealtimeOverridden &&
            counterBodyAnimator != null &&
            AnimatorRealtimeField != null)
        {
            AnimatorRealtimeField.SetValue(counterBodyAnimator, counterBodyAnimatorWasRealtime);
        }
        counterBodyAnimator = null;
        counterBodyAnimatorRealtimeOverridden = false;
        // A version of -1 means no animation control is held, so it is released only once.
        if (counterGuardAnimationControlVersion >= 0 && hero != null)
        {
            ReleaseWeaverAnimationControl(counterGuardAnimationControlVersion);
            counterGuardAnimationControlVersion = -1;
        }
        if (hero != null)
        {
            hero.AffectedByGravity(true);
            if (awardedParry)
            {
                hero.CrossStitchInvuln();
            }
            if (counterGuardRelinquishedControl)
            {
                hero.RegainControl();
            }
            // Sets the hero's attack cooldown field to 0.12 through reflection and cancels any
            // attack in progress as the guard ends.
            AttackCooldownField.SetValue(hero, 0.12f);
            hero.CancelAttack();
        }
        counterGuardRelinquishedControl = false;
        counterGuardTriggered = false;
        counterGuardTarget = null;
        counterGuardDamageSource = null;
        ClearSuppressedAttackQueue();
        counterGuardActive = false;
        counterGuardRoutine = null;
    }

    /// <summary>
    /// Plays two swing beats. Each beat catches new enemies inside that frame's blade and may
    /// freeze briefly. Caught enemies are swept from arc progress 0 to 0.5 and then from 0.5 to 1.
    /// A slam follows only if something was caught. The two recovery frames pass -1 as the arc
    /// progress, which stops the victims from being positioned.
    /// </summary>
    private IEnumerator PlayCounterRiposte()
    {
        ReleaseCounterRiposteCatches();
        float facing = hero.cState.facingRight ? 1f : -1f;

        PlayCounterSwingSound();
        SetCounterImportedFrame("swing", 0);
        // Enemies already caught are filtered out, so the running total counts each enemy once
        // across both beats.
        int caught = CatchCounterRiposteTargets("swing", 0, facing, 0f);
        if (ApplyCounterRiposteBeat(0, facing))
        {
            yield return FreezeCounterThrow(0.045f);
        }
        yield return WaitCounterRiposte(0.08f, 0f, facing);
        yield return SweepCounterRiposte("swing", 0, 0f, 0.5f, facing);

        SetCounterImportedFrame("swing_alt", 0);
        caught += CatchCounterRiposteTargets("swing_alt", 1, facing, 0.5f);
        if (ApplyCounterRiposteBeat(1, facing))
        {
            yield return FreezeCounterThrow(0.06f);
        }
        yield return SweepCounterRiposte("swing_alt", 1, 0.5f, 1f, facing);
        if (counterRiposteCatches.Count > 0)
        {
            yield return SlamCounterRiposte(facing);
        }

        WeaverCrestPlugin.ModLog.LogInfo(
            "Counter riposte: caught " + caught +
                " enem" + (caught == 1 ? "y" : "ies") + ".");
        SetCounterImportedFrame("swing_recover", 0);
        yield return WaitCounterRiposte(0.08f, -1f, facing);
        SetCounterImportedFrame("swing_recover", 1);
        yield return WaitCounterRiposte(0.08f, -1f, facing);
    }

    /// <summary>
    /// If the stored target is no longer available, it resolves a new one from the damage source.
    /// It faces the target's point, or the source's x position when there is no target. The hero
    /// turns only if the attacker is more than CrossSlashSkillCaptureScanInterval away horizontally
    /// and behind it. After turning, the imported body is started again.
    /// </summary>
    private void FaceCounterGuardAttacker()
    {
        HealthManager currentTarget = counterGuardTarget;
        if (!IsCounterGuardTargetAvailable(currentTarget))
        {
            currentTarget = ResolveCounterGuardTarget(counterGuardDamageSource);
            counterGuardTarget = currentTarget;
        }

        float targetX;
        if (IsCounterGuardTargetAvailable(currentTarget))
        {
            targetX = currentTarget.TargetPoint.x;
        }
        else if (counterGuardDamageSource != null)
        {
            targetX = counterGuardDamageSource.transform.position.x;
        }
        else
        {
            return;
        }

        float heroX = hero.transform.position.x;
        // The comparison reads as (targetX > heroX) == facingRight, so it returns when the hero
        // already faces the attacker.
        if (Mathf.Abs(targetX - heroX) < CrossSlashSkillCaptureScanInterval ||
            targetX > heroX == hero.cState.facingRight)
        {
            return;
        }
        if (targetX > heroX)
        {
            hero.FaceRight();
        }
        else
        {
            hero.FaceLeft();
        }
        BeginCounterImportedBody();
    }

    /// <summary>
    /// Counts unscaled seconds and maintains the body, protection and caught victims on every frame
    /// it waits. A zero duration skips the loop entirely.
    /// </summary>
    private IEnumerator WaitCounterRiposte(
        float seconds,
        float arcProgress,
        float facing)
    {
        float elapsed = 0f;
        while (elapsed < seconds)
        {
            elapsed += Time.unscaledDeltaTime;
            MaintainCounterRiposteFrame(arcProgress, facing);
            yield return null;
        }
    }

    /// <summary>
    /// A negative arcProgress marks the recovery frames: only the body, protection and grounding
    /// are kept up, and caught victims are left where they are.
    /// </summary>
    private void MaintainCounterRiposteFrame(float arcProgress, float facing)
    {
        MaintainCounterImportedBody();
        MaintainCounterGuardProtection();
        HoldCounterHeroGrounded();
        if (arcProgress < 0f)
        {
            return;
        }
        for (int i = 0; i < counterRiposteCatches.Count; i++)
        {
            CounterRiposteCatch item = counterRiposteCatches[i];
            PlaceCounterRiposteCatch(item, arcProgress);
            MaintainCounterStunPose(item.Pose);
        }
    }

    /// <summary>
    /// The arc is centred 0.6 units above the hero's body position.
    /// </summary>
    private Vector2 GetCounterRiposteArcPoint(
        CounterRiposteCatch item,
        float arcProgress)
    {
        Vector2 origin = (heroBody != null
            ? heroBody.position
            : (Vector2)hero.transform.position) + Vector2.up * 0.6f;
        return origin + GetCounterRiposteArcOffset(
            item.Side,
            item.FanIndex,
            arcProgress);
    }

    /// <summary>
    /// Eases the progress with SmoothStep and turns it into an angle of up to
    /// CounterThrowArcDegrees. x is facing × cos(angle) × radius, and y is sin(angle) × radius plus
    /// 0.15 for each fan index, counting at most 3. At progress 0 with fan index 1, the offset is
    /// (facing × radius, 0.15).
    /// </summary>
    private static Vector2 GetCounterRiposteArcOffset(
        float facing,
        int fanIndex,
        float arcProgress)
    {
        float progress = Mathf.Clamp01(arcProgress);
        float eased = Mathf.SmoothStep(0f, 1f, progress);
        float angle = eased * CounterThrowArcDegrees * Mathf.Deg2Rad;
        float radial = CounterThrowRadius;
        float lift = Mathf.Sin(angle) * radial + Mathf.Min(fanIndex, 3) * 0.15f;
        return new Vector2(
            facing * Mathf.Cos(angle) * radial,
            lift);
    }

    /// <summary>
    /// Moves the victim from where it was caught toward its arc point over
    /// CounterRiposteGatherSeconds. A SmoothStep of 0.5 puts it halfway. It then lifts the victim
    /// so its bottom stays above any floor found, plus a margin. Catches with no victim, or whose
    /// target is unavailable, are left alone.
    /// </summary>
    private void PlaceCounterRiposteCatch(
        CounterRiposteCatch item,
        float arcProgress)
    {
        if (item.Victim == null ||
            !IsCounterGuardTargetAvailable(item.Target))
        {
            return;
        }

        Vector2 point = GetCounterRiposteArcPoint(item, arcProgress);
        float fitT = Mathf.Clamp01(
            (Time.unscaledTime - item.CaughtTime) / CounterRiposteGatherSeconds);
        point = Vector2.Lerp(item.CaughtAt, point, Mathf.SmoothStep(0f, 1f, fitT));
        if (TryFindCounterRiposteFloor(point.x, out float floorY))
        {
            point.y = Mathf.Max(
                point.y,
                floorY + item.BottomExtent + CrossSlashSkillCaptureScanInterval);
        }
        SetCounterRiposteVictimCentre(item.Victim, point);
    }

    /// <summary>
    /// Clears the velocity and angular velocity so physics does not drift the victim. It then sets
    /// both the body and the root transform to the centre plus the root offset.
    /// </summary>
    private static void SetCounterRiposteVictimCentre(
        CounterGuardVictim victim,
        Vector2 centre)
    {
        Vector3 position = (Vector3)centre + victim.RootOffset;
        if (victim.Body != null)
        {
            victim.Body.linearVelocity = Vector2.zero;
            victim.Body.angularVelocity = 0f;
            victim.Body.position = position;
        }
        if (victim.Root != null)
        {
            victim.Root.transform.position = position;
        }
        EnforceCounterGuardVictimSuppression(victim);
    }

    /// <summary>
    /// Casts 12 units straight down from 0.6 above the hero's feet at the given x against the
    /// environment mask. It keeps the nearest solid hit whose surface normal points mostly upward
    /// (y &gt; 0.4) and returns that hit's height.
    /// </summary>
    private bool TryFindCounterRiposteFloor(float x, out float floorY)
    {
        Collider2D heroCollider = hero.GetComponent<Collider2D>();
        float feetY = heroCollider != null
            ? heroCollider.bounds.min.y
            : hero.transform.position.y - 1.1f;
        Vector2 origin = new(x, feetY + 0.6f);
        RaycastHit2D[] hits = Physics2D.RaycastAll(
            origin,
            Vector2.down,
            12f,
            GlideCrestCache.EnvironmentLayerMask);
        float nearest = float.MaxValue;
        bool found = false;
        floorY = 0f;
        for (int i = 0; i < hits.Length; i++)
        {
            RaycastHit2D hit = hits[i];
            if (hit.collider == null || hit.collider.isTrigger ||
                hit.normal.y <= 0.4f || hit.distance >= nearest)
            {
                continue;
            }
            nearest = hit.distance;
            floorY = hit.point.y;
            found = true;
        }
        return found;
    }

    /// <summary>
    /// Tests blade hits against the first frame of the named sprite sequence. If the frame cannot
    /// be loaded, it logs a warning and catches nothing.
    /// </summary>
    private int CatchCounterRiposteTargets(
        string sequence,
        int beat,
        float facing,
        float arcProgress)
    {
        Sprite sprite;
        try
        {
            sprite = WeaverImportedHornetBody.LoadSprite(
                "WeaverCrest.Assets.Imported.HK1HornetCounter.",
                sequence,
                0);
        }
        catch (Exception exception)
        {
            WeaverCrestPlugin.ModLog.LogWarning(
                "Counter riposte frame '" + sequence + "' unavailable: " +
                exception.Message);
            return 0;
        }

        // The circle and the blade sprite are both centred on the hero's transform, so the overlap
        // test and the pixel test use the same origin.
        Vector2 origin = hero.transform.position;
        Collider2D[] colliders = WeaverAttackQueries.OverlapCircleAll(
            origin,
            CounterRiposteReach,
            -5,
            float.NegativeInfinity,
            float.PositiveInfinity,
            "CatchCounterRiposteTargets");

        int caughtNow = 0;
        for (int i = 0; i < colliders.Length; i++)
        {
            Collider2D collider = colliders[i];
            if (collider == null || !collider.enabled ||
                !collider.gameObject.activeInHierarchy ||
                !IsAirSpinHittableLayer(collider.gameObject) ||
                collider.transform.IsChildOf(hero.transform) ||
            	WeaverNeedolinCharm.IsCharmedSource(collider.gameObject))
            {
                continue;
            }
            if (!TryGetWeaverAttackTarget(
                    collider,
                    out HealthManager target) ||
                !IsCounterGuardTargetAvailable(target) ||
                IsCounterRiposteCaught(target) ||
                !IsColliderInsideCounterBlade(collider, sprite, origin, facing))
            {
                continue;
            }
            AddCounterRiposteCatch(target, beat, facing, arcProgress);
            caughtNow++;
        }
        return caughtNow;
    }

    private bool IsCounterRiposteCaught(HealthManager target)
    {
        for (int i = 0; i < counterRiposteCatches.Count; i++)
        {
            if (counterRiposteCatches[i].Target == target)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Places the sprite's rectangle in world space around origin, mirrored by -facing. It first
    /// rejects colliders whose bounds miss that rectangle. Each texture's pixels are read once and
    /// cached. Example: width 100, pivot x 20, 100 pixels per unit and facing 1 give a horizontal
    /// span from origin.x - 0.8 to origin.x + 0.2.
    /// </summary>
    private static bool IsColliderInsideCounterBlade(
        Collider2D collider,
        Sprite sprite,
        Vector2 origin,
        float facing)
    {
        Texture2D texture = sprite.texture;
        if (!CounterRipostePixels.TryGetValue(texture, out Color32[] pixels))
        {
            pixels = texture.GetPixels32();
            CounterRipostePixels[texture] = pixels;
        }

        float pixelsPerUnit = sprite.pixelsPerUnit;
        Vector2 pivot = sprite.pivot;
        int width = texture.width;
        int height = texture.height;
        float direction = -facing;
        float leftRelative = direction * -pivot.x / pixelsPerUnit;
        float rightRelative = direction * (width - pivot.x) / pixelsPerUnit;
        float minX = origin.x + Mathf.Min(leftRelative, rightRelative);
        float maxX = origin.x + Mathf.Max(leftRelative, rightRelative);
        float minY = origin.y - pivot.y / pixelsPerUnit;
        float maxY = origin.y + (height - pivot.y) / pixelsPerUnit;

        Bounds bounds = collider.bounds;
        float overlapMinX = Mathf.Max(bounds.min.x, minX);
        float overlapMaxX = Mathf.Min(bounds.max.x, maxX);
        float overlapMinY = Mathf.Max(bounds.min.y, minY);
        float overlapMaxY = Mathf.Min(bounds.max.y, maxY);
        if (overlapMinX > overlapMaxX || overlapMinY > overlapMaxY)
        {
            return false;
        }

        // The overlap area is sampled every 0.2 units. A sample counts only if the sprite pixel's
        // alpha is at least 48 and the collider itself contains the point.
        const float VisibleAlpha = 48f;
        const float SampleStep = 0.2f;
        for (float y = overlapMinY; y <= overlapMaxY; y += SampleStep)
        {
            for (float x = overlapMinX; x <= overlapMaxX; x += SampleStep)
            {
                // Dividing by direction, which is always ±1, undoes the mirroring before
                // converting the world offset back into a pixel column.
                int pixelX = Mathf.FloorToInt(
                    (x - origin.x) / direction * pixelsPerUnit + pivot.x);
                int pixelY = Mathf.FloorToInt(
                    (y - origin.y) * pixelsPerUnit + pivot.y);
                if (pixelX < 0 || pixelY < 0 || pixelX >= width || pixelY >= height)
                {
                    continue;
                }
                Color32 pixel = pixels[pixelY * width + pixelX];
                if (pixel.a >= VisibleAlpha &&
                    collider.OverlapPoint(new Vector2(x, y)))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// FanIndex counts the earlier catches on the same side, so each further victim is placed 0.15
    /// higher on the arc, up to 3 steps. A victim is created only for targets that are not
    /// execution-blacklisted. Without a victim the catch is counted, but PlaceCounterRiposteCatch
    /// never moves it.
    /// </summary>
    private void AddCounterRiposteCatch(
        HealthManager target,
        int beat,
        float facing,
        float arcProgress)
    {
        CounterRiposteCatch item = new()
        {
            Target = target,
            JoinedBeat = beat,
            Side = facing,
            FanIndex = 0
        };
        for (int i = 0; i < counterRiposteCatches.Count; i++)
        {
            if (counterRiposteCatches[i].Side == item.Side)
            {
                item.FanIndex++;
            }
        }
        item.CaughtAt = target.TargetPoint;
        item.CaughtTime = Time.unscaledTime;
        item.BottomExtent = ComputeCounterRiposteBottomExtent(target);
        if (!IsExecutionBlacklisted(target))
        {
            item.Victim = CreateCounterGuardVictim(target);
        }
        counterRiposteCatches.Add(item);
        // The logged beat number is one-based, so beat 0 appears as beat 1.
        WeaverCrestPlugin.ModLog.LogInfo(
            "Counter riposte caught '" + target.gameObject.name + "' at beat " +
                (beat + 1) + ".");
    }
}

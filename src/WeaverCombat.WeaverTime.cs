using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace WeaverCrestMod;

internal sealed partial class WeaverCombat : MonoBehaviour
{
    // ── Weaver Time: start ──────────────────────────────────────────────────

    /// <summary>
    /// Unscaled time at which the Weaver Time cooldown runs out; 0 when it is not running.
    /// </summary>
    private float weaverTimeCooldownUntil;

    /// <summary>
    /// A confirmed dodge opens Weaver Time only when it is switched on, not cooling down, and the
    /// attacker can be countered. The world slows to LinkTimeScale; the hero's own frames run at
    /// HeroTimeScale (Enter/ExitHeroLogicFrame).
    /// </summary>
    private void TryStartWeaverTime(GameObject source)
    {
        if (linkTimeActive || executionActive || hero == null ||
            (WeaverCrestPlugin.WeaverTimeEnabled != null && !WeaverCrestPlugin.WeaverTimeEnabled.Value) ||
            Time.unscaledTime < weaverTimeCooldownUntil)
        {
            return;
        }
        HealthManager target = ResolveCounterGuardTarget(source);
        if (!IsExecutionTargetAvailable(target))
        {
            return;
        }

        linkTimeActive = true;
        linkRushStarted = false;
        linkTarget = target;
        // The dodge finishes its own motion first; the counter window opens once it lands.
        linkAwaitingLanding = true;
        linkAttackBuffered = false;
        linkTimeEnds = Time.unscaledTime + PostLandingWindow;
        linkTimeControl = new TimeManager.TimeControlInstance(LinkTimeScale);
        // The hero's animation keeps real time while the world is slowed; EndLinkTime restores it.
        linkHeroAnimator = hero.GetComponent<tk2dSpriteAnimator>();
        if (linkHeroAnimator != null)
        {
            linkHeroWasRealtime = (bool)AnimatorRealtimeField.GetValue(linkHeroAnimator);
            AnimatorRealtimeField.SetValue(linkHeroAnimator, true);
        }
        DuckMusicForLinkTime();
        MaintainLinkProtection();
        WeaverCrestPlugin.ModLog.LogInfo("Weaver Time started against '" + target.gameObject.name + "'.");
    }

    /// <summary>
    /// Inside the hero's own Update or FixedUpdate the body carries its native velocity and
    /// gravity, and time runs at the hero's rate. A counter, grab or skill opens this frame once
    /// and keeps it until link time ends.
    /// </summary>
    internal void EnterHeroLogicFrame()
    {
        if (linkHeroPhysicsScaled)
        {
            linkHeroPhysicsScaled = false;
            if (heroBody != null)
            {
                heroBody.linearVelocity /= linkPhysicsAppliedRate;
                heroBody.gravityScale = linkHeroGravity;
            }
        }
        if (linkTimeActive && linkTimeControl != null)
        {
            Time.timeScale = HeroTimeScale;
        }
    }

    /// <summary>
    /// Between the hero's frames the world steps at link speed, so while Weaver Time waits for
    /// input the body is sped up by the ratio of the two rates, and gravity by its square, to keep
    /// the hero moving at HeroTimeScale.
    /// </summary>
    internal void ExitHeroLogicFrame()
    {
        if (!linkTimeActive || linkRushStarted || linkHeroPhysicsScaled || heroBody == null)
        {
            return;
        }
        Time.timeScale = LinkTimeScale;
        linkPhysicsAppliedRate = HeroTimeScale / LinkTimeScale;
        linkHeroGravity = heroBody.gravityScale;
        heroBody.gravityScale = linkHeroGravity * linkPhysicsAppliedRate * linkPhysicsAppliedRate;
        heroBody.linearVelocity *= linkPhysicsAppliedRate;
        linkHeroPhysicsScaled = true;
    }

    // ── Weaver Time: input and counter ──────────────────────────────────────

    /// <summary>
    /// Runs inside the hero's logic frame, before native Update reads input. An attack pressed
    /// during Weaver Time starts the counter once the dodge has landed; without one the window
    /// closes PostLandingWindow seconds after landing.
    /// </summary>
    internal void CaptureLinkTimeInput()
    {
        if (!linkTimeActive || linkRushStarted)
        {
            return;
        }
        // Death, a transition, or losing the crest or the target ends the window without a
        // counter.
        if (!IsWeaverEquipped() || hero == null || input == null || hero.cState.dead ||
            hero.cState.transitioning || sceneTransitionCleanupInProgress ||
            !IsExecutionTargetAvailable(linkTarget))
        {
            EndLinkTime();
            return;
        }
        if (input.inputActions.Attack.WasPressed)
        {
            linkAttackBuffered = true;
        }
        if (linkAwaitingLanding)
        {
            if (weaverBackstepActive || hero.cState.evading || !hero.cState.onGround)
            {
                return;
            }
            linkAwaitingLanding = false;
            linkTimeEnds = Time.unscaledTime + PostLandingWindow;
        }
        if (linkAttackBuffered)
        {
            StartWeaverTimeCounter();
        }
        else if (Time.unscaledTime >= linkTimeEnds)
        {
            EndLinkTime();
        }
    }

    /// <summary>
    /// The counter of the configured style takes over the rest of Weaver Time; its own cleanup
    /// ends link time and starts the cooldown when it lands.
    /// </summary>
    private void StartWeaverTimeCounter()
    {
        linkRushStarted = true;
        linkAttackBuffered = false;
        executionRoutine = StartCoroutine(IsOneHitCounterStyleSelected()
            ? RunOneHitCounter(linkTarget)
            : RunComboCounter(linkTarget));
    }

    // Combo-style counter ("连击流"): opening pose, dash, six slashes and the finisher.
    private IEnumerator RunComboCounter(HealthManager target)
    {
        return new ComboCounterRoutine(0)
        {
            owner = this,
            target = target
        };
    }

    // Horizontal gap above which a counter first hops to align height; 20 without a binding.
    private static float CounterHopMinHorizontalGap =>
        WeaverCrestPlugin.WeaverTimeCounterHopMinGap == null
            ? 20f
            : WeaverCrestPlugin.WeaverTimeCounterHopMinGap.Value;

    internal bool ShouldSuppressAttackDuringLinkTime()
    {
        // The attack press belongs to the counter during Weaver Time, and a press held through it
        // stays swallowed until released.
        return linkTimeActive || suppressAttackUntilRelease;
    }

    internal void UpdateSuppressedAttackInput()
    {
        bool held = input != null && input.inputActions.Attack.IsPressed;
        if (!held)
        {
            suppressAttackUntilRelease = false;
        }
        else if (linkTimeActive)
        {
            suppressAttackUntilRelease = true;
        }
    }

    internal bool ShouldBlockControlLossDuringLinkTime()
    {
        // A skill cast in Weaver Time runs the native skill, which may take control itself.
        return linkTimeActive && !weaverTimeSkillCasting && !scriptedSkillControlChangeAllowed;
    }

    /// <summary>
    /// Counter damage goes straight to the enemy's health instead of through its hit reactions;
    /// the hit effect is played on its own so the hero keeps her current attack.
    /// </summary>
    private void ApplyDirectWeaverCounterDamage(HealthManager target, int damage, bool playHitFeedback)
    {
        if (target == null || target.GetIsDead() || damage <= 0)
        {
            return;
        }
        if (playHitFeedback)
        {
            PlayWeaverCounterHitFeedback(target, damage);
        }
        target.ApplyExtraDamage(damage);
    }

    private void AddWeaverActionValue(float amount)
    {
        // The meter holds 0 to 1; the bound tools are refreshed as when a counter spends it.
        weaverActionValue = Mathf.Clamp01(weaverActionValue + amount);
        ToolItemManager.ReportAllBoundAttackToolsUpdated();
    }

    private bool TryResolveSafeWarpPosition(Vector3 desired, out Vector3 resolved)
    {
        resolved = desired;
        // The body-sized box must be clear of solid terrain, and ground must lie within the
        // largest counter rise (1.8) plus the body height below it, so the hero stays over the
        // platform she rose from.
        return IsSprintExecutionLandingTerrainClear(desired)
            && Physics2D.Raycast(desired, Vector2.down, 1.8f + SprintExecSafeExitBox.y, GlideCrestCache.EnvironmentLayerMask).collider != null;
    }

    // ── Weaver Time: protection ─────────────────────────────────────────────

    /// <summary>
    /// Protection lasts exactly as long as link time. Damage mode and invincibility are held every
    /// frame, and the target's colliders are ignored so the counter passes through it.
    /// </summary>
    internal void MaintainLinkProtection()
    {
        if (!linkTimeActive || hero == null)
        {
            if (linkProtectionActive)
            {
                StopLinkProtection();
            }
            return;
        }
        if (!linkProtectionActive)
        {
            // The protection lease keeps the damage mode and invincibility to restore.
            AcquireWeaverProtection("link");
            linkHeroColliders = hero.GetComponentsInChildren<Collider2D>(true);
            linkProtectionActive = true;
        }
        hero.damageMode = GlobalEnums.DamageMode.NO_DAMAGE;
        if (PlayerData.instance != null)
        {
            PlayerData.instance.isInvincible = true;
        }
        // The target is rescanned at most every 0.1 s.
        if (Time.unscaledTime >= nextLinkProtectionRefresh)
        {
            IgnoreLinkTargetCollisions();
            nextLinkProtectionRefresh = Time.unscaledTime + 0.1f;
        }
    }

    private void IgnoreLinkTargetCollisions()
    {
        HealthManager target = executionTarget != null ? executionTarget : linkTarget;
        if (target == null || linkHeroColliders == null)
        {
            return;
        }
        Rigidbody2D body = target.GetComponentInParent<Rigidbody2D>();
        Collider2D[] enemyColliders = (body != null ? body.gameObject : target.gameObject)
            .GetComponentsInChildren<Collider2D>(true);
        for (int h = 0; h < linkHeroColliders.Length; h++)
        {
            for (int e = 0; e < enemyColliders.Length; e++)
            {
                // A pair already ignored is left to whoever ignored it.
                if (linkHeroColliders[h] == null || enemyColliders[e] == null
                    || Physics2D.GetIgnoreCollision(linkHeroColliders[h], enemyColliders[e])) continue;
                // Each pair is recorded once with its prior ignore flag, so a rescan cannot
                // overwrite it.
                long key = ((long)(uint)linkHeroColliders[h].GetInstanceID() << 32) |
                    (uint)enemyColliders[e].GetInstanceID();
                if (!linkIgnoredCollisionKeys.Add(key)) continue;
                CollisionIgnoreState state = new CollisionIgnoreState();
                state.HeroCollider = linkHeroColliders[h];
                state.EnemyCollider = enemyColliders[e];
                state.WasIgnored = Physics2D.GetIgnoreCollision(linkHeroColliders[h], enemyColliders[e]);
                linkIgnoredCollisions.Add(state);
                Physics2D.IgnoreCollision(linkHeroColliders[h], enemyColliders[e], true);
            }
        }
    }

    private void StopLinkProtection()
    {
        if (!linkProtectionActive)
        {
            return;
        }
        // Each pair goes back to the ignore state it had before.
        for (int i = 0; i < linkIgnoredCollisions.Count; i++)
        {
            CollisionIgnoreState state = linkIgnoredCollisions[i];
            if (state.HeroCollider != null && state.EnemyCollider != null)
                Physics2D.IgnoreCollision(state.HeroCollider, state.EnemyCollider, state.WasIgnored);
        }
        linkIgnoredCollisions.Clear();
        linkIgnoredCollisionKeys.Clear();
        linkHeroColliders = null;
        ReleaseWeaverProtection("link");
        linkProtectionActive = false;
        nextLinkProtectionRefresh = 0f;
    }

    // ── Weaver Time: cooldown ───────────────────────────────────────────────

    private void StartWeaverTimeCooldown()
    {
        // The debug switch turns the cooldown off entirely.
        if (WeaverCrestPlugin.WeaverTimeCooldownEnabled != null && !WeaverCrestPlugin.WeaverTimeCooldownEnabled.Value)
        {
            return;
        }
        weaverTimeCooldownUntil = Time.unscaledTime + WeaverTimeCooldownDuration;
        ToolItemManager.ReportAllBoundAttackToolsUpdated();
    }

    private void TickWeaverTimeCooldown()
    {
        // The HUD is told once when the cooldown runs out, so the icon turns ready.
        if (weaverTimeCooldownUntil <= 0f || Time.unscaledTime < weaverTimeCooldownUntil)
        {
            return;
        }
        weaverTimeCooldownUntil = 0f;
        ToolItemManager.ReportAllBoundAttackToolsUpdated();
    }

    /// <summary>
    /// The icon fills from 0 when the cooldown starts to 1 when Weaver Time is ready. No fill is
    /// given without a combat instance or with Weaver Time switched off.
    /// </summary>
    internal static bool TryGetWeaverTimeCooldownFill(out float fill)
    {
        fill = 0f;
        WeaverCombat combat = activeCombat;
        if (combat == null ||
            (WeaverCrestPlugin.WeaverTimeEnabled != null && !WeaverCrestPlugin.WeaverTimeEnabled.Value))
        {
            return false;
        }
        fill = Mathf.Clamp01(1f - (combat.weaverTimeCooldownUntil - Time.unscaledTime) / WeaverTimeCooldownDuration);
        return true;
    }

    // ── Perfect dodge ───────────────────────────────────────────────────────

    private static ContactFilter2D CreatePerfectDodgeAttackFilter()
    {
        ContactFilter2D filter = new ContactFilter2D();
        filter.useTriggers = true;
        filter.SetLayerMask(PerfectDodgeAttackLayerMask);
        return filter;
    }

    /// <summary>
    /// An enemy attack touching the hero while the window is open confirms the dodge. Attacks
    /// already live when the window opened do not count, and a scuttle window needs its slide
    /// under way. A confirmed attack stays dodged for the rest of the window.
    /// </summary>
    internal bool TryConfirmPerfectDodgeNativeContact(Collider2D attack, string route)
    {
        if (!perfectDodgeProbeArmed || attack == null || Time.unscaledTime > perfectDodgeProbeEnds)
        {
            return false;
        }
        if (perfectDodgeCheckedColliderIds.Contains(attack.GetInstanceID()))
        {
            return true;
        }
        if ((perfectDodgeProbeFromScuttle && !perfectDodgeProbeObservedMotion) || !IsNewPerfectDodgeAttack(attack))
        {
            return false;
        }
        WeaverCrestPlugin.ModLog.LogInfo("Perfect dodge confirmed by " + route + " against '" + attack.gameObject.name + "'.");
        ConfirmPerfectDodge(attack);
        return true;
    }

    /// <summary>
    /// Runs before native physics. Once the dodge has moved, an attack arriving where the hero
    /// stood when the window opened, and not touching her where she is now, confirms the dodge.
    /// </summary>
    internal void TickPerfectDodgeProbePhysics()
    {
        if (!perfectDodgeProbeArmed || hero == null)
        {
            return;
        }
        Vector2 center = (Vector2)hero.transform.position + perfectDodgeProbeLocalOffset;
        // A backflip window counts any motion of the body; a scuttle window is marked by its slide.
        if (!perfectDodgeProbeFromScuttle && perfectDodgeProbeHasPreviousCenter &&
            (center - perfectDodgeProbePreviousCenter).sqrMagnitude > 0.0001f)
        {
            perfectDodgeProbeObservedMotion = true;
        }
        perfectDodgeProbePreviousCenter = center;
        perfectDodgeProbeHasPreviousCenter = true;
        if (!perfectDodgeProbeObservedMotion)
        {
            return;
        }

        int count = Physics2D.OverlapBox(perfectDodgeProbeOriginCenter, perfectDodgeProbeOriginSize,
            0f, CreatePerfectDodgeAttackFilter(), perfectDodgeOverlapResults);
        Collider2D dodged = null;
        for (int index = 0; index < count; index++)
        {
            Collider2D collider = perfectDodgeOverlapResults[index];
            perfectDodgeOverlapResults[index] = null;
            if (dodged != null || collider == null || !IsNewPerfectDodgeAttack(collider)) continue;
            Bounds bounds = collider.bounds;
            bool touchesHero = Mathf.Abs(bounds.center.x - center.x) < bounds.extents.x + perfectDodgeProbeSize.x * 0.5f
                && Mathf.Abs(bounds.center.y - center.y) < bounds.extents.y + perfectDodgeProbeSize.y * 0.5f;
            if (!touchesHero) dodged = collider;
        }
        if (dodged != null)
        {
            ConfirmPerfectDodge(dodged);
        }
    }

    private bool IsNewPerfectDodgeAttack(Collider2D collider)
    {
        int id = collider.GetInstanceID();
        return !perfectDodgeInitialOverlapIds.Contains(id) && !perfectDodgeCheckedColliderIds.Contains(id)
            && IsLivePerfectDodgeAttackAtWindowStart(collider);
    }

    private void ConfirmPerfectDodge(Collider2D attack)
    {
        perfectDodgeCheckedColliderIds.Add(attack.GetInstanceID());
        TryStartWeaverTime(attack.gameObject);
    }

    // ── Link rush ───────────────────────────────────────────────────────────

    /// <summary>
    /// The rush holds a 0.06 s hitstop, then crosses the target in 0.22 s at dash speed 28 (about
    /// 6.2 units, past a full 4.5 unit gap); very near targets shrink it to 40%. An air scuttle
    /// crosses its gap in 0.18 s.
    /// </summary>
    private const float LinkStartHitstop = 0.06f;
    private const float LinkTravelDuration = 0.22f;
    private const float LinkShortTravelScale = 0.4f;
    private const float LinkDashSpeed = 28f;
    private const float LinkAirScuttleDuration = 0.18f;

    // The forced ground dash is still under way when the rush ends.
    private bool windStepRunning => hero != null && hero.cState.dashing && !linkStartedFromScuttle;

    private void BeginLinkRushHeroFrames()
    {
        // The hero holds still on her current frame through the opening hitstop.
        if (heroBody != null) heroBody.linearVelocity = Vector2.zero;
        tk2dSpriteAnimator animator = hero.GetComponent<tk2dSpriteAnimator>();
        if (animator != null) animator.Pause();
    }

    private void FinishLinkRushHeroFrames()
    {
        tk2dSpriteAnimator animator = hero.GetComponent<tk2dSpriteAnimator>();
        if (animator != null) animator.Resume();
    }

    private void FaceLinkTarget(HealthManager target)
    {
        if (target == null) return;
        if (target.TargetPoint.x >= hero.transform.position.x) hero.FaceRight();
        else hero.FaceLeft();
    }

    private void PrimeSideDashLaunchPose(bool faceTarget)
    {
        // The dash launches sideways from a still body on the dash clip.
        if (faceTarget) FaceLinkTarget(linkTarget);
        if (heroBody != null) heroBody.linearVelocity = Vector2.zero;
        hero.AnimCtrl.PlayClipForced("Dash");
    }

    private static void TriggerEvents(PlayMakerFSM fsm, params string[] events)
    {
        for (int i = 0; i < events.Length; i++) fsm.SendEvent(events[i]);
    }

    private void PatchLinkGroundDash(PlayMakerFSM dashFsm)
    {
        // Once the machine has taken the forced state, the dash runs at link dash speed along
        // the facing.
        if (heroBody == null || dashFsm.ActiveStateName != "Ground Dash") return;
        heroBody.linearVelocity = new Vector2((hero.cState.facingRight ? 1f : -1f) * LinkDashSpeed, 0f);
    }

    // The scuttle is limited to what a dash can cover.
    private float GetBlackThreadScuttleLimit() => hero.DASH_SPEED;

    private void PrepareAirScuttle(HealthManager target)
    {
        FaceLinkTarget(target);
        heroBody.linearVelocity = Vector2.zero;
        hero.AnimCtrl.PlayClipForced("Dash");
    }

    private void PrepareAirSpike(HealthManager target)
    {
        FaceLinkTarget(target);
        heroBody.linearVelocity = Vector2.zero;
        PlayDownDiveAnim();
    }

    private void EnterAirScuttle(HealthManager target)
    {
        // The scuttle crosses the horizontal gap at the hero's height in its fixed duration.
        heroBody.linearVelocity = new Vector2((target.TargetPoint.x - heroBody.position.x) / LinkAirScuttleDuration, 0f);
    }

    private void EnterAirSpike(HealthManager target)
    {
        // The spike drives straight at the target point over the travel time.
        heroBody.linearVelocity = ((Vector2)target.TargetPoint - heroBody.position) / LinkTravelDuration;
    }

    private void PrepareAirSpikeProbe()
    {
        // The spike's path is probed once; terrain in the way stops it rather than driving the
        // hero into the wall.
        Vector2 velocity = heroBody.linearVelocity;
        if (velocity.sqrMagnitude > 0.0001f &&
            Physics2D.Raycast(heroBody.position, velocity.normalized, velocity.magnitude * LinkTravelDuration, GlideCrestCache.EnvironmentLayerMask).collider != null)
        {
            heroBody.linearVelocity = Vector2.zero;
        }
    }

    private void EnforceAirAttackTarget(HealthManager target)
    {
        // In the air the hero keeps facing the target, and a spike keeps its speed aimed at it.
        FaceLinkTarget(target);
        Vector2 toward = (Vector2)target.TargetPoint - heroBody.position;
        if (!linkStartedFromScuttle && toward.sqrMagnitude > 0.0001f)
        {
            heroBody.linearVelocity = toward.normalized * heroBody.linearVelocity.magnitude;
        }
    }

    private void ApplyLinkAirProtection(float elapsed)
    {
        // The airborne spike stays protected and does not end in a hard landing.
        MaintainLinkProtection();
        hero.ResetHardLandingTimer();
    }

    private void CancelWindStepLandingDash()
    {
        AccessTools.Method(typeof(HeroController), "CancelDash", null, null).Invoke(hero, new object[] { true });
    }

    private IEnumerator SettleAfterLinkHit()
    {
        // The hero settles for up to PostLandingWindow real seconds before the target is let go
        // and link time ends.
        float until = Time.unscaledTime + PostLandingWindow;
        while (Time.unscaledTime < until && hero != null && !hero.cState.onGround)
        {
            yield return null;
        }
        ReleaseExecutionTarget();
        EndLinkTime();
    }
}

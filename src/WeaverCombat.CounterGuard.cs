using System.Collections;
using UnityEngine;

namespace WeaverCrestMod;

internal sealed partial class WeaverCombat : MonoBehaviour
{
    // ── Counter Guard: charm cast and throw ─────────────────────────────────

    /// <summary>
    /// True from the moment the throw cast is armed on a held victim until the counter stops
    /// trying to pitch it.
    /// </summary>
    private bool HoldingCounterThrowCast { get; set; }
    /// <summary>
    /// Set once the thrown victim has left the hero's hand; the landing time is -1 until the slam
    /// has hit the floor.
    /// </summary>
    private bool counterThrowReleased;
    private float counterThrowLandedAt = -1f;

    // The charm cast opens on the parry: the clash sound and the opening laugh.
    private void StartCounterCharmCast()
    {
        EnsureCounterAssets();
        PlayCounterNativeParrySound(hero.transform.position);
        PlayCounterOpeningHornetVoice();
    }

    // The charm cast turns into the throw: the charged swing winds up.
    private void CounterThrowCharmCast()
    {
        PlayCounterBodyClip(hero.GetComponent<tk2dSpriteAnimator>(), counterWandererChargeClip, "Slash_Charged");
    }

    // The throw cast is armed only on the victim that is still held for the caught target.
    private void ArmCounterThrowCast(CounterGuardVictim victim, HealthManager target, GameObject damageSource)
    {
        HoldingCounterThrowCast = victim != null && target != null && victim.Target == target;
    }

    // The throw hit waits out the 0.18 s before the pitch, the antic and the arc; a target that is
    // already gone needs no wait.
    private float EstimateCounterThrowHitDelay(HealthManager target)
    {
        return IsCounterGuardTargetAvailable(target)
            ? 0.18f + CounterThrowAnticDuration + CounterThrowArcDuration
            : 0f;
    }

    /// <summary>
    /// After the delay the counter hit lands with its own reaction, then up to maxDamage is taken
    /// straight from health. A hit that is not final leaves the victim its last point.
    /// </summary>
    private IEnumerator DelayCounterGuardHit(HealthManager target, int hitIndex, bool finalHit, int maxDamage, float delay)
    {
        yield return new WaitForSecondsRealtime(delay);
        if (!IsCounterGuardTargetAvailable(target))
        {
            yield break;
        }
        ApplyCounterGuardHit(target, hitIndex, finalHit);
        ApplyDirectWeaverCounterDamage(target, finalHit ? maxDamage : Mathf.Min(maxDamage, target.hp - 1), false);
    }

    /// <summary>
    /// Pitches the held victim when the armed cast still holds it. After the antic the victim
    /// leaves the hand, swings over the hero's head along a half circle of CounterThrowRadius and
    /// is slammed onto the floor behind her.
    /// </summary>
    private bool TryPlayCounterThrow(tk2dSpriteAnimator animator, float facing)
    {
        CounterGuardVictim victim = counterGuardVictim;
        if (!HoldingCounterThrowCast || victim == null || !IsCounterGuardTargetAvailable(victim.Target))
        {
            return false;
        }
        counterThrowReleased = false;
        counterThrowLandedAt = -1f;
        PlayCounterBodyClip(animator, null, "Slash");
        PlayCounterSwingSound();
        StartCoroutine(ThrowVictim());
        return true;

        IEnumerator ThrowVictim()
        {
            yield return WaitCounterGuard(CounterThrowAnticDuration, true);
            counterThrowReleased = true;
            Vector2 centre = heroBody != null ? heroBody.position : (Vector2)hero.transform.position;
            for (float elapsed = 0f; elapsed < CounterThrowArcDuration && IsCounterGuardTargetAvailable(victim.Target);
                 elapsed += Time.unscaledDeltaTime)
            {
                float radians = CounterThrowArcDegrees * (elapsed / CounterThrowArcDuration) * Mathf.Deg2Rad;
                SetCounterRiposteVictimCentre(victim,
                    centre + new Vector2(facing * Mathf.Cos(radians), Mathf.Sin(radians)) * CounterThrowRadius);
                yield return null;
            }
            Vector2 landing = KeepCounterThrowBehindHero(centre - new Vector2(facing * CounterThrowRadius, 0f), centre, facing);
            if (IsCounterGuardTargetAvailable(victim.Target))
            {
                if (TryFindCounterRiposteFloor(landing.x, out float floorY))
                {
                    landing.y = floorY + ComputeCounterRiposteBottomExtent(victim.Target) + CrossSlashSkillCaptureScanInterval;
                }
                SetCounterRiposteVictimCentre(victim, landing);
                PlayCounterThrowImpact(victim.Target, landing);
                PlayCounterRecoveryHornetVoice();
            }
            yield return FreezeCounterThrow(CounterThrowSlamFreeze);
            counterThrowLandedAt = Time.unscaledTime;
        }
    }

    // The hold lets go once the throw has taken the victim out of the hand, or once there is no
    // victim left to hold.
    private bool RefreshCounterVictimThrownState(HealthManager target, CounterGuardVictim victim)
    {
        return counterThrowReleased || victim == null || !IsCounterGuardTargetAvailable(target);
    }

    // The hero has recovered CounterThrowRecoverDuration after the slam, or at once when the target
    // is gone.
    private bool IsHeroThrowRecovered(HealthManager target)
    {
        return !IsCounterGuardTargetAvailable(target) ||
               counterThrowLandedAt >= 0f && Time.unscaledTime - counterThrowLandedAt >= CounterThrowRecoverDuration;
    }

    private void StopCounterThrustSlashEffects()
    {
        ClearCounterThrustSlashEffects();
    }

    // ── Counter Guard: bind rush ────────────────────────────────────────────

    // The rush takes hold of the victim with a stab and starts the thrust flurry around it.
    private void GrabCounterVictim(HealthManager target)
    {
        PlayCounterAudio(counterRapidStabAudio, target.TargetPoint, 1f);
        counterThrustFlurryRoutine = StartCoroutine(PlayCounterThrustShadowFlurry(target));
    }

    // The hero leans into the rush, most at its middle and upright again at its end.
    private void TiltCounterGuardTowardMove(float progress)
    {
        float facing = hero.cState.facingRight ? 1f : -1f;
        hero.transform.localRotation = Quaternion.Euler(0f, 0f, -facing * 12f * Mathf.Sin(progress * Mathf.PI));
    }

    /// <summary>
    /// The whip cast lashes the held victim: CounterHitCount light hits CounterHitInterval apart
    /// under the rapid-slash sound. None of them can kill; the throw deals the real blow.
    /// </summary>
    private IEnumerator PlayCounterGuardWhipCast(HealthManager target, tk2dSpriteAnimator bodyAnimator)
    {
        PlayCounterBodyClip(bodyAnimator, null, "Slash");
        PlayCounterAudio(counterRapidSlashAudio, target.TargetPoint, 1f);
        for (int hit = 0; hit < CounterHitCount && IsCounterGuardTargetAvailable(target); hit++)
        {
            ApplyCounterGuardHit(target, hit, false);
            yield return WaitCounterGuard(CounterHitInterval, true);
        }
    }

    // ── Counter Guard: riposte ──────────────────────────────────────────────

    private IEnumerator SlamCounterRiposte(float facing)
    {
        return CounterRiposteThrowRoutine(facing);
    }
}

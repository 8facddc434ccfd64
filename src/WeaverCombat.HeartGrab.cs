using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeaverCrestMod;

internal sealed partial class WeaverCombat : MonoBehaviour
{
    // ── Heart grab: time, voice and sounds ──────────────────────────────────

    /// <summary>
    /// The grab runs the world at 0.75 speed; each owner's hold on the time scale is released on
    /// its own.
    /// </summary>
    private const float heartGrabTimeScale = 0.75f;
    private readonly Dictionary<string, TimeManager.TimeControlInstance> playerSpeedScales =
        new Dictionary<string, TimeManager.TimeControlInstance>();

    private void AcquirePlayerSpeedScale(string owner, float scale)
    {
        // A second hold by the same owner replaces its first.
        ReleasePlayerSpeedScale(owner);
        playerSpeedScales[owner] = new TimeManager.TimeControlInstance(scale);
    }

    private void ReleasePlayerSpeedScale(string owner)
    {
        if (playerSpeedScales.TryGetValue(owner, out TimeManager.TimeControlInstance control))
        {
            control.Release();
            playerSpeedScales.Remove(owner);
        }
    }

    // The grab's cry comes from the embedded fight yells; with none loaded the pool is one empty
    // entry, which PlayHornetSound passes over.
    private static AudioClip[] hornetVoiceClips =>
        (backstepVoices ??= LoadEmbeddedHornetVoicePool(BackstepVoiceFiles, 1f)) ?? new AudioClip[1];

    // The carried victim lands to one of the counter's rapid slash sounds and falls in the dash's
    // rush of air.
    private static AudioClip[] slashClips => new[] { counterRapidSlashAudio, counterRapidStabAudio };

    private static AudioClip heartGrabWindClip
    {
        get
        {
            PrewarmImportedHornetDashSound();
            return importedHornetDashSound;
        }
    }

    private void PlayHornetSound(AudioClip clip)
    {
        if (clip == null || hero == null)
        {
            return;
        }
        AudioEvent voice = AudioEvent.Default;
        voice.Clip = clip;
        voice.PitchMin = 1f;
        voice.PitchMax = 1f;
        voice.Volume = 1f;
        voice.SpawnAndPlayOneShot(hero.transform.position, null);
    }

    // ── Heart grab: the held victim ─────────────────────────────────────────

    /// <summary>
    /// A victim is airborne when no terrain lies within its bottom extent plus this margin; the
    /// probe looks for solid terrain only, on the terrain layers the grab collides with.
    /// </summary>
    private const float HeartGrabVictimGroundProbeExtra = 0.2f;
    private const int HeartGrabVictimTerrainMask = GlideCrestCache.EnvironmentLayerMask;
    /// <summary>
    /// HoldCounterGuardVictim keeps the victim's target point this far above the hero.
    /// </summary>
    private const float CounterHeldTargetPointAboveHero = 0.35f;

    // A carried victim falls at the speed of the lunge that caught it.
    private static float HeartGrabVictimDescentSpeed => LungeSpeedSetting;

    /// <summary>
    /// Takes the victim into the restrained hold. The grab's travel direction and speed at that
    /// moment are what the victim straightens out with, and a victim on the ground records how far
    /// its bottom lies below its target point.
    /// </summary>
    private void BeginCounterGuardVictim(HealthManager target)
    {
        CaptureCounterGuardVictim(target);
        CounterGuardVictim held = counterGuardVictim;
        held.StraightenVelocity = heartGrabTravelDirection * heartGrabTravelSpeed;
        held.GroundedBottomOffset = IsHeartGrabVictimAirborne(target) ? 0f : ComputeCounterRiposteBottomExtent(target);
    }

    /// <summary>
    /// Takes the victim again at a given body position, turn and facing (the sign of facing), with
    /// the velocity it straightens out with. A victim that is not kept suspended gets its own
    /// gravity back and moves on with that velocity.
    /// </summary>
    private void BeginCounterGuardVictim(HealthManager target, Vector2 position, float angleDegrees,
        float facing, bool suspended, Vector2 velocity)
    {
        BeginCounterGuardVictim(target);
        CounterGuardVictim held = counterGuardVictim;
        held.StraightenVelocity = velocity;
        Transform root = held.Root.transform;
        root.SetPositionAndRotation(new Vector3(position.x, position.y, root.position.z), Quaternion.Euler(0f, 0f, angleDegrees));
        root.localScale = new Vector3(Mathf.Abs(root.localScale.x) * Mathf.Sign(facing), root.localScale.y, root.localScale.z);
        if (held.Body != null)
        {
            held.Body.position = position;
            if (!suspended)
            {
                held.Body.gravityScale = held.Gravity;
                held.Body.linearVelocity = velocity;
            }
        }
    }

    // The held victim is muted and stunned again; struggles and hits can shake that state loose.
    private void BeginHeartGrabVictim(HealthManager target)
    {
        CounterGuardVictim held = counterGuardVictim;
        if (held == null || held.Victim != target)
        {
            return;
        }
        EnforceCounterGuardVictimSuppression(held);
        BeginCounterVictimStunPose(held.Root);
    }

    /// <summary>
    /// Moves the held victim one physics step along its velocity. A step that would run into
    /// terrain within the victim's bottom extent is refused and reports the terrain hit.
    /// </summary>
    private bool TryMoveCounterGuardVictim(HealthManager victim, CounterGuardVictim held, Vector2 velocity,
        float deltaTime, out RaycastHit2D terrain)
    {
        Vector2 step = velocity * deltaTime;
        Vector2 centre = victim.TargetPoint;
        if (Helper.IsRayHittingNoTriggers(centre, step.normalized,
                ComputeCounterRiposteBottomExtent(victim) + step.magnitude, HeartGrabVictimTerrainMask, out terrain))
        {
            return false;
        }
        SetCounterRiposteVictimCentre(held, centre + step);
        return true;
    }

    // Keeps the held victim muted in its stunned pose; pinned in front of the hero when asked.
    private void MaintainCounterVictimPose(bool holdInFront)
    {
        if (holdInFront)
        {
            HoldCounterGuardVictim();
        }
        else if (counterGuardVictim != null)
        {
            EnforceCounterGuardVictimSuppression(counterGuardVictim);
        }
        MaintainCounterVictimStunPose();
    }

    // The carried body neither spins nor falls by itself, and its contact damage stays muted.
    private static void ApplyHeartGrabVictimStructuralLocks(CounterGuardVictim held)
    {
        if (held.Body != null)
        {
            held.Body.gravityScale = 0f;
            held.Body.angularVelocity = 0f;
        }
        EnforceCounterGuardVictimSuppression(held);
    }

    // ── Heart grab: the carried fall ────────────────────────────────────────

    /// <summary>
    /// The hero's own cap on falling speed; the carry sets it to the victim's descent speed so the
    /// hero can fall as fast as the victim she rides down.
    /// </summary>
    private static readonly FieldInfo MaxFallVelocityField =
        AccessTools.Field(typeof(HeroController), "MAX_FALL_VELOCITY");

    // The hero drives the dive: she falls with the victim at its descent speed.
    private void BeginHeartGrabDiveSource()
    {
        if (hero == null || heroBody == null)
        {
            return;
        }
        hero.cState.falling = true;
        hero.cState.onGround = false;
        heroBody.linearVelocity = new Vector2(0f, -HeartGrabVictimDescentSpeed);
    }

    // ── Heart grab: the hold's locks ────────────────────────────────────────

    private GameObject counterMechanicalLocks;

    // From the first bite to the last the locks grind on the held victim: the rapid stab sound
    // loops on an object carried with it.
    private void SpawnCounterMechanicalLocks()
    {
        CancelCounterMechanicalLocks();
        EnsureCounterAssets();
        CounterGuardVictim held = counterGuardVictim;
        if (held == null || held.Root == null || counterRapidStabAudio == null)
        {
            return;
        }
        counterMechanicalLocks = new GameObject("Weaver Counter Mechanical Locks");
        counterMechanicalLocks.transform.SetParent(held.Root.transform, false);
        AudioSource grind = counterMechanicalLocks.AddComponent<AudioSource>();
        grind.clip = counterRapidStabAudio;
        grind.loop = true;
        grind.Play();
    }

    // The grind finishes the pass it is in; the locks go once it has played out.
    private void StopCounterMechanicalLocks()
    {
        if (counterMechanicalLocks == null)
        {
            return;
        }
        AudioSource grind = counterMechanicalLocks.GetComponent<AudioSource>();
        grind.loop = false;
        Destroy(counterMechanicalLocks, grind.clip.length);
        counterMechanicalLocks = null;
    }

    private void CancelCounterMechanicalLocks()
    {
        if (counterMechanicalLocks != null)
        {
            Destroy(counterMechanicalLocks);
        }
        counterMechanicalLocks = null;
    }
}

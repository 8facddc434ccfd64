/*
 * Implements combat pieces for the Weaver crest. The main piece is an air-spin lunge coroutine
 * that moves the hero along a vertical parabola to a target's height, frame by frame in unscaled
 * time. A charged-dash kill can arm a watcher on the enemy's death effects, which attaches a
 * one-shot launcher to the corpse they emit. Static policy classes turn dash charge time into
 * damage, distance and slide values, and enemy control leases record captured PlayMaker machines
 * and can push them into a recovery state on release. Harmony patches award generic action value
 * when hero damage lowers an enemy's hp, and can refuse a dash during the lunge.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Bootstrap;
using BepInEx;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        private enum AirSpinDamageOutcome
        {
            None,
            Blocked,
            Damaged
        }

        private enum AirSpinLungePhase
        {
            Windup,
            Burst,
            Straight,
            Arc,
            Grind
        }

        private struct AllOutPassTrajectory
        {
            internal Vector2 From;
            internal Vector2 To;
            internal bool FaceRight;
            internal float AngleDegrees;
            internal float Duration;
        }

        private struct CocoonImpulse
        {
            internal float AngleRadians;
            internal float Strength;
            internal float Spread;
            internal float StartedAt;
        }

        private struct CrossSlashSlamSurface
        {
            internal bool Found;
            internal bool Hazard;
            internal float Y;
            internal GlobalEnums.HazardType HazardType;
        }

        private enum DownDiveContactType
        {
            None,
            BouncePod,
            Surface
        }

        private struct SprintExitDanger
        {
            public Vector2 Position;
            public Vector2 Velocity;
        }

        /// <summary>
        /// Rises straight up from the hero's x and falls back to the target's height, placing the
        /// body directly each frame. It stops early when the target dies or is destroyed, the
        /// combat scene generation changes, a scene transition starts, or the environment lies in
        /// the next step's path.
        /// </summary>
        private IEnumerator AirSpinLungeCoroutine(
            HealthManager target)
        {
            // Bails out before touching gravity, animation control or the animator, so nothing
            // needs restoring on this path.
            if (heroBody == null || target == null) yield break;

            Vector2 start = heroBody.position;
            Vector2 targetPoint = new Vector2(
                start.x, target.TargetPoint.y);
            // A change of combatSceneGeneration stops the loop, and the finally block then leaves
            // gravity alone.
            int generation = combatSceneGeneration;
            // Saved so the finally block can restore the body's gravity after it is zeroed below.
            float gravityScale = heroBody.gravityScale;
            // The lease from AcquireWeaverAnimationControl is handed back in the finally block.
            int lease = AcquireWeaverAnimationControl();
            tk2dSpriteAnimator animator =
                hero.GetComponent<tk2dSpriteAnimator>();
            // The animator's own paused flag is recorded so the finally block puts it back instead
            // of leaving it paused.
            bool animatorPaused = animator != null && animator.Paused;
            tk2dSpriteAnimationClip airborneClip = animator == null ? null
                : animator.GetClipByName("Airborne");

            // Gravity is zeroed because the loop sets the position itself; leaving gravity on
            // would let the physics step pull the body away between frames.
            heroBody.gravityScale = 0f;
            if (airborneClip != null)
            {
                // The Airborne clip is parked on frame 0 and paused, and the loop then picks each
                // frame by hand.
                animator.PlayFromFrame(airborneClip, 0);
                animator.Pause();
            }

            try
            {
                // The apex height above the start is always at least half a unit above the
                // target, so the square root in impactTime never sees a negative number.
                float apexHeight = Mathf.Max(
                        1.5f, targetPoint.y - start.y + 0.5f);
                float riseGravity = 80f;
                float verticalSpeed = Mathf.Sqrt(
                        2f * riseGravity * apexHeight);
                // The larger root of start.y + v·t − ½g·t² = target.y, so the time falls on the
                // way down. Example: start.y 0, target.y 2 gives apexHeight 2.5, verticalSpeed
                // √(2·80·2.5) = 20, and impactTime (20 + √(400 − 320)) / 80 ≈ 0.362 s.
                float impactTime = (verticalSpeed
                            + Mathf.Sqrt((verticalSpeed * verticalSpeed)
                                    - (2f * riseGravity * (
                                                   targetPoint.y - start.y)))) / riseGravity;
                float elapsed = 0f;
                Vector2 previous = start;
                while (elapsed < impactTime
                        && target != null && !target.GetIsDead()
                        && generation == combatSceneGeneration
                        && !hero.cState.transitioning)
                {
                    // Clamping to impactTime makes the last step land exactly at the target height
                    // rather than overshooting on a long frame.
                    elapsed = Mathf.Min(
                            impactTime, elapsed
                            + Time.unscaledDeltaTime);
                    Vector2 next = new Vector2(
                            start.x, start.y + verticalSpeed * elapsed
                            - 0.5f * riseGravity * elapsed * elapsed);
                    Vector2 segment = next - previous;
                    RaycastHit2D segmentHit;
                    // The sqrMagnitude check skips the raycast when the step is zero, for example
                    // on a zero delta time, so a zero vector is never normalised. The ray reaches
                    // 0.7 beyond the step, so a wall that close also ends the lunge. On a hit the
                    // hero stays at the previous position.
                    bool wallInPath = segment.sqrMagnitude > 0f
                            && Helper.IsRayHittingNoTriggers(
                                    previous, segment.normalized,
                                    segment.magnitude + 0.7f,
                                    GlideCrestCache.EnvironmentLayerMask,
                                    out segmentHit);
                    if (wallInPath)
                    {
                        break;
                    }

                    // The velocity is cleared, and body and transform are both set, so physics
                    // adds no drift and the transform matches at once.
                    heroBody.linearVelocity = Vector2.zero;
                    heroBody.position = next;
                    hero.transform.position = next;
                    if (airborneClip != null && airborneClip.frames.Length > 0)
                    {
                        // While vertical speed is still positive (before verticalSpeed/riseGravity
                        // seconds), frames 0 to 6 advance at the clip's fps. After the apex,
                        // frames count on from 7 at the same rate, measured from the apex time.
                        int airborneFrame = verticalSpeed
                                - riseGravity * elapsed > 0f
                            ? Mathf.Min(6,
                                    (int)(elapsed * airborneClip.fps))
                            : 7 + (int)((elapsed - verticalSpeed
                                        / riseGravity) * airborneClip.fps);
                        animator.SetFrame(Mathf.Clamp(
                                    airborneFrame,
                                    0,
                                    airborneClip.frames.Length - 1),
                                false);
                    }
                    previous = next;
                    // One step per rendered frame, because elapsed advances by
                    // Time.unscaledDeltaTime.
                    yield return null;
                }
            }
            finally
            {
                // Runs when the loop ends or breaks, restoring the animator's pause flag and the
                // animation lease.
                if (animator != null) animator.Paused = animatorPaused;
                if (hero != null) ReleaseWeaverAnimationControl(lease);
                // Gravity is restored only while still in the same combat generation and not
                // mid-transition; otherwise the saved scale is not written back.
                if (heroBody != null && generation == combatSceneGeneration
                        && !hero.cState.transitioning)
                {
                    heroBody.gravityScale = gravityScale;
                }
            }
        }
    }

    /// <summary>
    /// A corpse emitted by a charged-dash kill receives one launch on its next
    /// physics step; the component then removes itself.
    /// </summary>
    internal sealed class WeaverChargedDashCorpse : MonoBehaviour
    {
        /// <summary>
        /// Sign applied to both the horizontal launch and the spin, taken from the facing passed to
        /// WeaverChargedDashDeath.Arm.
        /// </summary>
        internal float Direction;

        /// <summary>
        /// Runs once: the body is launched only if it is Dynamic, and the component destroys itself
        /// either way, so it never launches twice.
        /// </summary>
        private void FixedUpdate()
        {
            Rigidbody2D body = GetComponent<Rigidbody2D>();
            if (body != null
                && body.bodyType == RigidbodyType2D.Dynamic)
            {
                // The config value scales the launch, with 2.6 used when the entry is null.
                // Example: launch 2.6 with Direction 1 gives velocity (23.4, 41.6) and angular
                // velocity −1080, since the spin factor is capped at 2.
                float launch = WeaverCrestPlugin.DashChargeCorpseLaunch
                    != null
                    ? WeaverCrestPlugin.DashChargeCorpseLaunch.Value
                    : 2.6f;
                // Gravity is raised to at least 1.5 so the launched corpse comes back down.
                body.gravityScale = Mathf.Max(1.5f, body.gravityScale);
                body.linearVelocity = new Vector2(
                    Direction * 9f * launch,
                    16f * launch);
                body.angularVelocity = -Direction * 540f
                    * Mathf.Min(2f, launch);
            }
            Destroy(this);
        }
    }

    /// <summary>
    /// Watches one enemy's death effects for a few seconds and launches the
    /// corpse they emit in the given direction.
    /// </summary>
    internal sealed class WeaverChargedDashDeath : MonoBehaviour
    {
        private EnemyDeathEffects effects;
        private float direction;
        /// <summary>
        /// Absolute unscaled time after which Update gives up waiting for a corpse.
        /// </summary>
        private float expiry;

        /// <summary>
        /// Expects a non-null source, which is dereferenced at once. The watcher lasts 5 s of
        /// unscaled time, so slowed or paused game time does not stretch it.
        /// </summary>
        internal void Arm(EnemyDeathEffects source, float facing)
        {
            effects = source;
            direction = facing;
            expiry = Time.unscaledTime + 5f;
            effects.CorpseEmitted += OnCorpse;
        }

        /// <summary>
        /// Only the first emitted corpse is handled, because Disarm unsubscribes and removes the
        /// watcher straight after. A null corpse still disarms.
        /// </summary>
        private void OnCorpse(GameObject corpse)
        {
            if (corpse != null)
            {
                corpse.AddComponent<WeaverChargedDashCorpse>().Direction
                    = direction;
            }
            Disarm();
        }

        /// <summary>
        /// Stops listening for the corpse and removes this component.
        /// </summary>
        internal void Disarm()
        {
            if (effects != null)
            {
                effects.CorpseEmitted -= OnCorpse;
            }
            // Nulling effects means OnDestroy, which follows Destroy, finds nothing to unsubscribe
            // a second time.
            effects = null;
            Destroy(this);
        }

        private void Update()
        {
            if (Time.unscaledTime >= expiry)
            {
                Disarm();
            }
        }

        /// <summary>
        /// Covers removal by other means, such as the enemy object being destroyed, so the event
        /// never keeps a dead handler.
        /// </summary>
        private void OnDestroy()
        {
            if (effects != null)
            {
                effects.CorpseEmitted -= OnCorpse;
            }
        }
    }

    /// <summary>
    /// A camera shake with a random offset scaled by an amplitude set from
    /// outside; it lasts until it is finished.
    /// </summary>
    internal sealed class WeaverChargeShake : ICameraShake
    {
        /// <summary>
        /// Kept non-negative by the Amplitude setter; GetOffset and Magnitude both read it.
        /// </summary>
        private float amplitude;

        internal float Amplitude
        {
            get { return amplitude; }
            set { amplitude = Mathf.Max(0f, value); }
        }

        /// <summary>
        /// Set only by Finish; IsDone reports it, so the shake runs until Finish is called whatever
        /// the elapsed time.
        /// </summary>
        private bool done;

        internal void Finish()
        {
            done = true;
        }

        public bool CanFinish { get { return true; } }
        public bool PersistThroughScenes { get { return false; } }
        public int FreezeFrames { get { return 0; } }
        public ICameraShakeVibration CameraShakeVibration { get { return null; } }
        public CameraShakeWorldForceIntensities WorldForceOnStart
        {
            get { return default(CameraShakeWorldForceIntensities); }
        }
        public float Magnitude { get { return amplitude; } }
        // Every offset request within a given frame shares the same offset.
        private int offsetFrame = -1;
        private Vector2 offset;
        public Vector2 GetOffset(float elapsedTime)
        {
            if (offsetFrame != Time.frameCount)
            {
                offsetFrame = Time.frameCount;
                // elapsedTime is ignored, so the shake's strength follows only the current
                // Amplitude, within a circle of that radius.
                offset = UnityEngine.Random.insideUnitCircle * amplitude;
            }
            return offset;
        }
        public bool IsDone(float elapsedTime) { return done; }
    }

    internal static class WeaverDashChargePolicy
    {
        internal const float FullChargeSeconds = 0.9f;

        /// <summary>
        /// Grows linearly from 1 to 2 over FullChargeSeconds. Example: 0.45 s gives 1.5, 0.9 s or
        /// more gives 2, and a negative hold gives 1.
        /// </summary>
        internal static float DamageMultiplier(float heldSeconds)
        {
            return 1f + Mathf.Clamp01(heldSeconds / FullChargeSeconds);
        }

        /// <summary>
        /// Only the part of the damage multiplier above 1 scales the bonus. Example: damage 1.5
        /// with bonus 0.4 gives 1.2, and a negative bonus gives 1.
        /// </summary>
        internal static float DistanceMultiplier(
            float damageMultiplier, float fullChargeBonus)
        {
            return 1f + Mathf.Max(0f, fullChargeBonus)
                * Mathf.Clamp01(damageMultiplier - 1f);
        }

        internal static bool IsFullCharge(float damageMultiplier)
        {
            // Counts any multiplier from 1.999 up, which from DamageMultiplier means a hold of
            // about 0.8991 s or more.
            return damageMultiplier >= 1.999f;
        }

        /// <summary>
        /// Example: an extra hold of 0.3 s launches at 1.2 s; a negative extra hold launches at
        /// FullChargeSeconds.
        /// </summary>
        internal static float AutoLaunchSeconds(float fullChargeHold)
        {
            return FullChargeSeconds + Mathf.Max(0f, fullChargeHold);
        }

        internal static bool PloughThroughKill(
            float damageMultiplier, bool dead)
        {
            // Requires a kill and a multiplier above 1.4, which from DamageMultiplier means a hold
            // longer than 0.36 s.
            return dead && damageMultiplier > 1.4f;
        }
    }

    internal static class WeaverDashMotionPolicy
    {
        internal const float AnticFps = 18f;

        // The normal dash clip is never stretched to satisfy a long charge.
        // The first three frames play once; frames 3 to 5 then loop.
        internal static int AnticFrame(float seconds)
        {
            // Example: 0.3 s gives floor(5.4) = 5, which maps to 3 + 2 % 3 = 5; 0.4 s gives 7,
            // which maps to 4. Negative time gives 0.
            int frame = Mathf.Max(0, Mathf.FloorToInt(seconds * AnticFps));
            return frame < 3 ? frame : 3 + ((frame - 3) % 3);
        }

        internal static float EntrySlideDistance { get { return 0.55f; } }

        // The miss slide's distance and duration both grow with power above 1;
        // its speed falls off linearly to zero over that duration.
        internal static float MissSlideDistance(float power)
        {
            // Power 1 or below gives 0.75, and power 2 or above gives 2.1.
            return 0.75f + 1.35f * Mathf.Clamp01(power - 1f);
        }

        /// <summary>
        /// Runs from 0.18 s at power 1 to 0.30 s at power 2 and above.
        /// </summary>
        internal static float MissSlideDuration(float power)
        {
            return 0.18f + 0.12f * Mathf.Clamp01(power - 1f);
        }

        internal static float MissSlideSpeed(float power, float elapsed)
        {
            float duration = MissSlideDuration(power);
            // The starting speed is twice the average so that a linear fall to zero still covers
            // the full distance. Example: power 1 starts at 2 · 0.75 / 0.18 ≈ 8.33 and reaches 0
            // at 0.18 s.
            return 2f * MissSlideDistance(power) / duration
                * Mathf.Clamp01(1f - elapsed / duration);
        }
    }

    /// <summary>
    /// Records an enemy's active PlayMaker machines in a shared static map so IsHeld can report
    /// them as held. Release removes the entries and can move each machine into a recovery state.
    /// </summary>
    internal sealed class WeaverEnemyControlLease
    {
        /// <summary>
        /// Shared by all leases. A machine maps to the most recent lease that captured it, because
        /// the constructor overwrites any earlier entry.
        /// </summary>
        private static readonly Dictionary<PlayMakerFSM, WeaverEnemyControlLease>
            Held = new Dictionary<PlayMakerFSM, WeaverEnemyControlLease>();

        private readonly HealthManager target;
        private readonly List<PlayMakerFSM> machines = new List<PlayMakerFSM>();
        private bool released;

        private WeaverEnemyControlLease(HealthManager enemy, GameObject root)
        {
            target = enemy;
            // The search includes inactive children, but only machines that are active and enabled
            // are recorded.
            foreach (PlayMakerFSM machine in root.GetComponentsInChildren<PlayMakerFSM>(true))
            {
                if (machine != null && machine.isActiveAndEnabled)
                {
                    machines.Add(machine);
                    Held[machine] = this;
                }
            }
        }

        /// <summary>
        /// Returns null for a null enemy or root and for blacklisted enemies, so callers must
        /// handle a missing lease.
        /// </summary>
        internal static WeaverEnemyControlLease Capture(
            HealthManager enemy, GameObject root)
        {
            if (enemy == null || root == null
                || WeaverCombat.IsExecutionBlacklisted(enemy))
            {
                return null;
            }
            return new WeaverEnemyControlLease(enemy, root);
        }

        /// <summary>
        /// Drops entries whose machine is gone or whose lease no longer holds a living target, so a
        /// new frame of control starts from the leases still in force.
        /// </summary>
        internal static void BeginControlFrame()
        {
            // Keys are gathered first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws.
            List<PlayMakerFSM> stale = new List<PlayMakerFSM>();
            foreach (KeyValuePair<PlayMakerFSM, WeaverEnemyControlLease> entry in Held)
            {
                if (entry.Key == null || entry.Value.released || entry.Value.target == null
                    || entry.Value.target.GetIsDead())
                {
                    stale.Add(entry.Key);
                }
            }
            foreach (PlayMakerFSM machine in stale)
            {
                Held.Remove(machine);
            }
        }

        /// <summary>
        /// Makes the same liveness checks as BeginControlFrame, so the answer is correct even
        /// before stale entries are pruned.
        /// </summary>
        internal static bool IsHeld(PlayMakerFSM machine)
        {
            WeaverEnemyControlLease lease;
            return machine != null && Held.TryGetValue(machine, out lease)
                && !lease.released && lease.target != null
                && !lease.target.GetIsDead();
        }

        /// <summary>
        /// Safe to call more than once, since the released flag makes later calls return at once.
        /// With recover false, machines are only unregistered.
        /// </summary>
        internal void Release(bool recover)
        {
            if (released)
            {
                return;
            }
            released = true;
            foreach (PlayMakerFSM machine in machines)
            {
                WeaverEnemyControlLease lease;
                // The same machine may be captured again by a later lease.
                // Only a machine this lease still holds is cleared and recovered.
                if (!Held.TryGetValue(machine, out lease) || !ReferenceEquals(lease, this))
                {
                    continue;
                }
                // The entry is removed before the null check, so a destroyed machine does not stay
                // in the map.
                Held.Remove(machine);
                if (machine == null)
                {
                    continue;
                }
                // Recovery needs a living target, an active machine and a loaded scene; otherwise
                // the machine is unregistered but its state is left as is.
                if (recover && target != null && !target.GetIsDead()
                        && machine.isActiveAndEnabled
                        && target.gameObject.scene.isLoaded)
                {
                    // A throwing SetState is logged, and the loop goes on to the remaining
                    // machines.
                    try
                    {
                        string state = FindRecoveryState(machine);
                        if (state != null)
                        {
                            machine.SetState(state);
                            WeaverCrestPlugin.ModLog.LogInfo(
                                    "Captured enemy recovery: '" + target.name
                                    + "'/" + machine.FsmName + " -> " + state + ".");
                        }
                    }
                    catch (System.Exception exception)
                    {
                        WeaverCrestPlugin.ModLog.LogWarning(
                                "Captured enemy recovery failed: "
                                + exception.Message);
                    }
                }
            }
            // The machines are cleared after the loop, so a lease holds no machines once released.
            machines.Clear();
        }

        /// <summary>
        /// Returns a state name to jump to, or null to leave the machine in its current state.
        /// </summary>
        private static string FindRecoveryState(PlayMakerFSM machine)
        {
            // An ownership lock may release while a phase, transformation or
            // boss intro is already underway.  Preserve that machine's own exit.
            if (IsPhaseState(machine.ActiveStateName))
            {
                return null;
            }
            // Do not revive a machine whose active state has no transition outlet.
            if (machine.Fsm.ActiveState != null
                && (machine.Fsm.ActiveState.Transitions == null
                    || machine.Fsm.ActiveState.Transitions.Length == 0))
            {
                return null;
            }
            // Searched in this order, so the first name that exists in the FSM wins.
            string[] stunRecoveryNames = new string[]
            {
                "Stun Recover", "Stun End", "Recover"
            };
            string active = machine.ActiveStateName ?? string.Empty;
            // Case-insensitive substring match; for example an active state named "Air Stagger"
            // enters the stun branch.
            if (active.IndexOf("Stun", StringComparison.OrdinalIgnoreCase) >= 0
                    || active.IndexOf("Stagger", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                foreach (string candidate in stunRecoveryNames)
                {
                    foreach (HutongGames.PlayMaker.FsmState state in machine.Fsm.States)
                    {
                        if (state != null && state.Name == candidate)
                        {
                            return candidate;
                        }
                    }
                }
            }
            // Prefer a stun exit while stunned; otherwise fall back to an idle
            // or resting state.
            string[] names = new string[]
            {
                "Idle", "Idle 1", "Idle P1", "Rest", "Stand", "Stun Recover"
            };
            foreach (string candidate in names)
            {
                foreach (HutongGames.PlayMaker.FsmState state in machine.Fsm.States)
                {
                    if (state != null && state.Name == candidate)
                    {
                        return candidate;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Case-insensitive substring test. Example: "Boss Intro" and "Phase 2" match, "Idle" does
        /// not, and null or empty is false.
        /// </summary>
        internal static bool IsPhaseState(string state)
        {
            if (string.IsNullOrEmpty(state))
            {
                return false;
            }
            string[] markers = { "Death", "Die", "Intro", "Dormant",
                "Phase", "Shift", "Transform" };
            foreach (string marker in markers)
            {
                if (state.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// An NPC control used only to show dialogue: it disables the base class's
    /// automatic end, end action, player movement, lifecycle behaviour and
    /// interaction.
    /// </summary>
    internal sealed class WeaverFinalDialogueSpeaker : NPCControlBase
    {
        public override bool AutoEnd { get { return false; } }

        protected override bool AutoCallEndAction { get { return false; } }

        protected override bool AllowMovePlayer { get { return false; } }

        protected override void Awake()
        {
        }

        protected override void Start()
        {
        }

        protected override void OnEnable()
        {
        }

        protected override void OnDisable()
        {
        }

        public override void Interact()
        {
        }
    }

    /// <summary>
    /// Reads which FSM is running an action through PlayMaker's own execution
    /// stack.  Entries an exception left on the stack are sampled as a baseline
    /// depth and ignored, so the current owner is only read above that depth.
    /// </summary>
    internal static class WeaverFsmExecution
    {
        /// <summary>
        /// The stack depth counted as leftover; only entries above it are read as a real executing
        /// owner.
        /// </summary>
        private static int leakedDepth;
        /// <summary>
        /// Limits the leak warning to its first occurrence.
        /// </summary>
        private static bool loggedLeak;

        /// <summary>
        /// Call once per frame, after every action has completed, to record what
        /// an exception left behind.
        /// </summary>
        internal static void SampleBaseline()
        {
            int count = FsmExecutionStack.StackCount;
            // The baseline follows the count both up and down, so it drops back once leaked
            // entries are popped.
            if (count != leakedDepth)
            {
                if (count > 0 && !loggedLeak)
                {
                    loggedLeak = true;
                    WeaverCrestPlugin.ModLog.LogWarning(
                            "PlayMaker execution stack holds " + count
                            + " leaked entr" + (count == 1 ? "y" : "ies")
                            + " (an FSM action threw); faction ownership ignores them.");
                }
                leakedDepth = count;
            }
        }

        /// <summary>
        /// The game object of the innermost FSM executing an action, or null when
        /// no one action is in progress.
        /// </summary>
        internal static GameObject CurrentOwner()
        {
            // Example: with a baseline of 1, a stack count of 1 means nothing real is executing,
            // while a count of 2 means the top entry is a live action.
            if (FsmExecutionStack.StackCount <= leakedDepth)
            {
                return null;
            }
            Fsm executing = FsmExecutionStack.ExecutingFsm;
            if (executing == null)
            {
                return null;
            }
            PlayMakerFSM component = executing.FsmComponent;
            // Uses the FSM component's object when there is one, and otherwise the object the Fsm
            // itself reports.
            return component != null ? component.gameObject : executing.GameObject;
        }
    }

    internal static class WeaverAttackGeometry
    {
        /// <summary>
        /// Returns 65 points, from index 0 near the right edge to index 64 on the left; index 32
        /// falls at −π/2, the bottom (0, −r). Example: radius 1 gives endAngle ≈ −0.080 rad, so the
        /// ends sit near (±0.997, −0.08). The 0.9 cap in Asin applies once the radius is at or
        /// below about 0.089.
        /// </summary>
        internal static Vector2[] LowerBounceCap(float radius)
        {
            // Points along the lower arc of a circle of the given radius, from
            // just below its right edge round to the mirrored point on the left.
            float endAngle = -(float)Math.Asin(Math.Min(0.08f / radius, 0.9f));
            float startAngle = -Mathf.PI - endAngle;
            Vector2[] points = new Vector2[64 + 1];
            for (int index = 0; index <= 64; index++)
            {
                float angle = endAngle
                    + (startAngle - endAngle) * index / 64f;
                points[index] = new Vector2(
                    radius * (float)Math.Cos(angle),
                    radius * (float)Math.Sin(angle));
            }
            return points;
        }

        internal static void TuneDownDive(
            ref Vector2 centre, ref Vector2 size, ref float angle,
            float facing, float offsetX, float offsetY,
            float scale, float stretchX, float stretchY, float rotation)
        {
            // facing should be ±1: the X offset and the rotation are mirrored by it, while Y and
            // size are not. Example: facing −1 with offsetX 0.5 moves the centre 0.5 left.
            centre += new Vector2(offsetX * facing, offsetY);
            // The uniform scale is applied together with the per-axis stretch; for example size
            // (2, 1), scale 1.5 and stretch (1, 2) give (3, 3).
            size = new Vector2(size.x * scale * stretchX,
                size.y * scale * stretchY);
            angle += rotation * facing;
        }
    }

    /// <summary>
    /// Mod-owned 2D queries. Each query is also passed to the attack debug view.
    /// </summary>
    internal static class WeaverAttackQueries
    {
        /// <summary>
        /// Each query draws its shape through WeaverAttackDebug before running the matching
        /// Physics2D call with the same arguments. The label defaults to the calling member's name
        /// through CallerMemberName.
        /// </summary>
        internal static Collider2D[] OverlapBoxAll(
            Vector2 point, Vector2 size, float angle,
            int layerMask = Physics2D.DefaultRaycastLayers,
            float minDepth = float.NegativeInfinity,
            float maxDepth = float.PositiveInfinity,
            [System.Runtime.CompilerServices.CallerMemberName] string label = "")
        {
            WeaverAttackDebug.Box(point, size, angle, label);
            return Physics2D.OverlapBoxAll(point, size, angle, layerMask, minDepth, maxDepth);
        }

        internal static Collider2D[] OverlapCircleAll(
            Vector2 point, float radius,
            int layerMask = Physics2D.DefaultRaycastLayers,
            float minDepth = float.NegativeInfinity,
            float maxDepth = float.PositiveInfinity,
            [System.Runtime.CompilerServices.CallerMemberName] string label = "")
        {
            WeaverAttackDebug.Circle(point, radius, label);
            return Physics2D.OverlapCircleAll(point, radius, layerMask, minDepth, maxDepth);
        }

        internal static RaycastHit2D[] CircleCastAll(
            Vector2 origin, float radius, Vector2 direction,
            float distance = float.PositiveInfinity,
            int layerMask = Physics2D.DefaultRaycastLayers,
            float minDepth = float.NegativeInfinity,
            float maxDepth = float.PositiveInfinity,
            [System.Runtime.CompilerServices.CallerMemberName] string label = "")
        {
            WeaverAttackDebug.CircleSweep(origin, radius, direction, distance, label);
            return Physics2D.CircleCastAll(origin, radius, direction, distance, layerMask, minDepth, maxDepth);
        }

        /// <summary>
        /// True while the target's object still exists, is alive and belongs to the active scene;
        /// a missing, destroyed or dead target, or one left behind in another scene, is not found.
        /// </summary>
        internal static bool IsAliveInActiveScene(HealthManager target)
        {
            return target != null && !target.GetIsDead() &&
                   target.gameObject.scene.handle == SceneManager.GetActiveScene().handle;
        }
    }
    /// <summary>
    /// Maps a Weaver-authored attack hazard instance to the enemy which owns it.
    /// The spawned HitInstance data remains authoritative; this registry is only
    /// a source disambiguator for scene-global enemy projectiles/traps.
    /// </summary>
    internal static class WeaverAttackSourceRegistry
    {
        /// <summary>
        /// Keeps the spawned object and its scene handle, so a cached instance ID can be checked
        /// against them before it is trusted.
        /// </summary>
        private sealed class SourceRecord
        {
            internal GameObject AttackRoot;
            internal HealthManager Owner;
            internal int SceneHandle;
        }

        /// <summary>
        /// Keyed by the spawned object's instance ID.
        /// </summary>
        private static readonly Dictionary<int, SourceRecord> Sources =
            new Dictionary<int, SourceRecord>();

        /// <summary>
        /// Records nothing for null arguments, for an owner that is dead or charmed, or when no
        /// owner can be found. Registering the same spawned object again replaces its record.
        /// </summary>
        internal static void Register(GameObject authoredOwner, GameObject spawned)
        {
            if (authoredOwner == null || spawned == null) return;
            HealthManager owner = authoredOwner.GetComponentInParent<HealthManager>();
            if (owner == null)
            {
                // Without a HealthManager in its parents, fall back to the
                // owner already registered for the authored object or a parent.
                owner = ResolveOwner(authoredOwner);
            }
            if (owner == null || owner.GetIsDead() || WeaverNeedolinCharm.IsCharmed(owner))
            {
                return;
            }
            Sources[spawned.GetInstanceID()] = new SourceRecord
            {
                AttackRoot = spawned,
                Owner = owner,
                SceneHandle = spawned.scene.handle
            };
        }

        /// <summary>
        /// Walks from the attack object up through its parents and returns the first owner whose
        /// record is still valid. A record whose object does not match, whose owner is dead or
        /// missing, or whose scene changed is removed, and the walk goes on upward.
        /// </summary>
        internal static HealthManager ResolveOwner(GameObject attackObject)
        {
            for (Transform current = attackObject == null
                    ? null : attackObject.transform;
                    current != null; current = current.parent)
            {
                if (!Sources.TryGetValue(current.gameObject.GetInstanceID(), out SourceRecord record))
                {
                    continue;
                }
                if (record.AttackRoot == current.gameObject
                    && record.Owner != null && !record.Owner.GetIsDead()
                    && record.AttackRoot.scene.IsValid()
                    && record.AttackRoot.scene.handle == record.SceneHandle)
                {
                    return record.Owner;
                }
                Sources.Remove(current.gameObject.GetInstanceID());
            }
            return null;
        }

        /// <summary>
        /// Empties the registry, so every owner must be registered again.
        /// </summary>
        internal static void Clear()
        {
            Sources.Clear();
        }
    }

    /// <summary>
    /// Harmony patch: the Prefix stores hp before the hit in __state, and the Postfix compares it
    /// afterwards. Generic action value is awarded only for hero damage that lowered hp with a
    /// DamageEnemy response, when the hit has no defined action value damage.
    /// </summary>
    [HarmonyPatch(typeof(HealthManager), "Hit", new Type[] { typeof(HitInstance) })]
    internal static class WeaverActionValueDamagePatch
    {
        static void Prefix(HealthManager __instance, out int __state)
        {
            __state = __instance.hp;
        }

        static void Postfix(HealthManager __instance, int __state, HitInstance hitInstance,
                            IHitResponder.HitResponse __result)
        {
            // Example: hp 50 before and 42 after, from hero damage answered with DamageEnemy,
            // passes all three checks.
            if (!hitInstance.IsHeroDamage || __instance.hp >= __state
                    || (IHitResponder.Response)__result != IHitResponder.Response.DamageEnemy)
            {
                return;
            }
            WeaverCombat weaver = WeaverCombat.For(HeroController.instance);
            if (weaver != null && !weaver.HasDefinedActionValueDamage(hitInstance))
            {
                weaver.AwardGenericActionValue();
            }
        }
    }

    /// <summary>
    /// The same award for extra damage carrying a HitInstance, which also requires hp above 0
    /// before the call.
    /// </summary>
    [HarmonyPatch(typeof(HealthManager), "ApplyExtraDamage", new Type[] { typeof(HitInstance) })]
    internal static class WeaverActionValueExtraHitPatch
    {
        static void Prefix(HealthManager __instance, out int __state)
        {
            __state = __instance.hp;
        }

        static void Postfix(HealthManager __instance, int __state, HitInstance hitInstance)
        {
            if (__state <= 0 || __instance.hp >= __state
                    || !hitInstance.IsHeroDamage)
            {
                return;
            }
            WeaverCombat weaver = WeaverCombat.For(HeroController.instance);
            if (weaver != null && !weaver.HasDefinedActionValueDamage(hitInstance))
            {
                weaver.AwardGenericActionValue();
            }
        }
    }

    /// <summary>
    /// The int overload has no HitInstance, so hero damage and defined action values cannot be
    /// checked. Charmed enemies are skipped instead, along with calls where hp was already 0 or did
    /// not drop.
    /// </summary>
    [HarmonyPatch(typeof(HealthManager), "ApplyExtraDamage", new Type[] { typeof(int) })]
    internal static class WeaverActionValueExtraDamagePatch
    {
        static void Prefix(HealthManager __instance, out int __state)
        {
            __state = __instance.hp;
        }

        static void Postfix(HealthManager __instance, int __state)
        {
            if (__state <= 0 || __instance.hp >= __state
                    || WeaverNeedolinCharm.IsCharmed(__instance))
            {
                return;
            }
            WeaverCombat weaver = WeaverCombat.For(HeroController.instance);
            if (weaver != null)
            {
                weaver.AwardGenericActionValue();
            }
        }
    }

    /// <summary>
    /// The postfix can only turn an allowed dash into a refused one; a dash already refused stays
    /// refused.
    /// </summary>
    [HarmonyPatch(typeof(HeroController), "CanDash")]
    internal static class HeroControllerAirSpinLungeCanDashPatch
    {
        static void Postfix(HeroController __instance, ref bool __result)
        {
            if (!__result) return;
            WeaverCombat weaver = WeaverCombat.For(__instance);
            if (weaver != null && weaver.ShouldBlockDashForAirSpinLunge())
            {
                __result = false;
            }
        }
    }
}

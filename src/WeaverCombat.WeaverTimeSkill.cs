/*
 * Runs the Weaver time skill from commit to confirmed hit, plays its counter-hit presentation, and
 * declares much of the per-instance state that WeaverCombat's other moves share.
 * CommitWeaverTimeSkill opens a cast during link time and parks weaverTimeSkillGeneration at -2.
 * BindWeaverTimeSkill attaches the cast's generation number. ConfirmWeaverTimeSkillHit then
 * accepts only a hit carrying that number: it stuns the target, starts the cooldown and ends link
 * time. PlayWeaverCounterHitFeedback sends a hit to the target's hit-effect receiver rather than
 * through its HealthManager, and AlignWeaverCounterHeight is a coroutine that lifts a grounded
 * hero toward the target's height.
 */
namespace WeaverCrestMod
{
    using System.Collections;
    using System.Collections.Generic;
    using HutongGames.PlayMaker;
    using UnityEngine;

    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// Holds -1 when no cast is pending or bound, -2 between CommitWeaverTimeSkill and a bind,
        /// and a non-negative generation once bound. ConfirmWeaverTimeSkillHit compares incoming
        /// hits against it and resets it to -1.
        /// </summary>
        private int weaverTimeSkillGeneration = -1;

        // Mirrors Hornet's sub-lethal NailDamage reaction, but keeps Weaver in her current attack instead of
        // triggering Hornet's Lace animation or converting the enemy into a lethal death hit.
        private void PlayWeaverCounterHitFeedback(HealthManager target, int damage)
        {
            // DamageDealt is floored at 1, so a damage of 0 or -3 is sent as 1. Direction is 0
            // degrees when facing right and 180 when facing left, and SilkGeneration None keeps
            // this feedback hit from generating silk.
            var hit = new HitInstance
            {
                Source = this.hero.gameObject,
                AttackType = AttackTypes.Nail,
                DamageDealt = Mathf.Max(1, damage),
                Direction = this.hero.cState.facingRight ? 0f : 180f,
                Multiplier = 1f,
                HitEffectsType = default(EnemyHitEffectsProfile.EffectsTypes),
                IsHeroDamage = true,
                IsNailTag = true,
                ForceNotWeakHit = true,
                SilkGeneration = HitSilkGeneration.None
            };

            // The receiver is looked up on the target first, then among its children including
            // inactive ones. If neither has one, no hit effect plays, but the slash impact below
            // is still spawned.
            var receiver = target.GetComponent<IHitEffectReciever>();
            if (receiver == null)
            {
                receiver = target.GetComponentInChildren<IHitEffectReciever>(true);
            }

            if (receiver != null)
            {
                receiver.ReceiveHitEffect(hit);
            }

            this.SpawnWeaverCounterSlashImpact(target);
        }

        /// <summary>
        /// Returns silently when the prefab source, the hero, the prefab for this target or the
        /// spawned object is missing, so a failed lookup only loses the visual.
        /// </summary>
        private void SpawnWeaverCounterSlashImpact(HealthManager target)
        {
            if (WeaverSlashImpactPrefab == null || this.hero == null)
            {
                return;
            }

            // The prefab is obtained per target through WeaverSlashImpactPrefab, and anything that
            // is not a GameObject counts as absent.
            var prefab = WeaverSlashImpactPrefab.GetValue(target) as GameObject;
            if (prefab == null)
            {
                return;
            }

            // The impact sits at the midpoint of hero and target, shifted by the target's
            // EffectOrigin. For example, a hero at x 0 and a target at x 4 give x 2 plus that
            // offset.
            var position = (this.hero.transform.position + target.transform.position) * 0.5f
                + target.EffectOrigin;
            var impact = prefab.Spawn(position, Quaternion.identity);
            if (impact == null)
            {
                return;
            }

            // The integer overload of Random.Range excludes its upper bound, so the tilt is 340 to
            // 379 degrees, about 20 degrees either side of level. The sign of the x scale mirrors
            // the effect to match the hero's facing.
            impact.transform.SetRotation2D((float)UnityEngine.Random.Range(340, 380));
            impact.transform.localScale = new Vector3(
                this.hero.cState.facingRight ? 1.7f : -1.7f,
                1.7f,
                1.7f);
        }

        /// <summary>
        /// Coroutine that eases the hero upward over 0.12 seconds. Each exit check can stop it
        /// early, leaving the hero wherever the interpolation had reached.
        /// </summary>
        private IEnumerator AlignWeaverCounterHeight(HealthManager target)
        {
            /* Only nudge an actually grounded hero by a small bounded amount and reject any result that
             * would escape the source platform or enter another collider. */
            if (this.hero == null || target == null || !this.hero.cState.onGround || this.hero.rb2d == null)
            {
                yield break;
            }

            // The aim is 0.35 units above the target's pivot. When that point is not above the
            // hero, nothing moves.
            float desiredY = target.transform.position.y + 0.35f;
            if (desiredY <= this.hero.transform.position.y)
            {
                yield break;
            }

            var startPosition = this.hero.transform.position;
            // The lift is capped at 1.8 units. A hero at y 0 and a target at y 3 give a desired y
            // of 3.35, which is clamped to a destination of y 1.8. TryResolveSafeWarpPosition may
            // replace the destination, and a false result aborts before anything moves.
            float heightOffset = Mathf.Min(1.8f, Mathf.Max(0f, desiredY - startPosition.y));
            var destination = new Vector3(startPosition.x, startPosition.y + heightOffset, startPosition.z);
            if (!this.TryResolveSafeWarpPosition(destination, out destination))
            {
                yield break;
            }

            float duration = 0.12f;
            float elapsed = 0f;

            // The loop stops as soon as the hero leaves the ground or loses its rigidbody, so a
            // jump mid-lift cancels the rest.
            while (elapsed < duration
                && this.hero != null
                && this.hero.cState.onGround
                && this.hero.rb2d != null)
            {
                // Scaled Time.deltaTime is used here, so a reduced time scale stretches the lift
                // beyond 0.12 real seconds. SmoothStep eases the motion in and out, and vertical
                // velocity is zeroed each frame so physics does not pull against the interpolated
                // position.
                elapsed += Time.deltaTime;
                float progress = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
                var position = Vector3.Lerp(startPosition, destination, progress);
                this.hero.transform.position = position;
                if (this.hero.rb2d != null)
                {
                    this.hero.rb2d.velocity = new Vector2(this.hero.rb2d.velocity.x, 0f);
                }
                yield return null;
            }

            // The destination is resolved again after the tween, since the surroundings may have
            // changed over those frames. Only if it still resolves does the hero snap there, with
            // any upward velocity removed.
            if (this.hero == null
                || !this.hero.cState.onGround
                || this.hero.rb2d == null
                || !this.TryResolveSafeWarpPosition(destination, out destination))
            {
                yield break;
            }

            this.hero.transform.position = destination;
            this.hero.rb2d.velocity = new Vector2(this.hero.rb2d.velocity.x, Mathf.Min(0f, this.hero.rb2d.velocity.y));
        }

        /// <summary>
        /// Starts only while link time is active and neither a rush nor an execution is running.
        /// Because linkRushStarted is set here, a second call in the same link window returns
        /// early.
        /// </summary>
        internal void CommitWeaverTimeSkill()
        {
            if (!this.linkTimeActive || this.linkRushStarted || this.executionActive)
            {
                return;
            }

            this.EnterHeroLogicFrame();
            this.weaverTimeSkillCasting = true;
            this.weaverTimeSkillHitConfirmed = false;
            // The deadline is measured in unscaled time, six seconds from the commit, so slowed
            // time scale does not stretch it.
            this.weaverTimeSkillDeadline = Time.unscaledTime + 6f;
            this.weaverTimeSkillFinishedAt = 0f;
            this.linkRushStarted = true;
            this.linkAwaitingLanding = false;
            this.linkAttackBuffered = false;
            this.weaverTimeSkillCommitFrame = Time.frameCount;
            // -2 marks a committed cast that is waiting for BindWeaverTimeSkill to attach its
            // generation.
            this.weaverTimeSkillGeneration = -2;
        }

        /// <summary>
        /// Acts only when a generation is pending (-2) or already bound (non-negative); the idle -1
        /// ignores the call. While casting, a pending cast binds, and a bound value is overwritten
        /// by another bind in the commit frame. A pending bind that arrives when casting is no
        /// longer set drops back to -1.
        /// </summary>
        internal void BindWeaverTimeSkill(int generation)
        {
            if (this.weaverTimeSkillGeneration != -2
                && this.weaverTimeSkillGeneration < 0)
            {
                return;
            }

            if (this.weaverTimeSkillCasting
                && (this.weaverTimeSkillGeneration == -2
                    || Time.frameCount == this.weaverTimeSkillCommitFrame))
            {
                this.weaverTimeSkillGeneration = generation;
            }
            else if (this.weaverTimeSkillGeneration == -2)
            {
                this.weaverTimeSkillGeneration = -1;
            }
        }

        /// <summary>
        /// A hit is accepted only when its generation equals the bound one. Resetting the field to
        /// -1 first means a second hit from the same cast is ignored.
        /// </summary>
        internal void ConfirmWeaverTimeSkillHit(int generation, HealthManager target)
        {
            if (generation != this.weaverTimeSkillGeneration || target == null)
            {
                return;
            }

            this.weaverTimeSkillGeneration = -1;
            this.weaverTimeSkillHitConfirmed = true;
            this.StartWeaverTimeCooldown();
            // Stun is applied twice at float.MaxValue unless the target is dead or
            // execution-blacklisted. It is also skipped for a flying target hit by the brutal
            // smash cast of this same generation. The cooldown and the end of link time happen in
            // every accepted case.
            if (!target.GetIsDead() && !IsExecutionBlacklisted(target)
                && (generation != this.brutalSmashCastGeneration || !this.IsBrutalSmashFlyingTarget(target)))
            {
                target.ApplyStunDamage(float.MaxValue);
                target.ApplyStunDamage(float.MaxValue);
            }
            this.EndLinkTime();
        }

        /// <summary>
        /// Air spin state: a last-air-dash time, per-integer-key next-hit times and hit counts, and
        /// sets of charge hits, scene interactions and bounce responders.
        /// </summary>
        private int airSpinAnimationControlVersion = -1;
        private float airSpinAirborneSince = -1f;
        private bool airSpinWasGrounded = true;
        private readonly Dictionary<int, float> airSpinNextTargetHitTimes = new Dictionary<int, float>();
        private readonly HashSet<int> airSpinChargeHitIndices = new HashSet<int>();
        private readonly Dictionary<int, int> airSpinTargetHitCounts = new Dictionary<int, int>();
        private readonly HashSet<int> airSpinSceneInteractions = new HashSet<int>();
        private readonly HashSet<int> airSpinBounceResponders = new HashSet<int>();
        private float airSpinLungeDirection = 1f;
        private bool airSpinHoverAvailable = true;
        private float airSpinLastAirDashTime = -10f;

        /// <summary>
        /// Lists owned by the all-out presentation, with a set of animation leases and a version
        /// for the native animation lease.
        /// </summary>
        private readonly List<GameObject> allOutPresentationRoots = new List<GameObject>();
        private readonly List<UnityEngine.Object> allOutPresentationAssets = new List<UnityEngine.Object>();
        private readonly HashSet<int> animationLeases = new HashSet<int>();
        private int animationLeaseNativeVersion = -1;
        private int weaverBackstepSceneHandle = -1;
        private int weaverBackstepConsumedDashFrame = -1;
        /// <summary>
        /// The backstep pairs each hero renderer it records with a stored flag, alongside the scene
        /// handle and the consumed dash frame it tracks.
        /// </summary>
        private readonly Dictionary<Renderer, bool> weaverBackstepHiddenHeroRenderers = new Dictionary<Renderer, bool>();

        private int blinkAnimationControlVersion = -1;
        private readonly List<BlinkDecoyHold> blinkDecoyHolds = new List<BlinkDecoyHold>();

        private int brutalSmashLastAimMarkerMode = -1;
        /// <summary>
        /// Many fields named as animation control versions start at -1 here, as does each scene
        /// handle.
        /// </summary>
        private int brutalSmashAnimationControlVersion = -1;
        private readonly HashSet<int> chargedWhipMainHitTargets = new HashSet<int>();
        private readonly HashSet<int> chargedWhipSceneHitTargets = new HashSet<int>();
        private readonly List<ChargedWhipSatellite> chargedWhipSatellites = new List<ChargedWhipSatellite>();

        private int cocoonCastAnimationVersion = -1;
        private readonly List<SpriteRenderer> cocoonRuneRenderers = new List<SpriteRenderer>();
        private readonly List<float> cocoonRuneBaseAlphas = new List<float>();
        private readonly List<CocoonStrand> cocoonStrands = new List<CocoonStrand>();
        private readonly Dictionary<int, float> cocoonContactCooldowns = new Dictionary<int, float>();
        private readonly List<CocoonImpulse> cocoonImpulses = new List<CocoonImpulse>();
        private readonly HashSet<int> cocoonNeutralisedProjectiles = new HashSet<int>();

        /// <summary>
        /// One move controller is created with the component and kept for its whole lifetime, since
        /// the field is readonly.
        /// </summary>
        private readonly WeaverMoveController moveController = new WeaverMoveController();

        private int normalBodyAnimationControlVersion = -1;

        private int counterGuardAnimationControlVersion = -1;
        private readonly List<GameObject> counterThrustSlashEffects = new List<GameObject>();
        private readonly List<CounterRiposteCatch> counterRiposteCatches = new List<CounterRiposteCatch>();

        /// <summary>
        /// The cross slash zone radius defaults to 5.6 and, unlike most neighbouring values, is not
        /// readonly.
        /// </summary>
        private float crossSlashZoneRadius = 5.6f;
        private int crossSlashAnimationControlVersion = -1;
        private readonly List<CollisionIgnoreState> crossSlashIgnoredHazards = new List<CollisionIgnoreState>();
        private readonly HashSet<long> crossSlashIgnoredHazardKeys = new HashSet<long>();
        private readonly List<CrossSlashVictim> crossSlashVictims = new List<CrossSlashVictim>();
        private readonly List<SprintExitDanger> sprintExitDangers = new List<SprintExitDanger>();

        private int sprintExecAnimVersion = -1;
        private readonly List<GameObject> sprintMotionBlurObjects = new List<GameObject>();

        private int dashCollisionResumeFrame = -1;
        private int dashCollisionSceneHandle = -1;
        private float dashCollisionChargeMultiplier = 1f;
        private readonly HashSet<int> dashCollisionHitEnemies = new HashSet<int>();
        private readonly HashSet<int> dashCollisionSceneInteractions = new HashSet<int>();

        private int downDiveAnimControlVersion = -1;
        /// <summary>
        /// Contact-damage, collision-ignore, slash-damage and realtime-animator records each pair a
        /// game object or component with saved state.
        /// </summary>
        private readonly List<DamageHeroState> disabledContactDamage = new List<DamageHeroState>();
        private readonly List<CollisionIgnoreState> ignoredCollisions = new List<CollisionIgnoreState>();
        private readonly Dictionary<DamageEnemies, bool> disabledSlashDamage = new Dictionary<DamageEnemies, bool>();
        private readonly Dictionary<tk2dSpriteAnimator, bool> realtimeSlashAnimators = new Dictionary<tk2dSpriteAnimator, bool>();

        /// <summary>
        /// State for the finisher and final stage: hidden renderers, owned resources, dialogue
        /// groups, paused animators, saved renderer, particle and animator states, and the overlay
        /// and silhouette colours.
        /// </summary>
        private int finisherAnimationControlVersion = -1;
        private readonly List<Renderer> allOutHiddenEnemyRenderers = new List<Renderer>();
        private readonly List<UnityEngine.Object> deltaruneOwnedResources = new List<UnityEngine.Object>();
        private readonly List<FinalDialogueRenderer> finalDialogueRenderers = new List<FinalDialogueRenderer>();
        private readonly List<FinalDialogueGroup> finalDialogueGroups = new List<FinalDialogueGroup>();
        private int finalOpeningAnimationControlVersion = -1;
        private readonly List<tk2dSpriteAnimator> finalOpeningPausedAnimators = new List<tk2dSpriteAnimator>();
        private readonly List<FinalRendererState> finalRendererStates = new List<FinalRendererState>();
        private readonly HashSet<GameObject> finalHitEffectRoots = new HashSet<GameObject>();
        private readonly HashSet<int> finalKnownActiveRendererIds = new HashSet<int>();
        private readonly Dictionary<int, Vector3> finalKnownRendererPositions = new Dictionary<int, Vector3>();
        private readonly List<FinalParticleState> finalParticleStates = new List<FinalParticleState>();
        private readonly List<FinalAnimatorState> finalAnimatorStates = new List<FinalAnimatorState>();
        private readonly List<GameObject> finalOwnedEffectRoots = new List<GameObject>();
        private readonly HashSet<int> finalStoredRendererIds = new HashSet<int>();
        private readonly HashSet<int> finalHiddenHeroEffectRendererIds = new HashSet<int>();
        private readonly HashSet<int> finalHeroBodyRendererIds = new HashSet<int>();
        private Color finalStageOverlayColor = Color.black;
        private Color finalStageSilhouetteColor = Color.white;
        private readonly List<tk2dSpriteAnimationClip> finalBossStunClips = new List<tk2dSpriteAnimationClip>();
        /// <summary>
        /// Per-skill cast generations. ConfirmWeaverTimeSkillHit compares brutalSmashCastGeneration
        /// with the confirmed generation to spare flying brutal-smash targets from the stun.
        /// </summary>
        private int crossSlashCastGeneration = -1;
        private int phantomDiveCastGeneration = -1;
        private int brutalSmashCastGeneration = -1;
        private int cocoonCastGeneration = -1;

        private int heartGrabAnimationControlVersion = -1;
        private int heartGrabScene = -1;

        private float linkPhysicsAppliedRate = 0.35f;

        private int normalAttackAdvanceSceneHandle = -1;

        /// <summary>
        /// One-hit counter state mirrors the backstep layout: renderers with stored flags, slash
        /// effect objects, a travel direction defaulting to 1, and scene generation and handle
        /// values starting at -1.
        /// </summary>
        private readonly Dictionary<Renderer, bool> oneHitCounterHiddenHeroRenderers = new Dictionary<Renderer, bool>();
        private readonly List<GameObject> oneHitCounterSlashEffects = new List<GameObject>();
        private int oneHitCounterAnimationControlVersion = -1;
        private float oneHitCounterTravelDirection = 1f;
        private int oneHitCounterSceneGeneration = -1;

        private int oneHitCounterSceneHandle = -1;

        private int phantomDiveAnimationControlVersion = -1;
        private readonly HashSet<string> protectionLeases = new HashSet<string>();
        private readonly List<GameObject> silkBulletVisuals = new List<GameObject>();
        /// <summary>
        /// Maps sprint FSM transitions to FsmState entries, kept separately from the transitions
        /// themselves.
        /// </summary>
        private readonly Dictionary<FsmTransition, FsmState> weaverSprintOriginalTargets =
            new Dictionary<FsmTransition, FsmState>();
        private int sprintSustainSlowAppliedFrame = -1;
        private readonly HashSet<int> sprintSustainSceneInteractions = new HashSet<int>();
        private readonly Dictionary<int, float> sprintSustainClashTimes = new Dictionary<int, float>();
        /// <summary>
        /// The Unity animator list and its speed list are declared side by side, as are the native
        /// dash modules and their state flags.
        /// </summary>
        private readonly List<tk2dSpriteAnimator> sprintSustainTkAnimators = new List<tk2dSpriteAnimator>();
        private readonly List<Animator> sprintSustainUnityAnimators = new List<Animator>();
        private readonly List<float> sprintSustainUnityAnimatorSpeeds = new List<float>();
        private readonly List<GameObject> sprintSustainNativeDashModules = new List<GameObject>();
        private readonly List<bool> sprintSustainNativeDashModuleStates = new List<bool>();
        private int downDiveThrustScene = -1;
        private readonly HashSet<int> downDiveSlideVictims = new HashSet<int>();
        private readonly HashSet<int> downDiveSceneInteractions = new HashSet<int>();

        /// <summary>
        /// Preallocated 64-slot buffers, so any query that writes into them can hold at most 64
        /// results.
        /// </summary>
        private readonly Collider2D[] perfectDodgeOverlapResults = new Collider2D[64];
        private readonly RaycastHit2D[] perfectDodgeCastResults = new RaycastHit2D[64];
        private readonly HashSet<int> perfectDodgeCheckedColliderIds = new HashSet<int>();
        private readonly HashSet<int> perfectDodgeInitialOverlapIds = new HashSet<int>();
        /// <summary>
        /// Link-time state: a grounded timestamp starting at -1 and a list of ignored collisions
        /// with a companion set of long keys.
        /// </summary>
        private float linkGroundedSince = -1f;
        private readonly List<CollisionIgnoreState> linkIgnoredCollisions = new List<CollisionIgnoreState>();
        private readonly HashSet<long> linkIgnoredCollisionKeys = new HashSet<long>();

        /// <summary>
        /// Starts at 1 for every new component.
        /// </summary>
        private float weaverActionValue = 1f;
    }
}

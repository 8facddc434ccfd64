/*
 * Declares the tuning constants and state fields for WeaverCombat, a MonoBehaviour whose fields
 * are grouped by move: air spin, asset warmup, backstep, blink, brutal smash, charged whip,
 * cocoon, counter guard, cross slash, sprint execution, dash collision, down dive, execution
 * finishers, heart grab, phantom dive, silk bullets, sustained sprint and link time. Each group
 * follows the same layout. Constants fix timings, distances and damage. Static fields hold loaded
 * assets, clips and lookup flags that every WeaverCombat shares. Instance fields track one
 * component's live move, including its coroutine handles and the prior values it saves before
 * changing gravity, interpolation, damage mode or sorting. Static fields keep their values when a
 * component is destroyed, while each new component's instance fields start at their C# defaults.
 */
using System.Reflection;
using UnityEngine;

namespace WeaverCrestMod;

internal sealed partial class WeaverCombat : MonoBehaviour
{
    private const float AirSpinBladeInnerRadius = 0.16f;
    /// <summary>
    /// 132° is a little over a third of a turn, and it divides by AirSpinWedgeSampleStepDegrees
    /// (11) into exactly 12 steps (132 / 11 = 12), the same number as AirSpinBodyFrameCount; if the
    /// arc is stepped by that amount, changing one value without the other leaves a partial last
    /// step.
    /// </summary>
    private const float AirSpinBladeArcDegrees = 132f;
    /// <summary>
    /// A leeway of 0.85 is just under the 1.35 adhesion reach below, so the two distances should be
    /// tuned together.
    /// </summary>
    private const float AirSpinTargetPointLeeway = 0.85f;
    private const float AirSpinLargeColliderLimit = 8.5f;
    private const float AirSpinCooldown = 0.62f;
    /// <summary>
    /// Starting at 60° and sweeping the full 360° ends at 420°, which is 60° again after wrapping,
    /// so the sweep closes on its own starting angle.
    /// </summary>
    private const float AirSpinSweepStartDegrees = 60f;
    private const float AirSpinSweepDegrees = 360f;
    private const float AirSpinWedgeSampleStepDegrees = 11f;
    /// <summary>
    /// Together with the 11° angular step, this 0.5 radial step sets the grid density for sampling
    /// the wedge; halving it doubles the radial samples per angle.
    /// </summary>
    private const float AirSpinWedgeSampleStepRadius = 0.5f;
    /// <summary>
    /// The 0.022 hold is much shorter than the 0.06 minimum gap, so one freeze ends well before the
    /// next one may begin, and AirSpinSceneFxMinGap (0.11) spaces scene effects almost twice as far
    /// apart as freezes.
    /// </summary>
    private const float AirSpinHitFreezeHold = 0.022f;
    private const float AirSpinHitFreezeMinGap = 0.06f;
    private const float AirSpinSceneFxMinGap = 0.11f;
    private const float AirSpinAdhesionDistance = 1.35f;
    /// <summary>
    /// This 0.75 minimum sits inside the 1.35 adhesion distance above, which leaves a 0.6-wide band
    /// between the two limits.
    /// </summary>
    private const float AirSpinAdhesionMinimumDistance = 0.75f;
    private const float AirSpinAdhesionMaxApproachSpeed = 4.5f;
    private const float AirSpinAdhesionMaxSpeed = 9.5f;
    /// <summary>
    /// Approach speed (4.5) is below the overall cap (9.5). Starting from zero and adding the full
    /// 1.6 each step reaches 9.6 after six steps, so a clamp at 9.5 would take over on the sixth
    /// step.
    /// </summary>
    private const float AirSpinAdhesionVelocityStep = 1.6f;
    /// <summary>
    /// A plain string constant is compared character for character by ordinary string equality, so
    /// the case and the space inside it matter.
    /// </summary>
    private const string AirSpinProjectileBreakEvent = "PROJECTILE BREAK";
    private const float AirSpinFreezePauseThreshold = 0.1f;
    /// <summary>
    /// At 0.15 per hit, seven hits add up to 1.05, which is the first hit count whose total passes
    /// 1.
    /// </summary>
    private const float AirSpinStunPerHit = 0.15f;
    private const string AirSpinRecoveryClip = "DownSpikeBounce 1";
    /// <summary>
    /// Frame 34 is an index into the clip named just above, so renaming or replacing that clip
    /// means checking that this frame still exists in it.
    /// </summary>
    private const int AirSpinRecoveryFrame = 34;
    private const int AirSpinBodyFrameCount = 12;
    /// <summary>
    /// These static fields belong to the type rather than a component, so one value is shared by
    /// every WeaverCombat and lasts as long as the loaded assembly.
    /// </summary>
    private static bool airSpinClipLogged;
    /// <summary>
    /// Textures and sprites built at runtime are Unity objects, and .NET garbage collection alone
    /// does not free them; keeping them in static fields keeps one shared copy for all components.
    /// </summary>
    private static Texture2D? airSpinFanTexture;
    private static Sprite? airSpinFanSprite;
    /// <summary>
    /// Unity overloads == so that a destroyed object compares equal to null, so these static prefab
    /// caches should be tested with == null; ?. and is null only detect true C# nulls.
    /// </summary>
    private static GameObject? airSpinTerrainFxPrefab;
    private static GameObject? airSpinClashFxPrefab;
    private static GameObject? airSpinParryFxPrefab;
    /// <summary>
    /// A separate flag is needed because a null prefab field alone cannot show whether a lookup ran
    /// and found nothing or has not run yet.
    /// </summary>
    private static bool airSpinFeedbackResolved;

    /// <summary>
    /// Unlike the static feedback flag above, this one is per component, so each new WeaverCombat
    /// starts with it false and resolves its own sound table.
    /// </summary>
    private bool airSpinSfxResolved;
    private RandomAudioClipTable? airSpinSfxTable;
    private AudioClip? airSpinSfxClip;
    private bool airSpinActive;
    /// <summary>
    /// Keeping the Coroutine handle lets this specific routine be passed to StopCoroutine; the
    /// reference does not turn null on its own when the routine finishes.
    /// </summary>
    private Coroutine? airSpinRoutine;
    private GameObject? airSpinVisualRoot;
    private WeaverImportedHornetBody? airSpinBody;
    private NailSlash? airSpinDamageSlash;
    private DamageEnemies? airSpinDamageBackend;
    private Collider2D? airSpinDamageCollider;
    /// <summary>
    /// Holds a DamageEnemies reference separately from the spin's own damage backend above, so the
    /// two values can differ.
    /// </summary>
    private DamageEnemies? airSpinPreviousCurrentDamager;
    private AirSpinDamagerSnapshot airSpinDamagerSnapshot;
    private bool airSpinAnimationControlStopped;
    private float airSpinBladeAngle;
    private float airSpinCooldownUntil;
    private bool airSpinHasBeenGrounded;
    private float airSpinNextHitFreezeTime;
    private float airSpinNextSceneFxTime;
    private HealthManager? airSpinAdhesionTarget;
    private bool airSpinLoggedFirstHit;
    private bool airSpinQueuedBounce;
    private bool airSpinLoggedFirstSceneHit;
    private int airSpinChargeTicks;
    private GameObject? airSpinSweepObject;
    private Rigidbody2D? airSpinSweepBody;
    private CircleCollider2D? airSpinSweepCollider;
    private Coroutine? airSpinSilkSweepRoutine;
    /// <summary>
    /// Static Camera cache shared across components; after a scene change the cached camera may be
    /// destroyed, which only Unity's overloaded == null reports.
    /// </summary>
    private static Camera? airSpinCachedCamera;
    private GameObject? airSpinBounceObject;
    private PolygonCollider2D? airSpinBounceCollider;
    private float airSpinBounceRadius;
    /// <summary>
    /// The probe and its bounce flag are both static, so every component reads and writes the same
    /// pair.
    /// </summary>
    private static DamageEnemies? airSpinTinkProbe;
    private static bool airSpinTinkBounced;
    private bool airSpinLunge;
    private bool airSpinLungeConnected;
    private float airSpinLungeTime;
    private float airSpinLungeStartX;
    private AirSpinLungePhase airSpinLungePhase;
    private bool airSpinHoverActive;
    private float airSpinStartedAt;
    private float airSpinElapsed;
    private float airSpinLungeHitElapsed;
    private float airSpinLungeHitAngle;
    private int animationLeaseSequence;

    /// <summary>
    /// Settle frames, the check interval and the slow-step limit shape the warmup pacing; 8 ms is
    /// about half of a 16.7 ms frame at 60 fps.
    /// </summary>
    private const float AssetWarmupCheckInterval = 0.5f;
    private const int AssetWarmupSettleFrames = 2;
    /// <summary>
    /// Declared as a double, which matches the double millisecond values that .NET timing APIs such
    /// as TimeSpan.TotalMilliseconds return.
    /// </summary>
    private const double AssetWarmupSlowStepMs = 8d;
    /// <summary>
    /// The hook flag and generation counter are static, so they persist while components are
    /// destroyed and recreated; the per-component combatSceneGeneration further down is a separate
    /// counter.
    /// </summary>
    private static bool sceneLoadHookInstalled;
    private static int sceneLoadGeneration;
    private Coroutine? assetWarmupRoutine;
    private float nextAssetWarmupCheck;
    /// <summary>
    /// There is one warmed flag per move family plus an overall completion flag, and all of them
    /// are instance fields that start false on a new component.
    /// </summary>
    private bool weaverMoveAssetsWarmed;
    private bool crossSlashAssetsWarmed;
    private bool phantomDiveAssetsWarmed;
    private bool brutalSmashAssetsWarmed;
    private bool assetWarmupSetCompleted;

    private const float WeaverBackstepDownInputBuffer = 0.12f;
    /// <summary>
    /// These are progress fractions on a 0–1 scale: antic travel (0.22), peak speed (0.2) and hop
    /// peak (0.42) all fall in the first half, so speed peaks before the hop does.
    /// </summary>
    private const float WeaverBackstepAnticTravelFraction = 0.22f;
    private const float WeaverBackstepPeakSpeedProgress = 0.2f;
    private const float WeaverBackstepHopPeakProgress = 0.42f;
    /// <summary>
    /// A hop height of 0.32 is one tenth of the 3.2 base distance below.
    /// </summary>
    private const float WeaverBackstepHopHeight = 0.32f;
    private const float WeaverBackstepBurstFrontOffset = 1.4f;
    private const float WeaverBackstepBurstVerticalOffset = -0.42f;
    private const float WeaverBackstepReentryBuffer = 0.35f;
    /// <summary>
    /// At 20 fps, each recovery frame lasts 1 / 20 = 0.05.
    /// </summary>
    private const float WeaverBackstepRecoveryFps = 20f;
    /// <summary>
    /// 0.016666668 is 1/60, which is one frame at 60 fps.
    /// </summary>
    private const float WeaverBackstepCompletionHoldDuration = 0.016666668f;
    /// <summary>
    /// With six travel frames and recovery starting at index 6, zero-based indexing gives travel
    /// frames 0–5, and recovery begins right after them with no gap or overlap.
    /// </summary>
    private const int WeaverBackstepTravelFrameCount = 6;
    private const int WeaverBackstepRecoveryFirstFrame = 6;
    /// <summary>
    /// The prefix ends in a dot because embedded resource names join the namespace and folder path
    /// with dots, so a frame file name appended here forms the full resource name.
    /// </summary>
    private const string WeaverBackstepFrameResourcePrefix = "WeaverCrest.Assets.Imported.HK1HornetEvade.";
    /// <summary>
    /// This 0.18 forward-dash grace is longer than the 0.12 down-input buffer but shorter than the
    /// 0.35 re-entry buffer.
    /// </summary>
    private const float WeaverBackstepForwardDashGrace = 0.18f;
    private const float WeaverBackstepBaseDistance = 3.2f;
    /// <summary>
    /// Hold extension is measured against the 3.2 base distance; at factor 1.2 the extension rate
    /// is 1.2 times whatever base speed it multiplies.
    /// </summary>
    private const float WeaverBackstepHoldExtensionSpeedFactor = 1.2f;
    private bool weaverBackstepActive;
    private float weaverBackstepDirection;
    private bool weaverBackstepFacingRight;
    private float weaverBackstepStartX;
    private float weaverBackstepStartY;
    private bool weaverBackstepStartedGrounded;
    private float weaverBackstepInitialFallSpeed;
    private float weaverBackstepTargetDistance;
    private float weaverBackstepMaximumDistance;
    private float weaverBackstepHoldElapsed;
    private float weaverBackstepSpeed;
    private float weaverBackstepStartedAt;
    private float weaverBackstepDuration;
    private float weaverBackstepMotionElapsed;
    private float weaverBackstepInvulnerableUntil;
    private float weaverBackstepExtendedUntil;
    private float weaverBackstepExtensionStartsAt;
    private float weaverBackstepNextAfterimage;
    private bool weaverBackstepDodgeConfirmed;
    private bool checkingBackstepDamage;
    /// <summary>
    /// RigidbodyInterpolation2D is an enum and cannot be null, so
    /// weaverBackstepInterpolationCaptured records whether this field holds a captured value or
    /// only its default, None.
    /// </summary>
    private RigidbodyInterpolation2D weaverBackstepOriginalInterpolation;
    private bool weaverBackstepInterpolationCaptured;
    private float weaverBackstepDownBufferedUntil;
    private float weaverBackstepReentryBufferedUntil;
    private bool weaverBackstepForwardDashBuffered;
    private float weaverBackstepForwardDashBufferedUntil;
    private int weaverBackstepForwardDashDirection;
    private bool weaverBackstepDispatchingForwardDash;
    private Coroutine? weaverBackstepForwardDashRoutine;
    private int weaverBackstepAnimationGeneration;
    private Coroutine? weaverBackstepAnimationRestoreRoutine;
    private Coroutine? weaverBackstepLandingFootstepRoutine;
    private int weaverBackstepLandingFootstepGeneration;
    /// <summary>
    /// Static frames with a separate attempted flag: a null array cannot show whether loading
    /// failed or never ran.
    /// </summary>
    private static bool weaverBackstepFramesLoadAttempted;
    private static Sprite[]? weaverBackstepFrames;
    private GameObject? weaverBackstepBodyVisual;
    private SpriteRenderer? weaverBackstepBodyRenderer;
    private Renderer? weaverBackstepSourceRenderer;
    private tk2dSprite? weaverBackstepSourceSprite;
    /// <summary>
    /// A MaterialPropertyBlock sets per-renderer overrides without creating a new material
    /// instance, which is why it is kept beside the material.
    /// </summary>
    private Material? weaverBackstepBodyMaterial;
    private MaterialPropertyBlock? weaverBackstepBodyProperties;
    private bool weaverBackstepRecoveryVisualActive;
    private float weaverBackstepRecoveryStartedAt;

    private bool blinkActive;
    private bool blinkAttackCancelable;
    private Coroutine? blinkRoutine;
    private float blinkInvulnerableUntil;
    private float blinkBackstabUntil;
    private float blinkUnblockableUntil;
    private bool blinkRelinquishedControl;
    private Renderer? blinkHiddenRenderer;
    /// <summary>
    /// Static blink assets shared by all components, guarded by blinkAssetsResolved, because a null
    /// field cannot tell a failed lookup apart from a lookup not yet run.
    /// </summary>
    private static Sprite[]? blinkGenericFlash;
    private static Sprite[]? blinkHornetFlash;
    private static Sprite? blinkGlow;
    private static Material? blinkOrbMaterial;
    private static AudioClip? blinkSound;
    private static AudioClip? blinkArriveSound;
    private static bool blinkAssetsResolved;
    private float blinkDecoyUntil;
    /// <summary>
    /// A static int that is shared across components, so any write is seen by every instance.
    /// </summary>
    private static int blinkFlashSortingOrder;
    /// <summary>
    /// These are internal const strings that other types in the assembly can read, and const
    /// strings are inlined at compile time, so the text itself acts as the contract. Renaming a
    /// state means matching every place that compares against it.
    /// </summary>
    internal const string WeaverDashEntryState = "Weaver Dash Start";
    internal const string WeaverDashAnticState = "Weaver Dash Antic";
    internal const string WeaverDashAttackState = "Weaver Dash Attack";
    internal const string WeaverDashSkidState = "Weaver Dash Skid";
    private const string BlinkFlashPrefix = "WeaverCrest.Assets.Imported.FirstWeaverBlink.";
    /// <summary>
    /// Unlike the private flash prefix above, the tele prefix is internal; both end in a dot so a
    /// frame file name can be appended directly.
    /// </summary>
    internal const string BlinkTelePrefix = "WeaverCrest.Assets.Imported.FirstWeaverTele.";
    /// <summary>
    /// Counting both ends, frames 1 through 6 are six frames, and the out and in twirls of 0.12
    /// each total 0.24.
    /// </summary>
    private const int BlinkTwirlFirstFrame = 1, BlinkTwirlLastFrame = 6;
    private const float BlinkTwirlOutSeconds = 0.12f, BlinkTwirlInSeconds = 0.12f;
    /// <summary>
    /// 1/45 is about 0.0222 per frame. At that rate the out frames 5–9 (five frames) take 5/45 ≈
    /// 0.111, and the three in frames take 3/45 ≈ 0.0667.
    /// </summary>
    private const float BlinkTeleFrameSeconds = 1f / 45f;
    private const int BlinkTeleOutFirst = 5, BlinkTeleOutLast = 9, BlinkTeleInFrames = 3;
    /// <summary>
    /// A half-height of 2.5 describes a band 5 units tall, and the exit margin of 1.5 is smaller
    /// than either the band or the 12 decoy radius.
    /// </summary>
    private const float BlinkDecoyRadius = 12f, BlinkLineHalfHeight = 2.5f, BlinkExitMargin = 1.5f;

    private const float BrutalSmashAimMarkerRadius = 2.4f, BrutalSmashEvaHealScale = 0.7898965f, BrutalSmashAimHalfAngle = 70f;
    /// <summary>
    /// A half angle of 70 bounds a 140° arc, and -35 lies halfway toward its lower edge. At 210°
    /// per second, crossing the full 140° takes 140 / 210 ≈ 0.667.
    /// </summary>
    private const float BrutalSmashAimStartAngle = -35f;
    private const float BrutalSmashAimSweepDegreesPerSecond = 210f;
    private const float BrutalSmashAimHoldThreshold = 0.12f;
    /// <summary>
    /// At a speed of 60, the 32 units of range are covered in 32 / 60 ≈ 0.533.
    /// </summary>
    private const float BrutalSmashProjectileSpeed = 60f;
    private const float BrutalSmashProjectileRange = 32f;
    private const float BrutalSmashProjectileRadius = 1.45f;
    /// <summary>
    /// The explosion radius of 5 is more than three times the 1.45 projectile radius.
    /// </summary>
    private const float BrutalSmashExplosionRadius = 5f;
    private const float BrutalSmashExplosionDamageDuration = .5f;
    /// <summary>
    /// The homing range of 10 is under a third of the 32 projectile range.
    /// </summary>
    private const float BrutalSmashHomingRange = 10f;
    private const float BrutalSmashHomingTurnRate = 75f;
    private const float BrutalSmashDamageMultiplier = 3f;
    /// <summary>
    /// At 0.2 per unit, a 5-unit fall would add 5 × 0.2 = 1.0 if the whole height counts; heights
    /// under 0.8 fall below the minimum.
    /// </summary>
    private const float BrutalSmashFallDamagePerUnit = 0.2f;
    private const float BrutalSmashMinimumFallHeight = 0.8f;
    private const float BrutalSmashReleaseSpeedMultiplier = 1.65f;
    private const float BrutalSmashReleaseAnticHoldDuration = 0.055f;
    /// <summary>
    /// At 256 pixels per unit in Unity's sprite sense, a 256-pixel texture spans one world unit
    /// before the 1.38 × 1.22 visual scale below is applied.
    /// </summary>
    private const float BrutalSmashProjectilePixelsPerUnit = 256f;
    private const float BrutalSmashProjectileVisualScaleX = 1.38f;
    private const float BrutalSmashProjectileVisualScaleY = 1.22f;
    private const float BrutalSmashAfterimageDefaultDensity = 0.75f;
    /// <summary>
    /// This default caps visible afterimages at 4, each with a lifetime of 0.14.
    /// </summary>
    private const int BrutalSmashAfterimageDefaultMaxVisibleCount = 4;
    private const float BrutalSmashAfterimageLifetime = 0.14f;
    private const float BrutalSmashRepeatCooldown = 0.65f;
    /// <summary>
    /// The 3-second flight limit is several times the 0.65 repeat cooldown above it.
    /// </summary>
    private const float BrutalSmashLockMaxFlightSeconds = 3f;
    private bool brutalSmashActive;
    private Coroutine? brutalSmashReleaseRoutine;
    private bool brutalSmashProjectileReleased;
    private tk2dSpriteAnimator? brutalSmashOwnedAnimator;
    private float brutalSmashOwnedFps;
    private float brutalSmashCooldownUntil;
    private Coroutine? brutalSmashRoutine;
    private GameObject? brutalSmashAimRoot;
    private GameObject? brutalSmashNativeAimMarker;
    private LineRenderer? brutalSmashAimLine;
    private LineRenderer? brutalSmashAimReticle;
    private float brutalSmashAimAngle;
    private int brutalSmashFallGeneration;
    private bool brutalSmashRelinquishedControl;
    private bool brutalSmashGravitySuppressed;
    private Vector3 brutalSmashHeldPosition;
    private tk2dSpriteAnimationClip? brutalSmashBindLoopClip;
    private tk2dSpriteAnimationClip? brutalSmashReleaseClip;
    private string? brutalSmashBindBodyClipLoggedName;
    private SpriteRenderer? brutalSmashEvaHealRenderer;
    private float brutalSmashEvaHealAnimationStartedAt;
    /// <summary>
    /// The sprite frames and the textures they come from are kept as separate static arrays, with a
    /// flag recording that a load was tried.
    /// </summary>
    private static Sprite[]? brutalSmashEvaHealFrames;
    private static Texture2D[]? brutalSmashEvaHealTextures;
    private static bool brutalSmashEvaHealFramesLoadAttempted;
    private static Sprite? brutalSmashProjectileSprite;
    private static Texture2D? brutalSmashProjectileTexture;
    private static Sprite? brutalSmashProjectileGlowSprite;
    private static Texture2D? brutalSmashProjectileGlowTexture;
    private static Sprite? brutalSmashStarFlashSprite;
    private static Texture2D? brutalSmashStarFlashTexture;
    private static Sprite? brutalSmashEllipticalBloomSprite;
    private static Texture2D? brutalSmashEllipticalBloomTexture;
    private static Material? brutalSmashFlashMaterial;
    private static Sprite[]? brutalSmashFinalSuperjumpEnergyFrames;
    private static Texture2D[]? brutalSmashFinalSuperjumpEnergyTextures;
    private static bool brutalSmashFinalSuperjumpEnergyLoadAttempted;
    private static bool brutalSmashFinalSuperjumpEnergyPlayedLogged;
    private static bool brutalSmashProjectileLoadAttempted;
    private static GameObject? brutalSmashHandmaidenExplosionPrefab;
    private static bool brutalSmashHandmaidenExplosionLoadAttempted;
    private static GameObject? brutalSmashFinalWaterSplashTemplate;
    private HealthManager? brutalSmashAimLockTarget;
    /// <summary>
    /// This static FieldInfo comes from System.Reflection, the namespace imported at the top, and
    /// holding it in a static field lets one lookup serve every component.
    /// </summary>
    private static FieldInfo? brutalSmashLockAudioField;
    private static bool brutalSmashLockAudioLogged;

    private const float ChargedWhipSwingDuration = 0.27f;
    private const float ChargedWhipInputOpen = 0.1f;
    /// <summary>
    /// The input window runs from 0.1 to 0.38, which makes it 0.28 wide and longer than the 0.27
    /// swing duration.
    /// </summary>
    private const float ChargedWhipInputClose = 0.38f;
    /// <summary>
    /// The reverse arc (0.105), thrust (0.09) and return arc (0.125) total 0.32; adding the 0.075
    /// fade gives 0.395 if the phases run back to back.
    /// </summary>
    private const float ChargedWhipReverseArcDuration = 0.105f;
    private const float ChargedWhipThrustDuration = 0.09f;
    private const float ChargedWhipReturnArcDuration = 0.125f;
    private const float ChargedWhipFadeDuration = 0.075f;
    /// <summary>
    /// The ellipse is wider than it is tall, with a 3.6 : 2.2 ratio of about 1.64.
    /// </summary>
    private const float ChargedWhipEllipseRadiusX = 3.6f;
    private const float ChargedWhipEllipseRadiusY = 2.2f;
    /// <summary>
    /// Covering 8 units within the 0.09 thrust duration works out to about 88.9 units per unit of
    /// time.
    /// </summary>
    private const float ChargedWhipThrustDistance = 8f;
    private const float ChargedWhipSweepRadius = 0.48f;
    /// <summary>
    /// The thread sweep radius is exactly half the 0.48 main sweep radius.
    /// </summary>
    private const float ChargedWhipThreadSweepRadius = 0.24f;
    /// <summary>
    /// At speed 28 for 0.64, a satellite covers 28 × 0.64 = 17.92 units.
    /// </summary>
    private const float ChargedWhipSatelliteSpeed = 28f;
    private const float ChargedWhipSatelliteFlightDuration = 0.64f;

    private bool chargedWhipActive;
    private bool chargedWhipCastingActive;
    private bool chargedWhipFollowupRequested;
    private float chargedWhipStartedAt;
    private int chargedWhipVersion;
    private Coroutine? chargedWhipRoutine;
    private GameObject? chargedWhipRoot;
    private GameObject? chargedWhipMainNeedle;
    private LineRenderer? chargedWhipOuterLine;
    private LineRenderer? chargedWhipGlowLine;
    private LineRenderer? chargedWhipCoreLine;
    private GameObject? chargedWhipNeedlePrefab;
    private tk2dSprite? chargedWhipNeedleSourceSprite;
    private float chargedWhipNeedleRotationOffset;
    private bool chargedWhipWarnedMissingNeedle;
    private bool chargedWhipLoggedFirstHit;
    private bool chargedWhipAttackHeldLastFrame;

    private bool cocoonActive;
    private GameObject? cocoonRoot;
    private SpriteRenderer? cocoonBubble;
    private GameObject? cocoonRuneOverlay;
    private float cocoonSpawnStartedAt;
    private float cocoonSpawnDuration;
    private Coroutine? cocoonCastAnimationRoutine;
    private bool cocoonCastAnimationStopped;
    private bool cocoonCastGravityHeld;
    private bool cocoonCastInterrupted;
    private float cocoonCastOriginalGravity;
    private Coroutine? cocoonRoutine;
    private int cocoonLiveStrandCount;
    private float cocoonExpiresAt;
    private float cocoonAbsorbGraceUntil;
    private bool cocoonStrainWarningPlayed;
    /// <summary>
    /// Static clip arrays and their cursors are shared by every component, so all instances move
    /// through the same positions in the shared arrays.
    /// </summary>
    private static UnityEngine.AudioClip[]? cocoonBreakClips;
    private static UnityEngine.AudioClip? cocoonStrainClip;
    private static UnityEngine.AudioClip[]? cocoonSwishClips;
    private static bool cocoonAudioLoadAttempted;
    private static int cocoonBreakClipCursor;
    private static int cocoonSwishClipCursor;
    private static UnityEngine.GameObject? cocoonClashEffectPrefab;
    private static bool cocoonClashEffectLookupDone;
    /// <summary>
    /// Generated textures and materials are static, so they are built once per loaded assembly and
    /// shared; changing one in place changes it for every component.
    /// </summary>
    private static Texture2D? cocoonSoftEdgeTexture;
    private static Texture2D? cocoonBubbleTexture;
    private static Sprite? cocoonBubbleSprite;
    /// <summary>
    /// A static AnimationCurve is a single shared reference type, so editing its keys changes the
    /// curve for every component that uses it.
    /// </summary>
    private static AnimationCurve? cocoonWidthCurve;
    private static Material? cocoonCoreMaterial;
    private static Material? cocoonGlowMaterial;
    private static Sprite? cocoonRuneRingSprite;
    private static Sprite? cocoonRuneGlyphSprite;
    private static bool cocoonRuneSpritesLoaded;
    /// <summary>
    /// Six strands is the default count, tracked live by cocoonLiveStrandCount above.
    /// </summary>
    private const int CocoonDefaultStrandCount = 6;
    private const float CocoonDefaultDuration = 20f;
    private const float CocoonDefaultRadius = 1.25f;
    private const float CocoonDefaultVerticalOffset = 0.25f;
    /// <summary>
    /// A duration of 20 with a shot cost of 0.8 covers 20 / 0.8 = 25 shots, and the contact cost of
    /// 0.6 would use up 20 in about 33.3 contacts if each one is charged against the duration.
    /// </summary>
    private const float CocoonDefaultShotDurationCost = 0.8f;
    private const float CocoonDefaultContactDamage = 0.25f;
    /// <summary>
    /// The contact interval of 0.45 is close to the 0.6 contact duration cost, so damage ticks and
    /// duration loss happen at similar rates.
    /// </summary>
    private const float CocoonDefaultContactInterval = 0.45f;
    private const float CocoonDefaultContactDurationCost = 0.6f;
    private const int CocoonDefaultVisualLoopCount = 12;
    /// <summary>
    /// A strand has 96 segments and the default loop count is 12, so the visual resolution is set
    /// by these two numbers.
    /// </summary>
    private const int CocoonStrandSegments = 96;
    /// <summary>
    /// The glow width of 0.42 is 4.2 times the core width, and glow alpha is about a quarter of
    /// core alpha.
    /// </summary>
    private const float CocoonCoreWidth = 0.1f;
    private const float CocoonGlowWidth = 0.42f;
    private const float CocoonCoreAlpha = 1f, CocoonGlowAlpha = 0.24f, CocoonBubbleAlpha = 1f;
    private const float CocoonWobbleSpeed = 2.4f;
    private const float CocoonDefaultCastWindup = 0.6f;
    /// <summary>
    /// The cast animation speed of 1.35 sits beside a 0.6 windup.
    /// </summary>
    private const float CocoonDefaultCastAnimSpeed = 1.35f;
    private const float CocoonExpiryFadeWindow = 1.5f;
    /// <summary>
    /// Weaving runs from 0.3 to 0.82 and the bubble starts at 0.78, so the two overlap for the last
    /// 0.04. Taken as fractions of the 0.6 default windup, those points fall at 0.18, 0.492 and
    /// 0.468.
    /// </summary>
    private const float CocoonAbsorbGraceDuration = 0.4f, CocoonWeaveStartFraction = 0.3f;
    private const float CocoonWeaveEndFraction = 0.82f, CocoonBubbleStartFraction = 0.78f;
    private const float CocoonRuneFadeInDuration = 0.35f;
    private const float CocoonStrandSnapDuration = 0.34f;
    /// <summary>
    /// A snap whip frequency of 34 over the 0.34 snap duration gives 34 × 0.34 ≈ 11.6 cycles.
    /// </summary>
    private const float CocoonSnapWhipFrequency = 34f;
    private const float CocoonSnapRecoil = 0.3f;
    private const float CocoonSnapPreFlareWindow = 0.25f;
    private const float CocoonSnapPreFlareBoost = 2.4f;
    private const float CocoonSnapFlashDuration = 0.34f, CocoonSnapFlashStartScale = 0.9f;
    private const float CocoonImpulseDuration = 0.55f;
    /// <summary>
    /// An impulse frequency of 9 over 0.55 is about 5 cycles, with a decay of 5.5 shaping the
    /// falloff.
    /// </summary>
    private const float CocoonImpulseFrequency = 9f;
    private const float CocoonImpulseDecay = 5.5f;
    /// <summary>
    /// The break pitch spans 1.4 to 1.65, a band 0.25 wide, all above normal pitch 1.
    /// </summary>
    private const float CocoonBreakPitchMin = 1.4f;
    private const float CocoonBreakPitchMax = 1.65f;
    private const float CocoonStrainVolume = 0.4f;
    private const float CocoonCastVolume = 0.7f;
    /// <summary>
    /// Like the air spin break event, this is an exact string, so case and spaces must match
    /// wherever it is compared.
    /// </summary>
    private const string CocoonProjectileTinkEvent = "DAMAGER TINKED";
    private const int CocoonSoftEdgeTextureHeight = 64;
    /// <summary>
    /// A 192 × 192 bubble texture has 36,864 pixels; the soft edge texture is defined only by its
    /// height of 64.
    /// </summary>
    private const int CocoonBubbleTextureSize = 192;
    /// <summary>
    /// These are full embedded resource names, not prefixes, so each points to a single file.
    /// </summary>
    private const string CocoonRuneRingResource = "WeaverCrest.Assets.Effects.CocoonRune.rune_ring.png";
    private const string CocoonRuneGlyphResource = "WeaverCrest.Assets.Effects.CocoonRune.rune_glyph.png";

    /// <summary>
    /// A single static slot holds one WeaverCombat reference at a time, and it is the same slot for
    /// every instance.
    /// </summary>
    private static WeaverCombat? activeCombat;
    private HeroController? hero;
    private Rigidbody2D? heroBody;
    private InputHandler? input;
    private bool dashRushActive;
    private float dashRushUntil;
    private float dashRushVelocity;
    private DamageEnemies? watchedDamager;
    private float watchExpires;
    private float normalComboClock;
    private NailSlash? flurrySlash;
    /// <summary>
    /// Besides this cleanup flag, combatSceneGeneration is a per-component counter distinct from
    /// the static sceneLoadGeneration.
    /// </summary>
    private bool sceneTransitionCleanupInProgress;
    private int combatSceneGeneration;
    private bool normalBodyAnimationControlStopped;
    private bool normalNativeToolThrowPlaybackActive;
    private Coroutine? normalThreeBodyReleaseRoutine;
    private bool normalThreeBodyAnimationActive;

    /// <summary>
    /// These internal static flags can be read and written from any type in the assembly and are
    /// shared by all components.
    /// </summary>
    internal static bool HeavyFinisherActive;
    internal static bool ScriptedHeavyHitInProgress;
    internal static bool UnblockableSkillHitInProgress;
    /// <summary>
    /// The first attack's duration and the cooldown before the second attack are both 0.24.
    /// </summary>
    private const float NormalOneAttackDuration = 0.24f;
    private const float NormalOneToTwoCooldown = 0.24f;
    /// <summary>
    /// The general 8-second watchdog is longer than the 5.5-second cross-slash watchdog.
    /// </summary>
    private const float ScriptedMoveWatchdogTimeout = 8f;
    private bool heavyComboRunning;
    private bool normalChargeAwarded;
    private bool scriptedMoveWatchdogArmed;
    private float scriptedMoveActiveSince;

    /// <summary>
    /// The guard window of 0.72 is four times the 0.18 recover time.
    /// </summary>
    private const float CounterGuardWindow = 0.72f;
    private const float CounterGuardRecoverTime = 0.18f;
    private const float CounterRushSpeed = 48f;
    /// <summary>
    /// The target distance of 4.05 sits 0.35 below the 4.4 rush threshold.
    /// </summary>
    private const float CounterRushThreshold = 4.4f;
    private const float CounterTargetDistance = 4.05f;
    private const float CounterRecoveryInvulnerability = 0.42f;
    private const float CounterThrustForwardOffset = 0.55f;
    private const float CounterThrustVerticalOffset = 1.15f;
    private const float CounterThrustScale = 1.02f;
    /// <summary>
    /// 34 visuals at 0.034 apart span 34 × 0.034 = 1.156.
    /// </summary>
    private const int CounterThrustVisualCount = 34;
    private const float CounterThrustVisualInterval = 0.034f;
    /// <summary>
    /// Ten hits at 0.15 total 1.5, and spacing them 0.12 apart puts nine gaps, 1.08, between the
    /// first and the last.
    /// </summary>
    private const int CounterHitCount = 10;
    private const float CounterHitDamage = 0.15f;
    private const float CounterHitInterval = 0.12f;
    /// <summary>
    /// Sampling a reach of 7 at steps of 0.2 gives 7 / 0.2 = 35 steps.
    /// </summary>
    private const float CounterRiposteReach = 7f;
    private const float CounterRiposteSampleStep = 0.2f;
    /// <summary>
    /// A byte ranges from 0 to 255, so an alpha threshold of 48 is about 18.8% opacity.
    /// </summary>
    private const byte CounterRiposteAlphaThreshold = 48;
    private const float CounterRiposteGatherSeconds = 0.08f;
    private const float CounterRiposteFanDegrees = 9f;
    private const float CounterRiposteAnticFrameSeconds = 0.025f;
    private const float CounterGuardContactMargin = 0.15f;
    private const float CounterParryStanceWindow = 0.4f;
    private bool counterGuardActive;
    private bool counterGuardTriggered;
    private float counterGuardStartedAt;
    private bool counterGuardRelinquishedControl;
    private bool counterGuardProtectionActive;
    private float counterRecoveryInvulnerabilityUntil;
    /// <summary>
    /// The counter guard keeps its own damage mode and invincibility values, separate from the
    /// similar pairs kept for cross slash, phantom dive, link time and the generic protection
    /// fields.
    /// </summary>
    private GlobalEnums.DamageMode counterGuardOriginalDamageMode;
    private bool counterGuardOriginalPlayerInvincible;
    private Coroutine? counterGuardRoutine;
    private Coroutine? counterThrustFlurryRoutine;
    private HealthManager? counterGuardTarget;
    private GameObject? counterGuardDamageSource;
    private CounterGuardVictim counterGuardVictim;
    /// <summary>
    /// Static clips and audio are shared across components, with counterAssetsAttempted marking
    /// that the lookup ran.
    /// </summary>
    private static bool counterAssetsAttempted;
    private static tk2dSpriteAnimationClip? counterParryStanceClip;
    private static tk2dSpriteAnimationClip? counterParryRecoverClip;
    private static tk2dSpriteAnimationClip? counterParryClashClip;
    private static tk2dSpriteAnimationClip? counterWandererChargeClip;
    private static AudioClip? counterRapidSlashAudio;
    private static AudioClip? counterRapidStabAudio;
    private HeroBox? counterHeroBox;
    private tk2dSpriteAnimator? counterBodyAnimator;
    private bool counterBodyAnimatorWasRealtime;
    private bool counterBodyAnimatorRealtimeOverridden;
    private WeaverImportedHornetBody? counterImportedBody;
    private tk2dSpriteAnimator? counterStunPoseAnimator;
    private tk2dSprite? counterStunPoseSprite;
    private tk2dSpriteAnimationClip? counterStunPoseClip;
    private tk2dSpriteAnimationClip? counterStunPoseOriginalClip;
    private bool counterStunPoseWasPlaying;
    private float counterStunPoseStartedAt;
    private float counterParryChargeSpent;
    private int counterParryChainIndex;
    private float counterParryChainExpiresAt;
    private static AudioClip? counterSwingClip;
    private static bool counterSwingClipResolved;
    /// <summary>
    /// Anticipation (0.13), arc (0.34), slam (0.11) and recovery (0.16) add up to 0.74 for the
    /// throw.
    /// </summary>
    private const float CounterParryAnticDuration = 0.09f;
    private const float CounterThrowAnticDuration = 0.13f;
    private const float CounterThrowArcDuration = 0.34f;
    private const float CounterThrowSlamDuration = 0.11f;
    private const float CounterThrowRecoverDuration = 0.16f;
    /// <summary>
    /// An arc of 180° at radius 2.65 is a half circle about 2.65 × π ≈ 8.33 long.
    /// </summary>
    private const float CounterThrowRadius = 2.65f;
    private const float CounterThrowArcDegrees = 180f;
    private const float CounterThrowSlamProbe = 12f;
    private const int CounterThrowStunPoseFps = 12;
    /// <summary>
    /// This is internal, so other types in the assembly can read the 0.07 freeze; it is longer than
    /// the 0.045 start freeze and shorter than the 0.16 slam freeze.
    /// </summary>
    internal const float CounterParrySuccessFreeze = 0.07f;
    private const float CounterThrowStartFreeze = 0.045f;
    private const float CounterThrowLiftFreeze = 0.06f;
    private const float CounterThrowSlamFreeze = 0.16f;
    /// <summary>
    /// The start (0.25), lift (0.25) and slam (0.5) shares add up to exactly 1.0.
    /// </summary>
    private const float CounterThrowStartShare = 0.25f;
    private const float CounterThrowLiftShare = 0.25f;
    private const float CounterThrowSlamShare = 0.5f;
    private const float CounterThrowMinBehindDistance = 0.9f;

    private const int CrossSlashSkillPassCount = 6;
    private const float CrossSlashSkillRadius = 5.6f;
    /// <summary>
    /// The native glow lasts 0.7, and the pass-timing scale below is derived from that value.
    /// </summary>
    private const float CrossSlashNativeAttackGlowStartTime = 1.0333333f;
    private const float CrossSlashNativeAttackGlowDuration = 0.7f;
    private const float CrossSlashOriginalPassDuration = 0.11f;
    private const float CrossSlashOriginalPassPause = 0.045f;
    /// <summary>
    /// The 0.885 sequence is six passes of 0.11 plus five pauses of 0.045: 0.66 + 0.225 = 0.885.
    /// </summary>
    private const float CrossSlashOriginalPassSequenceDuration = 0.885f;
    /// <summary>
    /// 0.79096043 is 0.7 / 0.885, which scales the original 0.885 pass sequence to the 0.7 native
    /// glow duration.
    /// </summary>
    private const float CrossSlashPassTimingScale = 0.79096043f;
    private const float CrossSlashSkillEntryDuration = 0.1f;
    /// <summary>
    /// The pass duration is 0.11 × 0.79096043 and the pause is 0.045 × 0.79096043. Six scaled
    /// passes plus five scaled pauses total 0.522 + 0.178 = 0.7, so changing the scale or the
    /// originals means recomputing both values.
    /// </summary>
    private const float CrossSlashSkillPassDuration = 0.087005645f;
    private const float CrossSlashSkillPassPause = 0.035593223f;
    private const float CrossSlashSkillPostPassPause = 0.045f;
    private const float CrossSlashSkillPreSlamPause = 0.13f;
    /// <summary>
    /// Going from 78 to the 110 cap at an acceleration of 260 takes (110 − 78) / 260 ≈ 0.123.
    /// </summary>
    private const float CrossSlashSkillSlamSpeed = 78f;
    private const float CrossSlashSkillSlamMaxSpeed = 110f;
    private const float CrossSlashSkillSlamAcceleration = 260f;
    private const float CrossSlashSkillMaxSlamDrop = 24f;
    /// <summary>
    /// The slam rises 1.6 over 0.12 before dropping, and the drop is capped at 24, well below the
    /// 200 probe range.
    /// </summary>
    private const float CrossSlashSkillSlamApexHeight = 1.6f;
    private const float CrossSlashSkillSlamRiseDuration = 0.12f;
    private const float CrossSlashSkillSlamProbeRange = 200f;
    /// <summary>
    /// The 1.4-second carry limit is shorter than the 5.5-second watchdog below.
    /// </summary>
    private const float CrossSlashSkillSlamMaxCarrySeconds = 1.4f;
    private const float CrossSlashSkillHazardReleaseHeight = 3f;
    private const float CrossSlashSkillHazardHurlDuration = 0.14f;
    private const float CrossSlashSkillDustSpacing = 1.5f;
    private const float CrossSlashSkillDustWaveSpeed = 45f;
    private const float CrossSlashSkillSlamHeroHeadroom = 0.15f;
    private const float CrossSlashSkillExitInvulnerabilitySeconds = 0.8f;
    private const float CrossSlashSkillTravelRadiusScale = 0.74f;
    private const float CrossSlashSkillRushCaptureRadius = 0.9f;
    private const float CrossSlashSkillRushCaptureSpacing = 0.5f;
    private const float CrossSlashSkillWatchdogSeconds = 5.5f;
    private const float CrossSlashSkillHitDamage = 0.3f;
    /// <summary>
    /// Slam damage is 1.2 plus 0.08 per unit of height, so a 10-unit drop would add 0.8 for a total
    /// of 2.0 if the full height counts.
    /// </summary>
    private const float CrossSlashSkillSlamDamage = 1.2f;
    private const float CrossSlashSkillHeightDamagePerUnit = 0.08f;
    /// <summary>
    /// Scaling the 5.6 skill radius gives 5.6 × 0.9 = 5.04 for capture and 5.6 × 0.74 = 4.144 for
    /// travel; a scan interval of 0.05 is 20 scans per second.
    /// </summary>
    private const float CrossSlashSkillCaptureRadiusScale = 0.9f;
    private const float CrossSlashSkillCaptureScanInterval = 0.05f;
    private bool crossSlashSkillActive;
    private Coroutine? crossSlashSkillRoutine;
    private GameObject? crossSlashZoneRoot;
    /// <summary>
    /// UnityEngine.Vector2 is the same type as the plain Vector2 used elsewhere, because
    /// UnityEngine is imported.
    /// </summary>
    private UnityEngine.Vector2 crossSlashReturnPosition;
    /// <summary>
    /// A nullable Vector3 uses HasValue to separate having no impact point from a real point at the
    /// origin.
    /// </summary>
    private Vector3? crossSlashSlamImpactPoint;
    private int crossSlashReturnSceneHandle;
    private bool crossSlashRelinquishedControl;
    private bool crossSlashBounceOnCleanup;
    private bool crossSlashFinishedNormally;
    private float crossSlashStartedAt;
    private float nextCrossSlashSuppressionRefresh;
    private float nextCrossSlashCaptureScan;
    private Vector2 crossSlashCaptureCentre;
    private float crossSlashCaptureRadius;
    private bool crossSlashCaptureCircleValid;
    private bool crossSlashCleanupInProgress;
    private bool crossSlashInvulnerablePhase;
    private bool crossSlashProtectionActive;
    /// <summary>
    /// The exit protection keeps its own damage mode and invincibility values plus a version
    /// counter, so it does not share fields with the main cross-slash protection above.
    /// </summary>
    private GlobalEnums.DamageMode crossSlashOriginalDamageMode;
    private bool crossSlashOriginalPlayerInvincible;
    private float nextCrossSlashProtectionRefresh;
    private Coroutine? crossSlashExitProtectionRoutine;
    private bool crossSlashExitProtectionActive;
    private int crossSlashExitProtectionVersion;
    private GlobalEnums.DamageMode crossSlashExitOriginalDamageMode;
    private bool crossSlashExitOriginalPlayerInvincible;
    private Collider2D[]? crossSlashHeroColliders;
    private Coroutine? crossSlashCameraRoutine;
    private bool crossSlashCameraFocusActive;
    private bool crossSlashCameraHardLock;
    private UnityEngine.Vector2 crossSlashCameraFocus;
    private static tk2dSpriteAnimationClip? crossSlashSlamClip;
    private static tk2dSpriteAnimationClip? crossSlashSlamLandClip;
    private static bool crossSlashSlamClipsAttempted;
    /// <summary>
    /// These are UnityEngine.AnimationClip assets for Unity's own animation system, a different
    /// type from the tk2dSpriteAnimationClip fields above.
    /// </summary>
    private static UnityEngine.AnimationClip? crossSlashReadyClip;
    private static UnityEngine.AnimationClip? crossSlashTowerClip;
    private static UnityEngine.AudioClip? crossSlashTowerPrepareAudio;
    private static UnityEngine.AudioClip? crossSlashTowerAttackAudio;
    private static UnityEngine.AudioClip? crossSlashTowerSlamAudio;
    private static GameObject? crossSlashZoneTemplate;
    private Renderer? skillHeroSortingRenderer;
    private int skillHeroSortingLayerBackup;
    private int skillHeroSortingOrderBackup;
    /// <summary>
    /// An int cannot be null, so this flag records whether the two backup ints hold values that
    /// need restoring.
    /// </summary>
    private bool skillHeroSortingRaised;

    private const int SprintExecHitCount = 3;
    /// <summary>
    /// Three passes of 0.055 total 0.165, and adding the 0.075 entry and 0.13 exit gives 0.37 if
    /// they run in sequence.
    /// </summary>
    private const float SprintExecPassDuration = 0.055f;
    private const float SprintExecEntryDuration = 0.075f;
    private const float SprintExecExitDuration = 0.13f;
    /// <summary>
    /// A stretch of 0.95 and a squash of 0.52 set the body proportions during the sprint.
    /// </summary>
    private const float SprintBodyVisualStretch = 0.95f;
    private const float SprintBodyVisualSquash = 0.52f;
    private const float SprintBodyBlurAlpha = 0.34f;
    private const float SprintBodyBlurLife = 0.055f;
    private const float SprintBodyBlurSpacing = 0.45f;
    /// <summary>
    /// Twelve blur samples spaced 0.45 apart span 5.4, and each sample lasts 0.055.
    /// </summary>
    private const int SprintBodyBlurMaxSamples = 12;
    /// <summary>
    /// The danger radius of 2.4 sits inside the 4.2 enemy radius, and the 26 scan radius is far
    /// larger than either.
    /// </summary>
    private const float SprintSafeExitEnemyRadius = 4.2f;
    private const float SprintSafeExitDangerRadius = 2.4f;
    private const int SprintSafeExitPathSamples = 6;
    private const float SprintSafeExitDangerLookahead = 0.9f;
    private const float SprintSafeExitDangerScanRadius = 26f;
    private bool sprintExecActive;
    private DashStabNailAttack? sprintExecDashStab;
    private Coroutine? sprintExecRoutine;
    private float sprintExecCooldownUntil;
    private tk2dSpriteAnimationClip? sprintExecStrikeClip;
    private tk2dSpriteAnimationClip? sprintExecFlyClip;
    private tk2dSpriteAnimation? sprintExecEffectLibrary;
    private tk2dSpriteAnimationClip? sprintExecEffectClip;
    private bool sprintExecClipsResolved;
    /// <summary>
    /// Two flags are kept here: one for the original invincibility value and one for whether this
    /// move set it, which lets the two states be told apart.
    /// </summary>
    private bool sprintExecOriginalPlayerInvincible;
    private bool sprintExecSetPlayerInvincible;
    private tk2dSprite? sprintExecHeroSprite;
    /// <summary>
    /// Color is a struct, so this field holds its own copy of the sprite's color.
    /// </summary>
    private Color sprintExecHeroSpriteColor;
    private bool sprintExecHeroSpriteHidden;
    private GameObject? sprintBodyProxy;
    private tk2dSprite? sprintBodyProxySprite;
    private Renderer? sprintBodyProxyRenderer;
    private float nextSprintBlurOrphanCleanupTime;
    private bool sprintExecEffectFlip;
    private float nextSprintDebugLogTime;

    private const float DashChargeVoiceVolume = 0.7f;
    private const float DashChargeVoiceFade = 0.1f;
    private const float DashChargeVoiceLeadIn = 0.15f;
    private const float DashCollisionFallbackAttackDuration = 0.17f;
    /// <summary>
    /// The 0.06 hitstop is shorter than the 0.135 invulnerability window.
    /// </summary>
    private const float DashCollisionInvulnerability = 0.135f;
    private const float DashCollisionHitstop = 0.06f;
    /// <summary>
    /// A hold threshold of 0.08 is just under the 0.1 voice fade.
    /// </summary>
    private const float DashChargeVoiceHoldThreshold = 0.08f;
    private const string DashCollisionBonkClipName = "Sprint Bonk";
    /// <summary>
    /// The static voice clips carry a loaded flag, because an empty or null array alone cannot show
    /// whether loading ran.
    /// </summary>
    private static AudioClip[]? dashChargeVoices;
    private static bool dashChargeVoicesLoaded;
    private AudioSource? dashChargeVoiceSource;
    private WeaverChargeShake? dashChargeShake;
    private GameObject? dashChargeEnergyRoot;
    private float dashChargeEnergyDirection;
    private bool dashCollisionActive;
    private WeaverImportedHornetBody? dashCollisionImportedBody;
    private float dashCollisionInvulnerableUntil;
    private bool dashCollisionMotionActive;
    private bool dashCollisionCleanupPending;
    private bool dashCollisionLockVerticalMotion;
    private float dashCollisionDesiredVelocityX;
    private float dashCollisionLockedY;
    /// <summary>
    /// The enum cannot be null, so dashCollisionInterpolationCaptured tells whether this field
    /// holds a real captured value or only its default, None.
    /// </summary>
    private RigidbodyInterpolation2D dashCollisionOriginalInterpolation;
    private bool dashCollisionInterpolationCaptured;
    private float dashCollisionDirection;
    private float dashCollisionRunSpeed;
    private tk2dSpriteAnimationClip? dashCollisionBonkClip;
    private bool dashCollisionSkidding;
    private RunEffects? dashCollisionSkidDust;

    /// <summary>
    /// Going from the initial 44 to the 62 cap at an acceleration of 220 takes (62 − 44) / 220 ≈
    /// 0.082; at 62 for the full 1.5 maximum duration, the dive would cover 93 units.
    /// </summary>
    private const float DownDiveInitialFallSpeed = 44f;
    private const float DownDiveAcceleration = 220f;
    private const float DownDiveMaxFallSpeed = 62f;
    private const float DownDiveVoiceInterval = 0.34f;
    private const float DownDiveMaxDuration = 1.5f;
    private const float DownDiveCooldown = 0.16f;
    /// <summary>
    /// The blade box is 3.5 wide and 2.3 tall, and is offset 1.5 downward.
    /// </summary>
    private const float DownDiveBladeWidth = 3.5f;
    private const float DownDiveBladeHeight = 2.3f;
    private const float DownDiveBladeOffsetY = -1.5f;
    private const float DownDiveHitstopHold = 0.065f;
    private const float DownDiveStunPerHit = 0.18f;
    private const float DownDiveSwingDuration = 0.27f;
    private const float DownDiveEnemyExitDuration = 0.28f;
    /// <summary>
    /// The miss exit speed is 9 horizontally against 2.5 vertically.
    /// </summary>
    private const float DownDiveMissExitSpeedX = 9f;
    private const float DownDiveMissExitSpeedY = 2.5f;
    /// <summary>
    /// Asset paths are matched as exact strings, including case, spaces and the extension.
    /// </summary>
    private const string DownDiveNativeAnimationAsset = "Assets/Animations/Knight.prefab";
    private const string DownDiveNativeBodyAnimationAsset = "Assets/Animations/Cutscene/Crest Get Anim.prefab";
    private const string DownDiveNativeBladeClipName = "DownSlashEffect";
    private const string DownDiveNativeAudioAsset = "";
    private const string DownDiveNativeSwingClipName = "";
    private bool downDiveActive;
    private bool downDiveSwingMotionActive;
    private bool downDiveEnemyExitActive;
    private bool downDiveSideRecoilActive;
    private Vector2 downDiveSwingStartPosition;
    private float downDiveSwingElapsed;
    private float downDiveSwingDirection;
    private Coroutine? downDiveRoutine;
    private float downDiveCooldownUntil;
    private bool downDiveAnimStopped;
    private GameObject? downDiveVisualRoot;
    private tk2dSpriteAnimator? downDiveBladeAnimator;
    private tk2dSpriteAnimator? downDiveBladeInnerAnimator;
    private Renderer? downDiveBladeRenderer;
    private Renderer? downDiveBladeInnerRenderer;
    private float downDiveBladeVisualStartedAt;
    private MaterialPropertyBlock? downDiveBladeMaterialBlock;
    private AudioSource? downDiveSwingSource;
    /// <summary>
    /// Static native assets are guarded by resolved flags, so every component shares one lookup
    /// result.
    /// </summary>
    private static bool downDiveNativeAssetsResolved;
    private static tk2dSpriteAnimation? downDiveNativeBladeLibrary;
    private static tk2dSpriteAnimationClip? downDiveNativeBladeClip;
    private static tk2dSpriteAnimationClip? downDiveNativeBodyStabClip;
    private static AudioClip? downDiveNativeSwingClip;
    private static bool downDiveBladeWhiteMaskResolved;
    private static Texture2D? downDiveBladeWhiteMask;
    private static bool downDiveSwingResolved;
    private static AudioClip? downDiveSwingClip;
    private float nextSwallowedDownAttackLog;

    private const float ExecutionRecoveryDelay = 10f;
    private const float ExecutionRecoveryDistance = 24f;
    /// <summary>
    /// Eighteen passes is more than four times the four bullet waves in the next constant.
    /// </summary>
    private const int AllOutRushPassCount = 18;
    private const int DeltaruneBulletWaveCount = 4;
    private const int DeltaruneFrenzySlashCount = 10;
    private const float DeltaruneHeartHopInterval = 0.12f;
    private const int FinalExecutionHealthThreshold = 35;
    /// <summary>
    /// Unity sorting orders are 16-bit values from −32768 to 32767, and 30000 fits within that
    /// range.
    /// </summary>
    private const int FinalExecutionOverlayOrder = 30000;
    private bool executionActive;
    private Coroutine? executionRoutine;
    private HealthManager? executionTarget;
    private bool executionTargetCaptured;
    private bool executionPinsTargetToHero;
    private bool executionTargetBlacklisted;
    private bool executionPreservesEnemyState;
    private Rigidbody2D? executionTargetBody;
    private GameObject? executionEnemyRoot;
    private float executionTargetGravity;
    private Vector3 executionRootOffset;
    private bool linkFinisherCompleted;
    private int executionRecoveryWatchVersion;
    private GameObject? finalBodyCurtain;
    private GameObject? finalBodyWake;
    private Renderer? finalCurtainHiddenBody;
    private bool finalCurtainBodyWasEnabled;
    private bool deltaruneStageActive;
    private RenderTexture? deltaruneRenderTexture;
    private Camera? deltarunePixelCamera;
    private GameObject? deltarunePixelCameraGo;
    private GameObject? deltaruneScreenQuad;
    private MeshRenderer? deltaruneScreenRenderer;
    private GameObject? deltaruneBoardRoot;
    private SpriteRenderer? deltaruneHeart;
    private Sprite? deltaruneArrowSprite;
    private FinalAssistSilhouette deltaruneHornet;
    private Vector2 deltaruneHornetBasePosition;
    private bool deltaruneHornetFaceRight;
    private Vector2 deltaruneEnemyHome;
    private Vector3 deltaruneEnemyBaseScale;
    private bool deltaruneEnemyTransformLocked;
    private GameObject? finalDialogueSpeaker;
    private bool finalNativeDialogueOwned;
    private bool finalDialogueTalkStateCaptured;
    private bool finalDialogueTalkWasBlocked;
    private bool finalExecutionActive;
    private GameObject? finalOverlay;
    private Texture2D? finalOverlayTexture;
    private Sprite? finalOverlaySprite;
    private Vector3 finalHeroPosition;
    private Vector3 finalEnemyPosition;
    private Vector3 finalEnemyScale;
    private Quaternion finalEnemyRotation;
    private bool finalStageCreated;
    private int finalStageSortingLayer;
    /// <summary>
    /// Static clip arrays and their attempted flags are shared across components, so a load tried
    /// by one instance counts for all.
    /// </summary>
    private static AudioClip[]? runtimeFinalTauntClips;
    private static AudioClip[]? runtimeFinalDialogueClips;
    private static AudioClip? bossFinalHitClip;
    private static bool bossFinalHitAttempted;
    private static bool runtimeFinalTauntAttempted;
    private static bool runtimeFinalDialogueAttempted;
    private AudioSource? finalExecutionVoiceSource;
    private bool finalHudStateCaptured;
    private bool finalHudWasHidden;
    private Vector2 finalStageHeroBasePosition;
    private Vector3 finalStageEnemyBasePosition;
    private Vector2 finalStageShakeOffset;
    private int finalStageShakeVersion;
    private Texture2D? finalWhitePixelTexture;
    private Sprite? finalWhitePixelSprite;
    private bool finalStageForceEffectSilhouette;
    private bool finalHitEffectsBehindHero;
    private static GameObject? cachedExecutionEffectPrefab;
    /// <summary>
    /// This request string sits beside the cached prefab, so a different request can be told apart
    /// from the one already cached.
    /// </summary>
    private static string? cachedExecutionEffectRequest;
    private tk2dSpriteAnimator? finalBossAnimator;
    private HealthManager? finalBossStunTarget;

    /// <summary>
    /// The lunge reach of 16.5 is above the 15 search radius, which is above the 14.3 leap reach.
    /// </summary>
    private const float HeartGrabLungeMaxDistance = 16.5f;
    private const float HeartGrabLeapMaxDistance = 14.3f;
    private const float HeartGrabCarryMaxSeconds = 1.5f;
    private const float HeartGrabSlideSeconds = 0.4f;
    private const float HeartGrabReach = 1.35f;
    private const float HeartGrabSearchRadius = 15f;
    private const float HeartGrabCooldown = 0.35f;
    private const float HeartGrabAttachSeconds = 0.3f;
    private const float HeartGrabStruggleSeconds = 0.3f;
    private const float HeartGrabSettleDelay = 0.16f;
    private const float HeartGrabLandSeconds = 0.32f;
    /// <summary>
    /// These frame times correspond to about 14.3 fps (0.07), 25 fps (0.04), 11.1 fps (0.09) and
    /// 28.6 fps (0.035).
    /// </summary>
    private const float HeartGrabAnticFrameSeconds = 0.07f;
    private const float HeartGrabLeapAnticFrameSeconds = 0.04f;
    private const float HeartGrabRipFrameSeconds = 0.09f;
    private const float HeartGrabTumbleFrameSeconds = 0.035f;
    /// <summary>
    /// Eight hits of 0.55 total 4.4, and spacing them 0.07 apart leaves seven gaps, 0.49, between
    /// the first and last.
    /// </summary>
    private const int HeartGrabBossHits = 8;
    private const float HeartGrabBossHitDamage = 0.55f;
    private const float HeartGrabBossHitInterval = 0.07f;
    private const int HeartGrabSilkReward = 6;
    private bool heartGrabActive;
    private Coroutine? heartGrabRoutine;
    private WeaverImportedHornetBody? heartGrabBody;
    private float heartGrabCooldownUntil;
    private bool heartGrabRelinquishedControl;
    /// <summary>
    /// Gravity is a float that cannot be null, so heartGrabGravityHeld records whether this field
    /// holds a saved value.
    /// </summary>
    private float heartGrabOriginalGravity;
    private bool heartGrabGravityHeld;
    private Vector2 heartGrabTravelDirection;
    private float heartGrabTravelSpeed;
    private bool heartGrabBindHeld;

    private const string SilkStreamPrefix = "WeaverCrest.Assets.Imported.PhantomSilkStream.";
    private const float SilkStreamGushSeconds = 0.75f;
    /// <summary>
    /// The static silk stream assets share a single resolved flag, set once for the whole group.
    /// </summary>
    private static Material? silkStreamWebMaterial;
    private static Material? silkStreamWispyMaterial;
    private static Sprite? silkStreamJetSprite;
    private static AudioClip? silkStreamBurstClip;
    private static AudioClip? silkStreamGoutClip;
    private static bool silkStreamAssetsResolved;

    private const string Hk1HornetVoiceResourcePrefix = "WeaverCrest.Assets.Imported.HK1HornetVoice.";
    /// <summary>
    /// A chance of 0.40 is two in five.
    /// </summary>
    private const float BackstepVoiceChance = .40f;
    private static AudioClip? importedHornetDashSound;
    private static AudioClip[]? counterOpeningVoices;
    private static AudioClip[]? counterRecoveryVoices;
    private static AudioClip[]? backstepVoices;

    private RunEffects? weaverSprintDust;
    private GameObject? weaverSprintLines;
    private static tk2dSpriteAnimationClip? laceDownstabBurst;

    /// <summary>
    /// Eight steps of 0.0016 allow at most 0.0128 of simulated time per frame.
    /// </summary>
    private const float WeaverTimeCastPhysicsMaxStep = 0.0016f;
    private const int WeaverTimeCastPhysicsMaxStepsPerFrame = 8;
    private PlayMakerFSM? cachedNativeSkillFsm;
    private bool weaverTimeCastPhysicsOwned;
    private bool nativeSilkCastRunning;
    private bool nativeQuickCast;
    private int nativeSilkCastFrame;
    private float nativeSilkCastDeadline;
    private bool weaverTimeSkillCasting;
    private bool weaverTimeSkillHitConfirmed;
    private float weaverTimeSkillDeadline;
    private float weaverTimeSkillFinishedAt;

    private const float NormalAttackAdvanceDuration = 0.18f;
    private bool normalAttackAdvanceActive;
    private int normalAttackAdvanceStep;
    private float normalAttackAdvanceDirection;
    private float normalAttackAdvanceStartX;
    private float normalAttackAdvanceDistance;
    private float normalAttackAdvanceSpeed;
    private float normalAttackAdvanceUntil;

    /// <summary>
    /// Six hits at a multiplier of 0.3 total 1.8.
    /// </summary>
    private const float OneHitCounterDamageMultiplier = 0.3f;
    private const int OneHitCounterHitCount = 6;
    private const float OneHitCounterPostInvulnerability = 1.0f;
    private const float OneHitCounterSlashLifetime = 0.21f;
    private const float OneHitCounterFacingRecoveryLock = 0.12f;
    /// <summary>
    /// At 12 fps each loop frame lasts about 0.083, and the loop begins at frame 3.
    /// </summary>
    private const float OneHitBodyLoopFps = 12f;
    private const float OneHitBodyOpeningFrameTravelFraction = 0.18f;
    private const int OneHitBodyLoopFirstFrame = 3;
    private const string OneHitSlashPrefabAsset = "Assets/Prefabs/Enemies/Hit Effects/Thread Sphere Slash.prefab";
    /// <summary>
    /// Bundle names are lowercase while asset paths keep their case, and each must match its exact
    /// spelling.
    /// </summary>
    private const string OneHitBodyBundle = "atlases_assets_assets/sprites/_atlases/heart_deaths.spriteatlas.bundle";
    private const string OneHitBodyAtlasAsset = "Assets/Sprites/_Atlases/Heart_Deaths.spriteatlas";
    private const string OneHitBodyEmbeddedResourcePrefix = "WeaverCrest.Assets.Effects.OneHitBody.";
    private const string OneHitSlashPrefabBundle = "sharedeffects_assets_all.bundle";
    private const string OneHitSlashAnimationBundle = "animations_assets_shared.bundle";
    private const string OneHitSlashAtlasBundle = "atlases_assets_assets/sprites/_atlases/hornet.spriteatlas.bundle";
    private static bool oneHitCounterAssetsResolved;
    private static Sprite[]? oneHitBodySprites;
    private static GameObject? oneHitSlashPrefab;
    private GameObject? oneHitCounterBodyVisual;
    private SpriteRenderer? oneHitCounterBodyRenderer;
    private Renderer? oneHitCounterSourceRenderer;
    private tk2dSprite? oneHitCounterSourceSprite;
    private Material? oneHitCounterBodyMaterial;
    private MaterialPropertyBlock? oneHitCounterBodyProperties;
    private bool oneHitCounterAnimationControlStopped;
    private float oneHitCounterFacingLockUntil;
    private tk2dSpriteAnimator? oneHitCounterVictimAnimator;
    private tk2dSpriteAnimationClip? oneHitCounterVictimOriginalClip;
    private tk2dSpriteAnimationClip? oneHitCounterVictimHoldClip;
    private bool oneHitCounterVictimWasPlaying;
    private float oneHitCounterVictimOriginalFps;

    private NailSlash? weaverParrySlash;
    private WeaverAttackProfile? weaverParryProfile;

    private float chargedWhipParryProbeUntil;
    private float nextWeaverClashFreezeAt;

    /// <summary>
    /// Rise (0.18), telegraph (0.58) and fall (0.12) total 0.88, which is shorter than the 1.2
    /// native focus clip.
    /// </summary>
    private const float PhantomDiveMaxDescentSeconds = 4f;
    private const float PhantomDiveRiseDuration = 0.18f;
    private const float PhantomDiveTelegraphDuration = 0.58f;
    private const float PhantomDiveNativeFocusClipDuration = 1.2f;
    private const float PhantomDiveFallDuration = 0.12f;
    private const float PhantomDiveNoTargetHoverDuration = 0.24f;
    private const float PhantomDiveNoTargetReturnDuration = 0.24f;
    private const float PhantomDiveSkyHeight = 12f;
    private const float PhantomDiveImpactWidth = 10.291615f;
    private const float PhantomDiveTargetRange = 11.5f;
    private const float PhantomDiveImpactHeight = 12f;
    private const float PhantomDiveLaunchDuration = 0.42f;
    /// <summary>
    /// A base of 2 plus 0.22 per unit of height would give 2 + 12 × 0.22 = 4.64 for a 12-unit drop
    /// if the full height counts.
    /// </summary>
    private const float PhantomDiveBaseDamage = 2f;
    private const float PhantomDiveHeightDamagePerUnit = 0.22f;
    private const float PhantomDiveMinDragHeight = 0.75f;
    private const float PhantomDiveWallDamage = 1.25f;
    private const float PhantomDivePostImpactInvulnSeconds = 1.2f;
    /// <summary>
    /// A depth step of 0.001 separates stacked effects, and that gap stays far below a single world
    /// unit.
    /// </summary>
    private const float EffectDepthStep = 0.001f;
    private float phantomDiveAimMinX;
    private float phantomDiveAimMaxX;
    private float phantomDiveAimScanY;
    private float phantomDiveAimReferenceY;
    private float phantomDiveAimVelocity;
    private bool phantomDiveAimBlockLogged;
    /// <summary>
    /// The two flags separate the body's original simulated state from whether this move is
    /// currently holding it.
    /// </summary>
    private bool phantomDiveBodyWasSimulated;
    private bool phantomDiveBodySimulationHeld;
    private bool phantomDiveLightDetached;
    private bool phantomDiveLandingBounce;
    private bool phantomDiveLandingFound;
    private bool phantomDiveLandingWater;
    private Vector2 phantomDiveLandingPoint;
    private bool phantomDiveActive;
    private Coroutine? phantomDiveRoutine;
    private bool phantomDiveRelinquishedControl;
    private bool phantomDiveProtectionActive;
    private GlobalEnums.DamageMode phantomDiveOriginalDamageMode;
    private bool phantomDiveOriginalPlayerInvincible;
    private float phantomDiveTrueInvulnerabilityUntil;
    private bool scriptedSkillControlChangeAllowed;
    private GameObject? phantomDiveFocusRoot;
    private SpriteRenderer? phantomDiveRangeRenderer;
    private SpriteRenderer? phantomDiveLightRenderer;
    private SpriteRenderer? phantomDiveGroundRenderer;
    private SpriteRenderer? phantomDiveWideGroundRenderer;
    private Animator? phantomDiveFocusAnimator;
    private Vector3 phantomDiveRangeBaseScale;
    private Vector3 phantomDiveWideGroundBaseScale;
    private static bool phantomDiveAssetsAttempted;
    private static RuntimeAnimatorController? phantomDiveFocusController;
    private static RuntimeAnimatorController? phantomDiveBlastController;
    private static Sprite? phantomDiveLightColumnSprite;
    private static Sprite? phantomDiveCoreGlowSprite;
    private static Sprite? phantomDiveBlastGlowSprite;
    private static Sprite[]? phantomDiveBlastFrames;
    private static Material? phantomDiveScreenMaterial;
    private static Material? phantomDiveBlastMaterial;
    private static Material? phantomDiveDefaultMaterial;
    private static AudioClip? phantomDiveJumpAnticClip;
    private static AudioClip? phantomDiveJumpClip;
    private static AudioClip? phantomDiveDropAnticClip;
    private static AudioClip? phantomDiveImpactClip;
    private static tk2dSpriteAnimationClip? phantomDiveBindingLandClip;
    private static tk2dSpriteAnimationClip? phantomDiveRiseClip;
    /// <summary>
    /// Generic protection restore fields, separate from each move's own damage mode and
    /// invincibility pairs.
    /// </summary>
    private GlobalEnums.DamageMode protectionOriginalDamageMode;
    private bool protectionOriginalInvincible;

    /// <summary>
    /// The static bullet assets have separate lookup flags for the terrain effect, the sprite and
    /// the audio.
    /// </summary>
    private static GameObject? silkBulletTerrainEffectPrefab;
    private static bool silkBulletTerrainEffectLookupDone;
    private static Sprite? silkBulletSprite;
    private static Texture2D? silkBulletTexture;
    private static bool silkBulletSpriteLoadAttempted;
    private static AudioClip? silkBulletShotClip;
    private static AudioClip? silkBulletImpactClip;
    private static bool silkBulletAudioLoadAttempted;
    /// <summary>
    /// At speed 32 over a 1.2 lifetime, a bullet can travel 38.4 units, more than twice the 18
    /// volley range.
    /// </summary>
    private const float SilkBulletDefaultSpeed = 32f;
    private const float SilkBulletDefaultLaunchAngle = 10f;
    private const float SilkBulletDefaultGravity = 24f;
    private const float SilkBulletDefaultLifetime = 1.2f;
    /// <summary>
    /// Four bullets at 0.2 each add up to 0.8.
    /// </summary>
    private const float SilkBulletDefaultDamageMultiplier = 0.2f;
    private const float SilkBulletDefaultHitRadius = 0.35f;
    private const int SilkBulletDefaultVolleyCount = 4;
    private const float SilkBulletDefaultVolleySpread = 14f;
    private const float SilkBulletDefaultVolleyRange = 18f;
    /// <summary>
    /// At 64 pixels per unit in Unity's sprite sense, a 64-pixel texture spans one world unit.
    /// </summary>
    private const float SilkBulletPixelsPerUnit = 64f;
    private const float SilkBulletSpawnForwardOffset = 0.9f;
    private const float SilkBulletSpawnVerticalOffset = 1f;
    /// <summary>
    /// The effect name is an exact string, so case and spaces must match.
    /// </summary>
    private const string SilkBulletTerrainEffectName = "Nail Terrain Hit Effect";
    private const float SilkBulletShotVolume = 0.55f;
    private const float SilkBulletImpactVolume = 0.7f;

    private string? lastWeaverSprintStage;
    private int weaverSprintOrphanFrames;

    private bool sprintSustainMode;
    private bool sprintSustainExiting;
    private bool sprintSustainEndedByAttackRelease;
    private bool sprintSustainHitEnemy;
    private bool sprintSustainSceneTransitioning;
    private bool useLegacySprintExecution;
    private float sprintSustainDirection;
    private float sprintSustainRunSpeed;
    private float sprintSustainLastTapAt;
    private float sprintSustainCurrentComboGrace;
    private float sprintSustainTapCadence;
    private int sprintSustainTapCadenceSamples;
    private float sprintSustainNextStrikeAt;
    private float sprintSustainNextVoiceAt;
    private int sprintSustainBufferedStrikes;
    private int sprintSustainStrikeIndex;
    private Coroutine? sprintSustainControlRecoveryRoutine;
    private Vector2 sprintSustainEntryPosition;
    private HealthManager? sprintSustainTarget;
    private HealthManager? sprintSustainSlowedTarget;
    private Rigidbody2D? sprintSustainTargetBody;
    private float sprintSustainSlowUntil;
    private tk2dSpriteAnimationClip? sprintSustainWandererClip;
    private tk2dSpriteAnimationClip? sprintSustainWandererAltClip;
    private tk2dSpriteAnimationClip? sprintSustainWandererRecoilClip;
    private tk2dSpriteAnimationClip? sprintSustainCurrentBodyClip;
    private tk2dSpriteAnimation? sprintSustainFirstWeaverLibrary;
    private tk2dSpriteAnimationClip? sprintSustainFirstWeaverSliceClip;
    private AudioClip? sprintSustainFirstWeaverAttackClip;
    private AudioSource? sprintSustainFirstWeaverAttackSource;
    private string? sprintSustainNativeSprintState;
    private NailSlash? sprintSustainInteractionSlash;
    private Collider2D? sprintSustainInteractionCollider;
    private float sprintSustainNextClashFreezeAt;
    private bool sprintSustainResumeActive;
    private float sprintSustainResumeStartedAt;
    private float sprintSustainResumeDirection;
    private float sprintSustainResumeSpeed;
    private string? sprintSustainResumeState;
    private bool sprintSustainPostRetreatProtectionActive;
    private float sprintSustainPostRetreatProtectionUntil;
    private bool sprintSustainRetreatAnimationActive;
    private tk2dSprite? sprintSustainRetreatHeroSprite;
    private tk2dSpriteAnimator? sprintSustainRetreatHeroAnimator;
    private bool sprintSustainRetreatHeroAnimatorWasEnabled;
    private float sprintSustainRetreatAnimationProgress;
    private tk2dSpriteAnimationClip? sprintSustainRetreatPlaybackClip;
    private bool sprintSustainAssetsResolved;
    private bool sprintSustainAssetFailureLogged;
    private bool sprintSustainAudioFailureLogged;
    /// <summary>
    /// A strike interval of 0.16 with three buffered strikes covers 0.48.
    /// </summary>
    private const float SustainedSprintStrikeInterval = 0.16f;
    private const float SustainedSprintComboGrace = 0.42f;
    private const float SustainedSprintMinimumComboGrace = 0.18f;
    /// <summary>
    /// The 2.7 stand-off is exactly half the 5.4 hit range.
    /// </summary>
    private const float SustainedSprintStandOff = 2.7f;
    private const float SustainedSprintHitRange = 5.4f;
    private const float SustainedSprintHitHeight = 3.2f;
    private const float SustainedSprintDamage = 0.35f;
    /// <summary>
    /// The slow factor of 0.55 lasts 0.24, the same as the strike interval plus 0.08.
    /// </summary>
    private const float SustainedSprintEnemySlow = 0.55f;
    private const float SustainedSprintEnemySlowDuration = 0.24f;
    private const float SustainedSprintSliceInnerScale = 0.88f;
    private const int SustainedSprintMaxBufferedStrikes = 3;
    /// <summary>
    /// The 0.18 clash cooldown is much shorter than the 0.65 clash freeze cooldown.
    /// </summary>
    private const float SustainedSprintClashCooldown = 0.18f;
    private const float SustainedSprintClashFreezeCooldown = 0.65f;
    private const float SustainedSprintVoiceInterval = 0.34f;
    private const float SustainedSprintResumeBridgeMaxSeconds = 0.30f;
    private const float SustainedSprintPostRetreatInvulnerabilityDuration = 0.55f;
    /// <summary>
    /// First Weaver asset paths are matched as exact strings.
    /// </summary>
    private const string FirstWeaverCollectionAsset = "Assets/Collections/First Weaver Cln Data/First Weaver Cln.prefab";
    private const string FirstWeaverAnimationAsset = "Assets/Animations/Hornet Enemies/First Weaver Anim.prefab";
    private const string FirstWeaverAttackAudioAsset = "Assets/Audio/SFX/HornetEnemy/Spinner/widow_run_n_slash.wav";
    /// <summary>
    /// At a speed of 52, the 16 range is covered in about 0.308.
    /// </summary>
    private const float TargetedDiveSpeed = 52f;
    private const float TargetedDiveWindUpDistanceSpeed = 46f;
    private const float TargetedDiveRange = 16f;
    private const float TargetedDiveBladeReach = 0.85f;
    private const int TargetedDiveInvulnerabilitySteps = 6;
    private const float TargetedDiveLineOfSightSkip = 0.35f;

    private WeaverImportedHornetBody? downDiveImportedBody;
    private bool downDiveThrustMotionActive;
    /// <summary>
    /// The saved gravity is a float that cannot be null, so downDiveThrustGravityHeld records
    /// whether the value needs restoring.
    /// </summary>
    private bool downDiveThrustGravityHeld;
    private float downDiveThrustOriginalGravity;
    private Vector2 downDiveThrustVelocity;
    private Collider2D? downDiveThrustContact;
    private Collider2D? downDiveHeroCollider;
    private bool downDiveGroundSlideActive;
    private bool downDiveThrustLanded;
    private bool downDiveContactAllowsBounce;
    private RunEffects? downDiveSlideDust;
    private bool downDiveHeldNoTargetFlight;
    private float downDiveSlideFacing;
    private float downDiveStartHeight;
    /// <summary>
    /// Like the air spin pair, the tink probe and its flag are static and shared by all components.
    /// </summary>
    private static DamageEnemies? downDiveTinkProbe;
    private static bool downDiveTinkBounced;

    /// <summary>
    /// The 0.2 confirm window is shorter than the 0.3 vacate window.
    /// </summary>
    private const float PerfectDodgeConfirmWindow = 0.2f;
    private const float PerfectDodgeVacateWindow = 0.3f;
    private const int PerfectDodgeAttackLayerMask = 12587008;
    /// <summary>
    /// A hero scale of 0.35 is 4.375 times the 0.08 link scale.
    /// </summary>
    private const float LinkTimeScale = 0.08f;
    private const float HeroTimeScale = 0.35f;
    private const float PostLandingWindow = 0.75f;
    private const float WeaverTimeCooldownDuration = 1f;
    /// <summary>
    /// At 0.25, a volume of 0.8 becomes 0.2 if it is multiplied by this value.
    /// </summary>
    private const float MusicDuckMultiplier = 0.25f;
    private bool linkTimeActive;
    private bool linkRushStarted;
    private bool linkStartedFromScuttle;
    private float linkTimeEnds;
    private HealthManager? linkTarget;
    private tk2dSpriteAnimator? linkHeroAnimator;
    private bool linkHeroWasRealtime;
    private bool linkAwaitingLanding;
    private bool linkAttackBuffered;
    private bool suppressAttackUntilRelease;
    private bool wasBackflipping;
    private ToolItem? scuttlebraceTool;
    private bool perfectDodgeProbeArmed;
    private bool perfectDodgeProbeFromScuttle;
    private bool perfectDodgeProbeObservedMotion;
    private float perfectDodgeProbeEnds;
    private Vector2 perfectDodgeProbeLocalOffset;
    private Vector2 perfectDodgeProbeSize;
    private Vector2 perfectDodgeProbeOriginCenter;
    private Vector2 perfectDodgeProbeOriginSize;
    private Vector2 perfectDodgeProbePreviousCenter;
    private bool perfectDodgeProbeHasPreviousCenter;
    private TimeManager.TimeControlInstance linkTimeControl;
    private float linkCounterReadyAt;
    private AudioSource[]? duckedMusicSources;
    private float[]? duckedMusicVolumes;
    private float linkHeroGravity;
    private bool linkHeroPhysicsScaled;
    private bool chargeSlashVoiceResolved;
    private RandomAudioClipTable? chargeSlashVoiceTable;
    private bool chargeSlashVoiceFallbackLogged;
    private bool linkProtectionActive;
    private GlobalEnums.DamageMode linkOriginalDamageMode;
    private bool linkOriginalPlayerInvincible;
    private float nextLinkProtectionRefresh;
    private Collider2D[]? linkHeroColliders;
    private float nextGenericActionValueAward;
    /// <summary>
    /// The static bass clip and its search flag are shared across components.
    /// </summary>
    private static AudioClip? cachedBassClip;
    private static bool bassClipNameSearchDone;
    private int weaverTimeSkillCommitFrame;
}

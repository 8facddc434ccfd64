/*
 * Loads the Weaver crest as a BepInEx plugin. Awake binds the plugin's tuning entries through
 * WeaverReleaseConfig between its Begin and Complete calls. A few of those values are copied into
 * static fields of WeaverCombat and WeaverSlashSkin and kept in step through SettingChanged
 * handlers, and then every Harmony patch in the assembly is applied. If patching throws, the
 * patches are rolled back and Awake returns before the charm check, the runtime components and the
 * unlock loop are started. Otherwise a coroutine polls once a second to register the crest and its
 * skills with a ToolItemManager and re-run their unlock steps, each isolated so one failure cannot
 * stop the rest. OnDestroy shuts down the charm, recruitment and ally systems and then removes
 * every patch made under the plugin GUID.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

// Weaver Crest — a Hornet crest with its own moves, skills and configuration.
namespace WeaverCrestMod
{
    /// <summary>
    /// BepInEx identifies the plugin by PluginGuid from this attribute, and Awake reuses the same
    /// GUID as the Harmony id. The asset-helper dependency below is a hard one with a minimum
    /// version, so BepInEx will not load this plugin when it is missing or older. The second is a
    /// soft dependency, which only makes BepInEx load that plugin first when it is installed.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("org.silksong-modding.assethelper", "1.3.2")]
    [BepInDependency("codex.silksong.runeragerework", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class WeaverCrestPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Besides naming the plugin, this string is the Harmony id that both the failed-patch
        /// rollback and OnDestroy unpatch by. It is also handed to
        /// WeaverNeedolinCharm.ConfigurePatchReadiness and WeaverMaskPatchReport.Log, so all of
        /// these must agree on it.
        /// </summary>
        public const string PluginGuid = "codex.silksong.weavercrest";
        public const string PluginName = "Weaver Crest";
        public const string PluginVersion = "0.1.4";
        public const string CrestId = "Weaver_Codex";

        // Localisation sheet serving this mod's own strings.
        internal const string LocalisationSheet = "WeaverCrest";

        /// <summary>
        /// Assigned from the BepInEx Logger as the first statement of Awake. RunUnlockStep is
        /// static and logs through this field, so the unlock coroutine depends on Awake having set
        /// it before the coroutine starts; the order of statements in Awake ensures that.
        /// </summary>
        internal static ManualLogSource ModLog;

        // Seconds allowed between normal attacks in the three-hit combo.
        internal static ConfigEntry<float> ComboWindow;
        // Normal combo forward movement.
        internal static ConfigEntry<float> NormalOneForwardDistance;
        /// <summary>
        /// Bound in section Normal Combo Movement under key SecondAttackForwardDistance with
        /// default 2.4, while FirstAttackForwardDistance feeds the field above with 1.6. Both are
        /// limited to 0 to 3, and no forward-distance entry exists for the third hit.
        /// </summary>
        internal static ConfigEntry<float> NormalTwoForwardDistance;

        // Backstep dodge with invulnerability.
        internal static ConfigEntry<float> BackstepSpeed;
        /// <summary>
        /// Key Distance in section Backstep, default 10, range 0.5 to 14. Its description fixes a
        /// tap at up to 3.2 units, so this value governs how far a held Dash can carry the retreat.
        /// </summary>
        internal static ConfigEntry<float> BackstepDistance;
        /// <summary>
        /// Key InvulnerabilityDuration, default 0.15 s, range 0 to 0.5, counted in real time.
        /// BackstepDodgeExtension adds to this window only once a dodge has been confirmed.
        /// </summary>
        internal static ConfigEntry<float> BackstepInvulnerabilityDuration;
        // Real-time seconds of the Silk Waltz aim phase.
        internal static ConfigEntry<float> WaltzAimDuration;
        // Extra real-time seconds of invulnerability after a backstep confirms a dodge.
        internal static ConfigEntry<float> BackstepDodgeExtension;
        // BackstepAfterimageInterval: minimum real-time spacing between two red after-images. Shorter = denser trail.
        internal static ConfigEntry<float> BackstepAfterimageInterval;
        // BackstepAfterimageLifetime: lifetime of one pure-red after-image. Larger = more time on screen before fade.
        internal static ConfigEntry<float> BackstepAfterimageLifetime;
        // BackstepAfterimageOpacity: initial opacity of one pure-red after-image. 0 hides them, 1 is fully red, between is translucent.
        internal static ConfigEntry<float> BackstepAfterimageOpacity;
        /// <summary>
        /// Bound with a plain string description and an empty default, so no enemy is excluded
        /// until names are added. Entries are substrings, so one short fragment matches every enemy
        /// whose name contains it.
        /// </summary>
        internal static ConfigEntry<string> ExecutionBlacklist;
        /// <summary>
        /// Default 50, bound with a plain description and no AcceptableValueRange passed here. Its
        /// description gives 0 as the off value.
        /// </summary>
        internal static ConfigEntry<float> WallSlamDamage;

        // Counter-parry riposte.
        // Each parry drains a fraction of the Weaver Time charge bar.
        internal static ConfigEntry<float> CounterParryChargeCost1;
        /// <summary>
        /// Default 0.33 of the bar. With the defaults, four parries each begun inside ChainWindow
        /// of the one before cost 0.20, 0.33, 0.50 and 0.66 in turn, 1.69 bars in total. Every
        /// parry after the fourth keeps costing 0.66.
        /// </summary>
        internal static ConfigEntry<float> CounterParryChargeCost2;
        internal static ConfigEntry<float> CounterParryChargeCost3;
        /// <summary>
        /// Range 0 to 1 like the other three tiers. Its description makes it the cost of the fourth
        /// and of every later chained parry.
        /// </summary>
        internal static ConfigEntry<float> CounterParryChargeCost4;
        /// <summary>
        /// Key ChainWindow, default 12 s, range 0.5 to 15. When it lapses, the next parry drops
        /// back to ChargeCost1, so at the default a parry 13 s after the last one costs 0.20 again.
        /// </summary>
        internal static ConfigEntry<float> CounterParryChainWindow;
        /// <summary>
        /// Key ThrowDamage, measured in nail hits, default 2.4, range 0.2 to 6.
        /// </summary>
        internal static ConfigEntry<float> CounterParryThrowDamage;
        // Heart grab: scale of the silk gush rebuilt out of Phantom's death cutscene.
        internal static ConfigEntry<float> HeartGrabSilkStreamScale;
        // Silk Blink.
        internal static ConfigEntry<int> BlinkSilkCost;
        /// <summary>
        /// Key Distance in section Blink, default 10, range 2 to 14. This distance applies when no
        /// enemy in front qualifies for a blink behind it.
        /// </summary>
        internal static ConfigEntry<float> BlinkDistance;
        /// <summary>
        /// Key LockRange, default 14, range 3 to 20. At the defaults an enemy up to 14 units away
        /// can be blinked behind, while the enemy-free blink covers only 10.
        /// </summary>
        internal static ConfigEntry<float> BlinkLockRange;
        /// <summary>
        /// Key BackstabWindow, default 0.5 s, range 0 to 2. During it the next nail hit adds
        /// BackstabStun, which defaults to 1.6 with range 0 to 5.
        /// </summary>
        internal static ConfigEntry<float> BlinkBackstabWindow;
        internal static ConfigEntry<float> BlinkBackstabStun;
        /// <summary>
        /// Key BehindGap, default 2.3 world units between the enemy's body and Hornet, range 0.5 to
        /// 5.
        /// </summary>
        internal static ConfigEntry<float> BlinkBehindGap;
        /// <summary>
        /// Key DecoySeconds, default 0.3, range 0 to 2, with 0 described as off. An enemy she hits
        /// leaves the decoy state at once.
        /// </summary>
        internal static ConfigEntry<float> BlinkDecoySeconds;
        /// <summary>
        /// Bound under key InvulnerabilityAfter rather than the field's name, default 0.3, range 0
        /// to 1.5. It covers only the time after she reappears.
        /// </summary>
        internal static ConfigEntry<float> BlinkInvulnerability;
        // ---- Air Spin (multi-hit spin) tuning ----
        internal static ConfigEntry<float> AirSpinRangeScale;
        // Heart grab: the airborne lunge before the pull.
        internal static ConfigEntry<float> HeartGrabLungeAngle;
        /// <summary>
        /// Key LungeSpeed, default 52, range 20 to 110. Its description derives the Weaver Time
        /// leap from it at 80%, which is 41.6 units per second at the default.
        /// </summary>
        internal static ConfigEntry<float> HeartGrabLungeSpeed;
        // Metres she slides along with an airborne enemy once it has been driven into the ground.
        internal static ConfigEntry<float> HeartGrabSlideDistance;
        /// <summary>
        /// Key HoldOffsetBack, range 0 to 4. Together with HoldOffsetUp below, range -2 to 3, it
        /// places Hornet relative to the held enemy's centre during the stab and the pull.
        /// </summary>
        internal static ConfigEntry<float> HeartGrabHoldOffsetBack;
        internal static ConfigEntry<float> HeartGrabHoldOffsetUp;
        // The struggle: it ends when the heart is torn out, after a fixed number of hits.
        internal static ConfigEntry<int> HeartGrabPullPresses;
        /// <summary>
        /// Key PullHitDamage in nail hits, default 0.35, range 0 to 2. With the default five
        /// PullPresses the struggles deal 1.75 nail hits together, and by the description they
        /// cannot kill, leaving the kill to the tear.
        /// </summary>
        internal static ConfigEntry<float> HeartGrabPullHitDamage;
        // The finish: a lethal tear, and the pull back off the victim before it.
        internal static ConfigEntry<bool> HeartGrabLethalFinisher;
        /// <summary>
        /// Key PullDuration, default 0.5 s, range 0 to 2: time spent pulling back off the enemy
        /// before the tear.
        /// </summary>
        internal static ConfigEntry<float> HeartGrabPullDuration;
        /// <summary>
        /// Bound under key PullDistance, yet its description treats the value as a speed in units
        /// per second. At the defaults, 4 units per second over PullDuration 0.5 s moves her about
        /// 2 units.
        /// </summary>
        internal static ConfigEntry<float> HeartGrabPullDistance;
        /// <summary>
        /// Bound as TriggerClearance in section Air Spin. Its range starts at 1.2, which is also
        /// the default, so the setting can only raise the empty gap needed below Hornet, up to 7.
        /// </summary>
        internal static ConfigEntry<float> AirSpinClearance;
        // Minimum airtime before Air Spin can start.
        internal static ConfigEntry<float> AirSpinMinAirborneTime;
        /// <summary>
        /// Key HitInterval, default 0.014 s, range 0.01 to 0.2: seconds between damage ticks on one
        /// enemy.
        /// </summary>
        internal static ConfigEntry<float> AirSpinHitInterval;
        /// <summary>
        /// Bound under key DamagePerHit, default 1.1, range 0.25 to 2. It scales the fixed
        /// per-target sequence in its description, so at the default the ticks deal 33%, 33%, 22%,
        /// 22% and then 11% of a nail hit each.
        /// </summary>
        internal static ConfigEntry<float> AirSpinDamageMult;
        /// <summary>
        /// Key Duration, default 0.187 s, range 0.08 to 0.7. The description of LungeDuration gives
        /// the lunge its own separate length.
        /// </summary>
        internal static ConfigEntry<float> AirSpinDuration;
        /// <summary>
        /// Key Knockback, default 0.67, range 0 to 2, with 0 meaning no outward push.
        /// </summary>
        internal static ConfigEntry<float> AirSpinKnockback;
        // Contact-damage-off window on enemies the spin is cutting, in seconds after the
        // last hit. Refreshed on every hit, so it runs past the end of the spin.
        internal static ConfigEntry<float> AirSpinContactDamageOff;
        // Seconds after the spin ends during which it still collects the silk bundles it
        // knocked loose.
        internal static ConfigEntry<float> AirSpinSilkCollectWindow;
        // Air Spin hover: a release hangs Hornet in the air with reduced gravity while she
        // finishes the spin, instead of falling straight out of it.
        internal static ConfigEntry<bool> AirSpinHoverEnabled;
        /// <summary>
        /// Key HoverGravityScale, default 0.85 of normal gravity, range 0 to 1. Its description
        /// also applies it while a lunge grinds on its target.
        /// </summary>
        internal static ConfigEntry<float> AirSpinHoverGravityScale;
        /// <summary>
        /// Key HoverRiseKeep, default 0.3, range 0 to 1: the share of upward speed kept when a
        /// hovering spin begins on the way up. A hover that starts while falling cancels the fall
        /// instead.
        /// </summary>
        internal static ConfigEntry<float> AirSpinHoverRiseKeep;
        /// <summary>
        /// Key HoverOncePerAirtime, default true. A spin that hits an enemy grants the hover again.
        /// </summary>
        internal static ConfigEntry<bool> AirSpinHoverOncePerAirtime;
        // Air Spin dash lunge: a dash pressed just after the spin starts throws Hornet
        // forward through the spin, like Skarrsinger Karmelita's Razorspin Dive. She brakes
        // hard once the spin cuts its first enemy. It spends the air dash.
        internal static ConfigEntry<bool> AirSpinLungeEnabled;
        /// <summary>
        /// Key LungeInputWindow, default 0.12 s, range 0.03 to 0.3, measured from the start of the
        /// air spin.
        /// </summary>
        internal static ConfigEntry<float> AirSpinLungeInputWindow;
        /// <summary>
        /// Key LungeDuration, default 0.56 s, range 0.15 to 1.
        /// </summary>
        internal static ConfigEntry<float> AirSpinLungeDuration;
        /// <summary>
        /// Key LungeRevolutions, default 2.8 blade turns, range 1 to 4. The body repeats its fast
        /// spin frames for the extra turns.
        /// </summary>
        internal static ConfigEntry<float> AirSpinLungeRevolutions;
        /// <summary>
        /// Key LungeWindupTime, default 0.032 s. LungeAccelTime, 0.016 s, then ramps up to
        /// LungePeakSpeed, so at the defaults the peak arrives about 0.048 s into the lunge.
        /// </summary>
        internal static ConfigEntry<float> AirSpinLungeWindupTime;
        /// <summary>
        /// Key LungeWindupSpeed, default 3, range 0 to 15: forward speed held through the wind-up.
        /// </summary>
        internal static ConfigEntry<float> AirSpinLungeWindupSpeed;
        internal static ConfigEntry<float> AirSpinLungeAccelTime;
        /// <summary>
        /// Bound under key LungePeakSpeed rather than the field's name. Default 36 units per
        /// second, range 10 to 70, kept for the rest of the lunge after the burst.
        /// </summary>
        internal static ConfigEntry<float> AirSpinLungeSpeed;
        /// <summary>
        /// Key LungeStraightDistance, default 2.2, range 0 to 15, measured from the lunge start.
        /// Past it, gravity applies at LungeFallGravityScale, which defaults to 2.25 times normal.
        /// </summary>
        internal static ConfigEntry<float> AirSpinLungeStraightDistance;
        internal static ConfigEntry<float> AirSpinLungeFallGravityScale;
        /// <summary>
        /// Key LungeHitSpeed, default 0, so by default the lunge stops dead on the first enemy it
        /// cuts. It reaches that speed over LungeBrakeTime, default 0.05 s.
        /// </summary>
        internal static ConfigEntry<float> AirSpinLungeHitSpeed;
        internal static ConfigEntry<float> AirSpinLungeBrakeTime;
        /// <summary>
        /// Bound under key LungeEndSpeedCap, default 12, range 0 to 30: the horizontal speed limit
        /// applied as a lunge ends.
        /// </summary>
        internal static ConfigEntry<float> AirSpinLungeExitSpeedCap;
        // Brutal Smash (尽情轰炸).
        internal static ConfigEntry<float> BrutalSmashProjectileRange;
        /// <summary>
        /// Key AimStartAngle, default -5 degrees, range -70 to 70, mirrored when Hornet faces left.
        /// </summary>
        internal static ConfigEntry<float> BrutalSmashAimStartAngle;
        /// <summary>
        /// Key AimSweepSpeed, default 60 degrees per second, range 40 to 500. The scan eases down
        /// near both ends of its arc.
        /// </summary>
        internal static ConfigEntry<float> BrutalSmashAimSweepSpeed;
        /// <summary>
        /// Key AimHoldThreshold, default 0.12 s, range 0.03 to 0.3. A Quick Cast released before it
        /// fires straight forward.
        /// </summary>
        internal static ConfigEntry<float> BrutalSmashAimHoldThreshold;
        internal static ConfigEntry<float> BrutalSmashProjectileHitRadius;
        /// <summary>
        /// Key ExplosionRadius, default 5, range 1 to 8. ExplosionDamageDuration, default 0.34 s,
        /// keeps that area live, while each enemy still takes the explosion damage only once.
        /// </summary>
        internal static ConfigEntry<float> BrutalSmashExplosionRadius;
        internal static ConfigEntry<float> BrutalSmashExplosionDamageDuration;
        // Home toward the nearest enemy in a forward cone; 0 = fly straight ahead.
        internal static ConfigEntry<float> BrutalSmashHomingRange;
        // Max turn per second while homing.
        internal static ConfigEntry<float> BrutalSmashHomingTurnRate;
        /// <summary>
        /// Bound as RiseTime, default 0.28 s, range 0 to 1.5. With RiseStartSpeed 28, the
        /// description's estimate of about 0.43 x speed x time gives roughly 3.4 units of rise at
        /// the defaults.
        /// </summary>
        internal static ConfigEntry<float> BrutalSmashLaunchRiseDuration;
        /// <summary>
        /// Bound under key RiseStartSpeed, default 28, range 0 to 40. It eases to a near stop by
        /// the turn.
        /// </summary>
        internal static ConfigEntry<float> BrutalSmashLaunchRiseSpeed;
        /// <summary>
        /// Key LaunchRiseAngle, default 40 degrees above horizontal on the facing side, range 0 to
        /// 120. Since 90 is straight up, values past 90 lean behind Hornet.
        /// </summary>
        internal static ConfigEntry<float> BrutalSmashLaunchRiseAngle;
        /// <summary>
        /// Key LaunchTurnDuration, default 0.08 s, range 0 to 0.5: the swing from the rise
        /// direction onto the aim.
        /// </summary>
        internal static ConfigEntry<float> BrutalSmashLaunchTurnDuration;
        // Water-ripple distortions left along the flight path.
        internal static ConfigEntry<float> BrutalSmashRippleSpacing;
        /// <summary>
        /// Bound under key RippleBend, default 2, which is also the top of its 0 to 2 range.
        /// </summary>
        internal static ConfigEntry<float> BrutalSmashRippleStrength;
        /// <summary>
        /// Key RippleSize, default 9, range 0.5 to 15. With RippleSpacing 0.8, a wave that flies
        /// the full ProjectileRange of 60 leaves about 75 ripples, each lasting RippleLifetime, 0.4
        /// s by default.
        /// </summary>
        internal static ConfigEntry<float> BrutalSmashRippleSize;
        internal static ConfigEntry<float> BrutalSmashRippleLifetime;
        /// <summary>
        /// Key RippleFlipY, default false. It is bound with a plain description, so only the bool
        /// type limits it.
        /// </summary>
        internal static ConfigEntry<bool> BrutalSmashRippleFlipY;
        // The wave forms from a thin sliver instead of popping at full size.
        internal static ConfigEntry<float> BrutalSmashAppearDuration;
        // The trail scales with how far the projectile has actually travelled.
        internal static ConfigEntry<float> BrutalSmashTrailDensity;
        /// <summary>
        /// Key TrailMaxVisibleCount, int range 0 to 20, default 8. At TrailDensity 0.5, a 60-unit
        /// flight spawns about 30 afterimages, of which at most 8 stay on screen, with the oldest
        /// removed first.
        /// </summary>
        internal static ConfigEntry<int> BrutalSmashTrailMaxVisibleCount;
        // Extra rotation of the Eva Heal aiming effect only.
        internal static ConfigEntry<float> BrutalSmashEvaHealAngleOffset;
        /// <summary>
        /// Key FinalEnergyOffsetX, default -1, range -8 to 8, measured along the travel axis.
        /// FinalEnergyOffsetY works across it.
        /// </summary>
        internal static ConfigEntry<float> BrutalSmashFinalEnergyOffsetX;
        internal static ConfigEntry<float> BrutalSmashFinalEnergyOffsetY;
        /// <summary>
        /// Key FinalEnergyOverallScale, default 0.1, which sits at the bottom of its 0.1 to 4
        /// range, so it can only be made larger.
        /// </summary>
        internal static ConfigEntry<float> BrutalSmashFinalEnergyOverallScale;
        /// <summary>
        /// StretchX, default 1, and StretchY, default 0.9, each range 0.1 to 4, add scale along and
        /// across the travel axis on top of the overall scale.
        /// </summary>
        internal static ConfigEntry<float> BrutalSmashFinalEnergyStretchX;
        internal static ConfigEntry<float> BrutalSmashFinalEnergyStretchY;
        // Down Dive.
        internal static ConfigEntry<float> DownDivePause;
        /// <summary>
        /// Key NoTargetAngleDegrees, default 35, range 25 to 90, where 90 is straight down. It
        /// applies only when no visible target is locked.
        /// </summary>
        internal static ConfigEntry<float> DownDiveNoTargetAngle;
        // Developer-only overlay of live attack colliders. Off by default.
        internal static ConfigEntry<bool> ShowAttackHitboxes;
        // Developer-only diagnostic log lines, such as what the skill warm-up created. Off by default.
        internal static ConfigEntry<bool> DiagnosticLoggingEnabled;
        // Down-dive impact query offsets.
        internal static ConfigEntry<float> DownDiveHitboxOffsetX;
        /// <summary>
        /// Key OffsetY in section Down Dive Hitbox, default -0.4, range -5 to 5, with positive
        /// meaning up.
        /// </summary>
        internal static ConfigEntry<float> DownDiveHitboxOffsetY;
        /// <summary>
        /// Key Scale, default 1, range 0.1 to 4. It resizes only the needle attack query, not
        /// Hornet's terrain collision.
        /// </summary>
        internal static ConfigEntry<float> DownDiveHitboxScale;
        internal static ConfigEntry<float> DownDiveHitboxStretchX;
        internal static ConfigEntry<float> DownDiveHitboxStretchY;
        /// <summary>
        /// Key RotationDegrees, default 0, range -180 to 180, mirrored with facing.
        /// </summary>
        internal static ConfigEntry<float> DownDiveHitboxRotation;
        // Down-dive wind-up/slide tuning.
        internal static ConfigEntry<float> DownDiveDistanceWindUpMultiplier;
        /// <summary>
        /// Key SlideDistanceMultiplier, default 1.8, range 0.25 to 3. Height and angle scaling
        /// still apply on top of it.
        /// </summary>
        internal static ConfigEntry<float> DownDiveSlideDistanceMultiplier;
        /// <summary>
        /// Bound as SlideReverseBrakeMultiplier, default 1.2, range 1 to 8: braking while the
        /// opposite direction is held.
        /// </summary>
        internal static ConfigEntry<float> DownDiveSlideBrakeMultiplier;
        /// <summary>
        /// Bound as WindUpRiseDistance, default 0.4, range 0 to 1.5.
        /// </summary>
        internal static ConfigEntry<float> DownDiveWindUpRise;
        /// <summary>
        /// Bound as ImpactDamageMultiplier, default 1, range 0.1 to 2, for the single impact per
        /// target.
        /// </summary>
        internal static ConfigEntry<float> DownDiveDamage;
        /// <summary>
        /// Bound as SwingClipName, default empty. Awake attaches
        /// WeaverCombat.InvalidateDownDiveSwingClip to its SettingChanged event right after
        /// binding.
        /// </summary>
        internal static ConfigEntry<string> DownDiveSwingClip;
        /// <summary>
        /// The Down Dive Visual section holds these nine entries. Its OffsetX description marks the
        /// blade offset as visual only, with the hitbox fixed.
        /// </summary>
        internal static ConfigEntry<float> DownDiveOffsetX;
        internal static ConfigEntry<float> DownDiveOffsetY;
        internal static ConfigEntry<float> DownDiveScale;
        internal static ConfigEntry<float> DownDiveStretchX;
        internal static ConfigEntry<float> DownDiveStretchY;
        /// <summary>
        /// Key RotationDegrees in Down Dive Visual, default 40, range -180 to 180, mirrored by
        /// facing.
        /// </summary>
        internal static ConfigEntry<float> DownDiveRotation;
        /// <summary>
        /// Key BlackLayerScale, default 1.1, range 1 to 1.2, relative to the white blade.
        /// BlackLayerOffsetX 0.7 and BlackLayerOffsetY 0.7, each range -1 to 1, position that
        /// layer.
        /// </summary>
        internal static ConfigEntry<float> DownDiveBlackLayerScale;
        internal static ConfigEntry<float> DownDiveBlackLayerOffsetX;
        internal static ConfigEntry<float> DownDiveBlackLayerOffsetY;
        // Sprint execution. Distance gate for triggering: only targets within this range
        // that are also roughly level with Hornet.
        internal static ConfigEntry<float> DashExecRange;
        /// <summary>
        /// Key ExecLevelTolerance, default 2.5, range 0.5 to 6. With ExecTriggerRange 10, a target
        /// 8 units ahead but 3 units higher fails the level check.
        /// </summary>
        internal static ConfigEntry<float> DashExecLevelTolerance;
        /// <summary>
        /// Key ExecHitDamage, default 0.2 of nail damage per non-finishing hit, range 0.02 to 1.
        /// ExecFinisherDamage, default 0.3, range 0.05 to 2, covers the final hit.
        /// </summary>
        internal static ConfigEntry<float> DashExecHitDamage;
        internal static ConfigEntry<float> DashExecFinisherDamage;
        // Pause between the shuttle's passes across the target. The flurry's rhythm knob.
        internal static ConfigEntry<float> DashExecHitInterval;
        // Legacy debug knobs; sprint execution uses the native enemy hit pipeline.
        internal static ConfigEntry<string> DashExecFeedbackEvent;
        /// <summary>
        /// These legacy entries bind with an AcceptableValueList built from WeaverCombat's option
        /// arrays. AcceptableValueList's Clamp maps a value that is not in its list to the list's
        /// first entry.
        /// </summary>
        internal static ConfigEntry<string> DashExecHitEffect;
        internal static ConfigEntry<string> DashExecHitSound;
        internal static ConfigEntry<string> DashExecHitSound2;
        /// <summary>
        /// Key HitDoubleTap, default false, bound with a plain description.
        /// </summary>
        internal static ConfigEntry<bool> DashExecDoubleTap;
        // Dash collision attack tuning.
        internal static ConfigEntry<float> DashCollisionAnticDuration;
        /// <summary>
        /// Key AnticSpeed, default 15, range 0 to 20, held during AnticDuration, 0.16 s by default.
        /// BurstDuration, default 0.04 s, then climbs to PeakSpeed, default 32.
        /// </summary>
        internal static ConfigEntry<float> DashCollisionAnticSpeed;
        internal static ConfigEntry<float> DashCollisionBurstDuration;
        internal static ConfigEntry<float> DashCollisionPeakSpeed;
        /// <summary>
        /// Key ForwardDistance, default 8.5, range 2 to 14: maximum travel after the attack commit.
        /// </summary>
        internal static ConfigEntry<float> DashCollisionForwardDistance;
        /// <summary>
        /// Key RecoilDistance, default 0.9, covered over RecoilDuration, default 0.08 s, after
        /// hitting an enemy or a wall.
        /// </summary>
        internal static ConfigEntry<float> DashCollisionRecoilDistance;
        internal static ConfigEntry<float> DashCollisionRecoilDuration;
        // Charge-to-launch tuning: full charge buys extra distance, a bigger hit area and
        // harder hits.
        internal static ConfigEntry<float> DashChargeDistanceBonus;
        /// <summary>
        /// Bound as FullChargeHoldSeconds, default 0.88, range 0 to 4: how long full charge is held
        /// before she launches on her own.
        /// </summary>
        internal static ConfigEntry<float> DashChargeHoldSeconds;
        /// <summary>
        /// Bound as FullChargeRangeScale, default 1.33, range 1 to 2.5, so a full charge never
        /// shrinks the hit area.
        /// </summary>
        internal static ConfigEntry<float> DashChargeRangeScale;
        /// <summary>
        /// Bound as FullChargePassHitstop, default 0.104 s for each enemy cut through.
        /// FullChargeLaunchHitstop, default 0.18 s, applies when an enemy is killed and flung.
        /// </summary>
        internal static ConfigEntry<float> DashChargePassHitstop;
        internal static ConfigEntry<float> DashChargeLaunchHitstop;
        /// <summary>
        /// Key CorpseLaunch, default 2.6, range 0.5 to 5, where 1 is described as the plain launch.
        /// </summary>
        internal static ConfigEntry<float> DashChargeCorpseLaunch;
        /// <summary>
        /// Bound as FullChargeEnergyScale, default 1.04, range 0.3 to 3.
        /// </summary>
        internal static ConfigEntry<float> DashChargeEnergyScale;
        /// <summary>
        /// Key ChargeShakeMax, default 0.18, range 0 to 0.6, with 0 turning the charging shake off.
        /// </summary>
        internal static ConfigEntry<float> DashChargeShakeMax;
        /// <summary>
        /// Bound as FullChargeEnergyForward, default -1.15, range -3 to 4: a shift along the dash
        /// from the superjump placement.
        /// </summary>
        internal static ConfigEntry<float> DashChargeEnergyForward;
        /// <summary>
        /// The three Dash Collision Hitbox entries shape a triangle. The apex sits
        /// TriangleRearOffset (0.1) ahead of Hornet, it reaches TriangleReach (3.6) forward, and it
        /// spans TriangleHalfHeight (1.65) above and below at its far edge. The default region is
        /// therefore 3.3 tall at its front.
        /// </summary>
        internal static ConfigEntry<float> DashCollisionTriangleRearOffset;
        internal static ConfigEntry<float> DashCollisionTriangleReach;
        internal static ConfigEntry<float> DashCollisionTriangleHalfHeight;
        /// <summary>
        /// The six Dash Collision Visual entries place the slash. Both offsets and the rotation are
        /// facing-relative.
        /// </summary>
        internal static ConfigEntry<float> DashCollisionSlashOffsetX;
        internal static ConfigEntry<float> DashCollisionSlashOffsetY;
        /// <summary>
        /// Key Scale in Dash Collision Visual, default 0.48, range 0.1 to 2.
        /// </summary>
        internal static ConfigEntry<float> DashCollisionSlashScale;
        internal static ConfigEntry<float> DashCollisionSlashStretchX;
        internal static ConfigEntry<float> DashCollisionSlashStretchY;
        internal static ConfigEntry<float> DashCollisionSlashRotation;
        // Weaver Time counter shape after a confirmed dodge: combo flow or instant pass damage.
        internal static ConfigEntry<string> WeaverTimeCounterStyle;
        /// <summary>
        /// Bound as EnableCooldown, default true. Its description marks it as a debug switch.
        /// </summary>
        internal static ConfigEntry<bool> WeaverTimeCooldownEnabled;
        // Master switch for the slow-motion counter. Off = the dodge still protects, but
        // time never slows.
        internal static ConfigEntry<bool> WeaverTimeEnabled;
        // Threading Needle.
        internal static ConfigEntry<string> ThreadNeedlePickupPosition;
        // Hit-pause on the strong hits.
        internal static ConfigEntry<bool> HeavyFinisherHitPause;
        /// <summary>
        /// Key AirSpin in section Hit Pause, default true. HeavyFinisher, in the same section,
        /// covers the third combo strike.
        /// </summary>
        internal static ConfigEntry<bool> AirSpinHitPause;
        // Horizontal distance to the target (world units) above which the counter first hops
        // to align height. Raise it to almost never hop; set 0 to always hop.
        internal static ConfigEntry<float> WeaverTimeCounterHopMinGap;
        /// <summary>
        /// Key ExitRunDuration in section Execution Transition, default 0.35 s of real time, range
        /// 0.05 to 3.
        /// </summary>
        internal static ConfigEntry<float> ExecutionTransitionExitRunDuration;
        // Execution entry: Hornet runs out of frame, then an enlarged Hornet sweeps back across the screen.
        internal static ConfigEntry<float> ExecutionTransitionSweepDuration;
        /// <summary>
        /// Key OneHitTravelSpeed, default 36, range 8 to 60. The real-time travel durations below
        /// are 0.12 s minimum and 0.2 s maximum by default.
        /// </summary>
        internal static ConfigEntry<float> WeaverTimeOneHitTravelSpeed;
        /// <summary>
        /// Default 0.12 s, which is also the lower end of its 0.12 to 1 range.
        /// </summary>
        internal static ConfigEntry<float> WeaverTimeOneHitMinTravelDuration;
        internal static ConfigEntry<float> WeaverTimeOneHitMaxTravelDuration;
        /// <summary>
        /// Key OneHitAnticDuration, default 0.28 s, range 0.04 to 0.6.
        /// </summary>
        internal static ConfigEntry<float> WeaverTimeOneHitAnticDuration;
        /// <summary>
        /// Bound under key OneHitPostPassDelay rather than the field's name. Default 0.4 s, range 0
        /// to 1.5: the real-time pause between the pass and the first slash.
        /// </summary>
        internal static ConfigEntry<float> WeaverTimeOneHitDamageDelay;
        /// <summary>
        /// Key OneHitHitInterval, default 0.08 s. The six slashes span five gaps, 0.4 s, after the
        /// 0.4 s post-pass delay, so the last lands about 0.8 s after the pass.
        /// </summary>
        internal static ConfigEntry<float> WeaverTimeOneHitHitInterval;
        /// <summary>
        /// Bound as HomingRedTools, default empty. Its description reads empty as the built-in
        /// list, none or off as disabled, and * as every tool.
        /// </summary>
        internal static ConfigEntry<string> SacredHeartHomingTools;
        /// <summary>
        /// Key HomingRange, default 7.5, range 2 to 20.
        /// </summary>
        internal static ConfigEntry<float> SacredHeartHomingRange;
        /// <summary>
        /// Bound as TurnRateDegrees, default 520, range 60 to 1440 degrees per second.
        /// </summary>
        internal static ConfigEntry<float> SacredHeartTurnRate;
        /// <summary>
        /// Bound as MinProjectileSpeed, default 9, range 1 to 80, used when a spawned tool starts
        /// with little or no velocity.
        /// </summary>
        internal static ConfigEntry<float> SacredHeartMinSpeed;
        internal static ConfigEntry<bool> SacredHeartRequireLineOfSight;
        internal static ConfigEntry<bool> SacredHeartWhiteTrail;

        // Sprint Slice visual tuning.
        internal static ConfigEntry<float> SprintSliceOffsetX;     // Forward distance: higher = farther ahead.
        internal static ConfigEntry<float> SprintSliceOffsetY;     // Vertical offset: higher moves it upward.
        /// <summary>
        /// Key OverallScale in Sprint Attack Visual, default 0.76, range 0.2 to 1.5.
        /// </summary>
        internal static ConfigEntry<float> SprintSliceScale;
        internal static ConfigEntry<float> SprintSliceAngle;       // Upward angle: negative is flat, positive is raised.
        /// <summary>
        /// Key StrandCount, int range 2 to 24, default 5. Its description spends one strand per
        /// enemy projectile eaten and one per contact tick, while silk bolts cost clock time
        /// instead.
        /// </summary>
        internal static ConfigEntry<int> CocoonStrandCount;
        /// <summary>
        /// Key Duration, default 15 s, range 2 to 60. At ShotDurationCost 0.6 that clock covers 25
        /// bolts when nothing else drains it.
        /// </summary>
        internal static ConfigEntry<float> CocoonDuration;
        /// <summary>
        /// Key Radius, default 2, range 0.4 to 3. It sets both the drawn size and the reach of
        /// contact damage.
        /// </summary>
        internal static ConfigEntry<float> CocoonRadius;
        /// <summary>
        /// Key VerticalOffset, default 0.25, range -1 to 2.5, measured from Hornet's transform
        /// origin.
        /// </summary>
        internal static ConfigEntry<float> CocoonVerticalOffset;
        internal static ConfigEntry<float> CocoonShotDurationCost;
        /// <summary>
        /// Key ContactDamage, default 0.15 of nail damage, range 0 to 2, with 0 disabling it.
        /// </summary>
        internal static ConfigEntry<float> CocoonContactDamage;
        /// <summary>
        /// Key ContactInterval, default 0.6 s per enemy, range 0.1 to 3.
        /// </summary>
        internal static ConfigEntry<float> CocoonContactInterval;
        // What a contact tick costs off the shell's clock.
        internal static ConfigEntry<float> CocoonContactDurationCost;
        /// <summary>
        /// Key CastWindup, default 0.6 s, range 0 to 1.5, before the shell can block anything.
        /// </summary>
        internal static ConfigEntry<float> CocoonCastWindup;
        /// <summary>
        /// Key CastAnimSpeed, default 1.2, range 0.5 to 3.
        /// </summary>
        internal static ConfigEntry<float> CocoonCastAnimSpeed;
        /// <summary>
        /// Key VisualLoopCount, int range 2 to 40, default 5. Loops are shared between strands, so
        /// the default 5 loops over the default 5 strands gives one each.
        /// </summary>
        internal static ConfigEntry<int> CocoonVisualLoopCount;
        internal static ConfigEntry<float> CocoonStrandWidth;
        internal static ConfigEntry<float> CocoonSurfaceOpacity;
        /// <summary>
        /// Bound as CastAnimClip with default "Silk Bomb Antic" and no value list, so any clip name
        /// is accepted, and empty disables the custom cast pose.
        /// </summary>
        internal static ConfigEntry<string> CocoonCastAnimClip;
        /// <summary>
        /// Key RuneOverlayAlpha, range 0 to 1, with 0 removing the overlay.
        /// </summary>
        internal static ConfigEntry<float> CocoonRuneOverlayAlpha;
        /// <summary>
        /// Key RuneOverlaySpin, default 10 degrees per second, range -180 to 180. RuneOverlayScale
        /// is relative to the shell's diameter.
        /// </summary>
        internal static ConfigEntry<float> CocoonRuneOverlaySpin;
        internal static ConfigEntry<float> CocoonRuneOverlayScale;
        /// <summary>
        /// Key LogAssetCandidates, default false. It dumps clip names on the next cast.
        /// </summary>
        internal static ConfigEntry<bool> CocoonLogAssetCandidates;
        /// <summary>
        /// TiltSpeedMin defaults to 16 with range 0 to 240, and TiltSpeedMax to 40 with range 0 to
        /// 360.
        /// </summary>
        internal static ConfigEntry<float> CocoonTiltSpeedMin;
        internal static ConfigEntry<float> CocoonTiltSpeedMax;
        // How the shell's strands look; visual only.
        internal static ConfigEntry<float> CocoonWidthVariation;
        /// <summary>
        /// Key WobbleAmplitude, default 0.075 of the radius, range 0 to 0.5. At Radius 2 the loops
        /// wobble by about 0.15 units.
        /// </summary>
        internal static ConfigEntry<float> CocoonWobbleAmplitude;
        /// <summary>
        /// FlattenMin, default 0.7, and FlattenMax, default 1, share the 0.1 to 1 range, where 1 is
        /// a perfect circle.
        /// </summary>
        internal static ConfigEntry<float> CocoonFlattenMin;
        internal static ConfigEntry<float> CocoonFlattenMax;
        /// <summary>
        /// Key RadiusVariation, default 0.25, range 0 to 0.8, with 0 giving every loop the same
        /// radius.
        /// </summary>
        internal static ConfigEntry<float> CocoonRadiusVariation;
        /// <summary>
        /// Section Cocoon Shell Break, key FlashAlpha, default 0.75, range 0 to 2. FlashScale,
        /// default 2.8, is a multiple of the shell's diameter.
        /// </summary>
        internal static ConfigEntry<float> CocoonSnapFlashAlpha;
        internal static ConfigEntry<float> CocoonSnapFlashScale;
        /// <summary>
        /// Key WhipAmplitude, default 0.55, range 0 to 2.
        /// </summary>
        internal static ConfigEntry<float> CocoonSnapWhip;
        /// <summary>
        /// Key Volume, default 0.85, range 0 to 2.
        /// </summary>
        internal static ConfigEntry<float> CocoonBreakVolume;
        /// <summary>
        /// Section Cocoon Shell Ripple, key ShotStrength, default 1.4, range 0 to 4, spread over
        /// ShotSpread, 35 degrees by default.
        /// </summary>
        internal static ConfigEntry<float> CocoonShotImpulseStrength;
        internal static ConfigEntry<float> CocoonShotImpulseSpread;
        /// <summary>
        /// Key BlockStrength, default -0.8, range -4 to 4, where negative dents inward, spread over
        /// BlockSpread, 40 degrees by default.
        /// </summary>
        internal static ConfigEntry<float> CocoonBlockImpulseStrength;
        internal static ConfigEntry<float> CocoonBlockImpulseSpread;
        /// <summary>
        /// Key Enabled in section Silk Bullet, default true.
        /// </summary>
        internal static ConfigEntry<bool> SilkBulletEnabled;
        /// <summary>
        /// Key RequireCocoon, default true. Setting it false fires a bolt on every swing with no
        /// shell up.
        /// </summary>
        internal static ConfigEntry<bool> SilkBulletRequireCocoon;
        /// <summary>
        /// Key Speed, default 35, range 6 to 60. LaunchAngleDegrees, default 8, and Gravity,
        /// default 30, make up the arc.
        /// </summary>
        internal static ConfigEntry<float> SilkBulletSpeed;
        internal static ConfigEntry<float> SilkBulletLaunchAngle;
        internal static ConfigEntry<float> SilkBulletGravity;
        /// <summary>
        /// Key Lifetime, default 1.1 s, range 0.2 to 4. Terrain and enemy hits end a bolt sooner.
        /// </summary>
        internal static ConfigEntry<float> SilkBulletLifetime;
        /// <summary>
        /// Key DamageMultiplier, default 0.2 of nail damage, range 0.05 to 3.
        /// </summary>
        internal static ConfigEntry<float> SilkBulletDamageMultiplier;
        internal static ConfigEntry<float> SilkBulletHitRadius;
        /// <summary>
        /// Bound as AirSpinVolleyCount, int range 0 to 10, default 3. The volley is paid once as
        /// count times ShotDurationCost, 1.8 s off the shell's clock at the defaults.
        /// </summary>
        internal static ConfigEntry<int> SilkBulletVolleyCount;
        /// <summary>
        /// Bound as AirSpinVolleySpread, default 16 degrees, range 0 to 60.
        /// </summary>
        internal static ConfigEntry<float> SilkBulletVolleySpread;
        /// <summary>
        /// Bound as AirSpinVolleyRange, default 18, range 4 to 40. With no enemy in range the
        /// volley fires the way Hornet faces.
        /// </summary>
        internal static ConfigEntry<float> SilkBulletVolleyRange;
        /// <summary>
        /// Bound as MaxEnemyHealthExclusive in section Needolin Charm, int range 1 to 200, default
        /// 200. The gate is exclusive: at the default an enemy of original maximum HP 199 qualifies
        /// and one of 200 does not, and a setting of 100 rejects an enemy of 100.
        /// </summary>
        internal static ConfigEntry<int> CharmMaxHealth;
        /// <summary>
        /// Key TargetRange, default 28, range 4 to 40.
        /// </summary>
        internal static ConfigEntry<float> CharmTargetRange;
        /// <summary>
        /// Key FollowTeleportDistance, default 22, range 0 to 60, with 0 disabling the warp back
        /// beside Hornet.
        /// </summary>
        internal static ConfigEntry<float> CharmFollowTeleportDistance;
        /// <summary>
        /// Key FixedEnemyNames, default empty: comma- or semicolon-separated name fragments.
        /// </summary>
        internal static ConfigEntry<string> CharmFixedEnemyNames;
        /// <summary>
        /// Bound as ListenRecruitSeconds, default 0.5, range 0 to 10, with 0 disabling the
        /// listening route.
        /// </summary>
        internal static ConfigEntry<float> CharmListenSeconds;
        // Independent raw-input shortcut for the recruitment-only Needolin.
        internal static ConfigEntry<KeyboardShortcut> RecruitmentNeedolinShortcut;
        // Three normal slash versions, matching the three normal combo calls.
        // Offset, scale, rotation and flip of this mod's three slash versions.
        // Changes apply immediately through ApplyNormalSlashTuning.
        private sealed class SlashTuningConfig
        {
            /// <summary>
            /// Seven ConfigEntry handles for one slash version, all bound in one section such as
            /// Normal Slash 1 Visual. ApplyNormalSlashTuning reads their current values together.
            /// </summary>
            internal ConfigEntry<float> OffsetX;
            internal ConfigEntry<float> OffsetY;
            internal ConfigEntry<float> OverallScale;
            internal ConfigEntry<float> HorizontalScale;
            internal ConfigEntry<float> VerticalScale;
            internal ConfigEntry<float> RotationDegrees;
            /// <summary>
            /// The only bool in the group; the other six handles are floats.
            /// </summary>
            internal ConfigEntry<bool> FlipHorizontal;
        }

        // The Brutal Smash voices its release with the charged slash voice
        // (WeaverCombat.PlayBrutalSmashReleaseVoice); loading it resolves that voice on the hero.
        internal static class BrutalSmashSound
        {
            /// <summary>
            /// Resolves the charged slash voice on the current hero's WeaverCombat. When
            /// WeaverCombat.For gives null, nothing is resolved and the method returns quietly, so
            /// a call made before a hero exists has no effect and must be repeated later.
            /// </summary>
            internal static void EnsureLoaded()
            {
                // HeroController.instance is read at call time, so the result follows whichever
                // hero is current when this runs.
                WeaverCombat combat = WeaverCombat.For(HeroController.instance);
                if (combat != null)
                {
                    combat.ResolveChargedSlashVoice();
                }
            }
        }

        /// <summary>
        /// Handles for the three slash versions. They stay null until BindNormalSlashTuning runs in
        /// Awake, which the null check in the static ApplyNormalSlashTuning tolerates.
        /// </summary>
        private SlashTuningConfig normalSlashOneTuning;
        private SlashTuningConfig normalSlashTwoTuning;
        private SlashTuningConfig normalSlashThreeTuning;

        /// <summary>
        /// Created in Awake just before PatchAll and kept even when patching fails, so OnDestroy
        /// can still unpatch by its id.
        /// </summary>
        private Harmony harmony;
        /// <summary>
        /// Names of unlock steps that have already logged a failure. Being static, it lives for the
        /// whole process and is shared by every RunUnlockStep call.
        /// </summary>
        private static readonly HashSet<string> unlockStepFailuresLogged = new HashSet<string>();

        /// <summary>
        /// Order matters here: logging first, then the config bracket from
        /// WeaverReleaseConfig.Begin to Complete around all binds and the migration, then the menu,
        /// then Harmony patching. The charm readiness check, HUD patch, recruitment, components and
        /// unlock coroutine run only if patching succeeds.
        /// </summary>
        private void Awake()
        {
            // Set before anything else so static helpers that log can run during the rest of
            // Awake.
            ModLog = Logger;

            // The bool from Begin is held in a local and handed back to
            // WeaverReleaseConfig.Complete near the end of Awake. Every Bind below goes through
            // WeaverReleaseConfig, and both calls bracket all of them, including the ones inside
            // BindNormalSlashTuning.
            bool originalSaveOnConfigSet = WeaverReleaseConfig.Begin(Config);
            WeaverWovenPreload.Initialise();
            // WeaverThreadNeedle.Configure receives the ConfigFile while that bracket is open,
            // before any field of this class is bound.
            WeaverThreadNeedle.Configure(Config);

            // Entries are identified by their section and key strings, here
            // Developer/ShowAttackHitboxes and Developer/DiagnosticLogging. Renaming either string
            // leaves a value saved under the old name unread.
            ShowAttackHitboxes = WeaverReleaseConfig.Bind(
                Config, "Developer", "ShowAttackHitboxes", false,
                "Developer-only overlay of live attack colliders and procedural attack queries. Public builds keep this off.");
            DiagnosticLoggingEnabled = WeaverReleaseConfig.Bind(
                Config, "Developer", "DiagnosticLogging", false,
                "Developer-only diagnostic log lines, such as what the skill warm-up created. Public builds keep this off.");

            // These ranges are BepInEx AcceptableValueRange objects, whose Clamp pulls an
            // out-of-range value to the nearest bound. For example, an OffsetX of 7 becomes 5.
            DownDiveHitboxOffsetX = WeaverReleaseConfig.Bind(
                Config, "Down Dive Hitbox", "OffsetX", 0.4f,
                new ConfigDescription(
                    "Horizontal world offset; positive is forward and mirrors with facing.",
                    new AcceptableValueRange<float>(-5f, 5f)));
            DownDiveHitboxOffsetY = WeaverReleaseConfig.Bind(
                Config, "Down Dive Hitbox", "OffsetY", -0.4f,
                new ConfigDescription(
                    "Vertical world offset; positive is up.",
                    new AcceptableValueRange<float>(-5f, 5f)));
            DownDiveHitboxScale = WeaverReleaseConfig.Bind(
                Config, "Down Dive Hitbox", "Scale", 1f,
                new ConfigDescription(
                    "Overall scale of the actual needle attack query. Does not resize Hornet's terrain collision.",
                    new AcceptableValueRange<float>(0.1f, 4f)));
            DownDiveHitboxStretchX = WeaverReleaseConfig.Bind(
                Config, "Down Dive Hitbox", "StretchX", 1.2f,
                new ConfigDescription(
                    "Needle hitbox width multiplier, in its rotated local X axis.",
                    new AcceptableValueRange<float>(0.1f, 6f)));
            DownDiveHitboxStretchY = WeaverReleaseConfig.Bind(
                Config, "Down Dive Hitbox", "StretchY", 1.2f,
                new ConfigDescription(
                    "Needle hitbox length multiplier, in its rotated local Y axis.",
                    new AcceptableValueRange<float>(0.1f, 6f)));
            DownDiveHitboxRotation = WeaverReleaseConfig.Bind(
                Config, "Down Dive Hitbox", "RotationDegrees", 0f,
                new ConfigDescription(
                    "Additional needle hitbox rotation, mirrored with facing.",
                    new AcceptableValueRange<float>(-180f, 180f)));
            // No AcceptableValueRange is passed for ComboWindow, only a plain description.
            ComboWindow = WeaverReleaseConfig.Bind(
                Config, "Combat", "ComboWindow", 0.72f,
                "Seconds allowed between normal attacks in the three-hit combo.");
            // Both forward-distance entries share the 0 to 3 range, and the descriptions name 0 as
            // off.
            NormalOneForwardDistance = WeaverReleaseConfig.Bind(
                Config, "Normal Combo Movement", "FirstAttackForwardDistance", 1.6f,
                new ConfigDescription(
                    "Forward travel added to the first normal attack. The movement stops immediately when that slash hits an enemy. Set 0 to disable it.",
                    new AcceptableValueRange<float>(0f, 3f)));
            NormalTwoForwardDistance = WeaverReleaseConfig.Bind(
                Config, "Normal Combo Movement", "SecondAttackForwardDistance", 2.4f,
                new ConfigDescription(
                    "Forward travel added to the second normal attack. The movement stops immediately when that slash hits an enemy. Set 0 to disable it.",
                    new AcceptableValueRange<float>(0f, 3f)));
            // Key Speed, default 32 world units per second, range 8 to 60.
            BackstepSpeed = WeaverReleaseConfig.Bind(
                Config, "Backstep", "Speed", 32f,
                new ConfigDescription(
                    "Horizontal retreat speed in world units per second.",
                    new AcceptableValueRange<float>(8f, 60f)));
            BackstepDistance = WeaverReleaseConfig.Bind(
                Config, "Backstep", "Distance", 10f,
                new ConfigDescription(
                    "Maximum ground distance travelled while Dash remains held. A tap still retreats up to 3.2 units; holding Dash extends the move toward this value.",
                    new AcceptableValueRange<float>(0.5f, 14f)));
            BackstepInvulnerabilityDuration = WeaverReleaseConfig.Bind(
                Config, "Backstep", "InvulnerabilityDuration", 0.15f,
                new ConfigDescription(
                    "Real-time seconds of invulnerability from backstep startup. This is independent of whether Weaver Time is triggered.",
                    new AcceptableValueRange<float>(0f, 0.5f)));
            // This entry and the afterimage entries below carry their descriptions in Chinese, and
            // the config shows the text as written.
            BackstepDodgeExtension = WeaverReleaseConfig.Bind(
                Config, "Backstep", "ConfirmedDodgeExtension", 0.5f,
                new ConfigDescription(
                    "后撤无敌帧确实挡下敌人伤害后追加的真实秒数。每次后撤只触发一次；0 = 不延长，仍会在剩余无敌帧内显示红色拖影。",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Bound in its own Silk Waltz section, even though it sits between Backstep entries
            // here. The section string, not the order of calls, groups it in the file.
            WaltzAimDuration = WeaverReleaseConfig.Bind(
                Config, "Silk Waltz", "AimDuration", 0.8f,
                new ConfigDescription(
                    "圆舞曲瞄准阶段的真实秒数。",
                    new AcceptableValueRange<float>(0.3f, 2f)));
            BackstepAfterimageInterval = WeaverReleaseConfig.Bind(
                Config, "Backstep", "AfterimageInterval", 0.03f,
                new ConfigDescription(
                    "仅在确认挡下伤害后、后撤无敌结束前生成。两张纯红残影之间的真实秒数；同时最多显示 8 张。",
                    new AcceptableValueRange<float>(0.015f, 0.2f)));
            BackstepAfterimageLifetime = WeaverReleaseConfig.Bind(
                Config, "Backstep", "AfterimageLifetime", 0.4f,
                new ConfigDescription(
                    "每张纯红残影从出现到完全消失的真实秒数。越大，拖影留在身后的时间越长。",
                    new AcceptableValueRange<float>(0.03f, 0.8f)));
            BackstepAfterimageOpacity = WeaverReleaseConfig.Bind(
                Config, "Backstep", "AfterimageOpacity", 0.2535211f,
                new ConfigDescription(
                    "纯红残影出现时的不透明度：0 = 隐藏，0.5 = 半透明，1 = 完全不透明；随后逐渐淡出。",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Empty by default and bound with a plain description, so any text is accepted.
            ExecutionBlacklist = WeaverReleaseConfig.Bind(
                Config, "Execution", "Blacklist", "",
                "Comma-separated enemy name substrings that must NOT be grabbed/moved/stunned by the execution (e.g. stationary bosses) - they are still combo'd in place while they keep fighting. Empty = none. The exact target name is logged each execution to help fill this in.");
            WallSlamDamage = WeaverReleaseConfig.Bind(
                Config, "Execution", "WallSlamDamage", 50f,
                "Bonus damage when a launched enemy is slammed into a wall (0 to disable).");
            // The four tiers are separate entries rather than a list. Each uses range 0 to 1 as a
            // fraction of the charge bar.
            CounterParryChargeCost1 = WeaverReleaseConfig.Bind(
                Config, "Counter Parry", "ChargeCost1", 0.20f,
                new ConfigDescription(
                    "Fraction of the Weaver Time charge bar a parry costs.", new AcceptableValueRange<float>(0f, 1f)));
            CounterParryChargeCost2 = WeaverReleaseConfig.Bind(
                Config, "Counter Parry", "ChargeCost2", 0.33f,
                new ConfigDescription(
                    "Cost of a second parry started inside ChainWindow.", new AcceptableValueRange<float>(0f, 1f)));
            CounterParryChargeCost3 = WeaverReleaseConfig.Bind(
                Config, "Counter Parry", "ChargeCost3", 0.50f,
                new ConfigDescription(
                    "Cost of a third parry started inside ChainWindow.", new AcceptableValueRange<float>(0f, 1f)));
            CounterParryChargeCost4 = WeaverReleaseConfig.Bind(
                Config, "Counter Parry", "ChargeCost4", 0.66f,
                new ConfigDescription(
                    "Cost of a fourth and every later parry inside ChainWindow.",
                    new AcceptableValueRange<float>(0f, 1f)));
            CounterParryChainWindow = WeaverReleaseConfig.Bind(
                Config, "Counter Parry", "ChainWindow", 12f,
                new ConfigDescription(
                    "Seconds after a parry during which the next one costs the next tier up. Letting it lapse resets the cost to ChargeCost1.",
                    new AcceptableValueRange<float>(0.5f, 15f)));
            CounterParryThrowDamage = WeaverReleaseConfig.Bind(
                Config, "Counter Parry", "ThrowDamage", 2.4f,
                new ConfigDescription(
                    "Ground-slam damage of the riposte, in nail hits. The retired ten-hit flurry dealt 1.5 in total.",
                    new AcceptableValueRange<float>(0.2f, 6f)));
            // An int entry with range 0 to 9, where 0 makes the blink free of silk.
            BlinkSilkCost = WeaverReleaseConfig.Bind(
                Config, "Blink", "SilkCost", 3,
                new ConfigDescription(
                    "Silk spent per blink (Dash + Up + Down).", new AcceptableValueRange<int>(0, 9)));
            BlinkDistance = WeaverReleaseConfig.Bind(
                Config, "Blink", "Distance", 10f,
                new ConfigDescription(
                    "Forward blink distance when there is no enemy in front to blink behind.", new AcceptableValueRange<float>(2f, 14f)));
            BlinkLockRange = WeaverReleaseConfig.Bind(
                Config, "Blink", "LockRange", 14f,
                new ConfigDescription(
                    "How far away an enemy can be and still be blinked behind.", new AcceptableValueRange<float>(3f, 20f)));
            BlinkBackstabWindow = WeaverReleaseConfig.Bind(
                Config, "Blink", "BackstabWindow", 0.50f,
                new ConfigDescription(
                    "Seconds after landing behind an enemy during which the next nail hit carries extra stun.", new AcceptableValueRange<float>(0f, 2f)));
            BlinkBehindGap = WeaverReleaseConfig.Bind(
                Config, "Blink", "BehindGap", 2.30f,
                new ConfigDescription(
                    "Space left between the enemy's body and Hornet when she reappears behind it (world units; it used to be 1.1).", new AcceptableValueRange<float>(0.5f, 5f)));
            BlinkDecoySeconds = WeaverReleaseConfig.Bind(
                Config, "Blink", "DecoySeconds", 0.30f,
                new ConfigDescription(
                    "After a blink, nearby enemies keep facing (and attacking) the spot she vanished from for this long - an invisible decoy. An enemy she hits snaps out of it at once. 0 = off.", new AcceptableValueRange<float>(0f, 2f)));
            BlinkInvulnerability = WeaverReleaseConfig.Bind(
                Config, "Blink", "InvulnerabilityAfter", 0.30f,
                new ConfigDescription(
                    "Seconds Hornet stays untouchable after reappearing (the blink itself is always untouchable). It used to be 0.12.", new AcceptableValueRange<float>(0f, 1.5f)));
            BlinkBackstabStun = WeaverReleaseConfig.Bind(
                Config, "Blink", "BackstabStun", 1.6f,
                new ConfigDescription(
                    "Extra stun damage on that hit.", new AcceptableValueRange<float>(0f, 5f)));
            // Range 0.2 to 1.5, where 1 matches the cutscene the gush is rebuilt from.
            HeartGrabSilkStreamScale = WeaverReleaseConfig.Bind(
                Config, "Heart Grab", "SilkStreamScale", 0.7929577f,
                new ConfigDescription(
                    "Size of the silk gush out of the wound, relative to the Phantom death cutscene it is rebuilt from (1 = the cutscene's own size, which is sized for a boss seen up close).", new AcceptableValueRange<float>(0.2f, 1.5f)));
            // Key LungeAngle, default 15 degrees below horizontal, range 0 to 80, where 0 pounces
            // level.
            HeartGrabLungeAngle = WeaverReleaseConfig.Bind(
                Config, "Heart Grab", "LungeAngle", 15f,
                new ConfigDescription(
                    "Downward angle of the airborne pounce, in degrees below horizontal. Lower = flatter and longer reach; it used to be 52.", new AcceptableValueRange<float>(0f, 80f)));
            HeartGrabLungeSpeed = WeaverReleaseConfig.Bind(
                Config, "Heart Grab", "LungeSpeed", 52f,
                new ConfigDescription(
                    "Speed of the pounce (world units per second; it used to be 33). The Weaver Time leap moves at 80% of this. Reach stays about 16.5 units.", new AcceptableValueRange<float>(20f, 110f)));
            // Key SlideDistance, default 1, range 0 to 3, where 0 means no slide.
            HeartGrabSlideDistance = WeaverReleaseConfig.Bind(
                Config, "Heart Grab", "SlideDistance", 1f,
                new ConfigDescription(
                    "After driving an airborne enemy into the ground, how far she slides along with it (1 = default, 0 = no slide).", new AcceptableValueRange<float>(0f, 3f)));
            HeartGrabHoldOffsetBack = WeaverReleaseConfig.Bind(
                Config, "Heart Grab", "HoldOffsetBack", 2.347418f,
                new ConfigDescription(
                    "While she holds the enemy (stab and pull), how far behind the enemy's centre Hornet sits, in world units.", new AcceptableValueRange<float>(0f, 4f)));
            HeartGrabHoldOffsetUp = WeaverReleaseConfig.Bind(
                Config, "Heart Grab", "HoldOffsetUp", 1.321596f,
                new ConfigDescription(
                    "While she holds the enemy, how far above the enemy's centre Hornet sits, in world units (negative = below).", new AcceptableValueRange<float>(-2f, 3f)));
            // An int in 1 to 12, so at least one press is always needed to finish.
            HeartGrabPullPresses = WeaverReleaseConfig.Bind(
                Config, "Heart Grab", "PullPresses", 5,
                new ConfigDescription(
                    "Attack presses needed to tear the heart out. She keeps hold for as long as you do not press; each press is one struggle.", new AcceptableValueRange<int>(1, 12)));
            HeartGrabPullHitDamage = WeaverReleaseConfig.Bind(
                Config, "Heart Grab", "PullHitDamage", 0.35f,
                new ConfigDescription(
                    "Damage of each struggle, in nail hits. It cannot kill; the tear itself does.", new AcceptableValueRange<float>(0f, 2f)));
            // Bound with a plain description, so only the bool type limits it.
            HeartGrabLethalFinisher = WeaverReleaseConfig.Bind(
                Config, "Heart Grab", "LethalFinisher", true,
                "Tearing the heart out kills the enemy, and an enemy grabbed in the air is carried down and slammed first. Off = the grab ends by crushing the heart for silk and the enemy lives.");
            HeartGrabPullDuration = WeaverReleaseConfig.Bind(
                Config, "Heart Grab", "PullDuration", 0.5f,
                new ConfigDescription(
                    "Seconds she spends pulling back off the enemy before the tear.", new AcceptableValueRange<float>(0f, 2f)));
            HeartGrabPullDistance = WeaverReleaseConfig.Bind(
                Config, "Heart Grab", "PullDistance", 4f,
                new ConfigDescription(
                    "Speed of that pull, backwards and slightly up, in world units per second.", new AcceptableValueRange<float>(0f, 12f)));
            AirSpinClearance = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "TriggerClearance", 1.20f,
                new ConfigDescription(
                    "Empty space (world units) that must be below Hornet for the void circle slash (空圆斩) to start. Higher = you must be clearly airborne, so a small knockback hop no longer triggers it. Also keeps the blade off the floor.", new AcceptableValueRange<float>(1.2f, 7f)));
            // By the description's 3.5-unit baseline, the default 0.975 gives a blade of about
            // 3.41 units.
            AirSpinRangeScale = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "RangeScale", 0.975f,
                new ConfigDescription(
                    "Size of the spin: the hit radius and the drawn blade scale together (1 = the original 3.5-unit blade).", new AcceptableValueRange<float>(0.6f, 2f)));
            // Key MinAirborneTime, default 0.06 s, range 0 to 0.6, where 0 removes this extra
            // gate.
            AirSpinMinAirborneTime = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "MinAirborneTime", 0.06f,
                new ConfigDescription(
                    "Minimum seconds since Hornet last left the ground before Air Spin can start. Prevents walking or stepping off a ledge from immediately becoming Air Spin. Set 0 to disable this extra gate.", new AcceptableValueRange<float>(0f, 0.6f)));
            AirSpinHitInterval = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "HitInterval", 0.014f,
                new ConfigDescription(
                    "Seconds between damage ticks on the same enemy. Lower = more hits per spin.", new AcceptableValueRange<float>(0.01f, 0.2f)));
            AirSpinDamageMult = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "DamagePerHit", 1.1f,
                new ConfigDescription(
                    "Global scale for Air Spin's fixed per-target sequence: 30%, 30%, 20%, 20%, then 10% per normal nail hit. 1 = exact sequence.", new AcceptableValueRange<float>(0.25f, 2f)));
            AirSpinDuration = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "Duration", 0.187f,
                new ConfigDescription(
                    "How long the spin stays out (more airtime = more ticks).", new AcceptableValueRange<float>(0.08f, 0.7f)));
            AirSpinKnockback = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "Knockback", 0.67f,
                new ConfigDescription(
                    "Outward knockback per hit, to nudge darting enemies to the blade's edge so they stop piling onto Hornet (plan A). 0 = none; too high flings them out of the disc and lowers the hit count.", new AcceptableValueRange<float>(0f, 2f)));
            // Key ContactDamageOff, default 0.35 s. Since each hit restarts it, an enemy cut at
            // the last moment of a 0.187 s spin stays harmless to touch for 0.35 s after that hit.
            AirSpinContactDamageOff = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "ContactDamageOff", 0.35f,
                new ConfigDescription(
                    "Seconds an enemy the spin is cutting has its body-contact damage switched off. Refreshed on every hit, so the window runs on past the end of the spin by this much. 0 = off.",
                    new AcceptableValueRange<float>(0f, 1.5f)));
            // Defaults to 0, so extended collection is off unless raised, up to 2 s.
            AirSpinSilkCollectWindow = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "SilkCollectWindow", 0f,
                new ConfigDescription(
                    "Seconds after the spin ends during which it keeps gathering the silk bundles it knocked loose. Needed because a bundle is not collectable at the instant it spawns - the spin is usually over by the time it becomes one. 0 = off.",
                    new AcceptableValueRange<float>(0f, 2f)));
            // Key HoverEnabled, default false, so by default the spin keeps the jump arc
            // unchanged.
            AirSpinHoverEnabled = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "HoverEnabled", false,
                "Releasing Air Spin stops the fall and lowers gravity for the spin, so Hornet briefly hangs in the air while she turns. Off = the spin keeps the jump arc unchanged.");
            AirSpinHoverGravityScale = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "HoverGravityScale", 0.85f,
                new ConfigDescription(
                    "Gravity during a hovering spin, as a fraction of normal. 0 = float level, 1 = no hover. Also used while a lunge grinds on its target.", new AcceptableValueRange<float>(0f, 1f)));
            AirSpinHoverRiseKeep = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "HoverRiseKeep", 0.3f,
                new ConfigDescription(
                    "Fraction of upward speed kept when a hovering spin starts while still rising (a fall is always cancelled). 1 = keep the whole rise.", new AcceptableValueRange<float>(0f, 1f)));
            AirSpinHoverOncePerAirtime = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "HoverOncePerAirtime", true,
                "Only the first spin after leaving the ground hovers; hitting an enemy with a spin grants the hover again. Off = every spin hovers.");
            // Key LungeEnabled, default true. By the description only the lunge reflects
            // projectiles, and it spends the air dash.
            AirSpinLungeEnabled = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "LungeEnabled", true,
                "A dash pressed right after an air spin starts (within LungeInputWindow) throws the spin forward like Skarrsinger Karmelita's Razorspin Dive; it brakes hard on the first enemy it cuts. Only the lunge reflects projectiles. Spends the air dash.");
            AirSpinLungeInputWindow = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "LungeInputWindow", 0.12f,
                new ConfigDescription(
                    "Seconds after an air spin starts during which a dash press turns it into a lunge.",
                    new AcceptableValueRange<float>(0.03f, 0.3f)));
            AirSpinLungeDuration = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "LungeDuration", 0.56f,
                new ConfigDescription(
                    "How long a lunge spin lasts (its own length; Duration is the plain spin's).",
                    new AcceptableValueRange<float>(0.15f, 1f)));
            AirSpinLungeRevolutions = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "LungeRevolutions", 2.8f,
                new ConfigDescription(
                    "Blade turns during a lunge. The body repeats its fast spin frames for the extra turns.",
                    new AcceptableValueRange<float>(1f, 4f)));
            AirSpinLungeWindupTime = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "LungeWindupTime", 0.032f,
                new ConfigDescription(
                    "Brief near-stop before the burst, so the acceleration reads. 0 = burst immediately.",
                    new AcceptableValueRange<float>(0f, 0.15f)));
            AirSpinLungeWindupSpeed = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "LungeWindupSpeed", 3f,
                new ConfigDescription(
                    "Forward speed held during the wind-up.",
                    new AcceptableValueRange<float>(0f, 15f)));
            AirSpinLungeAccelTime = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "LungeAccelTime", 0.016f,
                new ConfigDescription(
                    "Seconds from wind-up speed to LungePeakSpeed. The ramp is ease-in, so the surge lands at the end of it.",
                    new AcceptableValueRange<float>(0.01f, 0.2f)));
            AirSpinLungeSpeed = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "LungePeakSpeed", 36f,
                new ConfigDescription(
                    "Forward speed after the burst (world units/s). It is kept for the rest of the lunge, through the arc.",
                    new AcceptableValueRange<float>(10f, 70f)));
            AirSpinLungeStraightDistance = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "LungeStraightDistance", 2.2f,
                new ConfigDescription(
                    "Distance (world units, from the lunge start) flown dead level before gravity takes over and the lunge arcs down like a horizontal throw.",
                    new AcceptableValueRange<float>(0f, 15f)));
            AirSpinLungeFallGravityScale = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "LungeFallGravityScale", 2.25f,
                new ConfigDescription(
                    "Gravity in the arcing part, as a multiple of normal. Higher = the lunge curves down sooner and steeper.",
                    new AcceptableValueRange<float>(0f, 3f)));
            AirSpinLungeHitSpeed = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "LungeHitSpeed", 0f,
                new ConfigDescription(
                    "Forward speed the lunge brakes to once it cuts an enemy, so it grinds on the target. 0 = stop dead.",
                    new AcceptableValueRange<float>(0f, 15f)));
            AirSpinLungeBrakeTime = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "LungeBrakeTime", 0.05f,
                new ConfigDescription(
                    "Seconds the brake takes from full lunge speed to LungeHitSpeed.",
                    new AcceptableValueRange<float>(0.01f, 0.3f)));
            AirSpinLungeExitSpeedCap = WeaverReleaseConfig.Bind(
                Config, "Air Spin", "LungeEndSpeedCap", 12f,
                new ConfigDescription(
                    "Horizontal speed limit when a lunge ends, so a lunge that hit nothing does not fling Hornet onward.",
                    new AcceptableValueRange<float>(0f, 30f)));
            // Key ProjectileRange, default 60, range 10 to 80. Hitting an enemy or terrain ends
            // the flight sooner.
            BrutalSmashProjectileRange = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash", "ProjectileRange", 60f,
                new ConfigDescription(
                    "Maximum travel distance of the projectile in world units. It still explodes early when it hits an enemy or terrain.",
                    new AcceptableValueRange<float>(10f, 80f)));
            BrutalSmashAimStartAngle = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash", "AimStartAngle", -5f,
                new ConfigDescription(
                    "Aiming reticle's starting angle in degrees relative to straight ahead. Negative starts below Hornet's forward direction; this is mirrored automatically when facing left.",
                    new AcceptableValueRange<float>(-70f, 70f)));
            BrutalSmashAimSweepSpeed = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash", "AimSweepSpeed", 60f,
                new ConfigDescription(
                    "Base reticle scan speed in degrees per second. The scan eases down automatically near both ends of its arc.",
                    new AcceptableValueRange<float>(40f, 500f)));
            BrutalSmashAimHoldThreshold = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash", "AimHoldThreshold", 0.12f,
                new ConfigDescription(
                    "Seconds Quick Cast must remain held before the diagonal reticle becomes an aimed shot. Releasing earlier always fires horizontally forward.",
                    new AcceptableValueRange<float>(0.03f, 0.3f)));
            // Key ProjectileHitRadius, default 1.45, range 0.3 to 3.
            BrutalSmashProjectileHitRadius = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash", "ProjectileHitRadius", 1.45f,
                new ConfigDescription(
                    "Radius of the swept projectile hit check in world units. The default gives a 2.9-unit diameter, close to the painted wave's 3.04-unit thickness.",
                    new AcceptableValueRange<float>(0.3f, 3f)));
            BrutalSmashExplosionRadius = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash", "ExplosionRadius", 5f,
                new ConfigDescription(
                    "Explosion damage and world-interaction radius in world units. The default covers the bright edge of the native handmaiden silk flash.",
                    new AcceptableValueRange<float>(1f, 8f)));
            BrutalSmashExplosionDamageDuration = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash", "ExplosionDamageDuration", 0.34f,
                new ConfigDescription(
                    "Seconds the explosion remains able to hit enemies entering its visible area. Each enemy can still take the explosion damage only once. The default matches the native white-flash fade duration.",
                    new AcceptableValueRange<float>(0f, 2f)));
            // Homing has two off values: HomingRange 0 here, or HomingTurnRate 0 below, which
            // keeps the larger hit checks.
            BrutalSmashHomingRange = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash", "HomingRange", 18f,
                new ConfigDescription(
                    "Range used to find a target in front of the projectile. Set 0 to disable homing.",
                    new AcceptableValueRange<float>(0f, 20f)));
            BrutalSmashHomingTurnRate = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash", "HomingTurnRate", 45f,
                new ConfigDescription(
                    "Maximum homing turn speed in degrees per second. Set 0 to disable homing while keeping the larger hit checks.",
                    new AcceptableValueRange<float>(0f, 240f)));
            BrutalSmashLaunchRiseDuration = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash", "RiseTime", 0.28f,
                new ConfigDescription(
                    "Seconds the released wave first drifts up and forward before it snaps toward the aimed direction. 0 = fire straight at the aim.",
                    new AcceptableValueRange<float>(0f, 1.5f)));
            BrutalSmashLaunchRiseSpeed = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash", "RiseStartSpeed", 28f,
                new ConfigDescription(
                    "Drift speed at the start of the rise (world units/s); it eases to a near stop by the turn. Rise distance is about 0.43 x speed x time.",
                    new AcceptableValueRange<float>(0f, 40f)));
            BrutalSmashLaunchRiseAngle = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash", "LaunchRiseAngle", 40f,
                new ConfigDescription(
                    "Rise direction in degrees above horizontal, on Hornet's facing side (90 = straight up).",
                    new AcceptableValueRange<float>(0f, 120f)));
            BrutalSmashLaunchTurnDuration = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash", "LaunchTurnDuration", 0.08f,
                new ConfigDescription(
                    "Seconds to swing from the rise direction onto the aim while accelerating to full speed.",
                    new AcceptableValueRange<float>(0f, 0.5f)));
            // Key RippleSpacing, default 0.8, range 0 to 10, where 0 disables ripples.
            BrutalSmashRippleSpacing = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash Visual", "RippleSpacing", 0.8f,
                new ConfigDescription(
                    "World units between water-ripple distortions left along the flight path. 0 disables the ripples.",
                    new AcceptableValueRange<float>(0f, 10f)));
            BrutalSmashRippleStrength = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash Visual", "RippleBend", 2.0f,
                new ConfigDescription(
                    "How far a ripple's crest shifts the scene behind it (world units).",
                    new AcceptableValueRange<float>(0f, 2f)));
            BrutalSmashRippleSize = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash Visual", "RippleSize", 9f,
                new ConfigDescription(
                    "Diameter a ripple expands to (world units).",
                    new AcceptableValueRange<float>(0.5f, 15f)));
            BrutalSmashRippleLifetime = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash Visual", "RippleLifetime", 0.4f,
                new ConfigDescription(
                    "Seconds a ripple takes to spread out and fade.",
                    new AcceptableValueRange<float>(0.05f, 2f)));
            BrutalSmashRippleFlipY = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash Visual", "RippleFlipY", false,
                "Turn on only if the inside of the ripples shows the scene upside down.");
            BrutalSmashAppearDuration = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash Visual", "AppearDuration", 0.18f,
                new ConfigDescription(
                    "Seconds the wave takes to form when released: it unfolds from a thin stretched sliver with a slight overshoot. 0 = appears at once.",
                    new AcceptableValueRange<float>(0f, 0.6f)));
            // Key TrailDensity, default 0.5 per world unit, range 0 to 5. Either this at 0 or
            // TrailMaxVisibleCount at 0 disables the trail.
            BrutalSmashTrailDensity = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash Visual", "TrailDensity", 0.5f,
                new ConfigDescription(
                    "Projectile afterimages spawned per world unit travelled. Higher values create a denser trail. 0 disables the trail; opacity is reduced automatically as the expected visible count rises.",
                    new AcceptableValueRange<float>(0f, 5f)));
            BrutalSmashTrailMaxVisibleCount = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash Visual", "TrailMaxVisibleCount", 8,
                new ConfigDescription(
                    "Maximum number of projectile afterimages allowed on screen at once. 0 disables the trail. Older afterimages are removed first, and per-image opacity adjusts automatically to this count.",
                    new AcceptableValueRange<int>(0, 20)));
            // Key EvaHealAngleOffsetDegrees, default 0, range -180 to 180. It rotates only the
            // aiming effect and leaves aim and damage alone.
            BrutalSmashEvaHealAngleOffset = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash Visual", "EvaHealAngleOffsetDegrees", 0f,
                new ConfigDescription(
                    "Additional rotation applied only to the Eva Heal aiming effect. Use this to align its pointed tip with the real projectile direction; positive values rotate counter-clockwise. Projectile aim and damage are unchanged.",
                    new AcceptableValueRange<float>(-180f, 180f)));
            BrutalSmashFinalEnergyOffsetX = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash Visual", "FinalEnergyOffsetX", -1f,
                new ConfigDescription(
                    "Final Superjump energy offset along the projectile's travel axis.",
                    new AcceptableValueRange<float>(-8f, 8f)));
            BrutalSmashFinalEnergyOffsetY = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash Visual", "FinalEnergyOffsetY", 0f,
                new ConfigDescription(
                    "Final Superjump energy offset perpendicular to the projectile.",
                    new AcceptableValueRange<float>(-8f, 8f)));
            BrutalSmashFinalEnergyOverallScale = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash Visual", "FinalEnergyOverallScale", 0.1f,
                new ConfigDescription(
                    "Uniform size multiplier for the Final Superjump energy effect.",
                    new AcceptableValueRange<float>(0.1f, 4f)));
            BrutalSmashFinalEnergyStretchX = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash Visual", "FinalEnergyStretchX", 1f,
                new ConfigDescription(
                    "Additional horizontal scale along the projectile's travel axis.",
                    new AcceptableValueRange<float>(0.1f, 4f)));
            BrutalSmashFinalEnergyStretchY = WeaverReleaseConfig.Bind(
                Config, "Brutal Smash Visual", "FinalEnergyStretchY", 0.9f,
                new ConfigDescription(
                    "Additional vertical scale perpendicular to the projectile.",
                    new AcceptableValueRange<float>(0.1f, 4f)));
            // Key ExecTriggerRange in section Dash Attack, default 10, range 4 to 20.
            DashExecRange = WeaverReleaseConfig.Bind(
                Config, "Dash Attack", "ExecTriggerRange", 10f,
                new ConfigDescription(
                    "How far ahead (world units) the sprint execution scans for a target when attacking mid-sprint.",
                    new AcceptableValueRange<float>(4f, 20f)));
            DashExecLevelTolerance = WeaverReleaseConfig.Bind(
                Config, "Dash Attack", "ExecLevelTolerance", 2.5f,
                new ConfigDescription(
                    "Max height difference for a target to count as 'same level'.",
                    new AcceptableValueRange<float>(0.5f, 6f)));
            DashExecHitDamage = WeaverReleaseConfig.Bind(
                Config, "Dash Attack", "ExecHitDamage", 0.20f,
                new ConfigDescription(
                    "Nail-damage multiplier of each non-finishing flurry hit.",
                    new AcceptableValueRange<float>(0.02f, 1f)));
            DashExecFinisherDamage = WeaverReleaseConfig.Bind(
                Config, "Dash Attack", "ExecFinisherDamage", 0.30f,
                new ConfigDescription(
                    "Nail-damage multiplier of the final, finishing hit.",
                    new AcceptableValueRange<float>(0.05f, 2f)));
            DashExecHitInterval = WeaverReleaseConfig.Bind(
                Config, "Dash Attack", "ExecHitInterval", 0.04f,
                new ConfigDescription(
                    "Pause in seconds between the flurry's shuttle passes - the rhythm knob (higher = slower flurry).",
                    new AcceptableValueRange<float>(0.02f, 0.3f)));
            // The accepted values come from WeaverCombat.SprintFeedbackEventOptions, and reading
            // that static field runs WeaverCombat's static initialisation if it has not run yet.
            DashExecFeedbackEvent = WeaverReleaseConfig.Bind(
                Config, "Dash Attack", "ExecFeedbackEvent", "HAZARD",
                new ConfigDescription(
                    "Legacy debug only. Sprint execution now uses the native enemy hit pipeline instead of forced extra damage-presentation FSM events.",
                    new AcceptableValueList<string>(WeaverCombat.SprintFeedbackEventOptions)));
            // HitEffect and the two sound entries below follow the same pattern. HitSound and
            // HitSoundLayer2 draw on the same SprintHitSoundOptions list.
            DashExecHitEffect = WeaverReleaseConfig.Bind(
                Config, "Dash Attack", "HitEffect", "SpikeDeath",
                new ConfigDescription(
                    "Legacy debug only. Forced extra hit prefabs are disabled; native enemy attack sparks/sounds come from HealthManager.Hit.",
                    new AcceptableValueList<string>(WeaverCombat.SprintHitEffectOptions)));
            DashExecHitSound = WeaverReleaseConfig.Bind(
                Config, "Dash Attack", "HitSound", "TakeHit",
                new ConfigDescription(
                    "Legacy debug only. Forced extra hit sounds are disabled; native enemy hit audio comes from HealthManager.Hit.",
                    new AcceptableValueList<string>(WeaverCombat.SprintHitSoundOptions)));
            DashExecHitSound2 = WeaverReleaseConfig.Bind(
                Config, "Dash Attack", "HitSoundLayer2", "Attack",
                new ConfigDescription(
                    "Legacy debug only. The active sprint-execution sound does not use this extra Hornet damage-audio layer.",
                    new AcceptableValueList<string>(WeaverCombat.SprintHitSoundOptions)));
            DashExecDoubleTap = WeaverReleaseConfig.Bind(
                Config, "Dash Attack", "HitDoubleTap", false,
                "Legacy debug only. Sprint execution no longer double-taps Hornet damage feedback.");
            // Key AnticDuration, default 0.16 s, range 0 to 0.3.
            DashCollisionAnticDuration = WeaverReleaseConfig.Bind(
                Config, "Dash Collision", "AnticDuration", 0.16f,
                new ConfigDescription(
                    "Seconds spent in the short slowed anticipation pose.",
                    new AcceptableValueRange<float>(0f, 0.3f)));
            DashCollisionAnticSpeed = WeaverReleaseConfig.Bind(
                Config, "Dash Collision", "AnticSpeed", 15f,
                new ConfigDescription(
                    "Horizontal movement speed during anticipation.",
                    new AcceptableValueRange<float>(0f, 20f)));
            DashCollisionBurstDuration = WeaverReleaseConfig.Bind(
                Config, "Dash Collision", "BurstDuration", 0.04f,
                new ConfigDescription(
                    "Seconds used to explode from AnticSpeed to PeakSpeed.",
                    new AcceptableValueRange<float>(0.005f, 0.12f)));
            DashCollisionPeakSpeed = WeaverReleaseConfig.Bind(
                Config, "Dash Collision", "PeakSpeed", 32f,
                new ConfigDescription(
                    "Maximum horizontal attack speed in world units per second.",
                    new AcceptableValueRange<float>(15f, 90f)));
            DashCollisionForwardDistance = WeaverReleaseConfig.Bind(
                Config, "Dash Collision", "ForwardDistance", 8.5f,
                new ConfigDescription(
                    "Maximum forward travel after the attack commit.",
                    new AcceptableValueRange<float>(2f, 14f)));
            DashCollisionRecoilDistance = WeaverReleaseConfig.Bind(
                Config, "Dash Collision", "RecoilDistance", 0.9f,
                new ConfigDescription(
                    "Grounded backward travel after hitting an enemy or wall.",
                    new AcceptableValueRange<float>(0.5f, 6f)));
            DashCollisionRecoilDuration = WeaverReleaseConfig.Bind(
                Config, "Dash Collision", "RecoilDuration", 0.08f,
                new ConfigDescription(
                    "Seconds used for the grounded backward recoil.",
                    new AcceptableValueRange<float>(0.04f, 0.3f)));
            // Bound as ChargedDistanceBonus, default 3.2, range 0 to 4. By its description a full
            // charge goes (1 + bonus) times ForwardDistance, so the defaults give 4.2 x 8.5 = 35.7
            // units.
            DashChargeDistanceBonus = WeaverReleaseConfig.Bind(
                Config, "Dash Collision", "ChargedDistanceBonus", 3.2f,
                new ConfigDescription(
                    "Extra dash length at full charge, as a multiple of ForwardDistance (2.2 = 3.2x the uncharged dash; it used to be 0.8).",
                    new AcceptableValueRange<float>(0f, 4f)));
            DashChargeHoldSeconds = WeaverReleaseConfig.Bind(
                Config, "Dash Collision", "FullChargeHoldSeconds", 0.88f,
                new ConfigDescription(
                    "How long she keeps holding at full charge before launching on her own (it used to launch the instant full charge was reached).",
                    new AcceptableValueRange<float>(0f, 4f)));
            DashChargeRangeScale = WeaverReleaseConfig.Bind(
                Config, "Dash Collision", "FullChargeRangeScale", 1.33f,
                new ConfigDescription(
                    "Hit area of a fully charged dash, relative to the normal one.",
                    new AcceptableValueRange<float>(1f, 2.5f)));
            DashChargePassHitstop = WeaverReleaseConfig.Bind(
                Config, "Dash Collision", "FullChargePassHitstop", 0.104f,
                new ConfigDescription(
                    "Hitstop for each enemy a fully charged dash cuts through.",
                    new AcceptableValueRange<float>(0f, 0.2f)));
            DashChargeLaunchHitstop = WeaverReleaseConfig.Bind(
                Config, "Dash Collision", "FullChargeLaunchHitstop", 0.18f,
                new ConfigDescription(
                    "Hitstop when an enemy is killed and sent flying.",
                    new AcceptableValueRange<float>(0f, 0.4f)));
            DashChargeCorpseLaunch = WeaverReleaseConfig.Bind(
                Config, "Dash Collision", "CorpseLaunch", 2.6f,
                new ConfigDescription(
                    "How hard a charged-dash kill is flung (1 = the old launch).",
                    new AcceptableValueRange<float>(0.5f, 5f)));
            DashChargeShakeMax = WeaverReleaseConfig.Bind(
                Config, "Dash Collision", "ChargeShakeMax", 0.18f,
                new ConfigDescription(
                    "Screen shake while charging: it builds from nothing to this strength (world units) at full charge and stops when she launches. 0 = off.",
                    new AcceptableValueRange<float>(0f, 0.6f)));
            DashChargeEnergyScale = WeaverReleaseConfig.Bind(
                Config, "Dash Collision", "FullChargeEnergyScale", 1.04f,
                new ConfigDescription(
                    "Size of the full-charge energy around Hornet (1 = the size it has on her in the native superjump).",
                    new AcceptableValueRange<float>(0.3f, 3f)));
            DashChargeEnergyForward = WeaverReleaseConfig.Bind(
                Config, "Dash Collision", "FullChargeEnergyForward", -1.15f,
                new ConfigDescription(
                    "Shift of the energy along the dash (0 = the native superjump placement, crown about 3 units ahead of her centre).",
                    new AcceptableValueRange<float>(-3f, 4f)));
            DashCollisionTriangleRearOffset = WeaverReleaseConfig.Bind(
                Config, "Dash Collision Hitbox", "TriangleRearOffset", 0.1f,
                new ConfigDescription(
                    "Forward offset of the triangle apex from Hornet.",
                    new AcceptableValueRange<float>(-0.5f, 2f)));
            DashCollisionTriangleReach = WeaverReleaseConfig.Bind(
                Config, "Dash Collision Hitbox", "TriangleReach", 3.6f,
                new ConfigDescription(
                    "Forward reach of the triangular collision region.",
                    new AcceptableValueRange<float>(1f, 8f)));
            DashCollisionTriangleHalfHeight = WeaverReleaseConfig.Bind(
                Config, "Dash Collision Hitbox", "TriangleHalfHeight", 1.65f,
                new ConfigDescription(
                    "Half-height of the triangle at its forward edge.",
                    new AcceptableValueRange<float>(0.5f, 4f)));
            DashCollisionSlashOffsetX = WeaverReleaseConfig.Bind(
                Config, "Dash Collision Visual", "OffsetX", 0f,
                new ConfigDescription(
                    "Facing-relative horizontal offset of the native Mother Silk slash.",
                    new AcceptableValueRange<float>(-5f, 5f)));
            DashCollisionSlashOffsetY = WeaverReleaseConfig.Bind(
                Config, "Dash Collision Visual", "OffsetY", 0.8f,
                new ConfigDescription(
                    "Vertical offset of the native Mother Silk slash.",
                    new AcceptableValueRange<float>(-5f, 7f)));
            DashCollisionSlashScale = WeaverReleaseConfig.Bind(
                Config, "Dash Collision Visual", "Scale", 0.48f,
                new ConfigDescription(
                    "Overall scale of the native Mother Silk slash.",
                    new AcceptableValueRange<float>(0.1f, 2f)));
            DashCollisionSlashStretchX = WeaverReleaseConfig.Bind(
                Config, "Dash Collision Visual", "StretchX", 1f,
                new ConfigDescription(
                    "Horizontal stretch multiplier for the dash slash.",
                    new AcceptableValueRange<float>(0.2f, 3f)));
            DashCollisionSlashStretchY = WeaverReleaseConfig.Bind(
                Config, "Dash Collision Visual", "StretchY", 1f,
                new ConfigDescription(
                    "Vertical stretch multiplier for the dash slash.",
                    new AcceptableValueRange<float>(0.2f, 3f)));
            DashCollisionSlashRotation = WeaverReleaseConfig.Bind(
                Config, "Dash Collision Visual", "RotationDegrees", 0f,
                new ConfigDescription(
                    "Facing-relative rotation of the dash slash in degrees.",
                    new AcceptableValueRange<float>(-180f, 180f)));
            // Key CounterStyle, defaulting to the second entry of its two-item list.
            // AcceptableValueList maps a stored value that is not in the list to the first entry,
            // so an invalid saved value selects the first style rather than the default.
            WeaverTimeCounterStyle = WeaverReleaseConfig.Bind(
                Config, "Weaver Time", "CounterStyle", "一击流",
                new ConfigDescription(
                    "织者时间按攻击确认后的反击形式。连击流保留当前冲刺连段；一击流会高速穿过目标，随后在目标身上结算六次刀光伤害。",
                    new AcceptableValueList<string>("连击流", "一击流")));
            // Plain string, default empty. Its description expects "x,y" world coordinates, and
            // empty makes the pickup place itself by the shrine's workbench.
            ThreadNeedlePickupPosition = WeaverReleaseConfig.Bind(
                Config, "Thread Needle", "PickupPosition", "",
                "World position \"x,y\" of the Threading Needle pickup in Peak_10. Empty = in front of the shrine's workbench, found automatically.");
            // Key Enabled in section Weaver Time, default true.
            WeaverTimeEnabled = WeaverReleaseConfig.Bind(
                Config, "Weaver Time", "Enabled", true,
                "Dodging an attack with the backflip or backstep slows time for a counter. Off: the dodge still protects, but time never slows.");
            HeavyFinisherHitPause = WeaverReleaseConfig.Bind(
                Config, "Hit Pause", "HeavyFinisher", true,
                "Brief hit-pause on each hit of the third combo strike.");
            AirSpinHitPause = WeaverReleaseConfig.Bind(
                Config, "Hit Pause", "AirSpin", true,
                "Brief hit-pause when the Air Spin damages an enemy.");
            WeaverTimeCooldownEnabled = WeaverReleaseConfig.Bind(
                Config, "Weaver Time", "EnableCooldown", true,
                "调试开关。关闭后织者时间不会进入冷却；完成调试后可重新开启。");
            // Key CounterHopMinHorizontalGap, default 20, range 0 to 40. At the default a target
            // 25 units away triggers the hop first, while one 15 units away goes straight into the
            // pass; 0 makes every counter hop.
            WeaverTimeCounterHopMinGap = WeaverReleaseConfig.Bind(
                Config, "Weaver Time", "CounterHopMinHorizontalGap", 20f,
                new ConfigDescription(
                    "反击前跃起的门槛：大黄蜂与目标的水平距离（世界单位）超过此值才会先跳起对齐高度，否则直接进入穿敌流程。调大为几乎不跳，调到 0 为总是跳。",
                    new AcceptableValueRange<float>(0f, 40f)));
            // All five OneHit entries below are real-time seconds except this travel speed.
            WeaverTimeOneHitTravelSpeed = WeaverReleaseConfig.Bind(
                Config, "Weaver Time", "OneHitTravelSpeed", 36f,
                new ConfigDescription(
                    "一击流穿过目标时的基准移动速度。数值越低，穿身动画越容易看清。",
                    new AcceptableValueRange<float>(8f, 60f)));
            WeaverTimeOneHitMinTravelDuration = WeaverReleaseConfig.Bind(
                Config, "Weaver Time", "OneHitMinTravelDuration", 0.12f,
                new ConfigDescription(
                    "一击流穿身动画的最短持续时间（秒，按真实时间计算）。",
                    new AcceptableValueRange<float>(0.12f, 1f)));
            WeaverTimeOneHitMaxTravelDuration = WeaverReleaseConfig.Bind(
                Config, "Weaver Time", "OneHitMaxTravelDuration", 0.20f,
                new ConfigDescription(
                    "一击流穿身动画的最长持续时间（秒，按真实时间计算）。",
                    new AcceptableValueRange<float>(0.15f, 1.5f)));
            WeaverTimeOneHitAnticDuration = WeaverReleaseConfig.Bind(
                Config, "Weaver Time", "OneHitAnticDuration", 0.28f,
                new ConfigDescription(
                    "一击流开始穿身前，复用冲刺攻击蓄势动作的停顿时间（秒）。",
                    new AcceptableValueRange<float>(0.04f, 0.6f)));
            WeaverTimeOneHitDamageDelay = WeaverReleaseConfig.Bind(
                Config, "Weaver Time", "OneHitPostPassDelay", 0.40f,
                new ConfigDescription(
                    "穿过敌人后到第一道刀光出现前的停顿（秒，按真实时间计算）。",
                    new AcceptableValueRange<float>(0f, 1.5f)));
            WeaverTimeOneHitHitInterval = WeaverReleaseConfig.Bind(
                Config, "Weaver Time", "OneHitHitInterval", 0.08f,
                new ConfigDescription(
                    "六道刀光相邻两击之间的间隔（秒，按真实时间计算）。",
                    new AcceptableValueRange<float>(0.02f, 0.4f)));
            // Both Execution Transition entries run in real time. By SweepDuration's description
            // the execution stage cuts in halfway, 0.45 s into the default 0.9 s sweep.
            ExecutionTransitionExitRunDuration = WeaverReleaseConfig.Bind(
                Config, "Execution Transition", "ExitRunDuration", 0.35f,
                new ConfigDescription(
                    "处决开场：大黄蜂沿原方向跑出画面的时长（秒，按真实时间）。数值越大跑得越慢。",
                    new AcceptableValueRange<float>(0.05f, 3f)));
            ExecutionTransitionSweepDuration = WeaverReleaseConfig.Bind(
                Config, "Execution Transition", "SweepDuration", 0.9f,
                new ConfigDescription(
                    "处决开场：放大的大黄蜂反向掠过屏幕的时长（秒，按真实时间）。处决舞台在其一半处切入。数值越大掠得越慢。",
                    new AcceptableValueRange<float>(0.1f, 5f)));
            SacredHeartHomingTools = WeaverReleaseConfig.Bind(
                Config, "Sacred Heart", "HomingRedTools", "",
                "Comma/semicolon-separated red tool names that Weaver Sacred Heart should curve toward nearby enemies. Empty = built-in selected list; use none/off to disable; use * only for broad testing.");
            SacredHeartHomingRange = WeaverReleaseConfig.Bind(
                Config, "Sacred Heart", "HomingRange", 7.5f,
                new ConfigDescription(
                    "Enemy search radius in world units for Weaver Sacred Heart homing.",
                    new AcceptableValueRange<float>(2f, 20f)));
            SacredHeartTurnRate = WeaverReleaseConfig.Bind(
                Config, "Sacred Heart", "TurnRateDegrees", 520f,
                new ConfigDescription(
                    "Maximum turn speed of homing projectiles, in degrees per second.",
                    new AcceptableValueRange<float>(60f, 1440f)));
            SacredHeartMinSpeed = WeaverReleaseConfig.Bind(
                Config, "Sacred Heart", "MinProjectileSpeed", 9f,
                new ConfigDescription(
                    "Fallback projectile speed when a spawned tool has little/no initial velocity.",
                    new AcceptableValueRange<float>(1f, 80f)));
            SacredHeartRequireLineOfSight = WeaverReleaseConfig.Bind(
                Config, "Sacred Heart", "RequireLineOfSight", true,
                "If true, homing ignores enemies behind terrain.");
            SacredHeartWhiteTrail = WeaverReleaseConfig.Bind(
                Config, "Sacred Heart", "WhiteTrail", true,
                "Adds a short white trail to red-tool projectiles modified by Weaver Sacred Heart.");
            // Bound as BaseWindUpSeconds, default 0.2, which is also the bottom of its 0.2 to 0.6
            // range.
            DownDivePause = WeaverReleaseConfig.Bind(
                Config, "Down Dive", "BaseWindUpSeconds", 0.2f,
                new ConfigDescription(
                    "Base hover time before the thrust, in seconds.",
                    new AcceptableValueRange<float>(0.2f, 0.6f)));
            DownDiveSlideDistanceMultiplier = WeaverReleaseConfig.Bind(
                Config, "Down Dive", "SlideDistanceMultiplier", 1.8f,
                new ConfigDescription(
                    "Landing slide carry multiplier. Higher travels further; height and angle scaling still apply.",
                    new AcceptableValueRange<float>(0.25f, 3f)));
            DownDiveSlideBrakeMultiplier = WeaverReleaseConfig.Bind(
                Config, "Down Dive", "SlideReverseBrakeMultiplier", 1.2f,
                new ConfigDescription(
                    "Braking rate when holding the direction opposite to the landing slide.",
                    new AcceptableValueRange<float>(1f, 8f)));
            DownDiveNoTargetAngle = WeaverReleaseConfig.Bind(
                Config, "Down Dive", "NoTargetAngleDegrees", 35f,
                new ConfigDescription(
                    "Downward angle from horizontal when no visible target is locked. 90 is straight down.",
                    new AcceptableValueRange<float>(25f, 90f)));
            // Key DistanceWindUpMultiplier, default 0.6, range 0 to 3, where 0 turns off the
            // distance-based extra wind-up.
            DownDiveDistanceWindUpMultiplier = WeaverReleaseConfig.Bind(
                Config, "Down Dive", "DistanceWindUpMultiplier", 0.6f,
                new ConfigDescription(
                    "Extra wind-up = target distance / 46 x this multiplier. Zero disables distance scaling.",
                    new AcceptableValueRange<float>(0f, 3f)));
            DownDiveWindUpRise = WeaverReleaseConfig.Bind(
                Config, "Down Dive", "WindUpRiseDistance", 0.4f,
                new ConfigDescription(
                    "Upward displacement during the down-dive wind-up, creating a short coiled-spring beat before the plunge.",
                    new AcceptableValueRange<float>(0f, 1.5f)));
            DownDiveDamage = WeaverReleaseConfig.Bind(
                Config, "Down Dive", "ImpactDamageMultiplier", 1f,
                new ConfigDescription(
                    "Nail-damage multiplier for the single down-dive impact per target.",
                    new AcceptableValueRange<float>(0.1f, 2f)));
            // The description marks this entry deprecated, yet it is still bound, and the handler
            // below keeps it tied to WeaverCombat.
            DownDiveSwingClip = WeaverReleaseConfig.Bind(
                Config, "Down Dive", "SwingClipName", "",
                "Deprecated: the rebuilt down-dive uses one commit swing and no looping Blade Spider audio.");
            // Any change to SwingClipName after binding calls
            // WeaverCombat.InvalidateDownDiveSwingClip. The lambda ignores its sender and event
            // arguments.
            DownDiveSwingClip.SettingChanged += (_, __) => WeaverCombat.InvalidateDownDiveSwingClip();
            // The Down Dive Visual keys OffsetX, OffsetY, OverallScale, StretchX, StretchY and
            // RotationDegrees repeat key names from other sections, and only the section string
            // keeps them apart.
            DownDiveOffsetX = WeaverReleaseConfig.Bind(
                Config, "Down Dive Visual", "OffsetX", 0.4f,
                new ConfigDescription("Blade horizontal offset (visual only; hitbox is fixed).", new AcceptableValueRange<float>(-4f, 4f)));
            DownDiveOffsetY = WeaverReleaseConfig.Bind(
                Config, "Down Dive Visual", "OffsetY", -1.5f,
                new ConfigDescription("Blade vertical offset below Hornet (visual only).", new AcceptableValueRange<float>(-4f, 2f)));
            DownDiveScale = WeaverReleaseConfig.Bind(
                Config, "Down Dive Visual", "OverallScale", 0.8f,
                new ConfigDescription("Uniform scale for Knight DownSlashEffect.", new AcceptableValueRange<float>(0.2f, 3f)));
            DownDiveStretchX = WeaverReleaseConfig.Bind(
                Config, "Down Dive Visual", "StretchX", 1.6f,
                new ConfigDescription("Horizontal stretch, applied after OverallScale (visual only).", new AcceptableValueRange<float>(0.2f, 3f)));
            DownDiveStretchY = WeaverReleaseConfig.Bind(
                Config, "Down Dive Visual", "StretchY", 1.6f,
                new ConfigDescription("Vertical stretch, applied after OverallScale (visual only).", new AcceptableValueRange<float>(0.2f, 3f)));
            DownDiveRotation = WeaverReleaseConfig.Bind(
                Config, "Down Dive Visual", "RotationDegrees", 40f,
                new ConfigDescription("Absolute angle correction for Knight DownSlashEffect; mirrored by facing.", new AcceptableValueRange<float>(-180f, 180f)));
            DownDiveBlackLayerScale = WeaverReleaseConfig.Bind(
                Config, "Down Dive Visual", "BlackLayerScale", 1.10f,
                new ConfigDescription(
                    "Scale of the synchronous black back edge relative to the white blade.",
                    new AcceptableValueRange<float>(1f, 1.2f)));
            DownDiveBlackLayerOffsetX = WeaverReleaseConfig.Bind(
                Config, "Down Dive Visual", "BlackLayerOffsetX", 0.70f,
                new ConfigDescription(
                    "Black back-edge offset along the mirrored blade axis.",
                    new AcceptableValueRange<float>(-1f, 1f)));
            DownDiveBlackLayerOffsetY = WeaverReleaseConfig.Bind(
                Config, "Down Dive Visual", "BlackLayerOffsetY", 0.7f,
                new ConfigDescription(
                    "Black back-edge vertical offset.",
                    new AcceptableValueRange<float>(-1f, 1f)));

            // The Sprint Attack Visual keys ForwardOffset, VerticalOffset, OverallScale and
            // LiftAngle feed the four SprintSlice fields.
            SprintSliceOffsetX = WeaverReleaseConfig.Bind(
                Config, "Sprint Attack Visual", "ForwardOffset", 0.4f,
                new ConfigDescription("FIRST_WEAVER blade distance in front of Hornet. Lower moves it closer/back toward Hornet.", new AcceptableValueRange<float>(-1f, 3f)));
            SprintSliceOffsetY = WeaverReleaseConfig.Bind(
                Config, "Sprint Attack Visual", "VerticalOffset", 0f,
                new ConfigDescription("FIRST_WEAVER blade vertical offset. Higher moves it upward.", new AcceptableValueRange<float>(-2f, 2f)));
            SprintSliceScale = WeaverReleaseConfig.Bind(
                Config, "Sprint Attack Visual", "OverallScale", 0.76f,
                new ConfigDescription("Uniform FIRST_WEAVER blade scale.", new AcceptableValueRange<float>(0.2f, 1.5f)));
            SprintSliceAngle = WeaverReleaseConfig.Bind(
                Config, "Sprint Attack Visual", "LiftAngle", 8f,
                new ConfigDescription("Upward blade angle. Positive rotates counter-clockwise when facing right and clockwise when facing left.", new AcceptableValueRange<float>(-45f, 45f)));
            CocoonStrandCount = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell", "StrandCount", 5,
                new ConfigDescription("Defensive strands the shell starts with. One snaps per enemy projectile eaten and one per contact-damage tick the shell deals. Firing silk bolts does NOT cost strands - it costs seconds.", new AcceptableValueRange<int>(2, 24)));
            CocoonDuration = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell", "Duration", 15f,
                new ConfigDescription("Seconds the shell lasts. Every silk bolt thrown subtracts ShotDurationCost from this clock.", new AcceptableValueRange<float>(2f, 60f)));
            CocoonRadius = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell", "Radius", 2f,
                new ConfigDescription("Radius of the woven strand ball around Hornet, in world units. This is both the drawn size and the reach of its contact damage. Blocking is decided by the damage source, not by this shape.", new AcceptableValueRange<float>(0.4f, 3f)));
            CocoonVerticalOffset = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell", "VerticalOffset", 0.25f,
                new ConfigDescription("Height of the shell's centre above Hornet's transform origin. Raise it to sit higher on her body, lower it toward her feet.", new AcceptableValueRange<float>(-1f, 2.5f)));
            CocoonShotDurationCost = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell", "ShotDurationCost", 0.6f,
                new ConfigDescription("Seconds each silk bolt takes off the shell's clock. Set 0 to make shooting free.", new AcceptableValueRange<float>(0f, 5f)));
            CocoonContactDamage = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell", "ContactDamage", 0.15f,
                new ConfigDescription("Damage the shell deals to enemies it is wrapped around, as a fraction of nail damage. Each tick that lands costs one strand. Set 0 to disable contact damage.", new AcceptableValueRange<float>(0f, 2f)));
            CocoonContactInterval = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell", "ContactInterval", 0.6f,
                new ConfigDescription("Seconds before the shell can damage the same enemy again. Lower values burn strands much faster.", new AcceptableValueRange<float>(0.1f, 3f)));
            // Key ContactDurationCost, default 0.3 s per landed tick, range 0 to 5. At the
            // defaults the 15 s clock lasts 50 contact ticks with no shots, or 25 shots with no
            // contact.
            CocoonContactDurationCost = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell", "ContactDurationCost", 0.3f,
                new ConfigDescription("Seconds each landed contact-damage tick takes off the shell's clock. Scraping enemies costs time, not strands, so a small StrandCount stays a pure anti-projectile budget.", new AcceptableValueRange<float>(0f, 5f)));
            CocoonCastWindup = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell", "CastWindup", 0.6f,
                new ConfigDescription("Seconds of wind-up before the shell can block anything. The strands weave themselves in over this window while Hornet plays the Rune Rage cast pose.", new AcceptableValueRange<float>(0f, 1.5f)));
            CocoonCastAnimSpeed = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell", "CastAnimSpeed", 1.2f,
                new ConfigDescription("Playback speed multiplier for the borrowed Rune Rage cast animation. Above 1 makes the cast snappier than the original.", new AcceptableValueRange<float>(0.5f, 3f)));
            CocoonVisualLoopCount = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell", "VisualLoopCount", 5,
                new ConfigDescription("Roughly how many silk loops are drawn in total, shared evenly between the strands. Kept separate from StrandCount so a small charge budget still looks like a woven ball. Visual only.", new AcceptableValueRange<int>(2, 40)));
            CocoonStrandWidth = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell", "StrandWidth", 1.3f,
                new ConfigDescription("Thickness multiplier for the silk strands and their glow. Visual only.", new AcceptableValueRange<float>(0.25f, 4f)));
            CocoonSurfaceOpacity = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell", "SurfaceOpacity", 0.3f,
                new ConfigDescription("Opacity of the glassy bubble drawn behind the strands. Higher values read as a firmer shield but also a more rigid shape. Visual only.", new AcceptableValueRange<float>(0f, 3f)));
            CocoonCastAnimClip = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell", "CastAnimClip", "Silk Bomb Antic",
                "Name of the Hornet body clip played as the cast pose. Set LogAssetCandidates true to dump every clip her current animation library actually has into the BepInEx log, then paste the one you want here. Empty disables the custom cast pose.");
            CocoonRuneOverlayAlpha = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell", "RuneOverlayAlpha", 0.399061f,
                new ConfigDescription("Opacity of the borrowed rune laid over the bubble. 0 removes it. Visual only.", new AcceptableValueRange<float>(0f, 1f)));
            CocoonRuneOverlaySpin = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell", "RuneOverlaySpin", 10f,
                new ConfigDescription("Degrees per second the rune overlay turns. Visual only.", new AcceptableValueRange<float>(-180f, 180f)));
            CocoonRuneOverlayScale = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell", "RuneOverlayScale", 1.05f,
                new ConfigDescription("Size multiplier for the rune overlay, relative to the shell's diameter. Visual only.", new AcceptableValueRange<float>(0.1f, 5f)));
            CocoonLogAssetCandidates = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell", "LogAssetCandidates", false,
                "Diagnostic. On the next cast, dump Hornet's available animation clip names to the BepInEx log, in case CastAnimClip needs to be pointed somewhere else.");
            CocoonTiltSpeedMin = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell Motion", "TiltSpeedMin", 16f,
                new ConfigDescription("Slowest per-loop precession speed in degrees per second. Loops get a speed between min and max, alternating direction.", new AcceptableValueRange<float>(0f, 240f)));
            CocoonTiltSpeedMax = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell Motion", "TiltSpeedMax", 40f,
                new ConfigDescription("Fastest per-loop precession speed in degrees per second.", new AcceptableValueRange<float>(0f, 360f)));
            CocoonWidthVariation = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell Motion", "WidthVariation", 1f,
                new ConfigDescription("How strongly each strand thins and thickens along its length. 0 is a constant-width wire; 1 is the authored profile; higher exaggerates it.", new AcceptableValueRange<float>(0f, 3f)));
            CocoonWobbleAmplitude = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell Motion", "WobbleAmplitude", 0.075f,
                new ConfigDescription("Radial wobble as a fraction of the shell radius. Higher makes the loops squirm more.", new AcceptableValueRange<float>(0f, 0.5f)));
            CocoonFlattenMin = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell Motion", "FlattenMin", 0.7f,
                new ConfigDescription("Flattest a loop's ellipse can be. Lower values give a more tangled, less spherical ball.", new AcceptableValueRange<float>(0.1f, 1f)));
            CocoonFlattenMax = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell Motion", "FlattenMax", 1f,
                new ConfigDescription("Roundest a loop's ellipse can be. 1 is a perfect circle.", new AcceptableValueRange<float>(0.1f, 1f)));
            CocoonRadiusVariation = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell Motion", "RadiusVariation", 0.25f,
                new ConfigDescription("Spread of per-loop sizes. 0 makes every loop the same radius.", new AcceptableValueRange<float>(0f, 0.8f)));
            CocoonSnapFlashAlpha = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell Break", "FlashAlpha", 0.75f,
                new ConfigDescription("Peak opacity of the flare thrown out when a strand snaps.", new AcceptableValueRange<float>(0f, 2f)));
            CocoonSnapFlashScale = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell Break", "FlashScale", 2.8f,
                new ConfigDescription("How far the snap flare expands, as a multiple of the shell's diameter.", new AcceptableValueRange<float>(1f, 6f)));
            CocoonSnapWhip = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell Break", "WhipAmplitude", 0.55f,
                new ConfigDescription("How violently the two torn ends whip as a strand parts.", new AcceptableValueRange<float>(0f, 2f)));
            CocoonBreakVolume = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell Break", "Volume", 0.85f,
                new ConfigDescription("Volume of the strand-snapping sound.", new AcceptableValueRange<float>(0f, 2f)));
            CocoonShotImpulseStrength = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell Ripple", "ShotStrength", 1.4f,
                new ConfigDescription("How far the shell bulges outward where a silk bolt tears free, in world units.", new AcceptableValueRange<float>(0f, 4f)));
            CocoonShotImpulseSpread = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell Ripple", "ShotSpread", 35f,
                new ConfigDescription("Angular width of the shot bulge in degrees. Small values give one sharp local spike; large values lift half the shell.", new AcceptableValueRange<float>(3f, 120f)));
            CocoonBlockImpulseStrength = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell Ripple", "BlockStrength", -0.8f,
                new ConfigDescription("How deep the shell dents where it eats a projectile. Negative dents inward.", new AcceptableValueRange<float>(-4f, 4f)));
            CocoonBlockImpulseSpread = WeaverReleaseConfig.Bind(
                Config, "Cocoon Shell Ripple", "BlockSpread", 40f,
                new ConfigDescription("Angular width of the block dent in degrees.", new AcceptableValueRange<float>(3f, 120f)));
            // The Silk Bullet master switch. While RequireCocoon is also true, a bolt needs the
            // shell up.
            SilkBulletEnabled = WeaverReleaseConfig.Bind(
                Config, "Silk Bullet", "Enabled", true,
                "Master switch for the extra silk bolt thrown on a nail swing.");
            SilkBulletRequireCocoon = WeaverReleaseConfig.Bind(
                Config, "Silk Bullet", "RequireCocoon", true,
                "When true (the intended behaviour) a swing only throws a bolt while the Cocoon Shell is up, and each bolt spends one strand. Set false to fire on every swing with no shell, which is only useful for tuning the ballistics on their own.");
            SilkBulletSpeed = WeaverReleaseConfig.Bind(
                Config, "Silk Bullet", "Speed", 35f,
                new ConfigDescription("Launch speed in world units per second.", new AcceptableValueRange<float>(6f, 60f)));
            SilkBulletLaunchAngle = WeaverReleaseConfig.Bind(
                Config, "Silk Bullet", "LaunchAngleDegrees", 8f,
                new ConfigDescription("Upward tilt of a forward shot. Higher lobs it more; 0 fires flat and gravity still pulls it down.", new AcceptableValueRange<float>(-30f, 60f)));
            SilkBulletGravity = WeaverReleaseConfig.Bind(
                Config, "Silk Bullet", "Gravity", 30f,
                new ConfigDescription("Downward acceleration in units per second squared. This plus LaunchAngleDegrees is the whole arc; 0 makes the bolt fly straight.", new AcceptableValueRange<float>(0f, 90f)));
            SilkBulletLifetime = WeaverReleaseConfig.Bind(
                Config, "Silk Bullet", "Lifetime", 1.10f,
                new ConfigDescription("Seconds before an unobstructed bolt gives up. Terrain and enemy hits end it earlier.", new AcceptableValueRange<float>(0.2f, 4f)));
            SilkBulletDamageMultiplier = WeaverReleaseConfig.Bind(
                Config, "Silk Bullet", "DamageMultiplier", 0.2f,
                new ConfigDescription("Bolt damage as a fraction of nail damage. The bolt is a free extra on a swing rather than a replacement for one, so it is deliberately well below the native Twelfth Architect bolt's 3 damage.", new AcceptableValueRange<float>(0.05f, 3f)));
            SilkBulletHitRadius = WeaverReleaseConfig.Bind(
                Config, "Silk Bullet", "HitRadius", 0.45f,
                new ConfigDescription("Radius of the bolt's swept hit check in world units.", new AcceptableValueRange<float>(0.1f, 2f)));
            SilkBulletVolleyCount = WeaverReleaseConfig.Bind(
                Config, "Silk Bullet", "AirSpinVolleyCount", 3,
                new ConfigDescription("Bolts thrown at the nearest enemy when Air Spin starts. The volley costs this many times ShotDurationCost off the shell's clock, paid once. Set 0 to disable the volley.", new AcceptableValueRange<int>(0, 10)));
            SilkBulletVolleySpread = WeaverReleaseConfig.Bind(
                Config, "Silk Bullet", "AirSpinVolleySpread", 16f,
                new ConfigDescription("Random angle in degrees each volley bolt is offset by, so the burst fans out instead of stacking into one line.", new AcceptableValueRange<float>(0f, 60f)));
            SilkBulletVolleyRange = WeaverReleaseConfig.Bind(
                Config, "Silk Bullet", "AirSpinVolleyRange", 18f,
                new ConfigDescription("How far the volley looks for an enemy to aim at. With nothing in range it fires the way Hornet is facing.", new AcceptableValueRange<float>(4f, 40f)));
            // Its description calls 200 the hard bound, which is also the top of this int range.
            CharmMaxHealth = WeaverReleaseConfig.Bind(
                Config, "Needolin Charm", "MaxEnemyHealthExclusive", 200,
                new ConfigDescription(
                    "Only ordinary enemies whose original maximum HP is below this value can be charmed by the Needolin. The feature's hard upper bound is 200; this setting can only make the gate stricter.",
                    new AcceptableValueRange<int>(1, 200)));
            CharmTargetRange = WeaverReleaseConfig.Bind(
                Config, "Needolin Charm", "TargetRange", 28f,
                new ConfigDescription(
                    "How far a charmed enemy searches for another enemy to attack.",
                    new AcceptableValueRange<float>(4f, 40f)));
            CharmFollowTeleportDistance = WeaverReleaseConfig.Bind(
                Config, "Needolin Charm", "FollowTeleportDistance", 22f,
                new ConfigDescription(
                    "An ally that is not fighting and stays farther than this from Hornet for a second is woven back beside her. 0 disables the automatic warp.",
                    new AcceptableValueRange<float>(0f, 60f)));
            CharmFixedEnemyNames = WeaverReleaseConfig.Bind(
                Config, "Needolin Charm", "FixedEnemyNames", "",
                "Comma/semicolon-separated name fragments that force one of the already-supported mobile dock families to stay in its original area. Tar Slug is always fixed by its verified adapter; unsupported crawler families remain rejected.");
            CharmListenSeconds = WeaverReleaseConfig.Bind(
                Config, "Needolin Charm", "ListenRecruitSeconds", 0.5f,
                new ConfigDescription(
                    "Enemies without a native Needolin sing reaction are recruited after staying this long inside the performance's inner region. 0 disables this listening route; enemies that sing natively are unaffected.",
                    new AcceptableValueRange<float>(0f, 10f)));
            // The default is a KeyboardShortcut of KeyCode.I with no modifiers.
            RecruitmentNeedolinShortcut = WeaverReleaseConfig.Bind(
                Config, "Needolin Recruitment", "PerformanceShortcut",
                new KeyboardShortcut(KeyCode.I),
                "Independent recruitment-Needolin key. Hold it like the normal Needolin button. This uses the original Needolin performance lifecycle but plays the recruitment music; ordinary Needolin playing no longer recruits enemies.");

            // Visual-only switch for the custom slash skin. Off = stock slash.
            ConfigEntry<bool> slashSkin = WeaverReleaseConfig.Bind(
                Config, "Visual", "EnableSlashSkin", true,
                "Show the custom Weaver claw arcs on the normal combo (visual only). Set false to fall back to the stock slash sprite without rebuilding. Kill switch if anything looks wrong.");
            // The value is copied into WeaverSlashSkin.Enabled here and again after migration and
            // Complete. With no SettingChanged handler attached, WeaverSlashSkin picks up a later
            // edit only when Awake runs again.
            WeaverSlashSkin.Enabled = slashSkin.Value;

            // Key FinalHitEffectPrefab, default empty, bound with a plain description so any
            // prefab name is accepted.
            ConfigEntry<string> finalHitEffect = WeaverReleaseConfig.Bind(
                Config, "Execution", "FinalHitEffectPrefab", "",
                "Name of a loaded effect prefab to instantiate at the final execution hit. Try these (test in that boss's own scene): Final Burst | Sharp Flash | White Flash R | White Wave | Appear Burst | NeedleThrow Effect | Boss Death FinalHit. Empty = none. Live-editable.");
            // The starting value is copied once, and the handler on the next line keeps
            // WeaverCombat.FinalHitEffectName in step with every later edit.
            WeaverCombat.FinalHitEffectName = finalHitEffect.Value;
            finalHitEffect.SettingChanged += (_, __) => WeaverCombat.FinalHitEffectName = finalHitEffect.Value;

            ConfigEntry<string> finalScene = WeaverReleaseConfig.Bind(
                Config, "Execution", "FinalExecutionScene", "AllOut",
                new ConfigDescription(
                    "Which final execution scene to play. Classic = black-stage solo execution. AllOut = red-stage group rush that loads assist silhouettes from the player's local game bundles at runtime. Deltarune = pixel-filtered bullet-board parody (green box, red soul, arrow waves, charged-slash frenzy). Random is reserved until the scenes are final.",
                    new AcceptableValueList<string>("Classic", "AllOut", "Deltarune")));
            // Key FinalExecutionScene, default AllOut, limited to a three-value list. The startup
            // value is copied here, and later edits follow through the next line's handler.
            WeaverCombat.FinalExecutionScene = finalScene.Value;
            finalScene.SettingChanged += (_, __) => WeaverCombat.FinalExecutionScene = finalScene.Value;

            // Int entry, range 72 to 720, default 360. At 180 each filtered pixel row is twice as
            // tall as at the default.
            ConfigEntry<int> deltarunePixels = WeaverReleaseConfig.Bind(
                Config, "Execution", "DeltarunePixelHeight", 360,
                new ConfigDescription(
                    "Vertical resolution of the Deltarune scene's retro pixel filter. Lower = chunkier pixels. Live-editable.",
                    new AcceptableValueRange<int>(72, 720)));
            // Same copy-then-subscribe pattern as the two entries above, feeding
            // WeaverCombat.DeltarunePixelHeight.
            WeaverCombat.DeltarunePixelHeight = deltarunePixels.Value;
            deltarunePixels.SettingChanged += (_, __) => WeaverCombat.DeltarunePixelHeight = deltarunePixels.Value;

            // Bound after every other entry but still before the migration and Complete, so the
            // slash sections sit inside the same bracket and are pushed to WeaverSlashSkin once
            // inside this call.
            BindNormalSlashTuning();

            // Development-only tuning migration; previous configuration is backed up.
            try
            {
                // Runs only when WeaverFeatures.IsRelease is false, and a true result from Apply
                // is logged. Any exception is logged and Awake goes on, so a failed migration does
                // not block loading.
                if (!WeaverFeatures.IsRelease
                    && WeaverConfigMigration.Apply(Config))
                {
                    Logger.LogInfo("Applied playtested tuning; previous configuration backed up.");
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Could not persist the tuning update: " + e);
            }

            // Hands Begin's flag back after the migration and before WeaverConfigMenu.Apply, so
            // the menu is set up from the completed config.
            WeaverReleaseConfig.Complete(Config, originalSaveOnConfigSet);
            // Read again so a value changed by the migration or by Complete reaches
            // WeaverSlashSkin.
            WeaverSlashSkin.Enabled = slashSkin.Value;
            WeaverConfigMenu.Apply(Config);

            // The Harmony id is the plugin GUID. UnpatchAll under that id in the rollback and in OnDestroy
            // removes only patches made under this id.
            harmony = new Harmony(PluginGuid);
            try
            {
                // PatchAll applies every Harmony patch class declared in this assembly in one
                // call, and a throw from any of them lands in the catch below.
                harmony.PatchAll(Assembly.GetExecutingAssembly());
            }
            catch (Exception e)
            {
                // Roll back whatever landed before disabling, and never activate a
                // partially-patched runtime.
                try { harmony.UnpatchAll(harmony.Id); }
                catch (Exception rollback) { Logger.LogError("Could not fully roll back Weaver Harmony patches: " + rollback); }
                // After the rollback, the error is logged and Awake returns, so nothing below
                // runs: no charm readiness, HUD patch, recruitment, components or unlock
                // coroutine. The harmony field stays set for OnDestroy.
                Logger.LogError("Core Harmony patching failed; Weaver Crest was disabled to avoid a partially patched combat runtime: " + e);
                return;
            }

            // Reached only after patching succeeded. If it throws, DisablePatchReadiness is called
            // and recruitment stays off while the rest of the crest keeps running.
            try { WeaverNeedolinCharm.ConfigurePatchReadiness(PluginGuid); }
            catch (Exception e)
            {
                // Fail closed rather than allow the crest to invoke an unverified charm transaction.
                WeaverNeedolinCharm.DisablePatchReadiness();
                Logger.LogError("Needolin recruitment disabled because patch verification failed: " + e);
            }
            // Logs a report keyed by the plugin GUID.
            WeaverMaskPatchReport.Log(PluginGuid);
            // The HUD patcher reuses the same Harmony instance, so OnDestroy's UnpatchAll removes
            // its patches along with the others.
            WeaverTimeCooldownHudPatcher.Apply(harmony);
            // Recruitment is set up on the plugin's own GameObject, and OnDestroy calls
            // WeaverRecruitmentPerformance.Shutdown to match.
            WeaverRecruitmentPerformance.Initialise(gameObject);

            // Debug-only runtime, added only in development builds.
            if (!WeaverFeatures.IsRelease)
            {
                // Added only when WeaverFeatures.IsRelease is false.
                gameObject.AddComponent<WeaverAttackDebug>();
            }

            // Threading Needle pickup waiting in Peak_10.
            gameObject.AddComponent<WeaverThreadNeedlePickup>();
            // Both components live on the plugin's GameObject, so they share its lifetime.
            gameObject.AddComponent<WeaverKnowledgeRelicRuntime>();

            // The coroutine runs on this MonoBehaviour, and Unity stops it if the plugin's
            // GameObject is deactivated or destroyed.
            StartCoroutine(KeepCrestUnlocked());

            Logger.LogInfo("Weaver Crest loaded.");
        }

        // THREE slash versions, one per normal call.
        //   Strike 1 - primary direction.
        //   Strike 2 - downward thrust.
        //   Strike 3 - upward raise after the thrust.
        private void BindNormalSlashTuning()
        {
            // Each call binds seven entries in its own section. The named arguments are only the
            // defaults passed to WeaverReleaseConfig.Bind.
            normalSlashOneTuning = BindNormalSlashTuningSection(
                "Normal Slash 1 Visual",
                offsetX: 1.33f, offsetY: 1.80f, overallScale: 1.30f,
                horizontalScale: 1.38f, verticalScale: 0.55f,
                rotationDegrees: 0f, flipHorizontal: true);
            // Slash 2 is the only version with a non-zero default rotation, 1.6 degrees.
            normalSlashTwoTuning = BindNormalSlashTuningSection(
                "Normal Slash 2 Visual",
                offsetX: 1.1f, offsetY: 2.40f, overallScale: 1.43f,
                horizontalScale: 0.86f, verticalScale: 0.6f,
                rotationDegrees: 1.6f, flipHorizontal: true);
            // All three versions default FlipHorizontal to true.
            normalSlashThreeTuning = BindNormalSlashTuningSection(
                "Normal Slash 3 Visual",
                offsetX: 2.20f, offsetY: 2.30f, overallScale: 1.58f,
                horizontalScale: 1.13f, verticalScale: 0.5f,
                rotationDegrees: 0f, flipHorizontal: true);

            // Subscribing only after all three handles exist means a change event never reaches
            // ApplyNormalSlashTuning while one of them is still null.
            SubscribeToNormalSlashTuning(normalSlashOneTuning);
            SubscribeToNormalSlashTuning(normalSlashTwoTuning);
            SubscribeToNormalSlashTuning(normalSlashThreeTuning);
            // Pushes the values loaded at bind time once. The handlers were attached after
            // binding, so they did not see those values.
            ApplyNormalSlashTuning();
        }

        /// <summary>
        /// Binds the seven entries of one slash section with the given defaults and fixed ranges,
        /// and wraps the handles without reading any value.
        /// </summary>
        private SlashTuningConfig BindNormalSlashTuningSection(
            string section,
            float offsetX,
            float offsetY,
            float overallScale,
            float horizontalScale,
            float verticalScale,
            float rotationDegrees,
            bool flipHorizontal)
        {
            // The key strings are the same in every section, so the section argument alone
            // separates slash 1, 2 and 3 in the file.
            return new SlashTuningConfig
            {
                OffsetX = WeaverReleaseConfig.Bind(
                    Config, section, "OffsetX", offsetX,
                    new ConfigDescription("Horizontal offset in NailSlash-local units.", new AcceptableValueRange<float>(-5f, 5f))),
                OffsetY = WeaverReleaseConfig.Bind(
                    Config, section, "OffsetY", offsetY,
                    new ConfigDescription("Vertical offset. Higher values move the slash upward.", new AcceptableValueRange<float>(-5f, 5f))),
                OverallScale = WeaverReleaseConfig.Bind(
                    Config, section, "OverallScale", overallScale,
                    new ConfigDescription("Uniform scale applied before the directional stretch values.", new AcceptableValueRange<float>(0.25f, 3f))),
                HorizontalScale = WeaverReleaseConfig.Bind(
                    Config, section, "HorizontalScale", horizontalScale,
                    new ConfigDescription("Horizontal stretch multiplier applied after OverallScale.", new AcceptableValueRange<float>(0.2f, 3f))),
                VerticalScale = WeaverReleaseConfig.Bind(
                    Config, section, "VerticalScale", verticalScale,
                    new ConfigDescription("Vertical stretch multiplier applied after OverallScale.", new AcceptableValueRange<float>(0.2f, 3f))),
                RotationDegrees = WeaverReleaseConfig.Bind(
                    Config, section, "RotationDegrees", rotationDegrees,
                    new ConfigDescription("Local rotation of the slash in degrees.", new AcceptableValueRange<float>(-180f, 180f))),
                FlipHorizontal = WeaverReleaseConfig.Bind(
                    Config, section, "FlipHorizontal", flipHorizontal,
                    "Mirror the source slash texture horizontally before the facing transform.")
            };
        }

        /// <summary>
        /// Attaches the same handler to all seven entries, so a change to any one of them triggers
        /// a full reapply.
        /// </summary>
        private void SubscribeToNormalSlashTuning(SlashTuningConfig tuning)
        {
            tuning.OffsetX.SettingChanged += OnNormalSlashTuningChanged;
            tuning.OffsetY.SettingChanged += OnNormalSlashTuningChanged;
            tuning.OverallScale.SettingChanged += OnNormalSlashTuningChanged;
            tuning.HorizontalScale.SettingChanged += OnNormalSlashTuningChanged;
            tuning.VerticalScale.SettingChanged += OnNormalSlashTuningChanged;
            tuning.RotationDegrees.SettingChanged += OnNormalSlashTuningChanged;
            tuning.FlipHorizontal.SettingChanged += OnNormalSlashTuningChanged;
        }

        /// <summary>
        /// Reapplies all three versions, not just the one whose entry changed, re-sending seven
        /// values for each.
        /// </summary>
        private void OnNormalSlashTuningChanged(object sender, System.EventArgs e)
        {
            ApplyNormalSlashTuning();
        }

        /// <summary>
        /// Sends move ids normal_1, normal_2 and normal_3 in that order, one per combo call.
        /// </summary>
        private void ApplyNormalSlashTuning()
        {
            ApplyNormalSlashTuning("normal_1", normalSlashOneTuning);
            ApplyNormalSlashTuning("normal_2", normalSlashTwoTuning);
            ApplyNormalSlashTuning("normal_3", normalSlashThreeTuning);
        }

        /// <summary>
        /// Reads the current value of every entry and passes all seven to
        /// WeaverSlashSkin.SetRuntimeTuning under the given move id. A null group, as before
        /// BindNormalSlashTuning has run, sends nothing.
        /// </summary>
        private static void ApplyNormalSlashTuning(string moveId, SlashTuningConfig tuning)
        {
            if (tuning == null)
            {
                return;
            }

            WeaverSlashSkin.SetRuntimeTuning(
                moveId,
                tuning.OffsetX.Value,
                tuning.OffsetY.Value,
                tuning.OverallScale.Value,
                tuning.HorizontalScale.Value,
                tuning.VerticalScale.Value,
                tuning.RotationDegrees.Value,
                tuning.FlipHorizontal.Value);
        }

        // Runs one unlock step; a failing step is logged once per name.
        private static void RunUnlockStep(string name, System.Action step)
        {
            // Catching here keeps one failing step from stopping the others in the same pass or
            // ending the coroutine.
            try { step(); }
            catch (System.Exception e)
            {
                // HashSet.Add returns false for a name already present, so each name warns at most
                // once for the life of the process, even if the step later succeeds and then fails
                // again.
                if (unlockStepFailuresLogged.Add(name))
                {
                    ModLog.LogWarning("Unlock step '" + name + "' failed (retried every second): " + e);
                }
            }
        }

        /// <summary>
        /// Never ends by itself. Each pass waits a second, registers anything still unregistered
        /// against a ToolItemManager, then runs every unlock step. An unlock step is still called
        /// when its target is not yet registered, and any exception it throws is absorbed by
        /// RunUnlockStep.
        /// </summary>
        private IEnumerator KeepCrestUnlocked()
        {
            while (true)
            {
                // WaitForSeconds counts scaled time, so the loop stalls while Time.timeScale is 0,
                // and slowed time stretches each pass in real seconds.
                yield return new WaitForSeconds(1f);

                // Register everything before any unlock step runs.
                if (!WeaverCrestRegistry.IsRegistered || !WeaverSacredHeart.IsRegistered
                    || !WeaverCrossSlashSkill.IsRegistered || !WeaverPhantomDiveSkill.IsRegistered
                    || !WeaverBrutalSmashSkill.IsRegistered || !WeaverCocoonSkill.IsRegistered
                    || !WeaverThreadNeedle.IsRegistered)
                {
                    // FindObjectsOfTypeAll also returns inactive objects and loaded assets. It is
                    // called only while at least one of the seven is unregistered; once all are,
                    // each pass goes straight to the unlock steps.
                    foreach (ToolItemManager manager
                        in Resources.FindObjectsOfTypeAll<ToolItemManager>())
                    {
                        // Unity's overloaded equality also treats a destroyed manager as null, so
                        // such a manager is skipped.
                        if (manager == null)
                        {
                            continue;
                        }

                        // Each registrar is tried on the current manager only while it is still
                        // unregistered, so one that does not take on one manager gets another
                        // chance on the next.
                        if (!WeaverCrestRegistry.IsRegistered)
                        {
                            WeaverCrestRegistry.Register(manager);
                        }

                        if (!WeaverSacredHeart.IsRegistered)
                        {
                            WeaverSacredHeart.Register(manager);
                        }

                        if (!WeaverThreadNeedle.IsRegistered)
                        {
                            WeaverThreadNeedle.Register(manager);
                        }

                        if (!WeaverCrossSlashSkill.IsRegistered)
                        {
                            WeaverCrossSlashSkill.Register(manager);
                        }

                        if (!WeaverPhantomDiveSkill.IsRegistered)
                        {
                            WeaverPhantomDiveSkill.Register(manager);
                        }

                        if (!WeaverBrutalSmashSkill.IsRegistered)
                        {
                            WeaverBrutalSmashSkill.Register(manager);
                        }

                        if (!WeaverCocoonSkill.IsRegistered)
                        {
                            WeaverCocoonSkill.Register(manager);
                        }

                        // The same seven flags as the outer check. Once all are set, the loop
                        // stops without visiting further managers.
                        if (WeaverCrestRegistry.IsRegistered && WeaverSacredHeart.IsRegistered
                            && WeaverCrossSlashSkill.IsRegistered && WeaverPhantomDiveSkill.IsRegistered
                            && WeaverBrutalSmashSkill.IsRegistered && WeaverCocoonSkill.IsRegistered
                            && WeaverThreadNeedle.IsRegistered)
                        {
                            break;
                        }
                    }
                }

                // Every step is isolated per tick and logs once per failing name.
                RunUnlockStep("crest", WeaverCrestRegistry.EnsureUnlocked);
                RunUnlockStep("Sacred Heart", WeaverSacredHeart.EnsureUnlocked);
                RunUnlockStep("Threading Needle", WeaverThreadNeedle.EnsureUnlocked);
                RunUnlockStep("Silk Waltz", WeaverCrossSlashSkill.EnsureUnlocked);
                RunUnlockStep("Phantom Descent", WeaverPhantomDiveSkill.EnsureUnlocked);
                RunUnlockStep("Brutal Smash", WeaverBrutalSmashSkill.EnsureUnlocked);
                RunUnlockStep("Cocoon Shell", WeaverCocoonSkill.EnsureUnlocked);
                // Prompts for learned abilities that are not equipped yet.
                RunUnlockStep("ability prompts", WeaverProgression.TickLearnedPrompts);
            }
        }

        /// <summary>
        /// Called by Unity when the plugin object is destroyed. Recruitment, charm and ally systems
        /// shut down and charm readiness is disabled while the patches are still in place, and the
        /// patches are removed last.
        /// </summary>
        private void OnDestroy()
        {
            WeaverRecruitmentPerformance.Shutdown();
            WeaverNeedolinCharm.ShutdownAll();
            WeaverWovenAllies.ShutdownAll();
            WeaverNeedolinCharm.DisablePatchReadiness();
            // harmony is null only when Awake did not reach its construction.
            if (harmony != null)
            {
                // Unpatching here also covers a run where PatchAll failed, because the rollback
                // already ran and a second UnpatchAll only removes whatever remains under this
                // id.
                harmony.UnpatchAll(harmony.Id);
            }
        }
    }
}

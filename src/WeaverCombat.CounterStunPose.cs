/*
 * Runs the counter-guard move and the Cross Slash silk skill. It catches enemy attacks touching
 * the guard, either by scanning a box around the hero or through scripted gates. It charges the
 * counter parry against the action value, with costs that climb while parries chain. Caught
 * enemies are hit over riposte beats, with their sprites held on a stun-like clip driven by
 * unscaled time until release. Other helpers position the throw behind the hero, play swing and
 * slam audio, and build the scripted heavy hit. The Cross Slash part checks the start conditions
 * and silk cost, then runs the entry rush and the timed passes as coroutines.
 */
using GlobalEnums;
using HutongGames.PlayMaker;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using WeaverCrestMod;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// Returns how far the target's lowest body edge lies below its TargetPoint. For example, a
        /// TargetPoint at y 3 with the lowest collider bottom at y 1.5 gives 1.5; results are
        /// clamped to 0.05..4, and 0.6 is returned when no collider qualifies.
        /// </summary>
        private static float ComputeCounterRiposteBottomExtent(HealthManager target)
        {
            Rigidbody2D body = target.GetComponent<Rigidbody2D>();
            if (body == null)
            {
                body = target.GetComponentInParent<Rigidbody2D>();
            }
            float low = float.MaxValue;
            if (body != null)
            {
                // GetAttachedColliders fills at most the array length, so only the first 16
                // attached colliders are considered.
                Collider2D[] owned = new Collider2D[16];
                int count = body.GetAttachedColliders(owned);
                for (int i = 0; i < count; i++)
                {
                    Collider2D collider = owned[i];
                    // Trigger, disabled and missing colliders are skipped so that only solid,
                    // active body colliders set the bottom edge.
                    if (collider == null || !collider.enabled || collider.isTrigger)
                    {
                        continue;
                    }
                    low = Mathf.Min(low, collider.bounds.min.y);
                }
            }
            // Fallback when there is no rigidbody or none of its colliders qualified: the target's
            // own colliders are used, triggers included, as long as their layer passes
            // IsAirSpinHittableLayer.
            if (low == float.MaxValue)
            {
                Collider2D[] local = target.GetComponents<Collider2D>();
                for (int i = 0; i < local.Length; i++)
                {
                    if (local[i] != null && local[i].enabled && IsAirSpinHittableLayer(local[i].gameObject))
                    {
                        low = Mathf.Min(low, local[i].bounds.min.y);
                    }
                }
            }
            return low == float.MaxValue ? 0.6f : Mathf.Clamp(target.TargetPoint.y - low, 0.05f, 4f);
        }

        /// <summary>
        /// Returns true once the guard has fired, either earlier or during this scan. While the
        /// guard is inactive, or the hero is missing, it just reports the current triggered flag.
        /// The counter hero box collider is preferred over the hero's own collider.
        /// </summary>
        private bool ScanCounterGuardContacts()
        {
            if (!counterGuardActive || counterGuardTriggered || hero == null)
            {
                return counterGuardTriggered;
            }
            Collider2D heroCollider = counterHeroBox != null ? counterHeroBox.GetComponent<Collider2D>() : null;
            if (heroCollider == null)
            {
                heroCollider = hero.GetComponent<Collider2D>();
            }
            if (heroCollider == null)
            {
                return false;
            }
            Bounds zone = heroCollider.bounds;
            // Bounds.Expand grows the total size, so the zone reaches 0.15 further out on each
            // side in x and y.
            zone.Expand(new Vector3(0.3f, 0.3f, 0f));
            // Enemy attack boxes may be triggers, so trigger hits are switched on only for this
            // query. The finally block restores the global setting even if the query throws.
            bool wasTrigger = Physics2D.queriesHitTriggers;
            Collider2D[] hits;
            try
            {
                Physics2D.queriesHitTriggers = true;
                hits = WeaverAttackQueries.OverlapBoxAll(zone.center, zone.size, 0f, -5, float.NegativeInfinity, float.PositiveInfinity, "ScanCounterGuardContacts");
            }
            finally
            {
                Physics2D.queriesHitTriggers = wasTrigger;
            }
            for (int i = 0; i < hits.Length; i++)
            {
                GameObject source;
                // The first qualifying collider wins, so a scan triggers at most one counter
                // damage call.
                if (IsCounterGuardAttackCollider(hits[i], out source))
                {
                    TryCounterGuardDamage(source, HazardType.ENEMY);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Decides whether a collider is an enemy attack the guard should answer, and reports the
        /// object that owns it. Colliders under the hero and charmed or reflected sources are
        /// rejected. A scripted grab is checked first, then a DamageHero component, then a
        /// "damages_hero" PlayMaker FSM.
        /// </summary>
        private bool IsCounterGuardAttackCollider(Collider2D collider, out GameObject source)
        {
            source = null;
            if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy
                || collider.transform.IsChildOf(hero.transform))
            {
                return false;
            }
            GameObject candidate = collider.gameObject;
            if (WeaverNeedolinCharm.IsCharmedSource(candidate) || WeaverReflectedProjectile.IsReflectedSource(candidate))
            {
                return false;
            }
            if (TryIdentifyScriptedGrabCollider(collider, out source))
            {
                return true;
            }
            DamageHero damager = candidate.GetComponent<DamageHero>();
            // When a DamageHero is present, its answer is final and the FSM check below is never
            // reached.
            if (damager != null)
            {
                // forceParry lets a zero-damage attack still count. Only ENEMY and ACID hazards
                // qualify. The last term assigns source only after the other checks pass, and it
                // is always true because candidate is not null.
                return damager.enabled
                    && (damager.damageDealt > 0 || damager.forceParry)
                    && (damager.hazardType == HazardType.ENEMY || damager.hazardType == HazardType.ACID)
                    && (source = candidate) != null;
            }
            if (FSMUtility.ContainsFSM(candidate, "damages_hero"))
            {
                PlayMakerFSM damageFsm = FSMUtility.LocateFSM(candidate, "damages_hero");
                // The FSM path reads the hazard type and damage from FSM int variables and has no
                // forceParry exception.
                HazardType hazard = (HazardType)FSMUtility.GetInt(damageFsm, "hazardType");
                if (FSMUtility.GetInt(damageFsm, "damageDealt") > 0 && (hazard == HazardType.ENEMY || hazard == HazardType.ACID))
                {
                    source = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Hits every catch that joined at or before this beat, so a catch added at beat 1 skips
        /// beat 0. Returns true if at least one catch was hit.
        /// </summary>
        private bool ApplyCounterRiposteBeat(int beat, float facing)
        {
            bool anyHit = false;
            for (int i = 0; i < counterRiposteCatches.Count; i++)
            {
                CounterRiposteCatch item = counterRiposteCatches[i];
                if (item.JoinedBeat <= beat && HitCounterRiposteCatch(item, beat, facing))
                {
                    anyHit = true;
                }
            }
            return anyHit;
        }

        /// <summary>
        /// Beats 0 and 1 each deal a quarter share and later beats a half, so a catch present from
        /// beat 0 takes 0.25 + 0.25 + 0.5 = 1 full throw damage. Directions are 90 (up), then the
        /// arc angle or 0 depending on Side, then 270 (down). Only beat 2 counts as the slam.
        /// </summary>
        private bool HitCounterRiposteCatch(CounterRiposteCatch item, int beat, float facing)
        {
            if (!IsCounterGuardTargetAvailable(item.Target))
            {
                return false;
            }
            float share = (beat == 0 || beat == 1) ? 0.25f : 0.5f;
            float direction;
            if (beat == 0)
            {
                direction = 90f;
            }
            else if (beat == 1)
            {
                direction = item.Side > 0f ? CounterThrowArcDegrees : 0f;
            }
            else
            {
                direction = 270f;
            }
            ApplyCounterThrowDamage(item.Target, share, beat == 2, direction);
            // The stun pose starts on the first successful hit and is then reused for the later
            // beats.
            if (item.Pose == null && item.Victim != null)
            {
                item.Pose = BeginCounterStunPose(item.Victim.Root);
            }
            return true;
        }

        /// <summary>
        /// Ends every pose, which resumes the animators, and releases each victim before the list
        /// is cleared. Skipping this would leave enemy animators paused.
        /// </summary>
        private void ReleaseCounterRiposteCatches()
        {
            for (int i = 0; i < counterRiposteCatches.Count; i++)
            {
                CounterRiposteCatch item = counterRiposteCatches[i];
                EndCounterStunPose(item.Pose);
                item.Pose = null;
                ReleaseCounterGuardVictimObject(item.Victim);
                item.Victim = null;
            }
            counterRiposteCatches.Clear();
        }

        private void MaintainCounterRiposteStunPoses()
        {
            for (int i = 0; i < counterRiposteCatches.Count; i++)
            {
                MaintainCounterStunPose(counterRiposteCatches[i].Pose);
            }
        }

        /// <summary>
        /// Picks the first active, rendered animator under root that has a tk2dSprite and a
        /// stun-like clip. It pauses that animator and records its clip and playing state for
        /// EndCounterStunPose. It then shows the first pose frame at once. Returns null if no
        /// animator qualifies.
        /// </summary>
        private static CounterStunPose BeginCounterStunPose(GameObject root)
        {
            if (root == null)
            {
                return null;
            }
            tk2dSpriteAnimator[] animators = root.GetComponentsInChildren<tk2dSpriteAnimator>(false);
            for (int i = 0; i < animators.Length; i++)
            {
                tk2dSpriteAnimator animator = animators[i];
                if (animator == null || !animator.isActiveAndEnabled || animator.GetComponent<Renderer>() == null)
                {
                    continue;
                }
                tk2dSpriteAnimationClip clip = FindCounterStunClip(animator);
                tk2dSprite sprite = animator.GetComponent<tk2dSprite>();
                if (clip == null || sprite == null || clip.frames == null || clip.frames.Length == 0)
                {
                    continue;
                }
                CounterStunPose pose = new CounterStunPose();
                pose.Animator = animator;
                pose.Sprite = sprite;
                pose.Clip = clip;
                pose.OriginalClip = animator.CurrentClip;
                pose.WasPlaying = animator.Playing;
                pose.StartedAt = Time.unscaledTime;
                animator.Pause();
                MaintainCounterStunPose(pose);
                return pose;
            }
            return null;
        }

        /// <summary>
        /// Plays the pose clip by hand at 12 frames per unscaled second and holds the last frame.
        /// For example, 0.3 s gives floor(3.6) = 3; with a three-frame clip, min(2, 3) = 2.
        /// Unscaled time keeps it advancing while the game time is slowed.
        /// </summary>
        private static void MaintainCounterStunPose(CounterStunPose pose)
        {
            if (pose == null || pose.Sprite == null || pose.Clip == null || pose.Clip.frames == null || pose.Clip.frames.Length == 0)
            {
                return;
            }
            int frameIndex = Mathf.Min(pose.Clip.frames.Length - 1, Mathf.FloorToInt((Time.unscaledTime - pose.StartedAt) * 12f));
            tk2dSpriteAnimationFrame frame = pose.Clip.frames[frameIndex];
            pose.Sprite.SetSprite(frame.spriteCollection, frame.spriteId);
        }

        /// <summary>
        /// Resumes the animator, and restarts the recorded clip only if the animator had been
        /// playing when the pose began.
        /// </summary>
        private static void EndCounterStunPose(CounterStunPose pose)
        {
            if (pose == null || pose.Animator == null)
            {
                return;
            }
            pose.Animator.Resume();
            if (pose.WasPlaying && pose.OriginalClip != null)
            {
                pose.Animator.Play(pose.OriginalClip);
            }
        }

        /// <summary>
        /// Returns true for every call made while the guard is active, whether or not damage fires,
        /// and false otherwise. Damage fires only before the guard has triggered, for an owner
        /// outside the hero that is not charmed and is near the guard.
        /// </summary>
        internal bool TryCounterGuardScriptedGate(GameObject owner)
        {
            if (!counterGuardActive)
            {
                return false;
            }
            if (!counterGuardTriggered && owner != null && hero != null
                && !owner.transform.IsChildOf(hero.transform)
                && !WeaverNeedolinCharm.IsCharmedSource(owner)
                && IsNearCounterGuard(owner))
            {
                TryCounterGuardDamage(owner, HazardType.ENEMY);
            }
            return true;
        }

        /// <summary>
        /// An owner counts as near when its pivot is within 8 units (64 is 8 squared). Otherwise
        /// any enabled child collider within 3 units (9 is 3 squared) counts. Bounds.SqrDistance is
        /// 0 when the hero position lies inside the bounds.
        /// </summary>
        private bool IsNearCounterGuard(GameObject owner)
        {
            Vector2 heroPosition = hero.transform.position;
            if (((Vector2)owner.transform.position - heroPosition).sqrMagnitude <= 64f)
            {
                return true;
            }
            Collider2D[] colliders = owner.GetComponentsInChildren<Collider2D>(false);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null && colliders[i].enabled
                    && colliders[i].bounds.SqrDistance(heroPosition) <= 9f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a new four-tier array on each read, so config changes take effect on the next
        /// parry.
        /// </summary>
        private static float[] CounterParryChargeCosts
        {
            get
            {
                return new float[]
                {
                    WeaverCrestPlugin.CounterParryChargeCost1.Value,
                    WeaverCrestPlugin.CounterParryChargeCost2.Value,
                    WeaverCrestPlugin.CounterParryChargeCost3.Value,
                    WeaverCrestPlugin.CounterParryChargeCost4.Value
                };
            }
        }

        private float WeaverActionValueFraction
        {
            get { return weaverActionValue; }
        }

        /// <summary>
        /// Uses chain tier 0 after the chain window expires. Inside the window it uses the chain
        /// index, capped at the last tier. The cost is clamped to 0..1 to match the action value
        /// range.
        /// </summary>
        private float GetCounterParryChargeCost()
        {
            float[] costs = CounterParryChargeCosts;
            int tier = Time.unscaledTime <= counterParryChainExpiresAt ? Mathf.Min(counterParryChainIndex, costs.Length - 1) : 0;
            return Mathf.Clamp01(costs[tier]);
        }

        /// <summary>
        /// Refused during link time or an execution. The 0.0001 tolerance lets a charge that equals
        /// the cost pass despite float rounding, for example charge 0.5 against cost 0.5.
        /// </summary>
        private bool TryPayCounterParryCharge()
        {
            if (linkTimeActive || executionActive)
            {
                return false;
            }
            float cost = GetCounterParryChargeCost();
            float charge = WeaverActionValueFraction;
            if (charge + 0.0001f < cost)
            {
                WeaverCrestPlugin.ModLog.LogInfo("Counter parry refused: charge " + charge.ToString("0.00") + " < cost " + cost.ToString("0.00") + ".");
                PlayCounterParryRefusedFeedback();
                return false;
            }
            // The bound attack tools are notified after the deduction so their displayed charge
            // updates.
            weaverActionValue = Mathf.Clamp01(weaverActionValue - cost);
            ToolItemManager.ReportAllBoundAttackToolsUpdated();
            counterParryChargeSpent = cost;
            int chainIndex = Time.unscaledTime <= counterParryChainExpiresAt ? counterParryChainIndex : 0;
            // An expired chain restarts at 0 before advancing. Within one window the parries
            // therefore cost tier 1, 2, 3, 4, 4 and so on: each parry moves the index up by one
            // until it stays at the last tier. The window is refreshed on every paid parry.
            counterParryChainIndex = Mathf.Min(chainIndex + 1, CounterParryChargeCosts.Length - 1);
            counterParryChainExpiresAt = Time.unscaledTime + WeaverCrestPlugin.CounterParryChainWindow.Value;
            WeaverCrestPlugin.ModLog.LogInfo("Counter parry spent " + cost.ToString("0.00") + " charge (tier " + counterParryChainIndex
                + ", remaining charge " + WeaverActionValueFraction.ToString("0.00") + ").");
            return true;
        }

        private void PlayCounterParryRefusedFeedback()
        {
            EventRegister.SendEvent(EventRegisterEvents.BindFailedNotEnough, null);
        }

        /// <summary>
        /// Disposes any previous body first, so only one imported body exists at a time. Its facing
        /// is taken from the hero's current direction.
        /// </summary>
        private void BeginCounterImportedBody()
        {
            DisposeCounterImportedBody();
            counterImportedBody = new WeaverImportedHornetBody(hero, hero.cState.facingRight ? 1f : -1f, "WeaverCrest.Assets.Imported.HK1HornetCounter.");
        }

        /// <summary>
        /// Does nothing when no imported body is active.
        /// </summary>
        private void SetCounterImportedFrame(string sequence, int index)
        {
            if (counterImportedBody == null)
            {
                return;
            }
            counterImportedBody.SetFrameIndex(sequence, index, 0f);
        }

        private void MaintainCounterImportedBody()
        {
            if (counterImportedBody != null)
            {
                counterImportedBody.Maintain();
            }
        }

        private void DisposeCounterImportedBody()
        {
            if (counterImportedBody != null)
            {
                counterImportedBody.Dispose();
                counterImportedBody = null;
            }
        }

        /// <summary>
        /// Single-victim form of BeginCounterStunPose that stores its state in fields. It ends any
        /// earlier pose first so that animator is resumed. It sets no frame itself; the first pose
        /// frame appears on the next maintain call.
        /// </summary>
        private void BeginCounterVictimStunPose(GameObject root)
        {
            EndCounterVictimStunPose();
            if (root == null)
            {
                return;
            }
            tk2dSpriteAnimator[] animators = root.GetComponentsInChildren<tk2dSpriteAnimator>(false);
            for (int i = 0; i < animators.Length; i++)
            {
                tk2dSpriteAnimator animator = animators[i];
                if (animator == null || !animator.isActiveAndEnabled || animator.GetComponent<Renderer>() == null)
                {
                    continue;
                }
                tk2dSpriteAnimationClip clip = FindCounterStunClip(animator);
                tk2dSprite sprite = animator.GetComponent<tk2dSprite>();
                if (clip == null || sprite == null || clip.frames == null || clip.frames.Length == 0)
                {
                    continue;
                }
                counterStunPoseAnimator = animator;
                counterStunPoseSprite = sprite;
                counterStunPoseClip = clip;
                counterStunPoseOriginalClip = animator.CurrentClip;
                counterStunPoseWasPlaying = animator.Playing;
                counterStunPoseStartedAt = Time.unscaledTime;
                animator.Pause();
                return;
            }
        }

        /// <summary>
        /// Same 12 frames per second unscaled clock as MaintainCounterStunPose, using the shared
        /// fields.
        /// </summary>
        private void MaintainCounterVictimStunPose()
        {
            if (counterStunPoseSprite == null || counterStunPoseClip == null || counterStunPoseClip.frames == null || counterStunPoseClip.frames.Length == 0)
            {
                return;
            }
            int frameIndex = Mathf.Min(counterStunPoseClip.frames.Length - 1, Mathf.FloorToInt((Time.unscaledTime - counterStunPoseStartedAt) * 12f));
            tk2dSpriteAnimationFrame frame = counterStunPoseClip.frames[frameIndex];
            counterStunPoseSprite.SetSprite(frame.spriteCollection, frame.spriteId);
        }

        /// <summary>
        /// counterStunPoseStartedAt is not cleared, but it is unused while the sprite and clip are
        /// null.
        /// </summary>
        private void EndCounterVictimStunPose()
        {
            if (counterStunPoseAnimator != null)
            {
                counterStunPoseAnimator.Resume();
                if (counterStunPoseWasPlaying && counterStunPoseOriginalClip != null)
                {
                    counterStunPoseAnimator.Play(counterStunPoseOriginalClip);
                }
            }
            counterStunPoseAnimator = null;
            counterStunPoseSprite = null;
            counterStunPoseClip = null;
            counterStunPoseOriginalClip = null;
            counterStunPoseWasPlaying = false;
        }

        /// <summary>
        /// Searches the library by keyword group in priority order, matching case-insensitive
        /// substrings in clip names. A "death" or "die" clip is used only when no clip matches
        /// stun, stagger or daze, and a hurt-type clip only after both. Within a group, library
        /// order decides. For example, "StunAir" matches "stun".
        /// </summary>
        private static tk2dSpriteAnimationClip FindCounterStunClip(tk2dSpriteAnimator animator)
        {
            tk2dSpriteAnimation library = animator != null ? animator.Library : null;
            if (library == null || library.clips == null)
            {
                return null;
            }
            string[][] keywordGroups = new string[][]
            {
                new string[] { "stun", "stagger", "daze" },
                new string[] { "death", "die" },
                new string[] { "recoil", "hurt", "flinch" }
            };
            for (int group = 0; group < keywordGroups.Length; group++)
            {
                for (int i = 0; i < library.clips.Length; i++)
                {
                    tk2dSpriteAnimationClip clip = library.clips[i];
                    if (clip == null || string.IsNullOrEmpty(clip.name))
                    {
                        continue;
                    }
                    string clipName = clip.name.ToLowerInvariant();
                    for (int k = 0; k < keywordGroups[group].Length; k++)
                    {
                        if (clipName.Contains(keywordGroups[group][k]))
                        {
                            return clip;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Refreshes the imported body and the riposte poses once before the freeze begins. The
        /// freeze is skipped when hold is zero or less, or when there is no GameManager.
        /// </summary>
        private IEnumerator FreezeCounterThrow(float hold)
        {
            MaintainCounterImportedBody();
            MaintainCounterRiposteStunPoses();
            if (hold > 0f && GameManager.instance != null)
            {
                yield return GameManager.instance.FreezeMoment(0.0005f, hold, 0.0005f, 0f, (Action)null);
            }
        }

        private static float CrossSlashSkillReadyTime
        {
            get { return WeaverCrestPlugin.WaltzAimDuration.Value; }
        }

        internal bool IsCrossSlashSkillActive()
        {
            return crossSlashSkillActive;
        }

        /// <summary>
        /// Cancels the skill only during its ready phase. Once the invulnerable phase begins,
        /// damage no longer interrupts it. Returns true when it cancelled the skill.
        /// </summary>
        internal bool InterruptCrossSlashReadyFromDamage()
        {
            if (!crossSlashSkillActive || crossSlashInvulnerablePhase)
            {
                return false;
            }
            WeaverCrestPlugin.ModLog.LogInfo("Weaver cross-slash skill interrupted by damage during its ready phase.");
            CancelCrossSlashSkill();
            return true;
        }

        /// <summary>
        /// Calls for other tools are ignored. The start fails while any other Weaver move is
        /// running; link time is allowed only while the time skill is being cast. The start also
        /// fails without enough silk. Silk is taken and the cast registered before the tool is
        /// reported used and the routine starts.
        /// </summary>
        internal void TryStartCrossSlashSkill(ToolItem tool, AttackToolBinding binding, bool isAutoThrow)
        {
            if (!WeaverCrossSlashSkill.IsCrossSlashSkill(tool))
            {
                return;
            }
            if (!IsWeaverEquipped() || crossSlashSkillActive || phantomDiveActive || sprintExecActive
                || executionActive || (linkTimeActive && !weaverTimeSkillCasting) || airSpinActive || downDiveActive || counterGuardActive || brutalSmashActive)
            {
                ToolItemManager.ReportBoundAttackToolFailed(binding);
                return;
            }
            if (PlayerData.instance == null || PlayerData.instance.silk < PlayerData.instance.SilkSkillCost)
            {
                ToolItemManager.ReportBoundAttackToolFailed(binding);
                EventRegister.SendEvent(EventRegisterEvents.BindFailedNotEnough, null);
                return;
            }
            hero.TakeSilk(PlayerData.instance.SilkSkillCost);
            crossSlashCastGeneration = WeaverSilkSkillCast.BeginSilkSkillCast("Cross Slash", tool);

            ToolItemManager.ReportBoundAttackToolUsed(binding);
            ToolItemManager.ReportBoundAttackToolUpdated(binding);
            StopCrossSlashExitProtection();
            crossSlashSkillRoutine = StartCoroutine(PlayCrossSlashSkill());
        }

        /// <summary>
        /// Each pass is timed against the shared sequence clock. t is where the sequence elapsed
        /// time falls between passStart and passEnd; for example, start 0.2, end 0.5 and elapsed
        /// 0.35 give t 0.5. A slow frame therefore skips ahead instead of stretching the pass. The
        /// hero snaps to the endpoint afterwards.
        /// </summary>
        private IEnumerator PlayCrossSlashSkillPass(Vector2 centre, float radius, int pass, float sequenceStartedAt, float passStart, float passEnd)
        {
            Vector2 from;
            Vector2 to;
            GetCrossSlashSkillPassEndpoints(centre, radius, pass, out from, out to);
            // Facing is fixed for the whole pass, taken from whether the pass moves rightward.
            bool faceRight = to.x >= from.x;
            SetCrossSlashHeroPosition(from, faceRight);
            EnsureCrossSlashMotionBlurSource();
            StartExecutionVisual(pass + 1, false);
            Vector2 previous = from;
            while (Time.unscaledTime - sequenceStartedAt < passEnd)
            {
                float sequenceElapsed = Time.unscaledTime - sequenceStartedAt;
                float t = Mathf.InverseLerp(passStart, passEnd, sequenceElapsed);
                Vector2 current = GetCrossSlashSkillPassPoint(centre, from, to, radius, pass, t);
                SetCrossSlashHeroPosition(current, faceRight);
                SpawnSprintBodyMotionBlur(previous, current, 0.8f);
                previous = current;
                TryCaptureCrossSlashVictims(centre, radius);
                HoldCrossSlashVictims(centre);
                yield return null;
            }
            SetCrossSlashHeroPosition(to, faceRight);
            HoldCrossSlashVictims(centre);
        }

        private void EnsureCrossSlashMotionBlurSource()
        {
            if (sprintExecHeroSprite == null)
            {
                sprintExecHeroSprite = ResolveSprintHeroSprite();
            }
        }

        /// <summary>
        /// Sets the invulnerable phase before moving, so damage can no longer interrupt the skill
        /// from here on. Moves from 'from' to the first pass's start point with SmoothStep easing.
        /// Each frame it captures victims along the segment just travelled, starting with a
        /// zero-length segment at the origin.
        /// </summary>
        private IEnumerator PlayCrossSlashSkillEntryRush(Vector2 from, Vector2 centre, float radius)
        {
            Vector2 to;
            Vector2 unused;
            GetCrossSlashSkillPassEndpoints(centre, radius, 0, out to, out unused);
            crossSlashInvulnerablePhase = true;
            StartCrossSlashProtection();
            hero.AnimCtrl.PlayClipForced("Dash");
            BeginSprintBodyProxy();
            try
            {
                float elapsed = 0f;
                Vector2 previous = from;
                CaptureCrossSlashVictimsAlongRush(from, from, centre);
                while (elapsed < CrossSlashSkillEntryDuration)
                {
                    elapsed += Time.unscaledDeltaTime;
                    float t = Mathf.Clamp01(elapsed / CrossSlashSkillEntryDuration);
                    Vector2 current = Vector2.Lerp(from, to, Mathf.SmoothStep(0f, 1f, t));
                    SetCrossSlashHeroPosition(current, to.x >= from.x);
                    UpdateSprintBodyProxy(current - previous, SprintBodyVisualStretch);
                    SpawnSprintBodyMotionBlur(previous, current, 1f);
                    CaptureCrossSlashVictimsAlongRush(previous, current, centre);
                    previous = current;
                    MaintainCrossSlashProtection();
                    yield return null;
                }
                SetCrossSlashHeroPosition(to, to.x >= from.x);
                SpawnSprintBodyMotionBlur(previous, to, 0.9f);
            }
            finally
            {
                EndSprintBodyProxy();
            }
        }

        /// <summary>
        /// The clip is resolved once and cached. When nothing was found, the resolved flag is
        /// cleared, so the next call searches and logs again. Pitch varies slightly between 0.86
        /// and 0.9.
        /// </summary>
        private void PlayCounterSwingSound()
        {
            if (!counterSwingClipResolved)
            {
                counterSwingClipResolved = true;
                counterSwingClip = ResolveCounterSwingClip();
                WeaverCrestPlugin.ModLog.LogInfo("Counter throw swing SFX: " + (counterSwingClip != null ? "'" + counterSwingClip.name + "'" : "none found") + ".");
            }
            if (counterSwingClip == null)
            {
                counterSwingClipResolved = false;
                return;
            }
            AudioEvent swing = default(AudioEvent);
            swing.Clip = counterSwingClip;
            swing.PitchMin = 0.86f;
            swing.PitchMax = 0.9f;
            swing.Volume = 1f;
            swing.SpawnAndPlayOneShot(heroBody != null ? heroBody.position : (Vector2)hero.transform.position, null);
        }

        /// <summary>
        /// Search order is the charge slash, then the normal slash object, then the normal slash's
        /// GameObject.
        /// </summary>
        private AudioClip ResolveCounterSwingClip()
        {
            HeroController.ConfigGroup config = hero != null ? hero.CurrentConfigGroup : null;
            if (config != null)
            {
                AudioClip chargeSlash = FindCounterSwingClip(config.ChargeSlash);
                if (chargeSlash != null)
                {
                    return chargeSlash;
                }
                AudioClip objectSlash = FindCounterSwingClip(config.NormalSlashObject);
                if (objectSlash != null)
                {
                    return objectSlash;
                }
                if (config.NormalSlash != null)
                {
                    return FindCounterSwingClip(config.NormalSlash.gameObject);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the clip of the first AudioSource found, inactive children included.
        /// </summary>
        private static AudioClip FindCounterSwingClip(GameObject root)
        {
            if (root == null)
            {
                return null;
            }
            AudioSource[] sources = root.GetComponentsInChildren<AudioSource>(true);
            for (int i = 0; i < sources.Length; i++)
            {
                if (sources[i] != null && sources[i].clip != null)
                {
                    return sources[i].clip;
                }
            }
            return null;
        }

        /// <summary>
        /// Keeps a point that is already at least 0.9 behind centre (opposite to facing). Otherwise
        /// x is moved behind by max(0.9, |dx|), shortened by terrain. For example, facing 1, centre
        /// x 0 and point x 0.5 give distance 0.9. A wall hit at 1.0 then gives max(0.35, 0.6) =
        /// 0.6, so x becomes -0.6. y is unchanged.
        /// </summary>
        private static Vector2 KeepCounterThrowBehindHero(Vector2 point, Vector2 centre, float facing)
        {
            float towardBack = -facing;
            const float minimumRecovery = 0.9f;
            if ((point.x - centre.x) * towardBack >= minimumRecovery)
            {
                return point;
            }
            float distance = Mathf.Max(minimumRecovery, Mathf.Abs(point.x - centre.x));
            RaycastHit2D terrain = Physics2D.Raycast(
                centre, new Vector2(towardBack, 0f), distance + 0.4f, GlideCrestCache.EnvironmentLayerMask);
            if (terrain.collider != null)
            {
                distance = Mathf.Max(0.35f, terrain.distance - 0.4f);
            }
            return new Vector2(centre.x + towardBack * distance, point.y);
        }

        private void PlayCounterThrowImpact(HealthManager target, Vector2 position)
        {
            PlayCounterVictimDeathSound(target, position);
            GameObject impact = GlobalSettings.Effects.EnemyNailTerrainThunk;
            if (impact != null)
            {
                impact.Spawn(position, Quaternion.identity);
            }
            PlayPhantomDiveShake(GlobalSettings.Camera.BigShakeQuick, 0.8f, 0.22f);
        }

        /// <summary>
        /// Looks for EnemyDeathEffects on the target, then in its children including inactive ones,
        /// then in its parents. It plays the first non-empty death sound read by reflection, or the
        /// sword fallback. Reflection errors are logged, not thrown.
        /// </summary>
        private void PlayCounterVictimDeathSound(HealthManager target, Vector2 position)
        {
            if (target == null)
            {
                return;
            }
            EnemyDeathEffects deathEffects = target.GetComponent<EnemyDeathEffects>();
            if (deathEffects == null)
            {
                deathEffects = target.GetComponentInChildren<EnemyDeathEffects>(true);
            }
            if (deathEffects == null)
            {
                deathEffects = target.GetComponentInParent<EnemyDeathEffects>();
            }
            if (deathEffects == null)
            {
                WeaverCrestPlugin.ModLog.LogInfo("Counter throw: '" + target.gameObject.name
                    + "' has no EnemyDeathEffects; slam plays the terrain impact only.");
                return;
            }
            try
            {
                List<AudioEvent> sounds = EnemyDeathSoundsField != null
                    ? EnemyDeathSoundsField.GetValue(deathEffects) as List<AudioEvent> : null;
                if (sounds != null)
                {
                    for (int i = 0; i < sounds.Count; i++)
                    {
                        if (sounds[i].Clip != null)
                        {
                            sounds[i].SpawnAndPlayOneShot(position, null);
                            return;
                        }
                    }
                }
                if (EnemyDeathSwordAudioField != null)
                {
                    AudioEvent fallback = (AudioEvent)EnemyDeathSwordAudioField.GetValue(deathEffects);
                    if (fallback.Clip != null)
                    {
                        fallback.SpawnAndPlayOneShot(position, null);
                        return;
                    }
                }
                WeaverCrestPlugin.ModLog.LogInfo("Counter throw: '" + target.gameObject.name + "' exposes no death audio clip.");
            }
            catch (Exception ex)
            {
                WeaverCrestPlugin.ModLog.LogWarning("Counter throw death sound failed: " + ex);
            }
        }

        /// <summary>
        /// Damage is nail damage × configured multiplier × share, rounded, with a minimum of 1. For
        /// example, 10 × 1.5 × 0.25 = 3.75 becomes 4. Non-slam hits are non-lethal, so only the
        /// slam can kill. Blacklisted targets get no knockback and no stun damage.
        /// </summary>
        private void ApplyCounterThrowDamage(HealthManager target, float share, bool slam, float direction)
        {
            if (!IsCounterGuardTargetAvailable(target))
            {
                return;
            }

            HitInstance hit = default(HitInstance);
            hit.Source = hero.gameObject;
            hit.IsFirstHit = !slam;
            hit.AttackType = AttackTypes.Nail;
            hit.NailElement = NailElements.None;
            hit.IsUsingNeedleDamageMult = true;
            hit.DamageScalingLevel = PlayerData.instance.nailUpgrades + 1;
            hit.DamageDealt = Mathf.Max(
                1,
                Mathf.RoundToInt(PlayerData.instance.nailDamage
                    * WeaverCrestPlugin.CounterParryThrowDamage.Value * share));
            hit.Direction = direction;
            bool protectedTarget = IsExecutionBlacklisted(target);
            hit.MagnitudeMultiplier = slam && !protectedTarget ? 0.6f : 0f;
            hit.Multiplier = 1f;
            hit.IgnoreInvulnerable = true;
            hit.HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.None;
            hit.ForceNotWeakHit = true;
            hit.NonLethal = !slam;
            hit.StunDamage = protectedTarget ? 0f : (slam ? 1f : 0.35f);
            hit.SilkGeneration = HitSilkGeneration.None;
            hit.IsHeroDamage = true;
            hit.IsNailTag = true;
            // Both flags are set only for this hit and cleared in finally, so they cannot stay set
            // if Hit throws.
            ScriptedHeavyHitInProgress = true;
            UnblockableSkillHitInProgress = true;
            try
            {
                target.Hit(hit);
            }
            finally
            {
                UnblockableSkillHitInProgress = false;
                ScriptedHeavyHitInProgress = false;
            }
        }
    }
}

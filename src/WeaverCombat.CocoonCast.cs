/*
 * Handles two silk abilities on the hero component: tearing down the charged silk lash's visuals
 * and state, and running the Cocoon Shell skill. TryStartCocoonSkill checks the gates and the
 * silk, pays the cost, builds the strand loops under a new root object, starts the cast animation
 * and launches the RunCocoon coroutine. Each frame, that coroutine keeps the hero in the air
 * during the windup, plays one strain warning, blocks nearby projectiles by snapping strands, and
 * damages touching enemies while shortening the shell's lifetime. It stops once no live or
 * snapping strands remain. Each setting comes from a plugin config entry, with a fallback value
 * used when that entry is null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GlobalEnums;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// Builds one needle object for the charged lash. If a source sprite exists it is copied as
        /// a tk2dSprite; otherwise a three-point LineRenderer is drawn. The result is parented
        /// under chargedWhipRoot when that root exists, and the caller owns it after this returns.
        /// </summary>
        private GameObject CreateChargedWhipNeedleVisual(string name, float scale)
        {
            GameObject needle = new GameObject(name);
            // SetParent with worldPositionStays false keeps the needle's local transform
            // unchanged, so position and scale are measured relative to the root.
            if (chargedWhipRoot != null)
            {
                needle.transform.SetParent(chargedWhipRoot.transform, false);
            }

            if (chargedWhipNeedleSourceSprite != null)
            {
                tk2dSprite sprite = needle.AddComponent<tk2dSprite>();
                sprite.SetSprite(chargedWhipNeedleSourceSprite.Collection, chargedWhipNeedleSourceSprite.spriteId);
                sprite.color = Color.white;
                // lossyScale is the source sprite's world scale, so the copy matches the source's
                // on-screen size before the scale factor is applied.
                Vector3 sourceScale = chargedWhipNeedleSourceSprite.transform.lossyScale;
                // A near-zero world scale would make the copy invisible, so any scale whose
                // squared length is below EffectDepthStep is replaced by one. For example, a
                // source scale of (0,0,0) gives a needle of scale × (1,1,1).
                if (sourceScale.sqrMagnitude < EffectDepthStep)
                {
                    sourceScale = Vector3.one;
                }

                needle.transform.localScale = sourceScale * scale;
                Renderer sourceRenderer = chargedWhipNeedleSourceSprite.GetComponent<Renderer>();
                Renderer needleRenderer = sprite.GetComponent<Renderer>();
                // The material is shared only when both renderers and the source material exist;
                // otherwise the sprite keeps the material that tk2d gave it.
                if (sourceRenderer != null && needleRenderer != null && sourceRenderer.sharedMaterial != null)
                {
                    needleRenderer.sharedMaterial = sourceRenderer.sharedMaterial;
                }

                // Both branches use sorting offset 8, so the needle draws above the cocoon's
                // bubble (offset 1) and strand lines (offsets 3 and 4) that use the same sorting
                // helper.
                SetBrutalSmashRendererSorting(needleRenderer, 8);
                return needle;
            }

            // Fallback when no source sprite is available: a short tapered line in local space, so
            // it moves and rotates with the needle's transform.
            LineRenderer line = needle.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.positionCount = 3;
            line.SetPosition(0, new Vector3(-0.65f, 0f, 0f));
            line.SetPosition(1, new Vector3(ChargedWhipSweepRadius, 0f, 0f));
            line.SetPosition(2, new Vector3(CrossSlashSkillTravelRadiusScale, 0f, 0f));
            // Width tapers from 0.1 to 0.015 times the scale. For example, scale 2 gives 0.2 at
            // the base and 0.03 at the tip.
            line.startWidth = 0.1f * scale;
            line.endWidth = 0.015f * scale;
            line.startColor = Color.white;
            line.endColor = new Color(0.7f, 1f, 1f, 0.9f);
            line.numCapVertices = 3;
            line.sharedMaterial = GetCocoonCoreMaterial();
            SetBrutalSmashRendererSorting(line, 8);
            return needle;
        }

        /// <summary>
        /// Only hides the main needle and its three lines and leaves them allocated, so they can be
        /// shown again. DestroyChargedWhipVisuals is what releases them.
        /// </summary>
        private void HideChargedWhipMainVisual()
        {
            if (chargedWhipMainNeedle != null)
            {
                chargedWhipMainNeedle.SetActive(false);
            }

            if (chargedWhipOuterLine != null)
            {
                chargedWhipOuterLine.enabled = false;
            }

            if (chargedWhipGlowLine != null)
            {
                chargedWhipGlowLine.enabled = false;
            }

            if (chargedWhipCoreLine != null)
            {
                chargedWhipCoreLine.enabled = false;
            }
        }

        /// <summary>
        /// Destroys a satellite's visual and both trail objects. Trails are LineRenderer
        /// components, so their gameObject is destroyed rather than the component alone. A null
        /// satellite is ignored.
        /// </summary>
        private void DestroyChargedWhipSatellite(ChargedWhipSatellite satellite)
        {
            if (satellite == null)
            {
                return;
            }

            if (satellite.Visual != null)
            {
                Destroy(satellite.Visual);
            }

            if (satellite.TrailGlow != null)
            {
                Destroy(satellite.TrailGlow.gameObject);
            }

            if (satellite.TrailCore != null)
            {
                Destroy(satellite.TrailCore.gameObject);
            }
        }

        /// <summary>
        /// Normal end of a lash. It clears the active, casting and follow-up flags and both
        /// hit-target sets, then destroys the visuals. Unlike CancelChargedWhipAttack, it leaves
        /// chargedWhipVersion and chargedWhipAttackHeldLastFrame unchanged.
        /// </summary>
        private void FinishChargedWhipAttack()
        {
            chargedWhipRoutine = null;
            chargedWhipActive = false;
            chargedWhipCastingActive = false;
            chargedWhipFollowupRequested = false;
            // Both hit sets are emptied so the next lash can hit the same targets again.
            chargedWhipMainHitTargets.Clear();
            chargedWhipSceneHitTargets.Clear();
            DestroyChargedWhipVisuals();
        }

        /// <summary>
        /// Destroys every satellite, then the root with its child needles and lines, and nulls all
        /// cached references. After this, null checks elsewhere see no lash visuals. Calling it
        /// twice is harmless.
        /// </summary>
        private void DestroyChargedWhipVisuals()
        {
            for (int i = 0; i < chargedWhipSatellites.Count; i++)
            {
                DestroyChargedWhipSatellite(chargedWhipSatellites[i]);
            }

            chargedWhipSatellites.Clear();
            if (chargedWhipRoot != null)
            {
                Destroy(chargedWhipRoot);
            }

            chargedWhipRoot = null;
            chargedWhipMainNeedle = null;
            chargedWhipOuterLine = null;
            chargedWhipGlowLine = null;
            chargedWhipCoreLine = null;
        }

        /// <summary>
        /// Aborts a lash from any state. The held flag is always reset, even when nothing is
        /// running, so the next press is read as a fresh press.
        /// </summary>
        private void CancelChargedWhipAttack()
        {
            chargedWhipAttackHeldLastFrame = false;
            // Returns early when there is no active lash and no leftover root, so an idle cancel
            // does not change chargedWhipVersion.
            if (!chargedWhipActive && chargedWhipRoot == null)
            {
                return;
            }

            // Changing the version number means any comparison against a previously read
            // chargedWhipVersion no longer matches.
            chargedWhipVersion++;
            chargedWhipActive = false;
            chargedWhipCastingActive = false;
            chargedWhipFollowupRequested = false;
            // Only the stored handle is cleared here; this method calls no StopCoroutine itself.
            chargedWhipRoutine = null;
            chargedWhipMainHitTargets.Clear();
            chargedWhipSceneHitTargets.Clear();
            DestroyChargedWhipVisuals();
        }

        /// <summary>
        /// Entry point for hero damage. It cancels only while a lash is active and logs each
        /// interruption.
        /// </summary>
        internal void InterruptChargedWhipFromDamage()
        {
            if (chargedWhipActive)
            {
                WeaverCrestPlugin.ModLog.LogInfo("Charged silk lash interrupted by hero damage.");
                CancelChargedWhipAttack();
            }
        }

        /// <summary>
        /// The shell counts as active only after the spawn windup has elapsed and before it
        /// expires, with at least one live strand. For example, cast at t=10 with a 0.6s windup: it
        /// becomes active at t=10.6 and stays so until cocoonExpiresAt or until the last strand
        /// breaks.
        /// </summary>
        internal bool IsCocoonActive()
        {
            return cocoonActive && cocoonLiveStrandCount > 0 &&
                Time.time < cocoonExpiresAt && Time.time >= cocoonSpawnStartedAt + cocoonSpawnDuration;
        }

        /// <summary>
        /// Starts the cocoon when the feature is on, the tool is the cocoon skill, no other Weaver
        /// move is running and the hero has enough silk. Every rejection after the tool check
        /// reports the bound tool as failed.
        /// </summary>
        internal void TryStartCocoonSkill(ToolItem tool, AttackToolBinding binding, bool isAutoThrow)
        {
            if (!WeaverFeatures.CocoonShell)
            {
                return;
            }

            if (!WeaverCocoonSkill.IsCocoonSkill(tool))
            {
                return;
            }

             // Time-link is allowed only while the Weaver time skill itself is casting; any other
             // active move blocks the cast.
             if (!IsWeaverEquipped() || cocoonActive ||
                 brutalSmashActive ||
                 phantomDiveActive || crossSlashSkillActive ||
                 sprintExecActive ||
                 executionActive || (linkTimeActive && !weaverTimeSkillCasting) || airSpinActive || downDiveActive || counterGuardActive)
             {
                 ToolItemManager.ReportBoundAttackToolFailed(binding);
                 return;
             }

            // A missing PlayerData is treated like not having enough silk, and the "not enough"
            // bind event is sent.
            if (PlayerData.instance == null || PlayerData.instance.silk < PlayerData.instance.SilkSkillCost)
            {
                ToolItemManager.ReportBoundAttackToolFailed(binding);
                EventRegister.SendEvent(EventRegisterEvents.BindFailedNotEnough, null);
                return;
            }

            // cocoonActive is set before silk is taken and the shell is built, so a second call in
            // the same frame is rejected by the gate above.
            cocoonActive = true;
            hero.TakeSilk(PlayerData.instance.SilkSkillCost);
            cocoonCastGeneration = WeaverSilkSkillCast.BeginSilkSkillCast("Cocoon", tool);
            ToolItemManager.ReportBoundAttackToolUsed(binding);
            ToolItemManager.ReportBoundAttackToolUpdated(binding);
            // BuildCocoon must run before the animation and the coroutine, because both read
            // cocoonSpawnStartedAt and cocoonSpawnDuration, which it sets.
            BuildCocoon();
            PlayCocoonCastSound();
            PlayChargedSlashVoice();
            PlayCocoonCastAnimation();
            cocoonRoutine = StartCoroutine(RunCocoon());
        }

        /// <summary>
        /// Creates the shell root at the cocoon centre, resets the per-cast collections, and groups
        /// visual loops into strands so that each snapped strand removes several loops.
        /// </summary>
        private void BuildCocoon()
        {
            int strands = WeaverCrestPlugin.CocoonStrandCount != null ? WeaverCrestPlugin.CocoonStrandCount.Value : 6;
            float duration = WeaverCrestPlugin.CocoonDuration != null ? WeaverCrestPlugin.CocoonDuration.Value : 20f;

            cocoonRoot = new GameObject("Weaver Cocoon Shell");
            cocoonRoot.transform.position = GetCocoonCentre();
            cocoonStrands.Clear();
            cocoonContactCooldowns.Clear();
            cocoonImpulses.Clear();
            cocoonNeutralisedProjectiles.Clear();
            CreateCocoonBubble();
            int visualLoops = WeaverCrestPlugin.CocoonVisualLoopCount != null
                ? WeaverCrestPlugin.CocoonVisualLoopCount.Value : 12;
            // Loops are divided as evenly as possible across strands, with at least one each. With
            // 6 strands and 12 loops, that gives 2 per strand and 12 in total. With 5 strands and
            // 12 loops, 2.4 rounds to 2, so 10 loops are drawn. With 0 strands the outer loop
            // never runs and the live count is 0.
            int loopsPerStrand = Mathf.Max(1, Mathf.RoundToInt((float)visualLoops / (float)Mathf.Max(1, strands)));
            int totalLoops = loopsPerStrand * strands;
            int loopOrdinal = 0;

            for (int i = 0; i < strands; i++)
            {
                CocoonStrand strand = new CocoonStrand();
                strand.SnapStartedAt = -1f;
                // Each strand gets a break angle from index times a fixed factor, wrapped into 0
                // to 2π, so consecutive strands break at widely separated points.
                strand.BreakAngle = Mathf.Repeat(i * 2.399963f, Mathf.PI * 2f);
                for (int j = 0; j < loopsPerStrand; j++)
                {
                    // loopOrdinal runs across all strands, so every loop gets a unique index from
                    // 0 to totalLoops−1 for its tilt and phase spread.
                    strand.Loops.Add(CreateCocoonLoop(loopOrdinal, totalLoops));
                    loopOrdinal++;
                }
                cocoonStrands.Add(strand);
            }

            cocoonLiveStrandCount = cocoonStrands.Count;
            cocoonSpawnDuration = WeaverCrestPlugin.CocoonCastWindup != null
                ? WeaverCrestPlugin.CocoonCastWindup.Value : 0.6f;
            cocoonSpawnStartedAt = Time.time;
            cocoonCastInterrupted = false;
            // The windup is added to the lifetime. A 20s duration with a 0.6s windup expires 20.6s
            // after the cast, giving a full 20s of active shell.
            cocoonExpiresAt = Time.time + duration + cocoonSpawnDuration;
            cocoonAbsorbGraceUntil = 0f;
            cocoonStrainWarningPlayed = false;
        }

        /// <summary>
        /// Plays the cast animation by taking animation control from the hero and running a
        /// coroutine sequence. It does nothing if the hero, its animation controller, the clip or
        /// the animator is missing.
        /// </summary>
        private void PlayCocoonCastAnimation()
        {
            if (hero == null || hero.AnimCtrl == null)
            {
                return;
            }

            if (WeaverCrestPlugin.CocoonLogAssetCandidates != null && WeaverCrestPlugin.CocoonLogAssetCandidates.Value)
            {
                LogCocoonAssetCandidates();
            }

            tk2dSpriteAnimationClip clip = ResolveCocoonCastClip();
            tk2dSpriteAnimator animator = hero.AnimCtrl.GetComponent<tk2dSpriteAnimator>();
            if (clip == null || animator == null)
            {
                return;
            }

            float speed = WeaverCrestPlugin.CocoonCastAnimSpeed != null
                ? WeaverCrestPlugin.CocoonCastAnimSpeed.Value : 1.35f;

            // Any earlier cast sequence is stopped and its control released first, so a new
            // acquisition never overwrites an unreleased version.
            RestoreCocoonCastAnimationControl();
            cocoonCastAnimationVersion = AcquireWeaverAnimationControl();
            // This flag marks that control is held. MaintainCocoonCastHold also reads it and keeps
            // the hero suspended until the sequence releases control.
            cocoonCastAnimationStopped = true;
            cocoonCastAnimationRoutine = StartCoroutine(PlayCocoonCastSequence(animator, clip, speed));
        }

        /// <summary>
        /// Plays the antic clip, then a loop clip held until the windup ends, then a recover clip.
        /// Loop and recover are skipped when no matching clip is found.
        /// </summary>
        private System.Collections.IEnumerator PlayCocoonCastSequence(
            tk2dSpriteAnimator animator, tk2dSpriteAnimationClip antic, float speed)
        {
            yield return PlayCocoonClipStep(animator, antic, speed, 0f);

            tk2dSpriteAnimationClip loop = ResolveCocoonNamedClip(CocoonCastLoopClips);
            if (loop != null)
            {
                // Holds the loop for the rest of the windup. If the antic already ran past it, the
                // hold is 0 and the loop plays once.
                float remaining = cocoonSpawnStartedAt + cocoonSpawnDuration - Time.time;
                yield return PlayCocoonClipStep(animator, loop, speed, Mathf.Max(0f, remaining));
            }

            tk2dSpriteAnimationClip recover = ResolveCocoonNamedClip(CocoonCastRecoverClips);
            if (recover != null)
            {
                yield return PlayCocoonClipStep(animator, recover, speed, 0f);
            }

            // The handle is cleared before Restore so that Restore does not stop this coroutine
            // while it is finishing.
            cocoonCastAnimationRoutine = null;
            RestoreCocoonCastAnimationControl();
        }

        /// <summary>
        /// Plays one clip and waits for its scaled length or minimumHold, whichever is longer.
        /// </summary>
        private System.Collections.IEnumerator PlayCocoonClipStep(
            tk2dSpriteAnimator animator, tk2dSpriteAnimationClip clip, float speed, float minimumHold)
        {
            if (animator == null || clip == null)
            {
                yield break;
            }

            // Playback fps is at least 1. For example, a 12-frame clip at 12 fps with speed 1.35
            // plays at 16.2 fps and waits 12 / 16.2 ≈ 0.74s.
            animator.Play(clip, 0f, Mathf.Max(1f, clip.fps * speed));
            // A clip with no frames or with fps 0 waits a fixed 0.2s instead.
            float length = clip.frames != null && clip.fps > 0f
                ? clip.frames.Length / (clip.fps * Mathf.Max(0.01f, speed))
                : 0.2f;
            yield return new WaitForSeconds(Mathf.Max(length, minimumHold));
        }

        /// <summary>
        /// Returns the first name in the list whose clip exists and has frames, so list order sets
        /// priority.
        /// </summary>
        private tk2dSpriteAnimationClip ResolveCocoonNamedClip(string[] names)
        {
            HeroAnimationController animation = hero != null ? hero.AnimCtrl : null;
            if (animation == null)
            {
                return null;
            }

            for (int i = 0; i < names.Length; i++)
            {
                tk2dSpriteAnimationClip clip = animation.GetClip(names[i]);
                if (clip != null && clip.frames != null && clip.frames.Length > 0)
                {
                    return clip;
                }
            }

            return null;
        }

        /// <summary>
        /// Stops any running cast sequence and returns animation control when it is held. Version
        /// −1 marks that nothing is held, so repeated calls release only once.
        /// </summary>
        private void RestoreCocoonCastAnimationControl()
        {
            if (cocoonCastAnimationRoutine != null)
            {
                StopCoroutine(cocoonCastAnimationRoutine);
                cocoonCastAnimationRoutine = null;
            }

            if (cocoonCastAnimationStopped && hero != null)
            {
                ReleaseWeaverAnimationControl(cocoonCastAnimationVersion);
            }

            cocoonCastAnimationStopped = false;
            cocoonCastAnimationVersion = -1;
        }

        /// <summary>
        /// Picks the antic clip. A whitespace-only config value turns the cast animation off; a
        /// null or unknown value falls back to the built-in candidate list.
        /// </summary>
        private tk2dSpriteAnimationClip ResolveCocoonCastClip()
        {
            HeroAnimationController animation = hero.AnimCtrl;
            string configured = WeaverCrestPlugin.CocoonCastAnimClip != null
                ? WeaverCrestPlugin.CocoonCastAnimClip.Value : null;
            if (configured != null && configured.Trim().Length == 0)
            {
                return null;
            }

            if (!string.IsNullOrEmpty(configured))
            {
                tk2dSpriteAnimationClip clip = animation.GetClip(configured);
                if (clip != null && clip.frames != null && clip.frames.Length > 0)
                {
                    return clip;
                }

                // An unknown configured name is logged and the defaults are tried next, rather
                // than giving up.
                WeaverCrestPlugin.ModLog.LogWarning("Cocoon cast: clip '" + configured
                    + "' is not in Hornet's current animation library. Set 'Cocoon Shell/LogAssetCandidates' true to list what is.");
            }

            for (int i = 0; i < CocoonCastAnticClips.Length; i++)
            {
                tk2dSpriteAnimationClip clip = animation.GetClip(CocoonCastAnticClips[i]);
                if (clip != null && clip.frames != null && clip.frames.Length > 0)
                {
                    return clip;
                }
            }

            return null;
        }

        /// <summary>
        /// Logs every clip name in the hero's animation library when the config flag asks for it.
        /// Exceptions are caught and logged so that the cast itself continues.
        /// </summary>
        private void LogCocoonAssetCandidates()
        {
            try
            {
                tk2dSpriteAnimator hornetAnimator = hero.AnimCtrl != null
                    ? hero.AnimCtrl.GetComponent<tk2dSpriteAnimator>()
                    : null;
                if (hornetAnimator != null && hornetAnimator.Library != null && hornetAnimator.Library.clips != null)
                {
                    StringBuilder clipList = new StringBuilder();
                    clipList.Append("Cocoon: Hornet animation clips (")
                        .Append(hornetAnimator.Library.clips.Length).Append("): ");
                    for (int i = 0; i < hornetAnimator.Library.clips.Length; i++)
                    {
                        if (hornetAnimator.Library.clips[i] != null)
                        {
                            clipList.Append(hornetAnimator.Library.clips[i].name).Append(" | ");
                        }
                    }
                    WeaverCrestPlugin.ModLog.LogInfo(clipList.ToString());
                }
            }
            catch (Exception ex)
            {
                WeaverCrestPlugin.ModLog.LogWarning("Cocoon asset dump failed: " + ex);
            }
        }

        /// <summary>
        /// Derives one loop's motion and shape from its index alone, so the same index always gives
        /// the same loop.
        /// </summary>
        private CocoonLoop CreateCocoonLoop(int index, int totalLoops)
        {
            CocoonLoop loop = new CocoonLoop();
            float speedMin = WeaverCrestPlugin.CocoonTiltSpeedMin != null ? WeaverCrestPlugin.CocoonTiltSpeedMin.Value : SilkBulletDefaultVolleySpread;
            float speedMax = WeaverCrestPlugin.CocoonTiltSpeedMax != null ? WeaverCrestPlugin.CocoonTiltSpeedMax.Value : TargetedDiveWindUpDistanceSpeed;
            float flattenMin = WeaverCrestPlugin.CocoonFlattenMin != null ? WeaverCrestPlugin.CocoonFlattenMin.Value : 0.5f;
            float flattenMax = WeaverCrestPlugin.CocoonFlattenMax != null ? WeaverCrestPlugin.CocoonFlattenMax.Value : SprintBodyVisualStretch;
            float variation = WeaverCrestPlugin.CocoonRadiusVariation != null ? WeaverCrestPlugin.CocoonRadiusVariation.Value : 0.25f;

            // Tilts are spread evenly across CounterThrowArcDegrees. Loop 3 of 12 sits a quarter
            // of the way through that arc.
            loop.Tilt = (CounterThrowArcDegrees * index) / Mathf.Max(1, totalLoops);
            // Even and odd indices spin in opposite directions. The speed magnitude is placed
            // between min and max by the index-times-factor value wrapped into 0 to 1.
            loop.TiltSpeed = (index % 2 == 0 ? 1f : -1f) * Mathf.Lerp(speedMin, speedMax, Mathf.Repeat(index * 0.6180339f, 1f));
            loop.Phase = index * 1.7f;
            loop.FlattenY = Mathf.Lerp(flattenMin, flattenMax, Mathf.Repeat(index * 0.4142136f, 1f));
            // The radius ranges from 1−variation up to only 1+variation/4, so loops shrink more
            // than they grow. With variation 0.25 the range is 0.75 to 1.0625.
            loop.RadiusScale = Mathf.Lerp(1f - variation, 1f + variation * 0.25f, Mathf.Repeat(index * 0.7320508f, 1f));
            loop.AlphaScale = Mathf.Lerp(0.75f, 1f, Mathf.Repeat(index * 0.2718282f, 1f));
            loop.SpawnAngle = Mathf.Repeat(index * 2.399963f, Mathf.PI * 2f);
            // Loops appear at staggered times, each delayed by less than 0.45s.
            loop.SpawnDelay = Mathf.Repeat(index * 0.6180339f, 1f) * 0.45f;
            // Each loop has two lines: a wide glow line and a narrow core line drawn above it.
            loop.Glow = CreateCocoonLine(index, "glow", GetCocoonGlowMaterial(), 0.42f, 1);
            loop.Core = CreateCocoonLine(index, "core", GetCocoonCoreMaterial(), 0.1f, 2);
            return loop;
        }

        /// <summary>
        /// Adds the shell's bubble sprite and an optional rune overlay. If no bubble sprite is
        /// available, both are skipped and the shell is drawn by strand lines only.
        /// </summary>
        private void CreateCocoonBubble()
        {
            Sprite bubbleSprite = GetCocoonBubbleSprite();
            if (bubbleSprite == null)
            {
                return;
            }

            GameObject bubble = new GameObject("Shell surface");
            bubble.transform.SetParent(cocoonRoot.transform, false);
            cocoonBubble = bubble.AddComponent<SpriteRenderer>();
            cocoonBubble.sprite = bubbleSprite;
            Material material = GetCocoonGlowMaterial();
            if (material != null)
            {
                cocoonBubble.sharedMaterial = material;
            }
            SetBrutalSmashRendererSorting(cocoonBubble, 1);
            float runeAlpha = WeaverCrestPlugin.CocoonRuneOverlayAlpha != null
                ? WeaverCrestPlugin.CocoonRuneOverlayAlpha.Value
                : 0.22f;
            cocoonRuneRenderers.Clear();
            cocoonRuneBaseAlphas.Clear();
            // The overlay is created only when its configured alpha is above EffectDepthStep, so a
            // setting of 0 disables it.
            if (runeAlpha > EffectDepthStep)
            {
                cocoonRuneOverlay = CreateCocoonRuneOverlay(bubble.transform, runeAlpha);
                if (cocoonRuneOverlay != null)
                {
                    SpriteRenderer[] runeRenderers = cocoonRuneOverlay.GetComponentsInChildren<SpriteRenderer>(true);
                    for (int i = 0; i < runeRenderers.Length; i++)
                    {
                        cocoonRuneRenderers.Add(runeRenderers[i]);
                        // Each rune renderer's original alpha is stored at the same index in
                        // cocoonRuneBaseAlphas, and the renderer is then hidden by setting its
                        // alpha to 0. The two lists must stay in step.
                        cocoonRuneBaseAlphas.Add(runeRenderers[i].color.a);
                        Color hiddenColor = runeRenderers[i].color;
                        hiddenColor.a = 0f;
                        runeRenderers[i].color = hiddenColor;
                    }
                }
            }
        }

        /// <summary>
        /// Creates one closed strand line in world space under the cocoon root. Its points come
        /// from elsewhere, because only the point count is set here.
        /// </summary>
        private LineRenderer CreateCocoonLine(int index, string suffix, Material material, float width, int sortingOffset)
        {
            GameObject lineObject = new GameObject("Silk strand " + index + " " + suffix);
            lineObject.transform.SetParent(cocoonRoot.transform, false);
            LineRenderer line = lineObject.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            // loop closes the line back to its first point, making each strand a ring.
            line.loop = true;
            line.positionCount = CocoonStrandSegments;
            line.widthMultiplier = width;
            line.widthCurve = GetCocoonWidthCurve(WeaverCrestPlugin.CocoonWidthVariation != null ? WeaverCrestPlugin.CocoonWidthVariation.Value : 1f);
            line.numCapVertices = 4;
            line.numCornerVertices = 4;
            line.textureMode = LineTextureMode.Stretch;
            line.alignment = LineAlignment.View;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            if (material != null)
            {
                line.sharedMaterial = material;
            }
            // Sorting is 2 plus the offset: glow lines draw at 3 and core lines at 4, both above
            // the bubble at 1.
            SetBrutalSmashRendererSorting(line, 2 + sortingOffset);

            return line;
        }

        /// <summary>
        /// Per-frame driver for the cocoon. It keeps running only while the cocoon is active, the
        /// hero exists and the Weaver crest is still equipped, then always calls EndCocoon.
        /// </summary>
        private System.Collections.IEnumerator RunCocoon()
        {
            while (cocoonActive && hero != null && IsWeaverEquipped())
            {
                // When time runs out, the remaining strands are broken without the
                // projectile-block flag that SweepCocoonProjectiles passes, so the loop can finish
                // their snapping before it ends.
                if (Time.time >= cocoonExpiresAt)
                {
                    BreakAllCocoonStrands(false);
                }

                // Order matters: the hold and the warning read the current state, projectiles are
                // then blocked before enemy contact, and geometry is drawn last so the strands
                // snapped this frame show at once.
                MaintainCocoonCastHold();
                MaintainCocoonStrainWarning();
                SweepCocoonProjectiles();
                ApplyCocoonContactDamage();
                UpdateCocoonGeometry();

                // Ends only when no strand is live and none is still in its snap animation.
                if (cocoonLiveStrandCount <= 0 && !HasSnappingCocoonStrands())
                {
                    break;
                }

                yield return null;
            }

            EndCocoon();
        }

        /// <summary>
        /// While the windup runs or animation control is held, gravity is saved once and then
        /// zeroed, and velocity is cleared every frame. Otherwise, or after an interrupt, the hold
        /// is released.
        /// </summary>
        private void MaintainCocoonCastHold()
        {
            bool casting = Time.time < cocoonSpawnStartedAt + cocoonSpawnDuration || cocoonCastAnimationStopped;
            if (casting && heroBody != null && !cocoonCastInterrupted)
            {
                if (!cocoonCastGravityHeld)
                {
                    cocoonCastGravityHeld = true;
                    cocoonCastOriginalGravity = heroBody.gravityScale;
                }

                heroBody.gravityScale = 0f;
                heroBody.linearVelocity = Vector2.zero;
                return;
            }

            ReleaseCocoonCastHold();
        }

        /// <summary>
        /// Restores the gravity saved at the start of the hold. The held flag keeps a second call
        /// from restoring it twice.
        /// </summary>
        private void ReleaseCocoonCastHold()
        {
            if (!cocoonCastGravityHeld)
            {
                return;
            }

            cocoonCastGravityHeld = false;
            if (heroBody != null)
            {
                heroBody.gravityScale = cocoonCastOriginalGravity;
            }
        }

        /// <summary>
        /// Plays the strain sound once per cast, when 1.5s or less remain or when a single strand
        /// is left.
        /// </summary>
        private void MaintainCocoonStrainWarning()
        {
            if (cocoonStrainWarningPlayed || cocoonLiveStrandCount <= 0)
            {
                return;
            }

            bool lowDuration = cocoonExpiresAt - Time.time <= 1.5f;
            if (lowDuration || cocoonLiveStrandCount <= 1)
            {
                cocoonStrainWarningPlayed = true;
                PlayCocoonStrainSound();
            }
        }

        /// <summary>
        /// Blocks projectiles inside the shell radius. Each newly seen projectile snaps one strand
        /// and is disabled, and the sweep stops as soon as no strands remain.
        /// </summary>
        private void SweepCocoonProjectiles()
        {
            if (cocoonLiveStrandCount <= 0)
            {
                return;
            }

            float hitRadius = WeaverCrestPlugin.CocoonRadius != null
                ? WeaverCrestPlugin.CocoonRadius.Value
                : 1.25f;
            Vector2 centre = GetCocoonCentre();
            Collider2D[] nearby = WeaverAttackQueries.OverlapCircleAll(
                centre, hitRadius, -5,
                float.NegativeInfinity, float.PositiveInfinity, "SweepCocoonProjectiles");
            for (int i = 0; i < nearby.Length; i++)
            {
                // Checked inside the loop, because each block snaps a strand and the last one ends
                // the shell partway through the list.
                if (cocoonLiveStrandCount <= 0)
                {
                    return;
                }

                Collider2D collider = nearby[i];
                if (collider == null)
                {
                    continue;
                }

                DamageHero hit = collider.GetComponentInParent<DamageHero>();
                if (!IsCocoonBreakableProjectile(hit))
                {
                    continue;
                }

                GameObject projectile = hit.gameObject;
                int projectileId = projectile.GetInstanceID();
                // The set is keyed by instance ID, so a projectile with several colliders, or one
                // seen again on a later frame, costs only one strand.
                if (!cocoonNeutralisedProjectiles.Add(projectileId))
                {
                    continue;
                }

                Vector2 point = collider.bounds.center;
                AddCocoonImpulse(point, GetCocoonBlockImpulseStrength(), GetCocoonBlockImpulseSpread());
                NeutraliseCocoonProjectile(hit, projectile, point);
                SnapCocoonStrand(true);
                // Sets a 0.4s window after the most recent block in cocoonAbsorbGraceUntil.
                cocoonAbsorbGraceUntil = Time.time + 0.4f;
            }
        }

        /// <summary>
        /// A breakable projectile is an active, enabled non-hazard damager with a Rigidbody2D that
        /// does not belong to an enemy with a HealthManager. Spikes, static hazards and enemy
        /// bodies are left alone.
        /// </summary>
        private static bool IsCocoonBreakableProjectile(DamageHero damager)
        {
            if (damager == null || !damager.isActiveAndEnabled)
            {
                return false;
            }

            if (damager.hazardType != HazardType.NON_HAZARD)
            {
                return false;
            }

            if (damager.GetComponentInParent<HealthManager>() != null)
            {
                return false;
            }

            return damager.GetComponentInParent<Rigidbody2D>() != null;
        }

        /// <summary>
        /// Sends a zero-damage nail hit to the projectile, plays the clash feedback, mutes its
        /// contact damage and deactivates it.
        /// </summary>
        private void NeutraliseCocoonProjectile(DamageHero damager, GameObject projectile, Vector2 contact)
        {
            TinkEffect[] tinks = projectile.GetComponentsInParent<TinkEffect>();
            bool[] recoilStates = new bool[tinks.Length];
            for (int i = 0; i < tinks.Length; i++)
            {
                if (tinks[i] == null)
                {
                    continue;
                }

                recoilStates[i] = tinks[i].RecoilHero;
                // Recoil on every TinkEffect is switched off for the hit, so deflecting the
                // projectile does not push the hero back.
                tinks[i].RecoilHero = false;
            }

            try
            {
                HitTaker.Hit(projectile, BuildCocoonTinkHit(contact), 3);
            }
            catch (System.Exception ex)
            {
                WeaverCrestPlugin.ModLog.LogWarning("Cocoon tink on '" + projectile.name + "' failed: " + ex.Message);
            }
            finally
            {
                // The finally block restores each recoil flag, even if the hit throws.
                for (int i = 0; i < tinks.Length; i++)
                {
                    if (tinks[i] != null)
                    {
                        tinks[i].RecoilHero = recoilStates[i];
                    }
                }
            }

            TinkCocoonProjectile(projectile);
            SpawnCocoonClashEffect(contact);

            if (damager != null)
            {
                WeaverContactDamageMute.SetEnabled(damager, false);
            }

            if (projectile.activeSelf)
            {
                projectile.SetActive(false);
            }
        }

        /// <summary>
        /// Spawns the clash prefab for 3s, plays the parry sound when its clip exists, and starts a
        /// flash at the contact point.
        /// </summary>
        private void SpawnCocoonClashEffect(Vector2 contact)
        {
            GameObject clashEffect = GetCocoonClashEffectPrefab();
            if (clashEffect != null)
            {
                GameObject effect = Instantiate(clashEffect, contact, Quaternion.identity) as GameObject;
                if (effect != null)
                {
                    effect.SetActive(true);
                    Destroy(effect, 3f);
                }
            }

            AudioEvent clashSound = GlobalSettings.Effects.NailClashParrySound;
            if (clashSound.Clip != null)
            {
                clashSound.SpawnAndPlayOneShot(contact, null);
            }

            float flashAlpha = WeaverCrestPlugin.CocoonSnapFlashAlpha != null
                ? WeaverCrestPlugin.CocoonSnapFlashAlpha.Value
                : 0.75f;
            StartCoroutine(PlayCocoonFlash(contact, 0.55f, 1.6f, flashAlpha * 0.8f, 0.238f));
        }

        /// <summary>
        /// Looks up the clash prefab once and caches it in static fields shared by all instances.
        /// It prefers the small effect, and a failed lookup is logged once and returns null
        /// afterwards.
        /// </summary>
        private static GameObject GetCocoonClashEffectPrefab()
        {
            if (cocoonClashEffectPrefab != null)
            {
                return cocoonClashEffectPrefab;
            }

            if (cocoonClashEffectLookupDone)
            {
                return null;
            }

            cocoonClashEffectLookupDone = true;
            cocoonClashEffectPrefab = GlobalSettings.Effects.NailClashParryEffectSmall;
            if (cocoonClashEffectPrefab == null)
            {
                cocoonClashEffectPrefab = GlobalSettings.Effects.NailClashParryEffect;
            }

            if (cocoonClashEffectPrefab == null)
            {
                WeaverCrestPlugin.ModLog.LogWarning(
                    "Cocoon: no native clash effect prefab was available for blocked projectiles.");
            }

            return cocoonClashEffectPrefab;
        }

        /// <summary>
        /// A non-lethal nail hit that deals no damage. Its direction is 0 when the contact is at or
        /// right of the cocoon centre, and CounterThrowArcDegrees otherwise.
        /// </summary>
        private HitInstance BuildCocoonTinkHit(Vector2 contact)
        {
            return new HitInstance
            {
                Source = hero != null ? hero.gameObject : gameObject,
                IsFirstHit = false,
                AttackType = AttackTypes.Nail,
                NailElement = NailElements.None,
                IsUsingNeedleDamageMult = false,
                DamageScalingLevel = 0,
                DamageDealt = 0,
                Direction = contact.x >= GetCocoonCentre().x ? 0f : CounterThrowArcDegrees,
                MagnitudeMultiplier = 0f,
                Multiplier = 1f,
                IgnoreInvulnerable = false,
                HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.None,
                SilkGeneration = HitSilkGeneration.None,
                IsHeroDamage = true,
                IsNailTag = true,
                NonLethal = true
            };
        }

        /// <summary>
        /// Damages enemies touching the shell. Each enemy can be hit at most once per interval, and
        /// every hit moves the expiry earlier by the duration cost.
        /// </summary>
        private void ApplyCocoonContactDamage()
        {
            if (cocoonLiveStrandCount <= 0 || PlayerData.instance == null)
            {
                return;
            }

              float damage = WeaverCrestPlugin.CocoonContactDamage != null
                  ? WeaverCrestPlugin.CocoonContactDamage.Value : 0.25f;
            if (damage <= 0f)
            {
                return;
            }

              float interval = WeaverCrestPlugin.CocoonContactInterval != null
                  ? WeaverCrestPlugin.CocoonContactInterval.Value : 0.45f;
              float durationCost = WeaverCrestPlugin.CocoonContactDurationCost != null
                  ? WeaverCrestPlugin.CocoonContactDurationCost.Value : 0.6f;
             float hitRadius = WeaverCrestPlugin.CocoonRadius != null
                 ? WeaverCrestPlugin.CocoonRadius.Value
                 : 1.25f;
             Vector2 center = GetCocoonCentre();

              Collider2D[] cocoonHits = WeaverAttackQueries.OverlapCircleAll(center, hitRadius, -5, float.NegativeInfinity, float.PositiveInfinity, "ApplyCocoonContactDamage");
              for (int i = 0; i < cocoonHits.Length; i++)
              {
                  // Contact hits shorten the lifetime, so the loop stops once it reaches zero.
                  // With a 0.6s cost and 3 enemies hit, 1.8s are lost in that frame.
                  if (Time.time >= cocoonExpiresAt)
                  {
                      break;
                  }

                  Collider2D collider = cocoonHits[i];
                 HealthManager enemy;
                 if (!TryGetWeaverAttackTarget(collider, out enemy)) { continue; }

                 int instanceId = enemy.GetInstanceID();
                 float nextHit;
                 // Cooldowns are kept per enemy instance ID. An enemy hit at t=5 with a 0.45s
                 // interval is skipped until t=5.45.
                 if (cocoonContactCooldowns.TryGetValue(instanceId, out nextHit) && Time.time < nextHit) { continue; }

                 cocoonContactCooldowns[instanceId] = Time.time + interval;
                 ApplyCocoonContactHit(enemy, center, damage);
                 AddCocoonImpulse(enemy.TargetPoint, GetCocoonBlockImpulseStrength() * 0.6f, GetCocoonBlockImpulseSpread() * 1.3f);
                 cocoonExpiresAt -= durationCost; // each strike taken wears the shell thinner
             }
         }
    }
}

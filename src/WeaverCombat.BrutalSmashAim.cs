/*
 * Handles two things on the Weaver combat component. It loads blink flash sprites, an orb material
 * and blink sounds once, preferring resident game assets and falling back to embedded or on-disk
 * copies. It also runs the Brutal Smash skill. TryStartBrutalSmashSkill gates and pays for the
 * cast, then starts a coroutine that freezes the hero in a bind pose while the aim sweeps. On
 * release it plays a paused, sped-up charged slash and fires the projectile at the impact frame.
 * Aim-lock state set in BeginBrutalSmashAimLock is undone in EndBrutalSmashAimLock, and the
 * coroutine's finally block clears the aim marker.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace WeaverCrestMod {
    internal sealed partial class WeaverCombat : MonoBehaviour {

        /// <summary>
        /// Loads the blink assets at most once; later calls return immediately. Any exception is
        /// logged as a warning, and whatever was assigned before it stays assigned.
        /// </summary>
        private static void ResolveBlinkAssets() {
            if (blinkAssetsResolved) {
                return;
            }
            // The flag is set before any loading, so a failed attempt is not retried on later
            // calls.
            blinkAssetsResolved = true;
            ResolveSilkStreamAssets();
            try {
                Dictionary<string, Sprite> sprites = new();
                // Scans every loaded sprite. It keeps only flash frames and the glow sprite, and
                // for each duplicated name it keeps the one with the widest rect.
                foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>()) {
                    if (sprite == null || string.IsNullOrEmpty(sprite.name)) {
                        continue;
                    }
                    if (!sprite.name.StartsWith("generic_flash") &&
                        !sprite.name.StartsWith("hornet_flash_effect") &&
                        sprite.name != "light_effect_v02") {
                        continue;
                    }

                    // A same-named sprite replaces the stored one only if it is strictly wider, so
                    // on equal widths the first one found stays.
                    if (sprites.TryGetValue(sprite.name, out Sprite? existing) &&
                        !(sprite.rect.width > existing.rect.width)) {
                        continue;
                    }

                    sprites[sprite.name] = sprite;
                }

                blinkGenericFlash = LoadBlinkFrames(sprites, "generic_flash");
                blinkHornetFlash = LoadBlinkFrames(sprites, "hornet_flash_effect");
                // A resident glow sprite is used only if its rect is wider than
                // SilkBulletPixelsPerUnit; otherwise the embedded PNG is loaded, which may yield
                // null.
                blinkGlow = sprites.TryGetValue("light_effect_v02", out Sprite native) &&
                            native.rect.width > SilkBulletPixelsPerUnit
                    ? native
                    : LoadBlinkEmbeddedSprite("light_effect_v02");
                // Takes the first resident material named "soul_orb". The bool recorded next lets
                // the log tell a game material apart from a built fallback.
                Material[] resident = Resources.FindObjectsOfTypeAll<Material>();
                for (int i = 0; i < resident.Length; i++) {
                    if (resident[i] != null && resident[i].name == "soul_orb") {
                        blinkOrbMaterial = resident[i];
                        break;
                    }
                }
                bool nativeBlinkOrbMaterial = blinkOrbMaterial != null;

                // The fallback material needs both the glow sprite for its texture and the
                // "Sprites/Default" shader; if either is missing, the orb material stays null.
                if (blinkOrbMaterial == null && blinkGlow != null) {
                    Shader shader = Shader.Find("Sprites/Default");
                    if (shader != null) {
                        blinkOrbMaterial = new Material(shader);
                        blinkOrbMaterial.mainTexture = blinkGlow.texture;
                    }
                }

                // Sound files are read from Assets/Audio/Blink beside the plugin assembly. A
                // missing file just leaves that sound null.
                string? root = Path.GetDirectoryName(typeof(WeaverCrestPlugin).Assembly.Location);
                string audio = Path.Combine(
                    root!,
                    Path.Combine("Assets", Path.Combine("Audio", Path.Combine("Blink", "first_sinner_teleport_pt_1.wav"))));
                if (File.Exists(audio)) {
                    blinkSound = LoadPcmWave(audio, "first_sinner_teleport_pt_1");
                }
                string arrivalAudio = Path.Combine(
                    Path.GetDirectoryName(audio)!,
                    "weaver_lift_arrive_2d.wav");
                if (File.Exists(arrivalAudio)) {
                    blinkArriveSound = LoadPcmWave(arrivalAudio, "weaver_lift_arrive_2d");
                }
                // A single summary line reports how many of the four frames each flash set
                // resolved and which optional assets exist.
                WeaverCrestPlugin.ModLog.LogInfo(
                    "Blink assets: genericFlash=" + CountBlinkFrames(blinkGenericFlash) +
                    ", hornetFlash=" + CountBlinkFrames(blinkHornetFlash) +
                    ", glow=" + (blinkGlow != null) +
                    ", orbMaterial=" + (nativeBlinkOrbMaterial
                        ? "native"
                        : blinkOrbMaterial != null ? "fallback" : "missing") +
                    ", strands=" + (silkStreamWispyMaterial != null) +
                    ", sound=" + (blinkSound != null) +
                    ", arriveSound=" + (blinkArriveSound != null) + ".");
            } catch (Exception error) {
                WeaverCrestPlugin.ModLog.LogWarning("Blink assets failed: " + error);
            }
        }

        /// <summary>
        /// Counts the non-null entries, since LoadBlinkFrames keeps array slots whose sprite could
        /// not be found. A null array counts as 0.
        /// </summary>
        private static int CountBlinkFrames(Sprite[]? frames) {
            int count = 0;
            if (frames != null) {
                for (int i = 0; i < frames.Length; i++) {
                    if (frames[i] != null) {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Always returns four slots, named prefix0000 to prefix0003. Each slot is a wide-enough
        /// resident sprite, else the embedded PNG, else null.
        /// </summary>
        private static Sprite[] LoadBlinkFrames(Dictionary<string, Sprite> resident, string prefix) {
            Sprite[] frames = new Sprite[4];
            for (int i = 0; i < frames.Length; i++) {
                string name = prefix + i.ToString("0000");
                frames[i] = resident.TryGetValue(name, out Sprite? native) &&
                            native.rect.width > SilkBulletPixelsPerUnit
                    ? native
                    : LoadBlinkEmbeddedSprite(name);
            }
            return frames;
        }

        /// <summary>
        /// Reads an embedded PNG resource named BlinkFlashPrefix + name + ".png". It returns null
        /// if the resource is missing or fails to decode.
        /// </summary>
        private static Sprite? LoadBlinkEmbeddedSprite(string name) {
            using Stream? stream = typeof(WeaverCombat).Assembly.GetManifestResourceStream(
                BlinkFlashPrefix + name + ".png");
            if (stream == null) {
                return null;
            }

            byte[] bytes;
            using (MemoryStream output = new()) {
                stream.CopyTo(output);
                bytes = output.ToArray();
            }
            // The 2x2 size is only a placeholder; LoadImage resizes the texture to the PNG's real
            // dimensions.
            Texture2D texture = new(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, bytes)) {
                return null;
            }
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            // The sprite covers the whole texture, with a centered pivot and the same
            // pixels-per-unit as the silk bullets, so embedded and native frames show at one
            // scale.
            return Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                SilkBulletPixelsPerUnit,
                0u,
                SpriteMeshType.FullRect);
        }
        /// <summary>
        /// Reports the same flag as the suppression check below. It is true from a successful start
        /// until the aim coroutine's finally block clears it.
        /// </summary>
        internal bool IsBrutalSmashSkillActive() {
            return brutalSmashActive;
        }

        internal bool ShouldSuppressAttackDuringBrutalSmash() {
            return brutalSmashActive;
        }

        /// <summary>
        /// Ignores any tool that is not the Brutal Smash skill. A refused start reports the bound
        /// tool as failed, so the tool is not shown as used.
        /// </summary>
        internal void TryStartBrutalSmashSkill(ToolItem tool, AttackToolBinding binding, bool isAutoThrow) {
            if (!WeaverBrutalSmashSkill.IsBrutalSmashSkill(tool)) {
                return;
            }

            // Refuses the cast while the relic is unlearned, the crest is not equipped, Brutal
            // Smash is running or cooling down, or any other Weaver skill state is active. Link
            // time blocks the cast only when the Weaver time skill is not casting.
            if (!WeaverKnowledgeRelic.Learned ||
                !IsWeaverEquipped() ||
                brutalSmashActive ||
                phantomDiveActive ||
                Time.time < brutalSmashCooldownUntil ||
                crossSlashSkillActive ||
                sprintExecActive ||
                executionActive ||
                (linkTimeActive && !weaverTimeSkillCasting) ||
                airSpinActive ||
                downDiveActive ||
                counterGuardActive) {
                ToolItemManager.ReportBoundAttackToolFailed(binding);
                return;
            }

            // Checks silk after the state gates. Only this failure also raises the game's "not
            // enough" bind event.
            if (PlayerData.instance == null || PlayerData.instance.silk < PlayerData.instance.SilkSkillCost) {
                ToolItemManager.ReportBoundAttackToolFailed(binding);
                EventRegister.SendEvent(EventRegisterEvents.BindFailedNotEnough);
                return;
            }

            // The active flag is raised before silk is taken and the coroutine starts, so
            // re-entrant calls in the same frame are refused by the gate above.
            brutalSmashActive = true;
            hero.TakeSilk(PlayerData.instance.SilkSkillCost);
            // The returned cast generation is stored so other code can match this cast later.
            brutalSmashCastGeneration = WeaverSilkSkillCast.BeginSilkSkillCast(
                "Brutal Smash",
                tool);
            ToolItemManager.ReportBoundAttackToolUsed(binding);
            ToolItemManager.ReportBoundAttackToolUpdated(binding);
            brutalSmashRoutine = StartCoroutine(AimAndFireBrutalSmash());
        }

        /// <summary>
        /// Aims while QuickCast is held, then releases. A press shorter than the hold threshold
        /// never sweeps and fires straight ahead in the facing direction.
        /// </summary>
        private IEnumerator AimAndFireBrutalSmash() {
            brutalSmashProjectileReleased = false;
            brutalSmashActive = true;
            bool facingRight = hero != null && hero.cState.facingRight;
            // The facing-left base angle comes from CounterThrowArcDegrees, and
            // GetBrutalSmashWorldAimAngle mirrors the local angle around it.
            float facingAngle = facingRight ? 0f : CounterThrowArcDegrees;
            // The configured start angle is clamped into the sweep range of -70 to
            // BrutalSmashAimHalfAngle. A config entry that is null falls back to the built-in
            // constant.
            float startAngle = Mathf.Clamp(
                WeaverCrestPlugin.BrutalSmashAimStartAngle != null
                    ? WeaverCrestPlugin.BrutalSmashAimStartAngle.Value
                    : BrutalSmashAimStartAngle,
                -70f,
                BrutalSmashAimHalfAngle);
            float sweepSpeed = WeaverCrestPlugin.BrutalSmashAimSweepSpeed != null
                ? WeaverCrestPlugin.BrutalSmashAimSweepSpeed.Value
                : BrutalSmashAimSweepDegreesPerSecond;
            float holdThreshold = WeaverCrestPlugin.BrutalSmashAimHoldThreshold != null
                ? WeaverCrestPlugin.BrutalSmashAimHoldThreshold.Value
                : BrutalSmashAimHoldThreshold;
            // Inverts the cosine easing used in the loop, so the sweep starts exactly at the start
            // angle. For example, a start at -70 gives normalized 0 and phase 0, a midpoint gives
            // 0.5 and phase 0.5, and the top end gives phase 1. In each case 0.5 -
            // 0.5·cos(π·phase) returns the same normalized value.
            float startNormalized = Mathf.InverseLerp(-70f, BrutalSmashAimHalfAngle, startAngle);
            float sweepPhase = Mathf.Acos(1f - 2f * startNormalized) / Mathf.PI;
            bool enteredHeldAim = false;
            float heldDuration = 0f;
            brutalSmashAimAngle = GetBrutalSmashWorldAimAngle(facingAngle, facingRight, startAngle);
            brutalSmashAimLockTarget = null;
            try {
                // Cancels any attack in progress and clears queued suppressed attacks before
                // locking, so no buffered attack plays during the aim.
                hero.CancelAttack();
                ClearSuppressedAttackQueue();
                BeginBrutalSmashAimLock();
                CreateBrutalSmashAimMarker();
                PlayBrutalSmashBindLoop();
                // Yields one frame before reading input.
                yield return null;

                // The aim lasts only while QuickCast is held and the hero is alive, not in a scene
                // transition, and still wearing the crest. Any of these ending stops the sweep.
                while (IsWeaverEquipped() &&
                       hero != null &&
                       input != null &&
                       input.inputActions.QuickCast.IsPressed &&
                       !hero.cState.dead &&
                       !hero.cState.transitioning) {
                    // Unscaled time keeps the hold threshold and the sweep speed independent of
                    // time-scale effects.
                    heldDuration += Time.unscaledDeltaTime;
                    if (heldDuration >= holdThreshold) {
                        enteredHeldAim = true;
                        // The phase advances by sweepSpeed/140 per second. At a speed of 140 that
                        // is one end-to-end pass per second, and PingPong then sends phase 1 to 2
                        // back along the range.
                        float phaseStep = (sweepSpeed / 140f) * Time.unscaledDeltaTime;
                        sweepPhase += phaseStep;
                        float pingPongPhase = Mathf.PingPong(sweepPhase, 1f);
                        // Cosine easing slows the sweep near both ends and speeds it through the
                        // middle.
                        float easedNormalized = 0.5f - 0.5f * Mathf.Cos(Mathf.PI * pingPongPhase);
                        float localSweepAngle = Mathf.Lerp(-70f, BrutalSmashAimHalfAngle, easedNormalized);
                        brutalSmashAimAngle = GetBrutalSmashWorldAimAngle(facingAngle, facingRight, localSweepAngle);
                    }

                    HoldBrutalSmashAimPosition();
                    MaintainBrutalSmashBindLoop();
                    UpdateBrutalSmashAimMarker();
                    if (enteredHeldAim) {
                        // Target locking follows the aim only once the sweep has started; a quick
                        // tap does not update the lock each frame.
                        UpdateBrutalSmashAimLock(GetBrutalSmashDirection());
                    }
                    yield return null;
                }

                // Fires only if the hold ended by releasing the button. Death, a transition or
                // unequipping skips the release, but the finally block still cleans up.
                if (IsWeaverEquipped() && hero != null && !hero.cState.dead && !hero.cState.transitioning) {
                    HoldBrutalSmashAimPosition();
                    StartEmbeddedEvaHealDisappear();
                    // The release direction comes from the swept angle only after a held aim;
                    // otherwise it is plain right or left by facing.
                    Vector2 releaseDirection = enteredHeldAim
                        ? GetBrutalSmashDirection()
                        : facingRight
                            ? Vector2.right
                            : Vector2.left;
                    UpdateBrutalSmashAimLock(releaseDirection);
                    brutalSmashReleaseRoutine = StartCoroutine(
                        PlayBrutalSmashReleaseAndFire(releaseDirection));
                    // Waits for the whole release animation, so the lock and the marker stay until
                    // the follow-through ends.
                    yield return brutalSmashReleaseRoutine;
                    brutalSmashReleaseRoutine = null;
                }
            } finally {
                // Cleanup runs when the coroutine ends normally or by exception. It clears the
                // lock target, removes the marker, undoes the aim lock and then drops the active
                // flag.
                brutalSmashAimLockTarget = null;
                DestroyBrutalSmashAimMarker();
                EndBrutalSmashAimLock();
                brutalSmashActive = false;
                brutalSmashRoutine = null;
            }
        }

        /// <summary>
        /// Freezes the hero for aiming. It records which changes it made (control, gravity,
        /// animation ownership) so EndBrutalSmashAimLock undoes only those.
        /// </summary>
        private void BeginBrutalSmashAimLock() {
            if (hero == null) {
                return;
            }

            // The rigidbody position, when present, overrides the transform position as the anchor
            // that HoldBrutalSmashAimPosition re-applies every frame.
            brutalSmashHeldPosition = hero.transform.position;
            if (heroBody != null) {
                brutalSmashHeldPosition = heroBody.position;
                heroBody.linearVelocity = Vector2.zero;
            }

            // Control is taken only if the hero still has it. The permission flag is raised just
            // for the call and reset in finally even if the call throws.
            if (!hero.controlReqlinquished) {
                scriptedSkillControlChangeAllowed = true;
                try {
                    hero.RelinquishControl();
                } finally {
                    scriptedSkillControlChangeAllowed = false;
                }
                brutalSmashRelinquishedControl = true;
            }

            hero.AffectedByGravity(false);
            brutalSmashGravitySuppressed = true;

            // The returned version is a handle; EndBrutalSmashAimLock treats any value of 0 or
            // more as held and -1 as released.
            brutalSmashAnimationControlVersion = AcquireWeaverAnimationControl();
        }

        /// <summary>
        /// Pins both the rigidbody and the transform to the anchor and zeroes velocity. It is
        /// called each frame because gravity is off but other forces may still move the hero.
        /// </summary>
        private void HoldBrutalSmashAimPosition() {
            if (hero == null) {
                return;
            }

            if (heroBody != null) {
                heroBody.position = brutalSmashHeldPosition;
                heroBody.linearVelocity = Vector2.zero;
            }
            hero.transform.position = brutalSmashHeldPosition;
        }

        /// <summary>
        /// Any held lock marks the attack as interrupted, which makes the method cancel the hero's
        /// attack after restoring control. Calling it again finds no locks and does nothing to the
        /// hero.
        /// </summary>
        private void EndBrutalSmashAimLock() {
            bool attackWasInterrupted = brutalSmashAnimationControlVersion >= 0 ||
                                        brutalSmashGravitySuppressed ||
                                        brutalSmashRelinquishedControl;
            // Restores an animator that the release sequence may have left paused or sped up,
            // which matters when the release is cut short. The stored FPS is restored only if it
            // was positive.
            if (brutalSmashOwnedAnimator != null) {
                brutalSmashOwnedAnimator.Resume();
                if (brutalSmashOwnedFps > 0f) {
                    brutalSmashOwnedAnimator.ClipFps = brutalSmashOwnedFps;
                }
                brutalSmashOwnedAnimator = null;
            }

            if (brutalSmashAnimationControlVersion >= 0 && hero != null) {
                ReleaseWeaverAnimationControl(brutalSmashAnimationControlVersion);
            }
            // Resetting to -1 prevents a second release of the same animation-control version.
            brutalSmashAnimationControlVersion = -1;

            if (hero != null) {
                if (brutalSmashGravitySuppressed) {
                    hero.AffectedByGravity(true);
                }

                if (brutalSmashRelinquishedControl) {
                    hero.RegainControl();
                }

                if (attackWasInterrupted) {
                    hero.CancelAttack();
                }
            }

            brutalSmashGravitySuppressed = false;
            brutalSmashRelinquishedControl = false;
        }

        /// <summary>
        /// Re-resolves the clip each frame because the ground or air choice can change mid-aim. If
        /// resolving fails, it keeps the last good clip and replays it whenever the animator has
        /// moved to another clip.
        /// </summary>
        private void MaintainBrutalSmashBindLoop() {
            tk2dSpriteAnimationClip? clip = ResolveBrutalSmashBindLoopClip();
            if (clip != null && clip != brutalSmashBindLoopClip) {
                brutalSmashBindLoopClip = clip;
            }

            tk2dSpriteAnimator? animator = hero != null && hero.AnimCtrl != null ? hero.AnimCtrl.animator : null;
            if (animator != null && brutalSmashBindLoopClip != null && !animator.IsPlaying(brutalSmashBindLoopClip.name)) {
                animator.Play(brutalSmashBindLoopClip);
            }
        }

        private void PlayBrutalSmashBindLoop() {
            brutalSmashBindLoopClip = ResolveBrutalSmashBindLoopClip();
            tk2dSpriteAnimator? animator = hero != null && hero.AnimCtrl != null ? hero.AnimCtrl.animator : null;
            if (animator != null && brutalSmashBindLoopClip != null) {
                animator.Play(brutalSmashBindLoopClip);
            }
        }


        /// <summary>
        /// Picks the ground or air bind-charge clip from the hero's current state. It returns null,
        /// with a warning, rather than using any other clip.
        /// </summary>
        private tk2dSpriteAnimationClip? ResolveBrutalSmashBindLoopClip() {
            if (hero == null || hero.AnimCtrl == null) {
                return null;
            }

            string clipName = hero.cState.onGround ? "BindCharge Ground" : "BindCharge Air";
            tk2dSpriteAnimationClip? clip = hero.AnimCtrl.GetClip(clipName);
            if (clip == null) {
                WeaverCrestPlugin.ModLog.LogWarning(
                    "Brutal Smash aim body: required native '" + clipName +
                    "' clip was unavailable; not substituting another bind state.");
                return null;
            }

            // Logs only when the chosen clip name changes, so switching ground and air logs once
            // per switch and not once per frame.
            if (!string.Equals(brutalSmashBindBodyClipLoggedName, clip.name, StringComparison.Ordinal)) {
                brutalSmashBindBodyClipLoggedName = clip.name;
                WeaverCrestPlugin.ModLog.LogInfo(
                    "Brutal Smash aim body: using native '" + clip.name + "' for " +
                    (hero.cState.onGround ? "ground" : "air") + ".");
            }
            return clip;
        }

        /// <summary>
        /// Plays the Reaper crest's Slash_Charged clip at a boosted FPS. It holds on the
        /// anticipation frame for a fixed unscaled time, then fires at the impact frame and waits
        /// through one follow-through frame.
        /// </summary>
        private IEnumerator PlayBrutalSmashReleaseAndFire(Vector2 direction) {
            brutalSmashReleaseClip =
                GlobalSettings.Gameplay.ReaperCrest != null &&
                GlobalSettings.Gameplay.ReaperCrest.HeroConfig != null
                    ? GlobalSettings.Gameplay.ReaperCrest.HeroConfig.GetAnimationClip("Slash_Charged")
                    : null;
            tk2dSpriteAnimator? animator = hero != null ? hero.GetComponent<tk2dSpriteAnimator>() : null;
            float originalFps = animator != null ? animator.ClipFps : 0f;
            // Hands the animator and its original FPS to EndBrutalSmashAimLock, so they are
            // restored even if this coroutine is stopped mid-hold.
            brutalSmashOwnedAnimator = animator;
            brutalSmashOwnedFps = originalFps;
            bool paused = false;

            try {
                if (animator != null &&
                    brutalSmashReleaseClip != null &&
                    brutalSmashReleaseClip.frames != null &&
                    brutalSmashReleaseClip.frames.Length > 0) {
                    int impactFrame = FindBrutalSmashReleaseImpactFrame(brutalSmashReleaseClip);
                    // The anticipation frame is the one before impact. For example, impact frame 4
                    // pauses on frame 3, and impact frame 0 clamps to 0.
                    int anticFrame = Mathf.Max(0, impactFrame - 1);
                    animator.Play(brutalSmashReleaseClip);
                    // The FPS is floored at 1, so a multiplier or clip rate near zero cannot stall
                    // the wait loops.
                    animator.ClipFps = Mathf.Max(
                        1f,
                        brutalSmashReleaseClip.fps * BrutalSmashReleaseSpeedMultiplier);
                    // Each wait loop also ends if the animator switches clips or stops playing, so
                    // an interruption cannot hang the coroutine.
                    while (animator.CurrentClip == brutalSmashReleaseClip &&
                           animator.Playing &&
                           animator.CurrentFrame < anticFrame) {
                        HoldBrutalSmashAimPosition();
                        yield return null;
                    }

                    if (animator.CurrentClip == brutalSmashReleaseClip) {
                        animator.Pause();
                        paused = true;
                        float held = 0f;
                        while (held < BrutalSmashReleaseAnticHoldDuration) {
                            HoldBrutalSmashAimPosition();
                            held += Time.unscaledDeltaTime;
                            yield return null;
                        }
                        animator.Resume();
                        paused = false;
                    }

                    while (animator.CurrentClip == brutalSmashReleaseClip &&
                           animator.Playing &&
                           animator.CurrentFrame < impactFrame) {
                        HoldBrutalSmashAimPosition();
                        yield return null;
                    }
                } else if (hero != null && hero.AnimCtrl != null &&
                           hero.AnimCtrl.GetClip("Slash_Charged") != null) {
                    hero.AnimCtrl.PlayClipForced("Slash_Charged");
                }

                // The projectile and flash spawn 0.85 units from the hero along the aim direction.
                Vector2 origin = (heroBody != null ? heroBody.position : (Vector2)hero.transform.position) +
                                 direction * 0.85f;
                PlayBrutalSmashReleaseVoice();
                CreateBrutalSmashFlash(origin, 17.5f, 1f, 0.115f, "projectile release");
                // The cooldown starts at release, not at cast start, so a long hold does not eat
                // into it.
                brutalSmashCooldownUntil = Time.time + BrutalSmashRepeatCooldown;
                brutalSmashProjectileReleased = true;
                StartCoroutine(FireBrutalSmashProjectile(
                    origin,
                    direction,
                    IsWeaverAttackTargetEligible(brutalSmashAimLockTarget)
                        ? brutalSmashAimLockTarget
                        : null));

                if (animator != null &&
                    animator.CurrentClip == brutalSmashReleaseClip &&
                    brutalSmashReleaseClip != null &&
                    brutalSmashReleaseClip.frames != null) {
                    // Follow-through waits one frame past impact, clamped to the last frame of the
                    // clip.
                    int followThroughFrame = Mathf.Min(
                        FindBrutalSmashReleaseImpactFrame(brutalSmashReleaseClip) + 1,
                        brutalSmashReleaseClip.frames.Length - 1);
                    while (animator.CurrentClip == brutalSmashReleaseClip &&
                           animator.Playing &&
                           animator.CurrentFrame < followThroughFrame) {
                        HoldBrutalSmashAimPosition();
                        yield return null;
                    }
                }
            } finally {
                // Resumes a pause left by an interrupted hold. It restores the FPS only if the
                // animator is still on the release clip, so a clip played by other code keeps its
                // own rate.
                if (animator != null) {
                    if (paused) {
                        animator.Resume();
                    }
                    if (animator.CurrentClip == brutalSmashReleaseClip && originalFps > 0f) {
                        animator.ClipFps = originalFps;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first frame from index 1 on that has a trigger event. Frame 0 is skipped so
        /// an antic frame always exists before impact.
        /// </summary>
        private static int FindBrutalSmashReleaseImpactFrame(tk2dSpriteAnimationClip clip) {
            if (clip == null || clip.frames == null || clip.frames.Length == 0) {
                return 0;
            }

            for (int i = 1; i < clip.frames.Length; i++) {
                if (clip.frames[i] != null && clip.frames[i].triggerEvent) {
                    return i;
                }
            }

            WeaverCrestPlugin.ModLog.LogWarning(
                "Brutal Smash release: Reaper Slash_Charged had no authored impact event; using its middle frame.");
            // The fallback is the middle frame, at least 1. For example, 7 frames give 3 and 1
            // frame gives 1.
            return Mathf.Max(1, clip.frames.Length / 2);
        }

        private void PlayBrutalSmashReleaseVoice() {
            PlayChargedSlashVoice();
        }
        /// <summary>
        /// Converts the stored world aim angle in degrees to a unit vector, where 0 points right
        /// and 90 points up.
        /// </summary>
        private Vector2 GetBrutalSmashDirection() {
            float radians = brutalSmashAimAngle * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
        }

        /// <summary>
        /// Mirrors the local sweep angle when facing left, so a positive local angle tilts the same
        /// way relative to facing on both sides.
        /// </summary>
        private static float GetBrutalSmashWorldAimAngle(
            float facingAngle,
            bool facingRight,
            float localAngle) {
            return facingAngle + (facingRight ? localAngle : -localAngle);
        }

        /// <summary>
        /// Destroys any previous marker first, so repeated calls do not stack marker objects.
        /// </summary>
        private void CreateBrutalSmashAimMarker() {
            DestroyBrutalSmashAimMarker();
            brutalSmashAimRoot = new GameObject("Weaver Brutal Smash Aim");
            brutalSmashNativeAimMarker = CreateEmbeddedEvaHealAimMarker(brutalSmashAimRoot.transform);
            // Logs the marker mode only when it differs from the last cast's mode.
            int aimMode = brutalSmashNativeAimMarker != null ? 1 : 0;
            if (aimMode != brutalSmashLastAimMarkerMode) {
                brutalSmashLastAimMarkerMode = aimMode;
                WeaverCrestPlugin.ModLog.LogInfo(aimMode == 1
                    ? "Brutal Smash aim marker: playing embedded original Eva Heal frames."
                    : "Brutal Smash aim marker: embedded Eva Heal frames unavailable; using code fallback.");
            }
            // The two line renderers are built only when the embedded Eva Heal marker is
            // unavailable.
            if (brutalSmashNativeAimMarker == null) {
                brutalSmashAimLine = CreateBrutalSmashLine(
                    brutalSmashAimRoot.transform,
                    "Sweep Line",
                    new Color(0.86f, 0.28f, 1f, 0.82f),
                    0.045f,
                    0.015f,
                    true);
                brutalSmashAimReticle = CreateBrutalSmashLine(
                    brutalSmashAimRoot.transform,
                    "Sweep Reticle",
                    new Color(1f, 0.72f, 1f, 0.94f),
                    0.055f,
                    0.02f,
                    true);
            }
            // Places the marker before the appear flash, so the flash spawns at the marker point
            // 2.4 units along the aim.
            UpdateBrutalSmashAimMarker();
            Vector2 origin = heroBody != null ? heroBody.position : (Vector2)hero.transform.position;
            CreateBrutalSmashFlash(
                origin + GetBrutalSmashDirection() * 2.4f,
                14.5f,
                1f,
                ChargedWhipReverseArcDuration,
                "Eva Heal marker appear");
        }

        /// <summary>
        /// Keeps the marker 2.4 units from the hero along the current aim each frame.
        /// </summary>
        private void UpdateBrutalSmashAimMarker() {
            if (brutalSmashAimRoot == null || hero == null) {
                return;
            }

            Vector2 origin = heroBody != null ? heroBody.position : (Vector2)hero.transform.position;
            Vector2 direction = GetBrutalSmashDirection();
            Vector2 target = origin + direction * 2.4f;
            if (brutalSmashNativeAimMarker != null) {
                brutalSmashNativeAimMarker.transform.position = target;
                // The embedded marker is rotated to the aim angle minus 90, plus a configurable
                // offset that defaults to 0.
                brutalSmashNativeAimMarker.transform.rotation = Quaternion.Euler(
                    0f,
                    0f,
                    brutalSmashAimAngle - 90f +
                    (WeaverCrestPlugin.BrutalSmashEvaHealAngleOffset != null
                        ? WeaverCrestPlugin.BrutalSmashEvaHealAngleOffset.Value
                        : 0f));
                UpdateEmbeddedEvaHealAimFrame();
            }
            if (brutalSmashAimLine == null || brutalSmashAimReticle == null) {
                return;
            }
            brutalSmashAimLine.SetPosition(0, origin);
            brutalSmashAimLine.SetPosition(1, target);

            // The reticle is a circle of radius 0.28 drawn with 17 points, whose first and last
            // points coincide to close the loop. It is built from the aim direction and its
            // perpendicular, so it turns with the aim.
            const int slices = 16;
            brutalSmashAimReticle.positionCount = slices + 1;
            Vector2 right = new(-direction.y, direction.x);
            for (int i = 0; i <= slices; i++) {
                float angle = i / (float)slices * Mathf.PI * 2f;
                Vector2 point = target +
                                direction * Mathf.Cos(angle) * 0.28f +
                                right * Mathf.Sin(angle) * 0.28f;
                brutalSmashAimReticle.SetPosition(i, point);
            }
        }

    }
}

/*
 * Runs the Weaver_Codex crest's side of the hero's attack cycle. BeforeAttack picks an attack
 * profile, the slash scale, damage, hitbox and skin methods read that profile, and SlashStarted
 * resets it to None. Awake caches the hero's body and input and subscribes to scene events, which
 * run a step-by-step reset of all transient combat state in which a failing step is logged and
 * skipped. The heavy finisher combo, the three-slash dash opening and per-frame ticking of many
 * subsystems also live here. The cocoon textures and materials are built on first use and then
 * reused from static fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using GlobalEnums;
using GlobalSettings;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WeaverCrestMod {
    internal sealed partial class WeaverCombat : MonoBehaviour {
        /// <summary>
        /// Builds, on first use, a one-pixel-wide vertical alpha gradient that is opaque along the
        /// middle and fades to both edges, for use as the cocoon strand materials' main texture.
        /// </summary>
        private static Texture2D GetCocoonSoftEdgeTexture() {
            if (cocoonSoftEdgeTexture != null) return cocoonSoftEdgeTexture;

            var texture = new Texture2D(1, CocoonSoftEdgeTextureHeight, TextureFormat.RGBA32, false) {
                name = "Weaver Cocoon Strand Falloff",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            for (int y = 0; y < CocoonSoftEdgeTextureHeight; y++) {
                // Maps each row's pixel centre into strand-width units; centerline is a triangle
                // that peaks at 1 when this is 0.5 and falls to 0 at 0 and 1.
                float distanceFromCenter = (y + 0.5f) / SilkBulletPixelsPerUnit;
                float centerline = 1f - Mathf.Abs((distanceFromCenter * 2f) - 1f);
                // Clamp01 sends rows past the strand width to zero alpha. For example, at distance
                // 0.25 the centerline is 0.5, 0.5^0.75 ≈ 0.595, and SmoothStep gives alpha ≈ 0.64.
                float alpha = Mathf.SmoothStep(0f, 1f, Mathf.Pow(Mathf.Clamp01(centerline), 0.75f));
                texture.SetPixel(0, y, new Color(1f, 1f, 1f, alpha));
            }
            // Uploads the pixels without building mipmaps and keeps the texture readable.
            texture.Apply(false, false);
            cocoonSoftEdgeTexture = texture;
            return cocoonSoftEdgeTexture;
        }

        /// <summary>
        /// Builds, on first use, a white circular bubble sprite whose alpha makes a soft bright
        /// ring near the rim over a faint fill. The texture and sprite are both cached.
        /// </summary>
        private static Sprite GetCocoonBubbleSprite() {
            if (cocoonBubbleSprite != null) return cocoonBubbleSprite;

            int textureSize = CocoonBubbleTextureSize;
            var texture = new Texture2D(textureSize, textureSize, TextureFormat.RGBA32, false) {
                name = "Weaver Cocoon Bubble",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            float center = textureSize * 0.5f;
            for (int y = 0; y < textureSize; y++) {
                for (int x = 0; x < textureSize; x++) {
                    // dx and dy put each pixel centre on a -1 to 1 scale around the texture
                    // centre, so rho is 1 at the inscribed circle's edge and the corners stay
                    // fully transparent.
                    float dx = (x + 0.5f - center) / center;
                    float dy = (y + 0.5f - center) / center;
                    float rho = Mathf.Sqrt(dx * dx + dy * dy);
                    float alpha = 0f;
                    if (rho <= 1f) {
                        // A Gaussian bump centred on rho 0.86 forms the ring; the body term adds
                        // up to 0.1 toward the centre. At rho 0.86 alpha is 0.55 + 0.026 ≈ 0.58,
                        // and at the centre it is 0.1.
                        float ring = Mathf.Exp(-((rho - 0.86f) * (rho - 0.86f)) / 0.0338f);
                        float body = 0.1f * (1f - rho * rho);
                        alpha = Mathf.Clamp01((ring * 0.55f) + body);
                        // Fades the outermost band to zero between rho 0.93 and 1. At rho 0.965
                        // the fade factor is 0.5, so alpha is about 0.2.
                        alpha *= Mathf.SmoothStep(1f, 0f, Mathf.InverseLerp(0.93f, 1f, rho));
                    }
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            texture.Apply(false, false);
            cocoonBubbleTexture = texture;
            // Pixels-per-unit equals the texture size, so the sprite is one world unit across with
            // a centred pivot; FullRect keeps the mesh a plain quad.
            cocoonBubbleSprite = Sprite.Create(texture,
                new Rect(0f, 0f, textureSize, textureSize),
                new Vector2(0.5f, 0.5f), textureSize, 0, SpriteMeshType.FullRect);
            cocoonBubbleSprite.name = "Weaver Cocoon Bubble";
            return cocoonBubbleSprite;
        }

        /// <summary>
        /// Returns null when the Sprites/Default shader cannot be found. Because nothing is cached
        /// in that case, the next call searches again.
        /// </summary>
        private static Material GetCocoonCoreMaterial() {
            if (cocoonCoreMaterial != null) return cocoonCoreMaterial;
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) return null;
            cocoonCoreMaterial = new Material(shader) { name = "Weaver Cocoon Strand Core" };
            cocoonCoreMaterial.mainTexture = GetCocoonSoftEdgeTexture();
            return cocoonCoreMaterial;
        }

        /// <summary>
        /// Uses the first shader in CocoonGlowShaderNames that exists. If none is found it falls
        /// back to the core material, which is not stored as the glow material, so later calls
        /// repeat the search.
        /// </summary>
        private static Material GetCocoonGlowMaterial() {
            if (cocoonGlowMaterial != null) return cocoonGlowMaterial;
            for (int i = 0; i < CocoonGlowShaderNames.Length; i++) {
                Shader shader = Shader.Find(CocoonGlowShaderNames[i]);
                if (shader == null) continue;
                cocoonGlowMaterial = new Material(shader) { name = "Weaver Cocoon Strand Glow" };
                cocoonGlowMaterial.mainTexture = GetCocoonSoftEdgeTexture();
                return cocoonGlowMaterial;
            }
            return GetCocoonCoreMaterial();
        }
        /// <summary>
        /// Profile of the slash about to start. BeforeAttack, StartDashSlash and
        /// EnsureOwnedNormalProfile set it, and SlashStarted resets it to None, so the scale,
        /// damage and hitbox methods must run between those points to see a value other than None.
        /// </summary>
        internal WeaverAttackProfile NextProfile { get; private set; }

        /// <summary>
        /// A target qualifies only if it is alive and active in a loaded scene, is not part of the
        /// hero's own hierarchy, is on the hero's plane and is not charmed.
        /// </summary>
        private bool IsWeaverAttackTargetEligible(HealthManager target) {
            return hero != null && target != null && target.isActiveAndEnabled &&
                !target.GetIsDead() && target.gameObject.activeInHierarchy &&
                target.gameObject.scene.IsValid() && target.gameObject.scene.isLoaded &&
                !target.transform.IsChildOf(hero.transform) &&
                target.transform.IsOnHeroPlane() && !WeaverNeedolinCharm.IsCharmed(target);
        }

        /// <summary>
        /// The collider must be enabled, active, on the hero's plane and on layer 11.
        /// </summary>
        private static bool IsNativeEnemyHurtbox(Collider2D collider) {
            return collider != null && collider.enabled && collider.gameObject.activeInHierarchy &&
                collider.transform.IsOnHeroPlane() && collider.gameObject.layer == 11;
        }

        /// <summary>
        /// target may be left non-null even when this returns false, because the HealthManager
        /// lookup happens before the eligibility check.
        /// </summary>
        private bool TryGetWeaverAttackTarget(Collider2D collider, out HealthManager target) {
            target = null;
            if (!IsNativeEnemyHurtbox(collider) || hero == null ||
                collider.transform.IsChildOf(hero.transform)) {
                return false;
            }

            target = collider.GetComponentInParent<HealthManager>();
            return IsWeaverAttackTargetEligible(target);
        }

        private bool HasActiveNativeEnemyHurtbox(HealthManager target) {
            if (target == null) return false;
            // Inactive children are excluded. The parent check below counts only colliders whose
            // nearest HealthManager is this target, not those belonging to a nested enemy with its
            // own HealthManager.
            Collider2D[] colliders = target.GetComponentsInChildren<Collider2D>(false);
            for (int i = 0; i < colliders.Length; i++) {
                if (IsNativeEnemyHurtbox(colliders[i]) &&
                    colliders[i].GetComponentInParent<HealthManager>() == target) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Profile of the most recent attack. Unlike NextProfile it is not cleared when a slash
        /// starts, so the parry window can still read it.
        /// </summary>
        internal WeaverAttackProfile LastAttack { get; private set; }

        /// <summary>
        /// The rigidbody and input handler come from the hero's fields through reflection. The last
        /// WeaverCombat to wake becomes the static activeCombat used by the static entry points.
        /// </summary>
        void Awake() {
            hero = GetComponent<HeroController>();
            heroBody = RigidBodyField.GetValue(hero) as Rigidbody2D;
            input = InputHandlerField.GetValue(hero) as InputHandler;
            activeCombat = this;
            GameManager.SceneTransitionBegan += OnWeaverSceneTransitionBegan;
            SceneManager.activeSceneChanged += OnWeaverActiveSceneChanged;
            InstallAssetWarmupHooks();
        }

        private void OnWeaverSceneTransitionBegan(SceneLoad sceneLoad) {
            RunGuardedCleanupStep("scene transition began", CancelCombatForSceneTransition);
        }

        private void OnWeaverActiveSceneChanged(Scene previous, Scene next) {
            RunGuardedCleanupStep("active scene changed", CancelCombatForSceneTransition);
        }

        internal static void PrepareActiveForSceneTransition() {
            if (activeCombat != null) activeCombat.CancelCombatForSceneTransition();
        }

        /// <summary>
        /// Catches and logs any exception so that one failing cleanup step cannot stop the steps
        /// after it.
        /// </summary>
        private static void RunGuardedCleanupStep(string step, Action action) {
            try { action(); }
            catch (Exception ex) { WeaverCrestPlugin.ModLog.LogError($"Weaver cleanup step '{step}' failed: {ex}"); }
        }

        /// <summary>
        /// Runs on either scene event and from PrepareActiveForSceneTransition, so it may run more
        /// than once per transition. Each step is guarded on its own.
        /// </summary>
        private void CancelCombatForSceneTransition() {
            combatSceneGeneration++;
            // Resets the Weaver Time skill generation to -1.
            weaverTimeSkillGeneration = -1;
            RunGuardedCleanupStep("attack source registry", WeaverAttackSourceRegistry.Clear);
            RunGuardedCleanupStep("parried attack registry", WeaverParriedAttackRegistry.Clear);
            RunGuardedCleanupStep("silk bullets", DestroyActiveSilkBullets);
            RunGuardedCleanupStep("cocoon", CancelCocoon);
            RunGuardedCleanupStep("brutal smash", () => CancelBrutalSmashSkill(false));
            RunGuardedCleanupStep("air spin timer", ResetAirSpinAirborneTimer);
            RunGuardedCleanupStep("skill camera focus", StopCrossSlashCameraFocus);
            RunGuardedCleanupStep("weaver time cast physics", ReleaseWeaverTimeCastPhysics);
            RunGuardedCleanupStep("mod-held game bundles", ReleaseAllModOwnedDiskBundles);
            RunGuardedCleanupStep("sprint scene assets", InvalidateSustainedSprintSceneAssets);
            RunGuardedCleanupStep("sprint retreat protection", EndSustainedSprintPostRetreatProtection);
            RunGuardedCleanupStep("remaining control leases", ReleaseAllWeaverControlLeases);
            // A sustained sprint in progress is marked as crossing scenes rather than cancelled
            // here.
            if (sprintExecActive && sprintSustainMode) {
                sprintSustainSceneTransitioning = true;
            }
            // Sampled before the resets below, and used only to decide whether to log.
            bool hadResidualCombatState = moveController.ActiveNormalMove != null
                || IsWeaverBackstepActive()
                || perfectDodgeProbeArmed || dashRushActive
                || watchedDamager != null || HeavyFinisherActive
                || executionActive || finalExecutionActive
                || crossSlashSkillActive || crossSlashProtectionActive
                || crossSlashExitProtectionActive
                || phantomDiveActive || phantomDiveProtectionActive
                || sprintExecActive || airSpinActive
                || downDiveActive || brutalSmashActive || chargedWhipActive || linkTimeActive
                || linkProtectionActive || counterGuardActive
                || counterGuardProtectionActive || suppressAttackUntilRelease
                || Time.unscaledTime < counterRecoveryInvulnerabilityUntil
                || Time.unscaledTime < phantomDiveTrueInvulnerabilityUntil;
            if (hadResidualCombatState) WeaverCrestPlugin.ModLog.LogInfo(
                "Scene transition: cancelling all transient Weaver combat state.");
            // The flag is true only during the resets below; the finally block clears it even if
            // an assignment or step throws.
            sceneTransitionCleanupInProgress = true;
            try {
                counterRecoveryInvulnerabilityUntil = 0f;
                phantomDiveTrueInvulnerabilityUntil = 0f;
                suppressAttackUntilRelease = false;
                HeavyFinisherActive = false;
                ScriptedHeavyHitInProgress = false;
                UnblockableSkillHitInProgress = false;
                scriptedMoveWatchdogArmed = false;
                RunGuardedCleanupStep("mask HUD", WeaverMaskHud.DestroyForSceneChange);
                RunGuardedCleanupStep("transient combat state", ResetTransientState);
                RunGuardedCleanupStep("counter guard protection", StopCounterGuardProtection);
                RunGuardedCleanupStep("cross slash protection", StopCrossSlashProtection);
                RunGuardedCleanupStep("phantom dive protection", StopPhantomDiveProtection);
                RunGuardedCleanupStep("link protection", StopLinkProtection);
            } finally {
                sceneTransitionCleanupInProgress = false;
            }
        }

        /// <summary>
        /// Gets the hero's WeaverCombat or adds one. Returns null only when no hero is given.
        /// </summary>
        internal static WeaverCombat For(HeroController target) {
            if (target == null) {
                return null;
            }
            WeaverCombat combat = target.GetComponent<WeaverCombat>();
            if (combat == null) {
                combat = target.gameObject.AddComponent<WeaverCombat>();
            }
            return combat;
        }

        /// <summary>
        /// A call made while a combo is already running, or when the target is charmed, is ignored.
        /// </summary>
        internal static void LaunchHeavyFinisher(HealthManager target, float nativeMagnitude, float nativeStun) {
            if (activeCombat != null && target != null && !WeaverNeedolinCharm.IsCharmed(target) &&
                !activeCombat.heavyComboRunning) {
                activeCombat.StartCoroutine(activeCombat.HeavyFinisherCombo(target,
                    nativeMagnitude, nativeStun));
            }
        }

        IEnumerator HeavyFinisherCombo(HealthManager target, float nativeMagnitude, float nativeStun) {
            heavyComboRunning = true;
            try {
                // Hit pause is on when the config entry has not been created.
                bool hitPause = WeaverCrestPlugin.HeavyFinisherHitPause == null ||
                                WeaverCrestPlugin.HeavyFinisherHitPause.Value;
                if (hitPause) {
                    yield return GameManager.instance.FreezeMoment(0.0005f, 0.07f, 0.0005f, 0f);
                }
                // Three hits dealing 60%, 60% and 80% of nail damage. The target is checked before
                // each 0.03 s realtime wait, and the loop stops early if the crest is removed or
                // the target dies, deactivates or becomes charmed.
                float[] fractions = { 0.6f, 0.6f, 0.8f };
                for (int i = 0; i < fractions.Length; i++) {
                    if (!IsWeaverEquipped() || target == null || target.GetIsDead() ||
                        !target.gameObject.activeInHierarchy || WeaverNeedolinCharm.IsCharmed(target)) {
                        break;
                    }
                    yield return new WaitForSecondsRealtime(0.03f);
                    bool finalHit = i == fractions.Length - 1;
                    ApplyHeavyComboHit(target, fractions[i], finalHit, nativeMagnitude, nativeStun);
                    // Only the last hit clears nearby enemy projectiles.
                    if (finalHit) ClearHeavyProjectiles();
                    if (hitPause) {
                        yield return GameManager.instance.FreezeMoment(0.0005f, 0.07f, 0.0005f, 0f);
                    }
                }
            } finally {
                // Clears the running flag when the loop finishes or breaks, so a new finisher can
                // start.
                heavyComboRunning = false;
            }
        }

        /// <summary>
        /// Damage is nail damage times the fraction, rounded and at least 1; for example, nail
        /// damage 13 at 0.6 gives 8 and at 0.8 gives 10. The first two hits have zero knockback
        /// magnitude and 18% stun; the final hit has 1.32x magnitude and 1.35x stun.
        /// </summary>
        void ApplyHeavyComboHit(HealthManager target, float fraction, bool finalHit, float nativeMagnitude, float nativeStun) {
            var hit = new HitInstance {
                Source = hero.gameObject,
                IsFirstHit = false,
                AttackType = AttackTypes.Nail,
                NailElement = NailElements.None,
                IsUsingNeedleDamageMult = true,
                DamageScalingLevel = PlayerData.instance.nailUpgrades + 1,
                DamageDealt = Mathf.Max(1, Mathf.RoundToInt(PlayerData.instance.nailDamage * fraction)),
                Direction = hero.cState.facingRight ? 0f : CounterThrowArcDegrees,
                MagnitudeMultiplier = finalHit ? nativeMagnitude * 1.32f : 0f,
                Multiplier = 1f, HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.Standard,
                SilkGeneration = HitSilkGeneration.None, IsHeroDamage = true,
                IsNailTag = true, StunDamage = finalHit ? nativeStun * 1.35f : nativeStun * 0.18f,
                NonLethal = false
            };
            // These flags are true only while the synchronous Hit call runs, so hit handling can
            // recognise the scripted hit. The finally block clears them even if Hit throws.
            ScriptedHeavyHitInProgress = true;
            UnblockableSkillHitInProgress = true;
            try { target.Hit(hit); }
            finally {
                ScriptedHeavyHitInProgress = false;
                UnblockableSkillHitInProgress = false;
            }
        }

        void ClearHeavyProjectiles() {
            if (hero == null) {
                return;
            }
            // The box sits in front of the hero on the side it faces and tests every default
            // raycast layer with no depth limit.
            Vector2 center = (Vector2)hero.transform.position +
                new Vector2(hero.cState.facingRight ? 1.5f : DownDiveBladeOffsetY, 0.15f);
            Collider2D[] hits = WeaverAttackQueries.OverlapBoxAll(
                center, new Vector2(SprintSafeExitEnemyRadius, 3.1f), 0f,
                Physics2D.DefaultRaycastLayers, float.NegativeInfinity,
                float.PositiveInfinity, "ClearHeavyProjectiles");
            // Instance IDs make sure a projectile with several colliders is broken only once.
            HashSet<int> handled = new HashSet<int>();
            for (int i = 0; i < hits.Length; i++) {
                Collider2D collider = hits[i];
                if (collider == null ||
                    WeaverNeedolinCharm.IsCharmedSource(collider.gameObject)) {
                    continue;
                }

                // Projectiles recognised by the air-spin lookup take its break path and never
                // reach the IBreakableProjectile path.
                if (TryGetAirSpinEnemyProjectileObject(collider, out GameObject projectileObject)) {
                    if (projectileObject != null &&
                        handled.Add(projectileObject.GetInstanceID())) {
                        SendAirSpinProjectileBreakEvent(collider, projectileObject);
                    }
                    continue;
                }

                IBreakableProjectile projectile = collider.GetComponentInParent<IBreakableProjectile>();
                UnityEngine.Object projectileUnityObject = projectile as UnityEngine.Object;
                // If the projectile component is not a Unity object, the collider's GameObject ID
                // is used as the key instead.
                if (projectile != null && handled.Add(projectileUnityObject != null
                        ? projectileUnityObject.GetInstanceID()
                        : collider.gameObject.GetInstanceID())) {
                    projectile.QueueBreak(new IBreakableProjectile.HitInfo { isWall = false });
                }
            }
        }

        internal static bool IsWeaverEquipped() {
            // Returns false before PlayerData exists.
            return PlayerData.instance != null && PlayerData.instance.CurrentCrestID == "Weaver_Codex";
        }

        /// <summary>
        /// Starts Weaver_Codex's independent charged silk lash.
        /// </summary>
        internal bool StartChargedExecutionAttack() {
            // The native nail charge is cancelled only after the lash has actually begun, so a
            // failed start leaves the native charge untouched.
            if (!WeaverFeatures.ChargedAttack || !IsWeaverEquipped()) return false;
            bool started = BeginChargedWhipAttack();
            if (started) {
                CancelNativeNailChargeForChargedWhip();
                WeaverCrestPlugin.ModLog.LogInfo(
                    "Weaver_Codex dispatched its independent charged silk lash.");
            }
            return started;
        }

        bool BeginDashAttack() {
            // Uses the normal slash, or the alternate slash if there is none; the attack fails
            // only if neither exists.
            NailSlash fromSlash = NormalSlashField.GetValue(hero) as NailSlash;
            if (fromSlash == null) {
                fromSlash = AlternateSlashField.GetValue(hero) as NailSlash;
            }
            if (fromSlash == null) {
                return false;
            }
            ResetNormalCombo();
            // Stored so DashOpeningBurst can repeat the slash.
            flurrySlash = fromSlash;
            StartDashSlash(fromSlash);
            DamageEnemies fromDamager = fromSlash.EnemyDamager;
            // Points the hero's current slash and damager at the dash slash, then watches its
            // damager for 0.8 s.
            CurrentSlashField.SetValue(hero, fromSlash);
            CurrentDamagerField.SetValue(hero, fromDamager);
            Watch(fromDamager, OnDashSlashHit, 0.8f);
            // Facing right uses the HeartGrabSearchRadius constant as speed, facing left uses -15.
            dashRushVelocity = hero.cState.facingRight ? HeartGrabSearchRadius : -15f;
            // LateUpdate keeps re-applying this horizontal speed each frame until Update ends the
            // rush, 0.46 s of unscaled time later or when the crest is removed.
            dashRushUntil = Time.unscaledTime + 0.46f;
            dashRushActive = true;
            MoveHero(dashRushVelocity, heroBody != null ? heroBody.linearVelocity.y : 0f);
            StartCoroutine(DashOpeningBurst());
            return true;
        }

        internal void BeforeAttack(AttackDirection direction) {
            // Without the crest, leftover state is reset and no profile is chosen.
            if (!IsWeaverEquipped()) {
                ResetTransientState();
                return;
            }

            if (direction == AttackDirection.normal) {
                // The move controller picks the combo step from the combo clock and the configured
                // combo window; the move also decides whether the alternate slash animation is
                // used.
                WeaverMoveDefinition move = moveController.BeginNormal(normalComboClock, WeaverCrestPlugin.ComboWindow.Value);
                hero.cState.altAttack = move.UseAlternateSlash;
                NextProfile = move.Profile;
                LastAttack = NextProfile;
            } else if (direction == AttackDirection.downward) {
                ResetNormalCombo();
                NextProfile = WeaverAttackProfile.DownFirst;
                LastAttack = WeaverAttackProfile.DownFirst;
            } else {
                ResetNormalCombo();
                NextProfile = WeaverAttackProfile.Up;
                LastAttack = WeaverAttackProfile.Up;
            }
        }

        internal void AfterAttack(AttackDirection direction) {
            if (!IsWeaverEquipped()) {
                return;
            }
            var damager = CurrentDamagerField.GetValue(hero) as DamageEnemies;
            if (direction == AttackDirection.normal) {
                StartNormalBodyAnimation(moveController.ActiveNormalMove);
                // The first combo step shortens both attack duration and cooldown to 0.24 s; the
                // third step plays the charged-slash voice.
                if (moveController.ActiveNormalStep == 1) {
                    AttackDurationField.SetValue(hero, 0.24f);
                    AttackCooldownField.SetValue(hero, 0.24f);
                } else if (moveController.ActiveNormalStep == 3) {
                    PlayChargedSlashVoice();
                }
                StartNormalAttackAdvance();
            }
            if (direction == AttackDirection.normal) {
                    // Normal slash hits are watched for 0.5 s.
                    Watch(damager, OnNormalSlashHit, 0.5f);
            }
            // Runs for every attack direction.
            TryFireSilkBullet(direction);
        }

        internal void SlashStarted(NailSlash slash) {
            moveController.OnSlashStarted(slash);
            // The parry window is opened with LastAttack because NextProfile is reset right after.
            BeginWeaverSlashParryWindow(slash, LastAttack);
            if (NextProfile != WeaverAttackProfile.None) {
                NextProfile = WeaverAttackProfile.None;
            }
        }

        internal void SlashAnimationEvent(NailSlash slash) {
            moveController.OnSlashAnimationEvent(slash);
            TickWeaverSlashParryWindow();
        }

        internal void SlashEnded(NailSlash slash) {
            moveController.OnSlashEnded(slash);
            EndWeaverSlashParryWindow(slash);
            StopNormalAttackAdvance(true);
            // While the three-body animation is active, restoring control is left to LateUpdate.
            if (!normalThreeBodyAnimationActive) RestoreNormalBodyAnimationControl();
        }

        internal void CaptureMoveInput() {
            // A charged-whip follow-up is checked first, before the crest check and the skill
            // locks below.
            if (TryCaptureChargedWhipFollowupInput()) return;
            if (!IsWeaverEquipped() || input == null || linkTimeActive || executionActive ||
                sprintExecActive || brutalSmashActive) {
                return;
            }
            // Counter guard input wins over buffering, and while counter guard is active attack
            // presses are not buffered.
            if (TryStartCounterGuardFromInput()) return;
            if (counterGuardActive) return;
            if (input.inputActions.Attack.WasPressed) {
                moveController.TryBufferNormal(normalComboClock);
            }
        }

        /// <summary>
        /// Puts back the active normal move's profile if NextProfile is None while the hero is
        /// still attacking with the normal or alternate slash. It does nothing during air spin,
        /// counter guard or a sprint execution.
        /// </summary>
        internal void EnsureOwnedNormalProfile(NailSlash slash) {
            if (NextProfile != WeaverAttackProfile.None || moveController.ActiveNormalMove == null ||
                hero == null || !hero.cState.attacking || airSpinActive || counterGuardActive ||
                sprintExecActive) return;
            NailSlash normal = NormalSlashField.GetValue(hero) as NailSlash;
            NailSlash alternate = AlternateSlashField.GetValue(hero) as NailSlash;
            if (slash == normal || slash == alternate) {
                NextProfile = moveController.ActiveNormalMove.Profile;
            }
        }

        internal Vector3 GetSlashScale(Vector3 original) {
            switch (NextProfile) {
                // Each profile stretches width and height by its own factors; for example, Heavy
                // gives 1.08x width and 1.36x height. Dash and DashFlurry share one scale, and all
                // other profiles, None included, keep the original.
                case WeaverAttackProfile.Light: return new Vector3(original.x * SustainedSprintSliceInnerScale, original.y * 1.12f, original.z);
                case WeaverAttackProfile.Heavy: return new Vector3(original.x * 1.08f, original.y * 1.36f, original.z);
                case WeaverAttackProfile.Up: return new Vector3(original.x * 1.65f, original.y * SprintBodyVisualStretch, original.z);
                case WeaverAttackProfile.Dash:
                case WeaverAttackProfile.DashFlurry: return new Vector3(original.x * 1.18f, original.y * BrutalSmashProjectileVisualScaleY, original.z);
                default: return original;
            }
        }

        internal void ApplyDamageProfile(NailSlash slash) {
            float multiplier = 1f;
            if (NextProfile == WeaverAttackProfile.Light) {
                // Light hits deal 70% damage on the first combo step and 80% on later steps; every
                // other profile uses 1.
                multiplier = moveController.ActiveNormalStep == 1 ? 0.7f : 0.8f;
            }
            DamageProfileStore.Apply(slash, NextProfile, multiplier);
        }

        internal float GetNormalSlashSpeedMultiplier(WeaverAttackProfile profile) {
            // Only a first-step Light slash runs at 1.10x speed; everything else runs at 1.18x.
            // The profile comes from the argument, but the step comes from the move controller.
            if (profile == WeaverAttackProfile.Light && moveController.ActiveNormalStep == 1) {
                return 1.10f;
            }
            return 1.18f;
        }

        internal void ApplyHitboxProfile(NailSlash slash) {
            if (NextProfile == WeaverAttackProfile.Up) {
                // Up slashes use an inset native hitbox; other slashes use the active move's
                // hitbox, or null when no normal move is active.
                WeaverHitboxStore.ApplyNativeInset(slash, SustainedSprintSliceInnerScale);
                return;
            }
            WeaverMoveDefinition move = moveController.ActiveNormalMove;
            WeaverHitboxStore.Apply(slash, move != null ? move.Hitbox : null);
        }

        internal void ApplySlashSkin(NailSlash slash) {
            // Only Light and Heavy slashes get a skin, and only while a normal move is active.
            if (NextProfile != WeaverAttackProfile.Light && NextProfile != WeaverAttackProfile.Heavy) {
                return;
            }
            WeaverMoveDefinition move = moveController.ActiveNormalMove;
            if (move == null) {
                return;
            }
            WeaverSlashSkin.Apply(slash, move.Id);
        }

        void Update() {
            // The combo clock uses scaled time and does not advance while blink is active.
            if (!blinkActive) normalComboClock += Time.deltaTime;
            UpdateAirSpinAirborneTimer();
            TrackAirSpinMotionState();
            TickWeaverTimeCooldown();
            TickAssetWarmup();
            GuardOrphanedWeaverSprintState();
            if (IsWeaverEquipped() && !chargeSlashVoiceResolved) ResolveChargedSlashVoice();
            if (dashRushActive) {
                // The dash rush expires on unscaled time, while the damage watch below expires on
                // scaled Time.time.
                if (!IsWeaverEquipped() || Time.unscaledTime > dashRushUntil) {
                    dashRushActive = false;
                }
            }
            if (watchedDamager != null && Time.time > watchExpires) {
                StopWatching();
            }
        }

        internal void ClearSuppressedAttackQueue() {
            // Does nothing unless at least one of these locking states is active and the hero
            // exists. Otherwise it empties the hero's attack queue so buffered presses do not
            // start attacks during or right after the lock.
            if ((!linkTimeActive && !executionActive && !suppressAttackUntilRelease &&
                 !counterGuardActive && !sprintExecActive && !brutalSmashActive &&
                 !chargedWhipCastingActive) ||
                hero == null) {
                return;
            }
            AttackQueueStepsField.SetValue(hero, 0);
            AttackQueuingField.SetValue(hero, false);
            StartWithAttackField.SetValue(hero, false);
        }

        void LateUpdate() {
            TickWeaverTimeCastPhysics();
            MaintainBlinkDecoy();
            if (normalNativeToolThrowPlaybackActive) {
                if (hero == null || !hero.cState.isToolThrowing) normalNativeToolThrowPlaybackActive = false;
            }
            // Body animation control is returned once the hero stops attacking or the move phase
            // ends, unless the three-body animation still owns it.
            if (normalBodyAnimationControlStopped && !normalThreeBodyAnimationActive) {
                if (hero == null || !hero.cState.attacking || moveController.Phase == WeaverMovePhase.None) {
                    RestoreNormalBodyAnimationControl();
                }
            }
            MaintainSustainedNativeSprintState();
            MaintainSustainedSprintRetreatAnimation();
            TickWeaverBackstepRealtimeDuringLinkTime();
            MaintainWeaverBackstepBodyVisual();
            TickNativeSilkCast();
            TickConfirmedBackstepDodge();
            MaintainDashCollisionMotion();
            if (dashCollisionImportedBody != null) dashCollisionImportedBody.Maintain();
            if (downDiveImportedBody != null) downDiveImportedBody.Maintain();
            TickNormalAttackAdvancePhysics();
            MaintainOneHitCounterLateFacing();
            if (dashRushActive && heroBody != null) {
                // Overrides only horizontal velocity after the other steps, keeping the vertical
                // speed from gravity or jumps.
                heroBody.linearVelocity = new Vector2(dashRushVelocity, heroBody.linearVelocity.y);
            }
            if (executionActive && executionTargetCaptured) {
                HoldExecutionPose();
            }
        }

        /// <summary>
        /// Adds two follow-up slashes after the first dash slash: the alternate slash, or the
        /// stored flurry slash if there is none, then the flurry slash 0.075 s later. Both waits
        /// use scaled time, and each slash is skipped if the crest was removed or an execution
        /// began.
        /// </summary>
        IEnumerator DashOpeningBurst() {
            yield return new WaitForSeconds(DownDiveHitstopHold);
            if (IsWeaverEquipped() && !executionActive) {
                NailSlash alternate = AlternateSlashField.GetValue(hero) as NailSlash;
                if (alternate == null) alternate = flurrySlash;
                StartDashSlash(alternate);
                yield return new WaitForSeconds(0.075f);
                if (IsWeaverEquipped() && !executionActive) {
                    StartDashSlash(flurrySlash);
                }
            }
        }

        /// <summary>
        /// Starts a slash by hand with the Dash profile: it marks the hero as attacking, resets
        /// attack time, sets a 0.42 s duration and aims the damager by facing. It does nothing
        /// while an execution is active.
        /// </summary>
        void StartDashSlash(NailSlash slash) {
            if (slash == null || executionActive) {
                return;
            }
            NextProfile = WeaverAttackProfile.Dash;
            LastAttack = WeaverAttackProfile.Dash;
            hero.cState.attacking = true;
            // Incremented for every dash slash, so each of the opening burst's slashes counts as a
            // separate attack.
            hero.cState.attackCount++;
            AttackTimeField.SetValue(hero, 0f);
            AttackDurationField.SetValue(hero, 0.42f);
            CurrentSlashField.SetValue(hero, slash);
            CurrentDamagerField.SetValue(hero, slash.EnemyDamager);
            slash.EnemyDamager.SetDirection(hero.cState.facingRight ? 0f : CounterThrowArcDegrees);
            slash.StartSlash();
        }
    }
}

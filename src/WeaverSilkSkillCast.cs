/*
 * Tracks one silk skill cast at a time through an integer generation token, and turns confirmed
 * enemy hits during that cast into at most one homing healing orb. BeginSilkSkillCast opens a
 * token with a five-second unscaled deadline. Hit code then passes the token to
 * TryReportSuccessfulEnemyHit, and the cast closes through FinishMainCast,
 * EndOrCancelSilkSkillCast or Reset. All of this runs on shared static state. WeaverHealingSilkOrb
 * launches a layered Silk Heart sprite away from the hero, pauses it, then steers it back. On
 * arrival it restores one mask with sound and a brief screen flash, or refunds one silk when
 * spawned as a refund orb.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeaverCrestMod
{
    /// <summary>
    /// Cast bookkeeping kept in static fields, so only one cast is current at a time. Opening a new
    /// cast supersedes any older token.
    /// </summary>
    internal static class WeaverSilkSkillCast
    {
        /// <summary>
        /// Counts up on every opened cast and is never reset, so each token handed out is larger
        /// than any earlier one.
        /// </summary>
        private static int currentGeneration;
        /// <summary>
        /// Generation of the cast that is currently open, or -1 when none is open.
        /// </summary>
        private static int activeGeneration = -1;
        /// <summary>
        /// Deadline in unscaled time. Once it passes, hits no longer count for the cast, even if it
        /// was never closed.
        /// </summary>
        private static float castExpiresAt;
        /// <summary>
        /// Limits each cast to a single healing orb, however many hits land.
        /// </summary>
        private static bool orbSpawnedThisCast;
        /// <summary>
        /// Set by the first valid hit report and read once per cast by ApplyMainHitAtTiming.
        /// </summary>
        private static bool castHitConfirmed;
        /// <summary>
        /// Generation whose main hit was already resolved; it guards against a second resolution of
        /// the same cast.
        /// </summary>
        private static int mainHitGeneration = -1;
        /// <summary>
        /// Tool that started the cast; hits carrying this tool count as coming from the active
        /// skill.
        /// </summary>
        private static ToolItem activeSourceTool;
        private const float DefaultCastTimeout = 5f;

        /// <summary>
        /// Opens a new cast and returns its token, which callers must keep and pass back to the
        /// other methods. Opening bumps the generation, sets the deadline and clears the per-cast
        /// flags before the combat component is bound to the new token.
        /// </summary>
        internal static int BeginSilkSkillCast(string skillName, ToolItem sourceTool = null)
        {
            // Only tools whose name starts with "Weaver_" are committed; an ordinal comparison
            // means the match is case-sensitive.
            if (sourceTool != null && sourceTool.name.StartsWith("Weaver_", System.StringComparison.Ordinal))
            {
                WeaverThreadNeedle.Commit(sourceTool.name);
            }

            // Incrementing before assigning means the first cast gets generation 1, and a stale
            // token can never equal a new one.
            currentGeneration++;
            activeGeneration = currentGeneration;
            // For example, a cast opened at unscaled time 100 stays active up to and including
            // 105.
            castExpiresAt = Time.unscaledTime + DefaultCastTimeout;
            orbSpawnedThisCast = false;
            castHitConfirmed = false;
            activeSourceTool = sourceTool;
            // The combat component gets the new generation so that its later hit confirmations can
            // be matched to this cast.
            if (WeaverCombat.For(HeroController.instance) != null)
            {
                WeaverCombat.For(HeroController.instance).BindWeaverTimeSkill(activeGeneration);
            }
            WeaverCrestPlugin.ModLog.LogInfo($"Weaver silk skill cast token opened for {skillName} (generation={activeGeneration}).");
            return activeGeneration;
        }

        /// <summary>
        /// Requires both an open token and an unexpired deadline, so a cast that is never closed
        /// stops counting after five seconds.
        /// </summary>
        internal static bool HasActiveCast
            => activeGeneration >= 0 && Time.unscaledTime <= castExpiresAt;

        internal static int ActiveGeneration => activeGeneration;

        /// <summary>
        /// Closing only takes effect for the current token. A late call holding an older token is
        /// ignored, so it cannot close a newer cast.
        /// </summary>
        internal static void EndOrCancelSilkSkillCast(int generation)
        {
            if (activeGeneration != generation)
            {
                return;
            }

            activeGeneration = -1;
            castExpiresAt = 0f;
            orbSpawnedThisCast = false;
            activeSourceTool = null;
        }

        /// <summary>
        /// A cast stays current until a newer cast supersedes it or it is closed.
        /// </summary>
        internal static bool IsCurrentGeneration(int generation)
            => generation >= 0 && generation == activeGeneration;

        /// <summary>
        /// Resolves the current cast's main hit at its timing, once: true when the cast has landed
        /// a confirmed hit by then. A superseded cast, or a second call, gets false.
        /// </summary>
        internal static bool ApplyMainHitAtTiming(int generation)
        {
            // Since generations only grow, a new cast never matches the generation recorded for an
            // earlier cast.
            if (!IsCurrentGeneration(generation) || mainHitGeneration == generation)
            {
                return false;
            }

            // The generation is recorded before returning, so a repeat call for the same cast
            // takes the early false branch.
            mainHitGeneration = generation;
            return castHitConfirmed;
        }

        /// <summary>
        /// Closes the current cast once its main hit is resolved; later hits no longer count for it.
        /// </summary>
        internal static void FinishMainCast(int generation, bool hit)
        {
            if (!IsCurrentGeneration(generation))
            {
                return;
            }

            WeaverCrestPlugin.ModLog.LogInfo($"Weaver silk skill main cast finished (generation={generation}, hit={hit}).");
            // Closing here clears the source tool and deadline, so IsHitFromActiveSkill stops
            // matching this cast's hits.
            EndOrCancelSilkSkillCast(generation);
        }

        /// <summary>
        /// Uses reference equality on the tool object, and only while the cast is within its
        /// deadline.
        /// </summary>
        internal static bool IsHitFromActiveSkillTool(ToolItem tool)
            => HasActiveCast && activeSourceTool != null && tool == activeSourceTool;

        /// <summary>
        /// Attributes a hit to the running skill. It first matches the hit's tool directly; when
        /// the cast came from the tool named "Parry", it instead matches the hit source against the
        /// parry damager objects held by the native skill FSM.
        /// </summary>
        internal static bool IsHitFromActiveSkill(HitInstance hit)
        {
            if (IsHitFromActiveSkillTool(hit.RepresentingTool))
            {
                return true;
            }

            // The FSM fallback only applies to a live cast whose source tool is named exactly
            // "Parry", and it needs a hit source and a hero.
            if (!HasActiveCast || activeSourceTool == null || activeSourceTool.name != "Parry"
                || hit.Source == null || HeroController.instance == null)
            {
                return false;
            }

            PlayMakerFSM fsm = WeaverCombat.ResolveNativeSkillFsm(HeroController.instance);
            if (fsm == null)
            {
                return false;
            }

            // These names are looked up as GameObject variables on the FSM. A missing variable or
            // an empty value is skipped rather than failing the lookup.
            string[] damagerNames = { "ParryDash Dmg", "Parry Cross Slash Animator", "Parry Cross Slash Zap Animator" };
            foreach (string name in damagerNames)
            {
                HutongGames.PlayMaker.FsmGameObject variable = fsm.FsmVariables.FindFsmGameObject(name);
                GameObject damager = variable != null ? variable.Value : null;
                // A hit counts when it comes from the damager itself or from any object below it
                // in the hierarchy.
                if (damager != null && (hit.Source == damager || hit.Source.transform.IsChildOf(damager.transform)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Validates the token and deadline, confirms the hit to the cast and the combat component,
        /// then tries to spawn the cast's one healing orb. Returns true only when an orb was
        /// spawned by this call.
        /// </summary>
        internal static bool TryReportSuccessfulEnemyHit(int generation, HealthManager target, Vector3 hitPoint)
        {
            // A negative, superseded or expired token is rejected before any state changes.
            if (generation < 0 || generation != activeGeneration || Time.unscaledTime > castExpiresAt)
            {
                return false;
            }
            // Every accepted hit confirms the cast and notifies combat, even when the orb has
            // already been spawned or is skipped below.
            castHitConfirmed = true;
            if (WeaverCombat.For(HeroController.instance) != null)
            {
                WeaverCombat.For(HeroController.instance).ConfirmWeaverTimeSkillHit(generation, target);
            }
            // A second confirmed hit in the same cast stops here, after the hit itself has been
            // recorded.
            if (orbSpawnedThisCast)
            {
                return false;
            }

            if (!WeaverCombat.IsWeaverEquipped() || target == null)
            {
                return false;
            }

            HeroController hero = HeroController.instance;
            if (hero == null || hero.cState.dead || hero.cState.hazardDeath)
            {
                return false;
            }

            PlayerData data = PlayerData.instance;
            // At full health no orb is spawned and the once-per-cast flag stays clear, so a later
            // hit in the same cast can still spawn one if health has dropped by then.
            if (data == null || data.health >= data.CurrentMaxHealth)
            {
                if (data != null)
                {
                    WeaverCrestPlugin.ModLog.LogInfo(
                        $"Weaver healing orb skipped: already at full health ({data.health}/{data.CurrentMaxHealth}).");
                }
                return false;
            }

            // The flag is set before spawning, so the cast counts as having its orb even if Spawn
            // returns early for a missing hero or missing frames.
            orbSpawnedThisCast = true;
            WeaverCrestPlugin.ModLog.LogInfo(
                $"Weaver healing orb spawned from a confirmed hit on '{target.gameObject.name}' (generation={generation}, health={data.health}/{data.CurrentMaxHealth}).");
            WeaverHealingSilkOrb.Spawn(hitPoint);
            return true;
        }

        /// <summary>
        /// Closes any cast without a token check. currentGeneration keeps counting, so tokens
        /// issued after a reset remain unique.
        /// </summary>
        internal static void Reset()
        {
            activeGeneration = -1;
            castExpiresAt = 0f;
            orbSpawnedThisCast = false;
            activeSourceTool = null;
        }
    }

    /// <summary>
    /// Component for one flying orb. Spawn creates it on a new GameObject, Update drives it through
    /// the launch, pause and homing phases, and Absorb or Retire destroys it.
    /// </summary>
    internal sealed class WeaverHealingSilkOrb : MonoBehaviour
    {
        private const float BaseDiameter = 1.90f;
        private const float VisualScale = 1.12f;
        private const float LaunchDuration = 0.16f;
        private const float LaunchPauseDuration = 0.11f;
        private const float LaunchSpeed = 5.4f;
        private const float MaxSpeed = 22f;
        private const float Acceleration = 32f;
        private const float TurnRate = 12f;
        private const float ArriveDistance = 0.65f;
        private const float Lifetime = 4.5f;
        /// <summary>
        /// Registry of live orbs, used by DestroyAll and HasActiveOrbs. Retire and OnDestroy both
        /// remove entries from it.
        /// </summary>
        private static readonly List<WeaverHealingSilkOrb> Active = new();
        private static AudioClip benchHealClip;
        /// <summary>
        /// Set once a lookup has been attempted, so a failed search is not repeated on every heal.
        /// </summary>
        private static bool benchHealClipResolved;
        private static Sprite screenFlashSprite;
        /// <summary>
        /// Cache of the 21 embedded frames, indexed 0 to 20; a slot stays null until its resource
        /// loads.
        /// </summary>
        private static readonly Sprite[] nativeSilkHeartFrames = new Sprite[21];
        /// <summary>
        /// Index sequences into the 21-frame cache. After the appear sequences finish, the shell
        /// loops over its last five entries and the heart cycles the pulse frames.
        /// </summary>
        private static readonly int[] ShellAppearFrames = { 12, 7, 19, 20, 13, 14, 17, 18 };
        private static readonly int[] HeartAppearFrames = { 9, 10, 11, 15, 16, 0, 1, 6, 2, 3, 4 };
        private static readonly int[] HeartPulseFrames = { 15, 16, 0, 6, 3 };

        /// <summary>
        /// True only while Absorb calls AddHealth, so code running inside that call can tell that
        /// the mask came from an orb.
        /// </summary>
        internal static bool RestoringOrdinaryMask;
        /// <summary>
        /// Marks an orb that refunds one silk instead of healing; it is smaller and launches in a
        /// random upward direction.
        /// </summary>
        private bool silkRefund;

        /// <summary>
        /// Creates a healing orb at the hit point. Nothing is created without a hero or when any of
        /// the 21 frames fails to load.
        /// </summary>
        internal static void Spawn(Vector3 origin)
        {
            HeroController hero = HeroController.instance;
            if (hero == null)
            {
                return;
            }

            Sprite[] nativeFrames = GetEmbeddedNativeSilkHeartFrames();
            if (nativeFrames == null)
            {
                WeaverCrestPlugin.ModLog.LogError(
                    "Weaver healing orb: embedded native Silk Heart sprite is missing; refusing to create a substitute visual.");
                return;
            }
            GameObject go = new("Weaver Healing Silk Orb");
            go.transform.position = origin;

            WeaverHealingSilkOrb orb = go.AddComponent<WeaverHealingSilkOrb>();
            orb.Initialise(nativeFrames, hero);
            Active.Add(orb);
        }

        /// <summary>
        /// Same as Spawn, but the orb is flagged as a refund orb before initialisation.
        /// </summary>
        internal static void SpawnSilkRefund(Vector3 origin)
        {
            HeroController hero = HeroController.instance;
            Sprite[] nativeFrames = GetEmbeddedNativeSilkHeartFrames();
            if (hero == null || nativeFrames == null)
            {
                return;
            }

            GameObject go = new("Weaver Silk Refund Orb");
            go.transform.position = origin;

            WeaverHealingSilkOrb orb = go.AddComponent<WeaverHealingSilkOrb>();
            // This must be set before Initialise, which reads the flag to choose the launch
            // direction and the scale.
            orb.silkRefund = true;
            orb.Initialise(nativeFrames, hero);
            Active.Add(orb);
        }

        /// <summary>
        /// Walks the list backwards and destroys every orb object. Unity destroys objects at the
        /// end of the frame, so the list is cleared here directly rather than left to OnDestroy.
        /// </summary>
        internal static void DestroyAll(string reason)
        {
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                WeaverHealingSilkOrb orb = Active[i];
                if (orb != null && orb.gameObject != null)
                {
                    Destroy(orb.gameObject);
                }
            }
            Active.Clear();
        }

        internal static bool HasActiveOrbs => Active.Count > 0;

        /// <summary>
        /// Current homing velocity. It starts at the launch speed along launchDirection and is only
        /// steered in the homing phase.
        /// </summary>
        private UnityEngine.Vector2 velocity;
        private UnityEngine.Vector2 launchDirection;
        private float bornAt;
        private float nextAfterimageAt;
        /// <summary>
        /// Fading copies of the heart. They are separate root objects not parented to the orb, so
        /// OnDestroy has to remove them explicitly.
        /// </summary>
        private readonly List<SilkHeartAfterimage> afterimages = new();
        /// <summary>
        /// Set on arrival so that Update does nothing more while destruction is pending.
        /// </summary>
        private bool absorbed;
        private SpriteRenderer body;
        private SpriteRenderer shell;
        private Sprite[] nativeFrames;
        private GameObject visualObject;
        /// <summary>
        /// Scale fitted to the target diameter, reused by afterimages so they match the orb's size;
        /// it stays zero if the frame has no width.
        /// </summary>
        private Vector3 baseVisualScale;

        /// <summary>
        /// Chooses the launch direction, then builds a child visual with two sprite layers, heart
        /// and shell, scaled to a fixed world diameter.
        /// </summary>
        private void Initialise(Sprite[] nativeFrames, HeroController hero)
        {
            this.nativeFrames = nativeFrames;
            bornAt = Time.unscaledTime;
            Vector2 toCenter = (Vector2)hero.transform.position - (Vector2)transform.position;
            // Falls back to straight up when the orb spawns on top of the hero, where normalizing
            // the offset would be meaningless.
            Vector2 desiredDirection = toCenter.sqrMagnitude > 0.0001f ? toCenter.normalized : Vector2.up;
            Vector2 normal = new(-desiredDirection.y, desiredDirection.x);
            Vector2 jitteredDirection = normal * Random.Range(-0.18f, 0.18f);
            // The orb first flies away from the hero, tilted sideways by up to 0.18 along the
            // perpendicular, and then turns back in the homing phase.
            launchDirection = (-desiredDirection + jitteredDirection).normalized;
            if (silkRefund)
            {
                // A zero vector from insideUnitCircle normalizes to zero, and the guard below
                // replaces it. Adding 0.6 of up before normalizing biases refund orbs upward.
                launchDirection = Random.insideUnitCircle.normalized;
                if (launchDirection.sqrMagnitude < 0.0001f)
                {
                    launchDirection = Vector2.up;
                }
                launchDirection = (launchDirection + Vector2.up * 0.6f).normalized;
            }
            velocity = launchDirection * LaunchSpeed;
            // The first afterimage appears 0.045 s after birth, and later ones every 0.055 s.
            nextAfterimageAt = bornAt + 0.045f;

            float visualDiameter = BaseDiameter * VisualScale;
            // Healing orbs are 1.90 × 1.12 = 2.128 world units across; refund orbs are 0.42 of
            // that, about 0.894.
            float refundScale = silkRefund ? 0.42f : 1f;
            visualObject = new GameObject("Native Silk Heart");
            visualObject.transform.SetParent(transform, false);
            GameObject bodyObject = new("Heart");
            bodyObject.transform.SetParent(visualObject.transform, false);
            body = bodyObject.AddComponent<SpriteRenderer>();
            body.sprite = nativeFrames[HeartAppearFrames[0]];
            body.color = Color.white;
            CopyHeroSorting(body, hero, 12);
            // Scale is target diameter over sprite width. For example, a 128-pixel frame at 64
            // pixels per unit is 2 units wide, giving a scale of 2.128 / 2 = 1.064.
            float nativeDiameter = nativeFrames[HeartAppearFrames[0]].bounds.size.x;
            if (nativeDiameter > 0.0001f)
            {
                float scale = visualDiameter * refundScale / nativeDiameter;
                baseVisualScale = new Vector3(scale, scale, 1f);
                visualObject.transform.localScale = baseVisualScale;
            }

            GameObject shellObject = new("Native Silk Heart Shell");
            shellObject.transform.SetParent(visualObject.transform, false);
            shell = shellObject.AddComponent<SpriteRenderer>();
            shell.sprite = nativeFrames[ShellAppearFrames[0]];
            shell.color = Color.white;
            // The shell sorts one order above the heart, and both sort relative to the hero's
            // renderer.
            CopyHeroSorting(shell, hero, 13);
        }

        /// <summary>
        /// Skips quietly when either argument is null and otherwise takes sorting from the hero's
        /// resolved renderer plus the offset.
        /// </summary>
        private static void CopyHeroSorting(Renderer renderer, HeroController hero, int orderOffset)
        {
            if (renderer == null || hero == null)
            {
                return;
            }
            WeaverCombat.ApplyHeroEffectSorting(renderer,
                WeaverCombat.ResolveHeroRenderer(hero), orderOffset);
        }

        /// <summary>
        /// Age and lifetime use unscaled time while movement uses scaled deltaTime. The orb retires
        /// without effect if the hero dies, Weaver is unequipped or 4.5 s pass.
        /// </summary>
        private void Update()
        {
            HeroController hero = HeroController.instance;
            if (absorbed)
            {
                return;
            }
            if (hero == null || hero.cState.dead || hero.cState.hazardDeath
                || !WeaverCombat.IsWeaverEquipped() || Time.unscaledTime - bornAt > Lifetime)
            {
                Retire();
                return;
            }

            float dt = Time.deltaTime;
            Vector2 position = transform.position;
            float age = Time.unscaledTime - bornAt;

            // During the first 0.16 s the orb moves straight along launchDirection at 5.4 units
            // per second.
            if (age < LaunchDuration)
            {
                transform.position = position + launchDirection * LaunchSpeed * dt;
                AnimateNativeSilkHeart(age);
                UpdateAfterimages(hero, age);
                return;
            }

            // For the next 0.11 s it holds still but keeps animating and leaving afterimages.
            if (age < LaunchDuration + LaunchPauseDuration)
            {
                AnimateNativeSilkHeart(age);
                UpdateAfterimages(hero, age);
                return;
            }

            // Homing tracks the hero's current position each frame, so the orb follows a moving
            // hero.
            Vector2 targetPosition = hero.transform.position;
            Vector2 toTarget = targetPosition - position;
            float distance = toTarget.magnitude;
            // Arrival within 0.65 units triggers the heal or refund.
            if (distance <= ArriveDistance)
            {
                Absorb(hero);
                return;
            }

            Vector2 direction = toTarget / Mathf.Max(distance, 0.0001f);
            // Speed starts from the launch speed and grows by 32 per second, capped at 22. At 60
            // fps it rises from 5.4 to about 5.93 in one frame and reaches the cap after about
            // 0.52 s.
            float speed = Mathf.Min(velocity.magnitude + Acceleration * dt, MaxSpeed);
            // The heading blends toward the hero by TurnRate × dt, which is 0.2 per frame at 60
            // fps, clamped so a long frame snaps straight at the hero.
            Vector2 desired = Vector2.Lerp(velocity.normalized, direction, Mathf.Clamp01(TurnRate * dt));
            // Opposite headings can blend to nearly zero; pointing straight at the hero avoids
            // normalizing a zero vector.
            if (desired.sqrMagnitude < 0.0001f)
            {
                desired = direction;
            }
            velocity = desired.normalized * speed;
            transform.position = position + velocity * dt;
            AnimateNativeSilkHeart(age);
            UpdateAfterimages(hero, age);
        }

        private void Absorb(HeroController hero)
        {
            // Set first so that no further Update work runs before the destroy takes effect.
            absorbed = true;
            if (silkRefund)
            {
                // Refund orbs add one silk and retire with no sound or flash.
                hero.AddSilk(1, true);
                Retire();
                return;
            }

            PlayerData data = PlayerData.instance;
            // The health check is repeated on arrival because health may have changed in flight.
            // At full health the visual and sound effects still play.
            if (data != null && data.health < data.CurrentMaxHealth)
            {
                // try/finally guarantees the flag is cleared even if AddHealth throws.
                RestoringOrdinaryMask = true;
                try
                {
                    hero.AddHealth(1);
                }
                finally
                {
                    RestoringOrdinaryMask = false;
                }
            }

            WeaverSilkHealBloomEffect.Spawn(hero.transform.position, hero);
            PlayBenchHealSound(hero.transform.position);
            SpawnGentleScreenFlash();

            // The renderers are hidden at once because Destroy only takes effect at the end of the
            // frame.
            if (body != null)
            {
                body.enabled = false;
            }
            if (shell != null)
            {
                shell.enabled = false;
            }
            Retire();
        }

        /// <summary>
        /// Unregisters and destroys; it is also reached when the orb expires, without any effect.
        /// </summary>
        private void Retire()
        {
            Active.Remove(this);
            if (gameObject != null)
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Runs for every destruction path, including DestroyAll and scene unloads, so the list
        /// entry and the separately rooted afterimages are always removed.
        /// </summary>
        private void OnDestroy()
        {
            Active.Remove(this);
            for (int i = 0; i < afterimages.Count; i++)
            {
                if (afterimages[i] != null && afterimages[i].root != null)
                {
                    Destroy(afterimages[i].root);
                }
            }
            afterimages.Clear();
        }

        /// <summary>
        /// Spawns a snapshot of the current heart and shell sprites on a timer, then fades each
        /// snapshot linearly and removes it after 0.24 s.
        /// </summary>
        private void UpdateAfterimages(HeroController hero, float elapsed)
        {
            float now = Time.unscaledTime;
            // Snapshots need both layers; if either renderer is gone no new afterimage is made,
            // but existing ones still fade.
            if (now >= nextAfterimageAt && body != null && shell != null)
            {
                GameObject root = new("Silk Heart Afterimage");
                root.transform.position = transform.position;
                root.transform.localScale = baseVisualScale;
                SilkHeartAfterimage image = new()
                {
                    root = root,
                    bornAt = now,
                    heart = CreateAfterimageLayer(root.transform, body.sprite, hero, 6),
                    shell = CreateAfterimageLayer(root.transform, shell.sprite, hero, 7)
                };
                afterimages.Add(image);
                // Spacing is measured from when the last snapshot was actually made, not from a
                // fixed schedule.
                nextAfterimageAt = now + 0.055f;
            }

            for (int i = afterimages.Count - 1; i >= 0; i--)
            {
                SilkHeartAfterimage image = afterimages[i];
                float age = now - image.bornAt;
                // A root destroyed elsewhere is also dropped here, so the loop never touches
                // renderers on a destroyed object.
                if (age >= 0.24f || image.root == null)
                {
                    if (image.root != null)
                    {
                        Destroy(image.root);
                    }
                    afterimages.RemoveAt(i);
                    continue;
                }
                // Opacity falls from 0.24 to 0; for example, at age 0.12 it is 0.24 × 0.5 = 0.12.
                float opacity = 0.24f * (1f - age / 0.24f);
                image.heart.color = new Color(1f, 1f, 1f, opacity);
                image.shell.color = new Color(1f, 1f, 1f, opacity);
            }
        }

        /// <summary>
        /// Builds one translucent layer under the snapshot root, sorted relative to the hero so
        /// afterimages draw below the live orb's offsets of 12 and 13.
        /// </summary>
        private static SpriteRenderer CreateAfterimageLayer(
            Transform parent, Sprite sprite, HeroController hero, int sortingOffset)
        {
            GameObject layer = new("Native Silk Heart Residual");
            layer.transform.SetParent(parent, false);
            SpriteRenderer renderer = layer.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.color = new Color(1f, 1f, 1f, 0.24f);
            CopyHeroSorting(renderer, hero, sortingOffset);
            return renderer;
        }

        /// <summary>
        /// Picks heart and shell frames from elapsed time. The constant 12 also serves as the frame
        /// rate here, so frames advance 12 times per second.
        /// </summary>
        private void AnimateNativeSilkHeart(float elapsed)
        {
            if (body == null || shell == null)
            {
                return;
            }
            if (nativeFrames == null)
            {
                return;
            }

            int shellValue = Mathf.FloorToInt(elapsed * TurnRate);
            // Past the eight appear frames the shell loops over entries 3 to 7. For example,
            // elapsed 1.0 gives value 12, index 3 + 9 % 5 = 7, which is frame 18.
            int shellClipFrame = shellValue < ShellAppearFrames.Length
                ? ShellAppearFrames[shellValue]
                : ShellAppearFrames[3 + (shellValue - 3) % (ShellAppearFrames.Length - 3)];
            int heartValue = Mathf.FloorToInt(elapsed * TurnRate);
            int heartClipFrame;
            if (heartValue < HeartAppearFrames.Length)
            {
                heartClipFrame = HeartAppearFrames[heartValue];
            }
            else
            {
                // The heart pulses at 30 frames per second once its 11 appear frames end at 11/12
                // ≈ 0.917 s. For example, elapsed 1.0 gives pulse 2, which is frame 0.
                int pulse = Mathf.FloorToInt((elapsed - HeartAppearFrames.Length / TurnRate) * 30f);
                heartClipFrame = HeartPulseFrames[pulse % HeartPulseFrames.Length];
            }
            shell.sprite = nativeFrames[shellClipFrame];
            body.sprite = nativeFrames[heartClipFrame];
        }

        /// <summary>
        /// Loads any uncached frame from embedded resources named frame_00 to frame_20. On the
        /// first failure it returns null but keeps the frames already loaded, so a later call
        /// retries only the missing ones.
        /// </summary>
        private static Sprite[] GetEmbeddedNativeSilkHeartFrames()
        {
            for (int i = 0; i < nativeSilkHeartFrames.Length; i++)
            {
                if (nativeSilkHeartFrames[i] == null)
                {
                    string resourceName = "WeaverCrest.Assets.Effects.SilkHeart.NativeFrames.frame_" + i.ToString("D2") + ".png";
                    Sprite loaded = LoadEmbeddedNativeSilkHeartFrame(resourceName);
                    if (loaded == null)
                    {
                        return null;
                    }
                    nativeSilkHeartFrames[i] = loaded;
                }
            }
            return nativeSilkHeartFrames;
        }

        /// <summary>
        /// Reads the embedded PNG into a new texture and wraps it in a centred sprite at 64 pixels
        /// per unit. It returns null if the resource is absent or the image fails to decode.
        /// </summary>
        private static Sprite LoadEmbeddedNativeSilkHeartFrame(string resourceName)
        {
            System.Reflection.Assembly assembly = typeof(WeaverCombat).Assembly;
            using System.IO.Stream stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                return null;
            }
            byte[] data = new byte[stream.Length];
            stream.Read(data, 0, data.Length);
            // The 2×2 size is only initial; LoadImage resizes the texture to the decoded image.
            // HideAndDontSave keeps the texture out of scene saving and unloading.
            Texture2D texture = new(2, 2, TextureFormat.ARGB32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            if (!ImageConversion.LoadImage(texture, data))
            {
                Destroy(texture);
                return null;
            }
            texture.wrapMode = TextureWrapMode.Clamp;
            Sprite sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                64f);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        /// <summary>
        /// Plays the bench heal clip once at the hero's position, with fixed pitch and volume 0.68,
        /// and stays silent if no clip was found.
        /// </summary>
        private static void PlayBenchHealSound(Vector3 position)
        {
            AudioClip clip = ResolveBenchHealClip();
            if (clip == null)
            {
                return;
            }

            AudioEvent audioEvent = AudioEvent.Default;
            audioEvent.Clip = clip;
            audioEvent.PitchMin = 1f;
            audioEvent.PitchMax = 1f;
            audioEvent.Volume = 0.68f;
            audioEvent.SpawnAndPlayOneShot(position);
        }

        /// <summary>
        /// Loads frames and looks up the clip ahead of the first heal. If the clip is not found,
        /// the resolved flag is cleared again so the next heal retries the lookup.
        /// </summary>
        internal static void PrewarmAssets()
        {
            GetEmbeddedNativeSilkHeartFrames();
            if (benchHealClip == null && !benchHealClipResolved)
            {
                ResolveBenchHealClip();
                if (benchHealClip == null)
                {
                    benchHealClipResolved = false;
                }
            }
        }

        /// <summary>
        /// Finds the clip by name, first among clips already in memory and then inside the bench
        /// SFX bundle under streaming assets. After the first attempt the result is cached, found
        /// or not.
        /// </summary>
        private static AudioClip ResolveBenchHealClip()
        {
            if (benchHealClip != null || benchHealClipResolved)
            {
                return benchHealClip;
            }
            // Marked before searching, so a failure or exception below is not retried on each
            // heal.
            benchHealClipResolved = true;

            AudioClip[] loadedClips = Resources.FindObjectsOfTypeAll<AudioClip>();
            for (int i = 0; i < loadedClips.Length; i++)
            {
                if (loadedClips[i] != null
                    && string.Equals(loadedClips[i].name, "Eva_Bench_Heal_01", System.StringComparison.OrdinalIgnoreCase))
                {
                    benchHealClip = loadedClips[i];
                    return benchHealClip;
                }
            }
            // The path is fixed to the StandaloneWindows64 folder under streaming assets.
            string benchBundle = System.IO.Path.Combine(
                Application.streamingAssetsPath, "aa", "StandaloneWindows64", "sfxstatic_assets_bench.bundle");
            AssetBundle bundle = null;
            try
            {
                bundle = AssetBundle.LoadFromFile(benchBundle);
                if (bundle == null)
                {
                    WeaverCrestPlugin.ModLog.LogWarning("Weaver healing orb: native bench SFX bundle could not be opened.");
                    return null;
                }
                string[] assetNames = bundle.GetAllAssetNames();
                for (int i = 0; i < assetNames.Length; i++)
                {
                    if (System.IO.Path.GetFileNameWithoutExtension(assetNames[i])
                        .Equals("Eva_Bench_Heal_01", System.StringComparison.OrdinalIgnoreCase))
                    {
                        benchHealClip = bundle.LoadAsset<AudioClip>(assetNames[i]);
                        break;
                    }
                }
            }
            catch (System.Exception exception)
            {
                WeaverCrestPlugin.ModLog.LogWarning("Weaver healing orb: native bench SFX lookup failed: " + exception.Message);
            }
            finally
            {
                if (bundle != null)
                {
                    // Unload(false) releases the bundle but keeps the loaded clip usable; it runs
                    // on every exit path, including the early return.
                    bundle.Unload(false);
                }
            }
            return benchHealClip;
        }

        /// <summary>
        /// Covers the camera view with a white quad that fades out over 0.16 s. The 1×1 sprite is
        /// built once at one pixel per unit, so scale equals size in world units.
        /// </summary>
        private static void SpawnGentleScreenFlash()
        {
            Camera camera = Camera.main;
            if (camera == null)
            {
                return;
            }
            if (screenFlashSprite == null)
            {
                Texture2D texture = new(1, 1, TextureFormat.ARGB32, false)
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                texture.SetPixel(0, 0, Color.white);
                texture.Apply(false, true);
                screenFlashSprite = Sprite.Create(
                    texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 1f);
                screenFlashSprite.hideFlags = HideFlags.HideAndDontSave;
            }

            GameObject flash = new("Weaver Healing Gentle Screen Flash");
            flash.transform.SetParent(camera.transform, false);
            // As a child of the camera it follows the view and sits just past the near clip plane.
            flash.transform.localPosition = new Vector3(0f, 0f, camera.nearClipPlane + 0.02f);
            // An orthographic view height is twice orthographicSize, and a perspective camera uses
            // a fixed 20. For example, size 8.5 and aspect 16/9 give a scale of about 31.2 × 18,
            // including the one-unit margin.
            float vertical = camera.orthographic ? camera.orthographicSize * 2f : 20f;
            flash.transform.localScale = new Vector3(vertical * camera.aspect + 1f, vertical + 1f, 1f);

            SpriteRenderer renderer = flash.AddComponent<SpriteRenderer>();
            renderer.sprite = screenFlashSprite;
            renderer.color = new Color(1f, 1f, 1f, LaunchDuration);
            // The last entry in SortingLayer.layers is the topmost layer, and order 32000 places
            // the flash above other content there.
            SortingLayer[] layers = SortingLayer.layers;
            if (layers != null && layers.Length > 0)
            {
                renderer.sortingLayerID = layers[layers.Length - 1].id;
            }
            renderer.sortingOrder = 32000;

            GentleScreenFlash component = flash.AddComponent<GentleScreenFlash>();
            component.renderer = renderer;
        }

        /// <summary>
        /// Record for one afterimage: its root object, its two layers and its birth time.
        /// </summary>
        private sealed class SilkHeartAfterimage
        {
            internal GameObject root;
            internal SpriteRenderer heart;
            internal SpriteRenderer shell;
            internal float bornAt;
        }

        /// <summary>
        /// Fades the flash quadratically from alpha 0.16 and destroys it after 0.16 s of unscaled
        /// time.
        /// </summary>
        private sealed class GentleScreenFlash : MonoBehaviour
        {
            internal SpriteRenderer renderer;
            private float bornAt;
            private void Awake()
            {
                bornAt = Time.unscaledTime;
            }
            private void Update()
            {
                float age = Time.unscaledTime - bornAt;
                if (age >= LaunchDuration)
                {
                    Destroy(gameObject);
                    return;
                }
                if (renderer != null)
                {
                    float remaining = 1f - age / LaunchDuration;
                    // For example, at age 0.08 the remaining fraction is 0.5, giving alpha 0.16 ×
                    // 0.25 = 0.04.
                    renderer.color = new Color(1f, 1f, 1f, LaunchDuration * remaining * remaining);
                }
            }
        }
    }

    /// <summary>
    /// Plain data holder grouping a polygon collider, two arrays of point paths and a move id; it
    /// has no behaviour of its own.
    /// </summary>
    internal sealed class WeaverHitboxSnapshot
    {
        internal PolygonCollider2D Collider;
        internal UnityEngine.Vector2[][] Paths;
        internal UnityEngine.Vector2[][] AnimatedFramePaths;
        internal string MoveId;
    }
}

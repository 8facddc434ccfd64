/*
 * Keeps a recruited enemy visible and close to Hornet, and logs why its body is or isn't drawn.
 * LateUpdate is the per-frame entry point. It skips dead, inactive or leaving recruits, releases a
 * warp that has run too long, schedules a state snapshot after each scene change and checks
 * whether the recruit should be recalled. It then undoes anything that hides the captured body.
 * RecallWhenOffScreen starts a warp, and WarpToHeroRoutine plays it out; the warping flag is
 * shared with LateUpdate, which pauses repairs while it is set. The rest re-points walker targets
 * at the proxy after native Start, re-enables staged FSMs, picks standby wake events, and holds
 * the static registries and reflection handles shared by all recruits.
 */
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverNeedolinCharm : MonoBehaviour
    {
        /// <summary>
        /// Field overrides, one MemberReplacement each, keeping the target, the field and its value
        /// before the override. RefreshTargetsAfterNativeStart adds to it through
        /// RecordReplacement.
        /// </summary>
        private readonly List<MemberReplacement> replacements = new List<MemberReplacement>();
        /// <summary>
        /// FSMs whose scripted damage is held off. ActivateStagedFsms skips any FSM in this list,
        /// so a suppressed FSM stays disabled even when it was staged as enabled.
        /// </summary>
        private readonly List<PlayMakerFSM> suppressedScriptedDamageFsms = new List<PlayMakerFSM>();
        private readonly List<HealthManager> enemySnapshot = new List<HealthManager>();
        private readonly HashSet<AlertRange> auditedRanges = new HashSet<AlertRange>();
        private readonly Dictionary<int, float> nextAllowedOutgoingHits = new Dictionary<int, float>();
        /// <summary>
        /// Walker arrays start empty rather than null, so loops such as the one in
        /// RefreshTargetsAfterNativeStart can index them without a null check.
        /// </summary>
        private Walker[] walkers = new Walker[0];
        private WalkerV2[] walkersV2 = new WalkerV2[0];
        private readonly HashSet<PlayMakerFSM> lateBoundFsms = new HashSet<PlayMakerFSM>();
        private readonly Dictionary<int, float> ignoredTargetsUntil = new Dictionary<int, float>();
        /// <summary>
        /// A value of -1 marks that no "far from hero" timer is running.
        /// </summary>
        private float farFromHeroSince = -1f;
        private readonly List<FsmRestartState> transferFsmState = new List<FsmRestartState>();

        private float lostTargetAt = -100f;
        private float busySince = -1f;
        /// <summary>
        /// A value of -1 means no body layer is recorded, and LateUpdate then skips the layer
        /// repair.
        /// </summary>
        private int bodyLayer = -1;
        /// <summary>
        /// When the recruit first left the camera view, or -1 while it is in view or the timer is
        /// reset. RecallWhenOffScreen reads and writes it.
        /// </summary>
        private float offScreenSince = -1f;

        /// <summary>
        /// A summoned recruit must never hide its own visual; a hidden body is forced
        /// visible again here.
        /// </summary>
        private void LateUpdate()
        {
            // Nothing is repaired for a recruit that is abandoning, transferring, dead or
            // inactive. This guard comes before the warp watchdog, so a stuck warping flag is only
            // released while the recruit is otherwise live.
            if (abandoning || transferring || health == null || actorRoot == null || health.GetIsDead() || !actorRoot.activeInHierarchy)
            {
                return;
            }

            // Unscaled time keeps the watchdog, snapshot and recall delays running in real seconds
            // when the game's time scale is changed.
            float now = Time.unscaledTime;
            // Watchdog: a warp started at 10.0 and still flagged at 13.2 is released, so repairs
            // resume even if the coroutine never reached its finally block.
            if (warping && now - warpStartedAt > 3f)
            {
                warping = false;
                WeaverCrestPlugin.ModLog.LogWarning("Needolin recruit '" + actorRoot.name + "' warp never finished; released.");
            }
            if (warping)
            {
                // This component owns the whole actor root while playing a short,
                // purely visual travel effect. Its lifecycle is bounded by the
                // coroutine and watchdog above.
                return;
            }

            string scene = actorRoot.scene.name;
            // Entering a new scene schedules one snapshot two seconds later. For example, a
            // recruit arriving at 5.0 is logged at 7.0, and snapshotDueAt then drops to 0, meaning
            // nothing is pending.
            if (scene != snapshotScene)
            {
                snapshotScene = scene;
                snapshotDueAt = now + 2f;
            }
            else if (snapshotDueAt > 0f && now >= snapshotDueAt)
            {
                snapshotDueAt = 0f;
                LogStateSnapshot();
            }

            // Recall runs before the body checks, so a recruit whose body renderer is missing can
            // still be warped back.
            RecallWhenOffScreen(now);

            // The body is looked up lazily and retried each frame until bodyCaptured is set.
            if (!bodyCaptured)
            {
                CaptureBody();
            }

            // A body hidden by the warp helper is left alone; forcing it visible here would undo
            // the warp's own hiding.
            if (bodyRenderer == null || WeaverRecruitWarp.HiddenActor.IsHiddenByWarp(bodyRenderer))
            {
                return;
            }

            // Several repairs can apply in one frame, but this keeps only the name of the last
            // one, and that is what gets logged.
            string repaired = null;
            if (!bodyRenderer.gameObject.activeSelf)
            {
                bodyRenderer.gameObject.SetActive(true);
                repaired = "object";
            }
            if (!bodyRenderer.enabled)
            {
                bodyRenderer.enabled = true;
                repaired = "renderer";
            }
            if (bodyRenderer.forceRenderingOff)
            {
                bodyRenderer.forceRenderingOff = false;
                repaired = "forceRenderingOff";
            }

            Camera camera = Camera.main;
            // The layer is restored only when the body's current layer is culled by the main
            // camera and the recorded layer is drawn. For example, with the mask bit for layer 8
            // clear and the bit for recorded layer 9 set, the body moves to layer 9.
            if (camera != null && bodyLayer >= 0
                && (camera.cullingMask & (1 << bodyRenderer.gameObject.layer)) == 0
                && (camera.cullingMask & (1 << bodyLayer)) != 0)
            {
                bodyRenderer.gameObject.layer = bodyLayer;
                repaired = "layer";
            }

            if (bodySprite != null)
            {
                Color colour = bodySprite.color;
                // Alpha below 0.95 counts as faded and is set fully opaque; values between 0.95
                // and 1 are left unchanged.
                if (colour.a < 0.95f)
                {
                    colour.a = 1f;
                    bodySprite.color = colour;
                    repaired = "alpha";
                }

                MeshFilter filter = bodyRenderer.GetComponent<MeshFilter>();
                // A missing mesh or one with no vertices means the sprite has no geometry to draw,
                // so ForceBuild rebuilds it from the sprite's data.
                if (filter != null && (filter.sharedMesh == null || filter.sharedMesh.vertexCount == 0))
                {
                    bodySprite.ForceBuild();
                    repaired = "mesh";
                }
            }

            // If the recruit's depth is still the old encounter coordinate, it is
            // behind a visible Hornet and therefore looks as though its body disappeared.
            HeroController hero = HeroController.instance;
            if (hero != null)
            {
                Vector3 position = actorRoot.transform.position;
                float targetDepth = hero.transform.position.z;
                // A half-unit tolerance applies. For example, a recruit at z 3.0 beside a hero at
                // z 0.0 is moved to z 0.0, while one at z 0.3 is left where it is.
                if (Mathf.Abs(position.z - targetDepth) > 0.5f)
                {
                    position.z = targetDepth;
                    actorRoot.transform.position = position;
                    repaired = "depth";
                }
            }

            // Only the first repair of this component is ever logged, because loggedBodyRepair is
            // set and not cleared here. This keeps a repair that repeats every frame from flooding
            // the log.
            if (repaired != null && !loggedBodyRepair)
            {
                loggedBodyRepair = true;
                WeaverCrestPlugin.ModLog.LogInfo("Needolin recruit '" + actorRoot.name + "' body was hidden (" + repaired + "); forced visible. state="
                    + (behaviour != null ? behaviour.FsmName + "/" + behaviour.ActiveStateName : "<none>"));
            }
        }

        /// <summary>Warps the recruit back to Hornet after it has stayed off screen outside combat.</summary>
        private void RecallWhenOffScreen(float now)
        {
            Camera camera = Camera.main;
            // The && binds tighter than ||, so the timer resets when there is no camera, when the
            // enemy is a fixed surface enemy, or when it has a combat target that is still alive.
            if (camera == null || fixedSurfaceEnemy || combatTarget != null && !combatTarget.GetIsDead())
            {
                offScreenSince = -1f;
                return;
            }

            Vector3 viewport = camera.WorldToViewportPoint(actorRoot.transform.position);
            // A 5% margin past each edge still counts as inside (x = 1.03 passes), and z > 0 rules
            // out points behind the camera.
            bool inside = viewport.z > 0f && viewport.x > -0.05f && viewport.x < 1.05f && viewport.y > -0.05f && viewport.y < 1.05f;
            if (inside)
            {
                offScreenSince = -1f;
                return;
            }

            // The first off-screen frame only starts the timer. The recruit must stay out of view
            // for two seconds in a row: leaving at 20.0 triggers a recall at 22.0, unless it comes
            // back into view first.
            if (offScreenSince < 0f)
            {
                offScreenSince = now;
                return;
            }

            if (now - offScreenSince >= 2f)
            {
                offScreenSince = -1f;
                // The timer is cleared before the warp request, so the next off-screen stretch
                // starts counting from zero.
                BeginWarpToHero(0, "off screen at viewport " + viewport.ToString("F2"));
            }
        }

        /// <summary>
        /// Logs one line of recruit state plus a rendering description. The viewport is reported as
        /// zero when there is no main camera.
        /// </summary>
        private void LogStateSnapshot()
        {
            Camera camera = Camera.main;
            HeroController hero = HeroController.instance;
            Vector3 viewport = camera != null ? camera.WorldToViewportPoint(actorRoot.transform.position) : Vector3.zero;
            WeaverCrestPlugin.ModLog.LogInfo("Recruit snapshot in '" + actorRoot.scene.name
                + "': '" + actorRoot.name
                + "' hero=" + (hero != null ? hero.transform.position.ToString("F2") : "?")
                + " viewport=" + viewport.ToString("F2")
                + " active=" + IsActiveRecruit
                + " enabled=" + enabled
                + " warping=" + warping
                + " target=" + (combatTarget != null ? combatTarget.gameObject.name : "<none>")
                + " state=" + (behaviour != null ? behaviour.FsmName + "/" + behaviour.ActiveStateName : "<none>")
                + "\n  " + (camera != null ? DescribeRendering(actorRoot, camera) : "<no camera>"));
        }

        private void AuditVisibility(float now)
        {
            // At most four warnings per component, checked at most every three seconds. The next
            // check time advances even when no camera exists.
            if (visibilityAudits >= 4 || now < nextVisibilityAudit) return;
            nextVisibilityAudit = now + 3f;
            Camera camera = Camera.main;
            if (camera == null) return;

            Vector3 viewport = camera.WorldToViewportPoint(actorRoot.transform.position);
            // This uses a 5% inner margin, stricter than the recall test, so only recruits clearly
            // on screen can raise a warning.
            bool inView = viewport.z > 0f && viewport.x > 0.05f && viewport.x < 0.95f && viewport.y > 0.05f && viewport.y < 0.95f;
            Renderer[] allRenderers = actorRoot.GetComponentsInChildren<Renderer>(true);
            bool anyDrawn = false;
            for (int i = 0; i < allRenderers.Length; i++)
            {
                // Particle renderers are ignored, so visible particles alone don't count as the
                // body being drawn.
                if (allRenderers[i] != null && allRenderers[i].isVisible && !(allRenderers[i] is ParticleSystemRenderer))
                {
                    anyDrawn = true;
                }
            }
            // A warning is raised only when the recruit is in view and none of its renderers is
            // drawn.
            if (!inView || anyDrawn) return;

            visibilityAudits++;
            WeaverCrestPlugin.ModLog.LogWarning("Recruit visibility audit #" + visibilityAudits + ": '" + actorRoot.name
                + "' is inside the camera view but not drawn. viewport=" + viewport.ToString("F2")
                + ", camera=" + camera.name + " pos=" + camera.transform.position.ToString("F2")
                + " cullingMask=0x" + camera.cullingMask.ToString("X")
                + ", state=" + (behaviour != null ? behaviour.FsmName + "/" + behaviour.ActiveStateName : "<none>")
                + "\n  RECRUIT " + DescribeRendering(actorRoot, camera)
                + "\n  NATIVE  " + DescribeNearestDrawnEnemy(camera));
        }

        /// <summary>
        /// Finds the nearest drawn enemy that isn't charmed and isn't this recruit, so the warning
        /// can contrast the recruit with a native enemy. Only a renderer on the enemy's own root
        /// object is checked, and the distance is 2D, ignoring depth.
        /// </summary>
        private string DescribeNearestDrawnEnemy(Camera camera)
        {
            HealthManager best = null;
            float bestDistance = float.MaxValue;
            foreach (HealthManager candidate in HealthManager.EnumerateActiveEnemies())
            {
                if (candidate == null || candidate == health || IsCharmed(candidate)) continue;
                Renderer renderer = candidate.GetComponent<Renderer>();
                if (renderer == null || !renderer.isVisible) continue;
                float distance = Vector2.Distance(candidate.transform.position, actorRoot.transform.position);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }
            return best != null ? DescribeRendering(best.gameObject, camera) : "<no drawn enemy>";
        }

        /// <summary>
        /// Describes the root object, then its first four renderers in array order. Null and
        /// particle renderers are skipped but still use up one of the four slots. The inMask value
        /// tests only the root object's layer.
        /// </summary>
        private static string DescribeRendering(GameObject root, Camera camera)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append('\'').Append(root.name).Append("' scene=").Append(root.scene.name)
                .Append(" pos=").Append(root.transform.position.ToString("F3"))
                .Append(" lossyScale=").Append(root.transform.lossyScale.ToString("F2"))
                .Append(" layer=").Append(LayerMask.LayerToName(root.layer))
                .Append(" inMask=").Append((camera.cullingMask & (1 << root.layer)) != 0);

            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length && i < 4; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || renderer is ParticleSystemRenderer) continue;

                Material shared = renderer.sharedMaterial;
                builder.Append("\n    [").Append(renderer.GetType().Name).Append(" '").Append(renderer.name).Append("' go=")
                    .Append(renderer.gameObject.activeInHierarchy).Append(" enabled=").Append(renderer.enabled)
                    .Append(" forceOff=").Append(renderer.forceRenderingOff).Append(" isVisible=").Append(renderer.isVisible)
                    .Append(" layer=").Append(LayerMask.LayerToName(renderer.gameObject.layer))
                    .Append(" sorting=").Append(renderer.sortingLayerName).Append('/').Append(renderer.sortingOrder)
                    .Append(" bounds=").Append(renderer.bounds.center.ToString("F2")).Append('x').Append(renderer.bounds.size.ToString("F2"));

                if (shared != null)
                {
                    // The _MainTex check guards the mainTexture read, which expects the shader to
                    // have that property.
                    builder.Append(" mat='").Append(shared.name).Append("' shader='")
                        .Append(shared.shader != null ? shared.shader.name : "<null>").Append("' queue=")
                        .Append(shared.renderQueue).Append(" tex=")
                        .Append(shared.HasProperty("_MainTex") && shared.mainTexture != null ? shared.mainTexture.name : "<none>");
                }
                else builder.Append(" mat=<null>");

                MeshFilter meshFilter = renderer.GetComponent<MeshFilter>();
                // A vertex count of zero here matches the empty-mesh case that LateUpdate
                // rebuilds.
                if (meshFilter != null) builder.Append(" mesh=").Append(meshFilter.sharedMesh != null ? meshFilter.sharedMesh.vertexCount.ToString() : "<null>");

                tk2dSprite sprite = renderer.GetComponent<tk2dSprite>();
                if (sprite != null)
                {
                    builder.Append(" tk2dColor=").Append(sprite.color.ToString("F2"))
                        .Append(" sprite=").Append(sprite.CurrentSprite != null ? sprite.CurrentSprite.name : "<null>")
                        .Append(" collection=").Append(sprite.Collection != null ? sprite.Collection.name : "<null>");
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// The Walker caches Hornet during its own Start callback, so retarget once
        /// native Start has run.
        /// </summary>
        internal void RefreshTargetsAfterNativeStart()
        {
            // Generic enemies rebind their FSM target actions first. Then every WalkerV2 whose
            // hero field doesn't already hold the proxy transform is passed to RecordReplacement
            // with its current value. The reference check means repeated calls record no
            // duplicates. Walkers are skipped if the hero field wasn't found by reflection.
            if (abandoning || targetProxy == null) return;
            if (family == EnemyFamily.Generic) BindGenericTargetActions(out _);
            for (int i = 0; i < walkersV2.Length; i++)
            {
                if (walkersV2[i] == null || WalkerV2HeroField == null) continue;
                object current = WalkerV2HeroField.GetValue(walkersV2[i]);
                if (!ReferenceEquals(current, targetProxy.transform))
                {
                    RecordReplacement(walkersV2[i], WalkerV2HeroField, current, targetProxy.transform);
                }
            }
            UpdateTargetProxy();
        }

        /// <summary>
        /// Re-enables only FSMs that were staged as enabled and aren't suppressed. FSMs staged as
        /// disabled stay off.
        /// </summary>
        internal void ActivateStagedFsms(List<WeaverRecruitSpawn.StagedFsm> states)
        {
            for (int i = 0; i < states.Count; i++)
            {
                if (states[i].Fsm != null && states[i].Enabled && !suppressedScriptedDamageFsms.Contains(states[i].Fsm))
                {
                    states[i].Fsm.enabled = true;
                }
            }
        }

        /// <summary>
        /// A state counts as standby only if it has transitions and each of them fires on a standby
        /// event. The first event in WakeEvents order found among them is returned. For example,
        /// WAKE plus AMBUSH gives "WAKE", AMBUSH alone gives null, and any ATTACK transition gives
        /// null.
        /// </summary>
        private static string GetStandbyWakeEvent(FsmState state)
        {
            FsmTransition[] transitions = state.Transitions;
            if (transitions == null || transitions.Length == 0) return null;
            for (int i = 0; i < transitions.Length; i++)
            {
                if (!StandbyEvents.Contains(transitions[i].EventName)) return null;
            }
            for (int i = 0; i < WakeEvents.Length; i++)
            {
                for (int j = 0; j < transitions.Length; j++)
                {
                    if (transitions[j].EventName == WakeEvents[i]) return WakeEvents[i];
                }
            }
            return null;
        }

        /// <summary>
        /// The warp runs in four steps. It plays the leave effect and waits 30% of the leave time,
        /// hides the actor and waits the remaining 70%, moves the actor to its arrival slot and
        /// plays the arrival effect, then waits 80% of the launch time. Any early yield break still
        /// runs the finally block, which shows the actor and clears warping.
        /// </summary>
        private IEnumerator WarpToHeroRoutine(int slot, string reason)
        {
            WeaverRecruitWarp.HiddenActor hidden = null;
            try
            {
                Bounds leaveBounds = WeaverRecruitWarp.GetActorBounds(actorRoot);
                // The leave size is reused at arrival, so both effects are drawn at the same
                // scale.
                float effectSize = Mathf.Max(leaveBounds.size.x, leaveBounds.size.y);
                WeaverRecruitWarp.PlayEffect(true, leaveBounds.center, effectSize);
                WeaverRecruitWarp.PlaySound(leaveBounds.center);
                yield return new WaitForSeconds(WeaverRecruitWarp.LeaveDuration * 0.3f);

                // Activity is rechecked after each wait, so a recruit dismissed during the warp
                // stops without being moved.
                if (!IsActiveRecruit) yield break;
                hidden = WeaverRecruitWarp.HiddenActor.Hide(actorRoot, true);
                yield return new WaitForSeconds(WeaverRecruitWarp.LeaveDuration * 0.7f);

                if (!IsActiveRecruit || HeroController.instance == null) yield break;
                Vector3 arrival = WeaverRecruitWarp.FindArrivalRoot(actorRoot, IsFlyingForWarp(), slot);
                actorRoot.transform.position = arrival;
                // The hidden body is placed at the arrival point too, because the hidden state
                // tracks it apart from the actor root.
                if (hidden.Body != null) hidden.Body.position = arrival;
                Bounds arriveBounds = WeaverRecruitWarp.GetActorBounds(actorRoot);
                WeaverRecruitWarp.PlayEffect(false, arriveBounds.center, effectSize);
                WeaverRecruitWarp.PlaySound(arriveBounds.center);
                yield return new WaitForSeconds(WeaverRecruitWarp.LaunchDuration * 0.8f);

                WeaverCrestPlugin.ModLog.LogInfo("Needolin recruit '" + actorRoot.name + "' woven back to Hornet (" + reason + ").");
            }
            finally
            {
                if (hidden != null) hidden.Show();
                warping = false;
            }
        }

        /// <summary>
        /// Reflection handles for private game fields. Harmony's AccessTools.Field gives null when
        /// a field isn't found, which RefreshTargetsAfterNativeStart checks for WalkerV2HeroField.
        /// </summary>
        private static readonly FieldInfo InitialHpField = AccessTools.Field(typeof(HealthManager), "initHp");
        private static readonly FieldInfo EnemySizeField = AccessTools.Field(typeof(HealthManager), "enemySize");
        private static readonly FieldInfo BigEnemyDeathField = AccessTools.Field(typeof(HealthManager), "bigEnemyDeath");
        private static readonly FieldInfo HealthBoxColliderField = AccessTools.Field(typeof(HealthManager), "boxCollider");
        private static readonly FieldInfo DamageHeroColliderField = AccessTools.Field(typeof(DamageHero), "collider");
        private static readonly FieldInfo DamageHeroDamageField = AccessTools.Field(typeof(DamageHero), "damageDealt");
        private static readonly FieldInfo WalkerV2HeroField = AccessTools.Field(typeof(WalkerV2), "hero");
        private static readonly FieldInfo BattleSceneField = AccessTools.Field(typeof(HealthManager), "battleScene");
        /// <summary>
        /// Static registries are shared by every recruit component: pending recruitments per sing
        /// control, owned objects, active recruits, alert range owners, listening progress and
        /// cached samples.
        /// </summary>
        private static readonly Dictionary<EnemySingControl, PendingRecruitment> Pending = new Dictionary<EnemySingControl, PendingRecruitment>();
        private static readonly Dictionary<int, WeaverNeedolinCharm> OwnedObjects = new Dictionary<int, WeaverNeedolinCharm>();
        private static readonly HashSet<WeaverNeedolinCharm> Active = new HashSet<WeaverNeedolinCharm>();
        private static readonly Dictionary<AlertRange, WeaverNeedolinCharm> RangeOwners = new Dictionary<AlertRange, WeaverNeedolinCharm>();
        private static readonly Dictionary<int, ListenProgress> Listening = new Dictionary<int, ListenProgress>();
        private static readonly Dictionary<int, string> ListenGateCache = new Dictionary<int, string>();
        private static readonly List<int> ListenStale = new List<int>();
        private static int listenPerformanceGeneration = -1;
        /// <summary>
        /// Name lists matched against FSM events and states to sort waiting behaviour from action
        /// behaviour.
        /// </summary>
        private static readonly string[] WaitingEvents = { "ALERT", "ALERTED", "IN RANGE", "AGGRO" };
        private static readonly string[] WaitingNames = { "Idle", "Walk", "Patrol", "Wander", "Roam", "Rest" };
        private static readonly string[] ActionNames = { "Attack", "Shoot", "Fire", "Throw", "Spit", "Antic", "Charge", "Lunge", "Dash", "Stab", "Slash", "Dive", "Jump", "Shift", "Target" };
        private static readonly FieldInfo BattleSceneStartedField = AccessTools.Field(typeof(BattleScene), "started");
        private static readonly Dictionary<int, InPlaySample> InPlayCache = new Dictionary<int, InPlaySample>();
        private static readonly List<WeaverNeedolinCharm> Transfers = new List<WeaverNeedolinCharm>();

        // Standby enemies rest in WAKE or BATTLE START.
        private static readonly string[] WakeEvents = { "WAKE", "BATTLE START" };
        /// <summary>
        /// StandbyEvents includes both wake events, so a state whose only transitions are WAKE or
        /// BATTLE START qualifies as standby.
        /// </summary>
        private static readonly HashSet<string> StandbyEvents = new HashSet<string> { "WAKE", "BATTLE START", "SUMMON", "AMBUSH", "INACTIVE" };

        /// <summary>
        /// Holds enough to put one overridden field back: the object, the field and the value it
        /// had before the override.
        /// </summary>
        private sealed class MemberReplacement
        {
            internal object Target;
            internal FieldInfo Field;
            internal object OriginalValue;
        }

        /// <summary>
        /// Identifies one action field in an FSM by state name, action index, action type and field
        /// name.
        /// </summary>
        private sealed class TargetSpec
        {
            internal string StateName;
            internal int ActionIndex;
            internal Type ActionType;
            internal string FieldName;
            internal bool OwnerDefault;

            internal TargetSpec(string stateName, int actionIndex, Type actionType, string fieldName, bool ownerDefault)
            {
                StateName = stateName;
                ActionIndex = actionIndex;
                ActionType = actionType;
                FieldName = fieldName;
                OwnerDefault = ownerDefault;
            }
        }

        internal sealed class SpawnClaimContext
        {
            internal WeaverNeedolinCharm Owner;
        }

        /// <summary>
        /// A recruitment request saved together with the performance and pool generation numbers
        /// taken when it was made.
        /// </summary>
        private sealed class PendingRecruitment
        {
            internal HealthManager Target;
            internal int PerformanceGeneration;
            internal int PoolGeneration;
        }

        /// <summary>
        /// Listening progress for one target: seconds accumulated, the attached effect with its
        /// offset, and the generation it belongs to.
        /// </summary>
        private sealed class ListenProgress
        {
            internal HealthManager Target;
            internal float Seconds;
            internal GameObject Effect;
            internal Vector2 EffectOffset;
            internal int Generation;
        }

        private sealed class FsmRestartState
        {
            internal PlayMakerFSM Fsm;
            internal bool RestartOnEnable;
        }

        private sealed class ProfileRow
        {
            internal string Fsm;
            internal string Kind;
            internal string State;
            internal string Event;
        }

        private enum EnemyFamily
        {
            Unsupported,
            DockFlyer,
            DockWorker,
            ShieldDockworker,
            TarSlug,
            Generic
        }

        /// <summary>
        /// A cached in-play result together with the time it was sampled.
        /// </summary>
        private struct InPlaySample
        {
            internal float Time;
            internal bool Value;
        }

        /// <summary>
        /// The three Harmony patch kinds a required patch can be.
        /// </summary>
        private enum RequiredPatchKind
        {
            Prefix,
            Postfix,
            Finalizer
        }
    }
}

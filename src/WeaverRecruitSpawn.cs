/*
 * Two static helpers prepare and move summoned Weaver allies. WeaverRecruitSpawn checks that the
 * hero is ready and that a prefab has loadable components. It can switch off an actor's FSMs while
 * recording their prior state, and it checks that a texture is present. It then hands a coroutine
 * to WeaverRecruitmentPerformance.Run that, for up to four real seconds, sends BATTLE START or
 * WAKE to root FSMs waiting on them, and ends by logging a diagnostic summary. WeaverRecruitWarp
 * hides actors through reference-counted leases kept in static dictionaries, picks a free arrival
 * spot beside the hero, and plays the warp sprite frames and a lazily loaded leap sound.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HutongGames.PlayMaker;
using UnityEngine;

namespace WeaverCrestMod
{
    /// <summary>
    /// Prefab validation, FSM staging and startup observation for summoned Weaver allies.
    /// </summary>
    internal static class WeaverRecruitSpawn
    {
        /// <summary>
        /// The checks short-circuit left to right, so the hero is tested for null before its cState
        /// is read. Any single failed condition, such as a scene still waiting to become ready,
        /// makes the result false.
        /// </summary>
        internal static bool IsHeroReady()
        {
            HeroController hero = HeroController.instance;
            GameManager gm = GameManager.SilentInstance;
            return hero != null && !hero.cState.dead && !hero.cState.transitioning &&
                hero.isHeroInPosition && gm != null && !gm.IsInSceneTransition &&
                !GameManager.IsWaitingForSceneReady &&
                gm.GameState == GlobalEnums.GameState.PLAYING;
        }

        /// <summary>
        /// A null entry from GetComponentsInChildren is how Unity reports a component whose script
        /// could not be loaded. The scan includes inactive children, so one broken child anywhere
        /// in the hierarchy rejects the whole prefab.
        /// </summary>
        internal static bool ValidatePrefab(GameObject source)
        {
            if (source == null || source.GetComponent<HealthManager>() == null) return false;
            foreach (var c in source.GetComponentsInChildren<Component>(true))
            {
                if (c == null)
                {
                    WeaverCrestPlugin.ModLog.LogWarning("Recruit prefab '" + source.name +
                        "' has a missing script/dependency; rejecting before Instantiate.");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Pairs an FSM with the enabled flag it had just before StageFsms switched it off.
        /// </summary>
        internal sealed class StagedFsm
        {
            internal PlayMakerFSM Fsm;
            internal bool Enabled;
        }

        /// <summary>
        /// Walks every PlayMakerFSM in the hierarchy, including inactive ones, in
        /// GetComponentsInChildren order. Calling this twice on the same actor would record false
        /// for every FSM, because the first call has already disabled them.
        /// </summary>
        internal static List<StagedFsm> StageFsms(GameObject actor)
        {
            List<StagedFsm> result = new List<StagedFsm>();
            PlayMakerFSM[] fsms = actor.GetComponentsInChildren<PlayMakerFSM>(true);
            for (int i = 0; i < fsms.Length; i++)
            {
                StagedFsm r = new StagedFsm();
                r.Fsm = fsms[i];
                r.Enabled = fsms[i].enabled;
                result.Add(r);
                // This has to come after the flag is read on the line above; reversed, every
                // record would hold false.
                fsms[i].enabled = false;
            }
            return result;
        }

        /// <summary>
        /// Activates every BattleSceneEnemy on the actor so the clone starts visible.
        /// </summary>
        internal static void PrepareTemplate(GameObject actor)
        {
            // Passing true includes inactive children, so BattleSceneEnemy components on disabled
            // objects are activated too.
            BattleSceneEnemy[] battles = actor.GetComponentsInChildren<BattleSceneEnemy>(true);
            for (int i = 0; i < battles.Length; i++) battles[i].SetActive(true);
        }

        /// <summary>
        /// Succeeds only if the root has a HealthManager and at least one non-particle renderer
        /// shows a texture, either through a SpriteRenderer sprite or a shared material exposing
        /// _MainTex. On success, failure stays null. An actor whose only renderer is a
        /// ParticleSystemRenderer fails with the sprite/material message.
        /// </summary>
        internal static bool ValidateResources(GameObject actor, out string failure)
        {
            failure = null;
            if (actor == null || actor.GetComponent<HealthManager>() == null)
            {
                failure = "recruit template is missing its native HealthManager";
                return false;
            }
            Renderer[] renderers = actor.GetComponentsInChildren<Renderer>(true);
            bool textured = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                // Particle renderers are skipped, so particle effects can never satisfy the
                // texture check.
                if (renderers[i] == null || renderers[i] is ParticleSystemRenderer) continue;
                SpriteRenderer sprite = renderers[i] as SpriteRenderer;
                if (sprite != null && sprite.sprite != null && sprite.sprite.texture != null)
                    textured = true;
                // sharedMaterials is read because Unity's materials property would clone the
                // materials on each renderer.
                Material[] materials = renderers[i].sharedMaterials;
                for (int m = 0; m < materials.Length; m++)
                    if (materials[m] != null && materials[m].shader != null &&
                        materials[m].HasProperty("_MainTex") && materials[m].mainTexture != null)
                        textured = true;
            }
            // The loop never stops early, and one textured renderer anywhere is enough to pass.
            if (!textured) failure = "recruit has no loaded native sprite texture/material";
            return textured;
        }

        /// <summary>
        /// Refreshes the recruit's targets and starts observing its native startup,
        /// sending the FSMs their start event when it becomes available.
        /// </summary>
        internal static void StartNativeBehaviour(GameObject actor)
        {
            WeaverNeedolinCharm charm = actor.GetComponent<WeaverNeedolinCharm>();
            // When this check fails, the method logs a warning and returns, so neither the target
            // refresh nor the observation runs.
            if (charm == null || !charm.IsActiveRecruit || !actor.activeInHierarchy)
            {
                WeaverCrestPlugin.ModLog.LogWarning("Recruit startup failed before observation for '" +
                    actor.name + "': actor/adapter is inactive.");
                return;
            }
            // Targets are refreshed once, before the observer coroutine is handed to
            // WeaverRecruitmentPerformance.Run.
            charm.RefreshTargetsAfterNativeStart();
            WeaverRecruitmentPerformance.Run(ObserveStartup(actor, charm));
        }

        /// <summary>
        /// Polls every 0.1 real seconds while the actor and adapter exist and the recruit stays
        /// active. Each pass looks only at FSMs on the root object, not its children, and skips any
        /// that are disabled or have no active state. Sending continues for the whole window, so an
        /// FSM that returns to a waiting state gets the event again. Once the loop ends for any
        /// reason, a summary is logged if the actor still exists.
        /// </summary>
        private static IEnumerator ObserveStartup(GameObject actor, WeaverNeedolinCharm charm)
        {
            // Unscaled time keeps the window at four real seconds whatever Time.timeScale is. For
            // example, starting at unscaled time 10 ends the window at 14, and
            // WaitForSecondsRealtime below uses the same clock.
            float deadline = Time.unscaledTime + 4.0f;
            while (actor != null && charm != null && charm.IsActiveRecruit &&
                Time.unscaledTime < deadline)
            {
                PlayMakerFSM[] onThisAdapter = actor.GetComponents<PlayMakerFSM>();
                for (int i = 0; i < onThisAdapter.Length; i++)
                {
                    PlayMakerFSM f = onThisAdapter[i];
                    if (f == null || !f.enabled || f.Fsm == null || f.Fsm.ActiveState == null) continue;
                    FsmTransition[] transitions = f.Fsm.ActiveState.Transitions;
                    for (int t = 0; transitions != null && t < transitions.Length; t++)
                    {
                        string ev = transitions[t].EventName;
                        // Native bodies open with BATTLE START or WAKE, depending on the prefab.
                        if (ev == "BATTLE START" || ev == "WAKE")
                        {
                            WeaverCrestPlugin.ModLog.LogInfo("Recruit native startup '" + actor.name +
                                "': " + f.FsmName + "/" + f.ActiveStateName + " -> " + ev + ".");
                            f.SendEvent(ev);
                            // This stops scanning the current FSM after its first matching
                            // transition, so each FSM gets at most one event per pass; later FSMs
                            // are still checked.
                            break;
                        }
                    }
                }
                yield return new WaitForSecondsRealtime(0.1f);
            }
            // The loop can exit because the deadline passed or because the recruit stopped being
            // active; only a destroyed actor skips the summary.
            if (actor != null)
            {
                // Passing false counts only renderers on active objects. forceRenderingOff is not
                // considered, so a warp-hidden renderer still counts as enabled.
                Renderer[] renderers = actor.GetComponentsInChildren<Renderer>(false);
                int visibleEnabled = 0;
                for (int i = 0; i < renderers.Length; i++)
                    if (renderers[i].enabled && !(renderers[i] is ParticleSystemRenderer)) visibleEnabled++;
                PlayMakerFSM[] fsms = actor.GetComponents<PlayMakerFSM>();
                string[] states = new string[fsms.Length];
                for (int i = 0; i < fsms.Length; i++) states[i] = fsms[i].FsmName + "=" + fsms[i].ActiveStateName;
                Rigidbody2D rb = actor.GetComponent<Rigidbody2D>();
                string textureFailure;
                bool textures = ValidateResources(actor, out textureFailure);
                // This default message is kept when charm is null, because the && skips
                // ValidateNativeStartup and the out parameter is never written.
                string nativeFailure = "recruit adapter is missing";
                bool nativeReady = charm != null && charm.ValidateNativeStartup(out nativeFailure);
                WeaverCrestPlugin.ModLog.LogInfo("Recruit startup observed '" + actor.name + "': textures=" +
                    textures + ", nativeBodyReady=" + nativeReady + ", enabledRenderers=" + visibleEnabled +
                    ", physics=" + (rb != null && rb.simulated) + ", FSMs=[" + string.Join(", ", states) +
                    "]. Combat acceptance still requires a native attack hit.");
                // The texture message takes priority: with textures true and nativeReady false the
                // native failure is logged; with textures false the texture failure is logged.
                if (!textures || !nativeReady)
                    WeaverCrestPlugin.ModLog.LogWarning("Recruit startup visibility failed for '" + actor.name +
                        "': " + (textures ? nativeFailure : textureFailure));
            }
        }
    }

    /// <summary>
    /// Leave/arrive warp for recruits: hides the actor while a short sprite
    /// animation plays at its position, picks a free arrival spot beside the
    /// hero, and plays one random leap sound.
    /// </summary>
    internal static class WeaverRecruitWarp
    {
        /// <summary>
        /// One prefix serves both the sprite frames passed to LoadSprite and the embedded wav
        /// resource names.
        /// </summary>
        private const string Prefix = "WeaverCrest.Assets.Imported.WeaverlingWarp.";
        /// <summary>
        /// At 15 frames per second, LeaveDuration is 4/15 ≈ 0.27 s and LaunchDuration is 7/15 ≈
        /// 0.47 s.
        /// </summary>
        private const float FrameTime = 1f / 15f;
        private const int LeaveFrames = 4;
        private const int LaunchFrames = 7;
        /// <summary>
        /// Used as the probe height above the hero and as the divisor that turns an actor size into
        /// the effect scale.
        /// </summary>
        private const float AuthoredActorSize = 1.2f;

        /// <summary>
        /// Three slots filled on the first PlaySound call. The loaded flag is set before loading,
        /// so failed clips are not retried.
        /// </summary>
        private static readonly AudioClip[] Sounds = new AudioClip[3];
        private static bool soundsLoaded;

        internal static float LeaveDuration { get { return LeaveFrames * FrameTime; } }
        internal static float LaunchDuration { get { return LaunchFrames * FrameTime; } }

        /// <summary>
        /// A reference-counted forceRenderingOff lease. Overlapping hides restore the
        /// original state only when the last one is shown again.
        /// </summary>
        internal sealed class HiddenActor
        {
            /// <summary>
            /// Count is the number of outstanding leases, Original is the value before the first
            /// hide, and Since is the unscaled time of the most recent hide.
            /// </summary>
            private sealed class HideRecord
            {
                internal int Count;
                internal bool Original;
                internal float Since;
            }
            /// <summary>
            /// These dictionaries are static and shared by all leases, so overlapping hides on one
            /// renderer or body share a single count and a single original value.
            /// </summary>
            private static readonly Dictionary<Renderer, HideRecord> Hidden = new Dictionary<Renderer, HideRecord>();
            private static readonly Dictionary<Rigidbody2D, HideRecord> PausedBodies = new Dictionary<Rigidbody2D, HideRecord>();
            /// <summary>
            /// Records whether this lease added to a body's pause count. Show clears it, so a
            /// second Show cannot decrement the count again; the cleared Renderers list likewise
            /// makes a repeat Show a no-op for renderers.
            /// </summary>
            private bool pausedBody;
            internal readonly List<Renderer> Renderers = new List<Renderer>();
            internal Rigidbody2D Body;
            internal bool BodyWasSimulated;

            /// <summary>
            /// Returns true only while the renderer is in the table and was last hidden under 3
            /// real seconds ago. A lease left unshown longer stops reporting as hidden even though
            /// forceRenderingOff stays set.
            /// </summary>
            internal static bool IsHiddenByWarp(Renderer renderer)
            {
                HideRecord r;
                return renderer != null && Hidden.TryGetValue(renderer, out r) &&
                    Time.unscaledTime - r.Since < 3f;
            }

            /// <summary>
            /// For example, two hides of the same actor give Count 2 with Original taken from the
            /// first. The first Show drops Count to 1 and leaves the renderer off; the second
            /// restores Original.
            /// </summary>
            internal static HiddenActor Hide(GameObject actor, bool pauseBody = true)
            {
                HiddenActor lease = new HiddenActor();
                Renderer[] all = actor.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] == null) continue;
                    HideRecord record;
                    if (!Hidden.TryGetValue(all[i], out record))
                    {
                        record = new HideRecord();
                        record.Original = all[i].forceRenderingOff;
                        Hidden.Add(all[i], record);
                    }
                    record.Count++;
                    // Since is refreshed on every hide, so the 3-second window in IsHiddenByWarp
                    // restarts with each new lease.
                    record.Since = Time.unscaledTime;
                    all[i].forceRenderingOff = true;
                    lease.Renderers.Add(all[i]);
                }
                lease.Body = actor.GetComponent<Rigidbody2D>();
                lease.pausedBody = pauseBody;
                if (lease.Body != null && pauseBody)
                {
                    HideRecord pause;
                    if (!PausedBodies.TryGetValue(lease.Body, out pause))
                    {
                        pause = new HideRecord();
                        pause.Original = lease.Body.simulated;
                        PausedBodies.Add(lease.Body, pause);
                    }
                    pause.Count++;
                    // This takes the shared Original rather than the current flag, which is
                    // already false if another lease paused the body.
                    lease.BodyWasSimulated = pause.Original;
                    // Velocity is zeroed before simulation stops, so the body does not resume with
                    // leftover motion.
                    lease.Body.linearVelocity = Vector2.zero;
                    lease.Body.simulated = false;
                }
                return lease;
            }

            internal void Show()
            {
                for (int i = 0; i < Renderers.Count; i++)
                {
                    Renderer renderer = Renderers[i];
                    if (renderer == null) continue;
                    HideRecord r;
                    // A renderer with no record, for example one pruned below, is left untouched.
                    if (Hidden.TryGetValue(renderer, out r) && --r.Count <= 0)
                    {
                        Hidden.Remove(renderer);
                        renderer.forceRenderingOff = r.Original;
                    }
                }
                Renderers.Clear();
                // Above 256 entries, keys whose Unity objects were destroyed (== null is true for
                // them) are pruned. Without this, entries for destroyed renderers would never be
                // removed.
                if (Hidden.Count > 256)
                {
                    List<Renderer> destroyed = new List<Renderer>();
                    foreach (var pair in Hidden)
                    {
                        if (pair.Key == null) destroyed.Add(pair.Key);
                    }
                    for (int i = 0; i < destroyed.Count; i++) Hidden.Remove(destroyed[i]);
                }
                if (Body != null && pausedBody)
                {
                    HideRecord pause;
                    // A missing record is treated like the last release and restores this lease's
                    // saved simulated flag.
                    if (!PausedBodies.TryGetValue(Body, out pause) || --pause.Count <= 0)
                    {
                        PausedBodies.Remove(Body);
                        Body.simulated = BodyWasSimulated;
                    }
                    // Velocity is zeroed on every Show that held a pause, even while other leases
                    // keep the body paused.
                    Body.linearVelocity = Vector2.zero;
                    pausedBody = false;
                }
            }
        }

        /// <summary>Union of the actor's native hurtbox bounds; falls back to a
        /// unit box at the actor's position.</summary>
        internal static Bounds GetActorBounds(GameObject actor)
        {
            // Starts from a unit box at the root, or at the origin for a null actor. The first
            // non-null hurtbox replaces it, and later ones are merged in. For example, hurtboxes
            // spanning x 0..1 and 2..3 give a centre of 1.5 and a width of 3.
            HealthManager health = actor != null ? actor.GetComponent<HealthManager>() : null;
            Collider2D[] cols = health != null ? WeaverNeedolinCharm.GetHealthHurtboxes(health) : new Collider2D[0];
            bool any = false;
            Bounds b = new Bounds(actor != null ? actor.transform.position : Vector3.zero, Vector3.one);
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] == null) continue;
                if (!any) { b = cols[i].bounds; any = true; }
                else b.Encapsulate(cols[i].bounds);
            }
            return b;
        }

        /// <summary>Physical arrival slot: free space beside the hero, returned as
        /// the actor root position that puts its bounds centre there. Grounded
        /// slots rest the bounds on the floor below the probe point.
        /// </summary>
        internal static Vector3 FindArrivalRoot(GameObject actor, bool flying, int slot)
        {
            HeroController hero = HeroController.instance;
            Vector3 currentRoot = actor.transform.position;
            if (hero == null) return currentRoot;
            Bounds b = GetActorBounds(actor);
            Vector2 origin = hero.transform.position;
            // Facing right gives -1, so the first candidate is behind the hero, the second in
            // front, and the third at the hero's own x.
            float side = hero.cState != null && hero.cState.facingRight ? -1f : 1f;
            // For a bounds width of 2, the gap is max(1.6, 1.5 + 1.1) = 2.6, and slot 1 adds 1.1
            // to make 3.7. For a width of 0.4, the floor of 1.6 wins.
            float gap = Mathf.Max(1.6f, b.size.x * 0.75f + 1.1f) + slot * 1.1f;
            float[] candidates = { side, -side, 0f };
            // This offset converts a desired bounds centre into a root position, because the
            // bounds centre need not sit at the transform position.
            Vector2 centreOffset = (Vector2)(b.center - actor.transform.position);
            for (int c = 0; c < candidates.Length; c++)
            {
                float x = origin.x + candidates[c] * gap;
                Vector2 point;
                if (flying)
                {
                    // Flying slots sit 1.6 above the hero plus 0.4 per slot, with no ground probe;
                    // only the overlap box below can reject them.
                    point = new Vector2(x, origin.y + 1.6f + slot * 0.4f);
                }
                else
                {
                    // The mask selects layer 8 only, and the same mask is used for the overlap
                    // box.
                    const int stage = 1 << 8;
                    Vector2 probe = new Vector2(x, origin.y + AuthoredActorSize);
                    // A probe that starts inside geometry, or a downward ray that finds nothing
                    // within 10 units, such as over a pit, skips the candidate.
                    if (Physics2D.OverlapPoint(probe, stage) != null) continue;
                    RaycastHit2D ground = Physics2D.Raycast(probe, Vector2.down, 10f, stage);
                    if (ground.collider == null) continue;
                    // Rests the bounds centre half its height above the hit point, plus a 0.05
                    // margin.
                    point = new Vector2(x, ground.point.y + b.extents.y + 0.05f);
                }
                // The test box is 85% of the bounds, at least 0.2 on each side, so light contact
                // with nearby geometry does not reject a slot.
                Vector2 body = new Vector2(Mathf.Max(0.2f, b.size.x * 0.85f), Mathf.Max(0.2f, b.size.y * 0.85f));
                if (Physics2D.OverlapBox(point, body, 0f, 1 << 8) == null)
                {
                    Vector2 root = point - centreOffset;
                    return new Vector3(root.x, root.y, currentRoot.z);
                }
            }
            // When no candidate fits, the bounds centre is placed at the hero's x, half its height
            // above the hero's y, without any collision check.
            Vector2 fallback = origin + new Vector2(0f, b.extents.y) - centreOffset;
            return new Vector3(fallback.x, fallback.y, currentRoot.z);
        }

        /// <summary>Plays the leave or arrival warp animation at the given centre.</summary>
        internal static void PlayEffect(bool leave, Vector3 centre, float actorSize)
        {
            // Runs as a coroutine through WeaverRecruitmentPerformance.Run; the caller does not
            // wait for it.
            WeaverRecruitmentPerformance.Run(PlayEffectRoutine(leave, centre, actorSize));
        }

        private static IEnumerator PlayEffectRoutine(bool leave, Vector3 centre, float actorSize)
        {
            GameObject holder = new GameObject(leave ? "Weaver Recruit Warp Leave" : "Weaver Recruit Warp Gather");
            holder.transform.position = new Vector3(centre.x, centre.y, centre.z - 0.05f);
            // An actor size of 2.4 gives scale 2.0. A size of 0.5 gives 0.42, clamped to 0.8, and
            // a size of 6 gives 5, clamped to 3.5.
            float scale = Mathf.Clamp(actorSize / AuthoredActorSize, 0.8f, 3.5f);
            holder.transform.localScale = new Vector3(scale, scale, 1f);
            SpriteRenderer render = holder.AddComponent<SpriteRenderer>();
            HeroController hero = HeroController.instance;
            // Sorting is matched to the hero's renderer only when a hero exists; otherwise the
            // sprite keeps default sorting.
            if (hero != null) WeaverCombat.ApplyHeroEffectSorting(render, WeaverCombat.ResolveHeroRenderer(hero), 2);
            string suffix = leave ? "leave" : "launch";
            int count = leave ? LeaveFrames : LaunchFrames;
            try
            {
                for (int i = 0; i < count; i++)
                {
                    // If the holder was destroyed elsewhere, the routine ends here.
                    if (holder == null) yield break;
                    try
                    {
                        // A frame that throws while loading ends the animation early, and the
                        // finally block still removes the holder.
                        render.sprite = WeaverImportedHornetBody.LoadSprite(Prefix, suffix, i);
                    }
                    catch (Exception exc)
                    {
                        WeaverCrestPlugin.ModLog.LogWarning("Recruit warp frame failed: " + exc.Message);
                        yield break;
                    }
                    // WaitForSeconds uses scaled time, unlike the startup observer, so frames slow
                    // down with timeScale and stall while it is zero.
                    yield return new WaitForSeconds(FrameTime);
                }
            }
            finally
            {
                // This runs after the last frame or after either yield break, so the temporary
                // object does not outlive the animation.
                if (holder != null) UnityEngine.Object.Destroy(holder);
            }
        }

        /// <summary>One random leap sound, loaded from embedded resources on first use.</summary>
        internal static void PlaySound(Vector3 position)
        {
            if (!soundsLoaded)
            {
                soundsLoaded = true;
                for (int i = 0; i < Sounds.Length; i++)
                {
                    try
                    {
                        using (Stream stream = typeof(WeaverCombat).Assembly.GetManifestResourceStream(
                            Prefix + "spider_buddy_jump_" + (i + 1) + ".wav"))
                        {
                            // A missing resource stream leaves a null slot, which makes PlaySound
                            // silent whenever that slot is picked.
                            Sounds[i] = stream != null
                                ? WeaverCombat.LoadEmbeddedWave(stream, "HK1 spider_buddy_jump_" + (i + 1))
                                : null;
                        }
                    }
                    catch (Exception exc)
                    {
                        WeaverCrestPlugin.ModLog.LogWarning("Recruit warp sound failed: " + exc.Message);
                    }
                }
            }
            // The integer Range excludes its upper bound, so this picks index 0, 1 or 2.
            AudioClip clip = Sounds[UnityEngine.Random.Range(0, Sounds.Length)];
            if (clip == null) return;
            AudioEvent ev = AudioEvent.Default;
            ev.Clip = clip;
            // Each play gets a pitch between 0.9 and 1.1 at full volume.
            ev.PitchMin = 0.9f;
            ev.PitchMax = 1.1f;
            ev.Volume = 1f;
            ev.SpawnAndPlayOneShot(position, null);
        }
    }
}

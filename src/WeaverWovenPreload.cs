/*
 * Preloads the prefabs behind journal enemies. An embedded TSV index gives each record its health,
 * size, death flag and one or more scene/path sources, and AssetHelper assets are registered only
 * for recruitable records. Requests go into a queue. Tick starts a single worker coroutine when
 * the hero is settled, and the worker loads each queued record's sources in turn until
 * WeaverWovenAllies accepts one as a template. Records that fail get a cooldown, and a generation
 * counter lets Reset cancel a running worker.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.ResourceManagement.AsyncOperations;
using HutongGames.PlayMaker.Actions;
using HarmonyLib;

namespace WeaverCrestMod
{
    internal static class WeaverWovenPreload
    {
        internal sealed class IndexEntry
        {
            /// <summary>
            /// Recruitable means hp 1 to 199, Size not 2, and no BigDeath flag. For example, hp
            /// 200, or hp 0 from an unparsed field, is rejected.
            /// </summary>
            internal const int MaximumBattleHealth = 200;
            internal string Record;
            internal int Hp;
            internal int Size;
            internal bool BigDeath;
            internal bool Recruitable { get { return Hp > 0 && Hp < MaximumBattleHealth && Size != 2 && !BigDeath; } }
            /// <summary>
            /// Scenes[i] and Paths[i] describe the same source. Assets follows that index, but only
            /// recruitable entries fill it.
            /// </summary>
            internal readonly List<string> Scenes = new List<string>();
            internal readonly List<string> Paths = new List<string>();
            internal readonly List<Silksong.AssetHelper.ManagedAssets.ManagedAsset<GameObject>> Assets = new List<Silksong.AssetHelper.ManagedAssets.ManagedAsset<GameObject>>();
        }
        private static readonly Dictionary<string, IndexEntry> Index = new Dictionary<string, IndexEntry>();
        private static readonly List<string> Queue = new List<string>();
        /// <summary>
        /// Deadlines on realtimeSinceStartup: one second after a template is rejected, five seconds
        /// after every source failed.
        /// </summary>
        private static readonly Dictionary<string, float> FailedUntil = new Dictionary<string, float>();
        /// <summary>
        /// Index of the source to try first: the last accepted source, or the one after a rejected
        /// source.
        /// </summary>
        private static readonly Dictionary<string, int> NextSource = new Dictionary<string, int>();
        /// <summary>
        /// Loaded before any record whose name starts with "Crowman", and kept as a dependency of
        /// that record's pin.
        /// </summary>
        private static Silksong.AssetHelper.ManagedAssets.ManagedAsset<GameObject> crowFeather;
        private static string active;
        private static bool running;
        /// <summary>
        /// Bumped by Reset; a worker whose token no longer matches stops.
        /// </summary>
        private static int generation;

        internal static void Initialise()
        {
            // Loads the index only once: a non-empty Index means it has already been read.
            if (!WeaverFeatures.NeedolinCharm || Index.Count != 0) return;
            crowFeather = Silksong.AssetHelper.ManagedAssets.ManagedAsset<GameObject>.FromNonSceneAsset("Assets/Prefabs/Items/Collectable Item Pickup Feather.prefab", "localpoolprefabs_assets_areagreymoor");
            using (var stream = typeof(WeaverWovenPreload).Assembly.GetManifestResourceStream("WeaverCrest.Assets.Data.journal_scene_index.tsv"))
            using (var reader = new StreamReader(stream))
            {
                for (string line; (line = reader.ReadLine()) != null;)
                {
                    // Columns are record, scene, path, hp, size and death flag ("1" means set),
                    // followed by optional extra scene/path pairs. Lines with fewer than six
                    // fields are skipped, and a trailing unpaired field is ignored.
                    string[] f = line.Split('\t');
                    if (f.Length < 6) continue;
                    var entry = new IndexEntry { Record = f[0], BigDeath = f[5] == "1" };
                    int.TryParse(f[3], out entry.Hp);
                    int.TryParse(f[4], out entry.Size);
                    entry.Scenes.Add(f[1]); entry.Paths.Add(f[2]);
                    for (int i = 6; i + 1 < f.Length; i += 2) { entry.Scenes.Add(f[i]); entry.Paths.Add(f[i + 1]); }
                    if (entry.Recruitable)
                        for (int i = 0; i < entry.Scenes.Count; i++)
                            entry.Assets.Add(Silksong.AssetHelper.ManagedAssets.ManagedAsset<GameObject>.FromSceneAsset(entry.Scenes[i], entry.Paths[i]));
                    Index.Add(entry.Record, entry);
                }
            }
            WeaverCrestPlugin.ModLog.LogInfo("Recruit assets registered with AssetHelper: " + Index.Count + " journal records.");
        }

        internal static IndexEntry Find(string record)
        {
            IndexEntry e; return record != null && Index.TryGetValue(record, out e) ? e : null;
        }
        /// <summary>
        /// True while the record is loading or is waiting in the queue.
        /// </summary>
        internal static bool IsPending(string record) { return record == active || Queue.Contains(record); }
        internal static bool HasFailed(string record)
        {
            float until; return record != null && FailedUntil.TryGetValue(record, out until) && Time.realtimeSinceStartup < until;
        }
        /// <summary>
        /// Moves this record to its next source, wrapping around; for example, with 3 sources and
        /// current 2 the next is 0. It also starts a one-second cooldown.
        /// </summary>
        internal static void RejectTemplate(string record)
        {
            var entry = Find(record); if (entry == null || entry.Assets.Count == 0) return;
            int source; NextSource.TryGetValue(record, out source);
            NextSource[record] = (source + 1) % entry.Assets.Count;
            FailedUntil[record] = Time.realtimeSinceStartup + 1f;
        }
        /// <summary>
        /// Ignores unknown, unrecruitable, loading and cooling-down records. Removing the record
        /// first keeps each name in the queue once; urgent requests go to the front.
        /// </summary>
        internal static void Request(string record, bool urgent)
        {
            var entry = Find(record);
            if (entry == null || !entry.Recruitable || record == active || HasFailed(record)) return;
            Queue.Remove(record);
            if (urgent) Queue.Insert(0, record); else Queue.Add(record);
        }
        private static bool IsSafeToLoad()
        {
            var hc = HeroController.instance; var gm = GameManager.SilentInstance;
            // Loading waits until the hero is in position and no scene transition is under way.
            return hc != null && hc.isHeroInPosition && !hc.cState.transitioning && gm != null && !gm.IsInSceneTransition && !GameManager.IsWaitingForSceneReady;
        }
        internal static void Tick()
        {
            // The running flag means only one worker runs at a time.
            if (running || Queue.Count == 0 || !IsSafeToLoad()) return;
            running = true; WeaverRecruitmentPerformance.Run(Worker(generation));
        }
        /// <summary>
        /// Each record is taken only when loading is safe, and skipped if a template already
        /// exists. Sources are tried starting from NextSource, wrapping around, until one is
        /// accepted.
        /// </summary>
        private static IEnumerator Worker(int token)
        {
            try
            {
                while (Queue.Count > 0 && token == generation)
                {
                    while (!IsSafeToLoad() && token == generation) yield return null;
                    if (token != generation) yield break;
                    // The record is marked active before it leaves the queue, so IsPending stays
                    // true throughout.
                    active = Queue[0]; Queue.RemoveAt(0);
                    if (!WeaverWovenAllies.HasTemplateFor(active))
                    {
                        var entry = Find(active); bool accepted = false;
                        int first; NextSource.TryGetValue(active, out first);
                        for (int offset = 0; entry != null && offset < entry.Assets.Count && !accepted; offset++)
                        {
                            int source = (first + offset) % entry.Assets.Count;
                            var prefab = entry.Assets[source];
                            bool crowmanActor = active.StartsWith("Crowman", StringComparison.Ordinal);
                            if (crowmanActor)
                            {
                                var featherLoad = default(AsyncOperationHandle<GameObject>);
                                try { featherLoad = crowFeather.Load(); }
                                catch (Exception e) { WeaverCrestPlugin.ModLog.LogError("Crowman prerequisite could not load: " + e); }
                                // A feather that fails to start loading skips this source, because
                                // Crowman actors are loaded only after it.
                                if (!featherLoad.IsValid()) continue;
                                // An AddressablesAsyncOperationHandle can be yielded, so the
                                // coroutine resumes once the load has finished.
                                yield return featherLoad;
                                bool featherAccepted = token == generation && featherLoad.Status == AsyncOperationStatus.Succeeded;
                                if (!featherAccepted)
                                {
                                    Exception featherFailure = featherLoad.OperationException;
                                    crowFeather.Unload();
                                    if (token != generation) yield break;
                                    WeaverCrestPlugin.ModLog.LogError("Crowman prerequisite failed: " + featherFailure);
                                    continue;
                                }
                            }
                            var load = default(AsyncOperationHandle<GameObject>);
                            try { load = prefab.Load(); }
                            catch (Exception e) { WeaverCrestPlugin.ModLog.LogWarning("Recruit asset load failed: " + e); }
                            if (!load.IsValid())
                            {
                                if (crowmanActor) crowFeather.Unload();
                                continue;
                            }
                            yield return load;
                            // After Reset, the handles just loaded are unloaded and the worker
                            // ends without storing anything.
                            if (token != generation)
                            {
                                prefab.Unload();
                                if (crowmanActor) crowFeather.Unload();
                                yield break;
                            }
                            string pinnedResource = null;
                            try
                            {
                                if (load.Status != AsyncOperationStatus.Succeeded || load.Result == null) throw new InvalidOperationException("AssetHelper returned no actor", load.OperationException);
                                pinnedResource = WeaverScenePins.RetainAsset(prefab);
                                if (crowmanActor) WeaverScenePins.RetainDependency(pinnedResource, (AsyncOperationHandle)crowFeather.Handle);
                                accepted = WeaverWovenAllies.StoreTemplate(active, load.Result, pinnedResource);
                                if (accepted)
                                {
                                    NextSource[active] = source;
                                    // Clearing pinnedResource hands the pin to the template, so
                                    // the finally block does not release it. The load handles are
                                    // unloaded either way.
                                    pinnedResource = null;
                                }
                                WeaverCrestPlugin.ModLog.LogInfo("Recruit asset '" + active + "' from '" + entry.Scenes[source] + "/" + entry.Paths[source] + "': " + (accepted ? "resource template ready" : "template rejected") + ".");
                            }
                            catch (Exception e) { WeaverCrestPlugin.ModLog.LogWarning("Recruit asset '" + active + "' failed: " + e); }
                            finally { if (pinnedResource != null) WeaverScenePins.Release(pinnedResource); prefab.Unload(); if (crowmanActor) crowFeather.Unload(); }
                        }
                        // When no source is accepted, the record gets a five-second cooldown and
                        // any weave waiting on it is told.
                        if (!accepted) { FailedUntil[active] = Time.realtimeSinceStartup + 5f; WeaverWovenAllies.OnPreloadFailed(active); }
                    }
                }
            }
            finally { active = null; running = false; }
        }
        /// <summary>
        /// running is cleared at once so that Tick can start a fresh worker with the new token.
        /// </summary>
        internal static void Reset() { generation++; Queue.Clear(); FailedUntil.Clear(); NextSource.Clear(); active = null; running = false; }
    }
}

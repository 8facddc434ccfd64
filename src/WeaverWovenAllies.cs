/*
 * Keeps the player's favourite journal enemies and weaves copies of them as allies. Favourites are
 * saved as hidden tool-data flags in PlayerData. Prefabs loaded by WeaverWovenPreload become
 * templates under an inactive DontDestroyOnLoad holder, with at most eight kept and the least
 * recently used dropped. TryWeave picks the next favourite in turn: it weaves at once when a
 * template exists, and otherwise queues a preload and sets pendingWeave, which Tick completes once
 * the template arrives. Spawning resets the copy's health and loot, binds its own resource lease
 * and converts it through WeaverNeedolinCharm, after which any earlier woven ally unravels into
 * silk orbs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using TeamCherry.Localization;
using TeamCherry.NestedFadeGroup;

namespace WeaverCrestMod
{
    internal static class WeaverWovenAllies
    {
        /// <summary>
        /// Silk charged per weave; it is also the most orbs an unravelled ally returns.
        /// </summary>
        internal const int WeaveSilkCost = 9;
        /// <summary>
        /// Health given to every woven ally; it is also the full-health value used to work out the
        /// silk refund.
        /// </summary>
        private const int WovenHealth = 80;
        /// <summary>
        /// Largest number of cached templates; storing one more drops the oldest entry in
        /// TemplateOrder.
        /// </summary>
        private const int MaxTemplates = 8;

        /// <summary>
        /// AccessTools.Field gives null when a field is missing; every use of these four fields
        /// checks for null first.
        /// </summary>
        private static readonly FieldInfo JournalRecordField =
            AccessTools.Field(typeof(EnemyDeathEffects), "journalRecord");
        private static readonly FieldInfo InitialHpField =
            AccessTools.Field(typeof(HealthManager), "initHp");
        private static readonly FieldInfo BattleSceneField =
            AccessTools.Field(typeof(HealthManager), "battleScene");
        private static readonly FieldInfo JournalIconField =
            AccessTools.Field(typeof(JournalEntryItem), "iconSprite");

        /// <summary>
        /// Inactive parent of all templates, so a template set active never becomes active in the
        /// hierarchy and its behaviours do not run.
        /// </summary>
        private static GameObject holder;
        private static readonly Dictionary<string, Template> Templates =
            new Dictionary<string, Template>();
        /// <summary>
        /// Record names ordered from least to most recently stored or woven; the front entry is
        /// evicted first.
        /// </summary>
        private static readonly List<string> TemplateOrder = new List<string>();
        private static float nextWeaveAt;
        private static WeaverNeedolinCharm current;
        /// <summary>
        /// Name of the last record woven; the next weave starts with the favourite after it.
        /// </summary>
        private static string lastWovenRecord;
        /// <summary>
        /// At most one weave waits for a template; a newer cache miss replaces it.
        /// </summary>
        private static string pendingWeave;
        /// <summary>
        /// When a different PlayerData instance appears with the hero in position, the waiting
        /// weave is cancelled so it does not carry over.
        /// </summary>
        private static PlayerData favouritesOwner;
        /// <summary>
        /// Set by the journal selection patch, and read when the favourite shortcut is pressed.
        /// </summary>
        private static JournalEntryItem selectedEntry;
        private static JournalItemManager selectedManager;

        private sealed class Template
        {
            internal GameObject Actor;
            internal string PinnedScene;
        }

        /// <summary>
        /// For example, a record named "Bug" is stored under the tool key "Weaver_Fav_Bug".
        /// </summary>
        private static string FavouriteKey(EnemyJournalRecord record)
        {
            return "Weaver_Fav_" + record.name;
        }

        internal static bool IsFavourite(EnemyJournalRecord record)
        {
            PlayerData pd = PlayerData.instance;
            // A favourite is the IsUnlocked flag of that tool-data entry; without PlayerData
            // nothing counts as a favourite.
            return record != null && pd != null && pd.GetToolData(FavouriteKey(record)).IsUnlocked;
        }

        private static void SetFavourite(EnemyJournalRecord record, bool value)
        {
            PlayerData pd = PlayerData.instance;
            if (record == null || pd == null) return;

            // Read-modify-write of the entry. IsHidden is set on every write, whichever way the
            // flag is toggled.
            ToolItemsData.Data data = pd.GetToolData(FavouriteKey(record));
            data.IsUnlocked = value;
            data.IsHidden = true;
            pd.SetToolData(FavouriteKey(record), data);
        }

        private static bool IsRecruitable(EnemyJournalRecord record)
        {
            // Recruitability comes only from the preload index, so records missing from it can
            // never be favourited.
            WeaverWovenPreload.IndexEntry entry = record == null
                ? null : WeaverWovenPreload.Find(record.name);
            return entry != null && entry.Recruitable;
        }

        internal static EnemyJournalRecord GetRecord(HealthManager enemy)
        {
            if (enemy == null || JournalRecordField == null) return null;
            EnemyDeathEffects effects = enemy.GetComponent<EnemyDeathEffects>();
            return effects != null ? JournalRecordField.GetValue(effects) as EnemyJournalRecord : null;
        }

        private static List<EnemyJournalRecord> GetFavourites()
        {
            List<EnemyJournalRecord> result = new List<EnemyJournalRecord>();
            List<EnemyJournalRecord> all = EnemyJournalManager.GetAllEnemies();
            for (int i = 0; all != null && i < all.Count; i++)
                if (all[i] != null && IsFavourite(all[i])) result.Add(all[i]);
            return result;
        }

        /// <summary>
        /// Runs every frame. It first resets state when PlayerData changes, then advances the
        /// preloader, then finishes a waiting weave once its template exists and the hero is ready.
        /// </summary>
        internal static void Tick()
        {
            if (!WeaverFeatures.NeedolinCharm) return;

            PlayerData pd = PlayerData.instance;
            HeroController hero = HeroController.instance;
            if (pd != null && pd != favouritesOwner && hero != null && hero.isHeroInPosition)
            {
                favouritesOwner = pd;
                pendingWeave = null;
            }
            WeaverWovenPreload.Tick();
            if (pendingWeave != null && HasTemplateFor(pendingWeave) &&
                WeaverRecruitSpawn.IsHeroReady())
            {
                string record = pendingWeave;
                // pendingWeave is cleared before weaving, so a weave that fails is not retried on
                // every frame.
                pendingWeave = null;
                EnemyJournalRecord journalRecord = EnemyJournalManager.GetRecord(record);
                if (journalRecord != null) WeaveRecord(journalRecord);
            }
        }

        internal static bool HasTemplateFor(string record)
        {
            Template template;
            return record != null && Templates.TryGetValue(record, out template) &&
                   template != null && template.Actor != null;
        }

        /// <summary>
        /// Copies the loaded prefab into the cache and makes the template own pinnedScene; on
        /// success it is released only by DropTemplate. When this returns false, the caller still
        /// owns the pin.
        /// </summary>
        internal static bool StoreTemplate(string record, GameObject source, string pinnedScene)
        {
            if (!WeaverRecruitSpawn.ValidatePrefab(source)) return false;
            if (holder == null)
            {
                holder = new GameObject("Weaver Woven Templates");
                holder.SetActive(false);
                holder.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }

            // Replacing a record first destroys its old copy and releases that copy's pin, so each
            // record holds only one pin at a time.
            DropTemplate(record);
            Template template = new Template();
            template.PinnedScene = pinnedScene;
            template.Actor = UnityEngine.Object.Instantiate(source, holder.transform, true);
            // For example, "Bug(Clone)" becomes "Bug"; spawned allies later add " (Woven)" to this
            // name.
            template.Actor.name = source.name.Replace("(Clone)", string.Empty).Trim();
            template.Actor.SetActive(true);
            WeaverRecruitSpawn.PrepareTemplate(template.Actor);
            StripSceneBindings(template.Actor);

            Templates[record] = template;
            // The record is moved to the end before trimming, so with a limit of eight the new
            // template is never the one evicted.
            TemplateOrder.Remove(record);
            TemplateOrder.Add(record);
            TrimTemplates();
            WeaverCrestPlugin.ModLog.LogInfo("Woven template ready: '" + template.Actor.name +
                                             "' for '" + record + "' (loaded resource lease '" +
                                             pinnedScene + "').");
            return true;
        }

        /// <summary>
        /// Does nothing for an unknown record; otherwise it destroys the copy and releases the
        /// pinned resource it owned.
        /// </summary>
        private static void DropTemplate(string record)
        {
            Template template;
            if (!Templates.TryGetValue(record, out template)) return;
            Templates.Remove(record);
            TemplateOrder.Remove(record);
            if (template != null)
            {
                if (template.Actor != null) UnityEngine.Object.Destroy(template.Actor);
                WeaverScenePins.Release(template.PinnedScene);
            }
        }

        private static void StripSceneBindings(GameObject actor)
        {
            // Immediate removal is needed because SpawnFromTemplate may copy this template in the
            // same frame.
            WeaverRecruitLifetime.Detach(actor, true);
        }

        private static void TrimTemplates()
        {
            // For example, storing a ninth record drops TemplateOrder[0] and leaves eight.
            while (TemplateOrder.Count > MaxTemplates)
            {
                string victim = TemplateOrder[0];
                DropTemplate(victim);
            }
        }

        internal static void OnPreloadFailed(string record)
        {
            // Only a failure for the weave that is waiting tells the player; failures of
            // background preloads stay silent.
            if (pendingWeave != record) return;
            pendingWeave = null;
            WeaverRecruitCommands.ShowMessage("这只敌人无法被编织", "This enemy could not be woven");
        }

        /// <summary>
        /// Handles the weave command: a 0.6 s unscaled cooldown, then the hero checks, then
        /// choosing which favourite to weave.
        /// </summary>
        internal static void TryWeave()
        {
            float now = Time.unscaledTime;
            HeroController hero = HeroController.instance;
            if (now < nextWeaveAt || hero == null || hero.cState.dead ||
                hero.cState.transitioning || !hero.isHeroInPosition) return;
            nextWeaveAt = now + 0.6f;

            List<EnemyJournalRecord> list = GetFavourites();
            string keyName = WeaverRecruitCommands.KeyName();
            if (list.Count == 0)
            {
                WeaverRecruitCommands.ShowMessage("尚未收藏敌人：在图鉴中选中可招募的敌人，按 " + keyName + " 收藏",
                    "No favourites: select a recruitable journal entry and press " + keyName);
                return;
            }

            // Rotation through the favourites: with [A, B, C] and B woven last, start is 2, so C
            // is tried, then A, then B. Records that are in a failure cooldown are skipped.
            int start = 0;
            for (int i = 0; i < list.Count; i++)
                if (list[i].name == lastWovenRecord) { start = (i + 1) % list.Count; break; }
            EnemyJournalRecord record = null;
            for (int attempt = 0; attempt < list.Count && record == null; attempt++)
            {
                EnemyJournalRecord candidate = list[(start + attempt) % list.Count];
                if (!WeaverWovenPreload.HasFailed(candidate.name)) record = candidate;
            }
            if (record == null)
            {
                WeaverRecruitCommands.ShowMessage("收藏的敌人都无法被编织", "No favourite can be woven");
                return;
            }
            // Silk is checked before lastWovenRecord is updated, so having too little silk does
            // not advance the rotation. Silk is actually taken in WeaveRecord, which checks it
            // again.
            if (!HasEnoughSilk()) return;
            lastWovenRecord = record.name;

            if (HasTemplateFor(record.name))
            {
                WeaveRecord(record);
                return;
            }

            // Cache miss: ask the preloader for this record and weave it once
            // its template is ready.
            pendingWeave = record.name;
            // A record that is already queued or loading is left as it is, rather than being moved
            // to the front again.
            if (!WeaverWovenPreload.IsPending(record.name))
                WeaverWovenPreload.Request(record.name, true);
        }

        private static bool HasEnoughSilk()
        {
            PlayerData pd = PlayerData.instance;
            if (pd != null && pd.silk >= WeaveSilkCost) return true;
            WeaverRecruitCommands.ShowMessage("丝线不足：编织需要 " + WeaveSilkCost + " 格丝线",
                "Not enough silk: weaving costs " + WeaveSilkCost);
            return false;
        }

        /// <summary>
        /// Silk is taken before spawning and refunded if the spawn fails. Earlier allies are
        /// unravelled only after the new one exists, so a failure keeps the current ally.
        /// </summary>
        private static void WeaveRecord(EnemyJournalRecord record)
        {
            HeroController hero = HeroController.instance;
            Template template;
            if (!WeaverRecruitSpawn.IsHeroReady() ||
                !Templates.TryGetValue(record.name, out template) || template == null ||
                template.Actor == null || !HasEnoughSilk()) return;

            hero.TakeSilk(WeaveSilkCost);

            GameObject newAlly = SpawnFromTemplate(record, template);
            if (newAlly == null)
            {
                // The failed template is discarded and the preloader moves to the next source for
                // this record, with a one-second cooldown.
                DropTemplate(record.name);
                WeaverWovenPreload.RejectTemplate(record.name);
                hero.AddSilk(WeaveSilkCost, false);
                WeaverRecruitCommands.ShowMessage("编织失败，丝线已返还；原队友保留",
                    "Weaving failed; silk refunded and current ally kept");
                return;
            }

            BurstExisting(newAlly);
            current = newAlly.GetComponent<WeaverNeedolinCharm>();

            // Weaving counts as a use, so this record becomes the last candidate for eviction.
            TemplateOrder.Remove(record.name);
            TemplateOrder.Add(record.name);
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects and objects outside any scene. The
        /// scene check skips the latter, and keep spares the ally that was just spawned.
        /// </summary>
        private static void BurstExisting(GameObject keep)
        {
            current = null;
            WeaverWovenMarker[] actors =
                Resources.FindObjectsOfTypeAll<WeaverWovenMarker>();
            for (int i = 0; i < actors.Length; i++)
            {
                GameObject actor = actors[i] != null ? actors[i].gameObject : null;
                if (actor == null || actor == keep) continue;
                if (!actor.scene.IsValid()) continue;
                BurstActor(actor);
            }
        }

        /// <summary>
        /// Dead actors are left alone and are not destroyed here. Live ones refund silk in
        /// proportion to their remaining health, then are dismissed and destroyed.
        /// </summary>
        private static void BurstActor(GameObject actor)
        {
            HealthManager hm = actor.GetComponent<HealthManager>();
            WeaverNeedolinCharm charm = actor.GetComponent<WeaverNeedolinCharm>();
            if (hm != null && hm.GetIsDead()) return;

            if (hm != null)
            {
                float ratio = Mathf.Clamp01(hm.hp / (float)WovenHealth);
                // orbs = max(1, round(9 × hp/80)). For example, hp 60 gives 6.75, which rounds to
                // 7; hp 2 gives 0.225, which rounds to 0 and is raised to 1.
                int orbs = Mathf.Max(1, Mathf.RoundToInt(WeaveSilkCost * ratio));
                bool present = actor.activeInHierarchy &&
                    (charm == null || !charm.IsTransferring);
                HeroController hero = HeroController.instance;
                // An ally that is inactive or being transferred has no position that can be used,
                // so its orbs and effect appear just above the hero instead.
                Bounds bounds = present || hero == null
                    ? WeaverRecruitWarp.GetActorBounds(actor)
                    : new Bounds(hero.transform.position + Vector3.up * 0.5f, Vector3.one);
                for (int i = 0; i < orbs; i++)
                {
                    Vector3 offset = new Vector3(
                        UnityEngine.Random.Range(-0.35f, 0.35f),
                        UnityEngine.Random.Range(-0.35f, 0.35f), 0f);
                    WeaverHealingSilkOrb.SpawnSilkRefund(bounds.center + offset);
                }
                WeaverRecruitWarp.PlayEffect(true, bounds.center,
                    Mathf.Max(bounds.size.x, bounds.size.y));
                WeaverRecruitWarp.PlaySound(bounds.center);
                WeaverCrestPlugin.ModLog.LogInfo("Woven ally '" + actor.name + "' unravelled into " + orbs +
                    " silk orb(s) (hp=" + hm.hp + ", present=" + present +
                    ", adapter=" + (charm != null) + ").");
                if (!present)
                {
                    List<string> chain = new List<string>();
                    // Diagnostic chain of up to eight ancestors, each marked if it is inactive,
                    // for working out why the ally was absent.
                    for (Transform cursor = actor.transform; cursor != null && chain.Count < 8;
                         cursor = cursor.parent)
                        chain.Add(cursor.name + (cursor.gameObject.activeSelf ? "" : "(inactive)"));
                    WeaverCrestPlugin.ModLog.LogWarning("Woven ally was not present: scene='" +
                        actor.scene.name + "', chain=" + string.Join(" < ", chain.ToArray()) +
                        ", transferring=" + (charm != null && charm.IsTransferring) +
                        ", adapterEnabled=" + (charm != null && charm.enabled) + ".");
                }
            }
            else
            {
                WeaverCrestPlugin.ModLog.LogInfo("Woven ally '" + actor.name + "' removed without silk (no HealthManager).");
            }

            if (charm != null) charm.DismissWoven();
            UnityEngine.Object.Destroy(actor);
        }

        /// <summary>
        /// Builds a live ally from a template. Any exception along the way destroys the copy and
        /// returns null, and the staging object is always destroyed.
        /// </summary>
        private static GameObject SpawnFromTemplate(EnemyJournalRecord record,
                                                    Template template)
        {
            HeroController hero = HeroController.instance;
            GameObject staging = new GameObject("Weaver Woven Staging");
            // The inactive staging parent keeps the new copy from waking up while it is set up.
            // The copy is then made inactive itself, so it stays asleep after leaving staging.
            staging.SetActive(false);
            GameObject actor = null;

            try
            {
                actor = UnityEngine.Object.Instantiate(template.Actor, staging.transform, false);
                actor.SetActive(false);
                actor.name = template.Actor.name + " (Woven)";
                actor.AddComponent<WeaverWovenMarker>();

                List<WeaverRecruitSpawn.StagedFsm> pausedFsms =
                    WeaverRecruitSpawn.StageFsms(actor);

                actor.transform.position = hero.transform.position;
                // SceneManager.MoveGameObjectToScene works only on root objects, so the actor is
                // unparented first, keeping its world position.
                actor.transform.SetParent(null, true);
                SceneManager.MoveGameObjectToScene(actor, SceneManager.GetActiveScene());

                HealthManager hm = actor.GetComponent<HealthManager>();
                if (hm == null)
                    throw new InvalidOperationException("template has no HealthManager");
                // Both the initial and the current health are set to 80, and all money, shard and
                // item drops are cleared.
                if (InitialHpField != null) InitialHpField.SetValue(hm, WovenHealth);
                hm.hp = WovenHealth;
                hm.SetGeoSmall(0);
                hm.SetGeoMedium(0);
                hm.SetGeoLarge(0);
                hm.SetShellShards(0);
                hm.ClearItemDropsBattleScene();
                EnemyDeathEffects effects = actor.GetComponent<EnemyDeathEffects>();
                if (effects != null && JournalRecordField != null)
                    JournalRecordField.SetValue(effects, null);
                if (BattleSceneField != null) BattleSceneField.SetValue(hm, null);

                WeaverRecruitAssetLease assetLease = actor.GetComponent<WeaverRecruitAssetLease>();
                if (assetLease == null)
                    assetLease = actor.AddComponent<WeaverRecruitAssetLease>();
                // The ally acquires its own pin on the template's resource, so the pin stays held
                // even if the template is later dropped.
                assetLease.Bind(template.PinnedScene, true);

                actor.SetActive(true);
                // Activation can trip the actor's own scripts into switching it off again; in that
                // case the weave is abandoned.
                if (!actor.activeInHierarchy)
                    throw new InvalidOperationException(
                        "native activation disabled the recruit before conversion");

                string resourceError;
                if (!WeaverRecruitSpawn.ValidateResources(actor, out resourceError))
                    throw new InvalidOperationException(resourceError);

                WeaverRecruitWarp.HiddenActor hidden =
                    WeaverRecruitWarp.HiddenActor.Hide(actor, false);
                WeaverNeedolinCharm charm =
                    WeaverNeedolinCharm.ConvertWovenAlly(hm);
                if (charm == null)
                {
                    // The actor is shown again before throwing, so the failure path does not leave
                    // it hidden.
                    hidden.Show();
                    throw new InvalidOperationException(
                        "recruit adapter refused the woven actor");
                }
                charm.PinSourceScene(template.PinnedScene);
                charm.ProfileRecord = record.name;
                // Physics is synced so the arrival search sees the actor at the hero's position.
                // The search is told whether the body's gravity scale is effectively zero.
                Physics2D.SyncTransforms();
                Rigidbody2D arrivalBody = actor.GetComponent<Rigidbody2D>();
                Vector3 safe = WeaverRecruitWarp.FindArrivalRoot(actor,
                    arrivalBody != null && Mathf.Abs(arrivalBody.gravityScale) < 0.01f, 0);
                actor.transform.position = safe;
                if (hidden.Body != null) hidden.Body.position = safe;

                // Start the staged FSMs only after the final position is committed.
                charm.ActivateStagedFsms(pausedFsms);
                // The reveal coroutine shows the actor again and starts its native behaviour.
                WeaverRecruitmentPerformance.Run(RevealWoven(actor, hidden));

                WeaverCrestPlugin.ModLog.LogInfo("Woven ally '" + actor.name +
                    "' from journal '" + record.name + "' (hp=" + WovenHealth +
                    ", cost=" + WeaveSilkCost + " silk).");
                return actor;
            }
            catch (Exception e)
            {
                WeaverCrestPlugin.ModLog.LogError("Weaving '" + record.name + "' failed: " + e);
                if (actor != null)
                {
                    WeaverNeedolinCharm charm = actor.GetComponent<WeaverNeedolinCharm>();
                    if (charm != null) charm.DismissWoven();
                    UnityEngine.Object.Destroy(actor);
                }
                return null;
            }
            finally
            {
                // If the failure came before the actor was unparented, destroying staging also
                // takes the copy with it.
                UnityEngine.Object.Destroy(staging);
            }
        }

        /// <summary>
        /// Plays the arrival effect, waits one frame before starting native behaviour, then waits
        /// 80% of the launch duration. The finally block makes Show run however the coroutine ends.
        /// </summary>
        private static IEnumerator RevealWoven(GameObject actor, WeaverRecruitWarp.HiddenActor hidden)
        {
            try
            {
                Bounds bounds = WeaverRecruitWarp.GetActorBounds(actor);
                WeaverRecruitWarp.PlayEffect(false, bounds.center,
                    Mathf.Max(bounds.size.x, bounds.size.y));
                WeaverRecruitWarp.PlaySound(bounds.center);
                yield return null;
                if (actor != null)
                {
                    try
                    {
                        WeaverRecruitSpawn.StartNativeBehaviour(actor);
                    }
                    catch (Exception e)
                    {
                        WeaverCrestPlugin.ModLog.LogError("Woven startup failed for '" +
                            actor.name + "': " + e);
                    }
                }
                yield return new WaitForSeconds(WeaverRecruitWarp.LaunchDuration * 0.8f);
            }
            finally
            {
                hidden.Show();
            }
        }

        internal static void OnJournalSelection(JournalItemManager manager,
                                                InventoryItemSelectable selectable)
        {
            selectedManager = manager;
            // Selecting anything that is not a journal entry sets the stored entry to null.
            selectedEntry = selectable as JournalEntryItem;
        }

        /// <summary>
        /// Returns true when the shortcut was handled, either by a message or by a toggle, and
        /// false when no visible, active entry is selected. An entry that cannot be recruited but
        /// is already a favourite can still be removed.
        /// </summary>
        internal static bool TryToggleSelectedFavourite()
        {
            JournalEntryItem entry = selectedEntry;
            if (entry == null || selectedManager == null || !entry.isActiveAndEnabled ||
                !selectedManager.isActiveAndEnabled || entry.Record == null || !entry.Record.IsVisible)
                return false;

            EnemyJournalRecord record = entry.Record;
            if (!IsRecruitable(record) && !IsFavourite(record))
            {
                WeaverRecruitCommands.ShowMessage("该敌人无法招募", "This enemy cannot be recruited");
                return true;
            }

            bool newValue = !IsFavourite(record);
            SetFavourite(record, newValue);
            // A new favourite is preloaded straight away, so a later weave usually finds its
            // template ready.
            if (newValue && !HasTemplateFor(record.name))
                WeaverWovenPreload.Request(record.name, true);
            RefreshBadge(entry);
            // Redisplaying the entry makes the description postfix rebuild the note for the new
            // state.
            try { selectedManager.SetDisplay(entry); } catch (Exception) { }

            WeaverCrestPlugin.ModLog.LogInfo("Journal favourite " +
                (newValue ? "added" : "removed") + ": '" + record.name + "'.");
            return true;
        }

        /// <summary>
        /// Returns null for hidden records and for records that are neither recruitable nor
        /// favourites; otherwise it returns a localized usage line for the shortcut key.
        /// </summary>
        internal static string DescribeRecord(EnemyJournalRecord record)
        {
            if (record == null || !record.IsVisible || (!IsRecruitable(record) && !IsFavourite(record)))
                return null;

            bool chinese = WeaverAbilityMarker.Chinese;
            string keyName = WeaverRecruitCommands.KeyName();
            if (IsFavourite(record))
                return chinese
                    ? "【已收藏】下 + " + keyName + "：消耗 " + WeaveSilkCost +
                      " 格丝线编织一只（再按 " + keyName + " 取消收藏）"
                    : "[Favourite] Down + " + keyName + ": weave one for " +
                      WeaveSilkCost + " silk (" + keyName + " to unfavourite)";
            return chinese
                ? "可招募：按 " + keyName + " 收藏，之后可随时用 下 + " + keyName + " 编织"
                : "Recruitable: press " + keyName + " to favourite, then weave it anywhere with Down + " + keyName;
        }

        /// <summary>
        /// Reuses the named badge child and hides it rather than destroying it. Its sorting order
        /// is set two above the journal icon.
        /// </summary>
        internal static void RefreshBadge(JournalEntryItem entry)
        {
            if (entry == null) return;
            Transform existing = entry.transform.Find("Weaver Favourite Badge");
            bool favourite = entry.Record != null && entry.Record.IsVisible && IsFavourite(entry.Record);
            if (!favourite)
            {
                if (existing != null) existing.gameObject.SetActive(false);
                return;
            }

            SpriteRenderer icon = JournalIconField != null
                ? JournalIconField.GetValue(entry) as SpriteRenderer
                : null;

            // The badge is placed 80% out along the journal icon's upper-right
            // diagonal. Without an icon renderer a fixed local offset is used.
            GameObject go;
            if (existing != null)
            {
                go = existing.gameObject;
            }
            else
            {
                go = new GameObject("Weaver Favourite Badge");
                go.layer = entry.gameObject.layer;
                go.transform.SetParent(entry.transform, false);
                SpriteRenderer badgeRenderer = go.AddComponent<SpriteRenderer>();
                badgeRenderer.sprite = WeaverAbilityMarker.LoadIcon(3);
                if (icon != null)
                {
                    badgeRenderer.sortingLayerID = icon.sortingLayerID;
                    badgeRenderer.sortingOrder = icon.sortingOrder + 2;
                }
                go.AddComponent<NestedFadeGroupSpriteRenderer>();
            }

            SpriteRenderer sr = go.GetComponent<SpriteRenderer>();
            float targetDiameter = 1f;
            Vector3 localOffset = new Vector3(0.45f, 0.45f, -0.01f);
            if (icon != null && icon.sprite != null)
            {
                Bounds iconBounds = icon.sprite.bounds;
                Vector3 extents = iconBounds.extents;
                Vector3 scale = icon.transform.lossyScale;
                // Example: for icon extents (0.5, 0.5) at scale 1, targetDiameter is 1 and the
                // badge sits 0.4 right and 0.4 up from the icon centre.
                targetDiameter = Mathf.Max(extents.x * scale.x, extents.y * scale.y) * 2f;
                Vector3 worldOffset = icon.transform.position +
                    new Vector3(extents.x * scale.x * 0.8f, extents.y * scale.y * 0.8f, -0.01f);
                localOffset = entry.transform.InverseTransformPoint(worldOffset);
            }
            go.transform.localPosition = localOffset;

            // Size the badge by diameter, compensating for the parent's lossy scale.
            if (sr != null && sr.sprite != null)
            {
                Bounds bounds = sr.sprite.bounds;
                float nativeDiameter = Mathf.Max(bounds.size.x, sr.sprite.bounds.size.y);
                Vector3 parentScale = entry.transform.lossyScale;
                // Example: a target of 1 gives 0.4 in world units. A sprite with native diameter 2
                // gives 0.2, and a parent lossy scale of 0.5 makes the local scale 0.4.
                float desiredWorldDiameter = targetDiameter * 0.4f;
                float localScale = nativeDiameter > 0.0001f
                    ? desiredWorldDiameter / nativeDiameter : 1f;
                go.transform.localScale = new Vector3(
                    localScale / Mathf.Max(0.0001f, Mathf.Abs(parentScale.x)),
                    localScale / Mathf.Max(0.0001f, Mathf.Abs(parentScale.y)), 1f);
            }
            go.SetActive(true);
        }

        internal static void ShutdownAll()
        {
            current = null;
            pendingWeave = null;
            // The keys are copied first because DropTemplate removes entries from the dictionary
            // while the loop runs.
            foreach (string record in new List<string>(Templates.Keys).ToArray())
                DropTemplate(record);
            TemplateOrder.Clear();
            // Resetting the preloader bumps its generation, so any worker still running stops at
            // its next check.
            WeaverWovenPreload.Reset();
            if (holder != null) { UnityEngine.Object.Destroy(holder); holder = null; }
        }
    }
}

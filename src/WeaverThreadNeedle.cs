/*
 * Registers a blue tool, cloned from an existing one, that changes the hero's silk skills while it
 * is equipped. It speeds up each skill's startup, active and recovery phases, and lowers a skill's
 * damage when that skill is cast repeatedly. PaidCast and Commit record a damage multiplier per
 * skill through WeaverThreadNeedlePolicy. HeroRate, ActionRate and AnimationRate turn the current
 * skill FSM state into a playback rate. Spawned objects carry a WeaverThreadNeedleStamp holding
 * their skill, damage and rate, and Stamp copies the stamp from SpawnSource onto new objects while
 * SpawnSource is set. Per-skill state is cleared when the hero instance changes or the tool stops
 * applying.
 */
using BepInEx.Configuration;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace WeaverCrestMod
{
    internal static class WeaverThreadNeedle
    {
        internal const string ToolId = "Weaver_ThreadNeedle";
        /// <summary>
        /// owner is the hero whose skill FSM is cached in skills; the Skills getter refreshes both
        /// when HeroController.instance changes.
        /// </summary>
        static ToolItem tool; static HeroController owner; static PlayMakerFSM skills;
        internal static ConfigEntry<float> Startup, Recovery, Active, RuneStartup, RuneRecovery, RuneActive, Window;
        internal static ConfigEntry<bool> DebugCasts;
        static readonly FieldInfo SkillField = AccessTools.Field(typeof(HeroController), "skillEventTarget");
        static readonly WeaverThreadNeedlePolicy Policy = new WeaverThreadNeedlePolicy();
        /// <summary>
        /// Holds the latest damage multiplier for each skill, which Stamp reads when that skill's
        /// objects are stamped.
        /// </summary>
        static readonly Dictionary<string, float> CastDamage = new Dictionary<string, float>();
        /// <summary>
        /// While SpawnSource is non-null, Stamp copies its values onto new roots instead of reading
        /// CastDamage. While SpawnSkill is non-null, StampDamager does nothing.
        /// </summary>
        internal static string SpawnSkill; internal static WeaverThreadNeedleStamp SpawnSource;

        internal static bool IsRegistered => tool != null;
        internal static bool Equipped => tool != null && tool.IsEquipped;

        internal static void Configure(ConfigFile config)
        {
            // Time settings are fractions of native duration and the applied rate is their
            // inverse, so .8 plays 1.25× as fast and a .4 recovery plays 2.5× as fast.
            Startup = Bind(config, "StartupTime", .8f, "前摇耗时比例；越小越快。", .2f, 1f);
            Recovery = Bind(config, "RecoveryTime", .4f, "后摇耗时比例；越小越快。", .2f, 1f);
            Active = Bind(config, "ActiveTime", .8f, "施法中耗时比例；灵丝风暴持续阶段不受影响。", .25f, 1f);
            RuneStartup = Bind(config, "RuneStartupTime", .5f, "符文之怒前摇耗时比例。", .2f, 1f);
            RuneRecovery = Bind(config, "RuneRecoveryTime", .45f, "符文之怒后摇耗时比例。", .2f, 1f);
            RuneActive = Bind(config, "RuneActiveTime", .5f, "符文之怒形成与爆炸耗时比例。", .2f, 1f);
            // Seconds a skill must go uncast before its next cast returns to the first tier
            // (0.87); allowed range is 0.1 to 30.
            Window = Bind(config, "DecayWindowSeconds", 8f, "同技能闲置多久后恢复87%伤害。成功施放其他灵丝技能立即恢复一档。暂停不计时。", .1f, 30f);
            DebugCasts = WeaverReleaseConfig.Bind(config, "Thread Needle", "LogCasts", false, "记录挑线针每次施放的伤害倍率，供测试。 ");
        }
        static ConfigEntry<float> Bind(ConfigFile c, string k, float v, string d, float min, float max) =>
            WeaverReleaseConfig.Bind(c, "Thread Needle", k, v, new ConfigDescription(d, new AcceptableValueRange<float>(min, max)));
        /// <summary>
        /// Writes a non-public field by name through reflection.
        /// </summary>
        static void Set(object o, Type t, string n, object v) => AccessTools.Field(t, n).SetValue(o, v);

        internal static void Register(ToolItemManager manager)
        {
            var items = AccessTools.Field(typeof(ToolItemManager), "toolItems").GetValue(manager) as ToolItemList;
            if (items == null) return;
            // Safe to call again: a second call finds the clone by its id and only refreshes the
            // cached reference.
            tool = items.GetByName(ToolId); if (tool != null) return;
            var basic = items.GetByName("Longneedle") as ToolItemBasic;
            // Falls back to the first blue ToolItemBasic when Longneedle is missing or not blue.
            if (basic == null || basic.Type != ToolItemType.Blue) foreach (ToolItem item in items) if (item is ToolItemBasic && item.Type == ToolItemType.Blue) { basic = (ToolItemBasic)item; break; }
            if (basic == null) return;
            // The clone keeps the template's art and behaviour, while its unlock test is cleared
            // and it gets its own name.
            var clone = UnityEngine.Object.Instantiate(basic); WeaverProgression.ClearTemplateUnlockTest(clone); clone.name = ToolId; clone.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Set(clone, typeof(ToolItem), "type", ToolItemType.Blue); Set(clone, typeof(ToolItem), "baseStorageAmount", 0); Set(clone, typeof(ToolItem), "unlockStartAmount", 0);
            Set(clone, typeof(ToolItem), "preventStorageIncrease", true); Set(clone, typeof(ToolItem), "isCounted", false);
            Set(clone, typeof(ToolItemBasic), "displayName", new TeamCherry.Localization.LocalisedString("WeaverCrest", "THREAD_NEEDLE_NAME"));
            Set(clone, typeof(ToolItemBasic), "description", new TeamCherry.Localization.LocalisedString("WeaverCrest", "THREAD_NEEDLE_DESC"));
            items.Add(clone); tool = clone; EnsureUnlocked();
            WeaverCrestPlugin.ModLog.LogInfo("Registered Thread Needle blue tool (native Longneedle icon pending bespoke art).");
        }
        internal static ToolItem Tool => tool;
        /// <summary>
        /// Does nothing until both the tool and PlayerData exist, so it can be called early and
        /// then again later.
        /// </summary>
        internal static void EnsureUnlocked() { if (tool == null || PlayerData.instance == null) return; WeaverProgression.SyncTool(tool, WeaverProgression.ThreadNeedleFound); }

        internal static PlayMakerFSM Skills
        {
            get
            {
                // A new hero instance invalidates the cached FSM and all recorded damage tiers.
                if (owner != HeroController.instance) { owner = HeroController.instance; skills = null; Reset(); }
                if (owner != null && skills == null) skills = SkillField.GetValue(owner) as PlayMakerFSM;
                return skills;
            }
        }
        internal static void Reset() { Policy.Clear(); CastDamage.Clear(); }
        internal static void Tick()
        {
            // Reading Skills runs its hero-change check on every tick.
            var _ = Skills;
            // Unequipping, death, hazard death or a room transition wipes the tiers, so damage
            // starts again at 0.87.
            if (!Equipped || owner == null || owner.cState.dead || owner.cState.hazardDeath || owner.cState.transitioning) Reset();
        }
        /// <summary>
        /// Parry is not listed: SkillForState maps it and it is committed, but it gets no damage
        /// reduction and no rate change.
        /// </summary>
        internal static bool Affected(string skill) =>
            skill == "Silk Spear" || skill == "Silk Charge" || skill == "Silk Boss Needle" || skill == "Silk Bomb" || skill == "Thread Sphere";
        /// <summary>
        /// Maps a skill FSM state name to a skill by name or prefix. Checks run in order so the
        /// first match wins, and an unrecognised state returns null.
        /// </summary>
        internal static string SkillForState(string state)
        {
            if (state.StartsWith("N Throw") || state.StartsWith("N throw") || state.StartsWith("Needle") || state == "Start Throw" || state.StartsWith("Damager ") || state.StartsWith("Silkspear")) return "Silk Spear";
            if (state.StartsWith("Silk Charge")) return "Silk Charge";
            if (state.StartsWith("BossNeedle") || state.StartsWith("Boss Needle") || state.StartsWith("B Needle")) return "Silk Boss Needle";
            if (state.StartsWith("A Sphere") || state == "Extend") return "Thread Sphere";
            if (state.StartsWith("Silk Bomb") || state.StartsWith("S Bomb") || state == "Random Blasts" || state == "Blast Enemy" || state == "Initial Silk Cost" || state == "Sonar Cast Effects") return "Silk Bomb";
            if (state.StartsWith("Parry")) return "Parry";
            return null;
        }
        internal static void PaidCast(FsmStateAction action)
        {
            if (!Equipped || Skills == null || action.Fsm != Skills.Fsm) return;
            string state = action.State.Name;
            // Only each skill's entry state counts, so a cast commits once even though it passes
            // through many states.
            if (state != "Start Throw" && state != "Silk Charge Begin" && state != "BossNeedle Cast" && state != "Silk Bomb Start" && state != "Silk Bomb Restart" && state != "A Sphere Start" && state != "Parry Start") return;
            Commit(SkillForState(state));
        }
        internal static void Commit(string skill)
        {
            if (!Equipped || skill == null) return;
            // Every committed cast, Parry included, goes through Policy, because any cast can step
            // the other skills' tiers back up.
            float damage = Policy.Cast(skill, Time.time, Window.Value, Affected(skill));
            CastDamage[skill] = damage;
            if (DebugCasts.Value) WeaverCrestPlugin.ModLog.LogInfo("Thread Needle: " + skill + " damage=" + damage);
        }
        internal static float HeroRate()
        {
            // Returns 1, meaning native speed, when the tool is off or the hero is dead, recoiling
            // or transitioning.
            if (!Equipped || Skills == null || owner == null || owner.cState.dead || owner.cState.recoiling || owner.cState.transitioning) return 1f;
            string state = Skills.ActiveStateName; string skill = SkillForState(state);
            if (!Affected(skill)) return 1f;
            // The phase comes from state names, and a state that is neither recovery nor startup
            // counts as active.
            bool recovery = state.Contains("Recover") || state == "Needle Catch" || state == "Silk Bomb End" || state == "Silk Bomb End Force" || state == "A Sphere End";
            bool startup = state.Contains("Antic") || state == "Silk Bomb Start" || state == "Silk Bomb Restart" || state == "A Sphere Repeat";
            // Thread Sphere's active phase keeps native timing; only its startup and end states
            // are sped up.
            if (skill == "Thread Sphere" && !recovery && !startup) return 1f;
            bool rune = skill == "Silk Bomb";
            // Silk Bomb uses the Rune settings. For example, RuneStartup .5 gives rate 2 in its
            // startup states, while a Silk Spear recovery at .4 gives 2.5.
            return 1f / (recovery ? rune ? RuneRecovery.Value : Recovery.Value : startup ? rune ? RuneStartup.Value : Startup.Value : rune ? RuneActive.Value : Active.Value);
        }
        internal static float ActionRate(FsmStateAction action)
        {
            if (Skills != null && action.Fsm == Skills.Fsm) return HeroRate();
            // Actions on other FSMs take the rate of the nearest stamp on their owner or an
            // ancestor, or native speed if there is none.
            var source = action.Owner != null ? action.Owner.GetComponentInParent<WeaverThreadNeedleStamp>() : null;
            return source == null ? 1f : source.Rate;
        }
        internal static float AnimationRate(tk2dSpriteAnimator animator)
        {
            // Animators on the hero follow the live FSM phase; any other animator uses a stamp in
            // the same way as ActionRate.
            if (HeroController.instance != null && animator.gameObject == HeroController.instance.gameObject) return HeroRate();
            var source = animator.GetComponentInParent<WeaverThreadNeedleStamp>();
            return source == null ? 1f : source.Rate;
        }
        internal static void Stamp(GameObject root, string skill)
        {
            // Inheriting from a spawning source takes priority and skips the Equipped check, so
            // child objects match their source's skill and speed.
            if (root != null && SpawnSource != null)
            {
                var inheritedStamp = root.GetComponent<WeaverThreadNeedleStamp>(); if (inheritedStamp == null) inheritedStamp = root.AddComponent<WeaverThreadNeedleStamp>();
                inheritedStamp.Configure(SpawnSource.Skill, SpawnSource.Damage, SpawnSource.Rate);
                return;
            }
            if (root == null || !Equipped || !Affected(skill)) return;
            // A skill with no recorded cast gets no stamp.
            if (!CastDamage.TryGetValue(skill, out float damage)) return;
            var stamp = root.GetComponent<WeaverThreadNeedleStamp>(); if (stamp == null) stamp = root.AddComponent<WeaverThreadNeedleStamp>();
            // Objects get the active-phase rate: Thread Sphere stays at 1, Silk Bomb uses
            // RuneActive and the others use Active, so Active .8 gives 1.25.
            stamp.Configure(skill, damage, skill == "Thread Sphere" ? 1f : 1f / (skill == "Silk Bomb" ? RuneActive.Value : Active.Value));
        }
        internal static void StampDamager(DamageEnemies damager)
        {
            if (SpawnSkill != null || !Equipped || Skills == null) return;
            // Hero FSM variables that hold the root objects of three skills' damagers.
            string[] names = { "Needle Throw Parent", "Silk Charge Damager", "Sphere Ball" };
            foreach (string name in names)
            {
                var variable = Skills.FsmVariables.FindFsmGameObject(name); var root = variable != null ? variable.Value : null;
                // Matches the damager itself or any of its descendants, then stamps the whole
                // root.
                if (root != null && (damager.gameObject == root || damager.transform.IsChildOf(root.transform)))
                {
                    Stamp(root, name == "Needle Throw Parent" ? "Silk Spear" : name == "Sphere Ball" ? "Thread Sphere" : "Silk Charge");
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Carries a skill's damage multiplier and speed on a spawned object. It applies the rate to
    /// child Animators and, except for Thread Sphere, to particle systems, and it remembers the
    /// original values so they can be restored.
    /// </summary>
    internal sealed class WeaverThreadNeedleStamp : MonoBehaviour
    {
        internal string Skill;
        internal float Damage = 1f;
        internal float Rate = 1f;
        readonly Dictionary<Animator, float> animatorSpeeds = new Dictionary<Animator, float>();
        readonly Dictionary<ParticleSystem, float> particleSpeeds = new Dictionary<ParticleSystem, float>();
        readonly Dictionary<FsmFloat, float> spacing = new Dictionary<FsmFloat, float>();

        internal void Configure(string skill, float damage, float rate)
        {
            // Restoring first means a repeated Configure starts from native speeds instead of
            // compounding. Two calls at rate 1.25 give 1.25, not 1.5625.
            Restore();
            Skill = skill; Damage = damage; Rate = rate;
            foreach (var animator in GetComponentsInChildren<Animator>(true)) { animatorSpeeds[animator] = animator.speed; animator.speed *= Rate; }
            // Thread Sphere particles keep native speed, which matches its unscaled active phase.
            if (skill != "Thread Sphere") foreach (var effect in GetComponentsInChildren<ParticleSystem>(true)) { var main = effect.main; particleSpeeds[effect] = main.simulationSpeed; main.simulationSpeed *= Rate; }
            SuppressSpacing();
        }
        /// <summary>
        /// For Silk Bomb, sets each child FSM's Min Spread Distance to zero. The original is stored
        /// only the first time, so a repeated call does not save the zero as the original.
        /// </summary>
        internal void SuppressSpacing() { if (Skill == "Silk Bomb") foreach (PlayMakerFSM fsm in GetComponentsInChildren<PlayMakerFSM>(true)) { var value = fsm.FsmVariables.FindFsmFloat("Min Spread Distance"); if (value != null) { if (!spacing.ContainsKey(value)) spacing[value] = value.Value; value.Value = 0f; } } }
        /// <summary>
        /// Resetting on disable means a reused object starts from neutral values until it is
        /// configured again.
        /// </summary>
        void OnDisable() { Restore(); Skill = null; Damage = Rate = 1f; }
        void OnDestroy() { Restore(); }
        void Restore()
        {
            foreach (var pair in animatorSpeeds) if (pair.Key != null) pair.Key.speed = pair.Value;
            foreach (var pair in particleSpeeds) if (pair.Key != null) { var main = pair.Key.main; main.simulationSpeed = pair.Value; }
            foreach (var pair in spacing) pair.Key.Value = pair.Value;
            animatorSpeeds.Clear(); particleSpeeds.Clear(); spacing.Clear();
        }
    }

    /// <summary>
    /// Tracks a damage tier for each skill. Repeated casts of the same skill step its damage down
    /// 0.87, 0.66, 0.50. A cast of any other skill lifts each skill one tier back up, and a skill
    /// uncast for the full window returns to the top.
    /// </summary>
    internal sealed class WeaverThreadNeedlePolicy
    {
        sealed class Debt { internal int Tier; internal float LastCast; }
        readonly Dictionary<string, Debt> debts = new Dictionary<string, Debt>();
        internal float Cast(string skill, float now, float window, bool affected)
        {
            // Ageing runs before the current cast is priced, so it also covers the current skill's
            // own idle reset.
            foreach (var pair in debts)
            {
                if (now - pair.Value.LastCast >= window) pair.Value.Tier = 0;
                // Example with window 8: Spear at t=0 gives .87 (tier 1), then at t=2 gives .66
                // (tier 2). Bomb at t=3 lowers Spear to tier 1, so Spear at t=4 gives .66 again.
                if (pair.Key != skill) pair.Value.Tier = Math.Max(0, pair.Value.Tier - 1);
            }
            // Unaffected skills such as Parry still age the other tiers, but they keep full damage
            // and get no entry of their own.
            if (!affected) return 1f;
            if (!debts.TryGetValue(skill, out Debt debt)) debts.Add(skill, debt = new Debt());
            float damage = debt.Tier == 0 ? .87f : debt.Tier == 1 ? .66f : .50f;
            // The tier caps at 2, so damage never drops below .50.
            debt.Tier = Math.Min(2, debt.Tier + 1); debt.LastCast = now;
            return damage;
        }
        internal void Clear() => debts.Clear();
    }

    /// <summary>
    /// Drives a cross-slash object by sampling two AnimationClips itself on unscaled time, with its
    /// Animators and AudioSources turned off. On every frame it also keeps a set of named children,
    /// and every collider, switched off.
    /// </summary>
    internal sealed class WeaverCrossSlashNativeTimeline : MonoBehaviour
    {
        AnimationClip ready, attack;
        float started, readyDuration, readyNativeEnd;
        bool attacking;
        Collider2D[] colliders;

        internal void Initialise(AnimationClip readyClip, AnimationClip attackClip, float duration, float nativeEnd)
        {
            ready = readyClip; attack = attackClip; readyDuration = duration; readyNativeEnd = nativeEnd;
            // Colliders are gathered once here, including inactive ones.
            started = Time.unscaledTime; colliders = GetComponentsInChildren<Collider2D>(true);
            foreach (Animator animator in GetComponentsInChildren<Animator>(true)) animator.enabled = false;
            foreach (AudioSource audio in GetComponentsInChildren<AudioSource>(true)) { audio.Stop(); audio.enabled = false; }
            // Applies the first pose at once instead of waiting for the next LateUpdate.
            LateUpdate();
        }

        internal void BeginAttack()
        {
            attacking = true;
            // Restarting the clock makes attack sampling begin from the attack clip's own starting
            // offset.
            started = Time.unscaledTime;
            LateUpdate();
        }

        void LateUpdate()
        {
            if (ready == null || attack == null) return;
            float elapsed = Time.unscaledTime - started;
            // The attack clip is sampled from 0.8333333 s and held at 1.6 s; for example, 0.5 s
            // after BeginAttack samples 1.3333 s.
            if (attacking) attack.SampleAnimation(gameObject, Mathf.Min(1.6f, 0.8333333f + elapsed));
            else ready.SampleAnimation(gameObject, Mathf.Min(readyNativeEnd - 0.001f, elapsed / readyDuration * readyNativeEnd));
            string[] native = { "lace", "attack_circle_glow", "second lace", "black_burst_particles (2)", "Audio Attack" };
            // Re-applied after each sample, so the sampled pose cannot leave these children
            // active.
            foreach (string name in native) { Transform child = transform.Find(name); if (child != null) child.gameObject.SetActive(false); }
            if (colliders != null) foreach (Collider2D collider in colliders) if (collider != null) collider.enabled = false;
        }
    }
}

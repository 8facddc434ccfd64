/*
 * Tests the Thread Needle tool once it is found and equipped in slot 3 of the Weaver crest. It
 * must shorten a Wait-timed antic state of a skills machine, and each later hit from the needle's
 * damager must take less health. The test builds its pieces itself: a hidden "Needle Throw" object
 * with a DamageEnemies child, a Skills machine whose Start Throw state takes silk, and a
 * HealthManager with 100 hp. The finally block restores the crest, silk, tool record and the
 * hero's skill target, then destroys the built objects. TimeWithWait and Frames are internal so
 * that other tests can reuse them.
 */
using System.Linq;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using WeaverCrestMod;
using Xunit;

namespace WeaverCrest.Tests
{
    public class ThreadNeedleTests
    {
        [Fact]
        public void EquippedNeedleSpeedsSilkSkillAnticsAndRepeatedCastsDealLess()
        {
            Loaded.Ensure();
            HeroController hero = HostScene.Hero;
            PlayerData data = PlayerData.instance;
            // The crest data read here is what the finally block writes back.
            ToolCrestsData.Data save = data.ToolEquips.GetData(WeaverCrestPlugin.CrestId);
            int silk = data.silk;
            // Found in Peak_10 and equipped in a blue slot of the Weaver crest.
            WeaverProgression.MarkThreadNeedleFound();
            ToolCrestsData.Data equipped = save;
            // ToList builds a new list, so the slot written next goes into that list and not into
            // the one read from save.
            equipped.Slots = save.Slots.ToList();
            equipped.Slots[3] = new ToolCrestsData.SlotData { EquippedTool = WeaverThreadNeedle.ToolId, IsUnlocked = true };
            data.ToolEquips.SetData(WeaverCrestPlugin.CrestId, equipped);
            data.CurrentCrestID = WeaverCrestPlugin.CrestId;
            // Each cast enters Start Throw, whose TakeSilk costs SilkSkillCost, so silk is set
            // before the three casts.
            data.silk = 9;

            // The game's part: the hero's skills machine with its thrown needle and its antic timed by a Wait.
            GameObject needle = new GameObject("Needle Throw");
            // The needle starts inactive; Cast turns it on only around each hit.
            needle.SetActive(false);
            new GameObject("Damager").AddComponent<DamageEnemies>().transform.SetParent(needle.transform, false);
            PlayMakerFSM skills = WovenMaskTests.Machine(hero.gameObject, "Skills", "Idle", "N Throw Antic", "Start Throw");
            skills.Fsm.GetState("Start Throw").Actions = new FsmStateAction[] { new TakeSilk { amount = new FsmInt { Value = data.SilkSkillCost } } };
            // The machine's "Needle Throw Parent" variable points at the needle object built
            // above.
            skills.FsmVariables.GameObjectVariables = new[] { new FsmGameObject { Name = "Needle Throw Parent", Value = needle } };
            TimeWithWait(skills, "N Throw Antic");
            hero.skillEventTarget = skills;
            HealthManager enemy = new GameObject("Enemy").AddComponent<HealthManager>();
            enemy.hp = 100;
            try
            {
                HostScene.Step(2);
                // 0.30 s at the needle's startup rate (1 / 0.8): 15 frames instead of 18.
                skills.SetState("N Throw Antic");
                // Traced: 0.30 s × 0.8 = 0.24 s, which is 14.4 frames at the 1/60 s step implied
                // by the 18-frame baseline; Frames counts whole steps, so it reads 15.
                Assert.Equal(15, Frames(skills, "N Throw Antic"));

                // Every cast deals a 10-damage hit; the expected losses drop by 2 each time: 9,
                // then 7, then 5.
                Assert.Equal(9, Cast(skills, needle, enemy));
                Assert.Equal(7, Cast(skills, needle, enemy));
                Assert.Equal(5, Cast(skills, needle, enemy));
            }
            finally
            {
                data.CurrentCrestID = string.Empty;
                data.silk = silk;
                data.ToolEquips.SetData(WeaverCrestPlugin.CrestId, save);
                data.SetToolData("Weaver_ThreadNeedle_Found", default);
                // This is called after the found record has been reset to default.
                WeaverThreadNeedle.EnsureUnlocked();
                hero.skillEventTarget = null;
                Object.DestroyImmediate(skills);
                Object.DestroyImmediate(needle);
                Object.DestroyImmediate(enemy.gameObject);
                // One frame lets the restored state apply before the next test runs.
                HostScene.Step(1);
            }
        }

        // The game's part: the state waits 0.30 s, then goes back to Idle.
        internal static void TimeWithWait(PlayMakerFSM skills, string state)
        {
            FsmEvent finished = FsmEvent.GetFsmEvent("FINISHED");
            skills.Fsm.GetState(state).Actions = new FsmStateAction[] { new Wait { time = new FsmFloat { Value = 0.3f }, finishEvent = finished } };
            skills.Fsm.GetState(state).Transitions = new[] { new FsmTransition { FsmEvent = finished, ToState = "Idle" } };
        }

        // Frames stepped until the machine leaves the state.
        internal static int Frames(PlayMakerFSM skills, string state)
        {
            int frames = 0;
            // The cap of 100 stops a state that never exits from hanging the test; in that case
            // 100 is returned and the assertion fails.
            while (skills.ActiveStateName == state && frames < 100)
            {
                HostScene.Step(1);
                frames++;
            }
            return frames;
        }

        // One Silk Spear cast: the paid state, the thrown needle's damager, a 10-damage hit.
        private static int Cast(PlayMakerFSM skills, GameObject needle, HealthManager enemy)
        {
            // Passing through Idle makes each call a fresh entry into Start Throw, so its TakeSilk
            // runs every time.
            skills.SetState("Idle");
            skills.SetState("Start Throw");
            needle.SetActive(true);
            int before = enemy.hp;
            // The hit's Source is the damager child, so it comes from the needle's DamageEnemies.
            enemy.Hit(new HitInstance { Source = needle.GetComponentInChildren<DamageEnemies>().gameObject, DamageDealt = 10, Multiplier = 1f });
            needle.SetActive(false);
            // The return value is the health lost: hp before the hit minus hp after it.
            return before - enemy.hp;
        }
    }
}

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
            ToolCrestsData.Data save = data.ToolEquips.GetData(WeaverCrestPlugin.CrestId);
            int silk = data.silk;
            // Found in Peak_10 and equipped in a blue slot of the Weaver crest.
            WeaverProgression.MarkThreadNeedleFound();
            ToolCrestsData.Data equipped = save;
            equipped.Slots = save.Slots.ToList();
            equipped.Slots[3] = new ToolCrestsData.SlotData { EquippedTool = WeaverThreadNeedle.ToolId, IsUnlocked = true };
            data.ToolEquips.SetData(WeaverCrestPlugin.CrestId, equipped);
            data.CurrentCrestID = WeaverCrestPlugin.CrestId;
            data.silk = 9;

            // The game's part: the hero's skills machine with its thrown needle, and a looping hero clip.
            GameObject needle = new GameObject("Needle Throw");
            needle.SetActive(false);
            new GameObject("Damager").AddComponent<DamageEnemies>().transform.SetParent(needle.transform, false);
            PlayMakerFSM skills = WovenMaskTests.Machine(hero.gameObject, "Skills", "Idle", "N Throw Antic", "Start Throw");
            skills.Fsm.GetState("Start Throw").Actions = new FsmStateAction[] { new TakeSilk { amount = new FsmInt { Value = data.SilkSkillCost } } };
            skills.FsmVariables.GameObjectVariables = new[] { new FsmGameObject { Name = "Needle Throw Parent", Value = needle } };
            hero.skillEventTarget = skills;
            tk2dSpriteAnimator animator = hero.GetComponent<tk2dSpriteAnimator>();
            animator.Library = hero.gameObject.AddComponent<tk2dSpriteAnimation>();
            animator.Library.clips = new[] { new tk2dSpriteAnimationClip { name = "Throw", fps = 60f, frames = new tk2dSpriteAnimationFrame[600] } };
            HealthManager enemy = new GameObject("Enemy").AddComponent<HealthManager>();
            enemy.hp = 100;
            try
            {
                HostScene.Step(2);
                animator.Play("Throw");
                HostScene.Step(30);
                int idle = animator.CurrentFrame;
                skills.SetState("N Throw Antic");
                animator.Play("Throw");
                HostScene.Step(30);
                Assert.Equal(30, idle);
                Assert.Equal(37, animator.CurrentFrame);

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
                WeaverThreadNeedle.EnsureUnlocked();
                hero.skillEventTarget = null;
                animator.Stop();
                Object.DestroyImmediate(animator.Library);
                animator.Library = null;
                Object.DestroyImmediate(skills);
                Object.DestroyImmediate(needle);
                Object.DestroyImmediate(enemy.gameObject);
                HostScene.Step(1);
            }
        }

        // One Silk Spear cast: the paid state, the thrown needle's damager, a 10-damage hit.
        private static int Cast(PlayMakerFSM skills, GameObject needle, HealthManager enemy)
        {
            skills.SetState("Idle");
            skills.SetState("Start Throw");
            needle.SetActive(true);
            int before = enemy.hp;
            enemy.Hit(new HitInstance { Source = needle.GetComponentInChildren<DamageEnemies>().gameObject, DamageDealt = 10, Multiplier = 1f });
            needle.SetActive(false);
            return before - enemy.hp;
        }
    }
}

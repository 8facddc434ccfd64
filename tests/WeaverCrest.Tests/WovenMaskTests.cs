/*
 * Tests what happens while the Weaver crest is current. Healing during a bind machine's Heal state
 * must grant woven masks, which the HUD shows as extra sprites. An enemy's stun action must be
 * skipped while a mask stands, and damage must remove a mask instead of health. The HUD is a
 * "Health" object with one child per max-health point, each with a SpriteRenderer and a
 * health_display machine numbered by its Health Number. Machine builds bare PlayMaker machines
 * with named states; it is used here and by ThreadNeedleTests.
 */
using System.Linq;
using GlobalEnums;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using WeaverCrestMod;
using Xunit;

namespace WeaverCrest.Tests
{
    public class WovenMaskTests
    {
        [Fact]
        public void BindGivesWovenMasksAHitSpendsOneNotHealthAndTheHudShowsThem()
        {
            Loaded.Ensure();
            HeroController hero = HostScene.Hero;
            PlayerData data = PlayerData.instance;
            // The game's part: the hero's bind machine and the HUD's masks, one health_display machine each.
            PlayMakerFSM bind = Machine(hero.gameObject, "Bind", "Idle", "Heal", "Send Bind Event");
            GameObject hud = new GameObject("Health");
            for (int i = 1; i <= data.CurrentMaxHealth; i++)
            {
                GameObject mask = new GameObject("Health " + i);
                mask.transform.SetParent(hud.transform, false);
                // Each mask sits at x equal to its number; HudMasks reports woven masks by these x
                // positions.
                mask.transform.localPosition = new Vector3(i, 0f, 0f);
                mask.AddComponent<SpriteRenderer>();
                Machine(mask, "health_display", "Idle").FsmVariables.IntVariables = new[] { new FsmInt { Name = "Health Number", Value = i } };
            }
            GameObject enemy = new GameObject("Enemy");
            hero.silkSpecialFSM = bind;
            data.CurrentCrestID = WeaverCrestPlugin.CrestId;
            try
            {
                HostScene.Step(2);
                bind.SetState("Heal");
                hero.AddHealth(3);
                HostScene.Step(40);
                // After healing by 3 during Heal and 40 frames, two masks are expected, shown at x
                // 6 and 7.
                Assert.Equal(2, WeaverMaskArmor.Count);
                Assert.Equal(new[] { 6f, 7f }, HudMasks(hud));

                // An enemy's stun is skipped while a mask stands, and its machine goes on.
                PlayMakerFSM stun = Machine(enemy, "Control", "Stun", "Recover");
                stun.Fsm.GetState("Stun").Actions = new FsmStateAction[] { new SetHeroStunned { stunned = new FsmBool { Value = true } } };
                stun.Fsm.GetState("Stun").Transitions = new[] { new FsmTransition { FsmEvent = FsmEvent.GetFsmEvent("FINISHED"), ToState = "Recover" } };
                stun.SetState("Stun");
                // The Stun state's only action is SetHeroStunned, yet the machine has already
                // reached Recover and the hero keeps control.
                Assert.Equal("Recover", stun.ActiveStateName);
                Assert.False(hero.controlReqlinquished);

                int health = data.health;
                // One point of enemy damage: health stays the same, the count falls from 2 to 1,
                // and only the mask at x 6 remains.
                hero.TakeDamage(enemy, CollisionSide.left, 1, HazardType.ENEMY, DamagePropertyFlags.None);
                HostScene.Step(2);
                Assert.Equal(health, data.health);
                Assert.Equal(1, WeaverMaskArmor.Count);
                Assert.Equal(new[] { 6f }, HudMasks(hud));
            }
            finally
            {
                data.CurrentCrestID = string.Empty;
                hero.silkSpecialFSM = null;
                // The crest is cleared and a frame is stepped before the built objects are
                // destroyed.
                HostScene.Step(1);
                Object.DestroyImmediate(bind);
                Object.DestroyImmediate(hud);
                Object.DestroyImmediate(enemy);
            }
            Assert.Equal(0, WeaverMaskArmor.Count);
        }

        private static float[] HudMasks(GameObject hud)
        {
            // Only sprites named "Weaver Woven Mask Independent" count; their local x positions
            // are returned in ascending order.
            return hud.GetComponentsInChildren<SpriteRenderer>().Where(r => r.name == "Weaver Woven Mask Independent")
                .Select(r => r.transform.localPosition.x).OrderBy(x => x).ToArray();
        }

        internal static PlayMakerFSM Machine(GameObject owner, string name, params string[] states)
        {
            // Adds a machine with the given name and bare states that have no actions or
            // transitions; callers fill these in afterwards.
            PlayMakerFSM fsm = owner.AddComponent<PlayMakerFSM>();
            fsm.Fsm.Name = name;
            fsm.Fsm.States = states.Select(s => new FsmState(fsm.Fsm) { Name = s }).ToArray();
            return fsm;
        }
    }
}

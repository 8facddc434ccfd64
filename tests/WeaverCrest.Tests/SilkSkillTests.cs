/*
 * Drives the Weaver silk skills, the relic that teaches Brutal Smash and the healing orb end to
 * end in the shared HostScene by setting save fields, simulating the skill button and stepping
 * frames. Cast is the common path: build a floor and an enemy, earn and equip the skill, press,
 * step until it ends, check silk cost, control and damage, then check after cleanup that the skill
 * is locked again. Equip and Unequip set and clear the crest record, silk, facing and camera, and
 * each test undoes its own save and scene changes in finally so later tests start from the same
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.SceneManagement;
using WeaverCrestMod;
using Xunit;
using Object = UnityEngine.Object;

namespace WeaverCrest.Tests
{
    // The silk skills cast from the skill button with the tool in the Weaver crest, the
    // relic that teaches Brutal Smash, and the healing orb of a cast's first hit.
    public class SilkSkillTests
    {
        [Fact]
        public void CrossSlashRunsToItsEndAndDamagesTheEnemy()
        {
            Loaded.Ensure();
            WeaverCombat combat = WeaverCombat.For(HostScene.Hero);
            // Cross Slash is earned through defeatedLaceTower; the delegate sets it here and
            // Cast's cleanup clears it.
            Cast(WeaverCrossSlashSkill.ToolId, on => PlayerData.instance.defeatedLaceTower = on, combat.IsCrossSlashSkillActive);
        }

        [Fact]
        public void PhantomDiveRunsToItsEndAndDamagesTheEnemy()
        {
            Loaded.Ensure();
            WeaverCombat combat = WeaverCombat.For(HostScene.Hero);
            PlayerData data = PlayerData.instance;
            // Below max health, the cast's first hit spawns the healing orb, which heals 1.
            data.health = data.CurrentMaxHealth - 1;
            try
            {
                Cast(WeaverPhantomDiveSkill.ToolId, on => data.defeatedPhantom = on, combat.IsPhantomDiveActive);
                // Cast has stepped 240 frames by now, long enough for the orb's heal of 1 to bring
                // health from one below max back to max.
                Assert.Equal(data.CurrentMaxHealth, data.health);
            }
            finally
            {
                data.health = data.CurrentMaxHealth;
            }
        }

        [Fact]
        public void BrutalSmashRunsToItsEndAndDamagesTheEnemy()
        {
            Loaded.Ensure();
            WeaverCombat combat = WeaverCombat.For(HostScene.Hero);
            // Brutal Smash is earned by the relic being both collected and deposited; passing
            // false writes a record with both cleared.
            Action<bool> earn = on => PlayerData.instance.Relics.SetData(WeaverKnowledgeRelic.RelicId,
                new CollectableRelicsData.Data { IsCollected = on, IsDeposited = on });
            Cast(WeaverBrutalSmashSkill.ToolId, earn, combat.IsBrutalSmashSkillActive);

            // With nothing ahead, the blade flies out its range and bursts there.
            earn(true);
            // No enemy or floor is built this time, so nothing stops the projectile before its
            // range.
            Equip(WeaverBrutalSmashSkill.ToolId);
            try
            {
                Vector3 start = HostScene.Hero.transform.position;
                PressSkill();
                GameObject burst = null;
                bool carried = false;
                // Steps at most 240 frames, stopping once the explosion exists; carried stays true
                // once any frame has seen the effect under the projectile.
                for (int i = 0; i < 240 && burst == null; i++)
                {
                    HostScene.Step(1);
                    // The flying projectile carries the energy effect.
                    carried |= GameObject.Find("LOST_LACE final_superjump_hornet_energy_effect")?.transform.parent.name.StartsWith("Weaver Brutal Smash Projectile") == true;
                    burst = GameObject.Find("Weaver Brutal Smash Explosion (code fallback)");
                }
                Assert.True(carried);
                // Range counts after the launch, so the burst lies at least the range away.
                Assert.True(burst.transform.position.x - start.x >= WeaverCrestPlugin.BrutalSmashProjectileRange.Value);
            }
            finally
            {
                earn(false);
                Unequip();
                HostScene.Step(65);
            }
        }

        [Fact]
        public void CrossSlashInWeaverTimeStunsTheDodgedEnemyStartsTheCooldownAndLeavesItHittable()
        {
            Loaded.Ensure();
            HeroController hero = HostScene.Hero;
            PlayerData data = PlayerData.instance;
            HeroActions actions = InputHandler.Instance.inputActions;
            GameObject enemy = Enemy(hero.transform.position + new Vector3(1.5f, 0f, 0f));
            HealthManager health = enemy.GetComponent<HealthManager>();
            // The chained assignment sets all three true: the skill is earned, dash is available
            // for the backstep, and the hero counts as grounded.
            data.defeatedLaceTower = data.hasDash = hero.cState.onGround = true;
            Equip(WeaverCrossSlashSkill.ToolId);
            try
            {
                // A backstep dodges the enemy's hit; the skill is pressed during Weaver Time.
                ComboAndDodgeTests.Backstep(actions);
                hero.TakeDamage(enemy, GlobalEnums.CollisionSide.right, 1, GlobalEnums.HazardType.ENEMY);
                HostScene.Step(24);
                // A time scale under 0.5 is how the test sees that Weaver Time is running.
                Assert.True(Time.timeScale < 0.5f);
                PressSkill();
                // Steps up to 300 frames until the time scale is back to 1, so the checks below
                // run after Weaver Time ends.
                for (int i = 0; i < 300 && Time.timeScale < 1f; i++)
                {
                    HostScene.Step(1);
                }
                Assert.True(health.stunDamageTaken > 1000f);
                // Read right after Weaver Time ends: a fill below 1 means the cooldown has
                // started.
                Assert.True(WeaverCombat.TryGetWeaverTimeCooldownFill(out float fill) && fill < 1f);
                // 240 more frames let the cast and its effects end before the follow-up slash.
                HostScene.Step(240);

                // Afterwards a nail slash still reaches the same enemy.
                hero.transform.position = enemy.transform.position - new Vector3(1.5f, 0f, 0f);
                hero.FaceRight();
                // Health is sampled before the attack, so a lower value afterwards shows the slash
                // reached the enemy.
                int hp = health.hp;
                ComboAndDodgeTests.Press(actions.Attack);
                HostScene.Step(20);
                Assert.True(health.hp < hp);
            }
            finally
            {
                data.defeatedLaceTower = data.hasDash = false;
                Unequip();
                hero.transform.position = Vector3.zero;
                Object.DestroyImmediate(enemy);
                HostScene.Step(65);
            }
        }

        [Fact]
        public void TheRelicBoughtAndDecodedAtTheDealerTeachesBrutalSmashOnceEightRelicsAreDeposited()
        {
            Loaded.Ensure();
            PlayerData data = PlayerData.instance;
            // The game's part: the relic manager with the record's seed type and a type of eight other relics,
            // the merchant, and the dealer's room with her board, NPC and dialogue machine.
            CollectableItemRelicType seedType = RelicType("R Weaver Record", "Weaver Record Seed");
            CollectableItemRelicType others = RelicType("R Others", Enumerable.Range(1, 8).Select(i => "Relic " + i).ToArray());
            CollectableRelicTypeList types = ScriptableObject.CreateInstance<CollectableRelicTypeList>();
            types.Add(seedType);
            types.Add(others);
            // The relic manager is given both types, the record's seed type and the type of eight
            // others.
            GameObject manager = Built("Relic Manager", o => AccessTools.Field(typeof(CollectableRelicManager), "relicTypes").SetValue(o.AddComponent<CollectableRelicManager>(), types));
            GameObject merchant = new GameObject(WeaverKnowledgeRelic.MerchantName);
            ShopOwner shop = merchant.AddComponent<ShopOwner>();
            // SceneManager's private Info lookup returns the active scene's data by handle;
            // overwriting its name field makes the scene read as the dealer's room until finally
            // restores it.
            object scene = AccessTools.Method(typeof(SceneManager), "Info").Invoke(null, new object[] { SceneManager.GetActiveScene().handle });
            FieldInfo sceneName = scene.GetType().GetField("name");
            string oldScene = (string)sceneName.GetValue(scene);
            sceneName.SetValue(scene, WeaverKnowledgeRelic.DealerScene);
            PlayMakerFSM dialogue = null;
            GameObject dealer = Built(WeaverKnowledgeRelic.DealerName, o =>
            {
                AccessTools.Field(typeof(RelicBoardOwner), "list").SetValue(o.AddComponent<RelicBoardOwner>(), types);
                o.AddComponent<PlayMakerNPC>();
                dialogue = o.AddComponent<PlayMakerFSM>();
                dialogue.Fsm.Name = "Dialogue";
                // Four states, and only Idle gets a transition, TALK to "Has Relics?"; the
                // conversation states that Talk expects are not in this list.
                dialogue.Fsm.States = new[] { "Idle", "Has Relics?", "Relic Got Dlg", "Dlg End" }.Select(s => new FsmState(dialogue.Fsm) { Name = s }).ToArray();
                dialogue.Fsm.States[0].Transitions = new[] { new FsmTransition { FsmEvent = FsmEvent.GetFsmEvent("TALK"), ToState = "Has Relics?" } };
                dialogue.Fsm.States[2].Actions = new FsmStateAction[] { new RunDialogue() };
            });
            try
            {
                // Bought: the merchant stocks the record, and the purchase collects the relic it saves.
                ShopItem record = shop.Stock.Single(item => item.name == "Weaver Otherworld Record Shop");
                ((CollectableRelic)AccessTools.Field(typeof(ShopItem), "savedItem").GetValue(record)).SavedData = new CollectableRelicsData.Data { IsCollected = true };
                // All eight others but the first are collected and deposited, one short of the
                // eight needed.
                foreach (CollectableRelic relic in others.Relics.Skip(1))
                {
                    relic.SavedData = new CollectableRelicsData.Data { IsCollected = true, IsDeposited = true };
                }
                HostScene.Step(70);

                // Seven references: the dealer refuses and the record stays held.
                Talk(dialogue, "Weaver Record Insufficient References");
                Assert.False(data.GetToolData(WeaverBrutalSmashSkill.ToolId).IsUnlocked);

                // Eight: she reads it, and when the conversation ends the skill is learned.
                others.Relics[0].SavedData = new CollectableRelicsData.Data { IsCollected = true, IsDeposited = true };
                Talk(dialogue, "Weaver Record Decode");
                Assert.True(WeaverKnowledgeRelic.Learned);
                Assert.True(data.GetToolData(WeaverBrutalSmashSkill.ToolId).IsUnlocked);
            }
            finally
            {
                // The scene name goes back first, then every relic record is reset to default and
                // the built objects destroyed.
                sceneName.SetValue(scene, oldScene);
                foreach (CollectableRelic relic in seedType.Relics.Concat(others.Relics))
                {
                    data.Relics.SetData(relic.name, default);
                }
                Object.DestroyImmediate(dealer);
                Object.DestroyImmediate(merchant);
                Object.DestroyImmediate(manager);
                // With the relic records cleared, EnsureUnlocked is called, and the line after the
                // finally expects the skill to read as locked.
                WeaverBrutalSmashSkill.EnsureUnlocked();
            }
            Assert.False(data.GetToolData(WeaverBrutalSmashSkill.ToolId).IsUnlocked);
        }

        [Fact]
        public void TheFirstHitOfACastBelowFullHealthSpawnsOneHealingOrbThatHealsOne()
        {
            Loaded.Ensure();
            HeroController hero = HostScene.Hero;
            PlayerData data = PlayerData.instance;
            ToolItem spear = ToolItemManager.GetToolByName("Silkspear");
            GameObject enemy = Enemy(hero.transform.position + new Vector3(3f, 0f, 0f));
            // The damager object, named as shown and parented to the enemy, is the hit's source
            // alongside the Silkspear tool.
            GameObject damager = new GameObject("Silk Spear Damager");
            damager.transform.SetParent(enemy.transform, false);
            Equip("Silkspear");
            data.health = data.CurrentMaxHealth - 1;
            try
            {
                PressSkill();
                HitInstance hit = new HitInstance { Source = damager, RepresentingTool = spear, DamageDealt = 5, Multiplier = 1f };
                // Two hits during one cast produce a single orb, so only the first hit spawns one.
                enemy.GetComponent<HealthManager>().Hit(hit);
                enemy.GetComponent<HealthManager>().Hit(hit);
                Assert.Single(Resources.FindObjectsOfTypeAll<WeaverHealingSilkOrb>());

                // Within 90 frames the orb heals the 1 missing health and no orb is left active.
                HostScene.Step(90);
                Assert.Equal(data.CurrentMaxHealth, data.health);
                Assert.False(WeaverHealingSilkOrb.HasActiveOrbs);
            }
            finally
            {
                Unequip();
                data.health = data.CurrentMaxHealth;
                Object.DestroyImmediate(enemy);
            }
        }

        // Equips the skill in the Weaver crest's neutral skill slot with it earned, presses the skill button with
        // an enemy ahead of the hero over a floor, and steps until the skill and its effects have ended.
        private static void Cast(string toolId, Action<bool> earn, Func<bool> running)
        {
            HeroController hero = HostScene.Hero;
            PlayerData data = PlayerData.instance;
            // The floor sits 1.2 below the hero and is 40 wide, built on layer 8 like the game's
            // level geometry is expected to be.
            GameObject floor = new GameObject("Floor") { layer = 8 };
            floor.transform.position = hero.transform.position + new Vector3(0f, -1.2f, 0f);
            floor.AddComponent<BoxCollider2D>().size = new Vector2(40f, 1f);
            // The enemy stands 2 units to the right, where Equip has turned the hero to face.
            GameObject enemy = Enemy(hero.transform.position + new Vector3(2f, 0f, 0f));
            earn(true);
            Equip(toolId);
            try
            {
                // Equip's 65 frames have passed, so the earn delegate has to have unlocked the
                // tool by now.
                Assert.True(data.GetToolData(toolId).IsUnlocked);
                PressSkill();
                Assert.True(running());
                // Equip filled silk to max, so after exactly one cast the silk must be max minus
                // SilkSkillCost.
                Assert.Equal(data.silkMax - data.SilkSkillCost, data.silk);
                HostScene.Step(240);
                Assert.False(running());
                // After 240 frames the skill has ended, the hero has control back and the enemy,
                // built with 100 hp, has lost some.
                Assert.False(hero.controlReqlinquished);
                Assert.True(enemy.GetComponent<HealthManager>().hp < 100);
            }
            finally
            {
                earn(false);
                Unequip();
                hero.transform.position = Vector3.zero;
                Object.DestroyImmediate(enemy);
                Object.DestroyImmediate(floor);
                // 65 frames after cleanup give the plug-in time to see the skill unearned, which
                // the assertion after the finally checks.
                HostScene.Step(65);
            }
            Assert.False(data.GetToolData(toolId).IsUnlocked);
        }

        private static void Equip(string toolId)
        {
            PlayerData data = PlayerData.instance;
            data.CurrentCrestID = WeaverCrestPlugin.CrestId;
            // Replaces any Weaver record with a single unlocked slot holding the tool, the slot
            // the skill button uses in these tests.
            data.ToolEquips.SetData(WeaverCrestPlugin.CrestId, new ToolCrestsData.Data
            {
                IsUnlocked = true,
                Slots = new List<ToolCrestsData.SlotData> { new ToolCrestsData.SlotData { EquippedTool = toolId, IsUnlocked = true } }
            });
            // Full silk lets the cast pay its cost, and Cast checks the exact amount afterwards.
            data.silk = data.silkMax;
            HostScene.Hero.cState.facingRight = true;
            // The scene's camera looks at the hero from in front, so enemies beside it are in view.
            Camera.main.transform.position = new Vector3(0f, 0f, -10f);
            // 65 frames let the plug-in pick up the crest and record before the skill is pressed.
            HostScene.Step(65);
        }

        private static void Unequip()
        {
            PlayerData data = PlayerData.instance;
            data.CurrentCrestID = string.Empty;
            data.ToolEquips.SetData(WeaverCrestPlugin.CrestId, default);
            // Reading whether an ability is earned can record a Weaver_Learned_ entry, as the Silk
            // Waltz rule test shows, so these two are reset.
            foreach (string ability in new[] { "SilkWaltz", "PhantomDive" })
            {
                data.SetToolData("Weaver_Learned_" + ability, default);
            }
            data.silk = 0;
            HostScene.Hero.cState.facingRight = false;
            Camera.main.transform.position = Vector3.zero;
        }

        private static void PressSkill()
        {
            InControl.PlayerAction skill = InputHandler.Instance.inputActions.QuickCast;
            // WasPressed is held for exactly one stepped frame and then cleared, so the skill sees
            // a single press.
            skill.WasPressed = true;
            HostScene.Step(1);
            skill.WasPressed = false;
        }

        private static void Talk(PlayMakerFSM dialogue, string conversation)
        {
            // Each talk starts from Idle; TALK must land in the named conversation state, then
            // CONVO_END and two frames let the conversation's end be handled.
            dialogue.Fsm.SetState("Idle");
            dialogue.Fsm.Event("TALK");
            Assert.Equal(conversation, dialogue.ActiveStateName);
            dialogue.Fsm.Event("CONVO_END");
            HostScene.Step(2);
        }

        private static GameObject Enemy(Vector3 position)
        {
            GameObject enemy = new GameObject("Enemy") { layer = 11 };
            enemy.transform.position = position;
            enemy.AddComponent<BoxCollider2D>().size = Vector2.one;
            enemy.AddComponent<Rigidbody2D>();
            // 100 hp is the baseline that Cast's damage check compares against.
            enemy.AddComponent<HealthManager>().hp = 100;
            return enemy;
        }

        private static GameObject Built(string name, Action<GameObject> build)
        {
            GameObject built = new GameObject(name);
            // Created inactive so the components added by build are configured before Unity
            // activates the object and runs their Awake.
            built.SetActive(false);
            build(built);
            built.SetActive(true);
            return built;
        }

        private static CollectableItemRelicType RelicType(string name, params string[] relicNames)
        {
            CollectableItemRelicType type = ScriptableObject.CreateInstance<CollectableItemRelicType>();
            type.name = name;
            // Relics go into the type's private list by reflection, and each gets its RelicType
            // set back to this type.
            List<CollectableRelic> relics = (List<CollectableRelic>)AccessTools.Field(typeof(CollectableItemRelicType), "relics").GetValue(type);
            foreach (string relicName in relicNames)
            {
                CollectableRelic relic = ScriptableObject.CreateInstance<CollectableRelic>();
                relic.name = relicName;
                relic.RelicType = type;
                relics.Add(relic);
            }
            return type;
        }
    }
}

using UnityEngine;

namespace WeaverCrestMod
{
    /// <summary>Owns Weaver HP augments. Mask conversion, masking, protection, and loss routing.</summary>
    internal static class WeaverMaskArmor
    {
        private const int DefaultMaxWovenMasks = 2;
        private const int MultibindMaxWovenMasks = 3;

        private static int wovenMaskCount;
        private static int stateVersion;
        private static int lastObservedHealth;

        private static float lastBindConversionTime;
        private static int currentBindSequenceStage;
        private static bool isMultibindSessionActive;

        /// <summary>
        /// Detects the Multibind tool across its known internal names.
        /// During a bind conversion, the tool may already be unequipped by the time the bind
        /// stat-up callback fires, so we also check whether a Multibind conversion is underway.
        /// </summary>
        internal static bool IsMultibindEquipped()
        {
            // Set once a conversion arrives with amount==2.
            if (isMultibindSessionActive)
            {
                return true;
            }

            ToolItem multibind = ToolItemManager.GetToolByName("MultibindTool");
            if (multibind != null && multibind.IsEquipped) return true;

            multibind = ToolItemManager.GetToolByName("MultiBind");
            if (multibind != null && multibind.IsEquipped) return true;

            multibind = ToolItemManager.GetToolByName("Multibind");
            if (multibind != null && multibind.IsEquipped) return true;

            return false;
        }

        /// <summary>Read-only max mask cap (2 normal, 3 with Multibind).</summary>
        internal static int MaxWovenMasks
        {
            get { return (isMultibindSessionActive || IsMultibindEquipped()) ? MultibindMaxWovenMasks : DefaultMaxWovenMasks; }
        }

        /// <summary>Increments on every proper mask add / retire / clear so callers can detect change.</summary>
        internal static int Version { get { return stateVersion; } }
        internal static int Count { get { return wovenMaskCount; } }
        internal static bool HasAny { get { return wovenMaskCount > 0; } }

        private static int CurrentHealth()
        {
            if (PlayerData.instance == null) return 0;
            return PlayerData.instance.health;
        }

        internal static void Clear(string reason)
        {
            if (wovenMaskCount == 0) return;
            wovenMaskCount = 0;
            stateVersion++;
            WeaverCrestPlugin.ModLog.LogInfo("Weaver masks cleared (" + reason + ").");
        }

        internal static void Tick()
        {
            if (!WeaverCombat.IsWeaverEquipped())
            {
                Clear("Weaver crest unequipped");
                WeaverSilkSkillCast.Reset();
                WeaverHealingSilkOrb.DestroyAll("Weaver crest unequipped");
                // Health tracking is reset here and on death. isMultibindSessionActive is cleared
                // only on unequip, not on death.
                lastObservedHealth = 0;
                isMultibindSessionActive = false;
                return;
            }

            HeroController hero = HeroController.instance;
            if (hero != null && hero.cState.dead)
            {
                Clear("hero died");
                WeaverSilkSkillCast.Reset();
                WeaverHealingSilkOrb.DestroyAll("hero died");
                lastObservedHealth = 0;
                return;
            }

            lastObservedHealth = CurrentHealth();
        }

        internal static int ConvertOnBind(int amount = -1)
        {
            // An amount of 2 marks a Multibind conversion. The flag persists for the
            // rest of the session, since the tool may be unequipped by a later call.
            bool multibind = IsMultibindEquipped() || amount == 2;
            if (amount == 2)
            {
                isMultibindSessionActive = true;
                multibind = true;
            }

            int maxMasks = multibind ? MultibindMaxWovenMasks : DefaultMaxWovenMasks;

            // A call more than three seconds after the previous one starts a new bind
            // window and clears the masks; calls inside the window advance the stage.
            float now = Time.unscaledTime;
            // Calls more than 3 seconds apart by unscaled time count as a new bind. The first call
            // ever compares against time zero.
            bool freshHeal = (now - lastBindConversionTime) > 3.0f;
            lastBindConversionTime = now;

            if (freshHeal)
            {
                currentBindSequenceStage = 1;
                wovenMaskCount = 0;
            }
            else
            {
                currentBindSequenceStage++;
            }

            // Combined across the entire bind window: at most the capped amount.
            int toAdd;
            if (multibind)
            {
                // Bind with Multibind: stage 1 grants 2, later stages grant 1.
                toAdd = currentBindSequenceStage == 1 ? 2 : 1;
            }
            else
            {
                // Bind without Multibind: each stage grants up to the cap.
                toAdd = DefaultMaxWovenMasks;
            }
            // The grant is capped by the remaining room. For example, with Multibind at 2 of 3
            // masks, stage 2 adds 1 and stage 3 adds 0. Without Multibind a fresh bind adds 2, and
            // later stages add 0 once the cap is reached.
            toAdd = Mathf.Min(toAdd, maxMasks - wovenMaskCount);
            // The count can already exceed the cap if it was raised while Multibind was active, so
            // a negative grant is clamped to zero.
            if (toAdd < 0) toAdd = 0;

            wovenMaskCount += toAdd;
            if (toAdd > 0) stateVersion++;
            WeaverCrestPlugin.ModLog.LogInfo("Weaver bind conversion (stage=" + currentBindSequenceStage + ", amount=" + amount + ", multi=" + multibind + "): added " + toAdd + " mask(s), total=" + wovenMaskCount + "/" + maxMasks + ".");
            return toAdd;
        }

        internal static void ConsumeOne()
        {
            if (wovenMaskCount > 0)
            {
                wovenMaskCount--;
                stateVersion++;
            }
        }

        internal static int NormalizeIncomingDamage(int amount, GlobalEnums.HazardType hazardType,
            GlobalEnums.DamagePropertyFlags damagePropertyFlags)
        {
            if (amount <= 0) return amount;

            switch (hazardType)
            {
                case GlobalEnums.HazardType.SPIKES:
                case GlobalEnums.HazardType.DEEP_SPIKES:
                    amount = 1;
                    break;
                case GlobalEnums.HazardType.ACID:
                    amount = 2;
                    break;
                case GlobalEnums.HazardType.LAVA:
                case GlobalEnums.HazardType.HOT_SPRING:
                    amount = 1;
                    break;
                case GlobalEnums.HazardType.PIT:
                    amount = 0;
                    break;
                case GlobalEnums.HazardType.SHADOW_DASH:
                    amount = 1;
                    break;
                case GlobalEnums.HazardType.ENEMY:
                    amount = 2;
                    break;
                default:
                    // IgnoreInvuln and Spiky both set the amount to 2. They are checked only for
                    // hazard types not listed above.
                    if ((damagePropertyFlags & GlobalEnums.DamagePropertyFlags.IgnoreInvuln) == GlobalEnums.DamagePropertyFlags.IgnoreInvuln)
                    {
                        amount = 2;
                    }

                    if ((damagePropertyFlags & GlobalEnums.DamagePropertyFlags.Spiky) == GlobalEnums.DamagePropertyFlags.Spiky)
                    {
                        amount = 2;
                    }
                    break;
            }

            if (BossSceneController.IsBossScene && BossSceneController.Instance != null)
            {
                switch (BossSceneController.Instance.BossLevel)
                {
                    case 1:
                        amount *= 2;
                        break;
                    case 2:
                        // Boss level 2 makes any hit lethal-sized. A pit, already normalised to 0,
                        // stays 0 under both multipliers.
                        amount = 9999;
                        break;
                }
            }

            ToolItem barbedWire = GlobalSettings.Gameplay.BarbedWireTool;
            if (barbedWire != null && barbedWire.IsEquipped)
            {
                // The amount is rounded down after the Barbed Wire multiplier, so a multiplier
                // below 1 can bring a 1-damage hit to 0.
                amount = Mathf.FloorToInt(amount * GlobalSettings.Gameplay.BarbedWireDamageTakenMultiplier);
            }

            return amount;
        }

        internal static bool IsProtectableDamage(GlobalEnums.HazardType hazardType,
            GlobalEnums.DamagePropertyFlags damagePropertyFlags, int normalizedDamage)
        {
            // Only the bind conversion grants masks.  No variable mask cost and no refund.
            // Every normalized HP loss consumes exactly one mask.
            return normalizedDamage > 0;
        }

        /// <summary>
        /// Called from HeroController.RuntimeDamageHero. Returns false when there are no masks,
        /// no player data, unprotectable damage, or lifeblood to absorb the hit first.
        /// On true, actualHealthLoss is zero.
        /// </summary>
        internal static bool TryPlanDirectDamage(int rawAmount, GlobalEnums.HazardType hazardType,
            GlobalEnums.DamagePropertyFlags damagePropertyFlags, out int actualHealthLoss)
        {
            actualHealthLoss = 0;
            if (!HasAny || PlayerData.instance == null)
            {
                return false;
            }

            int normalizedDamage = NormalizeIncomingDamage(rawAmount, hazardType, damagePropertyFlags);
            if (!IsProtectableDamage(hazardType, damagePropertyFlags, normalizedDamage))
            {
                WeaverCrestPlugin.ModLog.LogInfo("Weaver masks did not engage: " + hazardType +
                                                 " damage " + rawAmount + "->" + normalizedDamage +
                                                 " (flags=" + damagePropertyFlags + ") is not protectable.");
                return false;
            }
            // Lifeblood takes the hit before masks, so no mask is planned for consumption while
            // any remains.
            if (PlayerData.instance.healthBlue > 0)
            {
                WeaverCrestPlugin.ModLog.LogInfo("Weaver masks did not engage: lifeblood (" +
                                                 PlayerData.instance.healthBlue + ") absorbs this hit first.");
                return false;
            }

            // The mask itself is not consumed here; the caller is expected to call ConsumeOne.
            actualHealthLoss = 0;
            return true;
        }

    }
}

// Stand-in for the game's ToolItem: only the members the mod calls.
using System;
using UnityEngine;

public abstract class ToolItem : ScriptableObject
{
    public enum PopupFlags
    {
        Silent
    }

    [Serializable]
    public struct UsageOptions
    {
        public GameObject ThrowPrefab;
        public string FsmEventName;
        public float ThrowCooldown;
        public int SilkRequired;
    }

    [SerializeField] private ToolItemType type;
    [SerializeField] private bool isCounted = true;
    [SerializeField] private bool preventTutorialMsg;
    [SerializeField] private int baseStorageAmount;
    [SerializeField] private int unlockStartAmount;
    [SerializeField] private bool preventStorageIncrease;
    [SerializeField] private PlayerDataTest alternateUnlockedTest;

    public ToolItemType Type
    {
        get { return type; }
    }

    public int BaseStorageAmount
    {
        get { return baseStorageAmount; }
    }

    public abstract UsageOptions Usage { get; }

    public abstract string DisplayName { get; }

    public abstract Sprite InventorySpriteModified { get; }

    public abstract Sprite HudSpriteModified { get; }

    public ToolItemsData.Data SavedData
    {
        get { return PlayerData.instance.GetToolData(name); }
        set { PlayerData.instance.SetToolData(name, value); }
    }

    public bool IsEquipped
    {
        get
        {
            PlayerData data = PlayerData.instance;
            if (data == null)
            {
                return false;
            }
            if (data.ToolEquips != null && !string.IsNullOrEmpty(data.CurrentCrestID))
            {
                ToolCrestsData.Data crest = data.ToolEquips.GetData(data.CurrentCrestID);
                if (crest.Slots != null)
                {
                    foreach (ToolCrestsData.SlotData slot in crest.Slots)
                    {
                        if (slot.EquippedTool == name)
                        {
                            return true;
                        }
                    }
                }
            }
            if (data.ExtraToolEquips != null)
            {
                foreach (string slotName in data.ExtraToolEquips.GetValidNames(null))
                {
                    if (data.ExtraToolEquips.GetData(slotName).EquippedTool == name)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }

    public void Unlock(Action afterTutorialMsg = null, PopupFlags popupFlags = PopupFlags.Silent)
    {
        ToolItemsData.Data data = SavedData;
        if (!data.IsUnlocked)
        {
            data.AmountLeft = unlockStartAmount;
        }
        data.IsUnlocked = true;
        data.IsHidden = false;
        SavedData = data;
        if (afterTutorialMsg != null)
        {
            afterTutorialMsg();
        }
    }
}

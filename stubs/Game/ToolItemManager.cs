// Stand-in for the game's ToolItemManager: only the members the mod calls or patches.
using System.Collections.Generic;
using UnityEngine;

public class ToolItemManager : MonoBehaviour
{
    private static ToolItemManager instance;
    private static readonly Dictionary<AttackToolBinding, int> boundToolUses = new Dictionary<AttackToolBinding, int>();
    private static readonly Dictionary<AttackToolBinding, int> boundToolFailures = new Dictionary<AttackToolBinding, int>();
    private static readonly Dictionary<AttackToolBinding, int> boundToolUpdates = new Dictionary<AttackToolBinding, int>();

    [SerializeField] private ToolItemList toolItems;
    [SerializeField] private ToolCrestList crestList;

    private void Awake()
    {
        instance = this;
        if (toolItems == null)
        {
            toolItems = ScriptableObject.CreateInstance<ToolItemList>();
        }
        if (crestList == null)
        {
            crestList = ScriptableObject.CreateInstance<ToolCrestList>();
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static ToolItem GetToolByName(string toolName)
    {
        return instance != null && instance.toolItems != null ? instance.toolItems.GetByName(toolName) : null;
    }

    public static ToolCrest GetCrestByName(string crestName)
    {
        return instance != null && instance.crestList != null ? instance.crestList.GetByName(crestName) : null;
    }

    public static AttackToolBinding? GetAttackToolBinding(ToolItem tool)
    {
        PlayerData data = PlayerData.instance;
        if (tool == null || data == null || data.ToolEquips == null)
        {
            return null;
        }
        ToolCrest crest = GetCrestByName(data.CurrentCrestID);
        if (crest == null)
        {
            return null;
        }
        ToolCrestsData.Data save = data.ToolEquips.GetData(crest.name);
        if (save.Slots == null)
        {
            return null;
        }
        for (int index = 0; index < save.Slots.Count && index < crest.Slots.Length; index++)
        {
            ToolCrest.SlotInfo slot = crest.Slots[index];
            if (save.Slots[index].EquippedTool == tool.name
                && (slot.Type == ToolItemType.Red || slot.Type == ToolItemType.Skill))
            {
                return slot.AttackBinding;
            }
        }
        return null;
    }

    public static void ReportBoundAttackToolUsed(AttackToolBinding binding)
    {
        Count(boundToolUses, binding);
    }

    public static void ReportBoundAttackToolFailed(AttackToolBinding binding)
    {
        Count(boundToolFailures, binding);
    }

    public static void ReportBoundAttackToolUpdated(AttackToolBinding binding)
    {
        Count(boundToolUpdates, binding);
    }

    public static void ReportAllBoundAttackToolsUpdated()
    {
        ReportBoundAttackToolUpdated(AttackToolBinding.Neutral);
        ReportBoundAttackToolUpdated(AttackToolBinding.Up);
        ReportBoundAttackToolUpdated(AttackToolBinding.Down);
    }

    private static void Count(Dictionary<AttackToolBinding, int> counts, AttackToolBinding binding)
    {
        counts.TryGetValue(binding, out int count);
        counts[binding] = count + 1;
    }
}

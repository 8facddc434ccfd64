// Stand-in for the game's ToolItemBasic: only the members the mod calls.
using TeamCherry.Localization;
using UnityEngine;

public class ToolItemBasic : ToolItem
{
    [SerializeField] private LocalisedString displayName;
    [SerializeField] private LocalisedString description;
    [SerializeField] private UsageOptions usageOptions;
    [SerializeField] private Sprite inventorySprite;
    [SerializeField] private Sprite inventorySpritePoison;
    [SerializeField] private Sprite hudSprite;
    [SerializeField] private Sprite hudSpritePoison;

    public override UsageOptions Usage
    {
        get { return usageOptions; }
    }

    public override string DisplayName
    {
        get { return displayName.ToString(); }
    }

    public override Sprite InventorySpriteModified
    {
        get { return inventorySprite; }
    }

    public override Sprite HudSpriteModified
    {
        get { return hudSprite; }
    }
}

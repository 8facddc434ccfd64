// Stand-in for the game's ToolCrest: only the members the mod calls.
using System;
using TeamCherry.Localization;
using UnityEngine;

public class ToolCrest : ScriptableObject
{
    [Serializable]
    public struct SlotInfo
    {
        public ToolItemType Type;
        public AttackToolBinding AttackBinding;
        public Vector2 Position;
        public bool IsLocked;
        public int NavUpIndex;
        public int NavDownIndex;
        public int NavLeftIndex;
        public int NavRightIndex;
        public int NavUpFallbackIndex;
        public int NavDownFallbackIndex;
        public int NavLeftFallbackIndex;
        public int NavRightFallbackIndex;
    }

    [SerializeField] private LocalisedString displayName;
    [SerializeField] private LocalisedString description;
    [SerializeField] private LocalisedString itemNamePrefix;
    [SerializeField] private LocalisedString getPromptDesc;
    [SerializeField] private LocalisedString equipText;
    [SerializeField] private bool isHidden;
    [SerializeField] private SlotInfo[] slots = new SlotInfo[0];
    [SerializeField] private HeroControllerConfig heroConfig;
    [SerializeField] private ToolCrest previousVersion;
    [SerializeField] private Sprite crestSprite;
    [SerializeField] private Sprite crestSilhouette;
    [SerializeField] private Sprite crestGlow;

    public string DisplayName
    {
        get { return displayName.ToString(); }
    }

    public SlotInfo[] Slots
    {
        get { return slots; }
    }

    public HeroControllerConfig HeroConfig
    {
        get { return heroConfig; }
    }
}

// Stand-in for the game's ToolItemSkill: only the members the mod calls.
using UnityEngine;

public class ToolItemSkill : ToolItemBasic
{
    [SerializeField] private Sprite hudGlowSprite;
    [SerializeField] private Sprite invGlowSprite;

    public Sprite HudGlowSprite
    {
        get { return hudGlowSprite; }
    }
}

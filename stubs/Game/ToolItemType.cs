// Stand-in for the game's ToolItemType: only the members the mod uses.
public enum ToolItemType
{
    Red,
    Blue,
    Yellow,
    Skill
}

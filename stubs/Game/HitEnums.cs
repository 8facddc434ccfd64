// Stand-in for the game's hit enums: only the members the mod names.
public enum NailElements
{
    None
}

public enum HitSilkGeneration
{
    None,
    Full,
    Additional,
    PlayerDefault,
    PreventOnZero,
    SoulManagerOnly
}

[System.Flags]
public enum ToolDamageFlags
{
    None = 0
}

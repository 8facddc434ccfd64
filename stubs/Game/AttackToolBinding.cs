// Stand-in for the game's AttackToolBinding: only the members the mod uses.
public enum AttackToolBinding
{
    Neutral,
    Up,
    Down
}

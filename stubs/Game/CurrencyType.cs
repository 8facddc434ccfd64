// Stand-in for the game's CurrencyType: only the members the mod uses.
public enum CurrencyType
{
    Money
}

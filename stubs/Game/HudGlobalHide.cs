// Stand-in for the game's HudGlobalHide: a global flag that hides the HUD.
public static class HudGlobalHide
{
    public static bool IsHidden;
}

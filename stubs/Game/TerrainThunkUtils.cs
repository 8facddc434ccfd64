// Stand-in for the game's TerrainThunkUtils: whether a struck object answers with a terrain thunk.
using UnityEngine;

public static class TerrainThunkUtils
{
    private const int TerrainLayer = 8;

    public static void GetThunkProperties(GameObject target, out bool hasThunk, out bool doRecoil)
    {
        hasThunk = target != null && target.layer == TerrainLayer;
        doRecoil = hasThunk;
    }
}

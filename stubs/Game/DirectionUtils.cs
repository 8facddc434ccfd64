// Stand-in for the game's DirectionUtils: turns an angle into one of four directions.
using UnityEngine;

public static class DirectionUtils
{
    public static int GetCardinalDirection(float degrees)
    {
        return Mathf.RoundToInt(degrees / 90f) & 3;
    }
}

// Stand-in for the game's NailSlashTerrainThunk: takes the report of a downward strike meeting the ground.
using UnityEngine;

public class NailSlashTerrainThunk : MonoBehaviour
{
    internal static Vector2 LastDownspikeGroundPoint { get; private set; }

    public static void ReportDownspikeHitGround(Vector2 point)
    {
        LastDownspikeGroundPoint = point;
    }
}

// Stand-in for the game's AreaTitle: the area name banner and its show-up speeds.
using UnityEngine;

public class AreaTitle : MonoBehaviour
{
    public float showUpSpeedLandscape = 1f;
    public float showUpSpeedMobile = 1f;
}

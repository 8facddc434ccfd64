// Stand-in for the game's HeroWaterController: tracks whether the hero is in water.
using UnityEngine;

public class HeroWaterController : MonoBehaviour
{
    public bool IsInWater { get; private set; }

    public void EnterWaterRegion()
    {
        IsInWater = true;
    }

    public void ExitWaterRegion()
    {
        IsInWater = false;
    }
}

// Stand-in for the game's SurfaceWaterRegion: a water surface that tells the hero when it enters.
using UnityEngine;

public class SurfaceWaterRegion : MonoBehaviour
{
    private void OnTriggerEnter2D(Collider2D collision)
    {
        HeroWaterController water = collision != null ? collision.GetComponentInParent<HeroWaterController>() : null;
        if (water != null)
        {
            water.EnterWaterRegion();
        }
    }

    private void OnTriggerExit2D(Collider2D collision)
    {
        HeroWaterController water = collision != null ? collision.GetComponentInParent<HeroWaterController>() : null;
        if (water != null)
        {
            water.ExitWaterRegion();
        }
    }
}

// Stand-in for the game's SpriteFlash: holds the flash asked for on a sprite.
using UnityEngine;

public class SpriteFlash : MonoBehaviour
{
    public SpriteRenderer sr;
    public Color flashColour;
    public float flashAmount;
    public bool isFlashing;

    private void Awake()
    {
        if (sr == null)
        {
            sr = GetComponent<SpriteRenderer>();
        }
    }

    public void Flash(Color colour, float amount, float timeUp, float stayTime, float timeDown, float stayPercent, bool repeating, int repeatTimes, int repeatingPriority, bool sendToChildren)
    {
        flashColour = colour;
        flashAmount = amount;
        isFlashing = true;
    }
}

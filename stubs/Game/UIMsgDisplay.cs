// Stand-in for the game's UIMsgDisplay: only the members the mod sets.
using UnityEngine;

public class UIMsgDisplay
{
    public string Name;
    public Sprite Icon;
    public float IconScale = 1f;
}

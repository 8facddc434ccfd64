// Stand-in for the game's Recoil: how far an enemy is pushed back by hits.
using UnityEngine;

public class Recoil : MonoBehaviour
{
    public bool FreezeInPlace;
    public float RecoilSpeedBase = 15f;
}

// Stand-in for the game's HeroLight: the light that follows the hero, with its vignette.
using UnityEngine;

public class HeroLight : MonoBehaviour
{
    [SerializeField]
    private Transform vignette;
}

// Stand-in for the game's Crawler: an enemy that crawls along surfaces.
using UnityEngine;

public class Crawler : MonoBehaviour
{
    private bool spriteFacesRight;
}

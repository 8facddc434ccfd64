// Stand-in for the game's BounceBalloon: a balloon the hero bounces off when striking it.
using UnityEngine;

public class BounceBalloon : MonoBehaviour
{
}

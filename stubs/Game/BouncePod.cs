// Stand-in for the game's BouncePod: a pod the hero bounces off when striking it.
using UnityEngine;

public class BouncePod : MonoBehaviour
{
}

// Stand-in for the game's HitRigidbody2D: a physics body that is pushed by hits.
using UnityEngine;

public class HitRigidbody2D : MonoBehaviour
{
}

// Stand-in for the game's NonBouncer: marks an object the hero must not bounce off.
using UnityEngine;

public class NonBouncer : MonoBehaviour
{
    public bool active = true;
}

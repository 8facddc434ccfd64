// Stand-in for the game's BlackThreadState: an enemy taken by black thread and the damagers it spawns.
using System.Collections.Generic;
using UnityEngine;

public class BlackThreadState : MonoBehaviour
{
    public List<GameObject> spawnedDamagers = new List<GameObject>();

    public void HandleDamagerSpawn(GameObject owner, GameObject spawned)
    {
        if (spawned != null && !spawnedDamagers.Contains(spawned))
        {
            spawnedDamagers.Add(spawned);
        }
    }
}

// Stand-in for the game's TrackTriggerObjects: the objects inside a trigger.
using System.Collections.Generic;
using UnityEngine;

public class TrackTriggerObjects : MonoBehaviour
{
    public List<GameObject> ignoredObjects = new List<GameObject>();

    public bool IsIgnored(GameObject obj)
    {
        return obj == null || ignoredObjects.Contains(obj);
    }
}

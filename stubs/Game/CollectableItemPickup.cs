// Stand-in for the game's CollectableItemPickup: only the members the mod calls.
using UnityEngine;
using UnityEngine.Events;

public class CollectableItemPickup : MonoBehaviour
{
    public UnityEvent OnPickup = new UnityEvent();
    public UnityEvent OnPickedUp = new UnityEvent();

    public ScriptableObject Item { get; private set; }

    public bool KeepPersistence { get; private set; }

    public void SetItem(ScriptableObject item, bool keepPersistence)
    {
        Item = item;
        KeepPersistence = keepPersistence;
    }
}

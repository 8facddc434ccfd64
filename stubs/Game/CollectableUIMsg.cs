// Stand-in for the game's CollectableUIMsg: only the members the mod calls.
using UnityEngine;

public class CollectableUIMsg : MonoBehaviour
{
    public UIMsgDisplay Item { get; private set; }

    public static CollectableUIMsg Spawn(UIMsgDisplay item, CollectableUIMsg replacing = null, bool forceReplace = false)
    {
        if (replacing != null)
        {
            Destroy(replacing.gameObject);
        }
        GameObject go = new GameObject("CollectableUIMsg");
        CollectableUIMsg msg = go.AddComponent<CollectableUIMsg>();
        msg.Item = item;
        return msg;
    }
}

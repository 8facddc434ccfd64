// Stand-in for the game's ManagerSingleton: the per-type manager instance the mod reads.
using UnityEngine;

public class ManagerSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T UnsafeInstance { get; private set; }

    public static T Instance
    {
        get { return UnsafeInstance; }
    }

    protected virtual void Awake()
    {
        UnsafeInstance = this as T;
    }

    protected virtual void OnDestroy()
    {
        if (UnsafeInstance == this as T)
        {
            UnsafeInstance = null;
        }
    }
}

// Stand-in for the game's object pool: spawns copies of prefabs and takes them back for reuse.
using System.Collections.Generic;
using UnityEngine;

public class ObjectPool : MonoBehaviour
{
    private static readonly Dictionary<GameObject, List<GameObject>> pooledObjects = new Dictionary<GameObject, List<GameObject>>();
    private static readonly Dictionary<GameObject, GameObject> spawnedObjects = new Dictionary<GameObject, GameObject>();

    public static GameObject Spawn(GameObject prefab, Transform parent, Vector3 position, Quaternion rotation, bool stealActiveSpawned)
    {
        if (prefab == null)
        {
            return null;
        }
        GameObject obj = null;
        List<GameObject> list;
        if (pooledObjects.TryGetValue(prefab, out list))
        {
            while (list.Count > 0 && obj == null)
            {
                obj = list[list.Count - 1];
                list.RemoveAt(list.Count - 1);
            }
        }
        if (obj == null)
        {
            obj = Object.Instantiate(prefab, position, rotation);
        }
        Transform trans = obj.transform;
        trans.SetParent(parent);
        trans.position = position;
        trans.rotation = rotation;
        obj.SetActive(true);
        spawnedObjects[obj] = prefab;
        return obj;
    }

    public static bool IsSpawned(GameObject obj)
    {
        return obj != null && spawnedObjects.ContainsKey(obj);
    }

    public static bool ObjectWasSpawned(GameObject obj)
    {
        return IsSpawned(obj);
    }

    public static void Recycle(GameObject obj)
    {
        if (obj == null)
        {
            return;
        }
        if (!spawnedObjects.ContainsKey(obj))
        {
            Object.Destroy(obj);
            return;
        }
        RecycleProcess(obj);
    }

    private static void RecycleProcess(GameObject obj)
    {
        GameObject prefab = spawnedObjects[obj];
        spawnedObjects.Remove(obj);
        List<GameObject> list;
        if (!pooledObjects.TryGetValue(prefab, out list))
        {
            list = new List<GameObject>();
            pooledObjects[prefab] = list;
        }
        obj.SetActive(false);
        obj.transform.SetParent(null);
        list.Add(obj);
    }
}

public static class ObjectPoolExtensions
{
    public static GameObject Spawn(this GameObject prefab)
    {
        return ObjectPool.Spawn(prefab, null, Vector3.zero, Quaternion.identity, false);
    }

    public static GameObject Spawn(this GameObject prefab, Transform parent)
    {
        Vector3 position = parent != null ? parent.position : Vector3.zero;
        return ObjectPool.Spawn(prefab, parent, position, Quaternion.identity, false);
    }

    public static GameObject Spawn(this GameObject prefab, Vector3 position)
    {
        return ObjectPool.Spawn(prefab, null, position, Quaternion.identity, false);
    }

    public static GameObject Spawn(this GameObject prefab, Vector3 position, Quaternion rotation)
    {
        return ObjectPool.Spawn(prefab, null, position, rotation, false);
    }

    public static GameObject Spawn(this GameObject prefab, Transform parent, Vector3 position)
    {
        return ObjectPool.Spawn(prefab, parent, position, Quaternion.identity, false);
    }

    public static T Spawn<T>(this T prefab) where T : Component
    {
        return prefab.Spawn(Vector3.zero);
    }

    public static T Spawn<T>(this T prefab, Vector3 position) where T : Component
    {
        if (prefab == null)
        {
            return null;
        }
        GameObject obj = ObjectPool.Spawn(prefab.gameObject, null, position, Quaternion.identity, false);
        return obj != null ? obj.GetComponent<T>() : null;
    }

    public static void Recycle(this GameObject obj)
    {
        ObjectPool.Recycle(obj);
    }
}

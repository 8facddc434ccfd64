// Stand-in for Unity's Resources: finds every live object of a type, active or not, assets included.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<Object> found = Object.Collect(typeof(T), true, true);
            T[] result = new T[found.Count];
            for (int i = 0; i < found.Count; i++)
            {
                result[i] = (T)found[i];
            }
            return result;
        }
    }
}

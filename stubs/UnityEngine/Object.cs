// Stand-in for Unity's UnityEngine.Object: identity, name, lifetime (== null once destroyed), cloning and lookups.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum FindObjectsInactive
    {
        /// <summary>
        /// Unity also defines Include. Only Exclude exists here, so every lookup in this stub
        /// leaves inactive objects out.
        /// </summary>
        Exclude = 0
    }

    public enum FindObjectsSortMode
    {
        /// <summary>
        /// Unity also defines InstanceID, which sorts results by instance ID. This stub has only
        /// None and never sorts.
        /// </summary>
        None = 0
    }

    public class Object
    {
        private static int nextInstanceId;
        private static readonly List<WeakReference<Object>> assets = new List<WeakReference<Object>>();
        private static int assetPurgeAt = 256;
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly List<KeyValuePair<Object, float>> delayedDestroy = new List<KeyValuePair<Object, float>>();

        private int instanceId;
        private string objectName = "";
        internal bool destroyed;
        internal bool destroyQueued;

        public Object()
        {
            instanceId = --nextInstanceId;
            if (!(this is GameObject) && !(this is Component))
            {
                RegisterAsset(this);
            }
        }

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (o == null && other != null && !(other is Object))
            {
                return false;
            }
            return this == o;
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.destroyed;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x);
            bool yNull = IsNull(y);
            if (xNull || yNull)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return !IsNull(exists);
        }

        private static void RegisterAsset(Object o)
        {
            assets.Add(new WeakReference<Object>(o));
            if (assets.Count >= assetPurgeAt)
            {
                assets.RemoveAll(w => !w.TryGetTarget(out Object t) || t.destroyed);
                assetPurgeAt = Math.Max(256, assets.Count * 2);
            }
        }

        internal static List<Object> LiveAssets()
        {
            List<Object> result = new List<Object>();
            foreach (WeakReference<Object> w in assets)
            {
                if (w.TryGetTarget(out Object t) && !t.destroyed)
                {
                    result.Add(t);
                }
            }
            return result;
        }

        // Instantiate

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)CloneRoot(original, null, false, null, null);
        }

        /// <summary>
        /// Unity also has an overload taking just a parent, and one taking position, rotation and
        /// parent. This stub lacks both.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)CloneRoot(original, parent, worldPositionStays, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)CloneRoot(original, null, false, position, rotation);
        }

        private static Object CloneRoot(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject sourceGo = original as GameObject;
            if (sourceGo == null && original is Component sourceComponent)
            {
                sourceGo = sourceComponent.gameObject;
            }
            if (sourceGo == null)
            {
                Dictionary<object, object> plainMap = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                Object copy = (Object)CreateInstance(original.GetType());
                plainMap[original] = copy;
                CopyFields(original, copy, typeof(Object), plainMap);
                copy.objectName = original.objectName + "(Clone)";
                copy.hideFlags = original.hideFlags;
                return copy;
            }

            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            List<GameObject> created = new List<GameObject>();
            GameObject root = CloneTree(sourceGo, map, created);
            root.name = sourceGo.name + "(Clone)";
            foreach (GameObject src in EnumerateTree(sourceGo))
            {
                GameObject dst = (GameObject)map[src];
                for (int i = 0; i < src.components.Count; i++)
                {
                    Component sc = src.components[i];
                    if (sc is Transform st)
                    {
                        CopyFields(st, dst.transform, typeof(Transform), map);
                        continue;
                    }
                    Component dc = (Component)map[sc];
                    CopyFields(sc, dc, ComponentBaseFor(sc), map);
                    if (sc is Behaviour sb)
                    {
                        ((Behaviour)dc).enabledFlag = sb.enabledFlag;
                    }
                }
            }
            if (parent == null || worldPositionStays)
            {
                root.transform.position = sourceGo.transform.position;
                root.transform.rotation = sourceGo.transform.rotation;
            }
            if (parent != null)
            {
                root.transform.SetParent(parent, worldPositionStays, false);
            }
            if (position.HasValue)
            {
                root.transform.position = position.Value;
            }
            if (rotation.HasValue)
            {
                root.transform.rotation = rotation.Value;
            }
            foreach (GameObject go in created)
            {
                go.constructing = false;
            }
            root.RefreshTree();
            return map[original] as Object;
        }

        private static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<GameObject> created)
        {
            GameObject dst = new GameObject(src.name, true);
            created.Add(dst);
            map[src] = dst;
            map[src.transform] = dst.transform;
            dst.activeFlag = src.activeFlag;
            dst.layer = src.layer;
            dst.tag = src.tag;
            dst.hideFlags = src.hideFlags;
            dst.transform.localPosition = src.transform.localPosition;
            dst.transform.localRotation = src.transform.localRotation;
            dst.transform.localScale = src.transform.localScale;
            foreach (Component c in src.components)
            {
                if (c is Transform)
                {
                    continue;
                }
                Component copy = (Component)CreateInstance(c.GetType());
                dst.AttachComponent(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.transform.children.ToArray())
            {
                GameObject childCopy = CloneTree(child.gameObject, map, created);
                childCopy.transform.SetParent(dst.transform, false, false);
            }
            return dst;
        }

        private static IEnumerable<GameObject> EnumerateTree(GameObject root)
        {
            yield return root;
            foreach (Transform child in root.transform.children.ToArray())
            {
                foreach (GameObject go in EnumerateTree(child.gameObject))
                {
                    yield return go;
                }
            }
        }

        private static Type ComponentBaseFor(Component c)
        {
            if (c is MonoBehaviour)
            {
                return typeof(MonoBehaviour);
            }
            if (c is Behaviour)
            {
                return typeof(Behaviour);
            }
            return typeof(Component);
        }

        private static object CreateInstance(Type type)
        {
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                return RuntimeHelpers.GetUninitializedObject(type);
            }
        }

        // Engine and game stand-in types copy all their fields (their whole state is serialized data);
        // other assemblies follow Unity's rule: public or [SerializeField] fields, not [NonSerialized].
        private static bool CopiesAllFields(Type type)
        {
            string asm = type.Assembly.GetName().Name;
            return asm == "UnityEngine" || asm == "Assembly-CSharp";
        }

        private static void CopyFields(object src, object dst, Type stopAt, Dictionary<object, object> map)
        {
            for (Type t = src.GetType(); t != null && t != stopAt && t != typeof(object); t = t.BaseType)
            {
                bool all = CopiesAllFields(t);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType))
                    {
                        continue;
                    }
                    if (!all && ((!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) || f.IsInitOnly))
                    {
                        continue;
                    }
                    f.SetValue(dst, DeepCopy(f.GetValue(src), map));
                }
            }
        }

        /// <summary>
        /// Dictionaries, and classes without [Serializable], are copied here too. Unity's
        /// serializer skips both, so a Unity clone keeps whatever values its own construction gave
        /// those fields.
        /// </summary>
        private static object DeepCopy(object value, Dictionary<object, object> map)
        {
            if (value == null)
            {
                return null;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is Type || value is Delegate || value is MemberInfo)
            {
                return value;
            }
            if (map.TryGetValue(value, out object mapped))
            {
                return mapped;
            }
            if (value is Object || type.IsValueType)
            {
                return value;
            }
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(DeepCopy(array.GetValue(i), map), i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList source = (IList)value;
                IList copy = (IList)Activator.CreateInstance(type, source.Count);
                map[value] = copy;
                foreach (object item in source)
                {
                    copy.Add(DeepCopy(item, map));
                }
                return copy;
            }
            if (value is IDictionary dictionary && type.GetConstructor(Type.EmptyTypes) != null)
            {
                IDictionary copy = (IDictionary)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (DictionaryEntry e in dictionary)
                {
                    copy[DeepCopy(e.Key, map)] = DeepCopy(e.Value, map);
                }
                return copy;
            }
            string ns = type.Namespace ?? "";
            if (ns.StartsWith("System", StringComparison.Ordinal) || ns.StartsWith("Microsoft", StringComparison.Ordinal) || ns.StartsWith("HarmonyLib", StringComparison.Ordinal))
            {
                return value;
            }
            object plain = RuntimeHelpers.GetUninitializedObject(type);
            map[value] = plain;
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    f.SetValue(plain, DeepCopy(f.GetValue(value), map));
                }
            }
            return plain;
        }

        // Destroy

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj))
            {
                return;
            }
            if (t > 0f)
            {
                delayedDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
                return;
            }
            if (!obj.destroyQueued)
            {
                obj.destroyQueued = true;
                pendingDestroy.Add(obj);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            // Assets are marked destroyed here without any check. Unity refuses to destroy an
            // asset and logs an error, unless the allowDestroyingAssets overload is used with
            // true, and that overload is not in this stub.
            DestroyNow(obj);
        }

        internal static void FlushDestroyQueue()
        {
            for (int i = delayedDestroy.Count - 1; i >= 0; i--)
            {
                if (delayedDestroy[i].Value <= Time.time)
                {
                    Object o = delayedDestroy[i].Key;
                    delayedDestroy.RemoveAt(i);
                    Destroy(o);
                }
            }
            while (pendingDestroy.Count > 0)
            {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in batch)
                {
                    DestroyNow(o);
                }
            }
        }

        private static void DestroyNow(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }
            if (obj is GameObject go)
            {
                go.DestroyTree();
            }
            else if (obj is Transform tr)
            {
                // Here, destroying a Transform tears down its whole GameObject. Unity does not
                // permit destroying a Transform: it logs an error and leaves the object in place.
                tr.gameObject.DestroyTree();
            }
            else if (obj is Component c)
            {
                c.DestroyComponent();
            }
            else
            {
                obj.destroyed = true;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if (go == null && target is Component c)
            {
                go = c.gameObject;
            }
            if (go != null)
            {
                // A child is handled by moving its whole root hierarchy. Unity applies
                // DontDestroyOnLoad only to root GameObjects and logs a warning for a child
                // instead.
                GameObject root = go.transform.root.gameObject;
                root.sceneHandle = SceneManagement.SceneManager.DontDestroyOnLoadHandle;
            }
        }

        // Lookups

        internal static List<Object> Collect(Type type, bool includeInactive, bool includeAssets)
        {
            List<Object> result = new List<Object>();
            if (typeof(GameObject).IsAssignableFrom(type) || type == typeof(Object))
            {
                foreach (GameObject go in GameObject.all)
                {
                    if (!go.destroyed && (includeInactive || go.activeInHierarchy) && type.IsInstanceOfType(go))
                    {
                        result.Add(go);
                    }
                }
            }
            if (type.IsInterface || typeof(Component).IsAssignableFrom(type) || type == typeof(Object))
            {
                foreach (GameObject go in GameObject.all)
                {
                    if (go.destroyed || (!includeInactive && !go.activeInHierarchy))
                    {
                        continue;
                    }
                    foreach (Component c in go.components)
                    {
                        if (!c.destroyed && type.IsInstanceOfType(c))
                        {
                            result.Add(c);
                        }
                    }
                }
            }
            if (includeAssets || !(typeof(Component).IsAssignableFrom(type) || typeof(GameObject).IsAssignableFrom(type)))
            {
                foreach (Object o in LiveAssets())
                {
                    if (type.IsInstanceOfType(o))
                    {
                        result.Add(o);
                    }
                }
            }
            return result;
        }

        private static T[] CollectAs<T>(bool includeInactive, bool includeAssets) where T : Object
        {
            List<Object> found = Collect(typeof(T), includeInactive, includeAssets);
            T[] result = new T[found.Count];
            for (int i = 0; i < found.Count; i++)
            {
                result[i] = (T)found[i];
            }
            return result;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] all = CollectAs<T>(false, false);
            return all.Length > 0 ? all[0] : null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return CollectAs<T>(false, false);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            // The findObjectsInactive argument is not read. With only Exclude defined, inactive
            // objects are left out either way.
            return CollectAs<T>(false, false);
        }

        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
        {
            // Both enum arguments are ignored. Inactive objects are left out and the results are
            // not sorted.
            return Collect(type, false, false).ToArray();
        }
    }
}

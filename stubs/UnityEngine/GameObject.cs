// Stand-in for Unity's GameObject: components, active state, layer, tag, scene and Find.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();
        internal bool activeFlag = true;
        internal bool constructing;
        internal int sceneHandle;
        private Transform ownTransform;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, false)
        {
        }

        internal GameObject(string name, bool constructing)
        {
            this.name = name;
            this.constructing = constructing;
            sceneHandle = SceneManagement.SceneManager.ActiveHandle;
            ownTransform = new Transform();
            AttachComponent(ownTransform);
            all.Add(this);
        }

        public Transform transform
        {
            get { return ownTransform; }
        }

        /// <summary>
        /// Takes any int here, while Unity keeps a GameObject's layer in the range 0 to 31 and
        /// rejects other values with an error.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Takes any string here, while Unity rejects a tag that is not defined in the project's
        /// tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf
        {
            get { return activeFlag; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !activeFlag || constructing)
                {
                    return false;
                }
                Transform parent = ownTransform.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public SceneManagement.Scene scene
        {
            get
            {
                GameObject root = ownTransform.root.gameObject;
                return new SceneManagement.Scene(root.sceneHandle);
            }
        }

        public void SetActive(bool value)
        {
            if (activeFlag == value || destroyed)
            {
                return;
            }
            activeFlag = value;
            RefreshTree();
        }

        public bool CompareTag(string tag)
        {
            return this.tag == tag;
        }

        internal void AttachComponent(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        internal void RefreshTree()
        {
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    mb.RefreshLifecycle();
                }
            }
            foreach (Transform child in ownTransform.children.ToArray())
            {
                child.gameObject.RefreshTree();
            }
        }

        internal void DestroyTree()
        {
            if (destroyed)
            {
                return;
            }
            bool wasActive = activeInHierarchy;
            activeFlag = false;
            if (wasActive)
            {
                RefreshTree();
            }
            foreach (Transform child in ownTransform.children.ToArray())
            {
                child.gameObject.DestroyTree();
            }
            foreach (Component c in components.ToArray())
            {
                c.DestroyComponent();
            }
            components.Clear();
            if (ownTransform.parent != null)
            {
                ownTransform.parent.children.Remove(ownTransform);
            }
            destroyed = true;
            ownTransform.destroyed = true;
            all.Remove(this);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        internal Component AddComponent(Type componentType)
        {
            if (destroyed)
            {
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                return ownTransform;
            }
            foreach (object attr in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                RequireComponent rc = (RequireComponent)attr;
                foreach (Type required in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                {
                    if (required != null && !components.Exists(c => required.IsInstanceOfType(c) && Alive(c)))
                    {
                        AddComponent(required);
                    }
                }
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            AttachComponent(c);
            if (c is MonoBehaviour mb)
            {
                mb.RefreshLifecycle();
            }
            return c;
        }

        private static bool Alive(Component c)
        {
            return !c.destroyed;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T found && Alive(c))
                {
                    return found;
                }
            }
            return default(T);
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            List<T> result = new List<T>();
            foreach (Component c in components)
            {
                if (c is T found && Alive(c))
                {
                    result.Add(found);
                }
            }
            return result.ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            CollectInChildren(this, includeInactive, result, true);
            return result.Count > 0 ? result[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            CollectInChildren(this, includeInactive, result, false);
            return result.ToArray();
        }

        private static bool CollectInChildren<T>(GameObject go, bool includeInactive, List<T> result, bool firstOnly)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return false;
            }
            foreach (Component c in go.components)
            {
                if (c is T found && Alive(c))
                {
                    result.Add(found);
                    if (firstOnly)
                    {
                        return true;
                    }
                }
            }
            foreach (Transform child in go.ownTransform.children)
            {
                if (CollectInChildren(child.gameObject, includeInactive, result, firstOnly) && firstOnly)
                {
                    return true;
                }
            }
            return false;
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = ownTransform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                {
                    continue;
                }
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }

        public T[] GetComponentsInParent<T>()
        {
            return GetComponentsInParent<T>(false);
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            for (Transform t = ownTransform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in t.gameObject.components)
                {
                    if (c is T found && Alive(c))
                    {
                        result.Add(found);
                    }
                }
            }
            return result.ToArray();
        }

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour mb && Alive(c) && mb.ReceiveMessage(methodName, value))
                {
                    received = true;
                }
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
            {
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
            }
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            bool rooted = name.StartsWith("/", StringComparison.Ordinal);
            string path = rooted ? name.Substring(1) : name;
            int slash = path.IndexOf('/');
            string first = slash < 0 ? path : path.Substring(0, slash);
            string rest = slash < 0 ? null : path.Substring(slash + 1);
            foreach (GameObject go in all.ToArray())
            {
                if (go.destroyed || go.name != first || (rooted && go.ownTransform.parent != null))
                {
                    continue;
                }
                GameObject target = go;
                if (rest != null)
                {
                    Transform t = go.ownTransform.Find(rest);
                    target = t != null ? t.gameObject : null;
                }
                if (target != null && target.activeInHierarchy)
                {
                    return target;
                }
            }
            return null;
        }
    }
}

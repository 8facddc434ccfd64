// Stand-in for Unity's MonoBehaviour: script lifecycle messages (Awake, OnEnable, Start, updates, OnDisable, OnDestroy) and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unity's MonoBehaviour also has Invoke, InvokeRepeating, CancelInvoke and coroutine overloads
    /// that take a method name. This stub has none of them.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> messageCache = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        private static long nextOrder;

        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal bool awoken;
        internal bool started;
        internal bool enabledState;
        private bool registered;
        private long order;
        private int executionOrder;

        internal void RefreshLifecycle()
        {
            if (destroyed || gameObject == null)
            {
                return;
            }
            bool active = gameObject.activeInHierarchy;
            if (active && !awoken)
            {
                awoken = true;
                Register();
                InvokeMessage("Awake");
                if (destroyed || gameObject == null)
                {
                    return;
                }
            }
            active = gameObject.activeInHierarchy;
            bool shouldRun = active && enabledFlag;
            if (shouldRun && !enabledState)
            {
                enabledState = true;
                InvokeMessage("OnEnable");
            }
            else if (!shouldRun && enabledState)
            {
                enabledState = false;
                InvokeMessage("OnDisable");
            }
            if (!active)
            {
                StopAllCoroutines();
            }
        }

        private void Register()
        {
            if (registered)
            {
                return;
            }
            registered = true;
            order = ++nextOrder;
            object[] attrs = GetType().GetCustomAttributes(typeof(DefaultExecutionOrder), true);
            executionOrder = attrs.Length > 0 ? ((DefaultExecutionOrder)attrs[0]).order : 0;
            int index = live.Count;
            while (index > 0 && live[index - 1].executionOrder > executionOrder)
            {
                index--;
            }
            live.Insert(index, this);
        }

        internal void DestroyBehaviour()
        {
            if (destroyed)
            {
                return;
            }
            if (enabledState)
            {
                enabledState = false;
                InvokeMessage("OnDisable");
            }
            StopAllCoroutines();
            if (awoken)
            {
                InvokeMessage("OnDestroy");
            }
            destroyed = true;
            live.Remove(this);
        }

        internal override void DestroyComponent()
        {
            DestroyBehaviour();
            base.DestroyComponent();
        }

        private static Dictionary<string, MethodInfo> MessagesOf(Type type)
        {
            if (!messageCache.TryGetValue(type, out Dictionary<string, MethodInfo> messages))
            {
                messages = new Dictionary<string, MethodInfo>();
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!messages.ContainsKey(m.Name) && !m.IsGenericMethodDefinition && m.GetParameters().Length <= 1)
                        {
                            messages[m.Name] = m;
                        }
                        else if (messages.TryGetValue(m.Name, out MethodInfo known) && known.DeclaringType == t && m.GetParameters().Length == 0 && known.GetParameters().Length == 1)
                        {
                            messages[m.Name] = m;
                        }
                    }
                }
                messageCache[type] = messages;
            }
            return messages;
        }

        internal void InvokeMessage(string name)
        {
            if (MessagesOf(GetType()).TryGetValue(name, out MethodInfo method) && method.GetParameters().Length == 0)
            {
                Call(method, null);
            }
        }

        internal bool ReceiveMessage(string name, object value)
        {
            if (!MessagesOf(GetType()).TryGetValue(name, out MethodInfo method))
            {
                return false;
            }
            ParameterInfo[] ps = method.GetParameters();
            if (ps.Length == 0)
            {
                Call(method, null);
            }
            else if (value == null || ps[0].ParameterType.IsInstanceOfType(value))
            {
                Call(method, new[] { value });
            }
            else
            {
                return false;
            }
            return true;
        }

        private void Call(MethodInfo method, object[] args)
        {
            try
            {
                object result = method.Invoke(this, args);
                if (result is IEnumerator routine)
                {
                    StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (destroyed || gameObject == null || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine coroutine = new Coroutine(this, routine);
            coroutines.Add(coroutine);
            Coroutine.running.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        /// <summary>
        /// Only the Coroutine overload exists here. Unity also accepts an IEnumerator or a method
        /// name.
        /// </summary>
        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.owner == this)
            {
                routine.Stop();
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                c.Stop();
            }
        }
    }
}

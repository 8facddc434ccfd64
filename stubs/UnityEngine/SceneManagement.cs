// Stand-in for Unity's UnityEngine.SceneManagement: scenes as groups of root objects, with load and change events.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0
    }

    public struct Scene : IEquatable<Scene>
    {
        private readonly int sceneHandle;

        internal Scene(int handle)
        {
            sceneHandle = handle;
        }

        public int handle
        {
            get { return sceneHandle; }
        }

        public string name
        {
            get { return SceneManager.Info(sceneHandle)?.name; }
        }

        public bool isLoaded
        {
            get { return SceneManager.Info(sceneHandle)?.loaded ?? false; }
        }

        public bool IsValid()
        {
            return SceneManager.Info(sceneHandle) != null;
        }

        public bool Equals(Scene other)
        {
            return sceneHandle == other.sceneHandle;
        }

        public override bool Equals(object obj)
        {
            return obj is Scene s && Equals(s);
        }

        public override int GetHashCode()
        {
            return sceneHandle;
        }
    }

    public static class SceneManager
    {
        internal sealed class SceneInfo
        {
            public string name;
            public bool loaded;
        }

        private static readonly Dictionary<int, SceneInfo> scenes = new Dictionary<int, SceneInfo>();
        private static int nextHandle;
        private static int activeHandle;
        private static int dontDestroyHandle;

        /// <summary>
        /// Nothing in this stub raises sceneLoaded or activeSceneChanged, so their handlers never
        /// run; Unity raises them when a scene finishes loading and when the active scene changes.
        /// </summary>
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static SceneInfo Info(int handle)
        {
            return handle != 0 && scenes.TryGetValue(handle, out SceneInfo info) ? info : null;
        }

        internal static int ActiveHandle
        {
            get
            {
                if (activeHandle == 0)
                {
                    activeHandle = Create("Main");
                }
                return activeHandle;
            }
        }

        internal static int DontDestroyOnLoadHandle
        {
            get
            {
                if (dontDestroyHandle == 0)
                {
                    dontDestroyHandle = Create("DontDestroyOnLoad");
                }
                return dontDestroyHandle;
            }
        }

        private static int Create(string name)
        {
            int handle = ++nextHandle;
            scenes[handle] = new SceneInfo { name = name, loaded = true };
            return handle;
        }

        public static Scene GetActiveScene()
        {
            return new Scene(ActiveHandle);
        }

        /// <summary>
        /// An object that has a parent, or an invalid or unloaded target scene, is silently ignored
        /// here; Unity throws an ArgumentException in those cases.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go != null && go.transform.parent == null && scene.isLoaded)
            {
                go.sceneHandle = scene.handle;
            }
        }
    }
}

/*
 * A MonoBehaviour that holds at most one WeaverScenePins key for the object it sits on. Binding to
 * a new key takes that key and lets go of the old one, and the key is released when the object is
 * destroyed.
 */
using UnityEngine;
using BepInEx;
using UnityEngine.InputSystem;
using InControl;
using HutongGames.PlayMaker.Actions;
using HarmonyLib;

namespace WeaverCrestMod
{
    internal sealed class WeaverRecruitAssetLease : MonoBehaviour
    {
        [System.NonSerialized] private string key;
        internal string ResourceKey { get { return key; } }
        /// <summary>
        /// With acquire false the caller has already taken the pin, and the lease takes over
        /// releasing it. The new key is acquired before the old one is released.
        /// </summary>
        internal void Bind(string resource, bool acquire)
        {
            if (key == resource) return;
            if (acquire) WeaverScenePins.Acquire(resource);
            if (key != null) WeaverScenePins.Release(key);
            key = resource;
        }
        private void OnDestroy() { Clear(); }
        internal void Clear()
        {
            if (key != null) WeaverScenePins.Release(key);
            key = null;
        }
    }
}

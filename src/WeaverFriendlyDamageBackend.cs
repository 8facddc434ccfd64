/*
 * Holds the GameObject that a friendly damage source stands in for: Initialise stores it once and
 * OriginalSource reads it back.
 */
using HarmonyLib;
using HutongGames.PlayMaker;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed class WeaverFriendlyDamageBackend : MonoBehaviour
    {
        private GameObject originalSource;
        internal GameObject OriginalSource { get { return originalSource; } }
        internal void Initialise(GameObject source) { originalSource = source; }
    }
}

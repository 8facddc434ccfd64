/*
 * Strips a copied actor of components that would tie its lifetime to the scene it came from.
 * Detach removes, from the actor and all of its children including inactive ones, any component
 * whose type name is one of four persistence or battle-scene types. It also removes any activator
 * component whose target is the actor itself. The empty WeaverWovenMarker component tags spawned
 * woven allies so that they can be found later.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using UnityEngine;
using UnityEngine.InputSystem;
using HutongGames.PlayMaker.Actions;
using HarmonyLib;

namespace WeaverCrestMod
{
    internal static class WeaverRecruitLifetime
    {
        /// <summary>
        /// Private fields read by reflection; if either field is missing, ControlsActorLifetime
        /// throws when it meets a TestGameObjectActivator.
        /// </summary>
        private static readonly FieldInfo ActivateObjectField = typeof(TestGameObjectActivator).GetField("activateGameObject", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo DeactivateObjectField = typeof(TestGameObjectActivator).GetField("deactivateGameObject", BindingFlags.Instance | BindingFlags.NonPublic);

        // A spawned copy must not retain the source boss' persistent state,
        // scene entry state, shutdown, or origin-scene destruction link.
        internal static void Detach(GameObject actor, bool immediate)
        {
            var components = actor.GetComponentsInChildren<Component>(true);
            int removed = 0;
            for (int i = 0; i < components.Length; i++)
            {
                Component c = components[i];
                if (c == null) continue;
                string type = c.GetType().Name;
                // Components are matched by type name, so these four types are removed wherever
                // they sit in the hierarchy, even on child objects.
                bool declaredLifecycle = type == "PersistentBoolItem" || type == "PersistentIntItem" || type == "ResetDynamicHierarchy" || type == "BattleSceneEnemy";
                bool controlsThisActor = ControlsActorLifetime(c, actor);
                if (!declaredLifecycle && !controlsThisActor) continue;
                var behaviour = c as Behaviour;
                // The component is disabled first so that, when Destroy is deferred to the end of
                // the frame, it does not act in the meantime.
                if (behaviour != null) behaviour.enabled = false;
                // Immediate removal matters when the actor is copied again in the same frame,
                // because a deferred Destroy would let the copy still carry the component.
                if (immediate) UnityEngine.Object.DestroyImmediate(c);
                else UnityEngine.Object.Destroy(c);
                // Only activator gates are counted; the four named types are removed without
                // adding to the logged count.
                if (controlsThisActor) removed++;
            }
            if (removed > 0) WeaverCrestPlugin.ModLog.LogInfo("Recruit copy '" + actor.name + "' detached " + removed + " source-scene lifetime gate(s).");
        }

        private static bool ControlsActorLifetime(Component component, GameObject actor)
        {
            var showState = component as DeactivateIfPlayerdataTrue;
            if (showState != null)
                return (showState.objectToDeactivate != null ? showState.objectToDeactivate : showState.gameObject) == actor;

            var hideState = component as DeactivateIfPlayerdataFalse;
            if (hideState != null)
                return (hideState.objectToDeactivate != null ? hideState.objectToDeactivate : hideState.gameObject) == actor;

            var pair = component as TestGameObjectActivator;
            if (pair == null) return false;
            if (ActivateObjectField == null || DeactivateObjectField == null)
                throw new InvalidOperationException("Recruit scene activator fields are unavailable");
            // A TestGameObjectActivator counts if either its activate target or its deactivate
            // target is the actor.
            return ActivateObjectField.GetValue(pair) as GameObject == actor
                || DeactivateObjectField.GetValue(pair) as GameObject == actor;
        }
    }

    internal sealed class WeaverWovenMarker : MonoBehaviour { }
}

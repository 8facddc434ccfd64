// Stand-in for the game's HitTaker: hands a hit to the hit responders on an object and its parents.
using UnityEngine;

public static class HitTaker
{
    public static void Hit(GameObject targetGameObject, HitInstance damageInstance, int recursionDepth = 3)
    {
        Transform current = targetGameObject != null ? targetGameObject.transform : null;
        for (int depth = 0; current != null && depth <= recursionDepth; depth++)
        {
            IHitResponder[] responders = current.gameObject.GetComponents<IHitResponder>();
            if (responders.Length > 0)
            {
                foreach (IHitResponder responder in responders)
                {
                    responder.Hit(damageInstance);
                }
                return;
            }
            current = current.parent;
        }
    }

    public static bool TryGetHealthManager(GameObject obj, int recursionDepth, ref HealthManager healthManager)
    {
        Transform current = obj != null ? obj.transform : null;
        for (int depth = 0; current != null && depth <= recursionDepth; depth++)
        {
            HealthManager found = current.GetComponent<HealthManager>();
            if (found != null)
            {
                healthManager = found;
                return true;
            }
            current = current.parent;
        }
        return false;
    }
}

// Stand-in for PlayMaker actions of the game that create objects: only the members the mod calls.
using System.Collections.Generic;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    public class CreateObject : FsmStateAction
    {
        public FsmGameObject gameObject;
        public FsmGameObject spawnPoint;
        public FsmVector3 position;
        public FsmGameObject storeObject;

        public override void OnEnter()
        {
            if (gameObject != null && gameObject.Value != null)
            {
                Vector3 offset = position != null && !position.IsNone ? position.Value : Vector3.zero;
                Vector3 point = spawnPoint != null && spawnPoint.Value != null ? spawnPoint.Value.transform.position + offset : offset;
                // Rotation is always identity here, whereas PlayMaker's CreateObject has a
                // rotation field and otherwise uses the spawn point's rotation.
                GameObject created = Object.Instantiate(gameObject.Value, point, Quaternion.identity);
                if (storeObject != null)
                {
                    storeObject.Value = created;
                }
            }
            Finish();
        }
    }

    public class SpawnObjectFromGlobalPool : FsmStateAction
    {
        public FsmGameObject gameObject;
        public FsmGameObject spawnPoint;
        public FsmVector3 position;
        public FsmGameObject storeObject;

        public override void OnEnter()
        {
            if (gameObject != null && gameObject.Value != null)
            {
                Vector3 offset = position != null && !position.IsNone ? position.Value : Vector3.zero;
                Vector3 point = spawnPoint != null && spawnPoint.Value != null ? spawnPoint.Value.transform.position + offset : offset;
                GameObject spawned = ObjectPool.Spawn(gameObject.Value, null, point, Quaternion.identity, false);
                if (storeObject != null)
                {
                    storeObject.Value = spawned;
                }
            }
            Finish();
        }
    }

    public class SpawnObjectFromGlobalPoolV2 : SpawnObjectFromGlobalPool
    {
    }

    public class SpawnObjectFromGlobalPoolDelay : SpawnObjectFromGlobalPool
    {
    }

    public class SpawnObjectFromGlobalPoolOverTime : SpawnObjectFromGlobalPool
    {
    }

    public class SpawnObjectFromGlobalPoolOverTimeV2 : SpawnObjectFromGlobalPool
    {
    }

    public class FlingObjectsFromGlobalPool : FsmStateAction
    {
        public FsmGameObject gameObject;
    }

    public class SpawnProjectile : FsmStateAction
    {
        public FsmGameObject Prefab;
    }

    public class SpawnProjectileV2 : FsmStateAction
    {
        public FsmGameObject Prefab;
    }

    public class SpawnRandomObjectsRadialRandom : FsmStateAction
    {
        public FsmGameObject gameObject;
        public FsmGameObject spawnPoint;
        public FsmInt amount;
        public FsmFloat radius;
        public FsmFloat MinSpacing;

        public override void OnEnter()
        {
            Vector3 centre = spawnPoint != null && spawnPoint.Value != null
                ? spawnPoint.Value.transform.position
                : Owner != null ? Owner.transform.position : Vector3.zero;
            int count = amount != null ? amount.Value : 0;
            float spread = radius != null ? radius.Value : 0f;
            float spacing = MinSpacing != null ? MinSpacing.Value : 0f;
            List<Vector3> placed = new List<Vector3>();
            for (int i = 0; i < count && gameObject != null && gameObject.Value != null; i++)
            {
                Vector3 point = centre;
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    float angle = Random.Range(0f, 360f) * Mathf.Deg2Rad;
                    point = centre + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * Random.Range(0f, spread);
                    bool clear = true;
                    foreach (Vector3 other in placed)
                    {
                        if (Vector3.Distance(point, other) < spacing)
                        {
                            clear = false;
                            break;
                        }
                    }
                    if (clear)
                    {
                        break;
                    }
                }
                placed.Add(point);
                ObjectPool.Spawn(gameObject.Value, null, point, Quaternion.identity, false);
            }
            Finish();
        }
    }
}

// Stand-in for the game's camera shake types: shakes, profiles, the shake manager and the manager reference.
using System.Collections.Generic;
using UnityEngine;

public interface ICameraShakeVibration
{
}

[System.Flags]
public enum CameraShakeWorldForceIntensities
{
    None = 0
}

public interface ICameraShake
{
    bool CanFinish { get; }
    bool PersistThroughScenes { get; }
    int FreezeFrames { get; }
    ICameraShakeVibration CameraShakeVibration { get; }
    CameraShakeWorldForceIntensities WorldForceOnStart { get; }
    float Magnitude { get; }
    Vector2 GetOffset(float elapsedTime);
    bool IsDone(float elapsedTime);
}

public class CameraShakeProfile : ScriptableObject, ICameraShake
{
    public float magnitude = 0.5f;
    public float duration = 0.3f;
    public int freezeFrames;
    public bool persistThroughScenes;

    public bool CanFinish
    {
        get { return true; }
    }

    public bool PersistThroughScenes
    {
        get { return persistThroughScenes; }
    }

    public int FreezeFrames
    {
        get { return freezeFrames; }
    }

    public ICameraShakeVibration CameraShakeVibration
    {
        get { return null; }
    }

    public CameraShakeWorldForceIntensities WorldForceOnStart
    {
        get { return CameraShakeWorldForceIntensities.None; }
    }

    public float Magnitude
    {
        get { return magnitude; }
    }

    public Vector2 GetOffset(float elapsedTime)
    {
        float remaining = duration > 0f ? Mathf.Clamp01(1f - elapsedTime / duration) : 0f;
        return new Vector2(magnitude * remaining, 0f);
    }

    public bool IsDone(float elapsedTime)
    {
        return elapsedTime >= duration;
    }
}

public class CameraShakeManager : MonoBehaviour
{
    private class ActiveShake
    {
        public ICameraShake Shake;
        public Object Source;
        public float Elapsed;
    }

    [SerializeField]
    private bool isRealtime;

    private readonly List<ActiveShake> shakes = new List<ActiveShake>();

    public Vector2 CurrentOffset { get; private set; }

    public void DoShake(ICameraShake shake, Object source, bool doFreeze = true, bool vibrate = true, bool sendWorldForce = true)
    {
        if (shake == null)
        {
            return;
        }
        shakes.Add(new ActiveShake { Shake = shake, Source = source });
    }

    public void CancelShake(ICameraShake shake)
    {
        shakes.RemoveAll(active => active.Shake == shake);
    }

    public void CancelAllShakes()
    {
        shakes.Clear();
        CurrentOffset = Vector2.zero;
    }

    private void Update()
    {
        Vector2 offset = Vector2.zero;
        float delta = isRealtime ? Time.unscaledDeltaTime : Time.deltaTime;
        for (int index = shakes.Count - 1; index >= 0; index--)
        {
            ActiveShake active = shakes[index];
            active.Elapsed += delta;
            if (active.Shake.CanFinish && active.Shake.IsDone(active.Elapsed))
            {
                shakes.RemoveAt(index);
                continue;
            }
            offset += active.Shake.GetOffset(active.Elapsed);
        }
        CurrentOffset = offset;
    }
}

public class CameraManagerReference : ScriptableObject
{
    public void DoShake(ICameraShake shake, Object source, bool doFreeze = true, bool vibrate = true, bool sendWorldForce = true)
    {
        foreach (CameraShakeManager manager in Object.FindObjectsByType<CameraShakeManager>(FindObjectsSortMode.None))
        {
            manager.DoShake(shake, source, doFreeze, vibrate, sendWorldForce);
        }
    }

    public void CancelShake(ICameraShake shake)
    {
        foreach (CameraShakeManager manager in Object.FindObjectsByType<CameraShakeManager>(FindObjectsSortMode.None))
        {
            manager.CancelShake(shake);
        }
    }
}

// Stand-in for the game's HeroPerformanceRegion: whether the hero is performing and how near a transform is.
using UnityEngine;

public class HeroPerformanceRegion : MonoBehaviour
{
    public enum AffectedState
    {
        None,
        ActiveOuter,
        ActiveInner
    }

    public static bool IsPerforming;

    public float innerRadius = 5f;
    public float outerRadius = 10f;

    private static HeroPerformanceRegion current;

    private void OnEnable()
    {
        current = this;
    }

    private void OnDisable()
    {
        if (current == this)
        {
            current = null;
        }
    }

    public static AffectedState GetAffectedState(Transform target, bool ignoreRange)
    {
        if (!IsPerforming || target == null)
        {
            return AffectedState.None;
        }
        if (ignoreRange || current == null)
        {
            return AffectedState.ActiveInner;
        }
        float distance = Vector2.Distance(current.transform.position, target.position);
        if (distance <= current.innerRadius)
        {
            return AffectedState.ActiveInner;
        }
        return distance <= current.outerRadius ? AffectedState.ActiveOuter : AffectedState.None;
    }
}

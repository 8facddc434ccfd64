// Stand-in for the game's TransitionPoint: a scene gate that starts a transition when the hero touches it.
using UnityEngine;

public class TransitionPoint : MonoBehaviour
{
    public bool isADoor;
    public string targetScene = string.Empty;
    public string entryPoint = string.Empty;

    private void OnTriggerEnter2D(Collider2D movingObj)
    {
        TryDoTransition(movingObj);
    }

    private void TryDoTransition(Collider2D heroCollider)
    {
        if (isADoor || heroCollider == null || heroCollider.GetComponentInParent<HeroController>() == null)
        {
            return;
        }
        if (GameManager.instance != null)
        {
            GameManager.instance.BeginSceneTransition(new GameManager.SceneLoadInfo { SceneName = targetScene, EntryGateName = entryPoint });
        }
    }
}

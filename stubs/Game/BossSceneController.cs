// Stand-in for the game's BossSceneController: whether this is a boss scene and its difficulty level.
using UnityEngine;

public class BossSceneController : MonoBehaviour
{
    public static BossSceneController Instance;

    public int BossLevel;

    public static bool IsBossScene
    {
        get { return Instance != null; }
    }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }
}

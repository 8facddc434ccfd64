// Stand-in for the game's GameManager: game state, scene size, scene transitions and freeze moments.
using System;
using System.Collections;
using GlobalEnums;
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public class SceneLoadInfo
    {
        public string SceneName;
        public string EntryGateName;
    }

    public static GameManager instance;

    public static bool IsWaitingForSceneReady;

    public static event Action<SceneLoad> SceneTransitionBegan;

    public static GameManager SilentInstance
    {
        get { return instance; }
    }

    public GameState GameState = GameState.PLAYING;
    public bool isPaused;
    public string sceneName = string.Empty;
    public float sceneWidth;
    public float sceneHeight;
    public bool IsInSceneTransition;
    public bool isGameplayScene = true;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool IsGameplayScene()
    {
        return isGameplayScene;
    }

    public void BeginSceneTransition(SceneLoadInfo info)
    {
        // Nothing loads here: the name is set and the flag cleared at once, unlike the game, which
        // loads the scene.
        IsInSceneTransition = true;
        SceneLoad load = new SceneLoad(info != null ? info.SceneName : string.Empty);
        if (SceneTransitionBegan != null)
        {
            SceneTransitionBegan(load);
        }
        if (info != null && !string.IsNullOrEmpty(info.SceneName))
        {
            sceneName = info.SceneName;
        }
        IsInSceneTransition = false;
    }

    public void FreezeMoment(FreezeMomentTypes type, Action onFinish = null)
    {
        // The type is ignored and each freeze lasts 0.05 real seconds, unlike the game, which
        // times each freeze by type.
        StartCoroutine(FreezeMoment(0f, 0.05f, 0f, 0f, onFinish));
    }

    public IEnumerator FreezeMoment(float rampDownTime, float waitTime, float rampUpTime, float targetSpeed, Action onFinish = null)
    {
        float previous = Time.timeScale;
        Time.timeScale = targetSpeed;
        yield return new WaitForSecondsRealtime(rampDownTime + waitTime + rampUpTime);
        Time.timeScale = previous;
        if (onFinish != null)
        {
            onFinish();
        }
    }
}

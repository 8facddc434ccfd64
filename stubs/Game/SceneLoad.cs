// Stand-in for the game's SceneLoad: the scene a transition is loading.
public class SceneLoad
{
    public SceneLoad(string targetSceneName)
    {
        TargetSceneName = targetSceneName;
    }

    public string TargetSceneName { get; private set; }
}

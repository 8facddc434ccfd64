// Stand-in for Unity's UnityEngine.Playables namespace: the mod imports it but calls nothing in it.
namespace UnityEngine.Playables
{
    public class PlayableDirector : Behaviour
    {
    }
}

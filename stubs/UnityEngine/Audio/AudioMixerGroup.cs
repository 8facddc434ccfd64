// Stand-in for Unity's AudioMixerGroup: a named output group an AudioSource routes to.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

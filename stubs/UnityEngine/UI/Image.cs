// Stand-in for Unity's UnityEngine.UI namespace: the mod imports it but calls nothing in it.
namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
    }
}

// Stand-in for Unity's TMPro namespace: the mod imports it but calls nothing in it.
namespace TMPro
{
    public class TextMeshPro : UnityEngine.Component
    {
    }
}

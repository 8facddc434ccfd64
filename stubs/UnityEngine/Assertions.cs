// Stand-in for Unity's UnityEngine.Assertions: only the namespace, which the mod imports without calling into it.
namespace UnityEngine.Assertions
{
    public static class Assert
    {
    }
}

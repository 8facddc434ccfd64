// Stand-in for the Unity input system's namespace: the mod imports it but calls nothing in it.
namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
    }
}

// Stand-in for Unity's UnityEngine.ResourceManagement.ResourceProviders: a loaded scene and a loaded bundle resource.
namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public struct SceneInstance
    {
    }

    public interface IAssetBundleResource
    {
    }
}

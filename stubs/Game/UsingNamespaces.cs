// Stand-in for game namespaces the mod names only in `using` lines (Fabric, GenericVariableExtension, tk2dRuntime.TileMap): one empty marker each so the usings resolve.
namespace Fabric
{
    public static class NamespaceMarker
    {
    }
}

namespace GenericVariableExtension
{
    public static class NamespaceMarker
    {
    }
}

namespace tk2dRuntime.TileMap
{
    public static class NamespaceMarker
    {
    }
}

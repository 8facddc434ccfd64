// Stand-in for Unity's IResourceLocation: where a resource lives, its type and what it depends on.
using System;
using System.Collections.Generic;

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        bool HasDependencies { get; }
        IList<IResourceLocation> Dependencies { get; }
        Type ResourceType { get; }
    }
}

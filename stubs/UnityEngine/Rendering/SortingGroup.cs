// Stand-in for Unity's SortingGroup: holds its sorting layer and order.
namespace UnityEngine.Rendering
{
    public class SortingGroup : Behaviour
    {
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
    }
}

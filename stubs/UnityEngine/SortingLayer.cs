// Stand-in for Unity's SortingLayer: the project's sorting layers, by id and name.
namespace UnityEngine
{
    public struct SortingLayer
    {
        /// <summary>
        /// Only the Default layer, id 0, exists here; Unity lists every sorting layer set up in the
        /// project.
        /// </summary>
        private static readonly SortingLayer[] all = { new SortingLayer(0, "Default") };

        private readonly int layerId;
        private readonly string layerName;

        private SortingLayer(int id, string name)
        {
            layerId = id;
            layerName = name;
        }

        public int id { get { return layerId; } }
        public string name { get { return layerName; } }

        public static SortingLayer[] layers { get { return (SortingLayer[])all.Clone(); } }

        internal static string IDToName(int id)
        {
            foreach (SortingLayer layer in all)
            {
                if (layer.id == id)
                {
                    return layer.name;
                }
            }
            return "<unknown layer>";
        }
    }
}

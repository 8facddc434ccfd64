// Stand-in for Unity's LayerMask: a bit mask of layers, with named layers.
namespace UnityEngine
{
    public struct LayerMask
    {
        private static readonly string[] layerNames = new string[32];

        private int mask;

        // Unity's built-in layers, and the game's layers the mod names: Terrain (8) and Enemies (11) as the mod's
        // own constants say, Soft Terrain (13) from the mod's terrain mask (1 << 8) | (1 << 13), Hero Damager (22)
        // from the mod's "layer 22 counts as a danger"; the two platform layers take free numbers.
        static LayerMask()
        {
            layerNames[0] = "Default";
            layerNames[1] = "TransparentFX";
            layerNames[2] = "Ignore Raycast";
            layerNames[4] = "Water";
            layerNames[5] = "UI";
            layerNames[8] = "Terrain";
            layerNames[11] = "Enemies";
            layerNames[13] = "Soft Terrain";
            layerNames[22] = "Hero Damager";
            layerNames[24] = "Hero Platform";
            layerNames[25] = "Platform";
        }

        public static implicit operator int(LayerMask mask)
        {
            return mask.mask;
        }

        public static implicit operator LayerMask(int intVal)
        {
            LayerMask m;
            m.mask = intVal;
            return m;
        }

        public static string LayerToName(int layer)
        {
            return layer >= 0 && layer < 32 ? layerNames[layer] ?? "" : "";
        }

        private static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++)
            {
                if (layerNames[i] == layerName)
                {
                    return i;
                }
            }
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int result = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    result |= 1 << layer;
                }
            }
            return result;
        }
    }
}

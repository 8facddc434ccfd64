// Stand-in for Unity's Shader: found by name; property names map to stable ids.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> propertyIds = new Dictionary<string, int>();
        private static readonly List<string> propertyNames = new List<string>();

        /// <summary>
        /// Any non-empty name gets a shader, created on its first request; Unity returns null when
        /// no shader of that name is in the build.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (!shaders.TryGetValue(name, out Shader shader))
            {
                shader = new Shader();
                shader.name = name;
                shaders.Add(name, shader);
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!propertyIds.TryGetValue(name, out int id))
            {
                id = propertyNames.Count + 1;
                propertyIds.Add(name, id);
                propertyNames.Add(name);
            }
            return id;
        }

        internal static string IDToProperty(int id)
        {
            return id > 0 && id <= propertyNames.Count ? propertyNames[id - 1] : null;
        }
    }
}

// Stand-in for Unity's Material and MaterialPropertyBlock: shader and named property values held, nothing rendered.
using System.Collections.Generic;

namespace UnityEngine
{
    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        internal readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public void SetFloat(string name, float value)
        {
            floats[name] = value;
        }

        public void SetFloat(int nameID, float value)
        {
            SetFloat(Shader.IDToProperty(nameID), value);
        }

        public void SetColor(string name, Color value)
        {
            colors[name] = value;
        }

        public void SetColor(int nameID, Color value)
        {
            SetColor(Shader.IDToProperty(nameID), value);
        }

        public void SetTexture(string name, Texture value)
        {
            textures[name] = value;
        }

        public void Clear()
        {
            floats.Clear();
            colors.Clear();
            textures.Clear();
        }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            Clear();
            if (other == null)
            {
                return;
            }
            foreach (KeyValuePair<string, float> pair in other.floats)
            {
                floats[pair.Key] = pair.Value;
            }
            foreach (KeyValuePair<string, Color> pair in other.colors)
            {
                colors[pair.Key] = pair.Value;
            }
            foreach (KeyValuePair<string, Texture> pair in other.textures)
            {
                textures[pair.Key] = pair.Value;
            }
        }
    }

    public class Material : Object
    {
        private readonly MaterialPropertyBlock values = new MaterialPropertyBlock();

        public Shader shader { get; set; }
        /// <summary>
        /// Reads -1 until it is set, while Unity's getter gives the shader's own queue in that
        /// case.
        /// </summary>
        public int renderQueue { get; set; } = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
            values.SetTexture("_MainTex", null);
            values.SetColor("_Color", Color.white);
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            values.CopyFrom(source.values);
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public Color color
        {
            get { return values.colors.TryGetValue("_Color", out Color c) ? c : Color.white; }
            set { SetColor("_Color", value); }
        }

        /// <summary>
        /// Answers only from names set on this material, which the shader constructor seeds with
        /// _MainTex and _Color whatever the shader is. Unity answers from the properties the shader
        /// declares.
        /// </summary>
        public bool HasProperty(string name)
        {
            return values.floats.ContainsKey(name) || values.colors.ContainsKey(name) || values.textures.ContainsKey(name);
        }

        public void SetFloat(string name, float value)
        {
            values.SetFloat(name, value);
        }

        public void SetColor(string name, Color value)
        {
            values.SetColor(name, value);
        }

        public void SetTexture(string name, Texture value)
        {
            values.SetTexture(name, value);
        }

        private Texture GetTexture(string name)
        {
            return values.textures.TryGetValue(name, out Texture t) ? t : null;
        }
    }
}

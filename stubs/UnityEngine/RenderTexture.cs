// Stand-in for Unity's RenderTexture: a render target with a size and a pixel array; nothing renders into it.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Default = 7,
        DefaultHDR = 9
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> pool = new List<RenderTexture>();
        private bool inPool;

        public static RenderTexture active { get; set; }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.depth = depth;
            this.format = format;
            Allocate(width, height);
        }

        /// <summary>
        /// Always returns true and does nothing here; in Unity it creates the texture's GPU
        /// resource.
        /// </summary>
        public bool Create()
        {
            return true;
        }

        /// <summary>
        /// Zeroes the pixel array; Unity's Release frees the GPU memory instead.
        /// </summary>
        public void Release()
        {
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(0, 0, 0, 0);
            }
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            for (int i = 0; i < pool.Count; i++)
            {
                RenderTexture candidate = pool[i];
                if (candidate.width == width && candidate.height == height && candidate.depth == depthBuffer && candidate.format == format)
                {
                    pool.RemoveAt(i);
                    candidate.inPool = false;
                    return candidate;
                }
            }
            return new RenderTexture(width, height, depthBuffer, format);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !temp.inPool)
            {
                temp.inPool = true;
                pool.Add(temp);
            }
        }
    }
}

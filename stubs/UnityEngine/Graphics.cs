// Stand-in for Unity's Graphics: Blit copies a texture's pixels into a render texture.
namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest != null)
            {
                dest.CopyScaledFrom(source);
            }
        }
    }
}

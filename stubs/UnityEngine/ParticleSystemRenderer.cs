// Stand-in for Unity's ParticleSystemRenderer: holds how particles would be drawn; nothing is drawn.
namespace UnityEngine
{
    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }
}

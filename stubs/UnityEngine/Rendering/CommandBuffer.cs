// Stand-in for Unity's UnityEngine.Rendering command buffers, camera events and render targets: values held, nothing drawn.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum CameraEvent
    {
        BeforeDepthTexture = 0,
        AfterForwardAlpha = 19
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }

    public enum BuiltinRenderTextureType
    {
        CurrentActive = 1,
        CameraTarget = 2
    }

    public struct RenderTargetIdentifier
    {
        internal readonly BuiltinRenderTextureType builtin;
        internal readonly Texture texture;

        public RenderTargetIdentifier(BuiltinRenderTextureType type)
        {
            builtin = type;
            texture = null;
        }

        public RenderTargetIdentifier(Texture texture)
        {
            builtin = 0;
            this.texture = texture;
        }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type)
        {
            return new RenderTargetIdentifier(type);
        }

        public static implicit operator RenderTargetIdentifier(Texture texture)
        {
            return new RenderTargetIdentifier(texture);
        }
    }

    /// <summary>
    /// Commands are only recorded as an array holding a name and its arguments, and nothing ever
    /// runs them; Unity executes them when the buffer is attached to a camera or executed.
    /// </summary>
    public class CommandBuffer
    {
        internal readonly List<object[]> commands = new List<object[]>();

        public string name { get; set; } = string.Empty;

        public void Clear()
        {
            commands.Clear();
        }

        public void Release()
        {
            commands.Clear();
        }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest)
        {
            commands.Add(new object[] { "Blit", source, dest });
        }

        public void SetRenderTarget(RenderTargetIdentifier rt)
        {
            commands.Add(new object[] { "SetRenderTarget", rt });
        }

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj)
        {
            commands.Add(new object[] { "SetViewProjectionMatrices", view, proj });
        }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material)
        {
            commands.Add(new object[] { "DrawMesh", mesh, matrix, material });
        }
    }

}

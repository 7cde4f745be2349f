// Stand-in for UnityEngine.Rendering's command buffers, render context and pipeline events, and for
// UnityEngine.Experimental.Rendering's graphics formats (the engine is not available here): plain — commands are
// recorded, nothing is drawn; the pipeline raises beginCameraRendering when a camera renders.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8G8B8A8_SRGB = 8,
        R8G8B8A8_UNorm = 4,
        B8G8R8A8_SRGB = 58,
        B8G8R8A8_UNorm = 54,
        R16G16B16A16_SFloat = 48,
        D32_SFloat = 94
    }

    [Flags]
    public enum GraphicsFormatUsage { None = 0, Sample = 1, Linear = 2, Render = 16, Blend = 32 }

    public static class GraphicsFormatUtility
    {
        public static bool IsSRGBFormat(GraphicsFormat format)
            => format == GraphicsFormat.R8G8B8A8_SRGB || format == GraphicsFormat.B8G8R8A8_SRGB;
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6,
        DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10
    }

    public enum CullMode { Off = 0, Front = 1, Back = 2 }

    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }

    public enum MSAASamples { None = 1, MSAA2x = 2, MSAA4x = 4, MSAA8x = 8 }

    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21, Metal = 16 }

    /// <summary>A recorded draw.</summary>
    internal struct RecordedDraw
    {
        internal Mesh mesh;
        internal Matrix4x4 matrix;
        internal Material material;
        internal int submeshIndex, shaderPass;
        internal MaterialPropertyBlock properties;
    }

    public class CommandBuffer : IDisposable
    {
        internal readonly List<RecordedDraw> m_Draws = new List<RecordedDraw>();
        internal Matrix4x4 m_View = Matrix4x4.identity, m_Projection = Matrix4x4.identity;

        public string name { get; set; } = "";

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj)
        {
            m_View = view;
            m_Projection = proj;
        }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass)
            => DrawMesh(mesh, matrix, material, submeshIndex, shaderPass, null);

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            m_Draws.Add(new RecordedDraw { mesh = mesh, matrix = matrix, material = material, submeshIndex = submeshIndex, shaderPass = shaderPass, properties = properties });
        }

        public void Clear() => m_Draws.Clear();

        public void Release() => Clear();

        public void Dispose() => Clear();
    }

    public static class CommandBufferPool
    {
        static readonly Stack<CommandBuffer> s_Pool = new Stack<CommandBuffer>();

        public static CommandBuffer Get(string name)
        {
            CommandBuffer cmd = s_Pool.Count > 0 ? s_Pool.Pop() : new CommandBuffer();
            cmd.name = name;
            return cmd;
        }

        public static void Release(CommandBuffer buffer)
        {
            buffer.Clear();
            s_Pool.Push(buffer);
        }
    }

    public struct ScriptableRenderContext
    {
        /// <summary>Nothing is drawn here; the buffer's commands are accepted and dropped.</summary>
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer) { }
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;

        internal static void RaiseBeginCameraRendering(Camera camera) => beginCameraRendering?.Invoke(new ScriptableRenderContext(), camera);
    }

    /// <summary>Per-frame data a render pass can fetch by type.</summary>
    public class ContextContainer
    {
        readonly Dictionary<Type, object> m_Items = new Dictionary<Type, object>();

        public T Get<T>() where T : class, new()
        {
            // Unity's ContextContainer.Get throws if the item was not made first with Create; this
            // stub makes a new T on the first Get and returns that same object afterwards.
            if (!m_Items.TryGetValue(typeof(T), out var v))
            {
                v = new T();
                m_Items[typeof(T)] = v;
            }
            return (T)v;
        }
    }

    public class RTHandle
    {
        internal Texture m_Texture;

        public Texture rt => m_Texture as RenderTexture;

        public static implicit operator Texture(RTHandle handle) => handle?.m_Texture;
    }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        /// <summary>There is no graphics device here.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;

        public static string graphicsDeviceName => "Null Device";

        /// <summary>The stand-in draws nothing, so every format is accepted.</summary>
        public static bool IsFormatSupported(GraphicsFormat format, GraphicsFormatUsage usage) => format != GraphicsFormat.None;
    }

    /// <summary>Unity 6's rendering-layer bit mask.</summary>
    public struct RenderingLayerMask
    {
        public uint value;

        public static implicit operator uint(RenderingLayerMask mask) => mask.value;
        public static implicit operator RenderingLayerMask(uint bits) => new RenderingLayerMask { value = bits };
        public static implicit operator int(RenderingLayerMask mask) => (int)mask.value;
        public static implicit operator RenderingLayerMask(int bits) => new RenderingLayerMask { value = (uint)bits };
    }

    public static class GL
    {
        public const int QUADS = 7;

        static readonly Stack<int> s_Matrices = new Stack<int>();

        public static bool sRGBWrite { get; set; }

        /// <summary>Clears the active render texture's pixel buffer (the only drawing the stand-in does).</summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            // clearDepth is ignored, where Unity clears the depth buffer too.
            if (clearColor && RenderTexture.active != null) RenderTexture.active.Clear(backgroundColor);
        }

        /// <summary>
        /// Unity saves the model, view and projection matrices here; the stub keeps only the
        /// nesting depth, and LoadOrtho sets nothing.
        /// </summary>
        public static void PushMatrix() => s_Matrices.Push(0);

        public static void PopMatrix()
        {
            if (s_Matrices.Count > 0) s_Matrices.Pop();
        }

        /// <summary>
        /// In Unity these draw immediate-mode geometry between Begin and End; here every call does
        /// nothing, so no vertex reaches RenderTexture.active.
        /// </summary>
        public static void LoadOrtho() { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void TexCoord2(float x, float y) { }
        public static void Vertex3(float x, float y, float z) { }
    }
}

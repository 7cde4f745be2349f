// Stand-in for the Universal Render Pipeline and its RenderGraph (the engine is not available here): plain —
// passes are enqueued and recorded, render functions are kept but never run, since nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.Universal
{
    public enum RenderPassEvent
    {
        BeforeRendering = 0, BeforeRenderingOpaques = 250, AfterRenderingOpaques = 300, BeforeRenderingTransparents = 450,
        AfterRenderingTransparents = 500, BeforeRenderingPostProcessing = 550, AfterRenderingPostProcessing = 600,
        AfterRendering = 1000
    }

    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }

    public enum CameraOverrideOption { Off = 0, On = 1, UsePipelineSettings = 2 }

    public abstract class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; } = RenderPassEvent.AfterRenderingOpaques;

        public bool requiresIntermediateTexture { get; set; }

        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData) { }

        [Obsolete("Compatibility Mode path; RenderGraph is the default.")]
        public virtual void Execute(ScriptableRenderContext context, ref RenderingData renderingData) { }
    }

    public class ScriptableRenderer
    {
        internal readonly List<ScriptableRenderPass> m_Queued = new List<ScriptableRenderPass>();

        /// <summary>
        /// Queued passes stay in this list forever and are never run, whereas URP clears the queue
        /// every frame and executes its passes.
        /// </summary>
        public void EnqueuePass(ScriptableRenderPass pass) => m_Queued.Add(pass);
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        readonly ScriptableRenderer m_Renderer = new ScriptableRenderer();

        public ScriptableRenderer scriptableRenderer => m_Renderer;
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public bool dithering { get; set; }
        public bool renderShadows { get; set; } = true;
        public LayerMask volumeLayerMask { get; set; } = 1;
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
    }

    public sealed class UniversalAdditionalLightData : MonoBehaviour
    {
        public bool usePipelineSettings { get; set; } = true;
        public RenderingLayerMask renderingLayers { get; set; } = 1u;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    /// <summary>The camera part of a RenderGraph frame (no frame is ever rendered here).</summary>
    public class UniversalCameraData
    {
        public Camera camera;
        /// <summary>
        /// View, projection and jitter matrices stay identity because nothing fills them from the
        /// camera, so both getters give identity. URP fills them from the camera each frame.
        /// </summary>
        Matrix4x4 m_ViewMatrix = Matrix4x4.identity;
        Matrix4x4 m_ProjectionMatrix = Matrix4x4.identity;
        Matrix4x4 m_JitterMatrix = Matrix4x4.identity;

        public Matrix4x4 GetViewMatrix() => m_ViewMatrix;

        public Matrix4x4 GetProjectionMatrix() => m_JitterMatrix * m_ProjectionMatrix;
    }

    /// <summary>The resource part of a RenderGraph frame.</summary>
    public class UniversalResourceData
    {
        public TextureHandle activeColorTexture { get; internal set; }
        public TextureHandle activeDepthTexture { get; internal set; }
        public TextureHandle cameraDepth { get; internal set; }
        public bool isActiveTargetBackBuffer { get; internal set; }
    }

    /// <summary>Compatibility Mode camera data.</summary>
    public struct CameraData
    {
        public Camera camera;
        internal Matrix4x4 m_View, m_Projection;

        public Matrix4x4 GetViewMatrix() => m_View;

        public Matrix4x4 GetProjectionMatrix() => m_Projection;
    }

    /// <summary>Compatibility Mode frame data.</summary>
    public struct RenderingData
    {
        public CameraData cameraData;
    }
}

namespace UnityEngine.Rendering.RenderGraphModule
{
    public enum AccessFlags { None = 0, Read = 1, Write = 2, ReadWrite = 3, Discard = 4, WriteAll = 6 }

    public struct TextureHandle
    {
        internal RTHandle m_Handle;

        public bool IsValid() => m_Handle != null;

        public static implicit operator RTHandle(TextureHandle texture) => texture.m_Handle;
    }

    public struct TextureDesc
    {
        public int width;
        public int height;
        public string name;
        public int slices;
        public TextureDimension dimension;
        public MSAASamples msaaSamples;
        public bool bindTextureMS;
        public bool clearBuffer;
        public Color clearColor;
        public bool discardBuffer;
        public bool useDynamicScale;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public GraphicsFormat format;

        /// <summary>
        /// dynamicResolution and xrReady are ignored here, while RenderGraph's own constructor
        /// applies them, with dynamicResolution setting useDynamicScale.
        /// </summary>
        public TextureDesc(int width, int height, bool dynamicResolution, bool xrReady) : this()
        {
            this.width = width;
            this.height = height;
            slices = 1;
            dimension = TextureDimension.Tex2D;
            msaaSamples = MSAASamples.None;
        }
    }

    public delegate void BaseRenderFunc<PassData, ContextType>(PassData data, ContextType renderGraphContext) where PassData : class, new();

    public class RasterCommandBuffer
    {
        internal readonly CommandBuffer m_Buffer = new CommandBuffer();

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => m_Buffer.SetViewProjectionMatrices(view, proj);

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass)
            => m_Buffer.DrawMesh(mesh, matrix, material, submeshIndex, shaderPass);

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties)
            => m_Buffer.DrawMesh(mesh, matrix, material, submeshIndex, shaderPass, properties);
    }

    public struct RasterGraphContext
    {
        public RasterCommandBuffer cmd;
    }

    public interface IRasterRenderGraphBuilder : IDisposable
    {
        void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags);
        void SetRenderAttachmentDepth(TextureHandle tex, AccessFlags flags);
        void UseTexture(in TextureHandle input, AccessFlags flags);
        void AllowPassCulling(bool value);
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new();
    }

    public class RenderGraph
    {
        sealed class RecordedPass : IRasterRenderGraphBuilder
        {
            public string name;
            public object data;
            public Delegate renderFunc;
            public readonly List<TextureHandle> attachments = new List<TextureHandle>();

            /// <summary>
            /// Access flags, texture reads and culling requests are dropped, and Dispose does
            /// nothing. The kept render function is never called, whereas RenderGraph runs it when
            /// the graph executes.
            /// </summary>
            public void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags) => attachments.Add(tex);
            public void SetRenderAttachmentDepth(TextureHandle tex, AccessFlags flags) => attachments.Add(tex);
            public void UseTexture(in TextureHandle input, AccessFlags flags) { }
            public void AllowPassCulling(bool value) { }
            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new()
                => this.renderFunc = renderFunc;
            public void Dispose() { }
        }

        readonly List<RecordedPass> m_Passes = new List<RecordedPass>();
        readonly Dictionary<RTHandle, TextureDesc> m_Descs = new Dictionary<RTHandle, TextureDesc>();

        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string passName, out PassData passData) where PassData : class, new()
        {
            passData = new PassData();
            var pass = new RecordedPass { name = passName, data = passData };
            m_Passes.Add(pass);
            return pass;
        }

        public TextureHandle CreateTexture(ref TextureDesc desc)
        {
            // Always makes an ARGB32 texture with no depth buffer, taking only size, name, filter,
            // wrap and whether desc.format is sRGB. Clear, MSAA and slice settings live only in
            // the stored description.
            var rt = new RenderTexture(desc.width, desc.height, 0, RenderTextureFormat.ARGB32,
                GraphicsFormatUtility.IsSRGBFormat(desc.format) ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear)
            {
                name = desc.name ?? "",
                filterMode = desc.filterMode,
                wrapMode = desc.wrapMode
            };
            var handle = new RTHandle { m_Texture = rt };
            m_Descs[handle] = desc;
            return new TextureHandle { m_Handle = handle };
        }

        public TextureDesc GetTextureDesc(ref TextureHandle texture)
        {
            if (texture.m_Handle != null && m_Descs.TryGetValue(texture.m_Handle, out var d)) return d;
            Texture t = texture.m_Handle;
            return new TextureDesc(t != null ? t.width : 0, t != null ? t.height : 0, false, false);
        }
    }
}

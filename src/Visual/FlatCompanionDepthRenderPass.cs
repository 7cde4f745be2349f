/*
 * Draws a flat textured companion quad, its soft ground contact shadow and a speech-bubble quad
 * into URP cameras so that scene geometry hides them by depth. Each instance joins a static list;
 * one static beginCameraRendering handler refreshes matrices and enqueues a single shared pass for
 * any camera that an instance has pending draws for. Callers run PrepareWorldQuad and
 * PrepareBubbleQuad each frame to compute matrices, lighting and pending flags, and the shared
 * pass then draws every instance's layers. When color and depth targets match, layers are drawn
 * straight onto the color target against scene depth. Otherwise a depth-resolution visibility mask
 * is multiplied into a color-resolution layer that is then composited. When neither works, an
 * instance is marked rejected so callers can switch to an overlay path through
 * ShouldUseOverlayFallback.
 */
namespace PeakCompanion.Visual;
using UnityEngine.Rendering;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Experimental.Rendering;
/// <summary>
/// 平面角色的共享硬件深度 RenderPass + 独立合成材质。
/// </summary>
public sealed class FlatCompanionDepthRenderPass : IDisposable
{
    /// <summary>
    /// One pass object shared by every instance. OnSharedBeginCameraRendering enqueues it per
    /// camera, and it forwards to static recorders that walk ActiveInstances, so it holds no
    /// per-instance state.
    /// </summary>
    private sealed class SharedUrpPassCoordinator : ScriptableRenderPass
    {
        public SharedUrpPassCoordinator()
        {
            // Runs once URP post-processing is done, so the layers land on the already processed
            // color target.
            renderPassEvent = RenderPassEvent.AfterRenderingPostProcessing;
            // Asks URP for an intermediate color texture. The mismatch path in
            // RecordSharedRenderGraph refuses back-buffer targets, so without this it would more
            // often fall back to the overlay.
            requiresIntermediateTexture = true;
        }

        public override void RecordRenderGraph(
            RenderGraph renderGraph,
            ContextContainer frameData)
        {
            // Render-graph path. Whether to draw directly or through a mask is decided inside
            // RecordSharedRenderGraph.
            RecordSharedRenderGraph(renderGraph, frameData);
        }

    #pragma warning disable CS0618
        [Obsolete("URP Compatibility Mode fallback when RenderGraph is disabled")]
        public override void Execute(
            ScriptableRenderContext context,
            ref RenderingData renderingData)
        {
            ExecuteSharedLegacy(context, ref renderingData);
        }
    #pragma warning restore CS0618
    }
    private const int GridCols = 4;
    private const int GridRows = 5;
    /// <summary>
    /// V coordinates of the six mesh rows, from bottom to top. EnsureCompanionAssetsBuilt uses them
    /// to place the rows, and PrepareWorldQuad uses them to index rows for the bottom feather. The
    /// first three values are packed near 0, so the alpha fade (row 0 at 0, row 1 at 0.52) covers
    /// only the lowest 13.5% of the height. The length must equal the local rows count of 6.
    /// </summary>
    private static readonly float[] RowV =
    {
        0.0f,
        0.055f,
        0.135f,
        0.42f,
        0.71f,
        1f
    };

    /// <summary>
    /// Created when the first instance hooks, and set back to null when the last instance is
    /// disposed.
    /// </summary>
    private static SharedUrpPassCoordinator _sharedCoordinator;
    /// <summary>
    /// Guards the beginCameraRendering subscription so the static handler is added at most once,
    /// and removed only when ActiveInstances empties.
    /// </summary>
    private static bool _sharedHooked;
    /// <summary>
    /// Unit quad spanning -0.5..0.5 in XY. It is used for the shadow, the bubble, mask writes and
    /// every fullscreen mask or composite draw.
    /// </summary>
    private static Mesh _sharedSimpleQuadMesh;
    /// <summary>
    /// Built on the first companion asset build and shared by all shadow materials. It is destroyed
    /// together with the other shared assets.
    /// </summary>
    private static Texture2D _sharedShadowTexture;
    /// <summary>
    /// The three shared blend materials are created together, and only if the Particles/Unlit
    /// shader is found. If any is null, the mismatch path rejects instead of masking.
    /// </summary>
    private static Material _sharedDepthMaskWriteMaterial;
    private static Material _sharedMaskMultiplyMaterial;
    private static Material _sharedPremulCompositeMaterial;
    /// <summary>
    /// Reused by the mask-multiply and composite render funcs. Each clears it before setting
    /// textures, so no binding carries over between draws.
    /// </summary>
    private static MaterialPropertyBlock _sharedBlitMpb;
    private readonly ManualLogSource _log;
    private readonly string _passTag;
    /// <summary>
    /// Created lazily through LightingSampler. The bubble uses its own instance below, so each
    /// sampler only ever sees its own positions and delta times.
    /// </summary>
    private EnvironmentLightingSampler _lightingSampler;
    private EnvironmentLightingSampler _bubbleLightingSampler;
    private Mesh _companionMesh;
    /// <summary>
    /// CPU copies of the companion grid. Vertex colors are rewritten in place on every prepare and
    /// then reassigned to the mesh.
    /// </summary>
    private Vector3[] _companionLocalVerts;
    private Vector2[] _companionUvs;
    private Color[] _companionVertexColors;
    /// <summary>
    /// True when lighting is baked per vertex into mesh colors. False when the material tint alone
    /// carries a single averaged lighting color.
    /// </summary>
    private bool _companionUsesVertexColor;
    private bool _companionAssetsBuilt;
    private bool _bubbleAssetsBuilt;
    private Material _material;
    private Material _bubbleMaterial;
    private Material _shadowMaterial;
    /// <summary>
    /// Valid only while _hasPendingShadow is true. UpdateGroundContactShadow rewrites it on each
    /// successful raycast.
    /// </summary>
    private Matrix4x4 _shadowModelMatrix = Matrix4x4.identity;
    private bool _hasPendingShadow;
    private bool _registered;
    private bool _disposed;
    private bool _hasPendingCompanion;
    private Camera _companionCamera;
    /// <summary>
    /// Position, scale and roll are kept so RefreshMatricesForFinalCamera can rebuild the rotation
    /// for the camera's render-time pose without redoing lighting.
    /// </summary>
    private Vector3 _companionWorldPos;
    private Vector3 _companionScale = Vector3.one;
    private float _companionSwayRollDeg;
    /// <summary>
    /// When set, the caller's rotation is used as given and the render-time refresh leaves the
    /// matrix alone.
    /// </summary>
    private bool _companionHasRotOverride;
    private Matrix4x4 _companionModelMatrix = Matrix4x4.identity;
    /// <summary>
    /// Smoothed velocity tilt in degrees. It persists across frames so the tilt eases toward its
    /// target instead of jumping.
    /// </summary>
    private float _smoothVelTiltDeg;
    private bool _hasPendingBubble;
    private Camera _bubbleCamera;
    private Vector3 _bubbleQuadCenter;
    private Vector3 _bubbleScale = Vector3.one;
    private Matrix4x4 _bubbleModelMatrix = Matrix4x4.identity;
    /// <summary>
    /// The last camera handed to a prepare call. A different camera resets the rejection and
    /// log-once flags in TrackActiveCamera.
    /// </summary>
    private Camera _lastPreparedCamera;
    /// <summary>
    /// Animation clock for sway and ghost pulse. It only advances by the clamped delta in
    /// PrepareWorldQuad.
    /// </summary>
    private float _animTime;
    /// <summary>
    /// Set when a render-graph record could not draw this instance for its camera. Cleared on a
    /// successful hardware record or a camera change.
    /// </summary>
    private bool _hardwareDepthRejected;
    private bool _loggedHardwareModeOnce;
    /// <summary>
    /// Starts far in the past so IsHardwareDepthRenderingActive stays false until the first real
    /// hardware draw.
    /// </summary>
    private int _lastHardwareRenderFrame = -999;
    private bool _loggedFallbackOnce;
    private bool _loggedMismatchFailOnce;
    /// <summary>
    /// Reflected handle to a private UniversalCameraData field. It is null when the field does not
    /// exist, and the getter below then skips straight to public fallbacks.
    /// </summary>
    private static readonly FieldInfo UnjitteredProjField = typeof(UniversalCameraData).GetField("m_ProjectionMatrix", BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>
    /// Returns the reflected m_ProjectionMatrix when it can be read and is not all zero. Otherwise
    /// it returns the camera's projectionMatrix, and as a last resort
    /// cameraData.GetProjectionMatrix(). The direct pass and the crisp layer draw with this result,
    /// while the depth-mask pass uses GetProjectionMatrix directly.
    /// </summary>
    private static Matrix4x4 GetProjectionMatrixNoJitterSafe(UniversalCameraData cameraData)
    {
        if (UnjitteredProjField != null)
        {
            try
            {
                object val = UnjitteredProjField.GetValue(cameraData);
                // A field that was never filled reads as Matrix4x4.zero, which would collapse
                // every vertex, so such a value is treated as unavailable.
                if (val is Matrix4x4 projection && projection != Matrix4x4.zero)
                {
                    return projection;
                }
            }
            catch
            {
            }
        }
        // Reached when reflection failed, threw, or gave zero.
        if (cameraData.camera != null)
        {
            return cameraData.camera.projectionMatrix;
        }
        return cameraData.GetProjectionMatrix();
    }

    public bool IsHardwareDepthRenderingActive
    {
        // True only if a hardware draw was recorded within the last two frames. For example, with
        // the last draw at frame 100 it is true through frame 102 and false from 103. The
        // compatibility-mode Execute path also stamps that frame.
        get { return !_disposed && !_hardwareDepthRejected && Time.frameCount - _lastHardwareRenderFrame <= 2; }
    }

    public bool ShouldUseOverlayFallback
    {
        // Unlike the property above, this ignores recency: before the first render it is false,
        // and it becomes true only after disposal or an explicit rejection.
        get { return _disposed || _hardwareDepthRejected; }
    }

    public EnvironmentLightingSampler LightingSampler
    {
        // Lazily creates the companion sampler on first access, so PrepareWorldQuad never sees
        // null.
        get { return _lightingSampler ?? (_lightingSampler = new EnvironmentLightingSampler()); }
    }

    /// <summary>
    /// Cached IDs for setting mask and source textures on the shared property block inside render
    /// funcs.
    /// </summary>
    private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

    public FlatCompanionDepthRenderPass(ManualLogSource log, string passTag = null)
    {
        _log = log;
        // Normalizes the tag into a pass-name and log suffix. For example, " Main " becomes
        // "_Main", and null or whitespace becomes an empty string.
        _passTag = string.IsNullOrWhiteSpace(passTag) ? string.Empty : ("_" + passTag.Trim());
        // Shared assets are made before registration, so the hook never fires for an instance
        // whose shared quad is missing.
        EnsureSharedAssetsBuilt();
        RegisterInstance();
    }

    /// <summary>
    /// Idempotent and a no-op after disposal. It is also called at the end of each successful
    /// prepare, which re-establishes the hook if needed.
    /// </summary>
    private void RegisterInstance()
    {
        if (_registered || _disposed) return;
        _registered = true;
        if (!ActiveInstances.Contains(this)) ActiveInstances.Add(this);
        EnsureSharedHooked();
    }

    /// <summary>
    /// Subscribes only when at least one instance is registered, and creates the shared coordinator
    /// the first time.
    /// </summary>
    private static void EnsureSharedHooked()
    {
        if (_sharedHooked || ActiveInstances.Count == 0) return;
        if (_sharedCoordinator == null)
        {
            _sharedCoordinator = new SharedUrpPassCoordinator();
        }
        RenderPipelineManager.beginCameraRendering += OnSharedBeginCameraRendering;
        _sharedHooked = true;
    }

    /// <summary>
    /// Each shared asset is rebuilt independently when null, so constructing a new instance after
    /// the last one was disposed restores everything.
    /// </summary>
    private static void EnsureSharedAssetsBuilt()
    {
        if (_sharedBlitMpb == null)
        {
            _sharedBlitMpb = new MaterialPropertyBlock();
        }
        if (_sharedSimpleQuadMesh == null)
        {
            // The unit quad faces -Z. Scaled by a TRS it becomes a world quad. Translated to z=-1
            // under FullscreenOrthoMatrix it exactly covers the target.
            _sharedSimpleQuadMesh = new Mesh
            {
                name = "PeakCompanion_SimpleDepthQuad",
                hideFlags = HideFlags.DontSave
            };
            _sharedSimpleQuadMesh.vertices = new Vector3[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f)
            };
            _sharedSimpleQuadMesh.normals = new Vector3[]
            {
                Vector3.back, Vector3.back, Vector3.back, Vector3.back
            };
            _sharedSimpleQuadMesh.uv = new Vector2[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f),
                new Vector2(0f, 1f), new Vector2(1f, 1f)
            };
            // Winding is not relied on, because both material factories set _Cull to 0 where the
            // shader exposes it.
            _sharedSimpleQuadMesh.triangles = new int[] { 0, 2, 1, 2, 3, 1 };
            _sharedSimpleQuadMesh.RecalculateBounds();
        }
        if (_sharedDepthMaskWriteMaterial == null)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader != null)
            {
                // Blend One/Zero overwrites the mask target with opaque white wherever the padded
                // quad passes the depth test against scene depth, and leaves the cleared zero
                // elsewhere.
                _sharedDepthMaskWriteMaterial = CreateParticlesBlendMaterial(
                    shader, "PeakCompanion_DepthMaskWriteMat",
                    BlendMode.One, BlendMode.Zero, BlendMode.One, BlendMode.Zero);
                // Blend Zero/SrcAlpha turns the destination into destination × mask alpha, for
                // color and alpha alike. The premultiplied crisp layer is scaled uniformly, so it
                // stays consistent.
                _sharedMaskMultiplyMaterial = CreateParticlesBlendMaterial(
                    shader, "PeakCompanion_MaskMultiplyMat",
                    BlendMode.Zero, BlendMode.SrcAlpha, BlendMode.Zero, BlendMode.SrcAlpha);
                // Premultiplied "over" for color: dst = src + dst × (1 − srcAlpha). The alpha
                // factors Zero/One leave the camera target's alpha unchanged.
                _sharedPremulCompositeMaterial = CreateParticlesBlendMaterial(
                    shader, "PeakCompanion_PremulCompositeMat",
                    BlendMode.One, BlendMode.OneMinusSrcAlpha, BlendMode.Zero, BlendMode.One);
            }
        }
    }

    /// <summary>
    /// The built flag is set first, so a missing shader is not retried every frame. Grid vertex (r,
    /// c) sits at x = c/4 − 0.5 and y = RowV[r] − 0.5. For example, index 16 (r=3, c=1) lands at
    /// (−0.25, −0.08) with UV (0.25, 0.42).
    /// </summary>
    private void EnsureCompanionAssetsBuilt()
    {
        if (_companionAssetsBuilt || _disposed) return;
        _companionAssetsBuilt = true;
        EnsureSharedAssetsBuilt();

        // These counts must match PrepareWorldQuad's color loop and the RowV length, since both
        // index vertices as r × cols + c.
        const int cols = 5;
        const int rows = 6;
        int vertexCount = cols * rows;
        _companionLocalVerts = new Vector3[vertexCount];
        _companionUvs = new Vector2[vertexCount];
        _companionVertexColors = new Color[vertexCount];
        Vector3[] normals = new Vector3[vertexCount];
        for (int r = 0; r < rows; r++)
        {
            float v = RowV[r];
            float yLocal = v - 0.5f;
            for (int c = 0; c < cols; c++)
            {
                float u = (float)c / (cols - 1);
                float xLocal = u - 0.5f;
                int i = r * cols + c;
                _companionLocalVerts[i] = new Vector3(xLocal, yLocal, 0f);
                _companionUvs[i] = new Vector2(u, v);
                _companionVertexColors[i] = Color.white;
                normals[i] = Vector3.back;
            }
        }
        // Four by five cells at six indices each gives 120 indices, or 40 triangles.
        int[] triangles = new int[(cols - 1) * (rows - 1) * 6];
        int idx = 0;
        for (int r2 = 0; r2 < rows - 1; r2++)
        {
            for (int c2 = 0; c2 < cols - 1; c2++)
            {
                // Cell corners: a is bottom-left, a1 is bottom-right, and b and b1 are the same
                // corners one row up.
                int a = r2 * cols + c2;
                int a1 = a + 1;
                int b = a + cols;
                int b1 = b + 1;
                triangles[idx++] = a;
                triangles[idx++] = b;
                triangles[idx++] = a1;
                triangles[idx++] = b;
                triangles[idx++] = b1;
                triangles[idx++] = a1;
            }
        }
        _companionMesh = new Mesh
        {
            name = "PeakCompanion_SubdividedLitQuad",
            hideFlags = HideFlags.DontSave
        };
        // Marked dynamic because the colors are reassigned on every PrepareWorldQuad call.
        _companionMesh.MarkDynamic();
        _companionMesh.vertices = _companionLocalVerts;
        _companionMesh.normals = normals;
        _companionMesh.uv = _companionUvs;
        _companionMesh.colors = _companionVertexColors;
        _companionMesh.triangles = triangles;
        _companionMesh.RecalculateBounds();

        // Shader choice runs in order: Particles/Unlit, then Sprites/Default, then URP Unlit or
        // UI/Default. Only the last group sets vertex-color use off. If none is found, _material
        // stays null and PrepareWorldQuad clears pending every frame.
        Shader companionShader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (companionShader != null)
        {
            _material = CreateParticlesUnlitMaterial(companionShader, "PeakCompanion_FlatLitDepthMat");
            _companionUsesVertexColor = true;
        }
        else
        {
            Shader fallback = Shader.Find("Sprites/Default");
            if (fallback != null)
            {
                _material = CreateTransparentDepthMaterial(fallback, "PeakCompanion_FlatSpriteDepthMat");
                _companionUsesVertexColor = true;
            }
            else
            {
                Shader unlit = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("UI/Default");
                if (unlit != null)
                {
                    _material = CreateTransparentDepthMaterial(unlit, "PeakCompanion_FlatFallbackDepthMat");
                    _companionUsesVertexColor = false;
                }
            }
        }

        // The shadow uses the first shader found in the same order. The name test picks which
        // material factory configures its blending.
        Shader groundShader = Shader.Find("Universal Render Pipeline/Particles/Unlit") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("UI/Default");
        if (groundShader != null)
        {
            bool shadowUsesParticles = groundShader.name.IndexOf("Particles/Unlit", StringComparison.OrdinalIgnoreCase) >= 0;
            // 64 pixels is enough for a blurred disc that is drawn stretched on the ground.
            if (_sharedShadowTexture == null) _sharedShadowTexture = BuildRadialShadowTexture(64);
            _shadowMaterial = shadowUsesParticles
                ? CreateParticlesUnlitMaterial(groundShader, "PeakCompanion_GroundShadowMat")
                : CreateTransparentDepthMaterial(groundShader, "PeakCompanion_GroundShadowMat");
            // The texture is bound under both slot names because the candidate shaders read
            // different ones.
            if (_shadowMaterial != null && _sharedShadowTexture != null)
            {
                if (_shadowMaterial.HasProperty("_BaseMap")) _shadowMaterial.SetTexture("_BaseMap", _sharedShadowTexture);
                if (_shadowMaterial.HasProperty("_MainTex")) _shadowMaterial.SetTexture("_MainTex", _sharedShadowTexture);
            }
        }
    }

    /// <summary>
    /// Like the companion build, the flag is set first. A missing shader leaves _bubbleMaterial
    /// null, and PrepareBubbleQuad then clears pending.
    /// </summary>
    private void EnsureBubbleAssetsBuilt()
    {
        if (_bubbleAssetsBuilt || _disposed) return;
        _bubbleAssetsBuilt = true;
        EnsureSharedAssetsBuilt();
        Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("UI/Default");
        if (shader != null)
        {
            bool usesParticles = shader.name.IndexOf("Particles/Unlit", StringComparison.OrdinalIgnoreCase) >= 0;
            _bubbleMaterial = usesParticles
                ? CreateParticlesUnlitMaterial(shader, "PeakCompanion_BubbleDepthMat")
                : CreateTransparentDepthMaterial(shader, "PeakCompanion_BubbleDepthMat");
        }
    }

    /// <summary>
    /// Maps pixel indices to −1..1 with step 2/(size − 1), so both edge pixels land exactly on ±1.
    /// Alpha is exp(−3.4d)(1 − d) for squared radius d &lt; 1, and zero outside. For example, the
    /// center is 1 and d = 0.5 gives about 0.183 × 0.5 ≈ 0.091. The color is a fixed dark
    /// blue-gray, so only alpha varies.
    /// </summary>
    private static Texture2D BuildRadialShadowTexture(int size)
    {
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            name = "PeakCompanion_SoftGroundShadow",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            hideFlags = HideFlags.DontSave
        };
        Color[] pixels = new Color[size * size];
        float step = 2f / (size - 1);
        for (int yi = 0; yi < size; yi++)
        {
            float ny = yi * step - 1f;
            for (int xi = 0; xi < size; xi++)
            {
                float nx = xi * step - 1f;
                float d = nx * nx + ny * ny;
                float a = d >= 1f ? 0f : Mathf.Exp(-3.4f * d) * (1f - d);
                pixels[yi * size + xi] = new Color(0.05f, 0.07f, 0.11f, Mathf.Clamp01(a));
            }
        }
        tex.SetPixels(pixels);
        // No mipmaps. The second argument drops the CPU-side pixel copy once it has been uploaded.
        tex.Apply(false, true);
        return tex;
    }

    /// <summary>
    /// Straight-alpha blending for color, with One/OneMinusSrcAlpha for alpha. Drawn into a cleared
    /// layer, source (1, 0.5, 0, 0.5) yields rgb (0.5, 0.25, 0) and alpha 0.5, which is the
    /// premultiplied form the composite material expects.
    /// </summary>
    private static Material CreateParticlesUnlitMaterial(Shader shader, string name)
    {
        return CreateParticlesBlendMaterial(shader, name,
            BlendMode.SrcAlpha, BlendMode.OneMinusSrcAlpha,
            BlendMode.One, BlendMode.OneMinusSrcAlpha);
    }

    /// <summary>
    /// Configures a Particles/Unlit material as transparent with caller-chosen blend factors, no
    /// depth writes, no culling and soft particles, camera fading and distortion off. Each property
    /// is set only if the shader has it. Textures default to white, so uncolored draws output pure
    /// white, which is what the mask-write material relies on.
    /// </summary>
    private static Material CreateParticlesBlendMaterial(
        Shader shader, string name,
        BlendMode srcColor, BlendMode dstColor,
        BlendMode srcAlpha, BlendMode dstAlpha)
    {
        Material material = new Material(shader)
        {
            name = name,
            hideFlags = HideFlags.DontSave
        };
        if (material.HasProperty("_Surface"))
        {
            material.SetFloat("_Surface", 1f);
        }
        if (material.HasProperty("_Blend"))
        {
            material.SetFloat("_Blend", 0f);
        }
        if (material.HasProperty("_ColorMode"))
        {
            material.SetFloat("_ColorMode", 0f);
        }
        if (material.HasProperty("_SrcBlend"))
        {
            material.SetFloat("_SrcBlend", (float)srcColor);
        }
        if (material.HasProperty("_DstBlend"))
        {
            material.SetFloat("_DstBlend", (float)dstColor);
        }
        if (material.HasProperty("_SrcBlendAlpha"))
        {
            material.SetFloat("_SrcBlendAlpha", (float)srcAlpha);
        }
        if (material.HasProperty("_DstBlendAlpha"))
        {
            material.SetFloat("_DstBlendAlpha", (float)dstAlpha);
        }
        if (material.HasProperty("_ZWrite"))
        {
            material.SetFloat("_ZWrite", 0f);
        }
        if (material.HasProperty("_Cull"))
        {
            material.SetFloat("_Cull", 0f);
        }
        if (material.HasProperty("_SoftParticlesEnabled"))
        {
            material.SetFloat("_SoftParticlesEnabled", 0f);
        }
        if (material.HasProperty("_CameraFadingEnabled"))
        {
            material.SetFloat("_CameraFadingEnabled", 0f);
        }
        if (material.HasProperty("_DistortionEnabled"))
        {
            material.SetFloat("_DistortionEnabled", 0f);
        }
        if (material.HasProperty("_BaseMap"))
        {
            material.SetTexture("_BaseMap", Texture2D.whiteTexture);
        }
        if (material.HasProperty("_MainTex"))
        {
            material.SetTexture("_MainTex", Texture2D.whiteTexture);
        }
        // Fog keywords start off. SyncFogKeywords turns them back on later for the companion and
        // bubble materials when scene fog is active.
        material.SetOverrideTag("RenderType", "Transparent");
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.DisableKeyword("_ALPHAMODULATE_ON");
        material.DisableKeyword("_COLOROVERLAY_ON");
        material.DisableKeyword("_COLORCOLOR_ON");
        material.DisableKeyword("_COLORADDSUBDIFF_ON");
        material.DisableKeyword("_SOFTPARTICLES_ON");
        material.DisableKeyword("_FADING_ON");
        material.DisableKeyword("FOG_LINEAR");
        material.DisableKeyword("FOG_EXP");
        material.DisableKeyword("FOG_EXP2");
        // 3000 is Unity's Transparent queue value.
        material.renderQueue = 3000;
        ShaderHelper.ApplyColor(material, Color.white);
        return material;
    }

    /// <summary>
    /// Only shaders named like URP Unlit get their blend configured. The raw values are BlendMode
    /// SrcAlpha (5), OneMinusSrcAlpha (10) and One (1), matching CreateParticlesUnlitMaterial.
    /// Sprites/Default and UI/Default keep their own blending.
    /// </summary>
    private static Material CreateTransparentDepthMaterial(Shader shader, string name)
    {
        Material material = new Material(shader)
        {
            name = name,
            hideFlags = HideFlags.DontSave
        };
        if (shader.name.IndexOf("Universal Render Pipeline/Unlit", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);
            if (material.HasProperty("_Blend")) material.SetFloat("_Blend", 0f);
            if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", 5f);
            if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", 10f);
            if (material.HasProperty("_SrcBlendAlpha")) material.SetFloat("_SrcBlendAlpha", 1f);
            if (material.HasProperty("_DstBlendAlpha")) material.SetFloat("_DstBlendAlpha", 10f);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);
            material.SetOverrideTag("RenderType", "Transparent");
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.renderQueue = 3000;
        }
        ShaderHelper.ApplyColor(material, Color.white);
        return material;
    }

    /// <summary>
    /// Copies RenderSettings fog onto keywords. Any mode other than Linear or Exponential maps to
    /// FOG_EXP2, and with fog off all three are cleared.
    /// </summary>
    private static void SyncFogKeywords(Material mat)
    {
        if (mat == null)
            return;
        if (!RenderSettings.fog)
        {
            mat.DisableKeyword("FOG_LINEAR");
            mat.DisableKeyword("FOG_EXP");
            mat.DisableKeyword("FOG_EXP2");
            return;
        }
        switch (RenderSettings.fogMode)
        {
            case FogMode.Linear:
                mat.EnableKeyword("FOG_LINEAR");
                mat.DisableKeyword("FOG_EXP");
                mat.DisableKeyword("FOG_EXP2");
                break;
            case FogMode.Exponential:
                mat.DisableKeyword("FOG_LINEAR");
                mat.EnableKeyword("FOG_EXP");
                mat.DisableKeyword("FOG_EXP2");
                break;
            default:
                mat.DisableKeyword("FOG_LINEAR");
                mat.DisableKeyword("FOG_EXP");
                mat.EnableKeyword("FOG_EXP2");
                break;
        }
    }

    /// <summary>
    /// Call once per frame before the camera renders. Runs in order: validate, build assets,
    /// advance time, gate distance, compute sway and rotation, store the matrix, sample lighting,
    /// write vertex colors or tint, bind texture, update shadow, set pending. Any early exit clears
    /// the companion pending state, so a stale frame is never drawn.
    /// </summary>
    public void PrepareWorldQuad(
        Texture texture,
        float aspect,
        Vector3 worldCenterPos,
        float worldHeight,
        Camera activeCam,
        Vector3 velocity,
        float extraRollDeg,
        bool ghostMode,
        Color baseColor,
        bool isCutscene,
        int shadowOccludeMask,
        float dt,
        Color? extraTint = null,
        bool featherBottomEdge = true,
        Quaternion? worldRotationOverride = null,
        bool suppressGroundShadow = false)
    {
        if (_disposed || texture == null || activeCam == null)
        {
            ClearCompanionPending();
            return;
        }
        EnsureCompanionAssetsBuilt();
        if (_material == null || _companionMesh == null)
        {
            ClearCompanionPending();
            return;
        }
        // Clamping keeps hitches from jumping the sway. For example, a 0.5 s frame advances
        // animation by only 0.1 s.
        float deltaTime = Mathf.Clamp(dt, 0.0001f, 0.1f);
        _animTime += deltaTime;
        Vector3 toSub = worldCenterPos - activeCam.transform.position;
        float dist = toSub.magnitude;
        // Outside 0.12–45 m the quad is not drawn. The fade below reaches zero at 44 m, so this
        // range also bounds it.
        if (dist < 0.12f || dist > 45f)
        {
            ClearCompanionPending();
            return;
        }
        Vector3 viewDir = toSub / dist;
        // Idle sway of ±1.6° at 1.9 rad/s, a period of about 3.3 s.
        float roll = Mathf.Sin(_animTime * 1.9f) * 1.6f;
        // Lateral velocity along camera right, scaled by −1.35 degrees per unit and clamped to
        // ±6.5°. For example, 3 units/s to the right gives −4.05°, and 6 gives −8.1°, clamped to
        // −6.5°. Targets under 0.12° snap to zero.
        float targetVelTilt = Mathf.Clamp(
            -Vector3.Dot(velocity, activeCam.transform.right) * 1.35f,
            -6.5f, 6.5f);
        if (Mathf.Abs(targetVelTilt) < 0.12f)
        {
            targetVelTilt = 0f;
        }
        // Frame-rate independent easing. At 60 fps each step closes 1 − e^(−9.5/60) ≈ 14.6% of the
        // gap.
        _smoothVelTiltDeg = Mathf.Lerp(_smoothVelTiltDeg, targetVelTilt, 1f - Mathf.Exp(-9.5f * deltaTime));
        float totalRollDeg = roll + _smoothVelTiltDeg + extraRollDeg;
        // An override rotation skips billboarding and sway entirely. The flag stored below keeps
        // the render-time refresh from replacing it.
        Quaternion standeeRot = worldRotationOverride.HasValue
            ? worldRotationOverride.Value
            : ComputeUprightStandeeRotation(viewDir, activeCam.transform.up, totalRollDeg);
        // Width is height × aspect after clamping. For example, height 1.2 with aspect 0.5 gives
        // scale (0.6, 1.2, 1).
        float ar = Mathf.Clamp(aspect, 0.35f, 1.85f);
        float wh = Mathf.Clamp(worldHeight, 0.22f, 2.4f);
        Vector3 scale = new Vector3(wh * ar, wh, 1f);
        _companionWorldPos = worldCenterPos;
        _companionScale = scale;
        _companionSwayRollDeg = totalRollDeg;
        _companionHasRotOverride = worldRotationOverride.HasValue;
        _companionModelMatrix = Matrix4x4.TRS(worldCenterPos, standeeRot, scale);
        // Called before storing the camera, so a camera change resets rejection for this frame's
        // draw.
        TrackActiveCamera(activeCam);
        _companionCamera = activeCam;
        EnvironmentLightField field = LightingSampler.SampleLightingField(worldCenterPos, dist, shadowOccludeMask, isCutscene, deltaTime);
        // Shaders under the URP path get fog from keywords, so their keywords are synced here.
        bool usesUrpShader = (bool)_material.shader && _material.shader.name.IndexOf("Universal Render Pipeline/", StringComparison.OrdinalIgnoreCase) >= 0;
        if (usesUrpShader)
        {
            SyncFogKeywords(_material);
        }
        // True unless a URP shader will apply scene fog itself. It is passed to the vertex
        // lighting and gates the tint fog blend, so fog is added in only one place.
        bool applyFog = !usesUrpShader || !RenderSettings.fog;
        // Full opacity to 30 m, then linear to zero at 44 m. For example, at 37 m the fade is 1 −
        // 7/14 = 0.5.
        float distFade = ((dist <= 30f) ? 1f : Mathf.Clamp01(1f - (dist - 30f) / 14f));
        Color extraApply = extraTint ?? Color.white;
        // In linear color-space projects, vertex colors are converted with Color.linear. The
        // material tint path below is not converted.
        bool isLinear = QualitySettings.activeColorSpace == ColorSpace.Linear;
        if (_companionUsesVertexColor)
        {
            Vector3 quadRight = standeeRot * Vector3.right;
            Vector3 quadUp = standeeRot * Vector3.up;
            // Mesh normals point along −Z, so the world normal is the negated forward. It is
            // flipped if needed so it faces the camera, which keeps override rotations lit from
            // the front.
            Vector3 normal = -(standeeRot * Vector3.forward);
            if (Vector3.Dot(normal, -viewDir) < 0f)
            {
                normal = -normal;
            }
            // The ghost pulse cycles 0..1 at 2.1 rad/s and drives alpha between 0.5 and 0.72.
            float ghostPulse = (ghostMode ? (0.5f + 0.5f * Mathf.Sin(_animTime * 2.1f)) : 1f);
            Color ghostTint = (ghostMode ? Color.Lerp(baseColor, new Color(0.76f, 0.95f, 1f, 1f), 0.62f) : Color.white);
            float vertexBaseAlpha = (ghostMode ? Mathf.Lerp(0.5f, 0.72f, ghostPulse) : 1f) * distFade;
            int cols = 5;
            int rows = 6;
            for (int r = 0; r < rows; r++)
            {
                float v = RowV[r];
                // These span −1..1, twice the mesh's local extent. They only bend the lighting
                // direction and are never used for position.
                float yLocal = (v - 0.5f) * 2f;
                float rowFeather = 1f;
                if (featherBottomEdge)
                {
                    rowFeather = r == 0 ? 0f : r == 1 ? 0.52f : 1f;
                }
                for (int c = 0; c < cols; c++)
                {
                    int i = r * cols + c;
                    float u = (float)c / (cols - 1);
                    float xLocal = (u - 0.5f) * 2f;
                    Vector3 posWorld = _companionModelMatrix.MultiplyPoint3x4(_companionLocalVerts[i]);
                    // Bends the sampled light direction across the face. For example, the
                    // top-right vertex (x = 1, y = 1) uses normal × 0.88 + right × 0.58 + up × 0.5
                    // before normalizing, so edges and top pick up side and sky light.
                    Vector3 vertexDir = (normal * 0.88f + quadRight * (xLocal * 0.58f) + quadUp * (yLocal * 0.34f + 0.16f)).normalized;
                    Color litVert = EnvironmentLightingSampler.EvaluateVertexLighting(posWorld, vertexDir, field, applyFog);
                    litVert *= extraApply;
                    if (ghostMode)
                    {
                        litVert = Color.Lerp(litVert, ghostTint, 0.72f);
                    }
                    // The two outer vertices of row 1 get an extra 0.72. A fully visible non-ghost
                    // corner ends at 0.52 × 0.72 ≈ 0.374 alpha.
                    bool bottomOuterCorner = featherBottomEdge && r == 1 && (c == 0 || c == 4);
                    float outerMask = bottomOuterCorner ? 0.72f : 1f;
                    float finalAlpha = Mathf.Clamp01(vertexBaseAlpha * rowFeather * outerMask);
                    Color finalColor = isLinear ? litVert.linear : litVert;
                    finalColor.a = finalAlpha;
                    _companionVertexColors[i] = finalColor;
                }
            }
            // The array is reassigned because the mesh holds its own copy, so in-place edits are
            // not seen until then.
            _companionMesh.colors = _companionVertexColors;
            // White material tint, so vertex colors alone carry lighting and alpha.
            ShaderHelper.ApplyColor(_material, Color.white);
        }
        else
        {
            // Single-tint path: the field's average tint is blended toward fog color by up to 68%
            // when fog is applied and the fog factor exceeds 0.02.
            Color litTint = field.AverageTint * extraApply;
            if (applyFog && field.FogFactor > 0.02f)
            {
                litTint = Color.Lerp(litTint, field.FogColor, field.FogFactor * 0.68f);
            }
            if (ghostMode)
            {
                float ghostPulse2 = 0.5f + 0.5f * Mathf.Sin(_animTime * 2.1f);
                Color ghostTint2 = Color.Lerp(baseColor, new Color(0.76f, 0.95f, 1f, 1f), 0.62f);
                litTint = Color.Lerp(litTint, ghostTint2, 0.72f);
                litTint.a = Mathf.Lerp(0.5f, 0.72f, ghostPulse2) * distFade;
            }
            else
            {
                litTint.a = distFade;
            }
            ShaderHelper.ApplyColor(_material, litTint);
        }
        // The texture is reassigned only when it changes.
        if (_material.HasProperty("_BaseMap") && _material.GetTexture("_BaseMap") != texture)
        {
            _material.SetTexture("_BaseMap", texture);
        }
        if (_material.HasProperty("_MainTex") && _material.GetTexture("_MainTex") != texture)
        {
            _material.SetTexture("_MainTex", texture);
        }
        // Suppression only drops this frame's shadow. The companion itself still draws.
        if (suppressGroundShadow)
        {
            _hasPendingShadow = false;
        }
        else
        {
            UpdateGroundContactShadow(worldCenterPos, wh, ar, distFade, ghostMode, isCutscene, shadowOccludeMask, in field);
        }
        // Pending stays set until a clear call. A later frame that skips this method still draws
        // the last prepared state.
        _hasPendingCompanion = true;
        RegisterInstance();
    }

    /// <summary>
    /// Raycasts straight down from 6 cm above the center, up to 4.2 m, against the occluder mask
    /// and ignoring triggers. It places a ground-aligned shadow quad whose alpha falls off with
    /// height, darkness of light and distance. Every early return leaves _hasPendingShadow false,
    /// so no old shadow is drawn.
    /// </summary>
    private void UpdateGroundContactShadow(Vector3 worldCenterPos, float quadHeight, float quadAspect, float distFade, bool ghostMode, bool isCutscene, int shadowOccludeMask, in EnvironmentLightField lightField)
    {
        _hasPendingShadow = false;
        if (ghostMode || isCutscene || _shadowMaterial == null || _sharedSimpleQuadMesh == null || distFade <= 0.05f)
            return;

        try
        {
            Vector3 rayOrigin = worldCenterPos + Vector3.up * 0.06f;
            const float maxDist = 4.2f;
            if (!Physics.Raycast(rayOrigin, Vector3.down, out RaycastHit hit, maxDist, shadowOccludeMask, QueryTriggerInteraction.Ignore))
                return;

            // Distance below the figure's lower part. For example, height 1.0 with a hit at 0.9
            // gives 0.55, proximity 1 − 0.55/3.4 ≈ 0.838, squared to about 0.702.
            float hitDist = Mathf.Max(0f, hit.distance - quadHeight * 0.35f);
            float proximity = 1f - Mathf.Clamp01(hitDist / 3.4f);
            proximity *= proximity;
            if (proximity <= 0.02f)
                return;

            // Shadow factor maps to 0.28–1. Luma (0.3/0.59/0.11 weights) is remapped so 0.12 → 0
            // and 0.57 → 1, then to 0.25–1. In full light with proximity 0.702, alpha is 0.44 ×
            // 0.702 ≈ 0.309.
            float lightK = Mathf.Lerp(0.28f, 1f, Mathf.Clamp01(lightField.ShadowFactor));
            float lumaClamped = Mathf.Clamp01((lightField.AverageTint.r * 0.300f + lightField.AverageTint.g * 0.590f + lightField.AverageTint.b * 0.110f - 0.12f) / 0.45f);
            float alpha = 0.44f * proximity * lightK * Mathf.Lerp(0.25f, 1f, lumaClamped) * distFade;
            if (alpha <= 0.015f)
                return;

            // Falls back to world up when the hit normal is degenerate.
            Vector3 groundN = hit.normal.sqrMagnitude > 0.001f ? hit.normal.normalized : Vector3.up;
            // Lifts the quad 2.6 cm along the normal so it does not z-fight the ground it lies on.
            Vector3 shadowPos = hit.point + groundN * 0.026f;
            // Rotates the quad's −Z face onto the ground normal, so it lies flat on the surface.
            Quaternion shadowRot = Quaternion.FromToRotation(Vector3.back, groundN);
            // Footprint is height × aspect × 0.72, clamped to 0.28–0.88 and grown 16% per unit of
            // hit distance. For example, height 1 and aspect 0.6 give 0.432, times 1.088 ≈ 0.47 at
            // a distance of 0.55.
            float footprint = Mathf.Clamp(quadHeight * quadAspect * 0.72f, 0.28f, 0.88f) * (1f + hitDist * 0.16f);
            _shadowModelMatrix = Matrix4x4.TRS(shadowPos, shadowRot, new Vector3(footprint, footprint, 1f));
            ShaderHelper.ApplyColor(_shadowMaterial, new Color(1f, 1f, 1f, alpha));
            _hasPendingShadow = true;
        }
        catch
        {
            _hasPendingShadow = false;
        }
    }

    /// <summary>
    /// Call once per frame. The bubble's bottom edge sits at the given point and its width grows
    /// with distance. For example, at 10 m the width is 0.68 + 1.25 = 1.93, and an aspect of 2
    /// gives a height of about 0.965, so the center is lifted about 0.48. Fades under 0.005 alpha,
    /// or distances outside 0.16–28 m, clear the pending bubble.
    /// </summary>
    public void PrepareBubbleQuad(
        Texture bubbleRt,
        float rtAspect,
        Vector3 bubbleBottomWorldPos,
        Camera activeCam,
        float fadeAlpha,
        bool isCutscene,
        int shadowOccludeMask,
        float dt)
    {
        if (_disposed || bubbleRt == null || activeCam == null || fadeAlpha <= 0.005f)
        {
            ClearBubblePending();
            return;
        }
        EnsureBubbleAssetsBuilt();
        if (_bubbleMaterial == null || _sharedSimpleQuadMesh == null)
        {
            ClearBubblePending();
            return;
        }
        Vector3 cameraPos = activeCam.transform.position;
        Vector3 toBub = bubbleBottomWorldPos - cameraPos;
        float dist = toBub.magnitude;
        if (dist < 0.16f || dist > 28f)
        {
            ClearBubblePending();
            return;
        }
        float ar = Mathf.Clamp(rtAspect, 1.0f, 3.6f);
        float w = Mathf.Clamp(0.68f + dist * 0.125f, 0.62f, 2.35f);
        float h = w / ar;
        Vector3 center = bubbleBottomWorldPos + Vector3.up * (h * 0.5f);
        Vector3 toC = center - cameraPos;
        float dc = toC.magnitude;
        if (dc < 0.14f)
        {
            ClearBubblePending();
            return;
        }
        // The forward axis points away from the camera, so the quad's −Z face turns toward the
        // viewer.
        Quaternion rot = Quaternion.LookRotation(toC / dc, activeCam.transform.up);
        _bubbleQuadCenter = center;
        _bubbleScale = new Vector3(w, h, 1f);
        _bubbleModelMatrix = Matrix4x4.TRS(center, rot, _bubbleScale);
        TrackActiveCamera(activeCam);
        _bubbleCamera = activeCam;
        float deltaTime = Mathf.Clamp(dt, 0.0001f, 0.1f);
        if (_bubbleLightingSampler == null)
        {
            _bubbleLightingSampler = new EnvironmentLightingSampler();
        }
        Color envTint = _bubbleLightingSampler.SampleLightingTint(center, shadowOccludeMask, isCutscene, deltaTime);
        // Each channel is floored at (0.36, 0.38, 0.44), then blended 82% from white. For example,
        // a dark (0.1, 0.1, 0.1) tint ends near (0.475, 0.492, 0.541), so text stays readable.
        Color spriteEnv = new Color(Mathf.Max(envTint.r, 0.36f), Mathf.Max(envTint.g, 0.38f), Mathf.Max(envTint.b, 0.44f), 1f);
        Color litTint = Color.Lerp(Color.white, spriteEnv, 0.82f);
        EnvironmentLightingSampler.SampleFog(center, dc, out Color fogColor, out float fogFactor);
        SyncFogKeywords(_bubbleMaterial);
        // Manual fog only when scene fog is off. Otherwise the keywords synced just above handle
        // it.
        if (fogFactor > 0.02f && !RenderSettings.fog)
        {
            litTint = Color.Lerp(litTint, fogColor, fogFactor * 0.55f);
        }
        // Full opacity to 22 m, fading to zero at 28 m, where the distance gate also stops
        // drawing.
        float distFade = ((dc <= 22f) ? 1f : Mathf.Clamp01(1f - (dc - 22f) / 6f));
        litTint.a = Mathf.Clamp01(fadeAlpha) * distFade;
        if (_bubbleMaterial.HasProperty("_BaseMap") && _bubbleMaterial.GetTexture("_BaseMap") != bubbleRt)
        {
            _bubbleMaterial.SetTexture("_BaseMap", bubbleRt);
        }
        if (_bubbleMaterial.HasProperty("_MainTex") && _bubbleMaterial.GetTexture("_MainTex") != bubbleRt)
        {
            _bubbleMaterial.SetTexture("_MainTex", bubbleRt);
        }
        ShaderHelper.ApplyColor(_bubbleMaterial, litTint);
        _hasPendingBubble = true;
        RegisterInstance();
    }

    /// <summary>
    /// A new camera gets a fresh chance at the hardware path and fresh log-once messages.
    /// </summary>
    private void TrackActiveCamera(Camera activeCam)
    {
        if (_lastPreparedCamera != activeCam)
        {
            _lastPreparedCamera = activeCam;
            _hardwareDepthRejected = false;
            _loggedFallbackOnce = false;
            _loggedMismatchFailOnce = false;
        }
    }

    /// <summary>
    /// Drops both pending layers, so nothing from this instance is drawn until the next prepare.
    /// </summary>
    public void ClearPending()
    {
        ClearCompanionPending();
        ClearBubblePending();
    }

    /// <summary>
    /// The shadow is tied to the companion, so it is cleared with it.
    /// </summary>
    public void ClearCompanionPending()
    {
        _hasPendingCompanion = false;
        _hasPendingShadow = false;
        _companionCamera = null;
    }

    public void ClearBubblePending()
    {
        _hasPendingBubble = false;
        _bubbleCamera = null;
    }

    /// <summary>
    /// Keeps the standee mostly upright. When the view is more horizontal than vertical (flatLen
    /// above 0.12), pitch is the view elevation clamped to ±26°, blended from 65% of the raw angle
    /// at flatLen 0.12 to the clamp at 0.37. For example, looking down 60° gives −26°. At 80° down,
    /// flatLen ≈ 0.174 and the pitch is about −46°. Steeper views face the camera fully.
    /// </summary>
    private static Quaternion ComputeUprightStandeeRotation(Vector3 forwardDir, Vector3 camUp, float rollDeg)
    {
        // flatLen holds the horizontal length of the unit view direction.
        Vector3 flatFwd = new Vector3(forwardDir.x, 0f, forwardDir.z);
        float flatLen = flatFwd.magnitude;
        if (flatLen > 0.12f)
        {
            Vector3 hFwd = flatFwd / flatLen;
            float verticalAngle = Mathf.Atan2(forwardDir.y, flatLen);
            const float LimitRad = 26.0f * Mathf.Deg2Rad;
            float targetPitch = Mathf.Clamp(verticalAngle, -LimitRad, LimitRad);
            float blendT = Mathf.Clamp01((flatLen - 0.12f) / 0.25f);
            float finalPitch = Mathf.Lerp(verticalAngle * 0.65f, targetPitch, blendT);
            Vector3 uprightFwd = (hFwd * Mathf.Cos(finalPitch) + Vector3.up * Mathf.Sin(finalPitch)).normalized;
            // Roll is applied last, about the quad's own facing axis.
            return Quaternion.LookRotation(uprightFwd, Vector3.up) * Quaternion.Euler(0f, 0f, rollDeg);
        }
        return Quaternion.LookRotation(forwardDir, camUp) * Quaternion.Euler(0f, 0f, rollDeg);
    }

    /// <summary>
    /// Cameras can move after PrepareWorldQuad runs, so rotation is rebuilt from the render-time
    /// camera pose. Position, scale and sway roll are kept, and companions with a rotation override
    /// are left untouched.
    /// </summary>
    private void RefreshMatricesForFinalCamera(Camera camera)
    {
        if (camera == null) return;
        Vector3 camPos = camera.transform.position;
        Vector3 camUp = camera.transform.up;
        if (_hasPendingCompanion && camera == _companionCamera && !_companionHasRotOverride)
        {
            Vector3 toSub = _companionWorldPos - camPos;
            float dist = toSub.magnitude;
            if (dist >= 0.12f)
            {
                Vector3 viewDir = toSub / dist;
                Quaternion standeeRot = ComputeUprightStandeeRotation(viewDir, camUp, _companionSwayRollDeg);
                _companionModelMatrix = Matrix4x4.TRS(_companionWorldPos, standeeRot, _companionScale);
            }
        }
        if (_hasPendingBubble && camera == _bubbleCamera)
        {
            Vector3 toC = _bubbleQuadCenter - camPos;
            float dc = toC.magnitude;
            if (dc >= 0.14f)
            {
                Quaternion rot = Quaternion.LookRotation(toC / dc, camUp);
                _bubbleModelMatrix = Matrix4x4.TRS(_bubbleQuadCenter, rot, _bubbleScale);
            }
        }
    }

    /// <summary>
    /// True only if a pending layer is bound to this exact camera and its material and mesh exist.
    /// Every render path uses this as its gate.
    /// </summary>
    private bool WantsCamera(Camera camera)
    {
        if (_disposed || camera == null) return false;
        bool companionBound = _hasPendingCompanion && camera == _companionCamera && _material != null && _companionMesh != null;
        bool bubbleBound = _hasPendingBubble && camera == _bubbleCamera && _bubbleMaterial != null;
        return companionBound || bubbleBound;
    }

    /// <summary>
    /// Runs for every camera each frame. Interested instances have their matrices refreshed, and
    /// the shared pass is enqueued once, since URP takes enqueued passes per camera per frame. An
    /// exception while enqueuing simply skips the pass for that camera.
    /// </summary>
    private static void OnSharedBeginCameraRendering(ScriptableRenderContext context, Camera camera)
    {
        if (camera == null || ActiveInstances.Count == 0 || _sharedCoordinator == null) return;
        bool needsPass = false;
        for (int i = 0; i < ActiveInstances.Count; i++)
        {
            FlatCompanionDepthRenderPass inst = ActiveInstances[i];
            if (inst != null && inst.WantsCamera(camera))
            {
                inst.RefreshMatricesForFinalCamera(camera);
                needsPass = true;
            }
        }
        if (!needsPass) return;
        try
        {
            UniversalAdditionalCameraData cameraData = camera.GetUniversalAdditionalCameraData();
            if (cameraData != null && cameraData.scriptableRenderer != null)
            {
                cameraData.scriptableRenderer.EnqueuePass(_sharedCoordinator);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Snapshot for the direct pass. Draws refers to the shared list itself.
    /// </summary>
    private sealed class DirectBatchPassData
    {
        public List<DirectDrawCommand> Draws;
        public Matrix4x4 ViewMatrix;
        public Matrix4x4 ProjectionMatrix;
    }

    /// <summary>
    /// Also used for the depth-mask pass, which has the same one-mesh, one-material shape.
    /// </summary>
    private sealed class LowResDepthDrawPassData
    {
        public Mesh Mesh;
        public Material Material;
        public Matrix4x4 ModelMatrix;
        public Matrix4x4 ViewMatrix;
        public Matrix4x4 ProjectionMatrix;
    }

    /// <summary>
    /// Draws the layer and then multiplies in the mask within one pass, so the crisp target needs
    /// no second attachment.
    /// </summary>
    private sealed class CrispAndMaskPassData
    {
        public Mesh Mesh;
        public Material DrawMaterial;
        public Matrix4x4 ModelMatrix;
        public Matrix4x4 ViewMatrix;
        public Matrix4x4 ProjectionMatrix;
        public Mesh QuadMesh;
        public Material MaskMultiplyMaterial;
        public TextureHandle MaskTexture;
        public MaterialPropertyBlock Mpb;
    }

    /// <summary>
    /// With an identity view, this ortho box matches the unit quad, and z = −1 lies between its 0.1
    /// near and 2 far planes. The quad therefore fills the whole render target.
    /// </summary>
    private static readonly Matrix4x4 FullscreenOrthoMatrix = Matrix4x4.Ortho(-0.5f, 0.5f, -0.5f, 0.5f, 0.1f, 2f);
    private static readonly Matrix4x4 FullscreenQuadMatrix = Matrix4x4.Translate(new Vector3(0f, 0f, -1f));
    /// <summary>
    /// Mask quads are 2.4% larger about their center, so the upscaled, bilinear-filtered mask does
    /// not shave the crisp layer's silhouette edges.
    /// </summary>
    private static readonly Matrix4x4 MaskEdgePadMatrix = Matrix4x4.Scale(new Vector3(1.024f, 1.024f, 1f));

    private sealed class CompositePassData
    {
        public Mesh QuadMesh;
        public Material CompositeMaterial;
        public TextureHandle SourceTexture;
        public MaterialPropertyBlock Mpb;
    }

    /// <summary>
    /// Every undisposed instance that has registered. Static hooks and render paths iterate it, and
    /// Dispose removes from it.
    /// </summary>
    private static readonly List<FlatCompanionDepthRenderPass> ActiveInstances = new List<FlatCompanionDepthRenderPass>();
    /// <summary>
    /// The direct render func reads this list when the graph executes, so its contents must survive
    /// from recording until then. It is cleared only at the next direct record or on final dispose.
    /// </summary>
    private static readonly List<DirectDrawCommand> SharedDirectDrawBatch = new List<DirectDrawCommand>(12);

    /// <summary>
    /// Three outcomes per camera. Invalid handles mark instances rejected. Matching color and depth
    /// size and MSAA draw everything in one direct pass. Otherwise each layer goes through
    /// depth-resolution mask passes and a composite, or the instances are rejected when that cannot
    /// run.
    /// </summary>
    private static void RecordSharedRenderGraph(
        RenderGraph renderGraph,
        ContextContainer frameData)
    {
        if (_sharedSimpleQuadMesh == null || ActiveInstances.Count == 0)
        {
            return;
        }
        UniversalCameraData cameraData = frameData.Get<UniversalCameraData>();
        if (cameraData == null || cameraData.camera == null) return;

        Camera camera = cameraData.camera;
        bool needsGraph = false;
        for (int i = 0; i < ActiveInstances.Count; i++)
        {
            if (ActiveInstances[i] != null && ActiveInstances[i].WantsCamera(camera))
            {
                needsGraph = true;
                break;
            }
        }
        if (!needsGraph) return;

        UniversalResourceData resourceData = frameData.Get<UniversalResourceData>();
        if (resourceData == null) return;
        TextureHandle colorTarget = resourceData.activeColorTexture;
        // On the back buffer only the active depth can be used. Otherwise the camera depth texture
        // is preferred when valid.
        TextureHandle rawDepth = resourceData.isActiveTargetBackBuffer 
            ? resourceData.activeDepthTexture 
            : (resourceData.cameraDepth.IsValid() ? resourceData.cameraDepth : resourceData.activeDepthTexture);

        if (!colorTarget.IsValid() || !rawDepth.IsValid())
        {
            for (int i = 0; i < ActiveInstances.Count; i++)
            {
                FlatCompanionDepthRenderPass inst = ActiveInstances[i];
                if (inst != null && inst.WantsCamera(camera))
                {
                    inst._hardwareDepthRejected = true;
                    inst.LogFallbackOnce("color/depth TextureHandle 无效");
                }
            }
            return;
        }
        TextureDesc colorDesc = renderGraph.GetTextureDesc(ref colorTarget);
        TextureDesc depthDesc = renderGraph.GetTextureDesc(ref rawDepth);
        // Depth can be bound directly only when its size and MSAA match the color target. For
        // example, a 1920×1080 color with 1280×720 depth takes the mask path.
        bool mismatch = colorDesc.width != depthDesc.width || colorDesc.height != depthDesc.height || colorDesc.msaaSamples != depthDesc.msaaSamples;
        Matrix4x4 v = cameraData.GetViewMatrix();
        Matrix4x4 pDepth = cameraData.GetProjectionMatrix();
        Matrix4x4 pClean = GetProjectionMatrixNoJitterSafe(cameraData);
        // Direct path order is shadow, companion, bubble for each instance, so the shadow lies
        // under the figure and the bubble draws last.
        if (!mismatch)
        {
            SharedDirectDrawBatch.Clear();
            for (int i = 0; i < ActiveInstances.Count; i++)
            {
                FlatCompanionDepthRenderPass inst = ActiveInstances[i];
                if (inst != null && inst.WantsCamera(camera))
                {
                    inst._hardwareDepthRejected = false;
                    inst._lastHardwareRenderFrame = Time.frameCount;
                    bool companionBound = inst._hasPendingCompanion && camera == inst._companionCamera && inst._material != null && inst._companionMesh != null;
                    bool shadowBound = companionBound && inst._hasPendingShadow && inst._shadowMaterial != null;
                    bool bubbleBound = inst._hasPendingBubble && camera == inst._bubbleCamera && inst._bubbleMaterial != null;
                    if (shadowBound) SharedDirectDrawBatch.Add(new DirectDrawCommand { Mesh = _sharedSimpleQuadMesh, Material = inst._shadowMaterial, ModelMatrix = inst._shadowModelMatrix });
                    if (companionBound) SharedDirectDrawBatch.Add(new DirectDrawCommand { Mesh = inst._companionMesh, Material = inst._material, ModelMatrix = inst._companionModelMatrix });
                    if (bubbleBound) SharedDirectDrawBatch.Add(new DirectDrawCommand { Mesh = _sharedSimpleQuadMesh, Material = inst._bubbleMaterial, ModelMatrix = inst._bubbleModelMatrix });
                    if (!inst._loggedHardwareModeOnce)
                    {
                        inst._loggedHardwareModeOnce = true;
                        inst._log?.LogInfo($"[Visual:FlatDepthPass] 已激活共享 1:1 硬件深度遮挡通道（{colorDesc.width}x{colorDesc.height}, msaa={colorDesc.msaaSamples}, tag={inst._passTag}）");
                    }
                }
            }
            // Reached when every wanting instance lacked a drawable layer, which leaves nothing to
            // record.
            if (SharedDirectDrawBatch.Count == 0) return;

            using (var builder = renderGraph.AddRasterRenderPass<DirectBatchPassData>("PeakCompanion_SharedFlatDepthPass", out var data))
            {
                data.Draws = SharedDirectDrawBatch;
                data.ViewMatrix = v;
                data.ProjectionMatrix = pClean;
                builder.SetRenderAttachment(colorTarget, 0, AccessFlags.ReadWrite);
                // Scene depth is read for testing only. The materials also disable depth writes.
                builder.SetRenderAttachmentDepth(rawDepth, AccessFlags.Read);
                // Culling is disabled because the pass writes only to an imported color target.
                builder.AllowPassCulling(false);
                builder.SetRenderFunc<DirectBatchPassData>((data, ctx) =>
                {
                    ctx.cmd.SetViewProjectionMatrices(data.ViewMatrix, data.ProjectionMatrix);
                    var draws = data.Draws;
                    for (int d = 0; d < draws.Count; d++)
                    {
                        var c = draws[d];
                        if (c.Mesh != null && c.Material != null)
                        {
                            ctx.cmd.DrawMesh(c.Mesh, c.ModelMatrix, c.Material, 0, 0);
                        }
                    }
                });
            }
            return;
        }
        // The mask path needs an intermediate color target and all three shared blend materials.
        // Without them, instances are marked rejected.
        if (resourceData.isActiveTargetBackBuffer || _sharedDepthMaskWriteMaterial == null || _sharedMaskMultiplyMaterial == null || _sharedPremulCompositeMaterial == null)
        {
            for (int i = 0; i < ActiveInstances.Count; i++)
            {
                FlatCompanionDepthRenderPass inst = ActiveInstances[i];
                if (inst != null && inst.WantsCamera(camera))
                {
                    inst._hardwareDepthRejected = true;
                    inst.LogFallbackOnce($"color({colorDesc.width}x{colorDesc.height}, msaa={colorDesc.msaaSamples}) != depth({depthDesc.width}x{depthDesc.height}, msaa={depthDesc.msaaSamples}), backBuffer={resourceData.isActiveTargetBackBuffer}");
                }
            }
            return;
        }
        GraphicsFormat crispFormat = ResolveCrispLayerFormat(colorDesc.format);
        for (int i = 0; i < ActiveInstances.Count; i++)
        {
            FlatCompanionDepthRenderPass inst = ActiveInstances[i];
            if (inst != null && inst.WantsCamera(camera))
            {
                try
                {
                    bool companionBound = inst._hasPendingCompanion && camera == inst._companionCamera && inst._material != null && inst._companionMesh != null;
                    bool shadowBound = companionBound && inst._hasPendingShadow && inst._shadowMaterial != null;
                    bool bubbleBound = inst._hasPendingBubble && camera == inst._bubbleCamera && inst._bubbleMaterial != null;
                    if (shadowBound)
                    {
                        // The shadow is soft, so it is drawn at depth resolution and composited
                        // upscaled, with no mask stage.
                        RecordLowResDepthLayer(renderGraph, colorTarget, rawDepth, depthDesc, v, pDepth, _sharedSimpleQuadMesh, inst._shadowModelMatrix, inst._shadowMaterial, "Shadow" + inst._passTag);
                    }
                    if (companionBound)
                    {
                        RecordCrispDepthMaskedLayer(renderGraph, colorTarget, rawDepth, colorDesc, depthDesc, crispFormat, v, pDepth, pClean, inst._companionMesh, inst._companionModelMatrix, inst._material, "Companion" + inst._passTag);
                    }
                    if (bubbleBound)
                    {
                        RecordCrispDepthMaskedLayer(renderGraph, colorTarget, rawDepth, colorDesc, depthDesc, crispFormat, v, pDepth, pClean, _sharedSimpleQuadMesh, inst._bubbleModelMatrix, inst._bubbleMaterial, "Bubble" + inst._passTag);
                    }
                    // Success stamps the frame that IsHardwareDepthRenderingActive reads. A
                    // failure for one instance does not stop the others from recording.
                    inst._hardwareDepthRejected = false;
                    inst._lastHardwareRenderFrame = Time.frameCount;
                    if (!inst._loggedHardwareModeOnce)
                    {
                        inst._loggedHardwareModeOnce = true;
                        inst._log?.LogInfo($"[Visual:FlatDepthPass] 已激活共享跨分辨率硬件深度遮罩通道（{depthDesc.width}x{depthDesc.height} -> {colorDesc.width}x{colorDesc.height}[{crispFormat}], tag={inst._passTag}）");
                    }
                }
                catch (Exception ex)
                {
                    if (!inst._loggedMismatchFailOnce)
                    {
                        inst._loggedMismatchFailOnce = true;
                        inst._log?.LogWarning("[Visual:FlatDepthPass] 跨分辨率硬件深度遮罩通道异常，将安全回退覆盖层: " + ex.Message);
                    }
                    inst._hardwareDepthRejected = true;
                    inst.LogFallbackOnce("深度遮罩合成异常: " + ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Prefers half-float RGBA when it can be both rendered and sampled. Otherwise it uses 8-bit,
    /// with sRGB matching the color target's sRGB-ness.
    /// </summary>
    private static GraphicsFormat ResolveCrispLayerFormat(GraphicsFormat colorFmt)
    {
        if (SystemInfo.IsFormatSupported(GraphicsFormat.R16G16B16A16_SFloat, GraphicsFormatUsage.Render) &&
            SystemInfo.IsFormatSupported(GraphicsFormat.R16G16B16A16_SFloat, GraphicsFormatUsage.Sample))
        {
            return GraphicsFormat.R16G16B16A16_SFloat;
        }
        return GraphicsFormatUtility.IsSRGBFormat(colorFmt) ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
    }

    /// <summary>
    /// Draws one mesh into a cleared RGBA8 texture with the depth buffer's size and MSAA, so the
    /// depth attachment is compatible. The result is then composited onto the color target.
    /// </summary>
    private static void RecordLowResDepthLayer(
        RenderGraph renderGraph,
        TextureHandle colorTarget,
        TextureHandle rawDepth,
        TextureDesc depthDesc,
        Matrix4x4 viewMat,
        Matrix4x4 projMat,
        Mesh mesh,
        Matrix4x4 modelMat,
        Material drawMat,
        string tag)
    {
        TextureDesc layerDesc = new TextureDesc(depthDesc.width, depthDesc.height, false, false)
        {
            name = "PeakCompanion_LowRes_" + tag,
            slices = 1,
            dimension = TextureDimension.Tex2D,
            msaaSamples = depthDesc.msaaSamples,
            bindTextureMS = false,
            clearBuffer = true,
            clearColor = Color.clear,
            discardBuffer = false,
            useDynamicScale = false,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            format = GraphicsFormat.R8G8B8A8_UNorm
        };
        TextureHandle layerTarget = renderGraph.CreateTexture(ref layerDesc);
        using (var builder = renderGraph.AddRasterRenderPass<LowResDepthDrawPassData>(
            "PeakCompanion_DepthDraw_" + tag, out var data))
        {
            data.Mesh = mesh;
            data.Material = drawMat;
            data.ModelMatrix = modelMat;
            data.ViewMatrix = viewMat;
            data.ProjectionMatrix = projMat;
            builder.SetRenderAttachment(layerTarget, 0, AccessFlags.ReadWrite);
            builder.SetRenderAttachmentDepth(rawDepth, AccessFlags.Read);
            builder.AllowPassCulling(false);
            builder.SetRenderFunc<LowResDepthDrawPassData>((data, ctx) =>
            {
                ctx.cmd.SetViewProjectionMatrices(data.ViewMatrix, data.ProjectionMatrix);
                ctx.cmd.DrawMesh(data.Mesh, data.ModelMatrix, data.Material, 0, 0);
            });
        }
        RecordPremulCompositePass(renderGraph, colorTarget, layerTarget, tag);
    }

    private static void RecordCrispDepthMaskedLayer(
        RenderGraph renderGraph,
        TextureHandle colorTarget,
        TextureHandle rawDepth,
        TextureDesc colorDesc,
        TextureDesc depthDesc,
        GraphicsFormat crispFormat,
        Matrix4x4 viewMat,
        Matrix4x4 projMatDepth,
        Matrix4x4 projMatClean,
        Mesh drawMesh,
        Matrix4x4 modelMat,
        Material drawMat,
        string tag)
    {
        // The mask shares depth's size and MSAA so the scene depth can be attached for testing.
        TextureDesc maskDesc = new TextureDesc(depthDesc.width, depthDesc.height, false, false)
        {
            name = "PeakCompanion_VisMask_" + tag,
            slices = 1,
            dimension = TextureDimension.Tex2D,
            msaaSamples = depthDesc.msaaSamples,
            bindTextureMS = false,
            clearBuffer = true,
            clearColor = Color.clear,
            discardBuffer = false,
            useDynamicScale = false,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            format = GraphicsFormat.R8G8B8A8_UNorm
        };
        TextureHandle maskBuffer = renderGraph.CreateTexture(ref maskDesc);
        using (var builder = renderGraph.AddRasterRenderPass<LowResDepthDrawPassData>(
            "PeakCompanion_DepthMask_" + tag, out var data))
        {
            data.Mesh = _sharedSimpleQuadMesh;
            data.Material = _sharedDepthMaskWriteMaterial;
            data.ModelMatrix = modelMat * MaskEdgePadMatrix;
            data.ViewMatrix = viewMat;
            // Uses the same projection that was passed for depth drawing, so mask pixels line up
            // with the depth values they are tested against.
            data.ProjectionMatrix = projMatDepth;
            builder.SetRenderAttachment(maskBuffer, 0, AccessFlags.ReadWrite);
            builder.SetRenderAttachmentDepth(rawDepth, AccessFlags.Read);
            builder.AllowPassCulling(false);
            builder.SetRenderFunc<LowResDepthDrawPassData>((data, ctx) =>
            {
                ctx.cmd.SetViewProjectionMatrices(data.ViewMatrix, data.ProjectionMatrix);
                ctx.cmd.DrawMesh(data.Mesh, data.ModelMatrix, data.Material, 0, 0);
            });
        }
        // The crisp layer matches the color target's size and MSAA, so the figure keeps full
        // detail after being multiplied by the coarser mask.
        TextureDesc crispDesc = new TextureDesc(colorDesc.width, colorDesc.height, false, false)
        {
            name = "PeakCompanion_Crisp_" + tag,
            slices = 1,
            dimension = TextureDimension.Tex2D,
            msaaSamples = colorDesc.msaaSamples,
            bindTextureMS = false,
            clearBuffer = true,
            clearColor = Color.clear,
            discardBuffer = false,
            useDynamicScale = false,
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
            format = crispFormat
        };
        TextureHandle crispTarget = renderGraph.CreateTexture(ref crispDesc);
        using (var builder = renderGraph.AddRasterRenderPass<CrispAndMaskPassData>(
            "PeakCompanion_CrispMask_" + tag, out var data))
        {
            data.Mesh = drawMesh;
            data.DrawMaterial = drawMat;
            data.ModelMatrix = modelMat;
            data.ViewMatrix = viewMat;
            data.ProjectionMatrix = projMatClean;
            data.QuadMesh = _sharedSimpleQuadMesh;
            data.MaskMultiplyMaterial = _sharedMaskMultiplyMaterial;
            data.MaskTexture = maskBuffer;
            data.Mpb = _sharedBlitMpb;
            builder.SetRenderAttachment(crispTarget, 0, AccessFlags.ReadWrite);
            builder.UseTexture(maskBuffer, AccessFlags.Read);
            builder.AllowPassCulling(false);
            builder.SetRenderFunc<CrispAndMaskPassData>((data, ctx) =>
            {
                ctx.cmd.SetViewProjectionMatrices(data.ViewMatrix, data.ProjectionMatrix);
                // Draws the figure first, then a fullscreen quad sampling the mask. The multiply
                // blend zeroes occluded pixels.
                ctx.cmd.DrawMesh(data.Mesh, data.ModelMatrix, data.DrawMaterial, 0, 0);
                // The handle is converted to its RTHandle and then to the Texture. A null result
                // skips the multiply.
                Texture tex = (RTHandle)data.MaskTexture;
                if (tex != null)
                {
                    ctx.cmd.SetViewProjectionMatrices(Matrix4x4.identity, FullscreenOrthoMatrix);
                    data.Mpb.Clear();
                    data.Mpb.SetTexture(BaseMapId, tex);
                    data.Mpb.SetTexture(MainTexId, tex);
                    ctx.cmd.DrawMesh(data.QuadMesh, FullscreenQuadMatrix, data.MaskMultiplyMaterial, 0, 0, data.Mpb);
                }
            });
        }
        RecordPremulCompositePass(renderGraph, colorTarget, crispTarget, tag);
    }

    /// <summary>
    /// Fullscreen premultiplied "over" of a layer onto the camera color, leaving its alpha channel
    /// unchanged.
    /// </summary>
    private static void RecordPremulCompositePass(
        RenderGraph renderGraph,
        TextureHandle colorTarget,
        TextureHandle sourceLayer,
        string tag)
    {
        using (var builder = renderGraph.AddRasterRenderPass<CompositePassData>(
            "PeakCompanion_Composite_" + tag, out var data))
        {
            data.QuadMesh = _sharedSimpleQuadMesh;
            data.CompositeMaterial = _sharedPremulCompositeMaterial;
            data.SourceTexture = sourceLayer;
            data.Mpb = _sharedBlitMpb;
            builder.SetRenderAttachment(colorTarget, 0, AccessFlags.ReadWrite);
            builder.UseTexture(sourceLayer, AccessFlags.Read);
            builder.AllowPassCulling(false);
            builder.SetRenderFunc<CompositePassData>((data, ctx) =>
            {
                Texture source = (RTHandle)data.SourceTexture;
                if (source == null) return;
                ctx.cmd.SetViewProjectionMatrices(Matrix4x4.identity, FullscreenOrthoMatrix);
                data.Mpb.Clear();
                data.Mpb.SetTexture(BaseMapId, source);
                data.Mpb.SetTexture(MainTexId, source);
                ctx.cmd.DrawMesh(data.QuadMesh, FullscreenQuadMatrix, data.CompositeMaterial, 0, 0, data.Mpb);
            });
        }
    }

    /// <summary>
    /// Compatibility-mode path. Every wanting instance draws straight onto the current target with
    /// the camera's view and projection, with no size check or mask. View-projection is set once
    /// before the first draw, and the buffer executes only if something was drawn.
    /// </summary>
    private static void ExecuteSharedLegacy(
        ScriptableRenderContext context,
        ref RenderingData renderingData)
    {
        if (_sharedSimpleQuadMesh == null || ActiveInstances.Count == 0)
        {
            return;
        }
        Camera camera = renderingData.cameraData.camera;
        if (camera == null) return;

        CommandBuffer cmd = CommandBufferPool.Get("PeakCompanion_SharedFlatDepthPass");
        try
        {
            bool drawn = false;
            Matrix4x4 v = renderingData.cameraData.GetViewMatrix();
            Matrix4x4 p = renderingData.cameraData.GetProjectionMatrix();
            for (int i = 0; i < ActiveInstances.Count; i++)
            {
                FlatCompanionDepthRenderPass inst = ActiveInstances[i];
                if (inst != null && inst.WantsCamera(camera))
                {
                    if (!drawn)
                    {
                        cmd.SetViewProjectionMatrices(v, p);
                        drawn = true;
                    }
                    bool companionBound = inst._hasPendingCompanion && camera == inst._companionCamera && inst._material != null && inst._companionMesh != null;
                    bool shadowBound = companionBound && inst._hasPendingShadow && inst._shadowMaterial != null;
                    bool bubbleBound = inst._hasPendingBubble && camera == inst._bubbleCamera && inst._bubbleMaterial != null;
                    if (shadowBound)
                    {
                        cmd.DrawMesh(_sharedSimpleQuadMesh, inst._shadowModelMatrix, inst._shadowMaterial, 0, 0);
                    }
                    if (companionBound)
                    {
                        cmd.DrawMesh(inst._companionMesh, inst._companionModelMatrix, inst._material, 0, 0);
                    }
                    if (bubbleBound)
                    {
                        cmd.DrawMesh(_sharedSimpleQuadMesh, inst._bubbleModelMatrix, inst._bubbleMaterial, 0, 0);
                    }
                    // The frame is stamped even though this path never resets
                    // _hardwareDepthRejected.
                    inst._lastHardwareRenderFrame = Time.frameCount;
                }
            }
            if (drawn)
            {
                context.ExecuteCommandBuffer(cmd);
            }
        }
        finally
        {
            CommandBufferPool.Release(cmd);
        }
    }

    /// <summary>
    /// Logs once until TrackActiveCamera sees a different camera and resets the flag.
    /// </summary>
    private void LogFallbackOnce(string detail)
    {
        if (_loggedFallbackOnce) return;
        _loggedFallbackOnce = true;
        _log?.LogInfo("[Visual:FlatDepthPass] 当前相机目标暂不满足直接深度绑定（" + detail + "），已无缝切回智能避开手持物的屏幕覆盖渲染。");
    }

    /// <summary>
    /// Order matters here. Pending is cleared and the instance removed from ActiveInstances before
    /// the count check, so the last instance to leave unhooks the handler and destroys the shared
    /// assets. A later constructor rebuilds them through EnsureSharedAssetsBuilt.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        ClearPending();
        if (_registered)
        {
            ActiveInstances.Remove(this);
            _registered = false;
        }
        if (_companionMesh != null)
        {
            UnityEngine.Object.Destroy(_companionMesh);
            _companionMesh = null;
        }
        if (_material != null)
        {
            UnityEngine.Object.Destroy(_material);
            _material = null;
        }
        if (_bubbleMaterial != null)
        {
            UnityEngine.Object.Destroy(_bubbleMaterial);
            _bubbleMaterial = null;
        }
        if (_shadowMaterial != null)
        {
            UnityEngine.Object.Destroy(_shadowMaterial);
            _shadowMaterial = null;
        }

        if (ActiveInstances.Count == 0)
        {
            if (_sharedHooked)
            {
                RenderPipelineManager.beginCameraRendering -= OnSharedBeginCameraRendering;
                _sharedHooked = false;
            }
            _sharedCoordinator = null;
            SharedDirectDrawBatch.Clear();

            if (_sharedDepthMaskWriteMaterial != null)
            {
                UnityEngine.Object.Destroy(_sharedDepthMaskWriteMaterial);
                _sharedDepthMaskWriteMaterial = null;
            }
            if (_sharedMaskMultiplyMaterial != null)
            {
                UnityEngine.Object.Destroy(_sharedMaskMultiplyMaterial);
                _sharedMaskMultiplyMaterial = null;
            }
            if (_sharedPremulCompositeMaterial != null)
            {
                UnityEngine.Object.Destroy(_sharedPremulCompositeMaterial);
                _sharedPremulCompositeMaterial = null;
            }
            if (_sharedSimpleQuadMesh != null)
            {
                UnityEngine.Object.Destroy(_sharedSimpleQuadMesh);
                _sharedSimpleQuadMesh = null;
            }
            if (_sharedShadowTexture != null)
            {
                UnityEngine.Object.Destroy(_sharedShadowTexture);
                _sharedShadowTexture = null;
            }
        }
    }

    /// <summary>
    /// One queued draw of the direct pass: a mesh drawn with a material at a model matrix.
    /// </summary>
    private struct DirectDrawCommand
    {
        public Mesh Mesh;
        public Material Material;
        public Matrix4x4 ModelMatrix;
    }
}

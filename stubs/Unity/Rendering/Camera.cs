// Stand-in for UnityEngine's Camera (the engine is not available here): the projection math between world,
// viewport and screen points is real; a camera draws nothing, so Render() only clears its target texture to the
// background colour (after the pipeline's beginCameraRendering event).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Cameras add themselves to a static list when enabled and leave it when disabled or
    /// destroyed; main and allCameras read that list, while projection and point mapping use the
    /// transform, these fields and the target texture or Screen size.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }

    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> s_Enabled = new List<Camera>();
        float m_Aspect = -1f;

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in s_Enabled)
                    if (c && c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (var c in s_Enabled) if (c && c.isActiveAndEnabled) list.Add(c);
                return list.ToArray();
            }
        }

        void OnEnable()
        {
            if (!s_Enabled.Contains(this)) s_Enabled.Add(this);
        }

        void OnDisable() => s_Enabled.Remove(this);

        void OnDestroy() => s_Enabled.Remove(this);

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public CameraType cameraType { get; set; } = CameraType.Game;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;

        /// <summary>
        /// Private here, while Unity's pixelWidth and pixelHeight are public; the size comes from
        /// the target texture or Screen only, with no viewport rect.
        /// </summary>
        int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public float aspect
        {
            get => m_Aspect > 0f ? m_Aspect : (float)pixelWidth / Math.Max(1, pixelHeight);
            set => m_Aspect = value;
        }

        /// <summary>
        /// Read-only here and always rebuilt from the fields, while Unity also lets the projection
        /// matrix be assigned.
        /// </summary>
        public Matrix4x4 projectionMatrix
        {
            get => orthographic
                ? Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
                : Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
        }

        static Matrix4x4 Perspective(float fov, float aspect, float near, float far)
        {
            float f = 1f / (float)Math.Tan(fov * Math.PI / 360.0);
            var m = new Matrix4x4();
            m.m00 = f / aspect;
            m.m11 = f;
            m.m22 = -(far + near) / (far - near);
            m.m23 = -2f * far * near / (far - near);
            m.m32 = -1f;
            return m;
        }

        static Matrix4x4 Ortho(float left, float right, float bottom, float top, float near, float far)
        {
            Matrix4x4 m = Matrix4x4.identity;
            m.m00 = 2f / (right - left);
            m.m11 = 2f / (top - bottom);
            m.m22 = -2f / (far - near);
            m.m03 = -(right + left) / (right - left);
            m.m13 = -(top + bottom) / (top - bottom);
            m.m23 = -(far + near) / (far - near);
            return m;
        }

        // ---- projection: camera-local space has +z forward ----

        Vector3 ToLocal(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 l = ToLocal(position);
            float hh = orthographic ? orthographicSize : (float)Math.Tan(fieldOfView * Math.PI / 360.0) * l.z;
            if (Math.Abs(hh) < 1e-20f) hh = 1e-20f;
            float hw = hh * aspect;
            return new Vector3(0.5f + 0.5f * l.x / hw, 0.5f + 0.5f * l.y / hh, l.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        /// <summary>Nothing is drawn here: the target is cleared to the background colour (a skybox camera: the
        /// ambient sky colour).</summary>
        public void Render()
        {
            Rendering.RenderPipelineManager.RaiseBeginCameraRendering(this);
            if (targetTexture != null && (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox))
                targetTexture.Clear(clearFlags == CameraClearFlags.SolidColor ? backgroundColor : RenderSettings.ambientSkyColor);
        }
    }
}

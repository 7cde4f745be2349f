// Stand-in for UnityEngine's Light, RenderSettings, QualitySettings, LightProbes and SphericalHarmonicsL2 (the
// engine is not available here): lights and settings hold values the host or the code sets; the world has no baked
// probes, so an interpolated probe is empty; SH evaluation is real.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }

    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
    }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }

    public static class LightProbes
    {
        /// <summary>No probes are baked in the stand-in world: the probe comes back empty.</summary>
        public static void GetInterpolatedProbe(Vector3 position, Renderer renderer, out SphericalHarmonicsL2 probe)
        {
            probe = new SphericalHarmonicsL2();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    public struct SphericalHarmonicsL2
    {
        /// <summary>
        /// Unlike Unity's struct, which holds its 27 coefficients as value fields, copies of this
        /// struct share this array once it exists, so a write through one copy shows in the others;
        /// a copy taken before the first write allocates its own array on its first set.
        /// </summary>
        float[] m_Coeffs; // [channel * 9 + coefficient]

        public float this[int rgb, int coefficient]
        {
            get => m_Coeffs == null ? 0f : m_Coeffs[rgb * 9 + coefficient];
            set
            {
                if (m_Coeffs == null) m_Coeffs = new float[27];
                m_Coeffs[rgb * 9 + coefficient] = value;
            }
        }

        /// <summary>Evaluates the L2 harmonics (in the engine's coefficient order) for each direction.</summary>
        public void Evaluate(Vector3[] directions, Color[] results)
        {
            int n = Math.Min(directions.Length, results.Length);
            for (int i = 0; i < n; i++)
            {
                Vector3 d = directions[i];
                float x = d.x, y = d.y, z = d.z;
                float[] basis =
                {
                    0.282095f,
                    -0.488603f * y,
                    0.488603f * z,
                    -0.488603f * x,
                    1.092548f * x * y,
                    -1.092548f * y * z,
                    0.315392f * (3f * z * z - 1f),
                    -1.092548f * x * z,
                    0.546274f * (x * x - y * y)
                };
                float[] c = new float[3];
                for (int ch = 0; ch < 3; ch++)
                    for (int k = 0; k < 9; k++) c[ch] += this[ch, k] * basis[k];
                results[i] = new Color(c[0], c[1], c[2], 1f);
            }
        }
    }
}

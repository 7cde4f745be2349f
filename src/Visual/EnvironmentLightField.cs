/*
 * Carries one sampled lighting state in a struct whose fields are all value types, so assigning it
 * copies every colour, vector and light slot. The four local-light slots are spread over five
 * groups of numbered fields, not arrays.
 */
using UnityEngine;

namespace PeakCompanion.Visual
{
    /// <summary>
    /// 一次环境光采样的结果：半球环境光、太阳、最多 4 盏局部灯与雾。
    /// LightSpotCosN 为 -2 表示点光源（无聚光锥）。AverageTint 含超出 4 槽的局部灯，不含雾。
    /// </summary>
    public struct EnvironmentLightField
    {
        public Color SkyAmbient;
        public Color EquatorAmbient;
        public Color GroundAmbient;

        public bool HasSun;
        public Vector3 ToSunDir;
        public Color SunColor;
        public float ShadowFactor;

        public Vector3 LightPos0, LightPos1, LightPos2, LightPos3;
        public Vector3 LightFwd0, LightFwd1, LightFwd2, LightFwd3;
        public Color LightCol0, LightCol1, LightCol2, LightCol3;
        public float LightRange0, LightRange1, LightRange2, LightRange3;
        public float LightSpotCos0, LightSpotCos1, LightSpotCos2, LightSpotCos3;
        public int LocalLightCount;

        public Color FogColor;
        public float FogFactor;

        public Color AverageTint;
    }
}

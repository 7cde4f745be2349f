/*
 * Mutable value type with public fields that bundles a companion light's colour, strength, reach,
 * masks, flicker and gloom radii, plus three source-kind flags.
 */
using UnityEngine;

#nullable enable

namespace PeakCompanion.Visual
{
    /// <summary>
    /// 伴侣随身照明参数，从原版物品预制体（灯笼 / 火把 / 蜡烛）中提取。
    /// </summary>
    internal struct CompanionLightProfile
    {
        public Color Color;
        public float Intensity;
        public float Range;
        public int CullingMask;
        /// <summary>URP 渲染层掩码；≤ 0 表示沿用灯光默认值。</summary>
        public int RenderingLayerMask;

        /// <summary>原版闪烁曲线；为 null 时使用正弦闪烁。</summary>
        public AnimationCurve? FlickerCurve;
        public float FlickerSpeed;

        public float GloomProtectRadius;
        public float GloomVisualRadius;
        public float GloomFalloff;

        /// <summary>
        /// These flags are independent bools, so nothing here stops several being true at once, and
        /// a default struct has all three false.
        /// </summary>
        public bool IsCandle;
        public bool IsFaerie;
        public bool IsTorch;
    }
}

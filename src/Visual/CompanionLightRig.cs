using System;
using BepInEx.Logging;
using PeakCompanion.Core;
using UnityEngine;
using UnityEngine.Rendering.Universal;

#nullable enable

namespace PeakCompanion.Visual
{
    /// <summary>
    /// 伴侣随身照明光效组件。
    /// 支持原版灯笼 (<see cref="Lantern"/>)、火把 (<see cref="Action_Torch"/> / <see cref="ItemTorch"/>) 以及蜡烛 (<see cref="Candle"/>) 的
    /// 点光源提炼，并附带 URP 附加光照数据与驱雾安全区，保持与原版物理资产的参数及风格一致。
    /// </summary>
    internal sealed class CompanionLightRig : IDisposable
    {
        private readonly ManualLogSource? _log;
        private readonly string _tag;

        private GameObject? _rootGo;
        private Light? _pointLight;
        private UniversalAdditionalLightData? _urpLightData;
        private Peak.GloomSafeZone? _gloomZone;
        private Peak.FogSafeZoneManager? _registeredFogMgr;

        private CompanionLightProfile _profile;
        private bool _lit;
        private float _rampFactor; // 点亮时的平滑爬坡系数 (0 -> 1)
        private float _flickerPhase; // 闪烁动画相位累加
        private Item? _configuredPrefab;
        private bool _hasLoggedProfileOnce;

        public bool IsLit => _lit;

        public CompanionLightRig(Transform parent, string tag, ManualLogSource? log)
        {
            _tag = string.IsNullOrWhiteSpace(tag) ? "Local" : tag;
            _log = log;
            // The random start only offsets the sine flicker; curve flicker follows Time.time.
            _flickerPhase = UnityEngine.Random.Range(0f, 100f); // 错落不同的随机闪烁起点，模拟火苗飘动
            Build(parent);
        }

        /// <summary>
        /// 从原版物品预制体中提取光源参数。
        /// </summary>
        public static CompanionLightProfile ResolveProfile(Item? prefab)
        {
            var profile = new CompanionLightProfile
            {
                Color = new Color(1.0f, 0.8f, 0.48f, 1f),
                Intensity = 12f,
                Range = 16f,
                CullingMask = -1,
                RenderingLayerMask = -1,
                FlickerCurve = null,
                FlickerSpeed = 1.6f,
                GloomProtectRadius = 6.5f,
                GloomVisualRadius = 6.5f,
                GloomFalloff = 4.5f,
                IsCandle = false,
                IsFaerie = false,
                IsTorch = false
            };

            // A null prefab gets the default profile unchanged.
            if (prefab == null)
                return profile;

            // An exception part-way keeps the fields set so far and the defaults for the rest.
            try
            {
                string nameLower = (prefab.name ?? string.Empty).ToLowerInvariant();

                // 侦测物品种类
                Lantern? lantern = prefab.GetComponentInChildren<Lantern>(true);
                Action_Torch? torch = prefab.GetComponentInChildren<Action_Torch>(true);
                Candle? candle = prefab.GetComponentInChildren<Candle>(true);
                ItemTorch? itemTorch = prefab.GetComponentInChildren<ItemTorch>(true);

                profile.IsFaerie = ItemInspector.IsFaerieLanternPrefab(prefab);
                // A name containing "torch" also counts, even without a torch component.
                profile.IsTorch = (itemTorch != null) || (torch != null) || nameLower.Contains("torch");
                // Counts as a candle only when there is no Lantern; a GloomSafeZone on the prefab
                // overrides this below.
                profile.IsCandle = (candle != null) && (lantern == null);

                Light? sourceLight = null;
                // Light source priority is the lantern's light, then the torch's light, then any
                // Light in the prefab.
                if (lantern != null)
                {
                    if (lantern.lanternLight != null)
                        sourceLight = lantern.lanternLight;
                }

                if (sourceLight == null && torch != null && torch.torchLight != null)
                    sourceLight = torch.torchLight;

                if (sourceLight == null)
                    sourceLight = prefab.GetComponentInChildren<Light>(true);

                // A near-black source light (max component ≤ 0.05) counts as unset. Faerie and
                // torch items then get their own tint, and others keep the default.
                if (sourceLight != null && sourceLight.color.maxColorComponent > 0.05f)
                {
                    profile.Color = sourceLight.color;
                }
                else
                {
                    if (profile.IsFaerie) profile.Color = new Color(0.6f, 0.95f, 1f, 1f);
                    else if (profile.IsTorch) profile.Color = new Color(1f, 0.66f, 0.3f, 1f);
                }

                float sourceIntensity = 0f;
                // Component intensity fields win over the Light's own intensity. Values ≤ 0.05
                // count as unset, and the default 12 stays.
                if (lantern != null && lantern.lightIntensity > 0.05f)
                    sourceIntensity = lantern.lightIntensity;
                else if (torch != null && torch.lightIntensity > 0.05f)
                    sourceIntensity = torch.lightIntensity;
                else if (sourceLight != null && sourceLight.intensity > 0.05f)
                    sourceIntensity = sourceLight.intensity;

                if (sourceIntensity > 0.05f)
                    profile.Intensity = sourceIntensity;

                // Ranges of 0.5 or less keep the default 16.
                if (sourceLight != null && sourceLight.range > 0.5f)
                    profile.Range = sourceLight.range;

                if (sourceLight != null)
                {
                    // A zero mask would light nothing, so it is not copied.
                    if (sourceLight.cullingMask != 0)
                        profile.CullingMask = sourceLight.cullingMask;

                    try
                    {
                        UniversalAdditionalLightData? urpData = sourceLight.GetComponent<UniversalAdditionalLightData>();
                        if (urpData != null && (int)urpData.renderingLayers != 0)
                        {
                            profile.RenderingLayerMask = (int)urpData.renderingLayers;
                        }
                    }
                    catch { }
                }

                // A curve needs at least two keys to vary. A flicker speed ≤ 0.05 falls back to
                // 1.6.
                if (lantern != null && lantern.lightCurve != null && lantern.lightCurve.length >= 2)
                {
                    profile.FlickerCurve = lantern.lightCurve;
                    profile.FlickerSpeed = lantern.lightSpeed > 0.05f ? lantern.lightSpeed : 1.6f;
                }
                else if (torch != null && torch.lightCurve != null && torch.lightCurve.length >= 2)
                {
                    profile.FlickerCurve = torch.lightCurve;
                    profile.FlickerSpeed = torch.lightSpeed > 0.05f ? torch.lightSpeed : 1.6f;
                }

                Peak.GloomSafeZone? gloom = prefab.GetComponentInChildren<Peak.GloomSafeZone>(true);
                if (gloom != null)
                {
                    profile.GloomProtectRadius = gloom.statusProtectionRadius > 0.1f ? gloom.statusProtectionRadius : profile.GloomProtectRadius;
                    profile.GloomVisualRadius = gloom.visualRadius > 0.1f ? gloom.visualRadius : profile.GloomVisualRadius;
                    // Values at or below these thresholds keep the defaults.
                    profile.GloomFalloff = gloom.falloff > 0.25f ? gloom.falloff : 4.5f;
                    // Overrides the component-based IsCandle set earlier.
                    profile.IsCandle = gloom.isCandle;
                }
            }
            catch { }

            return profile;
        }

        /// <summary>
        /// 调用原版灯笼 / 蜡烛的点亮 / 吹灭音效。
        /// </summary>
        public static void PlayToggleSfx(Item? prefab, bool lit, Vector3 worldPos)
        {
            if (prefab == null) return;
            try
            {
                Lantern? lantern = prefab.GetComponentInChildren<Lantern>(true);
                // Lantern sounds win. A lantern without the clip for this state falls through to a
                // Candle's clip.
                if (lantern != null)
                {
                    var sfxInst = lit ? lantern.lightSFX : lantern.snuffSFX;
                    if (sfxInst != null)
                    {
                        sfxInst.Play(worldPos);
                        return;
                    }
                }

                Candle? candle = prefab.GetComponentInChildren<Candle>(true);
                if (candle != null)
                {
                    var sfxInst = lit ? candle.lightSFX : candle.snuffSFX;
                    if (sfxInst != null)
                    {
                        sfxInst.Play(worldPos);
                    }
                }
            }
            catch { }
        }

        private void Build(Transform parent)
        {
            // With no parent nothing is built, and later calls leave the scene untouched.
            if (parent == null) return;

            _rootGo = new GameObject("CompanionLightRig_" + _tag);
            _rootGo.transform.SetParent(parent, false);
            // Small upward offset above the parent anchor.
            _rootGo.transform.localPosition = new Vector3(0f, 0.06f, 0f);
            _rootGo.transform.localRotation = Quaternion.identity;
            _rootGo.transform.localScale = Vector3.one;

            // Starts disabled at zero intensity; SetState and Tick bring it up.
            _pointLight = _rootGo.AddComponent<Light>();
            _pointLight.type = LightType.Point;
            // ForcePixel marks the light as important, so it is lit per pixel.
            _pointLight.renderMode = LightRenderMode.ForcePixel;
            _pointLight.shadows = LightShadows.None;
            _pointLight.color = new Color(1.0f, 0.8f, 0.48f, 1f);
            _pointLight.range = 16f;
            _pointLight.intensity = 0f;
            _pointLight.cullingMask = -1;
            _pointLight.enabled = false;

            // 添加 URP 附加光照数据，沿用管线默认设置
            try
            {
                _urpLightData = _rootGo.GetComponent<UniversalAdditionalLightData>() ?? _rootGo.AddComponent<UniversalAdditionalLightData>();
                if (_urpLightData != null)
                {
                    _urpLightData.usePipelineSettings = true;
                }
            }
            catch { _urpLightData = null; }

            // 挂载 Gloom Safe Zone (负理智免疫驱散)
            try
            {
                // Starts unlit; SetState turns it on together with the light.
                _gloomZone = _rootGo.AddComponent<Peak.GloomSafeZone>();
                _gloomZone.statusProtectionRadius = 6.5f;
                _gloomZone.visualRadius = 6.5f;
                _gloomZone.falloff = 4.5f;
                _gloomZone.isCandle = false;
                _gloomZone.isLit = false;
            }
            catch { _gloomZone = null; }
        }

        public void SetState(bool lit, Item? prefab)
        {
            // The profile is re-read when the prefab changes, and once more on the first lighting
            // so it is logged once.
            if (prefab != _configuredPrefab || (lit && !_hasLoggedProfileOnce))
            {
                _configuredPrefab = prefab;
                _profile = ResolveProfile(prefab);
                ApplyProfileStaticProperties();

                if (lit)
                {
                    _hasLoggedProfileOnce = true;
                    _log?.LogInfo($"[Visual:Light:{_tag}] 伴侣照明已对齐原版参数：item={(prefab != null ? prefab.name : "Default")}, intensity={_profile.Intensity:F1}, range={_profile.Range:F1}, gloom=({_profile.GloomVisualRadius:F1}m/falloff={_profile.GloomFalloff:F1})");
                }
            }

            if (_lit != lit)
            {
                _lit = lit;
                if (_lit)
                {
                    if (_pointLight != null) _pointLight.enabled = true;
                    EnsureRegisteredWithFogManager();
                    if (_gloomZone != null)
                    {
                        try { _gloomZone.isLit = true; } catch { }
                    }
                }
                else
                {
                    // The ramp resets so the next lighting fades in from zero again.
                    _rampFactor = 0f;
                    if (_pointLight != null)
                    {
                        _pointLight.intensity = 0f;
                        _pointLight.enabled = false;
                    }
                    if (_gloomZone != null)
                    {
                        try { _gloomZone.isLit = false; } catch { }
                    }
                }
            }
            else if (_lit)
            {
                // When already lit, each call re-asserts the light, the fog registration and the
                // zone state.
                if (_pointLight != null && !_pointLight.enabled)
                {
                    _pointLight.enabled = true;
                }
                EnsureRegisteredWithFogManager();
                if (_gloomZone != null)
                {
                    try { _gloomZone.isLit = true; } catch { }
                }
            }
        }

        public void Tick(float dt, Camera? activeCam, bool suppressVisualGlow = false)
        {
            if (!_lit || _pointLight == null) return;

            // dt is clamped to 0.0001–0.1 s so a long frame cannot jump the ramp or the flicker.
            float stepDt = Mathf.Clamp(dt, 0.0001f, 0.1f);
            _flickerPhase += stepDt;

            // 点亮后约 0.36s 爬升到峰值亮度
            _rampFactor = Mathf.MoveTowards(_rampFactor, 1f, stepDt * 2.8f);

            // Does work only when the fog manager instance differs from the recorded one; the zone
            // is then added to the new one.
            EnsureRegisteredWithFogManager();

            // 平滑闪烁 (如果原版有 lightCurve 则按曲线采样)
            float multiplier = EvaluateFlickerMultiplier();
            // For example, intensity 12 at half ramp (0.5) with flicker 1.03 gives 6.18.
            _pointLight.intensity = _profile.Intensity * _rampFactor * multiplier;

            if (!_pointLight.enabled)
                _pointLight.enabled = true;
        }

        private float EvaluateFlickerMultiplier()
        {
            if (_profile.FlickerCurve != null && _profile.FlickerCurve.length >= 2)
            {
                try
                {
                    // Samples at or below 0.05, NaN or infinite fall back to the sine flicker.
                    float sample = _profile.FlickerCurve.Evaluate(Time.time * _profile.FlickerSpeed);
                    if (!float.IsNaN(sample) && !float.IsInfinity(sample) && sample > 0.05f)
                    {
                        return sample;
                    }
                }
                catch { }
            }

            float sin1 = Mathf.Sin(_flickerPhase * 6.7f) * 0.045f;
            float sin2 = Mathf.Sin(_flickerPhase * 15.3f + 1.1f) * 0.025f;
            // Stays within 1 ± 0.07 (0.045 + 0.025).
            return 1f + sin1 + sin2;
        }

        private void ApplyProfileStaticProperties()
        {
            if (_pointLight != null)
            {
                _pointLight.color = _profile.Color;
                _pointLight.range = _profile.Range;
                // A zero mask would light nothing, so it becomes -1 (every layer).
                _pointLight.cullingMask = (_profile.CullingMask != 0) ? _profile.CullingMask : -1;

                // The default -1 is not positive, so it leaves the URP data's own layers in place.
                if (_urpLightData != null && _profile.RenderingLayerMask > 0)
                {
                    try
                    {
                        _urpLightData.renderingLayers = (RenderingLayerMask)(uint)_profile.RenderingLayerMask;
                    }
                    catch { }
                }
            }

            if (_gloomZone != null)
            {
                try
                {
                    _gloomZone.statusProtectionRadius = _profile.GloomProtectRadius;
                    _gloomZone.visualRadius = _profile.GloomVisualRadius;
                    // Falloff is kept at 0.25 or more.
                    _gloomZone.falloff = Mathf.Max(0.25f, _profile.GloomFalloff);
                    _gloomZone.isCandle = _profile.IsCandle;
                }
                catch { }
            }
        }

        private void EnsureRegisteredWithFogManager()
        {
            if (_gloomZone == null) return;

            try
            {
                var fogMgr = Peak.FogSafeZoneManager.instance;
                if (fogMgr != null && fogMgr != _registeredFogMgr)
                {
                    // The Contains check keeps the zone from being listed twice.
                    if (fogMgr.fogSafeZonesArray != null && !fogMgr.fogSafeZonesArray.Contains(_gloomZone))
                    {
                        fogMgr.fogSafeZonesArray.Add(_gloomZone);
                    }
                    _registeredFogMgr = fogMgr;
                }
            }
            catch { }
        }

        private void UnregisterFromFogManager()
        {
            if (_gloomZone == null) return;

            try
            {
                // Removes the zone from both the manager it was added to and the current one, in
                // case the instance changed.
                if (_registeredFogMgr != null && _registeredFogMgr.fogSafeZonesArray != null)
                {
                    _registeredFogMgr.fogSafeZonesArray.Remove(_gloomZone);
                }
                if (Peak.FogSafeZoneManager.instance != null && Peak.FogSafeZoneManager.instance.fogSafeZonesArray != null)
                {
                    Peak.FogSafeZoneManager.instance.fogSafeZonesArray.Remove(_gloomZone);
                }
            }
            catch { }

            _registeredFogMgr = null;
        }

        public void Dispose()
        {
            _lit = false;

            if (_gloomZone != null)
            {
                try { _gloomZone.isLit = false; } catch { }
            }
            // Unregistered before the root is destroyed, so the manager's list no longer holds the
            // zone.
            UnregisterFromFogManager();

            if (_rootGo != null)
            {
                UnityEngine.Object.Destroy(_rootGo);
                _rootGo = null;
            }

            _pointLight = null;
            _urpLightData = null;
            _gloomZone = null;
        }
    }
}

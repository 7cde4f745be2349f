using System;
using UnityEngine;

#nullable enable

namespace PeakCompanion.Visual
{
    /// <summary>
    /// 拥抱/摸头等情感反馈时在本地 UI 上叠加暖/冷屏幕特效。
    ///
    /// 从原生 <see cref="GUIManager.heatSVFX"/>（暖）与 <see cref="GUIManager.sunscreenSVFX"/>（冷）克隆出独立图层，
    /// 移除克隆上的 <see cref="ScreenVFX"/> 组件并使用独立材质实例，_Intensity 由本类单独驱动，
    /// 不影响原版 SVFX；开启光敏模式时强度降低。
    /// </summary>
    public sealed class CompanionHugScreenVfx
    {
        private static readonly int IntensityPropId = Shader.PropertyToID("_Intensity");

        private GUIManager? _boundGui;
        private ClonedLayer? _warmLayer;
        private ClonedLayer? _coolLayer;

        private sealed class ClonedLayer
        {
            public GameObject? Root;
            public Material? MaterialInstance;

            public float CurrentIntensity;

            public void Apply(float targetIntensity, float dt)
            {
                if (Root == null || MaterialInstance == null) return;
                // Rises at 1.55/s and falls at 1.85/s, so 0→1 takes about 0.65 s and 1→0 about
                // 0.54 s.
                float speed = targetIntensity > CurrentIntensity ? 1.55f : 1.85f;
                CurrentIntensity = Mathf.MoveTowards(CurrentIntensity, Mathf.Clamp01(targetIntensity), dt * speed);
                // Below 0.002 the value snaps to zero and the layer is deactivated, so a faded
                // layer draws nothing.
                if (CurrentIntensity <= 0.002f)
                {
                    CurrentIntensity = 0f;
                    MaterialInstance.SetFloat(IntensityPropId, 0f);
                    if (Root.activeSelf) Root.SetActive(false);
                    return;
                }
                if (!Root.activeSelf) Root.SetActive(true);
                MaterialInstance.SetFloat(IntensityPropId, CurrentIntensity);
            }

            public void Dispose()
            {
                if (MaterialInstance != null)
                {
                    UnityEngine.Object.Destroy(MaterialInstance);
                    MaterialInstance = null;
                }
                if (Root != null)
                {
                    UnityEngine.Object.Destroy(Root);
                    Root = null;
                }
                CurrentIntensity = 0f;
            }
        }

        /// <summary>
        /// 克隆原生屏幕特效层：材质实例的 _Intensity 先置为 0，图层保持未激活，
        /// 直到 <see cref="ClonedLayer.Apply"/> 需要显示时才激活。</summary>
        private static ClonedLayer? CloneFromNative(ScreenVFX template, string cloneName)
        {
            if (template == null || template.gameObject == null) return null;
            try
            {
                // Parent the clone under the native FX parent and copy the native local transform.
                Transform? nativeParent = template.transform.parent;
                GameObject clone = UnityEngine.Object.Instantiate(template.gameObject, nativeParent, false);
                clone.name = cloneName;
                clone.transform.localPosition = template.transform.localPosition;
                clone.transform.localRotation = template.transform.localRotation;
                clone.transform.localScale = template.transform.localScale;

                // Strip every ScreenVFX component from the clone so our Update writes never fight the native one.
                ScreenVFX[] vfxes = clone.GetComponentsInChildren<ScreenVFX>(true);
                for (int i = 0; i < vfxes.Length; i++)
                {
                    if (vfxes[i] != null)
                        UnityEngine.Object.DestroyImmediate(vfxes[i]);
                }

                Renderer? renderer = clone.GetComponentInChildren<Renderer>(true);
                // Without a renderer and material there is nothing to drive, so the clone is
                // discarded.
                if (renderer == null || renderer.sharedMaterial == null)
                {
                    UnityEngine.Object.Destroy(clone);
                    return null;
                }

                // A copy of the shared material, so writing _Intensity here never changes the
                // native layer.
                Material materialInstance = new Material(renderer.sharedMaterial);
                materialInstance.name = cloneName + "_Mat";
                materialInstance.SetFloat(IntensityPropId, 0f);
                renderer.sharedMaterial = materialInstance;

                clone.SetActive(false);

                return new ClonedLayer
                {
                    Root = clone,
                    MaterialInstance = materialInstance,
                    CurrentIntensity = 0f
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Tick(float warmTargetIntensity, float coolTargetIntensity, float dt)
        {
            // Zero or negative dt leaves all intensities untouched.
            if (dt <= 0f) return;
            GUIManager? gui = GUIManager.instance;
            if (gui == null)
            {
                if (_boundGui != null) Dispose();
                return;
            }

            // A new GUIManager instance means the old clones belong to the previous UI. They are
            // dropped and recloned under the new one.
            if (_boundGui != gui)
            {
                Dispose();
                _boundGui = gui;
            }

            // This also stays true while the current intensity is above zero, so the layer keeps
            // fading out after its target drops to 0.
            bool warmNeeded = warmTargetIntensity > 0.002f || (_warmLayer != null && _warmLayer.CurrentIntensity > 0.002f);
            bool coolNeeded = coolTargetIntensity > 0.002f || (_coolLayer != null && _coolLayer.CurrentIntensity > 0.002f);
            if (!warmNeeded && !coolNeeded) return;

            // Photosensitive mode scales the target to 35%, so a target of 1 becomes 0.35.
            float photoFactor = gui.photosensitivity ? 0.35f : 1f;

            if (warmNeeded)
            {
                // Cloned lazily on first need. A failed clone leaves the layer null, so later
                // ticks that need it try again.
                if (_warmLayer == null && gui.heatSVFX != null)
                    _warmLayer = CloneFromNative(gui.heatSVFX, "PeakCompanion_HugWarmSVFX");
                _warmLayer?.Apply(warmTargetIntensity * photoFactor, dt);
            }

            if (coolNeeded)
            {
                if (_coolLayer == null && gui.sunscreenSVFX != null)
                    _coolLayer = CloneFromNative(gui.sunscreenSVFX, "PeakCompanion_HugCoolSVFX");
                _coolLayer?.Apply(coolTargetIntensity * photoFactor, dt);
            }
        }

        public void Dispose()
        {
            _warmLayer?.Dispose();
            _warmLayer = null;
            _coolLayer?.Dispose();
            _coolLayer = null;
            _boundGui = null;
        }
    }
}

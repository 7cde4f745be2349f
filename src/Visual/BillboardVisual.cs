using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

#nullable enable

namespace PeakCompanion.Visual
{
    /// <summary>
    /// Billboard 立绘模式：
    /// 从本地 PNG 目录加载悬浮角色立绘，自动始终朝向摄像机（计算 LookRotation），
    /// 绘制为带透明材质的 Quad，附带轻微晃动动画。
    /// 支持 emote 表情立绘名称（例如：neutral, happy, sad, sleeping, etc.）依据本地文件匹配动态切换。
    /// </summary>
    public sealed class BillboardVisual : ICompanionVisual
    {
        private readonly string _assetsDir;
        private readonly ManualLogSource? _log;

        private GameObject? _root;
        private GameObject? _quadGo;
        private Transform? _quadTransform;
        private Material? _material;
        /// <summary>
        /// Keys are file names without extension, matched case-insensitively, so "Happy.png"
        /// answers "happy".
        /// </summary>
        private readonly Dictionary<string, Texture2D> _textures = new(StringComparer.OrdinalIgnoreCase);
        private Texture2D? _currentTexture;
        private float _currentAspect = 1.0f;
        private float _animTime;
        private bool _worldQuadSuppressed;

        private float _baseScale = 0.55f;

        public string ModeId => "billboard";
        public bool IsBuilt => _root != null;

        public Transform? Root => _root != null ? _root.transform : null;

        public UnityEngine.Texture2D? CurrentTexture => _currentTexture;
        public float CurrentAspect => _currentAspect;
        public float WorldBaseHeight => _baseScale;

        public BillboardVisual(string assetsDir, ManualLogSource? log)
        {
            _assetsDir = assetsDir;
            _log = log;
        }

        public bool Build(Transform parent, float scale)
        {
            Dispose();

            // World-space billboard quad is extra-large by design so it's readable without magnification.
            _baseScale = Mathf.Clamp(scale * 1.45f, 0.25f, 2.0f);

            // 扫描并加载目录中全部 PNG 立绘
            LoadAllPngs();
            // PickTexture falls back to any loaded file, so this is null only when no PNG loaded
            // at all.
            Texture2D? neutralTex = PickTexture("neutral");
            if (neutralTex == null)
            {
                _log?.LogInfo($"[Visual:Billboard] 目录 {_assetsDir} 中未找到可用 PNG 立绘，将自动回退到 placeholder。");
                return false;
            }

            // Builtin Quad + shared unlit-transparent material (see ShaderHelper).
            _root = new GameObject("BillboardVisual");
            _root.transform.SetParent(parent, false);
            _root.transform.localPosition = Vector3.zero;
            _root.transform.localRotation = Quaternion.identity;

            GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "SpriteQuad";
            quad.transform.SetParent(_root.transform, false);
            quad.transform.localPosition = Vector3.zero;
            _quadGo = quad;
            _quadTransform = quad.transform;
            if (_worldQuadSuppressed)
                _quadGo.SetActive(false);

            ShaderHelper.StripAllColliders(_root);

            _material = ShaderHelper.CreateTransparentTextureMaterial(neutralTex, _log);

            Renderer r = quad.GetComponent<Renderer>();
            if (r != null)
            {
                r.sharedMaterial = _material;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }

            ApplyTexture(neutralTex);
            _log?.LogInfo($"[Visual:Billboard] 已加载 {_textures.Count} 张本地立绘 PNG（目录：{_assetsDir}）。");
            return true;
        }

        public void SetWorldQuadSuppressed(bool suppressed)
        {
            _worldQuadSuppressed = suppressed;
            // Toggles only when the active state disagrees with the request.
            if (_quadGo != null && _quadGo.activeSelf == suppressed)
                _quadGo.SetActive(!suppressed);
        }

        public void Tick(float deltaTime, Vector3 velocity, Camera? mainCamera)
        {
            if (_root == null || _quadTransform == null) return;

            // Time advances even while the quad is hidden, so the wobble resumes mid-cycle instead
            // of restarting.
            _animTime += deltaTime;

            if (_worldQuadSuppressed)
                return;

            // 绘制朝向计算：面向当前系统主摄影机
            if (mainCamera != null)
            {
                // The vector runs from camera to companion, so LookRotation turns the quad's +Z
                // away from the camera. The built-in Quad shows its face along -Z, so that face
                // points at the viewer.
                Vector3 dirFromCam = _root.transform.position - mainCamera.transform.position;
                // Skips when the camera is within 1 cm of the root (0.0001 = 0.01²), where the
                // direction is undefined.
                if (dirFromCam.sqrMagnitude > 0.0001f)
                {
                    _root.transform.rotation = Quaternion.LookRotation(dirFromCam.normalized, Vector3.up);
                }
            }

            // 萌系平面左右轻微平滑摇晃
            float wobble = Mathf.Sin(_animTime * 2.2f) * 3.0f;
            // Rolls ±3° about the view axis, one full swing every 2π / 2.2 ≈ 2.9 s.
            _quadTransform.localRotation = Quaternion.Euler(0.0f, 0.0f, wobble);
        }

        public void SetExpression(string expression)
        {
            // Before a successful Build there is no material to swap textures on.
            if (_material == null) return;
            Texture2D? tex = PickTexture(expression);
            if (tex != null)
                ApplyTexture(tex);
        }

        public void Dispose()
        {
            // Destroy runs at the end of the frame; the field is cleared now so IsBuilt reads
            // false at once.
            if (_root != null) { UnityEngine.Object.Destroy(_root); _root = null; }
            // The material is a separate object, so destroying the root does not free it.
            if (_material != null) { UnityEngine.Object.Destroy(_material); _material = null; }
            foreach (KeyValuePair<string, Texture2D> kv in _textures)
            {
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
            }
            _textures.Clear();
            _quadGo = null;
            _quadTransform = null;
            _currentTexture = null;
            _worldQuadSuppressed = false;
        }

        // ---- 文件加载与切换逻辑 ----

        private void LoadAllPngs()
        {
            if (string.IsNullOrEmpty(_assetsDir) || !Directory.Exists(_assetsDir)) return;
            try
            {
                string[] files = Directory.GetFiles(_assetsDir, "*.png", SearchOption.TopDirectoryOnly);
                foreach (string path in files)
                {
                    // A per-file try lets one unreadable PNG be logged and skipped without losing
                    // the rest.
                    try
                    {
                        byte[] raw = File.ReadAllBytes(path);
                        // The 2×2 size is a placeholder that LoadImage replaces with the decoded
                        // size. No mipmaps are made.
                        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (tex.LoadImage(raw, false))
                        {
                            tex.wrapMode = TextureWrapMode.Clamp;
                            tex.filterMode = FilterMode.Bilinear;
                            // Keeps full resolution even when quality settings lower the global
                            // mipmap limit.
                            tex.ignoreMipmapLimit = true;
                            tex.anisoLevel = 4;
                            string key = Path.GetFileNameWithoutExtension(path);
                            _textures[key] = tex;
                        }
                        else
                        {
                            UnityEngine.Object.Destroy(tex);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log?.LogWarning($"[Visual:Billboard] 读取立绘失败 {path}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning($"[Visual:Billboard] 扫描立绘目录失败 {_assetsDir}: {ex.Message}");
            }
        }

        private Texture2D? PickTexture(string? expression)
        {
            if (_textures.Count == 0) return null;
            // A null or blank expression becomes empty, which skips the exact match and goes to
            // the fallbacks.
            string key = string.IsNullOrWhiteSpace(expression) ? string.Empty : expression!.Trim();

            // 精确匹配命名（不区分大小写）
            if (!string.IsNullOrEmpty(key) && _textures.TryGetValue(key, out Texture2D tex))
                return tex;

            // 情绪关联映射：如果情绪是 angry/mad 等而没有对应文件，尝试匹配 worried 或 neutral
            if (key.Equals("angry", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("mad", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("annoyed", StringComparison.OrdinalIgnoreCase))
            {
                // angry, mad and annoyed borrow worried only when they have no file of their own.
                if (_textures.TryGetValue("worried", out Texture2D worried)) return worried;
            }

            // 回退：默认 neutral -> default -> 任意首张
            if (_textures.TryGetValue("neutral", out Texture2D neutral)) return neutral;
            if (_textures.TryGetValue("default", out Texture2D def)) return def;
            // As a last resort, returns whichever entry the dictionary enumerates first, not one
            // picked by file name.
            foreach (KeyValuePair<string, Texture2D> kv in _textures)
                return kv.Value;

            return null;
        }

        private void ApplyTexture(Texture2D tex)
        {
            if (_material == null || tex == null || _quadTransform == null) return;
            _currentTexture = tex;

            // 同步贴图参数
            if (_material.HasProperty("_BaseMap"))
                _material.SetTexture("_BaseMap", tex);
            if (_material.HasProperty("_MainTex"))
                _material.SetTexture("_MainTex", tex);

            // 同步图片长宽比到物体平面（使立绘维持原始比例且不变形）
            float aspect = tex.height > 0 ? (float)tex.width / tex.height : 1.0f;
            // Aspect is width over height, clamped to 0.35–2.5. For example, 512×1024 gives 0.5,
            // and 100×1000 is raised from 0.1 to 0.35.
            _currentAspect = Mathf.Clamp(aspect, 0.35f, 2.5f);
            // Height stays at _baseScale and width follows the aspect. With scale 0.4, _baseScale
            // = 0.4 × 1.45 = 0.58, so a 0.5 aspect gives 0.29 × 0.58. Scale 2 would give 2.9,
            // which is clamped to 2.0.
            _quadTransform.localScale = new Vector3(_baseScale * _currentAspect, _baseScale, 1f);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using PeakCompanion.UI;
using UnityEngine;

namespace PeakCompanion.Visual
{
    /// <summary>
    /// GLB (glTF binary) visual slot. Parsing and node import run in a registered
    /// <see cref="IGlbModelImporter"/>; this class owns recolor, idle animation and bone rig.
    /// </summary>
    public sealed class GlbVisualLoader : ICompanionVisual
    {
        /// <summary>Embedded GLB resource name (must match &lt;EmbeddedResource&gt; in .csproj)</summary>
        private const string EmbeddedFishResourceName = "PeakCompanion.default_fish.glb";

        private static IGlbModelImporter _registeredImporter;
        private static byte[] _cachedEmbeddedFishBytes;

        private readonly string _modelsDir;
        private readonly string _fileName;
        private readonly byte[] _embeddedBytes;
        private readonly string _embeddedName;
        private readonly bool _isBuiltInFish;
        private readonly bool _enableSelectiveRecolor;
        private readonly ManualLogSource _log;

        private GameObject _root;
        private Transform _animPivot;
        // Aquatic rig anchors detected from named children at load time
        // (default fish.glb ships parts named like "Wing_L", "Tail Stem").
        private Transform _wingL;
        private Transform _wingR;
        private Transform _tailPivot;
        private Quaternion _wingLBaseRot = Quaternion.identity;
        private Quaternion _wingRBaseRot = Quaternion.identity;

        private bool _hasAppliedColor;
        private float _animTime;
        private float _finPhase;
        private float _tailPhase;

        // Cached blend shape capabilities on the mesh (e.g., default_fish.glb has happy, worried, etc.)
        private readonly List<BlendShapeEntry> _blendShapes = new List<BlendShapeEntry>();
        // Cached pixel buffers for selective shell recolor (preserves dot matrix eyes, cheeks, mouth)
        private readonly List<RecolorTextureEntry> _recolorTextures = new List<RecolorTextureEntry>();
        // Track all generated runtime assets for safe memory cleanup
        private readonly List<UnityEngine.Object> _ownedAssets = new List<UnityEngine.Object>();

        private string _currentExpression = "neutral";
        private Color _currentBaseColor = new Color(0.36f, 0.49f, 0.78f, 1f);

        // Smoothed swim-cycle rate/amp so gait changes ease in over ~0.2s rather than snapping.
        private float _smoothedFinRate = 1.55f;
        private float _smoothedFinAmp = 6.2f;

        public string ModeId => _isBuiltInFish ? "placeholder" : "glb";
        public bool IsBuilt => _root != null;
        public Transform Root => _root != null ? _root.transform : null;
        public string LastError { get; private set; }
        public string LastSummary { get; private set; }

        /// <summary>Indicates if this loader is acting as the normal built-in Peak companion (true vs plugin-loaded custom GLB).</summary>
        public bool IsBuiltInFish => _isBuiltInFish;
        /// <summary>Number of expression blend shapes available on the loaded mesh.</summary>
        public int BlendShapeCount => _blendShapes.Count;

        public static void RegisterImporter(IGlbModelImporter importer) => _registeredImporter = importer;

        /// <summary>
        /// Whether the embedded default fish.glb is available for the built-in visual.
        /// </summary>
        public static bool HasEmbeddedDefaultFish() => TryGetEmbeddedFishBytes() != null;

        /// <summary>
        /// Creates the normal Peak companion visual. It reads build/resources/default_fish.glb embedded
        /// in PeakCompanion.dll, so normal users do not need to copy .glb files into the plugin folder.
        /// </summary>
        public static GlbVisualLoader CreateBuiltInFish(ManualLogSource log)
            => new GlbVisualLoader(TryGetEmbeddedFishBytes(), "DefaultFish", true, true, log);

        /// <summary>
        /// Loads the named .glb file (or any .glb) from the models/ directory.
        /// </summary>
        public GlbVisualLoader(string modelsDir, string fileName, ManualLogSource log)
        {
            _modelsDir = modelsDir;
            // A blank name falls back to companion.glb.
            _fileName = string.IsNullOrWhiteSpace(fileName) ? "companion.glb" : fileName.Trim();
            _isBuiltInFish = false;
            // File-loaded models never get the selective recolor.
            _enableSelectiveRecolor = false;
            _log = log;
        }

        private GlbVisualLoader(byte[] embeddedBytes, string embeddedName, bool isBuiltInFish, bool enableSelectiveRecolor, ManualLogSource log)
        {
            _embeddedBytes = embeddedBytes;
            _embeddedName = embeddedName;
            _isBuiltInFish = isBuiltInFish;
            _enableSelectiveRecolor = enableSelectiveRecolor;
            _log = log;
        }

        /// <summary>
        /// Applies selective shell recolor on the loaded default fish model.
        /// </summary>
        public void SetBaseColor(Color color)
        {
            // The picked alpha is ignored. Recolor keeps each pixel's own alpha.
            color.a = 1f;
            // RGB distance of 0.012 or less counts as unchanged, which skips a full texture
            // rewrite. The first call always applies.
            bool changed = !_hasAppliedColor || ColorDistance(color, _currentBaseColor) > 0.012f;
            // The color is stored even before Build, so Build can apply it to the freshly cached
            // pixels.
            _currentBaseColor = color;
            _hasAppliedColor = true;

            if (_enableSelectiveRecolor && _root != null && changed)
            {
                ApplySelectiveRecolor(color);
            }
        }

        /// <summary>
        /// Updates expression target mesh blend weights ("happy", "worried", etc.).
        /// </summary>
        public void SetExpression(string expression)
        {
            // The mood is normalised to trimmed lowercase, and blank means neutral. Unknown words
            // clear all expression shapes.
            _currentExpression = string.IsNullOrWhiteSpace(expression) ? "neutral" : expression.Trim().ToLowerInvariant();
            ApplyExpressionTargets(_currentExpression);
        }

        public bool Build(Transform parent, float scale)
        {
            // Any previous model and its owned assets are released first, so Build can be called
            // again to replace the model.
            Dispose();
            LastError = null;
            LastSummary = null;

            if (_registeredImporter == null)
            {
                LastError = Loc.T("运行时 GLB 解析器未注册，已回退。", "Runtime GLB importer not registered; fell back.");
                _log?.LogInfo("[Visual:GLB] " + LastError);
                return false;
            }

            string filePath = null;
            if (_embeddedBytes == null)
            {
                filePath = ResolveGlbPath();
                if (string.IsNullOrEmpty(filePath))
                {
                    LastError = Loc.F("未在 models/ 目录找到 {0}（或任意 .glb 文件），已回退至内置默认 3D 外观。", "Could not find {0} (or any .glb) in models/, falling back to built-in default 3D look.", _fileName);
                    _log?.LogInfo("[Visual:GLB] " + LastError);
                    return false;
                }
            }

            _root = new GameObject(_isBuiltInFish ? "DefaultFishVisual" : "GlbVisual");
            _root.transform.SetParent(parent, false);
            _root.transform.localPosition = Vector3.zero;
            _root.transform.localRotation = Quaternion.identity;
            // Scale is clamped to [0.1, 2].
            _root.transform.localScale = Vector3.one * Mathf.Clamp(scale, 0.1f, 2f);

            // Tick overwrites this pivot's scale and rotation every frame. Keeping it below the
            // root leaves the root's placement and scale untouched.
            var pivotGo = new GameObject("AnimPivot");
            pivotGo.transform.SetParent(_root.transform, false);
            pivotGo.transform.localPosition = Vector3.zero;
            pivotGo.transform.localRotation = Quaternion.identity;
            pivotGo.transform.localScale = Vector3.one;
            _animPivot = pivotGo.transform;

            try
            {
                GameObject glbRoot;
                var loaded = _embeddedBytes != null
                    ? _registeredImporter.TryLoadGlbBytes(_embeddedBytes, _embeddedName, _animPivot, out glbRoot, out string importNote)
                    : _registeredImporter.TryLoadGlb(filePath, _animPivot, out glbRoot, out importNote);

                if (loaded && glbRoot != null)
                {
                    // Safety strip: remove any colliders imported with the model
                    ShaderHelper.StripAllColliders(_root);

                    // Collect the rig anchors and owned assets from the loaded tree.
                    CollectOwnedAssetsAndRig(glbRoot.transform);

                    LastSummary = _isBuiltInFish
                        ? Loc.F("内置默认 3D 模型 · {0}", "Built-in Default 3D · {0}", importNote)
                        : !string.IsNullOrWhiteSpace(importNote)
                            ? Path.GetFileName(filePath) + " · " + importNote
                            : Path.GetFileName(filePath);

                    // If SetBaseColor was called before Build (typical CreateBuiltInFish
                    // flow), run selective recolor on the freshly cached pristine pixels
                    // now instead of waiting for the next SetBaseColor.
                    if (_hasAppliedColor && _enableSelectiveRecolor)
                    {
                        ApplySelectiveRecolor(_currentBaseColor);
                    }
                    // SkinnedMeshRenderer sharedMesh's BlendShapes (from glb) are now captured;
                    // apply any pending mood/expression target.
                    ApplyExpressionTargets(_currentExpression);

                    _log?.LogInfo(_isBuiltInFish
                        ? $"[Visual:Fish] 已加载内置默认小鱼：{importNote}（表情形态键={_blendShapes.Count}，可换色贴图={_recolorTextures.Count}）"
                        : "[Visual:GLB] 成功加载模型：" + filePath + " | " + LastSummary);
                    return true;
                }

                LastError = importNote ?? Loc.T("解析 .glb 失败", "Failed to parse .glb");
                _log?.LogWarning("[Visual:GLB] 加载模型失败: " + LastError + "，自动回退。");
            }
            catch (Exception ex)
            {
                LastError = Loc.F("解析 .glb 异常：{0}", "GLB parse error: {0}", ex.Message);
                _log?.LogWarning("[Visual:GLB] 加载模型异常: " + ex.Message + "，自动回退。");
            }

            // Also reached after an exception, so a half-built root and any assets already
            // collected are destroyed.
            Dispose();
            return false;
        }

        /// <summary>
        /// Mine the imported tree for (a) rig anchors — the aquatic fish asset
        /// ships named wing/tail parts — and (b) the owned meshes, materials and
        /// textures, caching pristine pixels of the shell textures that
        /// ApplySelectiveRecolor rewrites on each color change.
        /// </summary>
        private void CollectOwnedAssetsAndRig(Transform loadedRoot)
        {
            var seenAssets = new HashSet<UnityEngine.Object>();
            var seenTextures = new HashSet<Texture2D>();
            var tailJointCandidates = new List<Transform>();

            foreach (var tr in loadedRoot.GetComponentsInChildren<Transform>(true))
            {
                if (tr == null) continue;
                string n = tr.name;
                if (string.Equals(n, "Wing_L", StringComparison.OrdinalIgnoreCase))
                {
                    _wingL = tr; _wingLBaseRot = tr.localRotation;
                }
                else if (string.Equals(n, "Wing_R", StringComparison.OrdinalIgnoreCase))
                {
                    _wingR = tr; _wingRBaseRot = tr.localRotation;
                }
                else if (string.Equals(n, "Tail Stem", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(n, "Tail Fluke L", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(n, "Tail Fluke R", StringComparison.OrdinalIgnoreCase))
                {
                    // All three tail joints swing together under one pivot.
                    tailJointCandidates.Add(tr);
                }
            }

            // A single pivot shared by the tail joints drives the tail sway.
            if (tailJointCandidates.Count > 0 && tailJointCandidates[0].parent != null)
            {
                var parent = tailJointCandidates[0].parent;
                var tp = new GameObject("TailPivot");
                tp.transform.SetParent(parent, false);
                // Shifted behind and below the parent's origin.
                tp.transform.localPosition = new Vector3(0f, -0.18f, -0.22f);
                tp.transform.localRotation = Quaternion.identity;
                tp.transform.localScale = Vector3.one;
                for (int i = 0; i < tailJointCandidates.Count; i++)
                {
                    if (tailJointCandidates[i].parent == parent)
                    {
                        // SetParent keeps the world pose, so the joints don't jump. They then
                        // rotate about the pivot's point rather than their own origins.
                        tailJointCandidates[i].SetParent(tp.transform, true);
                    }
                }
                _tailPivot = tp.transform;
            }

            foreach (var mf in loadedRoot.GetComponentsInChildren<MeshFilter>(true))
            {
                // One set dedupes meshes, materials and textures alike, so a shared asset is
                // destroyed only once in Dispose.
                if (mf != null && mf.sharedMesh != null && seenAssets.Add(mf.sharedMesh))
                    _ownedAssets.Add(mf.sharedMesh);
            }

            foreach (var rend in loadedRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (rend == null) continue;

                // ===============================
                // BlendShapes (e.g. "happy", "worried", "thinking", "surprised")
                // ===============================
                if (rend is SkinnedMeshRenderer skinned && skinned.sharedMesh != null)
                {
                    Mesh mesh = skinned.sharedMesh;
                    if (seenAssets.Add(mesh)) _ownedAssets.Add(mesh);

                    int bsCount = mesh.blendShapeCount;
                    for (int i = 0; i < bsCount; i++)
                    {
                        string shapeName = mesh.GetBlendShapeName(i);
                        // Unnamed shapes can't be matched to an expression, so they are not
                        // tracked.
                        if (string.IsNullOrWhiteSpace(shapeName)) continue;

                        _blendShapes.Add(new BlendShapeEntry
                        {
                            Renderer = skinned,
                            Index = i,
                            NameLower = shapeName.Trim().ToLowerInvariant(),
                            CurrentWeight = 0f,
                            TargetWeight = 0f
                        });
                    }
                }

                Material mat = rend.sharedMaterial;
                if (mat == null) continue;
                if (seenAssets.Add(mat)) _ownedAssets.Add(mat);

                Texture2D tex = null;
                // The URP-style _BaseMap is tried first, then _MainTex. A material with neither,
                // or with a non-2D texture, is still owned but never recolored.
                if (mat.HasProperty("_BaseMap")) tex = mat.GetTexture("_BaseMap") as Texture2D;
                if (tex == null && mat.HasProperty("_MainTex")) tex = mat.GetTexture("_MainTex") as Texture2D;

                if (tex == null) continue;

                if (seenAssets.Add(tex)) _ownedAssets.Add(tex);

                // The face check goes by material and texture names only, so a whole texture is
                // excluded or included. The hue mask then decides per pixel.
                if (!_enableSelectiveRecolor || IsFaceOrNonRecolorMaterial(mat.name, tex.name))
                    continue;

                // A texture shared by several shell materials is cached once, so it is not
                // recolored twice per change.
                if (!seenTextures.Add(tex)) continue;

                // ===============================
                // Cache pixels for selective recolor (shell recolor coloring logic ApplySelectiveRecolor)
                // ===============================
                try
                {
                    // Throws when the texture isn't CPU-readable. That texture is logged and left
                    // at its imported colors.
                    Color32[] pixels = tex.GetPixels32();
                    if (pixels == null || pixels.Length <= 0) continue;

                    _recolorTextures.Add(new RecolorTextureEntry
                    {
                        Texture = tex,
                        OriginalPixels = pixels,
                        WorkBuffer = new Color32[pixels.Length]
                    });
                }
                catch (Exception ex)
                {
                    _log?.LogWarning($"[Visual:Fish] 贴图 {tex.name} 不可读，跳过换色缓存: {ex.Message}");
                }
            }
        }

        private void ApplyExpressionTargets(string expr)
        {
            if (_blendShapes.Count == 0) return;
            string targetShapeName = MapExpressionToShapeName(expr);

            for (int i = 0; i < _blendShapes.Count; i++)
            {
                var entry = _blendShapes[i];
                // Exactly one matching shape goes to 100 and all others to 0. An unmapped mood
                // gives all zeros, which is neutral. Tick eases the weights rather than setting
                // them here.
                entry.TargetWeight = (!string.IsNullOrEmpty(targetShapeName) && entry.NameLower == targetShapeName) ? 100f : 0f;
            }
        }

        /// <summary>
        /// Maps companion mood to the expression blendshape of the imported default shell model.
        /// </summary>
        private string MapExpressionToShapeName(string expr)
        {
            switch (expr)
            {
                case "happy": return HasShape("happy") ? "happy" : null;
                case "cheer":
                // Moods fall back to a nearby shape when the preferred one is missing: excited to
                // happy, angry to worried.
                case "excited": return HasShape("excited") ? "excited" : (HasShape("happy") ? "happy" : null);
                case "worried":
                case "nervous":
                case "warn": return HasShape("worried") ? "worried" : null;
                case "surprised": return HasShape("surprised") ? "surprised" : null;
                case "scout":
                case "thinking": return HasShape("thinking") ? "thinking" : null;
                case "angry":
                case "annoyed":
                case "mad": return HasShape("angry") ? "angry" : (HasShape("worried") ? "worried" : null);
                default: return null;
            }
        }

        private bool HasShape(string nameLower)
        {
            for (int i = 0; i < _blendShapes.Count; i++)
            {
                if (_blendShapes[i].NameLower == nameLower) return true;
            }
            return false;
        }

        /// <summary>
        /// Shell-only recolor: tints skin/shell surfaces with the user's
        /// shell color (detected in HSV — brightness-independent, so shading
        /// detail survives any base color) while faces, dot matrix eyes and
        /// mouth are copied through untouched.
        /// </summary>
        private void ApplySelectiveRecolor(Color targetColor)
        {
            if (_recolorTextures.Count == 0) return;

            Color.RGBToHSV(targetColor, out float th, out float ts, out float tv);
            // Brightness of the pick relative to the default shell value scales
            // the recolored shades, so picks of similar hue still differ by lightness.
            float brightFactor = Mathf.Clamp(tv / 0.78f, 0.52f, 1.22f);
            float valueScale = 1f + (brightFactor - 1f) * 0.78f;

            for (int i = 0; i < _recolorTextures.Count; i++)
            {
                var entry = _recolorTextures[i];
                if (entry.Texture == null || entry.OriginalPixels == null) continue;

                // Every recolor starts from the pristine pixels, never from the last result, so
                // repeated color changes don't compound. WorkBuffer is reused so a color change
                // allocates nothing.
                Color32[] src = entry.OriginalPixels;
                Color32[] dst = entry.WorkBuffer;

                for (int p = 0; p < src.Length; p++)
                {
                    Color32 c = src[p];
                    // Fully transparent and pure black pixels are copied as they are. Black has no
                    // hue to test.
                    if (c.a == 0 || (c.r == 0 && c.g == 0 && c.b == 0))
                    {
                        dst[p] = c;
                        continue;
                    }

                    float r = c.r * (1f / 255f);
                    float g = c.g * (1f / 255f);
                    float b = c.b * (1f / 255f);
                    RgbToHsvFast(r, g, b, out float sh, out float ss, out float sv);

                    // Shell hue region [0.50, 0.65) with decent saturation;
                    // everything outside this window is kept as-is.
                    float hueWin = SmoothStep(0.50f, 0.56f, sh)
                        * (1f - SmoothStep(0.645f, 0.685f, sh));
                    float satWin = SmoothStep(0.21f, 0.34f, ss);
                    float mask = hueWin * satWin;
                    if (mask <= 0.001f)
                    {
                        dst[p] = c;
                        continue;
                    }

                    // Source shades keep their offset from the shell's center hue,
                    // rotated onto the picked hue; saturation and value follow the pick.
                    float spread = sh - 0.618f;
                    float newHue = (th + spread * 0.35f + 1f) % 1f;
                    // Saturation is scaled relative to 0.52. A source pixel at 0.26 gets half the
                    // picked saturation.
                    float newSat = Mathf.Clamp01(ts * (ss / 0.52f));
                    float newVal = Mathf.Clamp01(sv * valueScale);

                    HsvToRgbFast(newHue, newSat, newVal, out float tR, out float tG, out float tB);

                    // A partial mask blends between the original and the tinted color, so the
                    // window edges fade instead of leaving hard seams.
                    float outR = r + (tR - r) * mask;
                    float outG = g + (tG - g) * mask;
                    float outB = b + (tB - b) * mask;

                    // Prevent clipping by properly bounding before converting to Color32
                    dst[p] = new Color32(
                        (byte)Mathf.Clamp(Mathf.RoundToInt(outR * 255f), 0, 255),
                        (byte)Mathf.Clamp(Mathf.RoundToInt(outG * 255f), 0, 255),
                        (byte)Mathf.Clamp(Mathf.RoundToInt(outB * 255f), 0, 255),
                        c.a
                    );
                }

                entry.Texture.SetPixels32(dst);
                // Mipmaps are rebuilt. The texture stays readable because the next recolor writes
                // into it again with SetPixels32.
                entry.Texture.Apply(true, false);
            }
        }

        private static bool IsFaceOrNonRecolorMaterial(string matName, string texName)
        {
            string s = (matName + " " + texName).ToLowerInvariant();
            return s.Contains("face") || s.Contains("eye") || s.Contains("cheek") || s.Contains("mouth");
        }

        // ---------- color helpers ----------

        private static void RgbToHsvFast(float r, float g, float b, out float h, out float s, out float v)
        {
            float max = r > g ? (r > b ? r : b) : (g > b ? g : b);
            float min = r < g ? (r < b ? r : b) : (g < b ? g : b);
            float delta = max - min;

            v = max;
            s = max > 1e-5f ? (delta / max) : 0f;

            // Greys get hue 0 and saturation 0. The saturation window then excludes them.
            if (delta < 1e-5f)
            {
                h = 0f;
            }
            else
            {
                if (max == r)
                    h = ((g - b) / delta) % 6f;
                else if (max == g)
                    h = ((b - r) / delta) + 2f;
                else
                    h = ((r - g) / delta) + 4f;

                h *= (1f / 6f);
                // The % 6 on a negative value stays negative, so one full turn is added after
                // scaling to keep h in [0, 1).
                if (h < 0f) h += 1f;
            }
        }

        private static void HsvToRgbFast(float h, float s, float v, out float r, out float g, out float b)
        {
            // Hue is wrapped into [0, 1) even when negative, so hh is in [0, 6). The default case
            // covers sector 5.
            float hh = (h % 1f + 1f) % 1f * 6f;
            float c = v * s;
            float x = c * (1f - Mathf.Abs(hh % 2f - 1f));
            float m = v - c;

            float r1, g1, b1;
            switch ((int)hh)
            {
                case 0: r1 = c; g1 = x; b1 = 0f; break;
                case 1: r1 = x; g1 = c; b1 = 0f; break;
                case 2: r1 = 0f; g1 = c; b1 = x; break;
                case 3: r1 = 0f; g1 = x; b1 = c; break;
                case 4: r1 = x; g1 = 0f; b1 = c; break;
                default: r1 = c; g1 = 0f; b1 = x; break;
            }

            r = Mathf.Clamp01(r1 + m);
            g = Mathf.Clamp01(g1 + m);
            b = Mathf.Clamp01(b1 + m);
        }

        private static float SmoothStep(float e0, float e1, float x)
        {
            // Needs e0 < e1. Equal edges divide by zero.
            float t = Mathf.Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }

        private static float ColorDistance(Color a, Color b)
        {
            float dr = a.r - b.r;
            float dg = a.g - b.g;
            float db = a.b - b.b;
            return Mathf.Sqrt(dr * dr + dg * dg + db * db);
        }

        private static byte[] TryGetEmbeddedFishBytes()
        {
            // Only a found resource is cached. A missing one is looked up again on every call, and
            // any error yields null.
            if (_cachedEmbeddedFishBytes != null) return _cachedEmbeddedFishBytes;
            try
            {
                var asm = typeof(GlbVisualLoader).Assembly;
                using (var s = asm.GetManifestResourceStream(EmbeddedFishResourceName))
                {
                    if (s == null) return null;
                    using (var ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        _cachedEmbeddedFishBytes = ms.ToArray();
                        return _cachedEmbeddedFishBytes;
                    }
                }
            }
            catch { return null; }
        }

        public void Tick(float deltaTime, Vector3 velocity, Camera mainCamera)
        {
            if (_root == null || _animPivot == null) return;

            // Delta is clamped to [0.0001, 0.1], so a hitch frame can't jump the phases or
            // overshoot the easing.
            float dt = Mathf.Clamp(deltaTime, 0.0001f, 0.1f);
            _animTime += dt;

            // ---------------------------------------------------------
            // 表情 BlendShape 平滑补间（lerp 当前权重到目标权重）
            // No allocation, no blocking, only active renderers
            // ---------------------------------------------------------
            for (int i = 0; i < _blendShapes.Count; i++)
            {
                var entry = _blendShapes[i];
                if (entry.Renderer == null) continue;

                // Weights within 0.05 of target are skipped, avoiding a renderer write every
                // frame. The lerp step is dt * 11, about 0.18 at 60 fps, and snaps once within 0.1
                // so it doesn't crawl forever.
                if (Mathf.Abs(entry.CurrentWeight - entry.TargetWeight) > 0.05f)
                {
                    entry.CurrentWeight = Mathf.Lerp(entry.CurrentWeight, entry.TargetWeight, Mathf.Clamp01(dt * 11f));
                    if (Mathf.Abs(entry.CurrentWeight - entry.TargetWeight) <= 0.1f)
                    {
                        entry.CurrentWeight = entry.TargetWeight;
                    }
                    entry.Renderer.SetBlendShapeWeight(entry.Index, entry.CurrentWeight);
                }
            }

            float speed = velocity.magnitude;
            bool excited = _currentExpression == "excited" || _currentExpression == "cheer";
            bool angry = _currentExpression == "angry" || _currentExpression == "mad" || _currentExpression == "annoyed";
            bool happy = _currentExpression == "happy";

            // Relaxed base gait; excited is livelier, happy a little quicker,
            // speed adds to rate and amplitude.
            // angry gets a moderately quicker, tighter thrash without becoming a blur.
            float targetFinRate = excited ? 4.85f : (angry ? 3.70f : (happy ? 2.25f + Mathf.Clamp(speed * 0.14f, 0f, 0.55f) : (1.55f + Mathf.Clamp(speed * 0.15f, 0f, 0.7f))));
            float targetFinAmp = excited ? 15.0f : (angry ? 12.5f : (happy ? 8.5f + Mathf.Clamp(speed * 0.45f, 0f, 2.5f) : (6.2f + Mathf.Clamp(speed * 0.45f, 0f, 2.8f))));
            // An exponential blend is frame-rate independent. With rate 4.2, about 63% of the gap
            // closes in 0.24 s.
            float rateBlend = 1f - Mathf.Exp(-4.2f * dt);
            float ampBlend = 1f - Mathf.Exp(-5f * dt);
            _smoothedFinRate = Mathf.Lerp(_smoothedFinRate, targetFinRate, rateBlend);
            _smoothedFinAmp = Mathf.Lerp(_smoothedFinAmp, targetFinAmp, ampBlend);
            // Wrapping at 2π keeps the phase small so float precision doesn't degrade over a long
            // session.
            _finPhase = (_finPhase + dt * _smoothedFinRate) % (Mathf.PI * 2f);
            // The tail runs at 82% of the fin rate, and its 0.7 rad offset below keeps it out of
            // step with the fins.
            _tailPhase = (_tailPhase + dt * (_smoothedFinRate * 0.82f)) % (Mathf.PI * 2f);

            // ---------------------------
            // 呼吸缩放 + 表情头部倾斜 直接写到 AnimPivot
            // ---------------------------
            // Breath squash/stretch; angry breathes faster and deeper and swells slightly.
            float breath = Mathf.Sin(_animTime * (angry ? 4.4f : 2f)) * (angry ? 0.032f : 0.022f);
            float finExtraMul = angry ? 1.045f : 1f;
            // Width and depth shrink by 35% of the height stretch, so the body squashes rather
            // than just growing. Angry adds a flat 4.5% swell.
            _animPivot.localScale = new Vector3((1f - breath * 0.35f) * finExtraMul, (1f + breath) * finExtraMul, (1f - breath * 0.35f) * finExtraMul);

            // Velocity-based body pitch and roll plus a slow head sway.
            Vector3 localVel = _root.transform.parent != null
                ? _root.transform.parent.InverseTransformDirection(velocity)
                : velocity;
            // 4° per unit of forward speed, capped at ±15°, so speed 2 gives 8°. Angry adds a
            // constant 5.5° lean.
            float pitchFlick = Mathf.Clamp(localVel.z * 4f, -15f, 15f) + (angry ? 5.5f : 0f);
            // This value goes into the Z angle of the Euler below. Angry adds a 3.2° jitter at 20
            // rad/s.
            float rollFlick = Mathf.Clamp(-localVel.x * 5f, -18f, 18f) + (angry ? Mathf.Sin(_animTime * 20f) * 3.2f : 0f);
            float navSway = Mathf.Sin(_animTime * 1.45f) * 2.4f;

            Quaternion targetArc = Quaternion.Euler(pitchFlick, navSway, rollFlick);
            _animPivot.localRotation = Quaternion.Slerp(_animPivot.localRotation, targetArc, 1f - Mathf.Exp(-7.5f * dt));

            // Wing pivots swing with the fin phase; the tail pivot waggles
            // with the tail phase.
            float finSwing = Mathf.Sin(_finPhase) * _smoothedFinAmp;
            if (_wingL != null)
                _wingL.localRotation = _wingLBaseRot * Quaternion.Euler(0f, finSwing * 0.22f, finSwing);
            if (_wingR != null)
                _wingR.localRotation = _wingRBaseRot * Quaternion.Euler(0f, -finSwing * 0.22f, -finSwing);
            if (_tailPivot != null)
            {
                float tailAmp = excited ? 13f : (angry ? 10.5f : 5.8f + Mathf.Clamp(speed * 0.55f, 0f, 4f));
                float tailSwing = Mathf.Sin(_tailPhase + 0.7f) * tailAmp;
                _tailPivot.localRotation = Quaternion.Euler(0f, tailSwing, 0f);
            }
        }

        public void Dispose()
        {
            _blendShapes.Clear();
            _recolorTextures.Clear();
            _wingL = null;
            _wingR = null;
            _tailPivot = null;

            // Caches are cleared before destruction so nothing keeps using the destroyed objects.
            _animPivot = null;
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
                _root = null;
            }
            // Imported meshes/materials/textures are UnityEngine.Objects OUTSIDE
            // the root hierarchy; without explicit destruction every Build leaks
            // a full copy.
            for (int i = 0; i < _ownedAssets.Count; i++)
            {
                if (_ownedAssets[i] != null) UnityEngine.Object.Destroy(_ownedAssets[i]);
            }
            _ownedAssets.Clear();
        }

        private string ResolveGlbPath()
        {
            if (string.IsNullOrEmpty(_modelsDir) || !Directory.Exists(_modelsDir)) return null;
            var exact = Path.Combine(_modelsDir, _fileName);
            // The exact name wins. Otherwise the first .glb from GetFiles is used, and that order
            // isn't guaranteed, so with several files the choice can vary.
            if (File.Exists(exact)) return exact;
            try
            {
                var glbs = Directory.GetFiles(_modelsDir, "*.glb", SearchOption.TopDirectoryOnly);
                return glbs.Length > 0 ? glbs[0] : null;
            }
            catch { return null; }
        }

        private sealed class BlendShapeEntry
        {
            public SkinnedMeshRenderer Renderer;
            public int Index;
            public string NameLower;
            public float CurrentWeight;
            public float TargetWeight;
        }

        private sealed class RecolorTextureEntry
        {
            public Texture2D Texture;
            public Color32[] OriginalPixels;
            public Color32[] WorkBuffer;
        }
    }
}

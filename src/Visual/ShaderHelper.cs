/*
 * Builds and adjusts Unity materials and renderers so a companion's visual model renders like the
 * game's own characters under URP. CreateOpaqueMaterial and CreateTransparentTextureMaterial each
 * pick the first available shader from an ordered candidate list. TryAlignVisualWithPeakPlayer
 * copies the layer, rendering-layer mask and probe settings from a reference player's main
 * renderer, then converts the visual's opaque materials to a native template that
 * ResolvePeakNativeTemplate finds and AdoptPeakShaderOnMaterial applies. The resolved template and
 * a two-second retry timer live in static fields shared by all calls. Transparent and sprite
 * renderers are found by render queue or shader name and kept out of shadows, both during
 * alignment and in SetCompanionShadowCasting.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakCompanion.Visual
{
    /// <summary>
    /// Holds no state apart from the three template-search fields at the end of the class.
    /// </summary>
    internal static class ShaderHelper
    {
        // 不透明优先用 URP 着色器：PEAK 使用的是 URP，只有 URP 着色器才能正确渲染于《PEAK》场景中
        private static readonly string[] LitShaderCandidates =
        {
            "Universal Render Pipeline/Lit",
            "Universal Render Pipeline/Simple Lit",
            "Universal Render Pipeline/Unlit",
            "Sprites/Default",
            "UI/Default"
        };

        // Billboard 需要透明度，必须用支持 alpha 的着色器
        private static readonly string[] TransparentShaderCandidates =
        {
            "Sprites/Default",
            "Universal Render Pipeline/Unlit",
            "UI/Default"
        };

        /// <summary>
        /// Builds a new opaque material from the first lit candidate shader found and tints it with
        /// color. Emission is switched on only when a colour is passed and the chosen shader
        /// exposes _EmissionColor, so fallbacks such as Sprites/Default get no glow and raise no
        /// error.
        /// </summary>
        public static Material CreateOpaqueMaterial(Color color, Color? emissionColor, ManualLogSource log)
        {
            Shader shader = FindFirstShader(LitShaderCandidates);
            // FindFirstShader returns null only when none of the five candidate names resolve; the
            // error shader then still lets a material be constructed.
            if (shader == null)
            {
                log?.LogWarning("[Visual] 未找到 URP/Sprites 着色器，尝试回退内置默认材质。");
                shader = Shader.Find("Hidden/InternalErrorShader");
            }

            Material mat = new Material(shader);
            ApplyColor(mat, color);
            if (emissionColor.HasValue && mat.HasProperty("_EmissionColor"))
            {
                mat.EnableKeyword("_EMISSION");
                mat.SetColor("_EmissionColor", emissionColor.Value);
            }
            // Each surface property is written only when the shader declares it, so the same code
            // serves Lit, Simple Lit, Unlit and non-URP fallbacks. A smoothness of 0.08 leaves a
            // nearly matte surface.
            if (mat.HasProperty("_Metallic"))
            {
                mat.SetFloat("_Metallic", 0f);
            }
            if (mat.HasProperty("_Smoothness"))
            {
                mat.SetFloat("_Smoothness", 0.08f);
            }
            if (mat.HasProperty("_SpecularHighlights"))
            {
                mat.SetFloat("_SpecularHighlights", 0f);
            }
            if (mat.HasProperty("_EnvironmentReflections"))
            {
                mat.SetFloat("_EnvironmentReflections", 0f);
            }
            // 通过 shader keyword 再保险一次（URP Graph 使用 multi_compile / variants 时生效）
            mat.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
            mat.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
            return mat;
        }

        /// <summary>
        /// 将可见壳对齐到《PEAK》的原生角色渲染（与参考玩家同一 Layer、渲染层掩码与探针设置）。
        /// <para>若能找到原生 Peak 着色器模板材质，则把其着色器与属性复制到可见壳的不透明材质上；
        /// 否则仅关闭这些材质的高光与环境反射。</para>
        /// </summary>
        public static bool TryAlignVisualWithPeakPlayer(Transform visualRoot, Character referencePlayer, bool allowCastShadows, ManualLogSource log)
        {
            // Returns false with nothing changed when either argument is null. Otherwise the
            // result reports only whether a native template was resolved, not how many materials
            // were converted.
            if (visualRoot == null || referencePlayer == null)
            {
                return false;
            }

            // These defaults (the player object's layer and blended probes) stay in effect
            // whenever the main renderer cannot be read. refHasRenderMask records whether the
            // renderer-derived values are real.
            int companionLayer = referencePlayer.gameObject.layer;
            uint refRenderMask = 0U;
            bool refHasRenderMask = false;
            LightProbeUsage refLightProbes = LightProbeUsage.BlendProbes;
            ReflectionProbeUsage refReflectionProbes = ReflectionProbeUsage.BlendProbes;
            // Any exception while reading the reference renderer leaves the defaults above in
            // place.
            try
            {
                if (referencePlayer.refs != null && referencePlayer.refs.mainRenderer != null)
                {
                    SkinnedMeshRenderer referenceMain = referencePlayer.refs.mainRenderer;
                    companionLayer = referenceMain.gameObject.layer;
                    refRenderMask = referenceMain.renderingLayerMask;
                    refLightProbes = referenceMain.lightProbeUsage;
                    refReflectionProbes = referenceMain.reflectionProbeUsage;
                    refHasRenderMask = true;
                }
            }
            catch
            {
                // ignore and use defaults
            }

            // The layer is copied only when there is no main camera or the main camera draws that
            // layer, so the visual is never moved onto a layer the main camera culls. For example,
            // layer 9 needs bit 1<<9 = 512 set in cullingMask.
            Camera cam = Camera.main;
            if (cam == null || (cam.cullingMask & (1 << companionLayer)) != 0)
            {
                ApplyLayerRecursive(visualRoot, companionLayer);
            }

            // The template is resolved once per call, before the loop, so every material below is
            // converted with the same one.
            Material peakNativeTemplate = ResolvePeakNativeTemplate(referencePlayer);

            // Passing true includes inactive children, so hidden parts of the visual are aligned
            // too.
            Renderer[] renderers = visualRoot.GetComponentsInChildren<Renderer>(true);
            int adoptedCount = 0;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                // Particle, trail and line renderers are left untouched.
                if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
                {
                    continue;
                }

                // Transparent or sprite renderers keep their materials and never cast or receive
                // shadows.
                if (IsTransparentOrSpriteRenderer(r))
                {
                    r.receiveShadows = false;
                    r.shadowCastingMode = ShadowCastingMode.Off;
                    continue;
                }

                r.receiveShadows = true;
                r.shadowCastingMode = allowCastShadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
                if (refHasRenderMask)
                {
                    try
                    {
                        // A zero mask from the reference is skipped, so the renderer keeps its own
                        // mask rather than taking an empty one.
                        if (refRenderMask != 0U)
                        {
                            r.renderingLayerMask = refRenderMask;
                        }
                        r.lightProbeUsage = refLightProbes;
                        r.reflectionProbeUsage = refReflectionProbes;
                    }
                    catch
                    {
                        // ignore
                    }
                }

                // sharedMaterials are edited in place, so any other renderer that uses one of
                // these same material assets shows the same changes.
                Material[] matsOnRenderer = r.sharedMaterials;
                if (matsOnRenderer == null)
                {
                    continue;
                }
                for (int j = 0; j < matsOnRenderer.Length; j++)
                {
                    Material mOld = matsOnRenderer[j];
                    // Materials in the transparent queue (3000 and above) or on Sprites/Default
                    // are skipped one by one, even on a renderer that otherwise counts as opaque.
                    if (mOld == null || mOld.renderQueue >= 3000)
                    {
                        continue;
                    }
                    if (mOld.shader != null
                        && mOld.shader.name.IndexOf("Sprites/Default", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }

                    // Conversion happens only when a template exists and the material uses a
                    // different shader. A material already on the template shader falls through to
                    // the lighter treatment below.
                    if (peakNativeTemplate != null && peakNativeTemplate.shader != null
                        && mOld.shader != peakNativeTemplate.shader)
                    {
                        AdoptPeakShaderOnMaterial(mOld, peakNativeTemplate);
                        adoptedCount++;
                        continue;
                    }

                    // 没有原生模板，或材质已在使用模板着色器时：只关闭高光与环境反射，
                    // **不破坏已经在用 Peak 着色器的材质的 _BaseColor/_Glow 等字段**。
                    if (mOld.HasProperty("_Metallic"))
                    {
                        mOld.SetFloat("_Metallic", 0f);
                    }
                    if (mOld.HasProperty("_Smoothness"))
                    {
                        mOld.SetFloat("_Smoothness", 0.08f);
                    }
                    if (mOld.HasProperty("_SpecularHighlights"))
                    {
                        mOld.SetFloat("_SpecularHighlights", 0f);
                    }
                    if (mOld.HasProperty("_EnvironmentReflections"))
                    {
                        mOld.SetFloat("_EnvironmentReflections", 0f);
                    }
                    mOld.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
                    mOld.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
                }
            }

            // The summary is logged only when at least one material was converted.
            if (adoptedCount > 0 && peakNativeTemplate != null)
            {
                log?.LogInfo($"[Visual:PeakAlign] 伴侣渲染已对齐《PEAK》原生风格：layer={companionLayer}，renderMask={refRenderMask}，shader={peakNativeTemplate.shader.name}，mats={adoptedCount}");
            }

            return peakNativeTemplate != null;
        }

        /// <summary>
        /// Switches shadow casting for every opaque renderer under visualRoot, inactive ones
        /// included, while transparent or sprite renderers are forced off. The mode is assigned
        /// only where it differs from the target, so repeated calls with the same flag leave the
        /// renderers as they are.
        /// </summary>
        public static void SetCompanionShadowCasting(Transform visualRoot, bool castShadows)
        {
            if (visualRoot == null)
            {
                return;
            }
            ShadowCastingMode mode = castShadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            Renderer[] renderers = visualRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
                {
                    continue;
                }
                if (IsTransparentOrSpriteRenderer(r))
                {
                    if (r.shadowCastingMode != ShadowCastingMode.Off)
                    {
                        r.shadowCastingMode = ShadowCastingMode.Off;
                    }
                    continue;
                }
                if (r.shadowCastingMode != mode)
                {
                    r.shadowCastingMode = mode;
                }
            }
        }

        /// <summary>
        /// A renderer counts as transparent if any one of its non-null materials sits at queue 3000
        /// or above, or uses a shader whose name contains Sprites/Default or UI/Default. A renderer
        /// with no materials, or only null entries, counts as opaque. URP Unlit materials from
        /// CreateTransparentTextureMaterial get queue 3000 and so match.
        /// </summary>
        private static bool IsTransparentOrSpriteRenderer(Renderer r)
        {
            if (r == null)
            {
                return false;
            }
            Material[] mats = r.sharedMaterials;
            if (mats == null || mats.Length == 0)
            {
                return false;
            }
            for (int i = 0; i < mats.Length; i++)
            {
                Material m = mats[i];
                if (m == null)
                {
                    continue;
                }
                if (m.renderQueue >= 3000)
                {
                    return true;
                }
                if (m.shader != null)
                {
                    string name = m.shader.name ?? string.Empty;
                    if (name.IndexOf("Sprites/Default", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("UI/Default", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sets the layer on root and every descendant, depth first. A value outside 0–31, Unity's
        /// layer range, leaves the whole hierarchy unchanged, and the write is skipped wherever the
        /// layer already matches.
        /// </summary>
        private static void ApplyLayerRecursive(Transform root, int layer)
        {
            if (root == null || layer < 0 || layer > 31)
            {
                return;
            }
            if (root.gameObject.layer != layer)
            {
                root.gameObject.layer = layer;
            }
            for (int i = 0; i < root.childCount; i++)
            {
                ApplyLayerRecursive(root.GetChild(i), layer);
            }
        }

        /// <summary>
        /// 查找一个《PEAK》原生的 <c>W/Peak_Standard</c> 不透明材质作为模板：依次尝试道具库中的道具、
        /// 参考玩家的帽子、新建的 <c>W/Peak_Standard</c> 材质、参考玩家的主渲染器材质。
        /// 找到后缓存；找不到时每 2 秒最多重新搜索一次。
        /// </summary>
        private static Material ResolvePeakNativeTemplate(Character referencePlayer)
        {
            // A cached template is reused only while its shader is still non-null; otherwise a new
            // search may run.
            if (_cachedPeakStylizedTemplate != null && _cachedPeakStylizedTemplate.shader != null)
            {
                return _cachedPeakStylizedTemplate;
            }
            // After a failed search, calls return null until two unscaled seconds have passed. A
            // miss at t=10.0 makes a call at t=11.5 return null, and the next search runs at
            // t=12.0 or later. Unscaled time keeps this throttle running while game time is paused
            // or slowed.
            if (_peakTemplateSearched && Time.unscaledTime < _nextPeakTemplateSearchAt)
            {
                return null;
            }
            _peakTemplateSearched = true;
            _nextPeakTemplateSearchAt = Time.unscaledTime + 2f;

            // 最佳来源：《PEAK》自己加载的道具中的 sharedMaterial。
            Item itemTmp = default;
            // Named items are tried first, in this order, and then numeric ids 0–199. The first
            // item with a valid template material wins.
            string[] itemNames = { "Backpack", "Lantern", "Coconut", "CoconutHalf", "Marshmallow", "RopeSpool" };
            try
            {
                for (int n = 0; n < itemNames.Length; n++)
                {
                    if (ItemDatabase.TryGetItem(itemNames[n], out itemTmp) && itemTmp != null)
                    {
                        Material tmplFromItem = FindCleanTexturedOpaqueMaterial(itemTmp.gameObject);
                        if (tmplFromItem != null)
                        {
                            _cachedPeakStylizedTemplate = tmplFromItem;
                            return tmplFromItem;
                        }
                    }
                }

                // An exception from ItemDatabase in either loop ends both loops through the catch
                // below, and the search moves on to the hat source.
                for (ushort idLoop = 0; idLoop < 200; idLoop++)
                {
                    if (ItemDatabase.TryGetItem(idLoop, out Item itemByIndex) && itemByIndex != null)
                    {
                        Material tmplByIndex = FindCleanTexturedOpaqueMaterial(itemByIndex.gameObject);
                        if (tmplByIndex != null)
                        {
                            _cachedPeakStylizedTemplate = tmplByIndex;
                            return tmplByIndex;
                        }
                    }
                }
            }
            catch
            {
                // ItemDatabase 未准备好或不可用时忽略，退到其他来源
            }

            // 未命中道具库时：用参考玩家的 playerHats 原生材质
            try
            {
                if (referencePlayer != null && referencePlayer.refs != null)
                {
                    // Hats are checked in array order. ValidatePeakTemplateMaterial applies the
                    // same W/Peak_Standard, opaque and textured rules here as it does for items.
                    CustomizationRefs cust = referencePlayer.refs.customization != null ? referencePlayer.refs.customization.GetComponent<CustomizationRefs>() : null;
                    if (cust != null && cust.playerHats != null)
                    {
                        for (int hi = 0; hi < cust.playerHats.Length; hi++)
                        {
                            Renderer hatR = cust.playerHats[hi];
                            if (hatR == null)
                            {
                                continue;
                            }
                            Material tmplHat = ValidatePeakTemplateMaterial(
                                hatR.sharedMaterial);
                            if (tmplHat != null)
                            {
                                _cachedPeakStylizedTemplate = tmplHat;
                                return tmplHat;
                            }
                        }
                    }
                }
            }
            catch
            {
                // ignore
            }

            // 仍没拿到场景材质模板 -> 直接用 W/Peak_Standard 着色器新建一个材质。
            try
            {
                // A freshly created W/Peak_Standard material is cached like the other sources.
                // Once that shader exists this step always returns, so the main-renderer fallback
                // below runs only when the shader cannot be found.
                Shader peakStandardShader = Shader.Find("W/Peak_Standard");
                if (peakStandardShader != null)
                {
                    Material fromShader = new Material(peakStandardShader)
                    {
                        name = "PeakCompanion_PeakStandardTemplate"
                    };
                    _cachedPeakStylizedTemplate = fromShader;
                    return fromShader;
                }
            }
            catch
            {
                // ignore
            }

            try
            {
                if (referencePlayer != null && referencePlayer.refs != null && referencePlayer.refs.mainRenderer != null)
                {
                    // This last source accepts W/Character as well as W/Peak_Standard and skips
                    // the texture-property check.
                    Material mref = referencePlayer.refs.mainRenderer.sharedMaterial;
                    if (mref != null
                        && mref.shader != null
                        && IsPeakNativeStylizedShader(mref.shader.name))
                    {
                        _cachedPeakStylizedTemplate = mref;
                        return mref;
                    }
                }
            }
            catch
            {
                // ignore
            }
            // This is reached only when every source failed; the throttle fields set above keep
            // the next attempt at least two seconds away.
            return null;
        }

        /// <summary>
        /// Gives an exact, case-insensitive match against the two native shader names; null or
        /// empty gives false.
        /// </summary>
        private static bool IsPeakNativeStylizedShader(string shaderName)
        {
            if (string.IsNullOrEmpty(shaderName))
            {
                return false;
            }

            return string.Equals(shaderName, "W/Peak_Standard", StringComparison.OrdinalIgnoreCase)
                || string.Equals(shaderName, "W/Character", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 在 root 下的渲染器（粒子除外）中找第一个可作模板的 <c>W/Peak_Standard</c> 不透明纹理材质。
        /// </summary>
        private static Material FindCleanTexturedOpaqueMaterial(GameObject root)
        {
            if (root == null)
            {
                return null;
            }

            // Searches inactive children as well. Only each renderer's first material
            // (sharedMaterial) is checked, and the first one that validates is returned.
            Renderer[] rs = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] == null || rs[i] is ParticleSystemRenderer)
                {
                    continue;
                }

                Material mat = ValidatePeakTemplateMaterial(rs[i].sharedMaterial);
                if (mat != null)
                {
                    return mat;
                }
            }
            return null;
        }

        private static Material ValidatePeakTemplateMaterial(Material mat)
        {
            // Returns mat unchanged when it is opaque (queue below 3000), uses exactly
            // W/Peak_Standard ignoring case, and exposes at least one base-texture slot. Failing
            // any one test yields null.
            if (mat == null || mat.shader == null)
            {
                return null;
            }
            if (mat.renderQueue >= 3000)
            {
                return null;
            }
            if (!string.Equals(mat.shader.name ?? string.Empty, "W/Peak_Standard", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            if (!mat.HasProperty("_BaseTexture") && !mat.HasProperty("_MainTex") && !mat.HasProperty("_BaseMap"))
            {
                return null;
            }
            return mat;
        }

        /// <summary>
        /// 将 Peak_Standard 的着色器与全部属性从原生模板材质复制过来，
        /// 再保留原材质的贴图、颜色、自发光、透明裁剪与剔除设置，并关闭混合纹理、顶部颜色、高光等效果。
        /// </summary>
        private static void AdoptPeakShaderOnMaterial(Material mat, Material template)
        {
            if (mat == null || template == null || template.shader == null)
            {
                return;
            }

            // The original texture, tint, emission, alpha-test and cull values are read before the
            // template copy below overwrites them. The texture is looked up in _BaseTexture, then
            // _BaseMap, then _MainTex, stopping at the first non-null one. The tint comes from the
            // first of _BaseColor, _Color or _Tint that is present, or white.
            Texture keepTex = null;
            if (mat.HasProperty("_BaseTexture"))
            {
                keepTex = mat.GetTexture("_BaseTexture");
            }
            if (keepTex == null && mat.HasProperty("_BaseMap"))
            {
                keepTex = mat.GetTexture("_BaseMap");
            }
            if (keepTex == null && mat.HasProperty("_MainTex"))
            {
                keepTex = mat.GetTexture("_MainTex");
            }

            Color keepTint = Color.white;
            if (mat.HasProperty("_BaseColor"))
            {
                keepTint = mat.GetColor("_BaseColor");
            }
            else if (mat.HasProperty("_Color"))
            {
                keepTint = mat.GetColor("_Color");
            }
            else if (mat.HasProperty("_Tint"))
            {
                keepTint = mat.GetColor("_Tint");
            }

            bool keepAlphaTest =
                mat.IsKeywordEnabled("_ALPHATEST_ON");
            bool keepEmission = mat.IsKeywordEnabled("_EMISSION");
            Color keepEmissionColor = mat.HasProperty("_EmissionColor") ? mat.GetColor("_EmissionColor") : Color.black;
            // Cutoff falls back to 0.5 when the original has no _Cutoff, and it is used only if
            // alpha testing was on.
            float keepCutoff = mat.HasProperty("_Cutoff") ? mat.GetFloat("_Cutoff") : 0.5f;
            // 保留原材质的剔除模式；-1 表示原材质没有该属性。
            float keepCull = mat.HasProperty("_Cull") ? mat.GetFloat("_Cull") : -1f;

            // Properties are copied both before and after the shader swap. The copy after the swap
            // fills in the values of properties that the template's shader defines.
            mat.CopyPropertiesFromMaterial(template);
            mat.shader = template.shader;
            mat.CopyPropertiesFromMaterial(template);

            // 模板可能来自《PEAK》任意道具，关掉会叠加额外颜色/纹理的关键字。
            string[] disableKw = new string[]
            {
                "_INTERACTABLE_ON",
                "_USEUV2_ON",
                "_USETOPCOLOR_ON",
                "_USELOCALTOPCOLOR_ON",
                "_TRIPLANAR1_ON",
                "_TRIPLANAR2_ON",
                "_TRIPLANAR3_ON",
                "_TRIPLANAR4_ON",
                "_TRIPLANAR1ON_ON",
                "_TRIPLANAR2ON_ON",
                "_TRIPLANAR3ON_ON",
                "_TRIPLANAR4ON_ON",
                "_TOPTRIPLANAR1ON_ON",
                "_TOPTRIPLANAR2ON_ON",
                "_FLIP1_ON",
                "_FLIP2_ON",
                "_FLIPHEIGHTMASK_ON",
                "_FLIPCAVITYMAP_ON"
            };
            // Disabling a keyword that is not set has no effect, so the whole list can be applied
            // to whichever template was found.
            for (int k = 0; k < disableKw.Length; k++)
            {
                mat.DisableKeyword(disableKw[k]);
            }

            // The blend textures are cleared and the layer colours set to fully transparent black,
            // so no second texture or tint from the template's item mixes into the result.
            string[] blendTexProps = { "_Texture1", "_Texture2", "_Texture3", "_Texture4" };
            for (int t = 0; t < blendTexProps.Length; t++)
            {
                if (mat.HasProperty(blendTexProps[t]))
                {
                    mat.SetTexture(blendTexProps[t], null);
                }
            }

            string[] zeroedColors = { "_TopColor", "_Color1", "_Color2", "_Color3", "_Color4" };
            for (int z = 0; z < zeroedColors.Length; z++)
            {
                if (mat.HasProperty(zeroedColors[z]))
                {
                    mat.SetColor(zeroedColors[z], Color.clear);
                }
            }

            // 保留原材质的贴图；没有时用白色贴图。
            Texture texTarget = keepTex != null ? keepTex : Texture2D.whiteTexture;
            // The same texture goes into every base slot the new shader has. White keeps the
            // preserved tint as the only colour when the original had no texture.
            if (mat.HasProperty("_BaseTexture"))
            {
                mat.SetTexture("_BaseTexture", texTarget);
            }
            if (mat.HasProperty("_MainTex"))
            {
                mat.SetTexture("_MainTex", texTarget);
            }
            if (mat.HasProperty("_BaseMap"))
            {
                mat.SetTexture("_BaseMap", texTarget);
            }
            if (mat.HasProperty("_BaseTexAmount"))
            {
                mat.SetFloat("_BaseTexAmount", 1f);
            }
            if (mat.HasProperty("_Brightness"))
            {
                mat.SetFloat("_Brightness", 1f);
            }

            // The preserved tint is written to all three colour properties the new shader has.
            if (mat.HasProperty("_Tint"))
            {
                mat.SetColor("_Tint", keepTint);
            }
            if (mat.HasProperty("_BaseColor"))
            {
                mat.SetColor("_BaseColor", keepTint);
            }
            if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", keepTint);
            }

            string[] floatResets =
            {
                "_UseUV2",
                "_UseTopColor",
                "_UseLocalTopColor",
                "_UseSkinTone",
                "_VertexColorAmount",
                "_HueStr",
                "_HueStr1",
                "_VertexGhost",
                "_Interactable",
                "_INTERACTABLE",
                "_StatusGlow",
                "_Glow",
                "_Clip",
                "_Petrify",
                "_Desaturate",
                "_Spin",
                "_AddSpecular",
                "_BaseMetallic",
                "_Metallic",
                "_Triplanar1On",
                "_Triplanar2On",
                "_Triplanar3On",
                "_Triplanar4On",
                "_TopDown1On",
                "_TopDown2On",
                "_TopDown3On",
                "_UseHeightMask1",
                "_UseHeightMask2",
                "_UseHeightMask3",
                "_UseHeightMask4",
                "_SpecularHighlights",
                "_EnvironmentReflections"
            };

            // Each listed float is zeroed only if present. This turns off template effects such as
            // glow, top colour, triplanar layers, vertex colour and metallic response.
            for (int fi = 0; fi < floatResets.Length; fi++)
            {
                if (mat.HasProperty(floatResets[fi]))
                {
                    mat.SetFloat(floatResets[fi], 0f);
                }
            }

            if (mat.HasProperty("_SkinColor"))
            {
                mat.SetColor("_SkinColor", Color.white);
            }

            if (mat.HasProperty("_Opacity"))
            {
                mat.SetFloat("_Opacity", 1f);
            }
            if (mat.HasProperty("_BaseSmooth"))
            {
                mat.SetFloat("_BaseSmooth", 0.08f);
            }
            if (mat.HasProperty("_Smoothness"))
            {
                mat.SetFloat("_Smoothness", 0.08f);
            }
            // Cull is restored only when the original had that property; the -1 sentinel leaves
            // the template's cull mode in place.
            if (keepCull >= 0f && mat.HasProperty("_Cull"))
            {
                mat.SetFloat("_Cull", keepCull);
            }

            // Emission survives only when it was enabled and its brightest channel exceeds 0.01.
            // An original emission of (0.005, 0, 0) with _EMISSION on is therefore treated as off,
            // and its colour is set to black.
            if (keepEmission
                && keepEmissionColor.maxColorComponent > 0.01f
                && mat.HasProperty("_EmissionColor"))
            {
                mat.EnableKeyword("_EMISSION");
                mat.SetColor("_EmissionColor", keepEmissionColor);
            }
            else
            {
                mat.DisableKeyword("_EMISSION");
                if (mat.HasProperty("_EmissionColor"))
                {
                    mat.SetColor("_EmissionColor", Color.black);
                }
            }

            // Alpha clipping follows the original keyword. When it was off, the keyword and
            // _AlphaClip are both cleared, even if the template had them on.
            if (keepAlphaTest)
            {
                if (mat.HasProperty("_AlphaClip"))
                {
                    mat.SetFloat("_AlphaClip", 1f);
                }
                if (mat.HasProperty("_Cutoff"))
                {
                    mat.SetFloat("_Cutoff", keepCutoff);
                }
                mat.EnableKeyword("_ALPHATEST_ON");
            }
            else
            {
                mat.DisableKeyword("_ALPHATEST_ON");
                if (mat.HasProperty("_AlphaClip"))
                {
                    mat.SetFloat("_AlphaClip", 0f);
                }
            }
        }

        /// <summary>
        /// Creates a material that shows a texture with alpha, using the first found of
        /// Sprites/Default, URP Unlit or UI/Default. The texture goes into whichever of _BaseMap or
        /// _MainTex exists, and the colour is reset to white so the texture's own colours show
        /// unchanged.
        /// </summary>
        public static Material CreateTransparentTextureMaterial(Texture2D texture, ManualLogSource log)
        {
            Shader shader = FindFirstShader(TransparentShaderCandidates);
            if (shader == null)
            {
                log?.LogWarning("[Visual] 未找到透明贴图着色器，Billboard 可能无法透明显示。");
                shader = Shader.Find("Hidden/InternalErrorShader");
            }

            Material mat = new Material(shader);
            if (mat.HasProperty("_BaseMap"))
            {
                mat.SetTexture("_BaseMap", texture);
            }
            if (mat.HasProperty("_MainTex"))
            {
                mat.SetTexture("_MainTex", texture);
            }
            ApplyColor(mat, Color.white);

            // URP Unlit: Surface + alpha blend
            if (shader != null && shader.name.IndexOf("Universal Render Pipeline/Unlit", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (mat.HasProperty("_Surface"))
                {
                    mat.SetFloat("_Surface", 1f);
                }
                if (mat.HasProperty("_Blend"))
                {
                    mat.SetFloat("_Blend", 0f);
                }
                if (mat.HasProperty("_SrcBlend"))
                {
                    mat.SetFloat("_SrcBlend", 5f); // SrcAlpha
                }
                if (mat.HasProperty("_DstBlend"))
                {
                    mat.SetFloat("_DstBlend", 10f); // OneMinusSrcAlpha
                }
                if (mat.HasProperty("_ZWrite"))
                {
                    mat.SetFloat("_ZWrite", 0f);
                }
                if (mat.HasProperty("_Cull"))
                {
                    mat.SetFloat("_Cull", 0f); // Off，双面
                }
                mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                mat.renderQueue = 3000;
            }

            return mat;
        }

        /// <summary>
        /// Writes the colour to each of _BaseColor, _Color and _Tint that the shader has, so one
        /// call fits URP, legacy and native shaders alike. A null material is ignored.
        /// </summary>
        public static void ApplyColor(Material mat, Color color)
        {
            if (mat == null)
            {
                return;
            }
            if (mat.HasProperty("_BaseColor"))
            {
                mat.SetColor("_BaseColor", color);
            }
            if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", color);
            }
            if (mat.HasProperty("_Tint"))
            {
                mat.SetColor("_Tint", color);
            }
        }

        /// <summary>
        /// Removes every collider under root, inactive ones included. Object.Destroy takes effect
        /// at the end of the current frame, so the colliders still exist until then.
        /// </summary>
        public static void StripAllColliders(GameObject root)
        {
            if (root == null)
            {
                return;
            }
            Collider[] cols = root.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] != null)
                {
                    UnityEngine.Object.Destroy(cols[i]);
                }
            }
        }

        /// <summary>
        /// Tries the names in array order and returns the first shader Shader.Find resolves, or
        /// null if none resolve.
        /// </summary>
        private static Shader FindFirstShader(string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                Shader shader = Shader.Find(names[i]);
                if (shader != null)
                {
                    return shader;
                }
            }
            return null;
        }

        /// <summary>
        /// Static state shared by every call: the cached template, whether any search has run, and
        /// the unscaled time before which a failed search is not retried. Nothing in this class
        /// clears the cached template once it is set.
        /// </summary>
        private static Material _cachedPeakStylizedTemplate;
        private static bool _peakTemplateSearched;
        private static float _nextPeakTemplateSearchAt;
    }
}

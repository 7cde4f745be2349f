/*
 * Swaps the materials on a hierarchy's renderers (other than particle, trail and line renderers)
 * for tinted, pulsing ghost copies, and puts the originals back on demand. SetActive binds a root
 * and builds the copies: it prefers cloning a material taken from a PlayerGhost, cached statically
 * and searched for at most every two seconds, and otherwise uses the first of three named shaders
 * that can be found. Every created material is kept so UpdateTint can recolour it and
 * RestoreAndClear can destroy it, and each renderer's original array is kept for reassignment.
 * Tick advances the pulse clock, while SetActive with enabled false or a null root, and Dispose,
 * undo everything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakCompanion.Visual
{
    /// <summary>
    /// Native-ghost-material overlay: inspects local character's PlayerGhost material to build a ghost effect.
    /// </summary>
    internal sealed class GhostEffectOverlay : IDisposable
    {
        /// <summary>
        /// Shared by all instances; reused only while its shader is still non-null.
        /// </summary>
        private static Material? _cachedNativeGhostTemplate;
        /// <summary>
        /// Measured in unscaled time, so retries keep their pace even when the game's time scale is
        /// zero.
        /// </summary>
        private static float _nextGhostTemplateSearchAt;

        /// <summary>
        /// Returns the cached template, or null while throttled, or else searches the local
        /// character's ghost first and then every loaded PlayerGhost. The result is a live shared
        /// material, so callers clone it rather than edit it.
        /// </summary>
        private static Material? TryResolveNativePlayerGhostMaterial()
        {
            if (_cachedNativeGhostTemplate != null && _cachedNativeGhostTemplate.shader != null)
                return _cachedNativeGhostTemplate;

            if (Time.unscaledTime < _nextGhostTemplateSearchAt)
                return null;

            // The next allowed search time is set before searching, so a search that throws or
            // finds nothing also waits two seconds.
            _nextGhostTemplateSearchAt = Time.unscaledTime + 2.0f;
            try
            {
                Material? primaryTemplate = ExtractGhostMaterial(Character.localCharacter != null ? Character.localCharacter.Ghost : null);
                if (primaryTemplate != null)
                {
                    _cachedNativeGhostTemplate = primaryTemplate;
                    return primaryTemplate;
                }

                // Reached only when the local character yields nothing; FindObjectsOfTypeAll also
                // returns inactive objects.
                PlayerGhost[] ghosts = Resources.FindObjectsOfTypeAll<PlayerGhost>();
                for (int i = 0; i < ghosts.Length; i++)
                {
                    Material? template = ExtractGhostMaterial(ghosts[i]);
                    if (template != null)
                    {
                        _cachedNativeGhostTemplate = template;
                        return template;
                    }
                }
            }
            catch
            {
                // Native ghost lookup is optional. Keep the overlay shader path alive.
            }

            return null;
        }

        /// <summary>
        /// Returns the first renderer's shared material that has a shader; a null ghost, a null
        /// renderer array or no usable renderer gives null.
        /// </summary>
        private static Material? ExtractGhostMaterial(PlayerGhost? ghost)
        {
            if (ghost == null || ghost.PlayerRenderers == null)
                return null;

            for (int i = 0; i < ghost.PlayerRenderers.Length; i++)
            {
                Renderer renderer = ghost.PlayerRenderers[i];
                if (renderer == null || renderer.sharedMaterial == null || renderer.sharedMaterial.shader == null)
                    continue;

                return renderer.sharedMaterial;
            }

            return null;
        }

        /// <summary>
        /// One entry per renderer whose materials were replaced, holding what to restore.
        /// </summary>
        private readonly List<RendererEntry> _entries = new();
        /// <summary>
        /// Every material created by SetActive; owned here and destroyed in RestoreAndClear.
        /// </summary>
        private readonly List<Material> _ghostMaterials = new();
        /// <summary>
        /// Compared by reference to tell a repeat call for the same root from a rebind.
        /// </summary>
        private Transform? _boundRoot;
        private bool _active;
        private bool _usingNativeGhostMaterial;
        /// <summary>
        /// Never reset, so the pulse keeps its phase across rebinds.
        /// </summary>
        private float _pulseTime;

        public bool IsActive => _active;

        public void SetActive(Transform? root, bool enabled, Color baseColor)
        {
            if (!enabled || root == null)
            {
                RestoreAndClear();
                return;
            }

            // Same root already bound: only retint. Renderers added under the root since binding
            // are not picked up.
            if (_active && _boundRoot == root)
            {
                UpdateTint(baseColor, _pulseTime);
                return;
            }

            // A different root: the previous root's originals are restored before the new one is
            // taken over.
            RestoreAndClear();
            _boundRoot = root;
            _active = true;

            Material? nativeTemplate = TryResolveNativePlayerGhostMaterial();
            _usingNativeGhostMaterial = nativeTemplate != null;

            Shader? sourceShader;
            if (_usingNativeGhostMaterial)
            {
                sourceShader = nativeTemplate!.shader;
            }
            else
            {
                sourceShader = Shader.Find("Universal Render Pipeline/Unlit") ??
                               Shader.Find("Sprites/Default") ??
                               Shader.Find("UI/Default");
            }

            // If no shader resolves, the overlay remains bound and marked active but swaps
            // nothing, so later tints find an empty list.
            if (sourceShader == null)
            {
                return;
            }

            // Transparency setup below applies only to the fallback URP Unlit shader, matched by a
            // case-insensitive substring; a native clone keeps its own settings.
            bool usingURPUnlit = !_usingNativeGhostMaterial &&
                                 sourceShader.name.IndexOf("Universal Render Pipeline/Unlit", StringComparison.OrdinalIgnoreCase) >= 0;

            // The true argument includes inactive children, so renderers hidden at bind time are
            // ghosted too.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
            {
                Renderer renderer = renderers[rendererIndex];
                if (renderer == null)
                {
                    continue;
                }

                if (renderer is ParticleSystemRenderer ||
                    renderer is TrailRenderer ||
                    renderer is LineRenderer)
                {
                    continue;
                }

                // Saved as is for restoring; a null slot still gets a ghost, so the slot count is
                // preserved.
                Material[] originals = renderer.sharedMaterials;
                if (originals == null || originals.Length == 0)
                {
                    continue;
                }

                Material[] replacements = new Material[originals.Length];
                for (int i = 0; i < originals.Length; i++)
                {
                    Material original = originals[i];
                    // The native path clones the template with all its properties; the fallback
                    // starts from the shader's defaults.
                    Material ghost = _usingNativeGhostMaterial ? new Material(nativeTemplate!) : new Material(sourceShader);
                    Texture? mainTexture = null;
                    if (original != null)
                    {
                        // Texture lookup tries _BaseTexture, then _BaseMap, then _MainTex, and the
                        // first non-null one is copied into every one of those slots the ghost
                        // has.
                        if (original.HasProperty("_BaseTexture"))
                        {
                            mainTexture = original.GetTexture("_BaseTexture");
                        }
                        if (mainTexture == null && original.HasProperty("_BaseMap"))
                        {
                            mainTexture = original.GetTexture("_BaseMap");
                        }
                        if (mainTexture == null && original.HasProperty("_MainTex"))
                        {
                            mainTexture = original.GetTexture("_MainTex");
                        }
                    }

                    if (mainTexture != null)
                    {
                        if (ghost.HasProperty("_BaseTexture"))
                        {
                            ghost.SetTexture("_BaseTexture", mainTexture);
                        }
                        if (ghost.HasProperty("_BaseMap"))
                        {
                            ghost.SetTexture("_BaseMap", mainTexture);
                        }
                        if (ghost.HasProperty("_MainTex"))
                        {
                            ghost.SetTexture("_MainTex", mainTexture);
                        }
                    }

                    // _Surface 1 selects transparent, _SrcBlend 5 and _DstBlend 10 are BlendMode
                    // SrcAlpha and OneMinusSrcAlpha, _ZWrite 0 stops depth writes, _Cull 2 is
                    // back-face culling, and queue 3000 is the transparent queue.
                    if (usingURPUnlit)
                    {
                        if (ghost.HasProperty("_Surface"))
                        {
                            ghost.SetFloat("_Surface", 1f);
                        }

                        if (ghost.HasProperty("_Blend"))
                        {
                            ghost.SetFloat("_Blend", 0f);
                        }

                        if (ghost.HasProperty("_SrcBlend"))
                        {
                            ghost.SetFloat("_SrcBlend", 5f);
                        }

                        if (ghost.HasProperty("_DstBlend"))
                        {
                            ghost.SetFloat("_DstBlend", 10f);
                        }

                        if (ghost.HasProperty("_ZWrite"))
                        {
                            ghost.SetFloat("_ZWrite", 0f);
                        }

                        if (ghost.HasProperty("_Cull"))
                        {
                            ghost.SetFloat("_Cull", 2f);
                        }

                        ghost.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                        ghost.renderQueue = 3000;
                    }

                    replacements[i] = ghost;
                    _ghostMaterials.Add(ghost);
                }

                // Recorded before the swap below, so RestoreAndClear knows every renderer that was
                // changed.
                _entries.Add(new RendererEntry
                {
                    Renderer = renderer,
                    OriginalMaterials = originals
                });

                renderer.sharedMaterials = replacements;
            }

            UpdateTint(baseColor, _pulseTime);
        }

        public void Tick(float dt, Color baseColor)
        {
            if (!_active)
            {
                return;
            }

            // The step is clamped to between 0.0001 and 0.1, so a 0.5 s hitch adds only 0.1 and a
            // zero dt still moves the pulse.
            _pulseTime += Mathf.Clamp(dt, 0.0001f, 0.1f);
            UpdateTint(baseColor, _pulseTime);
        }

        private void UpdateTint(Color baseColor, float t)
        {
            if (_ghostMaterials.Count == 0)
            {
                return;
            }

            // Oscillates between 0 and 1 with a period of about 2.99 s (2π/2.1); at t = 0 it is
            // 0.5, which gives alpha 0.56.
            float pulse01 = 0.5f + 0.5f * Mathf.Sin(t * 2.1f);
            // Mixes 44% of the base colour with 56% pale cyan; a pure red base gives about (0.854,
            // 0.526, 0.56). Alpha is then overwritten to swing between 0.46 and 0.66.
            Color ghostColor = Color.Lerp(baseColor, new Color(0.74f, 0.94f, 1f, 1f), 0.56f);
            ghostColor.a = Mathf.Lerp(0.46f, 0.66f, pulse01);

            for (int i = 0; i < _ghostMaterials.Count; i++)
            {
                Material material = _ghostMaterials[i];
                if (material == null)
                {
                    continue;
                }

                // The native ghost shader's colour and opacity slots are set only where the
                // material exposes them.
                if (material.HasProperty("_PlayerColor"))
                {
                    material.SetColor("_PlayerColor", ghostColor);
                }

                if (material.HasProperty("_Opacity"))
                {
                    material.SetFloat("_Opacity", ghostColor.a);
                }

                ShaderHelper.ApplyColor(material, ghostColor);
            }
        }

        /// <summary>
        /// Originals are reassigned before the ghost materials are destroyed, so no renderer is
        /// left pointing at a destroyed material.
        /// </summary>
        public void RestoreAndClear()
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                RendererEntry entry = _entries[i];
                // Unity's overloaded null check also treats destroyed renderers as null.
                if (entry.Renderer == null || entry.OriginalMaterials == null)
                {
                    continue;
                }

                try
                {
                    entry.Renderer.sharedMaterials = entry.OriginalMaterials;
                }
                catch
                {
                    // Renderer may be destroyed during scene/swap transition.
                }
            }

            _entries.Clear();

            for (int i = 0; i < _ghostMaterials.Count; i++)
            {
                if (_ghostMaterials[i] != null)
                {
                    // Destroy is deferred by Unity until the end of the current frame.
                    UnityEngine.Object.Destroy(_ghostMaterials[i]);
                }
            }

            _ghostMaterials.Clear();
            _boundRoot = null;
            _active = false;
        }

        public void Dispose()
        {
            RestoreAndClear();
        }

        /// <summary>
        /// Pairs a replaced renderer with its original shared material array.
        /// </summary>
        private sealed class RendererEntry
        {
            public Renderer? Renderer;
            public Material[]? OriginalMaterials;
        }
    }
}

/*
 * Shows the companion in one of two ways. When a live frame is available, it is a camera-facing
 * transparent quad textured with the full-body frame from a Spout2Receiver. Otherwise it is a
 * standby fish built by GlbVisualLoader under a child anchor. Build creates the root, quad,
 * material and anchor, and calls Dispose first, so it can be called again. Tick then runs each
 * frame: it reads IsLiveFeedReady, switches children through ApplyLiveVisibility only when that
 * state changes, and either billboards and sways the quad or forwards the tick to the standby
 * visual. Dispose tears it all down.
 */
using System;
using BepInEx.Logging;
using UnityEngine;

namespace PeakCompanion.Visual
{
    /// <summary>
    /// v0.12.3：Spout2 实时透明画面模式。
    ///
    /// 渲染行为：
    /// - 当 Spout2 收到实时帧时：显示世界内透明 Quad（贴当前收到的 full-body 画面），
    ///   Quad 朝向相机，并带轻微摆动与随移动的倾斜。
    /// - 当 Spout2 未连接（standby）时：显示默认小鱼（内置 GLB 通过
    ///   GlbVisualLoader 构建）作占位——游戏逻辑不中断。
    /// - 世界内 Quad 可以通过 <see cref="SetWorldQuadSuppressed"/> 单独隐藏。
    /// </summary>
    public sealed class SpoutLive2DVisual : ICompanionVisual
    {
        private readonly Spout2Receiver _spout;
        private readonly ManualLogSource _log;

        private GameObject _root;
        private GameObject _quadGo;
        private Transform _quadTransform;
        private Material _material;
        private Renderer _quadRenderer;

        private GameObject _standbyAnchor;
        private ICompanionVisual _standbyVisual;

        /// <summary>
        /// Placeholder tint; the constructor always overwrites it with the caller's color.
        /// </summary>
        private Color _standbyColor = new Color(0.55f, 0.84f, 0.98f, 1f);

        private float _animTime;
        /// <summary>
        /// Quad height in local units; Build recomputes it from the scale, and UpdateQuadScale
        /// derives the width from it.
        /// </summary>
        private float _baseHeight = 0.62f;
        /// <summary>
        /// Last live state applied to the children, so Tick only toggles visibility when readiness
        /// actually changes.
        /// </summary>
        private bool _showingLiveQuad;
        private bool _worldQuadSuppressed;

        public string ModeId => "live2d_spout2";
        public bool IsBuilt => _root != null;
        public Transform Root => _root != null ? _root.transform : null;

        /// <summary>
        /// All three conditions must hold: a receiver, a live connection and a non-null texture, so
        /// a connected receiver with no frame yet still counts as standby.
        /// </summary>
        public bool IsLiveFeedReady => _spout != null && _spout.IsLive && _spout.FullBodyTexture != null;

        public float WorldBaseHeight => _baseHeight;

        public SpoutLive2DVisual(Spout2Receiver spout, Color standbyColor, ManualLogSource log)
        {
            _spout = spout;
            _standbyColor = standbyColor;
            _log = log;
        }

        public bool Build(Transform parent, float scale)
        {
            // Tears down any previous root and material so a repeated Build does not leave old
            // objects behind.
            Dispose();

            // For example, scale 0.3 gives 0.585; scale 0.1 gives 0.195, which is raised to 0.34;
            // scale 1 gives 1.95, which is capped at 1.85.
            _baseHeight = Mathf.Clamp(scale * 1.95f, 0.34f, 1.85f);

            _root = new GameObject("SpoutLive2DVisual");
            _root.transform.SetParent(parent, false);
            _root.transform.localPosition = Vector3.zero;
            _root.transform.localRotation = Quaternion.identity;

            _quadGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
            _quadGo.name = "Live2DQuad";
            _quadGo.transform.SetParent(_root.transform, false);
            _quadGo.transform.localPosition = Vector3.zero;
            _quadTransform = _quadGo.transform;
            ShaderHelper.StripAllColliders(_quadGo);

            // White texture until Tick binds the first live frame through BindTextureIfNeeded.
            _material = ShaderHelper.CreateTransparentTextureMaterial(Texture2D.whiteTexture, _log);
            _quadRenderer = _quadGo.GetComponent<Renderer>();
            if (_quadRenderer != null)
            {
                _quadRenderer.sharedMaterial = _material;
                _quadRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _quadRenderer.receiveShadows = false;
            }

            _standbyAnchor = new GameObject("Live2DStandbyFish");
            _standbyAnchor.transform.SetParent(_root.transform, false);

            // 使用内置默认小鱼做 standby 占位；若没有内置 GLB 或构建失败，则不显示占位。
            if (GlbVisualLoader.HasEmbeddedDefaultFish())
            {
                GlbVisualLoader loader = GlbVisualLoader.CreateBuiltInFish(_log);
                loader.SetBaseColor(_standbyColor);
                // If the fish fails to build, the loader is disposed and _standbyVisual stays
                // null, leaving the anchor empty; every later use of it is null-guarded.
                if (loader.Build(_standbyAnchor.transform, scale))
                {
                    _standbyVisual = loader;
                }
                else
                {
                    loader.Dispose();
                }
            }

            // Starts in standby: the quad is hidden and the anchor is shown until Tick sees a
            // ready feed.
            ApplyLiveVisibility(false);
            UpdateQuadScale();
            _log?.LogInfo("[Visual:Live2D] 已就绪（Spout2 实时透明画面模式，未连接时自动以默认小鱼占位）。");
            return true;
        }

        public void SetBaseColor(Color color)
        {
            // Alpha is forced to 1 so the standby fish stays opaque whatever alpha the caller
            // passes.
            color.a = 1f;
            _standbyColor = color;
            if (_standbyVisual is GlbVisualLoader loader)
            {
                loader.SetBaseColor(color);
            }
        }

        public void SetWorldQuadSuppressed(bool suppressed)
        {
            if (_worldQuadSuppressed == suppressed) return;
            _worldQuadSuppressed = suppressed;
            // Reapplies with current readiness, so the quad appears or hides immediately rather
            // than on the next state change.
            ApplyLiveVisibility(IsLiveFeedReady);
        }

        public void Tick(float deltaTime, Vector3 velocity, Camera mainCamera)
        {
            if (_root == null) return;
            _animTime += deltaTime;
            bool live = IsLiveFeedReady;
            if (live != _showingLiveQuad)
            {
                ApplyLiveVisibility(live);
            }

            if (live)
            {
                if (!_worldQuadSuppressed)
                {
                    BindTextureIfNeeded(_spout.FullBodyTexture);
                    UpdateQuadScale();

                    // Billboard：Quad 正面朝向相机。
                    if (mainCamera != null)
                    {
                        Vector3 dirFromCam = _root.transform.position - mainCamera.transform.position;
                        // Skips the rotation when the camera sits on the root, where the direction
                        // would be a zero vector.
                        if (dirFromCam.sqrMagnitude > 0.0001f)
                        {
                            // The forward axis points away from the camera, which turns the quad's
                            // visible face toward it.
                            _root.transform.rotation = Quaternion.LookRotation(dirFromCam.normalized, Vector3.up);
                        }
                    }

                    // 仅在 Z 轴上旋转：wiggle 为小幅正弦摆动（±2.2°），tilt 随相机横向速度倾斜（±8°）。
                    float wiggle = Mathf.Sin(_animTime * 1.9f) * 2.2f;
                    // Tilt comes from sideways speed relative to the camera: a dot product of 2
                    // gives -3.6°, and 5 gives -9°, clamped to -8°.
                    float tilt = mainCamera != null ? Mathf.Clamp(-Vector3.Dot(velocity, mainCamera.transform.right) * 1.8f, -8f, 8f) : 0f;
                    if (_quadTransform != null)
                    {
                        // Only the quad child spins in Z; the root keeps the billboard rotation.
                        _quadTransform.localRotation = Quaternion.Euler(0f, 0f, wiggle + tilt);
                    }
                }
            }
            else if (_standbyVisual != null)
            {
                // Clears any billboard rotation left on the root so the standby fish is driven
                // from an unrotated parent.
                _root.transform.localRotation = Quaternion.identity;
                _standbyVisual.Tick(deltaTime, velocity, mainCamera);
            }
        }

        public void SetExpression(string expression)
        {
            // Expressions only reach the standby fish; the live quad ignores them.
            _standbyVisual?.SetExpression(expression);
        }

        public void Dispose()
        {
            if (_standbyVisual != null)
            {
                _standbyVisual.Dispose();
                _standbyVisual = null;
            }
            if (_root != null)
            {
                // Destroying the root also destroys the quad and anchor children, so those fields
                // are simply nulled below; the material is a separate asset and needs its own
                // Destroy.
                UnityEngine.Object.Destroy(_root);
                _root = null;
            }
            if (_material != null)
            {
                UnityEngine.Object.Destroy(_material);
                _material = null;
            }
            _quadGo = null;
            _quadTransform = null;
            _quadRenderer = null;
            _standbyAnchor = null;
            _showingLiveQuad = false;
        }

        private void ApplyLiveVisibility(bool live)
        {
            _showingLiveQuad = live;
            // The quad depends on both flags, but the anchor depends only on live, so suppression
            // during a live feed shows neither.
            bool showQuad = live && !_worldQuadSuppressed;
            if (_quadGo != null && _quadGo.activeSelf != showQuad) _quadGo.SetActive(showQuad);
            // An anchor whose active state equals live is in the wrong state, so it is flipped to
            // !live.
            if (_standbyAnchor != null && _standbyAnchor.activeSelf == live)
                _standbyAnchor.SetActive(!live);
        }

        private void BindTextureIfNeeded(Texture tex)
        {
            if (tex == null) return;
            if (_material != null)
            {
                // Both the _BaseMap and _MainTex texture slots are covered, whichever the shader
                // exposes, and each is only set when it differs from the incoming frame.
                if (_material.HasProperty("_BaseMap") && _material.GetTexture("_BaseMap") != tex)
                    _material.SetTexture("_BaseMap", tex);
                if (_material.HasProperty("_MainTex") && _material.GetTexture("_MainTex") != tex)
                    _material.SetTexture("_MainTex", tex);
            }
            // If something replaced the renderer's material, the frame is bound to that material
            // as well.
            if (_quadRenderer != null && _quadRenderer.sharedMaterial != null && _quadRenderer.sharedMaterial != _material)
            {
                var sharedMat = _quadRenderer.sharedMaterial;
                if (sharedMat.HasProperty("_BaseMap") && sharedMat.GetTexture("_BaseMap") != tex) sharedMat.SetTexture("_BaseMap", tex);
                if (sharedMat.HasProperty("_MainTex") && sharedMat.GetTexture("_MainTex") != tex) sharedMat.SetTexture("_MainTex", tex);
            }
        }

        private void UpdateQuadScale()
        {
            if (_quadTransform == null) return;
            // A BodyAspect of 0.5 with height 0.62 gives a 0.31 × 0.62 quad; a value outside
            // 0.35–1.8 is clamped, and without a receiver 0.78 is used.
            float aspect = _spout != null ? Mathf.Clamp(_spout.BodyAspect, 0.35f, 1.8f) : 0.78f;
            _quadTransform.localScale = new Vector3(_baseHeight * aspect, _baseHeight, 1f);
        }
    }
}

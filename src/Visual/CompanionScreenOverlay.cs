/*
 * Draws one companion texture on a screen-space overlay canvas, either at the projected screen
 * position of a world point or docked at a screen edge. The canvas hierarchy is built lazily on
 * first render and shared by both render paths. Each frame the caller runs one render method,
 * which sizes, positions and rotates the holder rect, then sets the group alpha through
 * SetVisibleInternal. Shared state links frames: _animTime drives every sway, shake and pulse, and
 * _wasVisible decides whether occlusion alpha snaps or fades. After Dispose, every render call
 * only hides.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace PeakCompanion.Visual
{
    /// <summary>
    /// 2D Canvas 抠图叠加层。
    /// 将活跃外观的纹理贴在屏幕上，色调随环境变化，
    /// 且在被地形/道具遮挡时淡出以防穿透感。
    /// </summary>
    public sealed class CompanionScreenOverlay : IDisposable
    {
        /// <summary>
        /// Root of the overlay, kept across scene loads by DontDestroyOnLoad; only Dispose destroys
        /// it.
        /// </summary>
        private GameObject _canvasGo;
        private Canvas _canvas;
        private GameObject _holderGo;
        private RectTransform _holderRect;
        private CanvasGroup _canvasGroup;
        private RawImage _rawImage;

        /// <summary>
        /// Occlusion fade factor from 0 to 1. In projected mode it moves toward 0 or 1 each frame;
        /// side docking forces it to 1.
        /// </summary>
        private float _occlusionAlpha = 1f;
        /// <summary>
        /// Animation clock built from clamped frame deltas. The bob, breath, throw shake and ghost
        /// pulse all read it.
        /// </summary>
        private float _animTime = 0f;
        /// <summary>
        /// Whether the previous frame was shown. When false, the next projected frame snaps the
        /// occlusion alpha instead of fading from an old value.
        /// </summary>
        private bool _wasVisible = false;
        private bool _disposed = false;

        public bool IsShowing { get; private set; }
        public bool IsSideDocked { get; private set; }
        public bool HasBubbleAnchor { get; private set; }
        /// <summary>
        /// Screen point just above the image's top edge, normalized to 0..1 on each axis;
        /// meaningful only while HasBubbleAnchor is true.
        /// </summary>
        public Vector2 BubbleAnchorNormalizedPos { get; private set; }

        private void EnsureCreated()
        {
            // Returns once disposed or already built. If Unity has destroyed the canvas or the
            // image, the null check fails and the hierarchy is built again.
            if (_disposed || (_canvasGo != null && _rawImage != null)) return;

            _canvasGo = new GameObject("PeakCompanion_FlatOverlayCanvas");
            UnityEngine.Object.DontDestroyOnLoad(_canvasGo);

            _canvas = _canvasGo.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = -5; // 置于其它 UI 之下
            _canvas.pixelPerfect = false;

            var scaler = _canvasGo.AddComponent<CanvasScaler>();
            // Constant pixel size at scale 1 makes one canvas unit equal one screen pixel, so the
            // pixel sizes and Screen-based positions computed later apply directly.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            scaler.scaleFactor = 1.0f;
            scaler.referencePixelsPerUnit = 100f;

            _holderGo = new GameObject("FlatCompanionPresenter");
            _holderGo.transform.SetParent(_canvasGo.transform, false);
            _holderRect = _holderGo.AddComponent<RectTransform>();
            // Both anchors sit at the bottom-left corner, so anchoredPosition is a screen pixel
            // position with the origin at bottom-left. This matches WorldToScreenPoint. The
            // centered pivot makes that position the image's center.
            _holderRect.anchorMin = Vector2.zero;
            _holderRect.anchorMax = Vector2.zero;
            _holderRect.pivot = new Vector2(0.5f, 0.5f);
            _holderRect.anchoredPosition = Vector2.zero;
            // Initial size only; every render overwrites it.
            _holderRect.sizeDelta = new Vector2(256f, 320f);

            _canvasGroup = _holderGo.AddComponent<CanvasGroup>();
            // The overlay never takes input or blocks raycasts, and it starts fully transparent.
            _canvasGroup.interactable = false;
            _canvasGroup.blocksRaycasts = false;
            _canvasGroup.alpha = 0f;

            _rawImage = _holderGo.AddComponent<RawImage>();
            _rawImage.color = Color.white;
            _rawImage.raycastTarget = false;
            _rawImage.uvRect = new Rect(0f, 0f, 1f, 1f);

            // Stays inactive until the first visible render.
            _holderGo.SetActive(false);
        }

        /// <summary>
        /// 将平面贴图按世界坐标投影到屏幕上绘制，被地形/墙面遮挡时自动淡出。
        /// </summary>
        public void RenderWorldProjected(Texture texture, float aspect, Vector3 worldCenterPos, float worldHeight,
                                         Camera activeCam, Vector3 velocity, float extraRollDeg,
                                         bool ghostMode, Color baseColor, Color envTint, bool skipOcclusion,
                                         int occludeMask, float dt, Transform ignoreRootA = null, Transform ignoreRootB = null, Transform ignoreRootC = null)
        {
            // Missing texture or camera, or a zero-sized screen, hides the image instead of
            // drawing.
            if (_disposed || texture == null || activeCam == null || Screen.width <= 0 || Screen.height <= 0)
            {
                Hide();
                return;
            }

            EnsureCreated();
            // A long frame hitch advances the animation by at most 0.1 s.
            _animTime += Mathf.Clamp(dt, 0.0001f, 0.1f);
            IsSideDocked = false;

            Vector3 screenPt = activeCam.WorldToScreenPoint(worldCenterPos);
            // The z of the screen point is the distance along the camera's forward axis; a point
            // behind the camera gives a negative value.
            float depth = screenPt.z;

            if (depth <= 0.14f || depth > 42f) // 近端截断 + 远端隐藏
            {
                Hide();
                return;
            }

            // Aspect is width over height, clamped so extreme textures cannot become needle-thin
            // or huge.
            float safeAspect = Mathf.Clamp(aspect, 0.35f, 1.85f);
            // This holds the tangent of half the clamped vertical field of view, not an angle in
            // radians.
            float tanHalfFov = Mathf.Tan(Mathf.Clamp(activeCam.fieldOfView, 30f, 120f) * 0.5f * Mathf.Deg2Rad);
            // At distance d, the camera sees a world height of 2·d·tan(fov/2). Dividing the
            // object's height by that gives its screen fraction. Example: height 1, depth 5, fov
            // 60: 1 / (2·5·0.577) ≈ 0.173, times 1080 ≈ 187 px. The 0.08 floor keeps the division
            // bounded.
            float worldHeightPx = Mathf.Clamp(worldHeight, 0.22f, 2.4f) / Mathf.Max(0.08f, 2f * depth * tanHalfFov) * Screen.height;
            // Height is kept between 48 px and 60% of the screen; width follows from the aspect,
            // between 32 px and 56% of the screen width.
            worldHeightPx = Mathf.Clamp(worldHeightPx, 48f, Screen.height * 0.6f);
            float worldWidthPx = Mathf.Clamp(worldHeightPx * safeAspect, 32f, Screen.width * 0.56f);

            // 完全离屏时直接不绘制
            if (screenPt.x + worldWidthPx * 0.5f < -24f || screenPt.x - worldWidthPx * 0.5f > Screen.width + 24f || screenPt.y + worldHeightPx * 0.5f < -24f || screenPt.y - worldHeightPx * 0.5f > Screen.height + 24f)
            {
                Hide();
                return;
            }

            // 遮挡测试（忽略指定的根节点）
            bool blocked = false;
            // The occlusion ray is skipped when the caller asks, or when the object is 0.45 or
            // closer to the camera.
            if (!skipOcclusion && depth > 0.45f)
            {
                Vector3 camPos = activeCam.transform.position;
                Vector3 dirToObj = worldCenterPos - camPos;
                float dist = dirToObj.magnitude;
                // The ray stops 0.24 short of the center, so geometry at the object itself is not
                // counted. If the remaining length is 0.18 or less, no test runs.
                float rayMax = dist - 0.24f;
                if (rayMax > 0.18f)
                {
                    blocked = IsOccludedIgnoringSelf(camPos, dirToObj.normalized, rayMax, occludeMask, ignoreRootA, ignoreRootB, ignoreRootC);
                }
            }

            // On the first visible frame, alpha jumps straight to the target.
            if (!_wasVisible)
            {
                _occlusionAlpha = blocked ? 0f : 1f;
            }
            else
            {
                // Alpha moves 7.5 per second, so a full fade takes about 0.13 s. The step per
                // frame is capped by the clamped delta.
                float speed = Mathf.Clamp(dt, 0.001f, 0.1f) * 7.5f;
                _occlusionAlpha = Mathf.MoveTowards(_occlusionAlpha, blocked ? 0f : 1f, speed);
            }

            // Full opacity up to depth 28, then a linear fade reaching 0 at 42, the far cutoff.
            // Example: depth 35 gives 1 − 7/14 = 0.5.
            float distFade = depth <= 28f ? 1f : Mathf.Clamp01(1f - (depth - 28f) / 14f);
            float finalAlpha = _occlusionAlpha * distFade;

            // A nearly transparent result hides the image, which also clears _wasVisible. The next
            // visible frame therefore snaps its alpha.
            if (finalAlpha <= 0.01f)
            {
                SetVisibleInternal(false, 0f);
                HasBubbleAnchor = false;
                return;
            }

            // 采样迷雾
            EnvironmentLightingSampler.SampleFog(worldCenterPos, depth, out Color fogColor, out float fogIntensity);
            // Fog color replaces the environment tint by up to 72% of the sampled fog intensity.
            Color envTintColor = Color.Lerp(envTint, fogColor, fogIntensity * 0.72f);

            BindTextureAndTint(texture, ghostMode, baseColor, envTintColor);

            // 微动摇 + 拖拽倾斜
            float bobY = Mathf.Sin(_animTime * 1.9f) * 1.8f;
            // Motion along the camera's right axis tilts the image the other way, limited to
            // ±6.5°. Example: 3 units/s to the right gives −4.05°.
            float pullRoll = Mathf.Clamp(-Vector3.Dot(velocity, activeCam.transform.right) * 1.35f, -6.5f, 6.5f);

            _holderRect.anchoredPosition = new Vector2(screenPt.x, screenPt.y);
            _holderRect.sizeDelta = new Vector2(worldWidthPx, worldHeightPx);
            // Reset because the side-docked path may have left a squash scale.
            _holderRect.localScale = Vector3.one;
            _holderRect.localRotation = Quaternion.Euler(0f, 0f, bobY + pullRoll + extraRollDeg);

            SetVisibleInternal(true, finalAlpha);

            // 导出气泡对接点（立绘头顶）
            if (depth <= 28f && finalAlpha >= 0.25f)
            {
                HasBubbleAnchor = true;
                float normX = Mathf.Clamp01(screenPt.x / Screen.width);
                float normY = Mathf.Clamp01((screenPt.y + worldHeightPx * 0.5f + 10f) / Screen.height);
                BubbleAnchorNormalizedPos = new Vector2(normX, normY);
            }
            else
            {
                HasBubbleAnchor = false;
            }
        }

        /// <summary>
        /// 将全身立绘贴在屏幕侧边。
        /// </summary>
        public void RenderSideDocked(Texture texture, float aspect, int sideSign, float companionScale,
                                     float attachElapsedSec, bool isChargingThrow, float throwCharge,
                                     bool avoidBottomLeftCard, bool ghostMode, Color baseColor, Color envTint, float dt)
        {
            if (_disposed || texture == null || Screen.width <= 0 || Screen.height <= 0)
            {
                Hide();
                return;
            }

            EnsureCreated();
            _animTime += Mathf.Clamp(dt, 0.0001f, 0.1f);
            // Held at 1, so a later projected frame that follows a docked one fades from full
            // opacity.
            _occlusionAlpha = 1f;
            IsSideDocked = true;

            float safeAspect = Mathf.Clamp(aspect, 0.35f, 1.85f);
            // Scale is measured against 0.34 as the base size. Example: scale 0.34 on a 1080 px
            // screen gives 0.34·1080 ≈ 367 px, inside the 175 px to 54% limits.
            float compactScale = Mathf.Clamp(companionScale / 0.34f, 0.68f, 1.5f);
            float worldHeightPx = Mathf.Clamp(Screen.height * 0.34f * compactScale, 175f, Screen.height * 0.54f);
            float worldWidthPx = Mathf.Clamp(worldHeightPx * safeAspect, 110f, Screen.width * 0.34f);
            // Gap to the screen edge: 1.6% of the width, kept between 16 and 44 px.
            float edgePaddingPx = Mathf.Clamp(Screen.width * 0.016f, 16f, 44f);
            // A negative sideSign docks left; zero or positive docks right. On the left, the image
            // can be raised to 28.5% of the height when avoidBottomLeftCard is set.
            float footPaddingPx = sideSign >= 0
                ? Screen.height * 0.155f
                : Screen.height * (avoidBottomLeftCard ? 0.285f : 0.165f);

            // Places the center so the image's outer edge sits one padding width from the chosen
            // screen edge.
            float restX = sideSign < 0 ? edgePaddingPx + worldWidthPx * 0.5f : Screen.width - edgePaddingPx - worldWidthPx * 0.5f;
            // The center's height is capped at 68% of the screen.
            float restY = Mathf.Min(footPaddingPx + worldHeightPx * 0.5f, Screen.height * 0.68f);

            // 飞入 240ms cubic ease-out
            float normAttach = Mathf.Clamp01(attachElapsedSec / 0.24f);
            float ease = 1f - Mathf.Pow(1f - normAttach, 3f);
            float enterOffsetX = (sideSign < 0 ? -1f : 1f) * (worldWidthPx * 0.65f) * (1f - ease);
            float arcY = Mathf.Sin(normAttach * Mathf.PI) * 12f;

            // 呼吸微晃
            float breathY = Mathf.Sin(_animTime * 1.85f) * 3.8f;
            float breathLift = Mathf.Sin(_animTime * 1.25f) * 1.15f;

            float throwOffsetX = 0f, throwShakeX = 0f, throwShakeY = 0f;
            Vector3 scaleVec = new Vector3(1f, 1f, 1f);

            // At full charge the image leans 18 px toward its edge, shakes up to 4.5 px on each
            // axis, and squashes to 95.5% width and 103.5% height.
            if (isChargingThrow && throwCharge > 0.01f)
            {
                float normCharge = Mathf.Clamp01(throwCharge);
                throwOffsetX = (sideSign < 0 ? -1f : 1f) * normCharge * 18f; // 向抛投方向蓄势
                throwShakeX = Mathf.Sin(_animTime * 48f) * normCharge * 4.5f; // 高频蓄力震颤
                throwShakeY = Mathf.Cos(_animTime * 54f) * normCharge * 4.5f;
                scaleVec = new Vector3(1f - normCharge * 0.045f, 1f + normCharge * 0.035f, 1f); // 收缩蓄力
            }

            float finalPosX = restX + enterOffsetX + throwOffsetX + throwShakeX;
            float finalPosY = restY + arcY + breathY + throwShakeY;

            // Only 36% of the environment tint is applied from white, so a docked image stays
            // brighter than a projected one.
            Color envTintColor = Color.Lerp(Color.white, envTint, 0.36f);
            BindTextureAndTint(texture, ghostMode, baseColor, envTintColor);

            _holderRect.anchoredPosition = new Vector2(finalPosX, finalPosY);
            _holderRect.sizeDelta = new Vector2(worldWidthPx, worldHeightPx);
            _holderRect.localScale = scaleVec;
            _holderRect.localRotation = Quaternion.Euler(0f, 0f, breathLift);

            // Opacity rises from 0.45 to 1 together with the slide-in ease.
            SetVisibleInternal(true, Mathf.Lerp(0.45f, 1f, ease));

            // Always set when docked; the anchor is 12 px above the top edge.
            HasBubbleAnchor = true;
            float normX = Mathf.Clamp01(finalPosX / Screen.width);
            float normY = Mathf.Clamp01((finalPosY + worldHeightPx * 0.5f + 12f) / Screen.height);
            BubbleAnchorNormalizedPos = new Vector2(normX, normY);
        }

        /// <summary>
        /// Casts from the camera and checks every hit. Any non-trigger collider outside the three
        /// ignored roots and their children counts as a blocker.
        /// </summary>
        private static bool IsOccludedIgnoringSelf(Vector3 origin, Vector3 dir, float maxDist, int occludeMask, Transform ignoreA, Transform ignoreB, Transform ignoreC)
        {
            try
            {
                RaycastHit[] hits = UnityEngine.Physics.RaycastAll(origin, dir, maxDist, occludeMask, QueryTriggerInteraction.Ignore);
                if (hits == null || hits.Length == 0) return false;

                for (int i = 0; i < hits.Length; i++)
                {
                    Collider col = hits[i].collider;
                    if (col == null || col.isTrigger) continue;
                    Transform tCol = col.transform;

                    // 忽略指定的根节点及其子节点
                    if (ignoreA != null && (tCol == ignoreA || tCol.IsChildOf(ignoreA))) continue;
                    if (ignoreB != null && (tCol == ignoreB || tCol.IsChildOf(ignoreB))) continue;
                    if (ignoreC != null && (tCol == ignoreC || tCol.IsChildOf(ignoreC))) continue;

                    return true;
                }
            }
            catch { }
            // Any exception during the cast leaves the result false, so the image is treated as
            // visible.
            return false;
        }

        /// <summary>
        /// Clears the dock and bubble flags and hides the image. It also works before the canvas
        /// exists, because SetVisibleInternal checks for null.
        /// </summary>
        public void Hide()
        {
            IsSideDocked = false;
            HasBubbleAnchor = false;
            SetVisibleInternal(false, 0f);
        }

        /// <summary>
        /// The texture is reassigned only when it changes. Image alpha is fixed at 1 in normal
        /// mode, so the CanvasGroup alone controls fading.
        /// </summary>
        private void BindTextureAndTint(Texture texture, bool ghostMode, Color baseColor, Color envTint)
        {
            if (_rawImage == null) return;
            if (_rawImage.texture != texture)
            {
                _rawImage.texture = texture;
            }

            if (ghostMode)
            {
                // Ghost mode moves the base color 62% toward a pale cyan, and its alpha pulses
                // between 0.5 and 0.72.
                float pulse = 0.5f + 0.5f * Mathf.Sin(_animTime * 2.1f);
                var ghostTint = Color.Lerp(baseColor, new Color(0.76f, 0.95f, 1f, 1f), 0.62f);
                ghostTint.a = Mathf.Lerp(0.5f, 0.72f, pulse);
                _rawImage.color = ghostTint;
            }
            else
            {
                envTint.a = 1f;
                _rawImage.color = envTint;
            }
        }

        /// <summary>
        /// Records the shown state for IsShowing and the next frame's fade logic. The GameObject is
        /// toggled only when its active state differs.
        /// </summary>
        private void SetVisibleInternal(bool visible, float alpha)
        {
            IsShowing = visible;
            _wasVisible = visible;
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = visible ? Mathf.Clamp01(alpha) : 0f;
            }
            if (_holderGo != null && _holderGo.activeSelf != visible)
            {
                _holderGo.SetActive(visible);
            }
        }

        /// <summary>
        /// Repeated calls do nothing. Once disposed, EnsureCreated no longer builds anything, and
        /// the render methods hide at their first check.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            IsShowing = false;
            IsSideDocked = false;
            HasBubbleAnchor = false;
            if (_canvasGo != null)
            {
                UnityEngine.Object.Destroy(_canvasGo);
                _canvasGo = null;
            }
            _canvas = null;
            _holderGo = null;
            _holderRect = null;
            _canvasGroup = null;
            _rawImage = null;
        }
    }
}

/*
 * Shows notifications in the game's own banner style. It clones the fog-rises or lava-rises banner
 * from GUIManager and strips every behaviour except UI graphics, layout and masks. It also
 * disables animators, removes audio, and keeps a single TextMeshPro label. The clone is built
 * lazily by EnsurePrewarmed and stays inactive until Show sets the text and timing. Tick must run
 * every frame to fade in, hold, fade out and finally hide the banner, using unscaled time. Dispose
 * destroys the clone, and a later EnsurePrewarmed can build it again.
 */
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakCompanion.UI
{
    /// <summary>
    /// 使用《PEAK》原生风格的通知横幅：克隆游戏的迷雾/熔岩上涨横幅模板，
    /// 剥离其中的声音与动画组件，只保留<b>视觉层</b>。
    /// 若原生字体缺少中文字形，则改用 <see cref="WorldBubbleUI"/> 共享的 CJK 字体。
    /// </summary>
    public sealed class NativeBannerUI
    {
        private readonly ManualLogSource _log;
        private GameObject _cloneRoot;
        private CanvasGroup _canvasGroup;
        private TextMeshProUGUI _label;
        private RectTransform _rootRect;
        /// <summary>
        /// Set only once a template was found, so a missing GUIManager or template does not count
        /// as an attempt.
        /// </summary>
        private bool _prewarmAttempted;
        private bool _active;
        /// <summary>
        /// Both timestamps are in Time.unscaledTime seconds; _holdUntil is measured from _shownAt,
        /// so the 0.38 s entry counts toward the hold.
        /// </summary>
        private float _shownAt;
        private float _holdUntil;
        /// <summary>
        /// Captured from the clone so the entry pop multiplies the native scale instead of
        /// replacing it.
        /// </summary>
        private Vector3 _baseScale = Vector3.one;
        private float _fadeOutSec = 0.85f;

        /// <summary>
        /// Dispose clears all three references, so a torn-down or half-built banner reports not
        /// ready.
        /// </summary>
        public bool IsReady => _cloneRoot != null && _label != null && _canvasGroup != null;
        public bool IsActive => _active;

        public NativeBannerUI(ManualLogSource log)
        {
            _log = log;
        }

        public void EnsurePrewarmed()
        {
            // Skips a rebuild only while GUIManager still offers no template; if a template exists
            // but an earlier build failed, the build is tried again on each call.
            if (IsReady) return;
            // 已尝试过且 GUIManager 模板仍不可用时，不再重复尝试
            if (_prewarmAttempted && (GUIManager.instance == null ||
                                      (GUIManager.instance.fogRises == null && GUIManager.instance.lavaRises == null)))
                return;
            TryBuildFromNativeTemplate();
        }

        public bool Show(string text, float holdSec, Color? tintOverride = null)
        {
            // Returns false so the caller can fall back to another way of showing the message.
            if (string.IsNullOrWhiteSpace(text)) return false;
            EnsurePrewarmed();
            if (!IsReady) return false;

            _label.text = text.Trim();
            _label.color = tintOverride ?? new Color(1f, 0.93f, 0.66f, 1f);
            _active = true;
            _shownAt = Time.unscaledTime;
            // Out-of-range holds are clamped; for example, 0.5 gives 1.8 s and 20 gives 8 s.
            _holdUntil = _shownAt + Mathf.Clamp(holdSec, 1.8f, 8f);
            _fadeOutSec = 0.85f;
            // Starting at zero lets Tick fade the banner in rather than pop it.
            _canvasGroup.alpha = 0f;
            if (!_cloneRoot.activeSelf) _cloneRoot.SetActive(true);
            // Moves the clone after its siblings under the shared parent, so it draws on top of
            // them.
            _cloneRoot.transform.SetAsLastSibling();
            return true;
        }

        public void HideImmediately()
        {
            _active = false;
            if (_canvasGroup != null) _canvasGroup.alpha = 0f;
            if (_cloneRoot != null && _cloneRoot.activeSelf) _cloneRoot.SetActive(false);
        }

        public void Tick()
        {
            if (!IsReady)
            {
                // Each frame retries the build until the game's template exists.
                EnsurePrewarmed();
                return;
            }

            if (!_active) return;

            float now = Time.unscaledTime;
            float alpha;
            float extraScale = 1f;

            float enter = now - _shownAt;
            // Quadratic ease-out over 0.38 s: at 0.19 s, t = 0.5 and ease = 0.75, giving alpha
            // 0.75 and scale 1.0125.
            if (enter < 0.38f)
            {
                float t = Mathf.Clamp01(enter / 0.38f);
                float ease = 1f - (1f - t) * (1f - t);
                alpha = ease;
                extraScale = Mathf.Lerp(1.05f, 1f, ease);
            }
            else if (now <= _holdUntil)
            {
                alpha = 1f;
            }
            else
            {
                float fadeT = now - _holdUntil;
                // Linear fade: 0.425 s past the hold with the 0.85 s fade gives alpha 0.5; the 0.2
                // s floor keeps the divisor above zero.
                alpha = Mathf.Clamp01(1f - fadeT / Mathf.Max(0.2f, _fadeOutSec));
                // Near-zero alpha counts as finished, so the clone is deactivated instead of
                // lingering invisibly.
                if (alpha <= 0.002f)
                {
                    HideImmediately();
                    return;
                }
            }

            _canvasGroup.alpha = alpha;
            // After the entry phase, extraScale is 1, which restores the native scale.
            if (_rootRect != null) _rootRect.localScale = _baseScale * extraScale;
        }

        private void TryBuildFromNativeTemplate()
        {
            try
            {
                if (GUIManager.instance == null) return;
                // 优先使用迷雾上涨横幅模板，其次熔岩上涨横幅模板
                GameObject template = GUIManager.instance.fogRises != null
                    ? GUIManager.instance.fogRises
                    : GUIManager.instance.lavaRises;
                if (template == null) return;

                _prewarmAttempted = true;
                // Clone inactive first so Awake/OnEnable never runs banner animations/audio.
                bool wasActive = template.activeSelf;
                // The template is deactivated before Instantiate so the clone is created inactive
                // and its Awake/OnEnable does not run yet; the template's state is restored right
                // after.
                template.SetActive(false);
                _cloneRoot = Object.Instantiate(template, template.transform.parent);
                _cloneRoot.name = "PeakCompanion_NativeBanner";
                template.SetActive(wasActive);

                // Animator, Animation and AudioSource derive from Behaviour, not MonoBehaviour, so
                // the strip step leaves them and they are handled separately below.
                StripNonVisualBehaviours(_cloneRoot);

                // Disable any remaining Animator/Animation components.
                foreach (var b in _cloneRoot.GetComponentsInChildren<Behaviour>(true))
                {
                    if (b == null) continue;
                    string n = b.GetType().Name;
                    if (n == "Animator" || n == "Animation")
                        b.enabled = false;
                }

                foreach (var audio in _cloneRoot.GetComponentsInChildren<AudioSource>(true))
                    Object.Destroy(audio);

                // A CanvasGroup fades the whole hierarchy at once; being non-interactable and not
                // blocking raycasts keeps the banner from catching clicks.
                _canvasGroup = _cloneRoot.GetComponent<CanvasGroup>();
                if (_canvasGroup == null)
                    _canvasGroup = _cloneRoot.AddComponent<CanvasGroup>();
                _canvasGroup.interactable = false;
                _canvasGroup.blocksRaycasts = false;
                _canvasGroup.alpha = 0f;

                _rootRect = _cloneRoot.GetComponent<RectTransform>();
                if (_rootRect != null) _baseScale = _rootRect.localScale;

                // Images are also made non-raycast so no part of the banner intercepts input.
                foreach (var image in _cloneRoot.GetComponentsInChildren<Image>(true))
                    image.raycastTarget = false;

                var labels = _cloneRoot.GetComponentsInChildren<TextMeshProUGUI>(true);
                // Without any text component the banner is useless, so the clone is destroyed and
                // IsReady stays false.
                if (labels == null || labels.Length == 0)
                {
                    Dispose();
                    return;
                }

                // Only the first label is used; the others are hidden so leftover native text does
                // not show.
                _label = labels[0];
                for (int i = 1; i < labels.Length; i++)
                    labels[i].gameObject.SetActive(false);

                bool nativeCjk = false;
                try
                {
                    // The font must contain all three sample Chinese glyphs; a null font or any
                    // exception leaves nativeCjk false and the shared CJK font is used instead.
                    nativeCjk = _label.font != null
                                && _label.font.HasCharacter('小', true, true)
                                && _label.font.HasCharacter('光', true, true)
                                && _label.font.HasCharacter('篝', true, true);
                }
                catch { }

                if (!nativeCjk)
                {
                    // 原生字体缺少中文字形 → 改用共享的 CJK 字体
                    var cjk = WorldBubbleUI.GetSharedCjkTmpFont(_log);
                    if (cjk != null) _label.font = cjk;
                }
                else if (_label.font != null && _label.font.atlasTextures != null)
                {
                    // 原生字体可用：让其 Atlas 纹理不受 mipmap 限制影响
                    for (int i = 0; i < _label.font.atlasTextures.Length; i++)
                    {
                        if (_label.font.atlasTextures[i] != null)
                            _label.font.atlasTextures[i].ignoreMipmapLimit = true;
                    }
                }

                // The size scales from the native size and is clamped: a native 60 gives 34.8,
                // clamped to 32, while a size of 8 or less falls back to 46, giving about 26.7.
                float nativeHint = _label.fontSize > 8f ? _label.fontSize : 46f;
                _label.enableAutoSizing = false;
                _label.fontSize = Mathf.Clamp(nativeHint * 0.58f, 22f, 32f);
                _label.alignment = TextAlignmentOptions.Center;
                _label.textWrappingMode = TextWrappingModes.Normal;
                _label.overflowMode = TextOverflowModes.Overflow;
                _label.raycastTarget = false;
                _label.text = string.Empty;

                var labelRect = _label.rectTransform;
                // Only a positive width under 860 is widened, with the height raised to at least
                // 72; a zero or negative width is left unchanged.
                if (labelRect != null && labelRect.sizeDelta.x > 0f && labelRect.sizeDelta.x < 860f)
                    labelRect.sizeDelta = new Vector2(860f, Mathf.Max(labelRect.sizeDelta.y, 72f));

                // The banner stays hidden until Show activates it.
                _cloneRoot.SetActive(false);
                _log?.LogInfo($"[UI] 已克隆并预热《PEAK》原生风格通知横幅（fontSize={_label.fontSize:F0}, nativeCjk={nativeCjk}）。");
            }
            catch (System.Exception ex)
            {
                _log?.LogDebug($"[UI] 克隆原生通知横幅失败（自动回退内建横幅）: {ex.Message}");
                // Any failure destroys the partial clone, and the banner reports not ready.
                Dispose();
            }
        }

        private static void StripNonVisualBehaviours(GameObject root)
        {
            // 销毁原生横幅声音/生命周期动画组件，只保留 canvas/文本/图片
            foreach (var mb in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                // Graphics, layout, mesh effects and masks are what draw and arrange the banner;
                // every other MonoBehaviour, including the native banner scripts, is destroyed.
                if (mb is Graphic || mb is LayoutGroup || mb is ContentSizeFitter || mb is BaseMeshEffect ||
                    mb is Mask || mb is RectMask2D)
                    continue;
                Object.Destroy(mb);
            }
        }

        /// <summary>
        /// Resets the state so IsReady becomes false and a later EnsurePrewarmed can rebuild.
        /// </summary>
        public void Dispose()
        {
            _active = false;
            if (_cloneRoot != null)
            {
                Object.Destroy(_cloneRoot);
                _cloneRoot = null;
            }

            _canvasGroup = null;
            _label = null;
            _rootRect = null;
        }
    }
}

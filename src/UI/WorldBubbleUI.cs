/*
 * Shows a companion's dialogue as a card-style speech bubble built from runtime UI objects, types
 * it out one character at a time with per-character blips, then holds it and fades it out. The
 * Show methods only set the text and timing state and make the bubble visible. Tick runs the
 * reveal, alpha and placement each frame, choosing one of four placements: a lower-left corner for
 * the portrait card, a caller-pinned normalized screen point, a world-depth path, or a
 * screen-space projection of this transform clamped inside the canvas. In the world-depth path the
 * bubble is rendered into an off-screen RenderTexture that FlatCompanionDepthRenderPass draws as a
 * quad. The HUD layer, the fallback and cutscene overlay canvases, the sprites and the CJK fonts
 * are static and shared by every instance, while each instance owns its own bubble hierarchy and
 * bake rig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using PeakCompanion.Audio;
using PeakCompanion.Visual;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakCompanion.UI
{
    /// <summary>
    /// HUD 投影对话气泡（深色圆角面板 + 金色描边 + 底部指向箭头）。
    ///
    /// - 气泡挂在游戏 HUD 画布下的专用图层（游戏 HUD 不可用时用独立兜底 Overlay 画布）。
    /// - 气泡每帧投影到小人的位置，并夹(clamp)在画布视口内，不会移出屏幕边缘。
    /// - 底部小指针指向小人；立绘卡贴角显示时隐藏。
    /// - 气泡大小随距离轻缩放；宽度按文本长度自适应，排版自动换行。
    /// - 逐字打字机揭示 + 逐字电子音。
    /// - 深度模式下气泡先渲染到 RenderTexture，再由深度 Pass 画成世界空间 Quad。
    /// </summary>
    public sealed class WorldBubbleUI : MonoBehaviour
    {
        // ---------- HUD 画布（共用一份，挂在游戏合法 HUD 层下） ----------
        private static Canvas  _sharedHudCanvas;
        /// <summary>
        /// The full-stretch bubble layer under the game HUD, or the fallback canvas's own rect;
        /// every instance parents its bubble here in the screen-space placements.
        /// </summary>
        private static RectTransform _sharedHudRect;
        /// <summary>
        /// True only while _sharedHudRect sits under the game's hudCanvasGroup; false on the
        /// fallback canvas, which lets EnsureHudBubbleAlive and Tick retry the game mount once the
        /// HUD exists.
        /// </summary>
        private static bool _sharedHudMountedOnGame;
        /// <summary>
        /// Overlay canvas used only until the game HUD is available; EnsureSharedHudCanvas later
        /// moves its children under the game HUD layer and destroys it.
        /// </summary>
        private static Canvas _fallbackStandaloneCanvas;

        /// <summary>过场时游戏 HUD 画布可能被禁用；此时气泡改挂到这个独立的 DontDestroyOnLoad Overlay 画布下，
        /// 过场中气泡也能正常投影。</summary>
        private static Canvas _cutsceneOverlayCanvas;
        /// <summary>
        /// Created lazily by EnsureCutsceneOverlayCanvas the first time SwitchBubbleParentToBake is
        /// asked for the cutscene overlay.
        /// </summary>
        private static RectTransform _cutsceneOverlayRect;

        // ---------- 精灵（运行时生成，圆角背景 + 指针） ----------
        private static Sprite _roundedCardSprite;
        /// <summary>
        /// Built once by EnsureSpritesBuilt and shared by all instances; the rounded sprite is
        /// nine-sliced and reused for the card, portrait frame, gold rim and portrait mask.
        /// </summary>
        private static Sprite _pointerTriSprite;

        // ---------- 字体（共用一份 CJK 字体，优先 TMP SDF，失败退回 UI.Text 动态字体） ----------
        private static TMP_FontAsset _cachedCjkTmpFont;
        /// <summary>
        /// True when _cachedCjkTmpFont came from an OS font file or family rather than from the
        /// game; while it is set ResolveCjkTmpFont keeps searching the game's fonts, so a native
        /// font can replace it later.
        /// </summary>
        private static bool _cachedFontIsOsFallback;
        /// <summary>
        /// Legacy UI.Text font used when no TMP font resolves; cached after the first success by
        /// ResolveOsUiFont.
        /// </summary>
        private static Font _cachedOsUiFont;
        /// <summary>
        /// Limits the OS font build in ResolveCjkTmpFont to one attempt per process, even if that
        /// attempt returned nothing.
        /// </summary>
        private static bool _cjkTmpAttempted;
        /// <summary>
        /// Untinted base colours for the active theme; ApplyCardVisualTheme sets them per mode and
        /// ApplyHudEnvTint multiplies them by the environment tint each frame, so they must keep
        /// the untinted values.
        /// </summary>
        private Color _baseCardBgColor = new Color(0.08f, 0.11f, 0.16f, 0.91f);
        private Color _baseTailColor = new Color(0.08f, 0.11f, 0.16f, 0.91f);
        private Color _baseBodyTextColor = new Color(0.98f, 0.98f, 0.99f, 1f);
        private Color _baseNameTextColor = new Color(0.98f, 0.84f, 0.48f, 1f);

        // ---------- 气泡画布 RT Bake 离屏 rig（深度世界气泡） ----------
        private const int BakeRtWidth  = 960;
        /// <summary>
        /// The RT's 960:760 ratio reduces to 24:19, the aspect given to the bake camera and passed
        /// to PrepareBubbleQuad in Tick, so these values and that ratio must change together.
        /// </summary>
        private const int BakeRtHeight = 760;
        private const float BakeUiScale = 1.65f;

        /// <summary>
        /// Cap on weighted units per bubble, where any char above 127 counts 2 and others count 1:
        /// about 320 CJK characters or 640 ASCII ones.
        /// </summary>
        private const int MaxBubbleWeightedUnits = 640;

        /// <summary>
        /// The bake rig and, while baking, the bubble hierarchy live on this layer; the bake
        /// camera's culling mask selects only bit 31.
        /// </summary>
        private const int BakeLayer = 31;
        /// <summary>
        /// Static so that every rig created by any instance gets a new slot number and therefore
        /// its own world position.
        /// </summary>
        private static int _bakeSlotCounter;
        /// <summary>
        /// Per-instance off-screen rig (camera, world-space canvas, RenderTexture) created by
        /// EnsureBakeRigCreated and torn down by DisposeBakeRig.
        /// </summary>
        private GameObject   _bakeRigGo;
        private Camera       _bakeCam;
        private Canvas       _bakeCanvas;
        private RenderTexture _bakeRt;
        /// <summary>
        /// True while the bubble root is parented to _bakeCanvas; EnsureHudBubbleAlive leaves the
        /// parent alone then, and DisposeBakeRig uses it to rescue the bubble before destroying the
        /// rig.
        /// </summary>
        private bool _attachedToBakeCanvas;

        /// <summary>
        /// Always "head" or "hud_corner" after SetPlacementMode; "hud_corner" changes layout only
        /// while portrait card mode is also on.
        /// </summary>
        private string _placementMode = "head";

        private ManualLogSource _log;
        private CompanionSfxSynth _sfxSynth;
        /// <summary>
        /// Queried when a line is shown and before each blip; returning true silences the pop and
        /// blips but does not slow or stop the reveal.
        /// </summary>
        private Func<bool> _suppressBlipsFn;

        // ---------- 气泡节点 ----------
        private GameObject _bubbleRootGo;
        /// <summary>
        /// Root of this instance's bubble; anchored at its parent's centre with a bottom-centre
        /// pivot, so anchoredPosition places the bubble's bottom edge.
        /// </summary>
        private RectTransform _bubbleRootRect;
        /// <summary>
        /// CanvasGroup alpha is the bubble's visible opacity and also what IsShowing reads.
        /// </summary>
        private CanvasGroup  _canvasGroup;
        /// <summary>
        /// Card panel: AdjustPanelWidthForText sets its width while its ContentSizeFitter drives
        /// height; Tick reads its rect to clamp and to shrink the bake.
        /// </summary>
        private RectTransform _panelRect;
        private Image        _cardBgImage;
        private Outline      _cardOutline;
        /// <summary>
        /// Downward pointer drawn under the card; UpdateTailVisibility hides it for the corner
        /// portrait card.
        /// </summary>
        private GameObject   _tailGo;
        private Image        _tailImage;

        // ---------- 角色立绘卡片（cutscene 专用） ----------
        private bool _portraitCardMode;
        /// <summary>
        /// Portrait frame inside the card row, active only in portrait card mode.
        /// </summary>
        private GameObject _portraitFrameGo;
        private RawImage _portraitRawImage;
        /// <summary>
        /// Kept apart from the RawImage so BuildHudBubble can reapply the texture after the
        /// hierarchy is rebuilt.
        /// </summary>
        private Texture _portraitTexture;
        private Image _headerRuleImage;

        // 文字（TMP 优先 / UI.Text 备用）
        private TextMeshProUGUI _tmpText;
        /// <summary>
        /// Each build creates either the TMP pair or the legacy Text pair, chosen by _usingTmp; the
        /// other pair stays null.
        /// </summary>
        private Text _fallbackText;
        private TextMeshProUGUI _nameTmp;
        private Text _nameFallback;

        // ---------- 内容与时序 ----------
        private string _speakerName = string.Empty;
        /// <summary>
        /// The line after trimming; empty means no line is active, which Tick treats as the signal
        /// to hide and release any pending depth quad.
        /// </summary>
        private string _fullText = string.Empty;
        /// <summary>
        /// Lowercased expression passed to PlayCharacterBlip; blank input becomes "neutral".
        /// </summary>
        private string _currentExpression = "neutral";
        private float _customCharInterval; // >0 时打字机用此固定间隔
        /// <summary>
        /// Set per line from the suppressBlips argument; blocks blips for the whole line
        /// independently of the callback.
        /// </summary>
        private bool  _suppressBlipsForCurrentLine;

        /// <summary>
        /// Count of _fullText characters already shown; TMP uses it as maxVisibleCharacters, legacy
        /// Text as the substring length.
        /// </summary>
        private int _revealedCount;
        /// <summary>
        /// Unscaled time at which the next character appears; Tick advances it by per-character
        /// delays, not from the current time.
        /// </summary>
        private float _nextCharAt;
        /// <summary>
        /// Unscaled time before which no further blip plays.
        /// </summary>
        private float _nextBlipAt;
        /// <summary>
        /// Starts true so an instance with no line counts as finished typing.
        /// </summary>
        private bool _typingDone = true;
        /// <summary>
        /// Unscaled time after which fading starts; held 60 s ahead while typing, then set to
        /// finish time plus the hold.
        /// </summary>
        private float _visibleUntil;
        /// <summary>
        /// Overwritten by every ShowMessageInternal call; the field default only matters before the
        /// first line.
        /// </summary>
        private float _holdDurationAfterTyping = 6f;
        private float _fadeDuration = 0.55f;
        /// <summary>
        /// Local Y this transform is moved to every Tick; its world position is the projected point
        /// in screen space and the default depth anchor.
        /// </summary>
        private float _heightOffset = 0.52f;
        /// <summary>
        /// Chooses whether the reveal writes maxVisibleCharacters on TMP or rewrites legacy Text;
        /// set by BuildHudBubble from font resolution.
        /// </summary>
        private bool _usingTmp;

        // ---------- 每帧平滑 ----------
        private Vector2 _smoothedScreenPos;
        /// <summary>
        /// When false the next screen-space frame snaps to the target instead of easing; reset
        /// whenever parent, placement or visibility changes.
        /// </summary>
        private bool _hasSmoothedPos;

        // ---------- 打字机节奏：按字符类型给停顿 ----------
        private static float ComputeCharDelay(char ch, char nextCh)
        {
            // Returns the seconds to wait after revealing ch. nextCh only matters for an ASCII
            // dot, so "..." runs at 0.016 s per dot instead of the 0.048 full-stop pause. Example
            // "你好。": 0.026, 0.026, then 0.09.
            if (ch == ' ' || ch == '\t') return 0.002f;
            if (ch == '\n' || ch == '\r') return 0.045f;
            if (ch == '。' || ch == '！' || ch == '？' || ch == '…') return 0.09f;
            if (ch == '，' || ch == '、' || ch == '；' || ch == '：') return 0.055f;
            // Full-width punctuation is handled above; this branch covers ASCII only.
            if (ch <= 127)
            {
                if (ch == '.' && nextCh == '.') return 0.016f;
                if (ch == '.' || ch == '!' || ch == '?') return 0.048f;
                if (ch == ',' || ch == ';' || ch == ':') return 0.03f;
                return 0.008f;  // 普通字母/数字
            }
            // Every other char above 127, including CJK and kana.
            return 0.026f;  // 汉字/假名
        }

        /// <summary>权重近似（CJK 计 2、拉丁计 1），防止单条长句占满屏幕。</summary>
        private static int ComputeWeightedUnits(string text)
        {
            // Null or empty gives 0; "Hi你好" gives 1 + 1 + 2 + 2 = 6. Same weighting as
            // TrimToWeightedBudget and the width steps in AdjustPanelWidthForText.
            if (string.IsNullOrEmpty(text)) return 0;
            int n = 0;
            for (int i = 0; i < text.Length; i++) n += text[i] > 127 ? 2 : 1;
            return n;
        }

        /// <summary>随机对话不得整段无限塞进单气泡。</summary>
        private static string TrimToWeightedBudget(string text, int maxUnits, out int totalUnits)
        {
            // totalUnits reports the weight of the returned string, including the "..." when cut,
            // so the caller's hold time matches what is shown.
            totalUnits = 0;
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Index of the first character that would overflow the budget; stays -1 when the whole
            // text fits.
            int cutExclusive = -1;
            int acc = 0;
            for (int i = 0; i < text.Length; i++)
            {
                int w = text[i] > 127 ? 2 : 1;
                if (acc + w > maxUnits)
                {
                    cutExclusive = i;
                    break;
                }

                acc += w;
            }

            // Text fits: returned unchanged, with totalUnits equal to its full weight.
            if (cutExclusive < 0)
            {
                totalUnits = acc;
                return text;
            }

            // Backs off three characters for the three-unit "...". Example: 400 CJK characters
            // overflow at index 320 (acc 640), cut becomes 317, and the result is 317 CJK + "..."
            // = 637 units.
            int cut = Math.Max(0, cutExclusive - 3);
            // Word-boundary adjustment only when the cut lands on a non-space ASCII character past
            // index 24; CJK text has no spaces and is cut as is.
            if (cut > 24 && cut < text.Length && text[cut] <= 127 && !char.IsWhiteSpace(text[cut]))
            {
                // Searches backwards from cut over at most 24 characters; a space found at an
                // index above 16 becomes the cut so a Latin word is dropped whole. Example: 700
                // ASCII letters with spaces overflow at 640, cut 637, then move back to the last
                // space in 614..637.
                int sp = text.LastIndexOf(' ', cut, Math.Min(24, cut));
                if (sp > 16)
                {
                    cut = sp;
                }
            }

            // TrimEnd removes whitespace left before the cut so the "..." sits directly after the
            // last word.
            string trimmed = text.Substring(0, cut).TrimEnd() + "...";
            totalUnits = ComputeWeightedUnits(trimmed);
            return trimmed;
        }

        public string CurrentText => _fullText;
        /// <summary>
        /// Uses a 0.01 alpha threshold, so it stays true through most of the fade and turns false
        /// once hidden.
        /// </summary>
        public bool IsShowing => _canvasGroup != null && _canvasGroup.alpha > 0.01f;

        // =================================================================

        public void Initialize(string companionName, float heightOffset, ManualLogSource log, CompanionSfxSynth sfxSynth = null)
        {
            // Builds the bubble at once, which also creates the shared canvas and sprites if
            // needed, then hides it until a line is shown.
            _log = log;
            _sfxSynth = sfxSynth;
            // A null or blank name falls back to Loc.Name; other names are trimmed.
            _speakerName = string.IsNullOrWhiteSpace(companionName) ? Loc.Name : companionName.Trim();
            _heightOffset = heightOffset;
            BuildHudBubble();
            SetVisualVisible(false, 0f);
        }

        /// <summary>运行期绑定逐字音效。</summary>
        public void BindSfxSynth(CompanionSfxSynth sfxSynth)
        {
            _sfxSynth = sfxSynth;
        }

        /// <summary>
        /// 由外部提供「逐字短促 blip」是否应静音的判断，
        /// 避免打字机音效与语音播放重叠。
        /// </summary>
        public void BindVoiceBlipSuppressor(Func<bool> suppressBlipsFn)
        {
            _suppressBlipsFn = suppressBlipsFn;
        }

        /// <summary>
        /// Takes effect on the next Tick, which reapplies the local position.
        /// </summary>
        public void SetHeightOffset(float heightOffset)
        {
            _heightOffset = heightOffset;
        }

        public void SetSpeakerName(string companionName)
        {
            // Also refreshes the label immediately, adding the star prefix when portrait card mode
            // is on.
            _speakerName = string.IsNullOrWhiteSpace(companionName) ? Loc.Name : companionName.Trim();
            ApplySpeakerNameText();
        }

        /// <summary>
        /// 角色立绘卡片（cutscene 专用）：SetPortraitTexture(tex, true) 开启；之后可只换贴图。
        /// 关闭必须显式 SetPortraitTexture(null, false)。
        /// </summary>
        public void SetPortraitTexture(Texture portraitTex, bool enablePortraitCard)
        {
            // Card mode needs both the flag and a texture, so a null texture turns card mode off
            // even when enablePortraitCard is true.
            bool wantCard = enablePortraitCard && portraitTex != null;
            bool textureChanged = _portraitTexture != portraitTex;
            _portraitTexture = portraitTex;
            // The texture is stored even if the RawImage does not exist yet; BuildHudBubble
            // applies it later.
            if (_portraitRawImage != null && textureChanged)
            {
                _portraitRawImage.texture = portraitTex;
            }

            // The theme is reapplied only when the mode flips, because ApplyCardVisualTheme resets
            // panel size, colours and layout.
            if (wantCard != _portraitCardMode)
            {
                _portraitCardMode = wantCard;
                ApplyCardVisualTheme();
            }
        }

        /// <summary>
        /// 立绘卡位置：<c>hud_corner</c> 贴屏幕左下角；<c>head</c> 贴小人头顶。
        /// 不改变 SetPortraitTexture 的立绘卡状态。
        /// </summary>
        public void SetPlacementMode(string placementMode)
        {
            // Any value other than "hud_corner" (case-insensitive), including null, becomes
            // "head".
            string normalized = string.Equals(placementMode, "hud_corner", StringComparison.OrdinalIgnoreCase)
                ? "hud_corner"
                : "head";
            if (_placementMode == normalized)
            {
                return;
            }

            _placementMode = normalized;
            // Clears smoothing so the next screen-space frame snaps to the head position instead
            // of easing from the corner.
            _hasSmoothedPos = false;
            UpdateTailVisibility(false);
        }

        /// <summary>
        /// The default route: blips on, typing rhythm from ComputeCharDelay, and hold time from the
        /// override or from text weight.
        /// </summary>
        public void ShowMessage(string text, float? overrideDurationSec = null, string expression = null)
        {
            ShowMessageInternal(text, overrideDurationSec, expression, null, false);
        }

        /// <summary>字幕台词：打字机节奏按给定说话时长均分，不播逐字 blip。</summary>
        public void ShowSubtitleLine(string text, float speakDurationSec)
        {
            // Example: a 40-character line spoken over 3 s keeps dur 3, giving 0.075 s per
            // character, and a hold of 40 × 0.06 = 2.4 s; a 10-character line gets the 2.2 s
            // minimum hold.
            float dur = Mathf.Clamp(speakDurationSec, 0.35f, 16f);
            float hold = Mathf.Clamp(text != null ? text.Length * 0.06f : 2.2f, 2.2f, 5.0f);
            ShowMessageInternal(text, hold, null, dur, suppressBlips: true);
        }

        /// <summary>立即显示全文、结束打字机动画，并缩短剩余停留时间。</summary>
        public void CutSubtitle()
        {
            // With no active line there is nothing to cut.
            if (string.IsNullOrEmpty(_fullText)) return;
            float now = Time.unscaledTime;
            _typingDone = true;
            if (_usingTmp && _tmpText != null)
                _tmpText.maxVisibleCharacters = int.MaxValue;
            else if (_fallbackText != null)
                _fallbackText.text = _fullText;
            // Mathf.Min only ever shortens: while typing _visibleUntil was 60 s ahead and becomes
            // now + 1.4; if the hold already ends sooner it is kept, so a running fade is not
            // restarted.
            _visibleUntil = Mathf.Min(_visibleUntil, now + 1.4f);
        }

        /// <param name="speakDurationForTypewriter">字幕台词专用：整句打字机总时长</param>
        /// <param name="suppressBlips">为 true 时不播气泡弹出音和逐字短促 blip。</param>
        private void ShowMessageInternal(string text, float? overrideDurationSec, string expression, float? speakDurationForTypewriter, bool suppressBlips)
        {
            // Blank text is ignored and any current bubble keeps running.
            if (string.IsNullOrWhiteSpace(text)) return;

            // Remounts or rebuilds the UI first, because the objects may have been destroyed with
            // a scene or the HUD may have changed.
            EnsureHudBubbleAlive();
            EnsureCjkFontOnTexts();

            // Trimmed text replaces the previous line outright; totalUnits feeds the automatic
            // hold below.
            string weightedText = TrimToWeightedBudget(text.Trim(), MaxBubbleWeightedUnits, out int totalUnits);

            _fullText = weightedText;
            _currentExpression = string.IsNullOrWhiteSpace(expression)
                ? "neutral"
                : expression.Trim().ToLowerInvariant();
            _revealedCount = 0;
            _typingDone = false;
            _suppressBlipsForCurrentLine = suppressBlips;
            // Subtitle lines use a fixed interval of duration divided by length, clamped to
            // 0.008..0.16 s: 3 s over 40 characters gives 0.075; 2 s over 10 gives 0.2, clamped to
            // 0.16. Zero selects ComputeCharDelay in Tick.
            _customCharInterval = speakDurationForTypewriter.HasValue && weightedText.Length > 0
                ? Mathf.Clamp(speakDurationForTypewriter.Value / weightedText.Length, 0.008f, 0.16f)
                : 0f;
            float now = Time.unscaledTime;
            // The first character appears after 0.01 s for subtitles and 0.04 s otherwise.
            _nextCharAt = now + (speakDurationForTypewriter.HasValue ? 0.01f : 0.04f);
            _nextBlipAt = now;

            // Example: 10 units gives 5 + 0.8 = 5.8 s (the floor); 100 units gives 13 s; 200 units
            // gives 21, clamped to 18 s.
            float autoHold = Mathf.Clamp(5.0f + totalUnits * 0.08f, 5.8f, 18.0f);
            // Overrides of 0.5 s or less fall back to the automatic hold. Plain messages add 2.2 s
            // to the override (3 s becomes 5.2 s); subtitles add nothing because their hold is
            // already derived from length. The result is clamped to 2.2..22 s.
            _holdDurationAfterTyping = overrideDurationSec.HasValue && overrideDurationSec.Value > 0.5f
                ? Mathf.Clamp(overrideDurationSec.Value + (speakDurationForTypewriter.HasValue ? 0f : 2.2f), 2.2f, 22f)
                : autoHold;

            // Placeholder only; Tick replaces it with finish time plus the hold when the last
            // character is revealed.
            _visibleUntil = now + 60f; // 打字结束前保持可见，打完再 fade

            // TMP receives the full text with zero visible characters, so layout measures the
            // final size up front; legacy Text starts empty and grows as Tick rewrites it.
            if (_usingTmp && _tmpText != null)
            {
                _tmpText.text = weightedText;
                _tmpText.maxVisibleCharacters = 0;
            }
            else if (_fallbackText != null)
            {
                _fallbackText.text = string.Empty;
            }

            // Width is set before the layout rebuild below so the forced rebuild measures height
            // at the final width.
            AdjustPanelWidthForText(_fullText);
            SetVisualVisible(true, 1f);

            // 立即计算一次尺寸，缓解锚点切换瞬间的变形
            if (_usingTmp && _tmpText != null)
            {
                try { _tmpText.ForceMeshUpdate(true, true); } catch { }
            }
            if (_panelRect != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_panelRect);
            }

            // 气泡出现时一声轻点，之后仅逐字电子音
            if (!suppressBlips && !(_suppressBlipsFn != null && _suppressBlipsFn()))
            {
                _sfxSynth?.PlayBubblePop();
            }
        }

        public void HideImmediately()
        {
            // Clears the line at once; the next Tick then takes the empty-text branch, which also
            // clears any pending depth quad.
            _visibleUntil = 0f;
            _fullText = string.Empty;
            _revealedCount = 0;
            _typingDone = true;
            _hasSmoothedPos = false;
            if (_bakeCam != null) _bakeCam.enabled = false;
            SetVisualVisible(false, 0f);
        }

        /// <summary>
        /// 每帧调用：逐字揭示 + 逐字电子音 + 深度模式下的 RT Bake
        /// 或投影到屏幕画布（叠加模式）。
        /// <paramref name="worldBubbleAnchorOverride"/>：有值时深度气泡的世界锚点用该点替代本 Transform 的世界坐标。
        /// </summary>
        public void Tick(Camera mainCamera, Vector2? pinnedNormalizedScreenPos = null, FlatCompanionDepthRenderPass depthPass = null, bool useWorldDepthMode = false, Vector3? worldBubbleAnchorOverride = null, Color? hudEnvTint = null, bool isCutscene = false, int shadowOccludeMask = 0, float dt = 0.016f)
        {
            // The bubble root or CanvasGroup is gone, for example destroyed with a scene.
            if (_bubbleRootGo == null || _canvasGroup == null)
            {
                // 气泡节点被销毁（例如随场景卸载）且仍有文本时，重建一次。
                if (!string.IsNullOrEmpty(_fullText))
                {
                    EnsureHudBubbleAlive();
                }
                // Still missing after the rebuild attempt, or there was no text to rebuild for:
                // stop baking, drop the quad and skip this frame.
                if (_bubbleRootGo == null || _canvasGroup == null)
                {
                    if (_bakeCam != null) _bakeCam.enabled = false;
                    depthPass?.ClearBubblePending();
                    return;
                }
            }
            else if (!string.IsNullOrEmpty(_fullText))
            {
                // 仅当游戏 HUD 实例变化或挂载状态不匹配时才检查/重挂
                GUIManager gui = GUIManager.instance;
                // Remounts only while a line is active and the game HUD exists but the shared
                // layer is not under it, as after the HUD is recreated or while still on the
                // fallback canvas.
                if (gui != null && gui.hudCanvasGroup != null &&
                    (_sharedHudRect == null || !_sharedHudMountedOnGame ||
                     _sharedHudRect.transform.parent != gui.hudCanvasGroup.transform))
                {
                    EnsureHudBubbleAlive();
                }
            }

            // Reapplied every frame so a changed height offset, or a change of parent, takes
            // effect without extra calls.
            transform.localPosition = new Vector3(0f, _heightOffset, 0f);

            float now = Time.unscaledTime;

            // ---------- 打字机揭示 + 逐字电子音 ----------
            if (!_typingDone && !string.IsNullOrEmpty(_fullText))
            {
                // Caps the backlog after a stall: at most 0.12 s of scheduled delays is caught up
                // at once.
                if (_nextCharAt < now - 0.12f) _nextCharAt = now - 0.12f;
                int safety = 0;
                bool advanced = false;
                char lastBlipChar = '\0';

                // Reveals one character per iteration while its time has come, at most 16 per
                // frame. Example: with 0.008 s Latin delays and a 33 ms frame, about four
                // characters appear per frame.
                while (!_typingDone && now >= _nextCharAt && safety++ < 16)
                {
                    _revealedCount++;
                    char cur = _fullText[_revealedCount - 1];
                    char next = _revealedCount < _fullText.Length ? _fullText[_revealedCount] : '\0';
                    advanced = true;
                    // Remembers the last non-whitespace character revealed this frame; only it can
                    // trigger a blip.
                    if (!char.IsWhiteSpace(cur)) lastBlipChar = cur;

                    // The last character ends typing and starts the hold countdown from this
                    // moment.
                    if (_revealedCount >= _fullText.Length)
                    {
                        _typingDone = true;
                        _visibleUntil = now + _holdDurationAfterTyping;
                        break;
                    }

                    // The delay is added to the schedule rather than to now, so the rhythm stays
                    // even across uneven frame lengths.
                    float delay = _customCharInterval > 0f ? _customCharInterval : ComputeCharDelay(cur, next);
                    _nextCharAt += delay;
                }

                if (advanced)
                {
                    if (_usingTmp && _tmpText != null)
                    {
                        // int.MaxValue once typing is done, so the whole text stays visible.
                        _tmpText.maxVisibleCharacters = _typingDone ? int.MaxValue : _revealedCount;
                        // Reapplied on every advance so atlas sampling settings also reach any
                        // atlas textures the font has gained since the last call.
                        ProtectTmpAtlasCrispness(_tmpText.font);
                    }
                    else if (_fallbackText != null)
                    {
                        // Legacy Text is rewritten with a substring, and the panel is rebuilt
                        // because the text's preferred height changes as lines wrap.
                        _fallbackText.text = _typingDone ? _fullText : _fullText.Substring(0, _revealedCount);
                        if (_panelRect != null) LayoutRebuilder.ForceRebuildLayoutImmediate(_panelRect);
                    }

                    // At most one blip per frame, with a minimum gap: at 0.008 s per Latin
                    // character the 78 ms gap means roughly every tenth character blips.
                    if (lastBlipChar != 0 && !_suppressBlipsForCurrentLine && now >= _nextBlipAt)
                    {
                        if (_suppressBlipsFn == null || !_suppressBlipsFn())
                        {
                            _sfxSynth?.PlayCharacterBlip(lastBlipChar, _currentExpression);
                            // blip 最小间隔：拉丁 78ms，其它 85ms
                            float blipMinMs = lastBlipChar <= 127 ? 78f : 85f;
                            _nextBlipAt = now + blipMinMs / 1000f;
                        }
                    }
                }
            }

            // ---------- 透明度（停留 + 衰减） ----------
            float targetAlpha = 0f;
            // Alpha is 1 while typing and during the hold, then falls linearly.
            if (!_typingDone)
            {
                targetAlpha = 1f;
            }
            else if (now < _visibleUntil)
            {
                targetAlpha = 1f;
            }
            else if (!string.IsNullOrEmpty(_fullText))
            {
                // With _fadeDuration 0.55, alpha is 0.5 at 0.275 s after the hold ends and reaches
                // 0 at 0.55 s; durations under 0.15 s are treated as 0.15.
                float t = now - _visibleUntil;
                targetAlpha = Mathf.Clamp01(1f - (t / Mathf.Max(0.15f, _fadeDuration)));
                if (targetAlpha <= 0.002f)
                {
                    // Fade finished: clearing the text ends the line, so later Ticks go straight
                    // to the branch below.
                    _fullText = string.Empty;
                    _hasSmoothedPos = false;
                    if (_bakeCam != null) _bakeCam.enabled = false;
                    depthPass?.ClearBubblePending();
                    SetVisualVisible(false, 0f);
            return;
                }
            }
            else
        {
                // No line at all, for instance after HideImmediately: keep the bake camera off,
                // the quad cleared and the bubble hidden every frame.
                if (_bakeCam != null) _bakeCam.enabled = false;
                depthPass?.ClearBubblePending();
                SetVisualVisible(false, 0f);
            return;
        }

            // ---------- 投影到挂载画布（叠加模式 → 归一化坐标线性映射；世界深度模式 → Bake + Quad） ----------
            // 过场中游戏 HUD 画布被禁用时，气泡改挂到独立的过场 Overlay 画布，仍可持续投影刷新。
            bool useCutsceneOverlay = isCutscene && _sharedHudCanvas != null && !_sharedHudCanvas.enabled;

            // The portrait card in corner mode ignores the camera and any pinned point. The
            // cutscene overlay is chosen only during cutscenes while the HUD canvas is disabled.
            if (_portraitCardMode && _placementMode == "hud_corner")
            {
                SwitchBubbleParentToBake(false, useCutsceneOverlay);
                depthPass?.ClearBubblePending();

                RectTransform targetRect = useCutsceneOverlay ? _cutsceneOverlayRect : _sharedHudRect;
                if (targetRect == null || _bubbleRootRect == null)
                {
                    SetVisualVisible(false, 0f);
                    return;
                }

                ApplyHudEnvTint(hudEnvTint);

                // Example on a 1920×1080 canvas with a 506-wide panel: half width 253 + 36 = 289
                // and lift max(158, 178.2) = 178.2, giving (-671, -361.8); the bubble's left edge
                // sits 36 units from the canvas edge and its bottom 178.2 above the canvas bottom.
                Vector2 cornerCanvasSize = ResolveHudCanvasSize(targetRect);
                float cornerHalfW = ((_panelRect != null ? _panelRect.rect.width : 500f) * 0.5f) + 36f;
                float cornerBottomLift = Mathf.Max(158f, cornerCanvasSize.y * 0.165f);
                Vector2 cornerAnchored = new Vector2(
                    cornerHalfW - cornerCanvasSize.x * 0.5f,
                    cornerBottomLift - cornerCanvasSize.y * 0.5f);
                // The corner is recorded as the smoothed position, so leaving this mode does not
                // ease from a stale point.
                _smoothedScreenPos = cornerAnchored;
                _hasSmoothedPos = true;
                _bubbleRootRect.anchoredPosition = cornerAnchored;
                _bubbleRootRect.localScale = Vector3.one * 0.96f;
                UpdateTailVisibility(forceHide: true);
                SetVisualVisible(true, targetAlpha);
                return;
            }

            // A caller-pinned normalized point (0..1 in each axis) takes priority over the depth
            // and projection paths.
            if (pinnedNormalizedScreenPos.HasValue)
            {
                SwitchBubbleParentToBake(false, useCutsceneOverlay);
                depthPass?.ClearBubblePending();

                RectTransform targetRect = useCutsceneOverlay ? _cutsceneOverlayRect : _sharedHudRect;
                if (targetRect == null || _bubbleRootRect == null)
                {
                    SetVisualVisible(false, 0f);
                    return;
                }
                ApplyHudEnvTint(hudEnvTint);

                Vector2 canvasSizePinned = ResolveHudCanvasSize(targetRect);
                Vector2 normalized = pinnedNormalizedScreenPos.Value;
                // Example: (0.5, 0.8) on a 1920×1080 canvas gives (960, 864) in canvas units
                // measured from the bottom-left.
                float posXPinned = normalized.x * canvasSizePinned.x;
                float posYPinned = normalized.y * canvasSizePinned.y;

                // Clamp bounds as in the projection path: x keeps half the width (×0.52) plus 24
                // from each side, and y, which is the bubble's bottom, stays between 40 and the
                // canvas height minus bubble height and 24. Mathf.Max keeps each range valid when
                // the canvas is smaller than the bubble.
                float halfWPinned = (_panelRect != null ? _panelRect.rect.width : 380f) * 0.52f;
                float totalHPinned = (_panelRect != null ? _panelRect.rect.height : 96f) + 28f;
                float clampLeftPinned   = halfWPinned + 24f;
                float clampRightPinned  = Mathf.Max(clampLeftPinned, canvasSizePinned.x - halfWPinned - 24f);
                float clampTopPinned    = 40f;
                float clampBottomPinned = Mathf.Max(clampTopPinned, canvasSizePinned.y - totalHPinned - 24f);

                posXPinned = Mathf.Clamp(posXPinned, clampLeftPinned, clampRightPinned);
                posYPinned = Mathf.Clamp(posYPinned, clampTopPinned, clampBottomPinned);

                // Converts bottom-left canvas coordinates to offsets from the centre anchor: (960,
                // 864) becomes (0, 324).
                Vector2 anchoredPinned = new Vector2(posXPinned - canvasSizePinned.x * 0.5f, posYPinned - canvasSizePinned.y * 0.5f);
                _smoothedScreenPos = anchoredPinned;
                _hasSmoothedPos = true;
                _bubbleRootRect.anchoredPosition = anchoredPinned;
                _bubbleRootRect.localScale = Vector3.one * 0.94f;
                UpdateTailVisibility(forceHide: false);
                SetVisualVisible(true, targetAlpha);
                return;
            }

            // 世界深度气泡：仅在深度模式、Camera 可用、且 FlatCompanionDepthRenderPass 不处于 fallback 状态时使用。
            // 走完整 Bake + Quad 路径；Camera/RT/深度 Pass 缺一则掉到 Screen-Space 叠加绘制作为兜底。
            if (useWorldDepthMode && mainCamera != null && depthPass != null && !depthPass.ShouldUseOverlayFallback)
            {
                EnsureBakeRigCreated();
                if (_bakeCam != null && _bakeRt != null && _bakeCanvas != null)
                {
                    // 气泡挂到离屏 Bake Canvas 上只用于绘制到 RT；世界中的显示由深度 Pass 的 Quad 完成。
                    SwitchBubbleParentToBake(true, false);
                    ApplyHudEnvTint(null);
                    UpdateTailVisibility(forceHide: false);
                    // Inside the RT the bubble uses untinted colours, full alpha and a fixed spot
                    // near the bake canvas bottom; fading happens through targetAlpha passed to
                    // the quad.
                    _bubbleRootRect.anchoredPosition = new Vector2(0f, 12f);
                    _bubbleRootRect.localScale = Vector3.one;
                    SetVisualVisible(true, 1f);

                    // 手动 Render 前必须显式重建布局并 ForceUpdateCanvases，否则 RT 里可能还没有文字内容。
                    // 内容超出 Bake 画布时整体缩小（下限 0.42），保证气泡完整进入 RT。
                    try
                    {
                        if (_panelRect != null)
                        {
                            LayoutRebuilder.ForceRebuildLayoutImmediate(_panelRect);
                        }
                        Canvas.ForceUpdateCanvases();

                        if (_panelRect != null)
                        {
                            // These limits are 18 and 20 units smaller than the bake canvas size
                            // set in EnsureBakeRigCreated. Example: a panel 500 high gives
                            // contentH 528 and shrink 440.6 / 528 ≈ 0.834; a 536-wide panel (552
                            // with margin) needs no shrink.
                            float baseCanvasW = 563.8182f;
                            float baseCanvasH = 440.60608f;
                            float contentW = _panelRect.rect.width + 16f;      // 卡片外加边框/尾巴
                            float contentH = _panelRect.rect.height + 28f;
                            float shrink = 1f;
                            if (contentW > baseCanvasW && contentW > 1f) shrink = Mathf.Min(shrink, baseCanvasW / contentW);
                            if (contentH > baseCanvasH && contentH > 1f) shrink = Mathf.Min(shrink, baseCanvasH / contentH);
                            // The shrink never goes below 0.42, whatever the content size, and a
                            // second canvas update applies the new scale before rendering.
                            shrink = Mathf.Clamp(shrink, 0.42f, 1.0f);
                            if (shrink < 0.999f)
                            {
                                _bubbleRootRect.localScale = Vector3.one * shrink;
                                Canvas.ForceUpdateCanvases();
                            }
                        }

                        // The camera stays disabled, so this call is the only time it draws; the
                        // RT holds this frame's bubble until the next bake.
                        _bakeCam.Render();
                    }
                    catch { }

                    // PrepareBubbleQuad runs even if the bake above threw, since exceptions there
                    // are swallowed; the RT then keeps whatever it last held.
                    Vector3 worldAnchor = worldBubbleAnchorOverride ?? transform.position;
                    depthPass.PrepareBubbleQuad(_bakeRt,
                        24f / 19f,
                        worldAnchor,
                        mainCamera,
                        targetAlpha,
                        isCutscene,
                        shadowOccludeMask,
                        dt);
                    return;
                }
                // RT/Camera/深度 Pass 未就绪 → 走 Screen-Space Overlay 兜底
            }

            // Screen-Space 兜底（叠加模式 / Bake 路径缺组件时）
            SwitchBubbleParentToBake(false, useCutsceneOverlay);
            // Reached in overlay mode and when the bake rig is not ready; tells the depth pass
            // that no bubble quad is pending this frame.
            depthPass?.ClearBubblePending();

            ApplyHudEnvTint(hudEnvTint);
            UpdateTailVisibility(forceHide: false);

            RectTransform activeRect = useCutsceneOverlay ? _cutsceneOverlayRect : _sharedHudRect;
            // Without a camera or a mount rect, nothing can be projected, so the bubble hides for
            // this frame.
            if (mainCamera == null || activeRect == null || _bubbleRootRect == null)
            {
                SetVisualVisible(false, 0f);
                return;
            }

            Vector3 worldPos = transform.position;
            Vector3 screenPoint = mainCamera.WorldToScreenPoint(worldPos);
            // The z of WorldToScreenPoint is the depth along the camera's forward axis; 0.12 or
            // less (behind or too close) or beyond 28 hides the bubble.
            float camDist = screenPoint.z;
            if (camDist <= 0.12f || camDist > 28f)
            {
                SetVisualVisible(false, 0f);
                return;
            }
            // Full alpha up to 22, then a linear drop to zero at 28: at 25 the mask is 1 - 3/6 =
            // 0.5.
            float distAlphaMask = camDist <= 22f ? 1f : Mathf.Clamp01(1f - (camDist - 22f) / 6f);
            float finalAlpha = targetAlpha * distAlphaMask;
            if (finalAlpha <= 0.005f)
            {
                SetVisualVisible(false, 0f);
                return;
            }

            Vector2 canvasSize = ResolveHudCanvasSize(activeRect);
            // Screen pixels are rescaled to canvas units because the canvas scaler makes them
            // differ: on a 2560×1440 screen with a 1920×1080 canvas, x 1280 becomes 960. The
            // 26-unit lift then raises the bubble above the projected point.
            float posX = Screen.width > 0 ? (screenPoint.x / Screen.width * canvasSize.x) : canvasSize.x * 0.5f;
            float posY = Screen.height > 0 ? (screenPoint.y / Screen.height * canvasSize.y) : canvasSize.y * 0.5f;
            posY += 26f;

            // Example on 1920×1080 with a 396×84 panel: halfW 205.92, x range 229.92..1690.08;
            // totalH 112, so the bottom edge stays in 40..944.
            float halfW = (_panelRect != null ? _panelRect.rect.width : 380f) * 0.52f;
            float totalH = (_panelRect != null ? _panelRect.rect.height : 96f) + 28f;
            float clampLeft   = halfW + 24f;
            float clampRight  = Mathf.Max(clampLeft, canvasSize.x - halfW - 24f);
            float clampTop    = 40f;
            float clampBottom = Mathf.Max(clampTop, canvasSize.y - totalH - 24f);

            posX = Mathf.Clamp(posX, clampLeft, clampRight);
            posY = Mathf.Clamp(posY, clampTop, clampBottom);

            Vector2 anchored = new Vector2(posX - canvasSize.x * 0.5f, posY - canvasSize.y * 0.5f);
            // A jump over 260 units, or a reset flag, snaps. Otherwise exponential easing runs
            // independent of frame rate: at 16 ms the factor is 1 - e^-0.288 ≈ 0.25 of the gap per
            // frame.
            if (!_hasSmoothedPos || Vector2.Distance(_smoothedScreenPos, anchored) > 260f)
            {
                _smoothedScreenPos = anchored;
                _hasSmoothedPos = true;
            }
            else
            {
                _smoothedScreenPos = Vector2.Lerp(_smoothedScreenPos, anchored, 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime));
            }

            _bubbleRootRect.anchoredPosition = _smoothedScreenPos;

            // Scale falls 0.016 per unit beyond 2.2: at distance 10 it is 1.04 - 7.8 × 0.016 ≈
            // 0.915, and it reaches the 0.78 floor at about 18.45.
            float distScale = Mathf.Clamp(1.04f - Mathf.Max(0f, camDist - 2.2f) * 0.016f, 0.78f, 1.04f);
            _bubbleRootRect.localScale = Vector3.one * distScale;

            SetVisualVisible(true, finalAlpha);
        }

        /// <summary>解析当前挂载的 HUD 画布实际像素尺寸，避免写死 1920x1080 在各分辨率下偏移。</summary>
        private static Vector2 ResolveHudCanvasSize(RectTransform targetRect = null)
        {
            // Uses the rect's measured size, then its sizeDelta, then 1920×1080; the 10-unit
            // threshold skips a rect that has not been laid out yet.
            RectTransform canvasRect = targetRect != null ? targetRect : _sharedHudRect;
            if (canvasRect != null)
            {
                Vector2 size = canvasRect.rect.size;
                if (size.x > 10f && size.y > 10f)
                {
                    return size;
                }
                if (canvasRect.sizeDelta.x > 10f && canvasRect.sizeDelta.y > 10f)
                {
                    return canvasRect.sizeDelta;
                }
            }
            return new Vector2(1920f, 1080f);
        }

        /// <summary>
        /// 过场用的独立 Overlay Canvas（sortingOrder 60，CanvasScaler 参考分辨率 1920x1080）。
        /// 游戏 HUD 在过场中被禁用时，气泡挂到这里。
        /// </summary>
        private static void EnsureCutsceneOverlayCanvas()
        {
            // Created once and kept across scene loads; the scaler matches width and height
            // equally, so canvas units follow the 1920×1080 reference.
            if (_cutsceneOverlayCanvas != null && _cutsceneOverlayRect != null) return;
            GameObject root = new GameObject("PeakCompanion_CutsceneBubbleOverlayCanvas");
            UnityEngine.Object.DontDestroyOnLoad(root);
            _cutsceneOverlayCanvas = root.AddComponent<Canvas>();
            _cutsceneOverlayCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _cutsceneOverlayCanvas.sortingOrder = 60;
            _cutsceneOverlayCanvas.pixelPerfect = false;
            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            _cutsceneOverlayRect = root.GetComponent<RectTransform>();
        }

        private void EnsureHudBubbleAlive()
        {
            // 游戏 HUD 可用但尚未挂载、或 HUD 实例已更换时，重新挂载共享图层。
            GUIManager g = GUIManager.instance;
            // A remount is needed only when the game HUD exists and the shared layer is missing,
            // on the fallback canvas, or under a different hudCanvasGroup.
            bool needsHudRemount = g != null
                && g.hudCanvasGroup != null
                && (!_sharedHudMountedOnGame
                    || _sharedHudRect == null
                    || _sharedHudRect.transform.parent != g.hudCanvasGroup.transform);
            if (needsHudRemount)
            {
                EnsureSharedHudCanvas();
            }

            // Any missing piece triggers a full rebuild, after which the current text and reveal
            // progress are restored so a line survives the rebuild.
            if (_bubbleRootGo == null || _sharedHudCanvas == null || _sharedHudRect == null)
            {
                BuildHudBubble();
                if (!string.IsNullOrEmpty(_fullText))
                {
                    if (_usingTmp && _tmpText != null)
                    {
                        _tmpText.text = _fullText;
                        _tmpText.maxVisibleCharacters = _typingDone ? int.MaxValue : _revealedCount;
                    }
                    else if (_fallbackText != null)
                    {
                        // The clamp keeps Substring in range if the reveal count exceeds the text
                        // length.
                        _fallbackText.text = _typingDone ? _fullText : _fullText.Substring(0, Mathf.Clamp(_revealedCount, 0, _fullText.Length));
                    }
                    AdjustPanelWidthForText(_fullText);
                }
                return;
            }

            // 气泡根还在，但挂载点更换时要换父级（挂在 Bake Canvas 上时不动）。
            if (!_attachedToBakeCanvas && _sharedHudRect != null && _bubbleRootGo.transform.parent != _sharedHudRect.transform)
            {
                // The existing bubble moves to the new layer and takes its layer number; anchors
                // are reset to the screen-space layout and smoothing restarts.
                _bubbleRootGo.transform.SetParent(_sharedHudRect.transform, false);
                SetLayerRecursive(_bubbleRootGo.transform, _sharedHudRect.gameObject.layer);
                // 重设锚点，下一次 Tick 重新计算投影位置
                _bubbleRootRect.anchorMin = new Vector2(0.5f, 0.5f);
                _bubbleRootRect.anchorMax = new Vector2(0.5f, 0.5f);
                _bubbleRootRect.pivot     = new Vector2(0.5f, 0f);
                _hasSmoothedPos = false;
            }
        }

        private static void EnsureSharedHudCanvas()
        {
            // Static and shared: every instance mounts on the same layer, and sprites are ensured
            // first because BuildHudBubble uses them right after.
            EnsureSpritesBuilt();

            // 1) 尝试挂在游戏 HUD（GUIManager.hudCanvasGroup）之下，成功时标记 _sharedHudMountedOnGame。
            try
            {
                GUIManager gui = GUIManager.instance;
                if (gui != null && gui.hudCanvasGroup != null)
                {
                    // 已挂在当前 hudCanvasGroup 下且 Canvas 未失效 → 直接返回
                    if (_sharedHudMountedOnGame &&
                        _sharedHudRect != null &&
                        _sharedHudCanvas != null &&
                        _sharedHudRect.transform.parent == gui.hudCanvasGroup.transform)
                    {
                        // Already mounted under the current HUD with a live canvas: nothing to do.
                        return;
                    }
                    // 场景切换/实例切换后重新挂载 → 用当前 HUD 的 Canvas 组件
                    Canvas gameCanvas = gui.hudCanvas != null
                        ? gui.hudCanvas
                        : gui.hudCanvasGroup.GetComponentInParent<Canvas>();
                    // Without a Canvas on or above the HUD group, the game mount is skipped and
                    // the fallback below is used.
                    if (gameCanvas != null)
                    {
                        // Looks up the layer by name so a remount or another instance reuses one
                        // layer instead of stacking duplicates.
                        Transform existing = gui.hudCanvasGroup.transform.Find("PeakCompanion_BubbleLayer");
                        GameObject bubbleLayerGo = existing != null ? existing.gameObject : new GameObject("PeakCompanion_BubbleLayer", typeof(RectTransform));
                        if (existing == null)
                        {
                            bubbleLayerGo.transform.SetParent(gui.hudCanvasGroup.transform, false);
                        }
                        RectTransform rect = bubbleLayerGo.GetComponent<RectTransform>();
                        // Full stretch with zero offsets, so the layer's rect equals the HUD area
                        // that ResolveHudCanvasSize measures.
                        rect.anchorMin = Vector2.zero;
                        rect.anchorMax = Vector2.one;
                        rect.offsetMin = Vector2.zero;
                        rect.offsetMax = Vector2.zero;
                        rect.localScale = Vector3.one;
                        rect.localRotation = Quaternion.identity;
                        // 确保气泡层在 HUD 其它子节点之上渲染
                        bubbleLayerGo.transform.SetAsLastSibling();
                        // 把旧兜底 Canvas 下的气泡移过来，再销毁兜底 Canvas
                        if (_fallbackStandaloneCanvas != null)
                        {
                            Transform oldFallbackRoot = _fallbackStandaloneCanvas.transform;
                            // Iterates backwards because reparenting removes each child from the
                            // list being walked.
                            for (int i = oldFallbackRoot.childCount - 1; i >= 0; i--)
                            {
                                oldFallbackRoot.GetChild(i).SetParent(rect, false);
                            }
                            UnityEngine.Object.Destroy(_fallbackStandaloneCanvas.gameObject);
                            _fallbackStandaloneCanvas = null;
                        }
                        // The game canvas is recorded for the enabled check in Tick, while bubbles
                        // parent to the layer rect.
                        _sharedHudCanvas = gameCanvas;
                        _sharedHudRect = rect;
                        _sharedHudMountedOnGame = true;
                        return;
                    }
                }
            }
            catch
            {
            }

            // 2) 游戏 HUD 尚不可用（菜单阶段/早期）：建立一份兜底 Overlay 画布。
            //    已有可用画布时不重复创建。
            if (_sharedHudCanvas != null && _sharedHudRect != null) return;

            // Any exception above, or no HUD yet, ends here; an existing canvas is kept, otherwise
            // a standalone overlay is built with the same scaler settings as the cutscene canvas.
            GameObject root = new GameObject("PeakCompanion_HudBubbleFallbackCanvas");
            UnityEngine.Object.DontDestroyOnLoad(root);
            _fallbackStandaloneCanvas = root.AddComponent<Canvas>();
            _fallbackStandaloneCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _fallbackStandaloneCanvas.sortingOrder = 60;
            _fallbackStandaloneCanvas.pixelPerfect = false;

            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            _sharedHudCanvas = _fallbackStandaloneCanvas;
            _sharedHudRect = root.GetComponent<RectTransform>();
            _sharedHudMountedOnGame = false;   // 标记为兜底挂载，后续 EnsureSharedHudCanvas 会尝试重挂
        }

        private void BuildHudBubble()
        {
            // The shared canvas must exist before the root can be parented to it.
            EnsureSharedHudCanvas();

            // 销毁旧的气泡节点后重建
            if (_bubbleRootGo != null)
            {
                // Object.Destroy is deferred, so the old root may linger until the frame ends, but
                // every field now points to the new hierarchy.
                UnityEngine.Object.Destroy(_bubbleRootGo);
                _bubbleRootGo = null;
            }
            _attachedToBakeCanvas = false;
            _hasSmoothedPos = false;

            _bubbleRootGo = new GameObject("CompanionBubble_" + _speakerName);
            // Parents to the layer rect when present, otherwise to the canvas itself.
            _bubbleRootGo.transform.SetParent(_sharedHudRect != null ? _sharedHudRect.transform : _sharedHudCanvas.transform, false);
            _bubbleRootRect = _bubbleRootGo.AddComponent<RectTransform>();
            _bubbleRootRect.anchorMin = new Vector2(0.5f, 0.5f);
            _bubbleRootRect.anchorMax = new Vector2(0.5f, 0.5f);
            _bubbleRootRect.pivot = new Vector2(0.5f, 0f);
            // Root size is fixed; the visible size comes from the panel inside it.
            _bubbleRootRect.sizeDelta = new Vector2(410f, 120f);

            _canvasGroup = _bubbleRootGo.AddComponent<CanvasGroup>();
            // The bubble never takes input or blocks clicks on the HUD beneath it.
            _canvasGroup.interactable = false;
            _canvasGroup.blocksRaycasts = false;

            // ---------- 卡片主体 ----------
            GameObject panelGo = new GameObject("CardPanel");
            panelGo.transform.SetParent(_bubbleRootGo.transform, false);
            _panelRect = panelGo.AddComponent<RectTransform>();
            _panelRect.anchorMin = new Vector2(0.5f, 0f);
            _panelRect.anchorMax = new Vector2(0.5f, 0f);
            _panelRect.pivot = new Vector2(0.5f, 0f);
            // The panel sits 11 units above the root's bottom; the 12-high tail starts at 0, so
            // they overlap by one unit and the tail joins the card.
            _panelRect.anchoredPosition = new Vector2(0f, 11f);
            _panelRect.sizeDelta = new Vector2(396f, 84f);

            _cardBgImage = panelGo.AddComponent<Image>();
            _cardBgImage.sprite = _roundedCardSprite;
            _cardBgImage.type = Image.Type.Sliced;
            _cardBgImage.color = new Color(0.08f, 0.11f, 0.16f, 0.91f);
            _cardBgImage.raycastTarget = false;

            _cardOutline = panelGo.AddComponent<Outline>();
            _cardOutline.effectColor = new Color(0.95f, 0.80f, 0.44f, 0.72f);
            _cardOutline.effectDistance = new Vector2(1.5f, -1.5f);

            Shadow shadow = panelGo.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.48f);
            shadow.effectDistance = new Vector2(0f, -4f);

            // 卡片内水平容器：左侧立绘 + 右侧文字列。
            HorizontalLayoutGroup cardRow = panelGo.AddComponent<HorizontalLayoutGroup>();
            // Padding is left 14, right 18, top 11, bottom 13; the row lays out the portrait
            // badge, then the text column.
            cardRow.padding = new RectOffset(14, 18, 11, 13);
            cardRow.spacing = 12f;
            cardRow.childAlignment = TextAnchor.UpperLeft;
            cardRow.childControlWidth = true;
            cardRow.childControlHeight = true;
            cardRow.childForceExpandWidth = false;
            cardRow.childForceExpandHeight = false;

            // Height follows content while width stays under direct control of
            // AdjustPanelWidthForText and ApplyCardVisualTheme.
            ContentSizeFitter panelFit = panelGo.AddComponent<ContentSizeFitter>();
            panelFit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            panelFit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // ---------- 角色立绘（Portrait Badge，默认隐藏） ----------
            _portraitFrameGo = new GameObject("PortraitBadge");
            // Fixed 88×88 badge that neither grows nor shrinks with the row.
            _portraitFrameGo.transform.SetParent(panelGo.transform, false);
            LayoutElement portraitLayout = _portraitFrameGo.AddComponent<LayoutElement>();
            portraitLayout.minWidth = 88f;
            portraitLayout.preferredWidth = 88f;
            portraitLayout.minHeight = 88f;
            portraitLayout.preferredHeight = 88f;
            portraitLayout.flexibleWidth = 0f;
            portraitLayout.flexibleHeight = 0f;

            Image portraitFrameImg = _portraitFrameGo.AddComponent<Image>();
            portraitFrameImg.sprite = _roundedCardSprite;
            portraitFrameImg.type = Image.Type.Sliced;
            portraitFrameImg.color = new Color(0.91f, 0.85f, 0.75f, 1f); // 米白画框底
            portraitFrameImg.raycastTarget = false;
            Outline portraitFrameOut = _portraitFrameGo.AddComponent<Outline>();
            portraitFrameOut.effectColor = new Color(0.145f, 0.114f, 0.094f, 1f);
            portraitFrameOut.effectDistance = new Vector2(2f, -2f);

            // 金色内圈
            GameObject goldGo = new GameObject("GoldRim");
            goldGo.transform.SetParent(_portraitFrameGo.transform, false);
            RectTransform goldRt = goldGo.AddComponent<RectTransform>();
            goldRt.anchorMin = Vector2.zero;
            goldRt.anchorMax = Vector2.one;
            // The gold rim is inset 2 units inside the frame, and the mask 4 units, so the frame
            // shows as a border around the picture.
            goldRt.offsetMin = new Vector2(2f, 2f);
            goldRt.offsetMax = new Vector2(-2f, -2f);
            Image goldRimImg = goldGo.AddComponent<Image>();
            goldRimImg.sprite = _roundedCardSprite;
            goldRimImg.type = Image.Type.Sliced;
            goldRimImg.color = new Color(0.95f, 0.76f, 0.31f, 0.32f);
            goldRimImg.raycastTarget = false;

            // 裁剪圆角遮罩（RawImage 挂在此 Mask 下）
            GameObject maskGo = new GameObject("PortraitMask");
            maskGo.transform.SetParent(_portraitFrameGo.transform, false);
            RectTransform maskRt = maskGo.AddComponent<RectTransform>();
            maskRt.anchorMin = Vector2.zero;
            maskRt.anchorMax = Vector2.one;
            // showMaskGraphic is false, so the mask image only supplies the rounded clip shape and
            // is never drawn.
            maskRt.offsetMin = new Vector2(4f, 4f);
            maskRt.offsetMax = new Vector2(-4f, -4f);
            Image maskBase = maskGo.AddComponent<Image>();
            maskBase.sprite = _roundedCardSprite;
            maskBase.type = Image.Type.Sliced;
            maskBase.color = Color.white;
            maskBase.raycastTarget = false;
            Mask mask = maskGo.AddComponent<Mask>();
            mask.showMaskGraphic = false;

            // RawImage 立绘
            GameObject rawGo = new GameObject("Live2DPortraitRaw");
            rawGo.transform.SetParent(maskGo.transform, false);
            RectTransform rawRt = rawGo.AddComponent<RectTransform>();
            rawRt.anchorMin = Vector2.zero;
            rawRt.anchorMax = Vector2.one;
            rawRt.offsetMin = Vector2.zero;
            rawRt.offsetMax = Vector2.zero;
            _portraitRawImage = rawGo.AddComponent<RawImage>();
            _portraitRawImage.color = Color.white;
            _portraitRawImage.raycastTarget = false;
            if (_portraitTexture != null)
            {
                _portraitRawImage.texture = _portraitTexture;
            }
            // Hidden until ApplyCardVisualTheme switches on portrait mode.
            _portraitFrameGo.SetActive(false);

            // ---------- 文字列：姓名 / 金线 / 对话正文 ----------
            GameObject textColumn = new GameObject("TextColumn");
            textColumn.transform.SetParent(panelGo.transform, false);
            LayoutElement textColLayout = textColumn.AddComponent<LayoutElement>();
            // flexibleWidth 1 lets the text column take all row width left after the badge and
            // padding.
            textColLayout.flexibleWidth = 1f;
            VerticalLayoutGroup vGroup = textColumn.AddComponent<VerticalLayoutGroup>();
            vGroup.padding = new RectOffset(2, 0, 0, 0);
            vGroup.spacing = 5f;
            vGroup.childAlignment = TextAnchor.UpperLeft;
            vGroup.childControlWidth = true;
            vGroup.childControlHeight = true;
            vGroup.childForceExpandWidth = true;
            vGroup.childForceExpandHeight = false;

            // 尾巴：一个朝下的小指针
            _tailGo = new GameObject("PointerTail");
            _tailGo.transform.SetParent(_bubbleRootGo.transform, false);
            RectTransform tailRt = _tailGo.AddComponent<RectTransform>();
            tailRt.anchorMin = new Vector2(0.5f, 0f);
            tailRt.anchorMax = new Vector2(0.5f, 0f);
            tailRt.pivot = new Vector2(0.5f, 0f);
            tailRt.anchoredPosition = Vector2.zero;
            // The 24×14 pointer sprite is drawn at 20×12 with its base at the root's bottom.
            tailRt.sizeDelta = new Vector2(20f, 12f);
            _tailImage = _tailGo.AddComponent<Image>();
            _tailImage.sprite = _pointerTriSprite;
            _tailImage.color = new Color(0.08f, 0.11f, 0.16f, 0.91f);
            _tailImage.raycastTarget = false;

            // ---------- 姓名 + 金线 ----------
            TMP_FontAsset tmpFont = ResolveCjkTmpFont(_log);
            // TMP is used whenever any CJK TMP font resolves; otherwise legacy Text with an OS or
            // built-in font.
            if (tmpFont != null)
            {
                _usingTmp = true;
                ProtectTmpAtlasCrispness(tmpFont);
                _nameTmp = CreateTmpText(textColumn.transform, "NameLabel", _speakerName, 17f,
                    new Color(0.98f, 0.84f, 0.48f, 1f), tmpFont, true);
                CreateHeaderRule(textColumn.transform);
                _tmpText = CreateTmpText(textColumn.transform, "BodyText", string.Empty, 23f,
                    new Color(0.98f, 0.98f, 0.99f, 1f), tmpFont, false);
                _log?.LogInfo($"[UI] HUD 投影气泡已启用锐利 CJK TMP 字体：{_resolvedFontDesc}");
            }
            else
            {
                _usingTmp = false;
                Font osFont = ResolveOsUiFont(_log);
                _nameFallback = CreateLegacyText(textColumn.transform, "NameLabel", _speakerName, 17,
                    new Color(0.98f, 0.84f, 0.48f, 1f), osFont, FontStyle.Bold);
                CreateHeaderRule(textColumn.transform);
                _fallbackText = CreateLegacyText(textColumn.transform, "BodyText", string.Empty, 23,
                    new Color(0.98f, 0.98f, 0.99f, 1f), osFont, FontStyle.Normal);
                _log?.LogInfo($"[UI] HUD 投影气泡已启用锐利 CJK UI.Text 动态字体：{_resolvedFontDesc}");
            }

            // Runs last, so the final colours, panel size and visibility of the portrait parts
            // come from the current mode rather than the values set above.
            ApplyCardVisualTheme();
        }

        private void CreateHeaderRule(Transform parent)
        {
            // A 2-unit separator between name and body, hidden outside portrait card mode.
            GameObject ruleGo = new GameObject("HeaderRule");
            ruleGo.transform.SetParent(parent, false);
            LayoutElement ruleLayout = ruleGo.AddComponent<LayoutElement>();
            ruleLayout.minHeight = 2f;
            ruleLayout.preferredHeight = 2f;
            ruleLayout.flexibleHeight = 0f;
            _headerRuleImage = ruleGo.AddComponent<Image>();
            _headerRuleImage.color = new Color(0.82f, 0.75f, 0.65f, 0.85f);
            _headerRuleImage.raycastTarget = false;
            ruleGo.SetActive(false);
        }

        private void ApplySpeakerNameText()
        {
            // The star prefix marks the speaker only in portrait card mode; both label kinds are
            // updated since only one exists.
            string displayName = _portraitCardMode
                ? $"★ {_speakerName}"
                : _speakerName;
            if (_nameTmp != null)
            {
                _nameTmp.text = displayName;
            }
            if (_nameFallback != null)
            {
                _nameFallback.text = displayName;
            }
        }

        private void ApplyCardVisualTheme()
        {
            // Nothing to theme before BuildHudBubble has run.
            if (_panelRect == null || _cardBgImage == null) return;
            if (_portraitCardMode)
            {
                // Portrait mode: wider panel, light paper colours with dark text and a heavier
                // dark outline; width is then refined by AdjustPanelWidthForText below.
                _panelRect.sizeDelta = new Vector2(506f, 110f);
                _baseCardBgColor = new Color(0.965f, 0.933f, 0.863f, 0.98f);
                _baseTailColor = new Color(0.965f, 0.933f, 0.863f, 0.98f);
                _baseNameTextColor = new Color(0.22f, 0.17f, 0.13f, 1f);
                _baseBodyTextColor = new Color(0.165f, 0.137f, 0.118f, 1f);
                _cardBgImage.color = _baseCardBgColor;
                if (_cardOutline != null)
                {
                    _cardOutline.effectColor = new Color(0.145f, 0.114f, 0.094f, 1f);
                    _cardOutline.effectDistance = new Vector2(2.4f, -2.4f);
                }
                if (_tailImage != null)
                {
                    _tailImage.color = _baseTailColor;
                }

                if (_portraitFrameGo != null) _portraitFrameGo.SetActive(true);
                if (_headerRuleImage != null) _headerRuleImage.gameObject.SetActive(true);

                if (_nameTmp != null) _nameTmp.color = _baseNameTextColor;
                if (_nameFallback != null) _nameFallback.color = _baseNameTextColor;
                if (_tmpText != null) _tmpText.color = _baseBodyTextColor;
                if (_fallbackText != null) _fallbackText.color = _baseBodyTextColor;
            }
            else
            {
                // Normal mode: dark card with gold outline and light text, base width 396.
                _panelRect.sizeDelta = new Vector2(396f, 84f);
                _baseCardBgColor = new Color(0.08f, 0.11f, 0.16f, 0.95f);
                _baseTailColor = new Color(0.08f, 0.11f, 0.16f, 0.95f);
                _baseNameTextColor = new Color(0.98f, 0.84f, 0.48f, 1f);
                _baseBodyTextColor = new Color(0.98f, 0.98f, 0.99f, 1f);
                _cardBgImage.color = _baseCardBgColor;
                if (_cardOutline != null)
                {
                    _cardOutline.effectColor = new Color(0.95f, 0.80f, 0.44f, 0.78f);
                    _cardOutline.effectDistance = new Vector2(1.5f, -1.5f);
                }
                if (_tailImage != null)
                {
                    _tailImage.color = _baseTailColor;
                }

                if (_portraitFrameGo != null) _portraitFrameGo.SetActive(false);
                if (_headerRuleImage != null) _headerRuleImage.gameObject.SetActive(false);

                if (_nameTmp != null) _nameTmp.color = _baseNameTextColor;
                if (_nameFallback != null) _nameFallback.color = _baseNameTextColor;
                if (_tmpText != null) _tmpText.color = _baseBodyTextColor;
                if (_fallbackText != null) _fallbackText.color = _baseBodyTextColor;
            }

            // Order matters: name text first, width from the current line, tail state, then a
            // forced rebuild so the panel height matches at once.
            ApplySpeakerNameText();
            AdjustPanelWidthForText(_fullText);
            UpdateTailVisibility(false);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_panelRect);
        }

        // ---------------------------------------------------------------
        // 宽度自适应（短句收窄 / 长句撑开，CJK 按宽字符计）
        // ---------------------------------------------------------------
        private void AdjustPanelWidthForText(string text)
        {
            if (_panelRect == null) return;
            // Steps by weighted units, not characters, so CJK text widens the card twice as fast.
            int weighted = ComputeWeightedUnits(text);

            float targetWidth;
            if (_portraitCardMode)
            {
                // Portrait example: 150 units gives 532; 250 gives 556; 80 stays at 506.
                targetWidth = weighted > 200 ? 556f : (weighted > 110 ? 532f : 506f);
            }
            else
            {
                // Normal example: 50 units gives 396, 100 gives 444, 150 gives 488, 300 gives 536.
                targetWidth = weighted > 220 ? 536f : (weighted > 120 ? 488f : (weighted > 64 ? 444f : 396f));
            }

            Vector2 current = _panelRect.sizeDelta;
            // Writes only on a real change, keeping the height from the ContentSizeFitter.
            if (Mathf.Abs(current.x - targetWidth) > 0.5f)
            {
                _panelRect.sizeDelta = new Vector2(targetWidth, current.y);
            }
        }

        /// <summary>强制隐藏或立绘卡贴角（hud_corner）时隐藏小指针，其它情况显示。</summary>
        private void UpdateTailVisibility(bool forceHide = false)
        {
            if (_tailGo == null)
            {
                return;
            }

            // Hidden when forced, or for the portrait card in corner mode; shown otherwise.
            // SetActive runs only on a change.
            bool show = !forceHide
                && (!_portraitCardMode || !string.Equals(_placementMode, "hud_corner", StringComparison.OrdinalIgnoreCase));
            if (_tailGo.activeSelf != show)
            {
                _tailGo.SetActive(show);
            }
        }

        private void EnsureCjkFontOnTexts()
        {
            // Only the TMP path swaps fonts; legacy Text keeps the font it was built with.
            if (!_usingTmp || _tmpText == null) return;
            // Already on a native game font: only reapply atlas settings.
            if (_cachedCjkTmpFont != null && !_cachedFontIsOsFallback && _tmpText.font == _cachedCjkTmpFont)
            {
                ProtectTmpAtlasCrispness(_cachedCjkTmpFont);
                return;
            }
            // Retries resolution each time a line is shown, so an OS-built font is replaced by a
            // game font once one becomes findable.
            TMP_FontAsset retry = ResolveCjkTmpFont(_log);
            if (retry != null)
            {
                ProtectTmpAtlasCrispness(retry);
                if (_nameTmp != null) _nameTmp.font = retry;
                if (_tmpText != null) _tmpText.font = retry;
            }
        }

        private static void ProtectTmpAtlasCrispness(TMP_FontAsset font)
        {
            // Exceptions from atlas access are swallowed; the font is used with whatever settings
            // it has.
            if (font == null) return;
            try
            {
                Texture2D[] atlasTextures = font.atlasTextures;
                if (atlasTextures != null)
                {
                    for (int i = 0; i < atlasTextures.Length; i++)
                    {
                        Texture2D atlas = atlasTextures[i];
                        if (atlas == null) continue;
                        // ignoreMipmapLimit keeps the atlas at full resolution regardless of the
                        // quality setting's texture limit.
                        atlas.ignoreMipmapLimit = true;
                        atlas.filterMode = FilterMode.Bilinear; atlas.anisoLevel = 4;
                        atlas.mipMapBias = 0f;
                    }
                }
                else if (font.atlasTexture is { } atlas)
                {
                    atlas.ignoreMipmapLimit = true;
                    atlas.filterMode = FilterMode.Bilinear;
                }
            }
            catch { }
        }

        private void SetVisualVisible(bool visible, float alpha)
        {
            // Alpha is forced to 0 when hiding; the root is deactivated as well and toggled only
            // on a change.
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = visible ? alpha : 0f;
            }

            if (_bubbleRootGo != null && _bubbleRootGo.activeSelf != visible)
            {
                _bubbleRootGo.SetActive(visible);
            }
        }

        // ---------------------------------------------------------------
        // 精灵：圆角卡片（48×48，四边圆角 + 九宫格拉伸）+ 底部指向箭头
        // ---------------------------------------------------------------
        private static void EnsureSpritesBuilt()
        {
            // The card texture is 48×48 with a 12-pixel corner radius; pixels more than r from
            // both edges are solid.
            if (_roundedCardSprite == null)
            {
                int sz = 48;
                Texture2D tex = new Texture2D(sz, sz, TextureFormat.RGBA32, false);
                tex.ignoreMipmapLimit = true;
                tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
                float r = sz * 0.25f; // 12px 圆角半径

                for (int y = 0; y < sz; y++)
                {
                    for (int x = 0; x < sz; x++)
                    {
                        // dx and dy measure how far a pixel lies into a corner zone. Example:
                        // pixel (0,0) has dx = dy = 12, dist ≈ 16.97, alpha clamp(12 - 16.97 +
                        // 0.5) = 0; inner pixels get dist 0 and alpha 1.
                        float dx = Mathf.Max(0f, Mathf.Max(r - x, x - (sz - 1 - r)));
                        float dy = Mathf.Max(0f, Mathf.Max(r - y, y - (sz - 1 - r)));
                        float dist = Mathf.Sqrt(dx * dx + dy * dy);
                        // 按到圆角的距离得到抗锯齿边缘
                        float alpha = Mathf.Clamp01(r - dist + 0.5f);
                        tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                    }
                }

                tex.Apply();
                // The border of r on every side makes nine-slicing keep the corners round at any
                // card size.
                _roundedCardSprite = Sprite.Create(tex, new Rect(0f, 0f, sz, sz), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(r, r, r, r));
            }

            if (_pointerTriSprite == null)
            {
                // Texture row 0 is the bottom, so the narrow end of the triangle points down.
                int w = 24; int h = 14;
                Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.ignoreMipmapLimit = true;
                tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;

                for (int y = 0; y < h; y++)
                {
                    // 越往上越宽 → 底部尖角
                    float half = (y / (float)(h - 1)) * (w * 0.5f);
                    for (int x = 0; x < w; x++)
                    {
                        // Example: at y = 0 the half-width is 0, so only the two centre pixels
                        // (distance 0.5) get a faint alpha of 0.1; at y = 13 the half-width is 12
                        // and the whole row is filled.
                        float dist = Mathf.Abs((x + 0.5f) - w * 0.5f);
                        float alpha = Mathf.Clamp01(half - dist + 0.6f);
                        tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                    }
                }

                tex.Apply();
                // Pivot at bottom centre, matching the tail rect's pivot.
                _pointerTriSprite = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0f), 100f);
            }
        }

        // ---------------------------------------------------------------
        // 字体：共用 CJK 解析（游戏内置 → OS 字体文件 → OS 家族）+ TMP SDF 构建 + 重试
        // ---------------------------------------------------------------
        /// <summary>当前解析到的字体来源描述，用于日志。</summary>
        private static string _resolvedFontDesc = "Uninitialized";

        /// <summary>
        /// 解析共用的 CJK 字体（TMP 优先）。
        /// 拉丁字母 + 简体中文气泡字体共用该字体。
        /// </summary>
        public static TMP_FontAsset GetSharedCjkTmpFont(ManualLogSource log = null)
        {
            // Same resolution as the bubble uses, with atlas settings reapplied before returning
            // to outside callers.
            TMP_FontAsset asset = ResolveCjkTmpFont(log);
            if (asset != null)
            {
                ProtectTmpAtlasCrispness(asset);
            }
            return asset;
        }

        /// <summary>
        /// 正文列表偏好的常规字重 CJK 字体（优先 Regular 字体文件）。
        /// 失败时回退 <see cref="GetSharedCjkTmpFont"/>。
        /// </summary>
        public static TMP_FontAsset GetCleanUiBodyTmpFont(ManualLogSource log = null)
        {
            // Kept in a separate cache from the bubble font, so the body font can differ in
            // weight.
            if (_cachedCleanUiTmpFont != null)
            {
                ProtectTmpAtlasCrispness(_cachedCleanUiTmpFont);
                return _cachedCleanUiTmpFont;
            }
            // The OS build is attempted once; after a failure every call falls back to the shared
            // CJK font.
            if (!_cleanUiTmpAttempted)
            {
                _cleanUiTmpAttempted = true;
                _cachedCleanUiTmpFont = TryCreateDynamicOsTmpFont(log, preferRegularWeight: true);
            }
            if (_cachedCleanUiTmpFont != null)
            {
                ProtectTmpAtlasCrispness(_cachedCleanUiTmpFont);
                return _cachedCleanUiTmpFont;
            }
            return GetSharedCjkTmpFont(log);
        }

        /// <summary>
        /// Body-font cache and its one-attempt flag, independent of the bubble font fields above.
        /// </summary>
        private static TMP_FontAsset _cachedCleanUiTmpFont;
        private static bool _cleanUiTmpAttempted;

        private static TMP_FontAsset ResolveCjkTmpFont(ManualLogSource log)
        {
            // A cached native font is final; an OS-built one still lets the game search run below.
            if (_cachedCjkTmpFont != null && !_cachedFontIsOsFallback) return _cachedCjkTmpFont;
            
            // 1) 尝试寻找游戏内置的完全支持 CJK 的字体资产
            TMP_FontAsset gameFont = TryFindGameCjkTmpFont();
            // A game font found later replaces an earlier OS-built font and clears the OS flag.
            if (gameFont != null)
            {
                _cachedCjkTmpFont = gameFont;
                _cachedFontIsOsFallback = false;
                ProtectTmpAtlasCrispness(_cachedCjkTmpFont);
                _resolvedFontDesc = $"PEAK Native TMP ({gameFont.name})";
                return _cachedCjkTmpFont;
            }
            
            // No game font yet, but an OS font was already built: reuse it.
            if (_cachedCjkTmpFont != null) return _cachedCjkTmpFont;

            // 2) 尝试读取系统字体文件动态创建 SDF TMP_FontAsset
            if (!_cjkTmpAttempted)
            {
                // Marked before the attempt, so a failure is never retried and later calls return
                // null until a game font appears.
                _cjkTmpAttempted = true;
                TMP_FontAsset dynTmp = TryCreateDynamicOsTmpFont(log);
                if (dynTmp != null)
                {
                    _cachedCjkTmpFont = dynTmp;
                    _cachedFontIsOsFallback = true;
                    return _cachedCjkTmpFont;
                }
            }
            return null;
        }

        private static TMP_FontAsset TryCreateDynamicOsTmpFont(ManualLogSource log, bool preferRegularWeight = false)
        {
            // Font files are tried first in candidate order, then named families; the first asset
            // passing VerifyCjkGlyphs wins.
            List<string> candidatePaths = CollectCandidateCjkFontPaths(preferRegularWeight);
            Shader workingShader = FindWorkingTmpShader();

            for (int i = 0; i < candidatePaths.Count; i++)
            {
                string path = candidatePaths[i];
                try
                {
                    // Built from the file with face index 0, 54-point sampling, padding 6, SDFAA
                    // rendering and a 1024×1024 atlas.
                    TMP_FontAsset asset = TMP_FontAsset.CreateFontAsset(
                        path,
                        0,
                        54,
                        6,
                        UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA,
                        1024,
                        1024);
                    if (asset == null) continue;

                    // Dynamic population with multiple atlases lets glyphs be added on demand
                    // beyond the first 1024×1024 texture.
                    asset.atlasPopulationMode = AtlasPopulationMode.Dynamic;
                    asset.isMultiAtlasTexturesEnabled = true;
                    EnsureValidTmpMaterial(asset, workingShader);
                    ProtectTmpAtlasCrispness(asset);

                    // An asset lacking the test glyphs is destroyed and the next candidate tried;
                    // exceptions only log at debug level and skip the path.
                    if (VerifyCjkGlyphs(asset))
                    {
                        ProtectTmpAtlasCrispness(asset);
                        asset.name = $"PeakCompanion_CJK_{Path.GetFileNameWithoutExtension(path)}";
                        UnityEngine.Object.DontDestroyOnLoad(asset);
                        _resolvedFontDesc = $"Dynamic OS File ({Path.GetFileName(path)}, 54pt SDF)";
                        return asset;
                    }
                    UnityEngine.Object.Destroy(asset);
                }
                catch (Exception ex)
                {
                    log?.LogDebug($"[UI] 从字体文件创建 TMP_FontAsset 跳过 ({path}): {ex.Message}");
                }
            }

            // 补回 family 候补
            string[] families = new[]
            {
                "Microsoft YaHei",
                "Microsoft YaHei UI",
                "SimHei",
                "DengXian",
                "PingFang SC",
                "Noto Sans CJK SC"
            };
            for (int i = 0; i < families.Length; i++)
            {
                try
                {
                    // Family fallback uses Unity's family/style overload with the Regular style at
                    // 54 points.
                    TMP_FontAsset asset = TMP_FontAsset.CreateFontAsset(families[i], "Regular", 54);
                    if (asset == null) continue;
                    asset.isMultiAtlasTexturesEnabled = true;
                    EnsureValidTmpMaterial(asset, workingShader);
                    ProtectTmpAtlasCrispness(asset);
                    if (VerifyCjkGlyphs(asset))
                    {
                        ProtectTmpAtlasCrispness(asset);
                        asset.name = $"PeakCompanion_CJK_{families[i]}";
                        UnityEngine.Object.DontDestroyOnLoad(asset);
                        _resolvedFontDesc = $"DynamicOS Family ({families[i]}, 54pt SDF)";
                        return asset;
                    }
                    UnityEngine.Object.Destroy(asset);
                }
                catch (Exception ex)
                {
                    log?.LogDebug($"[UI] CreateFontAsset(family={families[i]}) 跳过: {ex.Message}");
                }
            }
            return null;
        }

        private static List<string> CollectCandidateCjkFontPaths(bool preferRegularWeight = false)
        {
            List<string> results = new List<string>();
            // Paths are deduplicated case-insensitively, so a file found both by name and by OS
            // enumeration is tried once.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void AddIfExists(string p)
            {
                if (string.IsNullOrWhiteSpace(p)) return;
                if (!File.Exists(p)) return;
                if (seen.Add(p)) results.Add(p);
            }

            // Windows 常规字体目录
            string fontsDir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            if (!string.IsNullOrEmpty(fontsDir))
            {
                // The regular-weight list puts regular files first and bold ones later; the
                // default list starts with the bold file.
                if (preferRegularWeight)
                {
                    AddIfExists(Path.Combine(fontsDir, "msyh.ttc"));
                    AddIfExists(Path.Combine(fontsDir, "msyh.ttf"));
                    AddIfExists(Path.Combine(fontsDir, "Deng.ttf"));
                    AddIfExists(Path.Combine(fontsDir, "simhei.ttf"));
                    AddIfExists(Path.Combine(fontsDir, "msyhbd.ttc"));
                    AddIfExists(Path.Combine(fontsDir, "Dengb.ttf"));
                    AddIfExists(Path.Combine(fontsDir, "simsun.ttc"));
                }
                else
                {
                    AddIfExists(Path.Combine(fontsDir, "msyhbd.ttc"));
                    AddIfExists(Path.Combine(fontsDir, "msyh.ttc"));
                    AddIfExists(Path.Combine(fontsDir, "msyh.ttf"));
                    AddIfExists(Path.Combine(fontsDir, "simhei.ttf"));
                    AddIfExists(Path.Combine(fontsDir, "Dengb.ttf"));
                    AddIfExists(Path.Combine(fontsDir, "Deng.ttf"));
                    AddIfExists(Path.Combine(fontsDir, "simsun.ttc"));
                }
            }

            // Unity 枚举到的 OS 字体路径里出现 CJK 关键字的也纳入
            try
            {
                // Adds any OS font whose file name contains a CJK font keyword; enumeration
                // failures are ignored.
                string[] osPaths = Font.GetPathsToOSFonts();
                if (osPaths != null)
                {
                    for (int i = 0; i < osPaths.Length; i++)
                    {
                        string p = osPaths[i];
                        if (string.IsNullOrEmpty(p)) continue;
                        string name = Path.GetFileName(p).ToLowerInvariant();
                        if (name.Contains("msyh")
                            || name.Contains("simhei")
                            || name.Contains("notosanscjk")
                            || name.Contains("notosanssc")
                            || name.Contains("pingfang")
                            || name.Contains("sourcehansans")
                            || name.Contains("deng"))
                        {
                            AddIfExists(p);
                        }
                    }
                }
            }
            catch { }

            return results;
        }

        private static TMP_FontAsset TryFindGameCjkTmpFont()
        {
            try
            {
                // 优先找游戏 UI 实际在用的（如 ascent / day title）
                if (GUIManager.instance != null)
                {
                    // Checks fonts the game's UI already uses first, in fixed order, before
                    // scanning every loaded TMP font asset.
                    AscentUI ascent = GUIManager.instance.GetComponentInChildren<AscentUI>(true);
                    if (ascent != null && ascent.text != null && ascent.text.font != null && VerifyCjkGlyphs(ascent.text.font))
                    {
                        return ascent.text.font;
                    }
                    if (GUIManager.instance.heroDayText != null && GUIManager.instance.heroDayText.font != null && VerifyCjkGlyphs(GUIManager.instance.heroDayText.font))
                    {
                        return GUIManager.instance.heroDayText.font;
                    }
                    if (GUIManager.instance.interactNameText != null && GUIManager.instance.interactNameText.font != null && VerifyCjkGlyphs(GUIManager.instance.interactNameText.font))
                    {
                        return GUIManager.instance.interactNameText.font;
                    }
                }

                // FindObjectsOfTypeAll also returns assets not attached to any scene object; the
                // first with the test glyphs is returned.
                TMP_FontAsset[] all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                if (all != null)
                {
                    for (int i = 0; i < all.Length; i++)
                    {
                        if (VerifyCjkGlyphs(all[i])) return all[i];
                    }
                }
            }
            catch { }
            return null;
        }

        private static bool VerifyCjkGlyphs(TMP_FontAsset font)
        {
            if (font == null) return false;
            try
            {
                // Passing true for both flags searches fallback fonts and lets dynamic assets add
                // missing glyphs, so a dynamic font passes if it can render the characters; any
                // exception counts as a failure.
                return font.HasCharacter('你', true, true)
                    && font.HasCharacter('我', true, true)
                    && font.HasCharacter('攀', true, true)
                    && font.HasCharacter('A', true, true);
            }
            catch { return false; }
        }

        private static Shader FindWorkingTmpShader()
        {
            try
            {
                // Prefers the shader of TMP's default font material; otherwise looks up the mobile
                // then the standard distance-field shader by name, and may return null.
                if (TMP_Settings.defaultFontAsset != null && TMP_Settings.defaultFontAsset.material != null && TMP_Settings.defaultFontAsset.material.shader != null)
                {
                    return TMP_Settings.defaultFontAsset.material.shader;
                }
            }
            catch { }

            // 兜底顺序：Mobile Distance Field → Distance Field
            Shader sh = Shader.Find("TextMeshPro/Mobile/Distance Field");
            if (sh != null) return sh;
            return Shader.Find("TextMeshPro/Distance Field");
        }

        private static void EnsureValidTmpMaterial(TMP_FontAsset asset, Shader fallbackShader)
        {
            if (asset == null) return;
            // A complete existing material is left alone; a new one is made only when a shader is
            // available.
            if (asset.material != null && asset.material.shader != null) return;
            if (fallbackShader != null)
            {
                Material mat = new Material(fallbackShader);
                if (asset.atlasTexture != null)
                {
                    mat.mainTexture = asset.atlasTexture;
                }
                asset.material = mat;
            }
        }

        private static Font ResolveOsUiFont(ManualLogSource log)
        {
            // Returns the cache after the first successful build.
            if (_cachedOsUiFont != null) return _cachedOsUiFont;

            try
            {
                // 1) 系统 OS 的 UI.Text 动态字体
                Font fallbackOs = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei", "Microsoft YaHei UI", "SimHei", "DengXian", "PingFang SC", "Arial" }, 32);
                // Unity picks the first listed family installed on the OS, at size 32; the asset
                // is kept across scene loads.
                if (fallbackOs != null)
                {
                    UnityEngine.Object.DontDestroyOnLoad(fallbackOs);
                    _cachedOsUiFont = fallbackOs;
                    _resolvedFontDesc = "UI.Text OS Dynamic Font (Microsoft YaHei / SimHei)";
                    return _cachedOsUiFont;
                }
            }
            catch (Exception ex)
            {
                log?.LogWarning($"[UI] 创建系统动态字体失败: {ex.Message}");
            }

            // Built-in legacy font as the last resort; if it is also unavailable the cache stays
            // null, so the next call retries.
            Font builtin = null;
            try
            {
                builtin = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }
            catch { }
            _cachedOsUiFont = builtin;
            _resolvedFontDesc = "LegacyRuntime.ttf (Fallback)";
            return _cachedOsUiFont;
        }

        private static TextMeshProUGUI CreateTmpText(Transform parent, string name, string initial, float fontSize, Color color, TMP_FontAsset font, bool bold)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            t.font = font;
            t.fontSize = fontSize;
            t.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            t.color = color;
            t.text = initial;
            // Normal wrapping with vertical overflow lets the text grow downward, so the
            // VerticalLayoutGroup and ContentSizeFitter size the card to the text.
            t.textWrappingMode = TextWrappingModes.Normal;
            t.overflowMode = TextOverflowModes.Overflow;
            t.alignment = TextAlignmentOptions.TopLeft;
            t.lineSpacing = 6f;
            t.raycastTarget = false;
            return t;
        }

        private static Text CreateLegacyText(Transform parent, string name, string initial, int fontSize, Color color, Font font, FontStyle style)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            Text t = go.AddComponent<Text>();
            if (font != null) t.font = font;
            t.fontSize = fontSize;
            t.fontStyle = style;
            t.color = color;
            t.text = initial;
            // Same layout behaviour for legacy Text: wrap horizontally, overflow vertically; a
            // null font keeps the component's default.
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.alignment = TextAnchor.UpperLeft;
            t.lineSpacing = 1.15f;
            t.raycastTarget = false;
            return t;
        }

        // ---------------------------------------------------------------
        // 气泡 RT Bake 离屏 rig（深度气泡主路径）
        //
        // 离屏渲染流程：
        // 1) 创建 RenderTexture（ARGB32，960×760，深度 16，sRGB）。
        // 2) 创建正交离屏 Camera，透明背景，Culling Mask 只含 BakeLayer，挂 URP 附加数据：
        //    renderPostProcessing=false, antialiasing=None, dithering=false 等，禁用后处理。
        // 3) 创建离屏 Canvas（renderMode=WorldSpace, worldCamera=bakeCam），气泡根节点临时挂到此 Canvas 下
        //    （layer 同步），用于布局与渲染。
        // 4) 每帧 Tick：把气泡 Root 挂到 _bakeCanvas，再手动 bakeCam.Render()，RT 保留最新一帧。
        // ---------------------------------------------------------------
        private void EnsureBakeRigCreated()
        {
            // Kept when every part exists and the RT is still created; anything missing rebuilds
            // the whole rig.
            if (_bakeRigGo != null && _bakeCam != null && _bakeCanvas != null && _bakeRt != null && _bakeRt.IsCreated())
            {
                return;
            }
            // Clears any partial rig first, which also moves a baked bubble back to the HUD before
            // the old rig is destroyed.
            DisposeBakeRig();

            // 16-bit depth, sRGB, no mipmaps; DontUnloadUnusedAsset prevents unloading during
            // asset cleanup.
            _bakeRt = new RenderTexture(BakeRtWidth, BakeRtHeight, 16, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                name = "PeakCompanion_BubbleBakeRT",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear, anisoLevel = 4,
                useMipMap = false,
                autoGenerateMips = false,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            _bakeRt.Create();

            // The slot number names the rig and offsets it by 40 units on x at y -6500.
            int slot = ++_bakeSlotCounter;
            _bakeRigGo = new GameObject($"PeakCompanion_BubbleBakeRig_{slot}");
            UnityEngine.Object.DontDestroyOnLoad(_bakeRigGo);
            // 每个 rig 放在相隔较远的世界坐标，避免多实例相互干扰。
            _bakeRigGo.transform.position = new Vector3(slot * 40f, -6500f, 0f);
            // Camera, canvas and rig share BakeLayer so the culling mask below sees only them.
            _bakeRigGo.layer = BakeLayer;

            GameObject camGo = new GameObject("BubbleBakeCam");
            camGo.transform.SetParent(_bakeRigGo.transform, false);
            camGo.layer = BakeLayer;
            _bakeCam = camGo.AddComponent<Camera>();
            _bakeCam.cameraType = CameraType.Preview;
            _bakeCam.orthographic = true;
            // Orthographic size 1 means the view spans 2 world units vertically and 2 × 24/19 ≈
            // 2.53 horizontally.
            _bakeCam.orthographicSize = 1f;
            _bakeCam.aspect = 24f / 19f;
            // The canvas sits at local z = 2, inside the 0.1..5 clip range.
            _bakeCam.nearClipPlane = 0.1f;
            _bakeCam.farClipPlane = 5f;
            _bakeCam.clearFlags = CameraClearFlags.SolidColor;
            _bakeCam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            _bakeCam.cullingMask = int.MinValue; // 只渲染 BakeLayer（Int32.MinValue == 0x80000000 == 1<<31）
            // A transparent clear and low depth keep only the bubble with alpha in the RT.
            _bakeCam.depth = -100f;
            _bakeCam.allowHDR = false;
            _bakeCam.allowMSAA = false;
            _bakeCam.targetTexture = _bakeRt;
            _bakeCam.enabled = false; // 只手动 Render

            // URP 附加数据：关闭后处理等选项
            try
            {
                // URP settings are set on a best-effort basis; an exception, such as a missing
                // URP, is ignored and the camera renders with defaults.
                UnityEngine.Rendering.Universal.UniversalAdditionalCameraData urpCamData =
                    camGo.GetComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>()
                    ?? camGo.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
                urpCamData.renderPostProcessing = false;           // 关键：关掉 URP Global Volume PostProcess
                urpCamData.antialiasing = UnityEngine.Rendering.Universal.AntialiasingMode.None;
                urpCamData.dithering = false;
                urpCamData.renderShadows = false;
                urpCamData.volumeLayerMask = 0;
                urpCamData.requiresColorOption = UnityEngine.Rendering.Universal.CameraOverrideOption.Off;
                urpCamData.requiresDepthOption = UnityEngine.Rendering.Universal.CameraOverrideOption.Off;
            }
            catch { }

            GameObject canvasGo = new GameObject("BubbleBakeCanvas");
            canvasGo.transform.SetParent(_bakeRigGo.transform, false);
            canvasGo.layer = BakeLayer;
            _bakeCanvas = canvasGo.AddComponent<Canvas>();
            // World-space canvas rendered through the bake camera, so it appears only when that
            // camera renders.
            _bakeCanvas.renderMode = RenderMode.WorldSpace;
            _bakeCanvas.worldCamera = _bakeCam;
            _bakeCanvas.pixelPerfect = false;
            // Canvas 尺寸与 RT 宽高比一致（24:19）。
            float bakeCanvasW = 581.8182f;
            float bakeCanvasH = 460.60608f;
            RectTransform bakeCanvasRect = canvasGo.GetComponent<RectTransform>();
            bakeCanvasRect.localPosition = new Vector3(0f, 0f, 2f);
            bakeCanvasRect.localRotation = Quaternion.identity;
            bakeCanvasRect.sizeDelta = new Vector2(bakeCanvasW, bakeCanvasH);
            // Scale 2 / height makes the canvas exactly 2 world units tall and about 2.53 wide,
            // filling the orthographic view so canvas edges match RT edges.
            bakeCanvasRect.localScale = Vector3.one * (2f / bakeCanvasH);
        }

        /// <summary>
        /// 把气泡 Root 在"挂到屏幕画布" / "挂到 Bake Canvas" 之间切换。
        /// </summary>
        private void SwitchBubbleParentToBake(bool toBake, bool useCutsceneOverlay = false)
        {
            // No bubble to move before BuildHudBubble has run.
            if (_bubbleRootGo == null || _bubbleRootRect == null) return;
            // Leaving bake mode turns the bake camera off.
            if (!toBake && _bakeCam != null) _bakeCam.enabled = false;
            if (!toBake)
            {
                if (useCutsceneOverlay) EnsureCutsceneOverlayCanvas();
                else if (_sharedHudRect == null || _sharedHudCanvas == null) EnsureSharedHudCanvas();
            }
            // Screen targets in order: cutscene overlay, shared layer rect, shared canvas; bake
            // target: the bake canvas.
            Transform parent = toBake
                ? (_bakeCanvas != null ? _bakeCanvas.transform : null)
                : (useCutsceneOverlay && _cutsceneOverlayRect != null
                    ? _cutsceneOverlayRect.transform
                    : (_sharedHudRect != null ? _sharedHudRect.transform
                        : (_sharedHudCanvas != null ? _sharedHudCanvas.transform : null)));
            if (parent == null) return;
            // Already in the right place: returns without reparenting or layout rebuild, which
            // keeps the per-frame call cheap.
            if (_attachedToBakeCanvas == toBake && _bubbleRootGo.transform.parent == parent) return;

            if (toBake && _bakeCanvas != null)
            {
                _bubbleRootGo.transform.SetParent(_bakeCanvas.transform, false);
                // Moving to BakeLayer puts the bubble inside the bake camera's culling mask.
                SetLayerRecursive(_bubbleRootGo.transform, BakeLayer);
                // Bake Canvas 底部居中锚定；Screen-Space 模式由下一 Tick 重新设投影位置。
                _bubbleRootRect.anchorMin = new Vector2(0.5f, 0f);
                _bubbleRootRect.anchorMax = new Vector2(0.5f, 0f);
                _bubbleRootRect.pivot     = new Vector2(0.5f, 0f);
                _bubbleRootRect.anchoredPosition = new Vector2(0f, 12f);
                _bubbleRootRect.localScale = Vector3.one;
                _attachedToBakeCanvas = true;
            }
            else
            {
                // Back in screen space the bubble takes its new parent's layer and centre
                // anchoring; smoothing restarts so the next frame snaps.
                _bubbleRootGo.transform.SetParent(parent, false);
                SetLayerRecursive(_bubbleRootGo.transform, parent.gameObject.layer);
                _bubbleRootRect.anchorMin = new Vector2(0.5f, 0.5f);
                _bubbleRootRect.anchorMax = new Vector2(0.5f, 0.5f);
                _bubbleRootRect.pivot     = new Vector2(0.5f, 0f);
                _attachedToBakeCanvas = false;
                _hasSmoothedPos = false;
            }

            if (_panelRect != null)
            {
                // Rebuilt after every reparent so the panel size is correct before it is measured
                // or rendered.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_panelRect);
            }
        }

        /// <summary>
        /// 叠加模式气泡环境色：基于 HUD envTint 对气泡卡片/文字轻微染色，
        /// 不改变气泡主色调（保持文字可读）。
        /// <para>传入 <c>null</c> 还原气泡原色。</para>
        /// </summary>
        private void ApplyHudEnvTint(Color? envTint)
        {
            // Null leaves the tint white, which restores the base colours exactly.
            Color tint = Color.white;
            if (envTint.HasValue)
            {
                Color et = envTint.Value;
                // Each channel is floored before blending, so even a black environment darkens the
                // bubble only partly.
                Color contribA = new Color(
                    Mathf.Max(et.r, 0.45f),
                    Mathf.Max(et.g, 0.47f),
                    Mathf.Max(et.b, 0.50f),
                    1f);
                // Example: black envTint gives contrib (0.45, 0.47, 0.50) and tint (0.824, 0.830,
                // 0.84); a white envTint leaves colours unchanged.
                tint = Color.Lerp(Color.white, contribA, 0.32f);
            }
            if (_cardBgImage != null)
            {
                Color bg = _baseCardBgColor * tint;
                // Only RGB is tinted; base alpha is restored so tinting never changes opacity.
                bg.a = _baseCardBgColor.a;
                _cardBgImage.color = bg;
            }
            if (_tailImage != null)
            {
                Color t = _baseTailColor * tint;
                t.a = _baseTailColor.a;
                _tailImage.color = t;
            }
            if (_nameTmp != null)
            {
                Color n = _baseNameTextColor * tint;
                n.a = _baseNameTextColor.a;
                _nameTmp.color = n;
            }
            if (_nameFallback != null)
            {
                Color n = _baseNameTextColor * tint;
                n.a = _baseNameTextColor.a;
                _nameFallback.color = n;
            }
            if (_tmpText != null)
            {
                Color b = _baseBodyTextColor * tint;
                b.a = _baseBodyTextColor.a;
                _tmpText.color = b;
            }
            if (_fallbackText != null)
            {
                Color b = _baseBodyTextColor * tint;
                b.a = _baseBodyTextColor.a;
                _fallbackText.color = b;
            }
            if (_portraitRawImage != null)
            {
                // The portrait is multiplied by the tint itself, with no base colour.
                _portraitRawImage.color = tint;
            }
        }

        private static void SetLayerRecursive(Transform root, int layer)
        {
            // Applies the layer to the whole subtree, since cameras cull per object, not per
            // parent.
            if (root == null) return;
            root.gameObject.layer = layer;
            for (int i = 0; i < root.childCount; i++)
            {
                SetLayerRecursive(root.GetChild(i), layer);
            }
        }

        private void DisposeBakeRig()
        {
            // 销毁离屏 rig 前把气泡挂回共享 HUD，避免气泡随 rig 一起被销毁。
            if (_attachedToBakeCanvas && _bubbleRootGo != null && _sharedHudCanvas != null)
            {
                // Moved under the shared canvas so the bubble is not destroyed along with the rig.
                _bubbleRootGo.transform.SetParent(_sharedHudCanvas.transform, false);
                _attachedToBakeCanvas = false;
            }
            if (_bakeCam != null)
            {
                _bakeCam.enabled = false;
                // The RT is detached from the camera before it is released and destroyed below.
                _bakeCam.targetTexture = null;
                _bakeCam = null;
            }
            _bakeCanvas = null;
            if (_bakeRigGo != null)
            {
                UnityEngine.Object.Destroy(_bakeRigGo);
                _bakeRigGo = null;
            }
            if (_bakeRt != null)
            {
                // Release frees the GPU memory; Destroy removes the RenderTexture object itself.
                _bakeRt.Release();
                UnityEngine.Object.Destroy(_bakeRt);
                _bakeRt = null;
            }
        }

        private void OnDestroy()
        {
            // Destroys only this instance's rig and bubble; the static canvases, sprites and fonts
            // stay for other instances.
            DisposeBakeRig();
            if (_bubbleRootGo != null)
            {
                UnityEngine.Object.Destroy(_bubbleRootGo);
                _bubbleRootGo = null;
            }
        }
    }
}

/*
 * Builds and runs an in-game settings window for the companion, entirely in code, on a
 * screen-space Unity canvas. The window has a top bar, a left sidebar with a master on/off card
 * and four tab buttons, and a scrolling right pane whose content is destroyed and rebuilt from
 * config each time something changes. Initialize must run first, because it stores the config and
 * the host callbacks and sets the static instance that the static Escape and open-state queries
 * read. Update polls the panel hotkey, Escape and key capture, and refreshes live widgets (status
 * pill, previews, voice status) four times a second while the panel is open. Button handlers write
 * config values straight away, then call RebuildBodyPreserveScroll so the rebuilt controls show
 * the new state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using BepInEx;
using BepInEx.Logging;
using PeakCompanion.Bridge;
using PeakCompanion.Config;
using PeakCompanion.Core;
using PeakCompanion.Visual;
using PeakCompanion.Audio;

namespace PeakCompanion.UI
{
    /// <summary>
    /// Peak 伴侣原生设置菜单：左侧导航（顶部为本机伴侣总开关）+ 右侧滚动内容页。
    /// </summary>
    public sealed class CompanionSettingsUI : MonoBehaviour
    {
        /// <summary>
        /// Used by the master switch. The bool argument is the requested enabled state. The return
        /// value is treated as success, and the out text is shown under the switch, in red when the
        /// call fails and in green when it succeeds.
        /// </summary>
        public delegate bool ToggleEnabledDelegate(bool enable, out string feedback);

        /// <summary>
        /// Set by Initialize and cleared in OnDestroy only if it still points at this instance.
        /// IsAnyPanelOpen and TryConsumeEscape read it, so they act on whichever instance was
        /// initialized most recently.
        /// </summary>
        private static CompanionSettingsUI _activeInstance;

        // 局内不可开关时的显示色
        private static readonly Color ColLockedGreen = new Color(0.13f, 0.24f, 0.19f, 1f);
        private static readonly Color ColLockedDanger = new Color(0.27f, 0.14f, 0.14f, 1f);

        public static bool IsAnyPanelOpen => _activeInstance != null && _activeInstance._isOpen;

        /// <summary>
        /// Lets callers that handle Escape themselves ask the panel first. Returns true when the
        /// panel used the press: the first Escape cancels key capture and leaves the panel open,
        /// and the next one closes it. Returns false when no panel is open, so the caller can act
        /// on Escape. A press that Update already used in this frame counts as consumed.
        /// </summary>
        public static bool TryConsumeEscape()
        {
            if (_activeInstance == null) return false;
            // The frame check comes before the open check on purpose. If Update already closed the
            // panel on Escape this frame, _isOpen is false now, but the press must still be
            // reported as consumed so the caller does not act on it a second time.
            if (_activeInstance._escapeFrame == Time.frameCount) return true;
            if (!_activeInstance._isOpen) return false;
            // Stamping the frame here makes Update skip its own Escape handling for this press if
            // it runs later in the same frame.
            _activeInstance._escapeFrame = Time.frameCount;

            if (_activeInstance._keyCaptureMode != 0)
            {
                _activeInstance._keyCaptureMode = 0;
                // Rebuilding swaps the gold "press a key" keycap back to the bound key's label.
                // The panel stays open.
                _activeInstance.RebuildBodyPreserveScroll();
                return true;
            }

            _activeInstance.ClosePanel();
            return true;
        }

        /// <summary>
        /// Everything the panel reads and writes. Each setting control assigns a .Value on this
        /// config directly, with no separate save step.
        /// </summary>
        private PeakCompanion.Config.CompanionConfig _config;
        private CompanionController _companion;
        private Func<LocalBridgeServer> _bridgeGetter;
        /// <summary>
        /// Takes host, port, token and allowFallback, and returns whether the bridge restarted.
        /// ApplyBridgeSettingsAndRestart then reads the bridge from _bridgeGetter to report the
        /// port that is actually in use.
        /// </summary>
        private Func<string, int, string, bool, bool> _restartBridgeFn;
        /// <summary>
        /// When this is null, toggling is always allowed. Otherwise its result locks or unlocks the
        /// master switch each time the switch is refreshed.
        /// </summary>
        private Func<bool> _isToggleAllowedFn;
        private ToggleEnabledDelegate _trySetEnabledFn;
        private ManualLogSource _log;

        private bool _isOpen;
        /// <summary>
        /// Index of the open tab: 0 general, 1 appearance, 2 voice, 3 offline/bridge. RebuildBody
        /// sends any other value to the offline tab.
        /// </summary>
        private int _activeTab;
        /// <summary>
        /// Index into ExpressionSlots that chooses which PNG slot the import button writes to. Its
        /// chips only set it to valid indexes.
        /// </summary>
        private int _selectedExprSlot;
        /// <summary>
        /// 0 means no capture. 1 captures the companion action key, 2 the panel hotkey with its
        /// modifiers, and 3 the push-to-wake voice key. While it is non-zero, Update does nothing
        /// except poll for the next key press.
        /// </summary>
        private int _keyCaptureMode;
        /// <summary>The frame whose Escape press the panel used, so Update and TryConsumeEscape act on it once.</summary>
        private int _escapeFrame = -1;

        /// <summary>
        /// The draft strings hold what the user has typed into the input fields. They reach config
        /// only when Apply or Save &amp; Restart is pressed, and SyncDraftsFromConfig overwrites
        /// them whenever the panel opens.
        /// </summary>
        private string _nameDraft = string.Empty;
        private string _hostDraft = "127.0.0.1";
        private string _portDraft = "18765";
        private string _tokenDraft = string.Empty;

        private string _importFeedback = string.Empty;
        private bool _importFeedbackIsError;

        private string _masterToggleFeedback = string.Empty;
        private bool _masterToggleFeedbackIsError;

        private string _bridgeNotice = string.Empty;
        /// <summary>
        /// The online state that the current body was built with. RefreshLiveWidgets compares it
        /// with the live state and rebuilds the body when they differ, because the offline banner
        /// and the bridge card depend on it.
        /// </summary>
        private bool _lastRenderedBridgeOnline;
        /// <summary>
        /// These next-refresh times are in Time.unscaledTime seconds, so the throttles keep running
        /// while the game is paused or time-scaled.
        /// </summary>
        private float _nextSpoutListRefreshAt;
        private float _nextDiscoveryRefreshAt;
        private float _nextLiveRefreshAt;
        private List<string> _spoutSenders = new List<string>();
        private List<DiscoveredLocalWorld> _discoveredWorlds = new List<DiscoveredLocalWorld>();

        /// <summary>
        /// These three arrays are parallel and share indexes. A slot key is also the file name stem
        /// under the visual manager's assets directory, for example "happy" maps to happy.png.
        /// </summary>
        private static readonly string[] ExpressionSlots = { "neutral", "happy", "worried", "excited", "thinking", "surprised" };
        private static readonly string[] ExpressionLabelsZh = { "默认", "开心", "担心", "兴奋", "思考", "惊讶" };
        private static readonly string[] ExpressionLabelsEn = { "Neutral", "Happy", "Worried", "Excited", "Thinking", "Surprised" };

        // ═══ UI 视觉样式规约 (Typography & Palette) ═══
        private static readonly Color ColWinBg = new Color(0.086f, 0.114f, 0.133f, 0.96f);       // #161D22
        /// <summary>
        /// Palette for the window chrome. Every colour used by the builders below comes from these
        /// fields or from Hex calls.
        /// </summary>
        private static readonly Color ColSidebarBg = new Color(0.067f, 0.088f, 0.104f, 0.98f);    // #11161A
        private static readonly Color ColHeaderBg = new Color(0.075f, 0.102f, 0.118f, 0.99f);     // #131A1E
        private static readonly Color ColCardBg = new Color(0.122f, 0.157f, 0.184f, 0.96f);       // #1F282F
        private static readonly Color ColCardBorder = new Color(0.22f, 0.28f, 0.31f, 0.85f);
        private static readonly Color ColTextMain = new Color(0.95f, 0.94f, 0.90f, 1f);            // #F2F0E6
        private static readonly Color ColTextMuted = new Color(0.62f, 0.68f, 0.72f, 1f);          // #9EADB8
        private static readonly Color ColAccentGreen = new Color(0.18f, 0.50f, 0.34f, 1f);
        private static readonly Color ColAccentGold = new Color(0.93f, 0.73f, 0.28f, 1f);          // #EDBA47
        private static readonly Color ColBtnSec = new Color(0.20f, 0.25f, 0.29f, 1f);
        private static readonly Color ColBtnDanger = new Color(0.74f, 0.28f, 0.24f, 1f);
        private static readonly Color ColChipOff = new Color(0.17f, 0.21f, 0.25f, 1f);
        private static readonly Color ColInputBg = new Color(0.08f, 0.10f, 0.13f, 1f);
        private static readonly Color ColKeycapBg = new Color(0.059f, 0.082f, 0.102f, 1f);
        private static readonly Color ColKeycapBorder = new Color(0.32f, 0.42f, 0.48f, 1f);
        private static readonly Color ColMasterCardBg = new Color(0.102f, 0.133f, 0.157f, 0.98f);
        private static readonly Color ColRule = new Color(1f, 1f, 1f, 0.08f);

        // 状态色调
        private static readonly Color ColOkBg = new Color(0.11f, 0.26f, 0.18f, 0.95f);
        /// <summary>
        /// Banner backgrounds. AddBanner picks among them by level: 0 uses ColOkBg, 1 uses
        /// ColWarnBg, and any other level uses ColErrBg.
        /// </summary>
        private static readonly Color ColWarnBg = new Color(0.29f, 0.23f, 0.10f, 0.95f);
        private static readonly Color ColErrBg = new Color(0.32f, 0.13f, 0.12f, 0.95f);

        /// <summary>
        /// Scout 预设色（可选角色色）。
        /// 当游戏 Customization 不可用时使用此后备。
        /// </summary>
        private static readonly Color[] FallbackScoutColors = new Color[]
        {
            Hex("#6CC9F0"), Hex("#F2C14E"), Hex("#5BC27A"), Hex("#E86A58"), Hex("#B58CF2"),
            Hex("#F495B8"), Hex("#F29248"), Hex("#58B8B0"), Hex("#9CD45A"), Hex("#ECE5D6")
        };

        // ═══ 运行期 UI 引用节点 ═══
        private GameObject _canvasGo;
        /// <summary>
        /// The scrim is the root that gets shown and hidden. The window is its child, so SetActive
        /// on the scrim shows or hides the whole panel at once.
        /// </summary>
        private GameObject _scrimGo;
        private GameObject _windowGo;

        private PeakNativeModalWindow _modalWindow;
        /// <summary>
        /// _bodyContent is the scroll content that RebuildBody clears and refills. _scrollRect
        /// supplies the normalized position that RebuildBodyPreserveScroll saves and restores.
        /// </summary>
        private ScrollRect _scrollRect;
        private RectTransform _bodyContent;

        private TextMeshProUGUI _headerTitleText;
        private TextMeshProUGUI _headerHintText;
        private Image _headerStatusBg;
        private TextMeshProUGUI _headerStatusText;

        /// <summary>
        /// The three nav arrays are filled in BuildLeftSidebar, one entry per tab, and
        /// RefreshChrome restyles them. Their length of 4 must match the tab loop counts and the
        /// tab titles.
        /// </summary>
        private readonly Image[] _navBgImages = new Image[4];
        private readonly GameObject[] _navAccentBars = new GameObject[4];
        private readonly TextMeshProUGUI[] _navLabelTexts = new TextMeshProUGUI[4];
        private TextMeshProUGUI _sidebarFooterText;

        // 左侧导航顶部「本机伴侣总开关」卡片
        private TextMeshProUGUI _masterSwitchTitleText;
        private Button _masterSwitchBtn;
        private Image _masterSwitchBtnBg;
        private TextMeshProUGUI _masterSwitchBtnText;
        private TextMeshProUGUI _masterSwitchHintText;

        /// <summary>
        /// Input fields created by the current body. Update checks their focus to keep typing from
        /// triggering hotkeys, and RebuildBody clears the list because the fields are destroyed.
        /// </summary>
        private readonly List<TMP_InputField> _activeInputFields = new List<TMP_InputField>();

        // 动态结构引用 (Live2D 艺术预览框)
        private RawImage _liveSpoutBodyImg;
        /// <summary>
        /// These point at widgets inside the current body. RebuildBody sets them to null before
        /// destroying the old content, so RefreshLiveWidgets only ever touches widgets that still
        /// exist.
        /// </summary>
        private RawImage _liveSpoutPortraitImg;
        private TextMeshProUGUI _liveSpoutBodyPlaceholder;
        private TextMeshProUGUI _liveSpoutPortraitPlaceholder;
        private TextMeshProUGUI _liveVoiceStatusText;

        private TMP_FontAsset _titleFont;
        private TMP_FontAsset _bodyFont;
        /// <summary>
        /// A procedurally made 9-slice sprite shared by every rounded image. It is created once and
        /// destroyed, together with its texture, in OnDestroy.
        /// </summary>
        private Sprite _roundedSprite;

        /// <summary>
        /// Stores the callbacks and makes this the active instance. It does not build the UI; that
        /// is deferred to the first OpenPanel.
        /// </summary>
        public void Initialize(
            PeakCompanion.Config.CompanionConfig config,
            CompanionController companion,
            Func<LocalBridgeServer> bridgeGetter,
            Func<string, int, string, bool, bool> restartBridgeFn,
            Func<bool> isToggleAllowedFn,
            ToggleEnabledDelegate trySetEnabledFn,
            ManualLogSource log)
        {
            _activeInstance = this;
            _config = config;
            _companion = companion;
            _bridgeGetter = bridgeGetter;
            _restartBridgeFn = restartBridgeFn;
            _isToggleAllowedFn = isToggleAllowedFn;
            _trySetEnabledFn = trySetEnabledFn;
            _log = log;

            SyncDraftsFromConfig();
        }

        private void SyncDraftsFromConfig()
        {
            if (_config == null) return;
            // A blank configured name falls back to Loc.Name, so the name field never opens empty.
            _nameDraft = !string.IsNullOrWhiteSpace(_config.CompanionName.Value)
                ? _config.CompanionName.Value
                : Loc.Name;
            // Host and token fall back when the config value is null. The port is an int and is
            // always formatted as text.
            _hostDraft = _config.BridgeHost.Value ?? "127.0.0.1";
            _portDraft = _config.BridgePort.Value.ToString();
            _tokenDraft = _config.BridgeToken.Value ?? string.Empty;
        }

        /// <summary>设置菜单在视觉与逻辑上取代游戏背包，打开设置前先收起背包。</summary>
        public void OpenPanel()
        {
            // Opening reloads the drafts from config, so unsaved text from the last session is
            // discarded. The forced refreshes fill the sender and world lists before the first
            // body build.
            SyncDraftsFromConfig();
            RefreshSpoutSenderList(force: true);
            RefreshDiscoveredWorlds(force: true);
            EnsureUiBuilt();
            // _isOpen has to be true before RefreshLiveWidgets runs below, because that method
            // returns early while the panel is closed.
            _isOpen = true;
            _keyCaptureMode = 0;
            _masterToggleFeedback = string.Empty;
            _masterToggleFeedbackIsError = false;
            // Closes the game bag first, so both menus are never up at the same time.
            _companion?.Inventory?.CloseBagMenu();

            if (_scrimGo != null) _scrimGo.SetActive(true);
            // The window is re-bound to the scrim on every open, then told the modal is open.
            _modalWindow?.BindPanel(_scrimGo);
            _modalWindow?.SetModalOpen(true);

            // 放出光标，方便用鼠标与键盘操作设置窗口
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // Order matters here. Chrome builds the nav labels that the log line below reads, the
            // body is built scrolled to the top, and only then are the live widgets filled.
            RefreshChrome();
            RebuildBody(resetScroll: true);
            RefreshLiveWidgets();
            PlayClickSfx();
            _log?.LogInfo("[UI] 设置面板已打开：" + string.Join(" | ", Array.ConvertAll(_navLabelTexts, t => t != null ? t.text : string.Empty)));
        }

        public void ClosePanel()
        {
            // Closing twice is a no-op. Capture mode is reset so the next open does not resume a
            // half-finished key capture.
            if (!_isOpen) return;
            _isOpen = false;
            _keyCaptureMode = 0;

            _modalWindow?.SetModalOpen(false);
            if (_scrimGo != null) _scrimGo.SetActive(false);
        }

        // ═══ Input / Update Loop ═══
        private void Update()
        {
            // Does nothing until Initialize has supplied a config.
            if (_config == null) return;

            if (_isOpen)
            {
                // During key capture every other input path is skipped, including Escape-to-close,
                // live refresh and the panel hotkey, so the captured key cannot also trigger them.
                if (_keyCaptureMode != 0)
                {
                    PollKeyCapture();
                    return;
                }

                // Push-to-talk takes Escape first, as in the pause-menu chain.
                if (InputKeyHelper.GetKeyDown(KeyCode.Escape) && _escapeFrame != Time.frameCount && !GameVoiceCapture.TryConsumeEscape())
                {
                    _escapeFrame = Time.frameCount;
                    ClosePanel();
                    return;
                }

                if (Time.unscaledTime >= _nextLiveRefreshAt)
                {
                    // Throttles live refresh to once every 0.25 unscaled seconds rather than every
                    // frame.
                    _nextLiveRefreshAt = Time.unscaledTime + 0.25f;
                    RefreshLiveWidgets();
                }
            }

            // 打字聚焦时拦截全局快捷键
            if (_isOpen && IsAnyInputFieldFocused()) return;

            // 面板快捷键（默认 Alt+C）切换设置面板
            if (InputKeyHelper.IsHotkeyDown(InputKeyHelper.ParseHotkey(_config.PanelToggleHotkey.Value, new HotkeyBinding { Alt = true, Key = KeyCode.C })))
            {
                if (_isOpen) ClosePanel();
                else OpenPanel();
            }
        }

        private bool IsAnyInputFieldFocused()
        {
            // Null entries are skipped in case a field was destroyed without the list being
            // cleared.
            for (int i = 0; i < _activeInputFields.Count; i++)
                if (_activeInputFields[i] != null && _activeInputFields[i].isFocused) return true;
            return false;
        }

        private void PollKeyCapture()
        {
            // Escape cancels capture and is stamped with the frame number, so neither Update nor
            // TryConsumeEscape also closes the panel on the same press.
            if (InputKeyHelper.GetKeyDown(KeyCode.Escape))
            {
                _escapeFrame = Time.frameCount;
                _keyCaptureMode = 0;
                RebuildBodyPreserveScroll();
                return;
            }

            // Scans every KeyCode each frame and takes the first one pressed this frame, then
            // stops at the break.
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
            {
                // Left and right mouse buttons are skipped so clicking in the UI does not bind
                // them. Modifier keys are skipped so they can be held as part of a combo instead
                // of being captured as the key.
                if (k == KeyCode.None || k == KeyCode.Mouse0 || k == KeyCode.Mouse1 ||
                    k == KeyCode.LeftAlt || k == KeyCode.RightAlt ||
                    k == KeyCode.LeftControl || k == KeyCode.RightControl ||
                    k == KeyCode.LeftShift || k == KeyCode.RightShift ||
                    k == KeyCode.LeftCommand || k == KeyCode.RightCommand) continue;

                if (!InputKeyHelper.GetKeyDown(k)) continue;

                // Mode 1 stores only the key name. Mode 2 stores the key plus whichever modifiers
                // are held, so pressing Ctrl+Shift+K saves a binding with Ctrl and Shift set and K
                // as the key.
                if (_keyCaptureMode == 1)
                {
                    _config.CompanionActionKey.Value = InputKeyHelper.FormatKeyName(k);
                }
                else if (_keyCaptureMode == 2)
                {
                    HotkeyBinding hb = new HotkeyBinding
                    {
                        Alt = InputKeyHelper.IsAltHeld(),
                        Ctrl = InputKeyHelper.IsCtrlHeld(),
                        Shift = InputKeyHelper.IsShiftHeld(),
                        Key = k
                    };
                    // FormatHotkey writes the binding back as text, which Update parses again
                    // through ParseHotkey on later frames.
                    _config.PanelToggleHotkey.Value = InputKeyHelper.FormatHotkey(hb);
                }
                else if (_keyCaptureMode == 3)
                {
                    _config.VoicePushToWakeKey.Value = InputKeyHelper.FormatKeyName(k);
                }

                // Capture ends after one key. RefreshChrome runs because the header hint shows
                // both bindings.
                _keyCaptureMode = 0;
                PlayClickSfx();
                RefreshChrome();
                RebuildBodyPreserveScroll();
                break;
            }
        }

        // ═══ 核心数据枚举加及轮询 ═══
        private void RefreshSpoutSenderList(bool force)
        {
            // Forced calls skip the wait, but every call resets the 2.5 s window, so a forced
            // refresh also delays the next unforced one.
            if (!force && Time.unscaledTime < _nextSpoutListRefreshAt) return;
            _nextSpoutListRefreshAt = Time.unscaledTime + 2.5f;
            // Any failure while listing senders leaves an empty list, so the sender row shows only
            // the Auto chip.
            try { _spoutSenders = Spout2Receiver.ListSenders(); } catch { _spoutSenders = new List<string>(); }
        }

        private void RefreshDiscoveredWorlds(bool force)
        {
            if (!force && Time.unscaledTime < _nextDiscoveryRefreshAt) return;
            // Same throttle pattern as the sender list, but with a 1.5 s window. A failed scan
            // yields an empty list, which the bridge tab shows as "no worlds found".
            _nextDiscoveryRefreshAt = Time.unscaledTime + 1.5f;
            try { _discoveredWorlds = LocalWorldDiscovery.ScanRunningWorlds(_log); } catch { _discoveredWorlds = new List<DiscoveredLocalWorld>(); }
        }

        // ===============================================================
        // UI 组件原生动态构造 (100% Procedural Canvas UI)
        // ===============================================================
        private void EnsureUiBuilt()
        {
            // Fonts are fetched on every call, even after the UI exists. Each font falls back to
            // the other, so one available font is enough for all text.
            _titleFont = WorldBubbleUI.GetSharedCjkTmpFont(_log);
            _bodyFont = WorldBubbleUI.GetCleanUiBodyTmpFont(_log);
            if (_bodyFont == null) _bodyFont = _titleFont;
            if (_titleFont == null) _titleFont = _bodyFont;

            // Everything below builds the canvas only once. Later opens reuse it and just rebuild
            // the body.
            if (_canvasGo != null)
            {
                    return;
            }

            EnsureRoundedSprite();
            EnsureEventSystem();

            _canvasGo = new GameObject("PeakCompanion_SettingsMenuCanvas");
            // The canvas is kept across scene loads. It is destroyed only in OnDestroy.
            UnityEngine.Object.DontDestroyOnLoad(_canvasGo);

            Canvas canvas = _canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 140 places this overlay above canvases that use a lower order.
            canvas.sortingOrder = 140;

            CanvasScaler scaler = _canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Scales from a 1920x1080 reference and blends width and height equally, so a
            // 2560x1440 screen scales the 920x650 window by about 1.33.
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            _canvasGo.AddComponent<GraphicRaycaster>();

            // Fullscreen dimming scrim
            _scrimGo = new GameObject("ModalScrim");
            _scrimGo.transform.SetParent(_canvasGo.transform, false);
            RectTransform scrimRt = _scrimGo.AddComponent<RectTransform>();
            scrimRt.anchorMin = Vector2.zero;
            scrimRt.anchorMax = Vector2.one;
            scrimRt.offsetMin = Vector2.zero;
            scrimRt.offsetMax = Vector2.zero;

            Image scrimImg = _scrimGo.AddComponent<Image>();
            scrimImg.color = new Color(0.03f, 0.05f, 0.06f, 0.64f);

            Button scrimClickArea = _scrimGo.AddComponent<Button>();
            scrimClickArea.transition = Selectable.Transition.None;
            // Clicking the dimmed backdrop closes the panel, except during key capture, so a stray
            // click cannot abandon a binding.
            scrimClickArea.onClick.AddListener(() =>
            {
                if (_keyCaptureMode == 0) ClosePanel();
            });

            _modalWindow = _canvasGo.AddComponent<PeakNativeModalWindow>();
            _modalWindow.BindPanel(_scrimGo);

            // Main Left Sidebar + Right Scroll Pane Window
            _windowGo = new GameObject("SettingsWindow");
            // The window is parented under the scrim, so hiding the scrim hides the window too.
            _windowGo.transform.SetParent(_scrimGo.transform, false);

            RectTransform winRt = _windowGo.AddComponent<RectTransform>();
            winRt.anchorMin = new Vector2(0.5f, 0.5f);
            winRt.anchorMax = new Vector2(0.5f, 0.5f);
            winRt.pivot = new Vector2(0.5f, 0.5f);
            // A fixed window size in reference pixels, with the CanvasScaler handling screen
            // scaling.
            winRt.sizeDelta = new Vector2(920f, 650f);

            Image winImg = _windowGo.AddComponent<Image>();
            winImg.sprite = _roundedSprite;
            winImg.type = Image.Type.Sliced;
            winImg.color = ColWinBg;
            winImg.raycastTarget = true;

            Outline winOutline = _windowGo.AddComponent<Outline>();
            winOutline.effectColor = ColCardBorder;
            winOutline.effectDistance = new Vector2(1.5f, -1.5f);

            VerticalLayoutGroup rootVertLayout = _windowGo.AddComponent<VerticalLayoutGroup>();
            rootVertLayout.padding = new RectOffset(0, 0, 0, 0);
            rootVertLayout.spacing = 0f;
            rootVertLayout.childControlWidth = true;
            rootVertLayout.childControlHeight = true;
            rootVertLayout.childForceExpandWidth = true;
            // The vertical layout stacks the fixed-height top bar over the split body. Height is
            // not force-expanded, so only the split body's flexible height takes the leftover
            // space.
            rootVertLayout.childForceExpandHeight = false;

            BuildTopBar(_windowGo.transform);

            // Split Body Container (Sidebar | Scroll Content)
            GameObject splitBody = new GameObject("SplitBody");
            splitBody.transform.SetParent(_windowGo.transform, false);
            LayoutElement splitLe = splitBody.AddComponent<LayoutElement>();
            splitLe.flexibleHeight = 1f;
            splitLe.flexibleWidth = 1f;

            HorizontalLayoutGroup splitLayout = splitBody.AddComponent<HorizontalLayoutGroup>();
            splitLayout.padding = new RectOffset(0, 0, 0, 0);
            splitLayout.spacing = 0f;
            splitLayout.childControlWidth = true;
            splitLayout.childControlHeight = true;
            splitLayout.childForceExpandWidth = false;
            splitLayout.childForceExpandHeight = true;

            BuildLeftSidebar(splitBody.transform);
            BuildRightScrollPane(splitBody.transform);

            // Built hidden. OpenPanel shows it.
            _scrimGo.SetActive(false);
        }

        private void BuildTopBar(Transform parent)
        {
            GameObject topBar = new GameObject("TopBar");
            topBar.transform.SetParent(parent, false);
            LayoutElement le = topBar.AddComponent<LayoutElement>();
            // Matching min and preferred heights, with no flexible height, pin the top bar at 58
            // px.
            le.minHeight = 58f;
            le.preferredHeight = 58f;
            le.flexibleHeight = 0f;

            Image bg = topBar.AddComponent<Image>();
            bg.color = ColHeaderBg;

            HorizontalLayoutGroup horzLayout = topBar.AddComponent<HorizontalLayoutGroup>();
            horzLayout.padding = new RectOffset(20, 16, 8, 8);
            horzLayout.spacing = 12f;
            horzLayout.childAlignment = TextAnchor.MiddleLeft;
            horzLayout.childControlWidth = true;
            horzLayout.childControlHeight = true;
            horzLayout.childForceExpandWidth = false;
            horzLayout.childForceExpandHeight = false;

            _headerTitleText = AddText(topBar.transform, string.Empty, 22f, ColTextMain, useTitleFont: true);
            LayoutElement titleLe = _headerTitleText.gameObject.AddComponent<LayoutElement>();
            titleLe.flexibleWidth = 0f;
            titleLe.flexibleHeight = 0f;
            // The hint text takes all the leftover width, which pushes the status pill and the
            // close button to the right edge.
            _headerHintText = AddText(topBar.transform, string.Empty, 13f, ColTextMuted, flexWidth: true);

            // Header Status Badge (Online/Offline pill)
            GameObject statusGo = new GameObject("StatusPill");
            statusGo.transform.SetParent(topBar.transform, false);
            LayoutElement statusLe = statusGo.AddComponent<LayoutElement>();
            statusLe.minWidth = 104f;
            statusLe.preferredWidth = 104f;
            statusLe.flexibleWidth = 0f;
            statusLe.minHeight = 28f;
            statusLe.preferredHeight = 28f;
            statusLe.flexibleHeight = 0f;

            _headerStatusBg = statusGo.AddComponent<Image>();
            _headerStatusBg.sprite = _roundedSprite;
            _headerStatusBg.type = Image.Type.Sliced;
            _headerStatusBg.color = ColAccentGreen;

            HorizontalLayoutGroup statusHorz = statusGo.AddComponent<HorizontalLayoutGroup>();
            statusHorz.padding = new RectOffset(10, 10, 2, 2);
            statusHorz.childAlignment = TextAnchor.MiddleCenter;
            statusHorz.childControlWidth = true;
            statusHorz.childControlHeight = true;

            _headerStatusText = AddText(statusGo.transform, string.Empty, 13f, Color.white);
            _headerStatusText.alignment = TextAlignmentOptions.Center;

            AddButton(topBar.transform, "X", ColBtnDanger, Color.white, () =>
            {
                PlayClickSfx();
                ClosePanel();
            }, width: 34f, height: 30f);

            // Golden Accent Divider at Bottom
            GameObject goldLine = new GameObject("HeaderGoldLine");
            goldLine.transform.SetParent(topBar.transform, false);
            // ignoreLayout keeps the gold line out of the horizontal layout so its anchors can pin
            // it as a 2 px strip along the bottom of the bar.
            goldLine.AddComponent<LayoutElement>().ignoreLayout = true;
            RectTransform goldRt = goldLine.GetComponent<RectTransform>();
            goldRt.anchorMin = new Vector2(0f, 0f);
            goldRt.anchorMax = new Vector2(1f, 0f);
            goldRt.pivot = new Vector2(0.5f, 0f);
            goldRt.offsetMin = Vector2.zero;
            goldRt.offsetMax = new Vector2(0f, 2f);
            Image goldImg = goldLine.AddComponent<Image>();
            goldImg.color = ColAccentGold;
            goldImg.raycastTarget = false;
        }

        private void BuildLeftSidebar(Transform parent)
        {
            GameObject sidebar = new GameObject("LeftSidebar");
            sidebar.transform.SetParent(parent, false);
            LayoutElement seLe = sidebar.AddComponent<LayoutElement>();
            seLe.minWidth = 186f;
            seLe.preferredWidth = 186f;
            seLe.flexibleWidth = 0f;

            Image sideBg = sidebar.AddComponent<Image>();
            sideBg.color = ColSidebarBg;

            VerticalLayoutGroup sideLayout = sidebar.AddComponent<VerticalLayoutGroup>();
            sideLayout.padding = new RectOffset(10, 10, 12, 14);
            sideLayout.spacing = 6f;
            sideLayout.childControlWidth = true;
            sideLayout.childControlHeight = true;
            sideLayout.childForceExpandWidth = true;
            sideLayout.childForceExpandHeight = false;

            // 顶部：本机伴侣总开关
            BuildSidebarMasterSwitchCard(sidebar.transform);
            AddRule(sidebar.transform);

            for (int i = 0; i < 4; i++)
            {
                // The loop index is copied into a local so each click handler captures its own tab
                // number rather than the shared loop variable.
                int tabIdx = i;
                GameObject navGo = new GameObject($"NavItem_{i}");
                navGo.transform.SetParent(sidebar.transform, false);
                LayoutElement navLe = navGo.AddComponent<LayoutElement>();
                navLe.minHeight = 40f;
                navLe.preferredHeight = 40f;
                navLe.flexibleHeight = 0f;

                Image navImg = navGo.AddComponent<Image>();
                navImg.sprite = _roundedSprite;
                navImg.type = Image.Type.Sliced;
                navImg.color = Color.clear;

                Button navBtn = navGo.AddComponent<Button>();
                navBtn.targetGraphic = navImg;
                var navColors = navBtn.colors;
                navColors.normalColor = Color.white;
                // Tint values above 1 brighten the sprite on hover. Transitions are instant
                // because fadeDuration is 0.
                navColors.highlightedColor = new Color(1.12f, 1.12f, 1.12f, 1f);
                navColors.pressedColor = new Color(0.90f, 0.90f, 0.90f, 1f);
                navColors.fadeDuration = 0f;
                navBtn.colors = navColors;
                navBtn.onClick.AddListener(() =>
                {
                    // Clicking the tab that is already open does nothing, so its scroll position
                    // is kept.
                    if (_activeTab == tabIdx) return;
                    _activeTab = tabIdx;
                    // Switching tabs cancels any key capture and resets scroll to the top.
                    _keyCaptureMode = 0;
                    PlayClickSfx();
                    RefreshChrome();
                    RebuildBody(resetScroll: true);
                    RefreshLiveWidgets();
                });

                // Highlight accent left bar
                GameObject accentBar = new GameObject("Accent");
                accentBar.transform.SetParent(navGo.transform, false);
                RectTransform accentRt = accentBar.AddComponent<RectTransform>();
                // The accent bar is a 3 px strip, from x=2 to x=5, that spans the middle 64% of
                // the item's height. RefreshChrome shows it only on the active tab.
                accentRt.anchorMin = new Vector2(0f, 0.18f);
                accentRt.anchorMax = new Vector2(0f, 0.82f);
                accentRt.pivot = new Vector2(0f, 0.5f);
                accentRt.offsetMin = new Vector2(2f, 0f);
                accentRt.offsetMax = new Vector2(5f, 0f);
                Image accentImg = accentBar.AddComponent<Image>();
                accentImg.color = ColAccentGold;
                accentImg.raycastTarget = false;

                // Tab Label
                GameObject labelGo = new GameObject("Label");
                labelGo.transform.SetParent(navGo.transform, false);
                RectTransform labelRt = labelGo.AddComponent<RectTransform>();
                labelRt.anchorMin = Vector2.zero;
                labelRt.anchorMax = Vector2.one;
                labelRt.offsetMin = new Vector2(14f, 0f);
                labelRt.offsetMax = new Vector2(-8f, 0f);

                TextMeshProUGUI nt = labelGo.AddComponent<TextMeshProUGUI>();
                if (_bodyFont != null) nt.font = _bodyFont;
                nt.fontSize = 15f;
                nt.color = ColTextMain;
                nt.alignment = TextAlignmentOptions.Left;
                nt.raycastTarget = false;

                _navBgImages[i] = navImg;
                _navAccentBars[i] = accentBar;
                _navLabelTexts[i] = nt;
            }

            // Sidebar Footer
            GameObject footer = new GameObject("FlexSpacer");
            footer.transform.SetParent(sidebar.transform, false);
            LayoutElement fe = footer.AddComponent<LayoutElement>();
            fe.flexibleHeight = 1f;

            _sidebarFooterText = AddText(sidebar.transform, string.Empty, 12f, ColTextMuted);
            _sidebarFooterText.alignment = TextAlignmentOptions.BottomLeft;
        }

        private void BuildSidebarMasterSwitchCard(Transform parent)
        {
            GameObject card = new GameObject("MasterSwitchCard");
            card.transform.SetParent(parent, false);
            Image cardImg = card.AddComponent<Image>();
            cardImg.sprite = _roundedSprite;
            cardImg.type = Image.Type.Sliced;
            cardImg.color = ColMasterCardBg;
            Outline cardOutline = card.AddComponent<Outline>();
            cardOutline.effectColor = ColCardBorder;
            cardOutline.effectDistance = new Vector2(1f, -1f);

            VerticalLayoutGroup cardLayout = card.AddComponent<VerticalLayoutGroup>();
            cardLayout.padding = new RectOffset(10, 10, 9, 9);
            cardLayout.spacing = 6f;
            cardLayout.childControlWidth = true;
            cardLayout.childControlHeight = true;
            cardLayout.childForceExpandWidth = true;
            cardLayout.childForceExpandHeight = false;

            _masterSwitchTitleText = AddText(card.transform, string.Empty, 12.5f, ColAccentGold);

            GameObject btnGo = new GameObject("MasterSwitchBtn");
            btnGo.transform.SetParent(card.transform, false);
            LayoutElement btnLe = btnGo.AddComponent<LayoutElement>();
            btnLe.minHeight = 32f;
            btnLe.preferredHeight = 32f;
            btnLe.flexibleHeight = 0f;
            btnLe.flexibleWidth = 1f;

            _masterSwitchBtnBg = btnGo.AddComponent<Image>();
            _masterSwitchBtnBg.sprite = _roundedSprite;
            _masterSwitchBtnBg.type = Image.Type.Sliced;
            _masterSwitchBtnBg.color = ColAccentGreen;

            _masterSwitchBtn = btnGo.AddComponent<Button>();
            _masterSwitchBtn.targetGraphic = _masterSwitchBtnBg;
            var masterColors = _masterSwitchBtn.colors;
            masterColors.normalColor = Color.white;
            masterColors.highlightedColor = new Color(1.10f, 1.10f, 1.10f, 1f);
            masterColors.pressedColor = new Color(0.88f, 0.88f, 0.88f, 1f);
            // The disabled tint is white so the dedicated locked colours set in
            // RefreshMasterSwitchWidget show without extra dimming.
            masterColors.disabledColor = Color.white;
            masterColors.fadeDuration = 0f;
            _masterSwitchBtn.colors = masterColors;
            _masterSwitchBtn.onClick.AddListener(() =>
            {
                if (_config == null) return;
                // The requested state is the opposite of the current config value. A host callback
                // can refuse it and report why; without one, the config is flipped directly.
                bool before = _config.Enabled.Value;
                PlayClickSfx();
                if (_trySetEnabledFn != null)
                {
                    bool ok = _trySetEnabledFn(!before, out string feedback);
                    _masterToggleFeedback = feedback;
                    _masterToggleFeedbackIsError = !ok;
                }
                else
                {
                    _config.Enabled.Value = !before;
                }

                RefreshChrome();
                RefreshLiveWidgets();
                // The offline/bridge tab's banners and buttons depend on Enabled, so that tab is
                // rebuilt. Other tabs only need the chrome and live refresh above.
                if (_activeTab == 3) RebuildBodyPreserveScroll();
            });

            HorizontalLayoutGroup btnHorz = btnGo.AddComponent<HorizontalLayoutGroup>();
            btnHorz.padding = new RectOffset(8, 8, 2, 2);
            btnHorz.childAlignment = TextAnchor.MiddleCenter;
            btnHorz.childControlWidth = true;
            btnHorz.childControlHeight = true;
            btnHorz.childForceExpandWidth = false;
            btnHorz.childForceExpandHeight = false;

            _masterSwitchBtnText = AddText(btnGo.transform, string.Empty, 14f, Color.white);
            _masterSwitchBtnText.alignment = TextAlignmentOptions.Center;
            _masterSwitchBtnText.textWrappingMode = TextWrappingModes.NoWrap;

            _masterSwitchHintText = AddText(card.transform, string.Empty, 11.5f, ColTextMuted);
            _masterSwitchHintText.alignment = TextAlignmentOptions.Left;
        }

        private void RefreshMasterSwitchWidget()
        {
            if (_config == null || _masterSwitchBtn == null) return;
            bool on = _config.Enabled.Value;
            // Allowed when no gate callback was supplied.
            bool allowed = _isToggleAllowedFn == null || _isToggleAllowedFn();

            if (_masterSwitchTitleText != null) _masterSwitchTitleText.text = Loc.T("本机伴侣总开关", "Companion Master");
            _masterSwitchBtn.interactable = allowed;
            if (_masterSwitchBtnBg != null)
                _masterSwitchBtnBg.color = allowed
                    ? (on ? ColAccentGreen : ColBtnDanger)
                    : (on ? ColLockedGreen : ColLockedDanger);
            if (_masterSwitchBtnText != null)
            {
                _masterSwitchBtnText.text = on ? Loc.T("已开启", "Enabled") : Loc.T("已关闭", "Disabled");
                _masterSwitchBtnText.color = allowed ? Color.white : ColTextMuted;
            }
            if (_masterSwitchHintText != null)
            {
                // Hint priority: feedback from the last toggle attempt comes first, then the
                // locked notice, then the default hint. The feedback is cleared each time the
                // panel opens.
                if (!string.IsNullOrEmpty(_masterToggleFeedback))
                {
                    _masterSwitchHintText.text = _masterToggleFeedback;
                    _masterSwitchHintText.color = _masterToggleFeedbackIsError ? Hex("#F4978E") : Hex("#8FE0AE");
                }
                else if (!allowed)
                {
                    _masterSwitchHintText.text = Loc.T("局内锁定 (返回机场切换)", "Locked in run (Airport)");
                    _masterSwitchHintText.color = ColTextMuted;
                }
                else
                {
                    _masterSwitchHintText.text = Loc.T("机场内可随时启停", "Toggle anytime at Airport");
                    _masterSwitchHintText.color = ColTextMuted;
                }
            }
        }

        private void BuildRightScrollPane(Transform parent)
        {
            GameObject contentGo = new GameObject("RightContentPane");
            contentGo.transform.SetParent(parent, false);
            LayoutElement contentLe = contentGo.AddComponent<LayoutElement>();
            contentLe.flexibleWidth = 1f;
            contentLe.flexibleHeight = 1f;

            _scrollRect = contentGo.AddComponent<ScrollRect>();
            _scrollRect.horizontal = false;
            _scrollRect.vertical = true;
            _scrollRect.movementType = ScrollRect.MovementType.Clamped;
            // A larger scroll sensitivity makes each mouse wheel step move the content further.
            _scrollRect.scrollSensitivity = 42f;

            // Viewport Mask
            GameObject vport = new GameObject("Viewport");
            vport.transform.SetParent(contentGo.transform, false);
            RectTransform vportRt = vport.AddComponent<RectTransform>();
            vportRt.anchorMin = Vector2.zero;
            vportRt.anchorMax = Vector2.one;
            // The viewport is inset from the pane edges: 16 px left, 18 px right, and 12 px top
            // and bottom.
            vportRt.offsetMin = new Vector2(16f, 12f);
            vportRt.offsetMax = new Vector2(-18f, -12f);
            vport.AddComponent<RectMask2D>();
            Image vportImg = vport.AddComponent<Image>();
            // An almost fully transparent image gives the viewport a graphic without visibly
            // tinting it.
            vportImg.color = new Color(0f, 0f, 0f, 0.001f);

            // Scroll Content
            GameObject contGo = new GameObject("Content");
            contGo.transform.SetParent(vport.transform, false);
            _bodyContent = contGo.AddComponent<RectTransform>();
            // The content is anchored to the top and stretched across the width, with its pivot at
            // the top edge, so its height grows downwards as rows are added.
            _bodyContent.anchorMin = new Vector2(0f, 1f);
            _bodyContent.anchorMax = new Vector2(1f, 1f);
            _bodyContent.pivot = new Vector2(0.5f, 1f);
            _bodyContent.offsetMin = Vector2.zero;
            _bodyContent.offsetMax = Vector2.zero;

            VerticalLayoutGroup cvl = contGo.AddComponent<VerticalLayoutGroup>();
            cvl.padding = new RectOffset(0, 6, 2, 14);
            cvl.spacing = 12f;
            cvl.childControlWidth = true;
            cvl.childControlHeight = true;
            cvl.childForceExpandWidth = true;
            cvl.childForceExpandHeight = false;

            ContentSizeFitter cf = contGo.AddComponent<ContentSizeFitter>();
            cf.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // The vertical fit follows the layout's preferred height, which gives the ScrollRect a
            // content height to scroll against.
            cf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Scroll Bar
            GameObject sbGo = new GameObject("Scrollbar");
            sbGo.transform.SetParent(contentGo.transform, false);
            RectTransform sbRt = sbGo.AddComponent<RectTransform>();
            sbRt.anchorMin = new Vector2(1f, 0f);
            sbRt.anchorMax = new Vector2(1f, 1f);
            sbRt.pivot = new Vector2(1f, 0.5f);
            sbRt.offsetMin = new Vector2(-10f, 12f);
            sbRt.offsetMax = new Vector2(-4f, -12f);

            Image sbBg = sbGo.AddComponent<Image>();
            sbBg.color = new Color(1f, 1f, 1f, 0.06f);

            GameObject sbHandleArea = new GameObject("SlidingArea");
            sbHandleArea.transform.SetParent(sbGo.transform, false);
            RectTransform sbarea = sbHandleArea.AddComponent<RectTransform>();
            sbarea.anchorMin = Vector2.zero;
            sbarea.anchorMax = Vector2.one;
            sbarea.offsetMin = Vector2.zero;
            sbarea.offsetMax = Vector2.zero;

            GameObject sbHandle = new GameObject("Handle");
            sbHandle.transform.SetParent(sbHandleArea.transform, false);
            RectTransform hRt = sbHandle.AddComponent<RectTransform>();
            hRt.anchorMin = Vector2.zero;
            hRt.anchorMax = Vector2.one;
            hRt.offsetMin = Vector2.zero;
            hRt.offsetMax = Vector2.zero;
            Image hImg = sbHandle.AddComponent<Image>();
            hImg.color = new Color(0.7f, 0.76f, 0.78f, 0.4f);

            Scrollbar sbc = sbGo.AddComponent<Scrollbar>();
            sbc.direction = Scrollbar.Direction.BottomToTop;
            sbc.handleRect = hRt;
            sbc.targetGraphic = hImg;

            _scrollRect.viewport = vportRt;
            _scrollRect.content = _bodyContent;
            _scrollRect.verticalScrollbar = sbc;
            // The scrollbar hides itself, and the viewport widens, when the content fits without
            // scrolling.
            _scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
        }

        // ═══ UI 状态动态冲刷 Refresh ═══
        private bool IsBridgeOnline(LocalBridgeServer bridge)
        {
            // Counts as online only when the companion is enabled, a bridge exists, and at least
            // one client is connected. A listening bridge with no clients is offline.
            return _config != null && _config.Enabled.Value && bridge != null && bridge.ClientCount > 0;
        }

        private void RefreshChrome()
        {
            if (_headerTitleText != null)
                _headerTitleText.text = Loc.F("PeakCompanion  |  {0}", "PeakCompanion  |  {0}", Loc.Name);
            if (_headerHintText != null && _config != null)
                _headerHintText.text = Loc.F(
                    "交互 {0}  |  面板 {1}",
                    "Action {0}  |  Menu {1}",
                    _config.CompanionActionKey.Value, _config.PanelToggleHotkey.Value);

            // Tab titles are rebuilt on every refresh so a language change applies at once. Their
            // order must match the _activeTab indexes and the switch in RebuildBody.
            string[] tabTitles = new[]
            {
                Loc.T("常规与玩法", "General & Play"),
                Loc.T("外观与素材", "Appearance"),
                Loc.T("语音与联机", "Voice & Co-op"),
                Loc.T("离线与连接", "Offline & Link")
            };

            for (int i = 0; i < 4; i++)
            {
                bool isActive = (_activeTab == i);
                if (_navLabelTexts[i] != null)
                {
                    _navLabelTexts[i].text = tabTitles[i];
                    _navLabelTexts[i].color = isActive ? Color.white : ColTextMuted;
                }
                if (_navBgImages[i] != null)
                {
                    _navBgImages[i].color = isActive ? ColAccentGreen : Color.clear;
                }
                if (_navAccentBars[i] != null)
                {
                    _navAccentBars[i].SetActive(isActive);
                }
            }

            if (_sidebarFooterText != null)
                _sidebarFooterText.text = Loc.T("Esc 关闭窗口", "Esc to Close");

            // The master card is refreshed together with the chrome, so a language or state change
            // updates its text too.
            RefreshMasterSwitchWidget();
        }

        private void RefreshLiveWidgets()
        {
            // Skipped while the panel is closed, so the 0.25 s timer has no effect then.
            if (!_isOpen || _config == null) return;

            RefreshMasterSwitchWidget();
            LocalBridgeServer bridge = _bridgeGetter != null ? _bridgeGetter() : null;
            bool online = IsBridgeOnline(bridge);

            if (_headerStatusText != null && _headerStatusBg != null)
            {
                // Pill priority: disabled is red, online shows the client count in green, and
                // anything else is offline in amber.
                if (!_config.Enabled.Value) { _headerStatusText.text = Loc.T("本机已关", "Disabled"); _headerStatusBg.color = ColBtnDanger; }
                else if (online) { _headerStatusText.text = Loc.F("已连接 ({0})", "Online ({0})", bridge.ClientCount); _headerStatusBg.color = ColAccentGreen; }
                else { _headerStatusText.text = Loc.T("离线模式", "Offline"); _headerStatusBg.color = Hex("#9A7120"); }
            }

            // When the online state no longer matches the one the body was built with, the body is
            // rebuilt and the method returns. The rebuild recreates the preview and voice widgets,
            // and the next tick fills them.
            if (online != _lastRenderedBridgeOnline)
            {
                RebuildBodyPreserveScroll();
                return;
            }

            // Preview textures update only on the appearance tab, and only while the Spout
            // receiver reports live. Otherwise each tile's placeholder is shown.
            if (_activeTab == 1 && (_liveSpoutBodyImg != null || _liveSpoutPortraitImg != null))
            {
                Spout2Receiver sp = _companion?.VisualManager?.SpoutReceiver;
                bool live = sp != null && sp.IsLive;
                ApplyLivePreviewTex(_liveSpoutBodyImg, _liveSpoutBodyPlaceholder, live ? sp.FullBodyTexture : null);
                ApplyLivePreviewTex(_liveSpoutPortraitImg, _liveSpoutPortraitPlaceholder, live ? sp.PortraitTexture : null);
            }

            if (_activeTab == 2 && _liveVoiceStatusText != null)
            {
                GameVoiceCapture vc = Plugin.VoiceCaptureInstance;
                if (vc != null)
                {
                    string speaker = vc.LastSpeakerName;
                    // Speaker names are localized: "玩家" becomes Player, and in English a "队友#"
                    // prefix is replaced, so "队友#2" shows as "Ally #2" (Substring(3) drops the
                    // three-character prefix). Other names pass through, and an empty name shows
                    // "-".
                    string speakerLoc = string.IsNullOrEmpty(speaker)
                        ? "-"
                        : speaker == "玩家"
                            ? Loc.T("玩家", "Player")
                            : (!Loc.IsChinese && speaker.StartsWith("队友#", StringComparison.Ordinal))
                                ? "Ally #" + speaker.Substring(3)
                                : speaker;
                    _liveVoiceStatusText.text = Loc.F(
                       "状态: {0}  |  已发 {1} 段  |  最近: {2}",
                       "Status: {0}  |  Sent {1}  |  Last: {2}",
                       vc.StatusSummary, vc.EmittedUtteranceCount, speakerLoc);
                }
            }
        }

        private static void ApplyLivePreviewTex(RawImage img, TextMeshProUGUI placeholder, Texture tex)
        {
            if (img == null) return;
            img.texture = tex;
            // Without a texture the RawImage is made fully transparent rather than disabled, and
            // the placeholder is shown in its place.
            img.color = (tex != null) ? Color.white : new Color(1f, 1f, 1f, 0f);
            if (placeholder != null) placeholder.gameObject.SetActive(tex == null);
        }

        private void RebuildBodyPreserveScroll()
        {
            // 1 means scrolled to the top, and that value is used when there is no ScrollRect.
            float pos = _scrollRect != null ? _scrollRect.verticalNormalizedPosition : 1f;
            RebuildBody(resetScroll: false);
            if (_scrollRect != null)
            {
                // The layout is forced before the saved position is restored because the
                // normalized position is relative to the new content height. For example, 0.5
                // stays halfway down even when the rebuilt content is taller.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_bodyContent);
                _scrollRect.verticalNormalizedPosition = Mathf.Clamp01(pos);
            }
        }

        private void RebuildBody(bool resetScroll)
        {
            if (_bodyContent == null || _config == null) return;
            // Fonts are fetched again before every rebuild, so the new text picks up fonts that
            // became available after the panel was first built.
            _titleFont = WorldBubbleUI.GetSharedCjkTmpFont(_log);
            _bodyFont = WorldBubbleUI.GetCleanUiBodyTmpFont(_log) ?? _titleFont;

            // These references point into the content destroyed below, so they are cleared first.
            // The tab builder that runs next reassigns the ones it creates.
            _activeInputFields.Clear();
            _liveSpoutBodyImg = null;
            _liveSpoutPortraitImg = null;
            _liveSpoutBodyPlaceholder = null;
            _liveSpoutPortraitPlaceholder = null;
            _liveVoiceStatusText = null;

            // 倒序清空老内容 [先 SetParent(null) 脱离树 → SetActive(false) → Destroy]
            for (int i = _bodyContent.childCount - 1; i >= 0; i--)
            {
                Transform c = _bodyContent.GetChild(i);
                c.SetParent((Transform)null, false);
                c.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(c.gameObject);
            }

            LocalBridgeServer bridge = _bridgeGetter != null ? _bridgeGetter() : null;
            bool online = IsBridgeOnline(bridge);
            // Records the online state this build used, for RefreshLiveWidgets to compare against.
            _lastRenderedBridgeOnline = online;

            // The offline banner is shown on every tab, but only while the companion is enabled
            // and no client is connected.
            if (_config.Enabled.Value && !online)
            {
                AddBanner(_bodyContent, 1, Loc.T("当前为离线独立模式", "Offline Standalone Mode"), Loc.T("想要完整的 AI 语音对话、高空探路与自主互动体验，请下载配置 Coopanion 并启用 cortico-world-peak 扩展（companion-hub.example）。", "For full AI chat, 3D voice, aerial scouting, and autonomous interactions, install Coopanion with cortico-world-peak (companion-hub.example)."));
            }

            switch (_activeTab)
            {
                case 0: BuildGeneralAndGameplayTab(_bodyContent); break;
                case 1: BuildAppearanceTab(_bodyContent); break;
                case 2: BuildVoiceAndCoopTab(_bodyContent); break;
                // Any unexpected tab index falls through to the offline/bridge tab.
                case 3: default: BuildOfflineAndBridgeTab(_bodyContent); break;
            }

            LayoutRebuilder.ForceRebuildLayoutImmediate(_bodyContent);
            if (resetScroll && _scrollRect != null)
            {
                // Callers that keep the scroll position pass false and restore the position
                // themselves.
                _scrollRect.verticalNormalizedPosition = 1f;
            }
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // TAB 1: 外观与素材
        // ═══════════════════════════════════════════════════════════════════════════
        private void BuildAppearanceTab(Transform root)
        {
            CompanionVisualManager vm = _companion?.VisualManager;
            // The mode is normalized to trimmed lowercase, with "placeholder" when the config is
            // null, so the chip matches below compare reliably.
            string mode = (_config.VisualMode.Value ?? "placeholder").Trim().ToLowerInvariant();

            // Writes the colour as hex and forces the companion to reapply its base colour. The
            // RGB sliders below call it on every value change.
            void ApplyCustomColor(float nr, float ng, float nb)
            {
                _config.CustomColorHex.Value = CompanionConfig.ToColorHex(new Color(nr, ng, nb, 1f));
                _companion?.RefreshBaseColor(force: true);
            }

            // ── Card 1: Display Mode ──
            Transform cardMode = AddCard(root, Loc.T("外观模式", "Appearance"), hdr =>
            {
                AddButton(hdr, Loc.T("重载", "Reload"), ColBtnSec, ColTextMain, () =>
                {
                    PlayClickSfx();
                    _companion?.ReloadVisualFromConfig();
                    RebuildBodyPreserveScroll();
                }, width: 62f, height: 24f);
            });

            Transform modeRow = AddRow(cardMode, 32f);
            AddText(modeRow, Loc.T("显示模式", "Mode"), 14.5f, ColTextMain, flexWidth: true);
            // Older aliases still light the right chip: "fish" shows as 3D Fish and "live2d" as
            // Live2D. A click always writes the canonical value.
            AddChip(modeRow, Loc.T("3D 小鱼", "3D Fish"), mode == "placeholder" || mode == "fish", () => ApplyVisualMode("placeholder"));
            AddChip(modeRow, Loc.T("2D 立绘", "2D PNG"), mode == "billboard", () => ApplyVisualMode("billboard"));
            AddChip(modeRow, ".glb", mode == "glb", () => ApplyVisualMode("glb"));
            AddChip(modeRow, "Live2D", mode == "live2d_spout2" || mode == "live2d", () => ApplyVisualMode("live2d_spout2"));

            // When the visual manager reports a load error, an error banner names the mode that is
            // actually active after the fallback.
            if (vm != null && !string.IsNullOrEmpty(vm.LastLoadError))
                AddBanner(cardMode, 2, Loc.F("外观已回退 ({0})", "Fallback ({0})", vm.ActiveMode), vm.LastLoadError);

            // Scale is stored rounded to two decimals. Reset writes 0.34 and rebuilds, so the
            // slider moves back; plain slider drags only update the value label.
            AddSliderRow(cardMode, Loc.T("伴侣缩放", "Scale"), _config.CompanionScale.Value, 0.2f, 1f,
                         (v) => string.Format("{0:F2}x", v),
                         (v) => _config.CompanionScale.Value = (float)Math.Round(v, 2),
                         onReset: () => { _config.CompanionScale.Value = 0.34f; RebuildBodyPreserveScroll(); });

            // ── Card 2: Color Tinting ──
            Transform cardColor = AddCard(root, Loc.T("模型配色", "Color"));
            AddToggleRow(cardColor, Loc.T("跟随玩家肤色", "Follow Player Skin"), _config.FollowPlayerColor.Value, null, (v) =>
            {
                _config.FollowPlayerColor.Value = v;
                _companion?.RefreshBaseColor(force: true);
                RebuildBodyPreserveScroll();
            });

            // With a live companion, its current base colour is used for swatch selection.
            // Otherwise the configured hex is parsed, falling back to the first preset colour.
            Color curColor = (_companion != null) ? _companion.CurrentBaseColor : CompanionConfig.ParseColorHex(_config.CustomColorHex.Value, FallbackScoutColors[0]);
            List<Color> peakPalette = GetPeakScoutPalette();

            Transform swatchRow = AddRow(cardColor, 30f);
            AddText(swatchRow, Loc.T("角色色盘", "Palette"), 14.5f, ColTextMain, flexWidth: true);
            // At most 12 swatches are drawn, even if the game palette has more.
            for (int i = 0; i < peakPalette.Count && i < 12; i++)
            {
                Color swColor = peakPalette[i];
                // A swatch counts as selected when the colour is within 0.08 in RGB distance and
                // Follow Player Skin is off. For example, a 0.05 difference in each channel gives
                // a distance of about 0.087, which is not selected.
                bool isSel = (!_config.FollowPlayerColor.Value) && (ColorDistance(curColor, swColor) < 0.08f);
                AddColorSwatch(swatchRow, swColor, isSel, () =>
                {
                    PlayClickSfx();
                    _config.FollowPlayerColor.Value = false;
                    _config.CustomColorHex.Value = CompanionConfig.ToColorHex(swColor);
                    _companion?.RefreshBaseColor(force: true);
                    RebuildBodyPreserveScroll();
                });
            }

            // The RGB sliders appear only for a custom colour. The minimum of 0.08 keeps each
            // channel from going fully black.
            if (!_config.FollowPlayerColor.Value)
            {
                Color custom = CompanionConfig.ParseColorHex(_config.CustomColorHex.Value, curColor);
                // All three slider callbacks capture the same local `custom`, so moving G keeps
                // the R and B values from earlier drags. The label shows 0–255; for example 0.5
                // shows as 128.
                AddSliderRow(cardColor, "R", custom.r, 0.08f, 1f, v => Mathf.RoundToInt(v * 255f).ToString(), v => { custom.r = v; ApplyCustomColor(custom.r, custom.g, custom.b); });
                AddSliderRow(cardColor, "G", custom.g, 0.08f, 1f, v => Mathf.RoundToInt(v * 255f).ToString(), v => { custom.g = v; ApplyCustomColor(custom.r, custom.g, custom.b); });
                AddSliderRow(cardColor, "B", custom.b, 0.08f, 1f, v => Mathf.RoundToInt(v * 255f).ToString(), v => { custom.b = v; ApplyCustomColor(custom.r, custom.g, custom.b); });
            }

            // ── Card 3: Custom Asset Import ──
            Transform cardAssets = AddCard(root, Loc.T("自定义素材", "Custom Assets"));

            Transform glbRow = AddRow(cardAssets, 32f);
            AddText(glbRow, Loc.F("3D 模型 ({0})", "3D Model ({0})", _config.GlbFileName.Value), 14.5f, ColTextMain, flexWidth: true);
            AddButton(glbRow, Loc.T("导入 .glb", "Import .glb"), ColAccentGreen, Color.white, () => { PlayClickSfx(); ImportGlbAsset(); RebuildBodyPreserveScroll(); }, width: 92f, height: 28f);
            AddButton(glbRow, Loc.T("目录", "Dir"), ColBtnSec, ColTextMain, () => { PlayClickSfx(); NativeFileDialog.OpenFolderInExplorer(vm?.ModelsDir); }, width: 56f, height: 28f);

            Transform exprRow = AddRow(cardAssets, 30f);
            AddText(exprRow, Loc.T("2D 表情槽位", "2D Slot"), 14.5f, ColTextMain, flexWidth: true);
            for (int i = 0; i < ExpressionSlots.Length; i++)
            {
                int idx = i;
                // Existence is checked on disk at build time. A trailing "*" on a slot chip marks
                // that its PNG exists.
                bool exists = vm != null && File.Exists(Path.Combine(vm.AssetsDir, ExpressionSlots[idx] + ".png"));
                string slotName = Loc.IsChinese ? ExpressionLabelsZh[i] : ExpressionLabelsEn[i];
                string labelDisp = exists ? (slotName + "*") : slotName;
                AddChip(exprRow, labelDisp, _selectedExprSlot == idx, () => { PlayClickSfx(); _selectedExprSlot = idx; RebuildBodyPreserveScroll(); });
            }

            // The selected slot is captured as a string, so the import button writes to the slot
            // that was shown when the body was built.
            string curSlotKey = ExpressionSlots[_selectedExprSlot];
            bool curSlotExists = vm != null && File.Exists(Path.Combine(vm.AssetsDir, curSlotKey + ".png"));
            Transform pngOpRow = AddRow(cardAssets, 30f);
            AddText(pngOpRow, Loc.F("目标文件: assets/{0}.png ({1})", "Target: assets/{0}.png ({1})", curSlotKey, curSlotExists ? Loc.T("已有贴图", "Found") : Loc.T("未导入", "Missing")), 13f, ColTextMuted, flexWidth: true);
            AddButton(pngOpRow, Loc.T("导入 .png", "Import .png"), ColAccentGreen, Color.white, () => { PlayClickSfx(); ImportExpressionPng(curSlotKey); RebuildBodyPreserveScroll(); }, width: 92f, height: 28f);
            AddButton(pngOpRow, Loc.T("目录", "Dir"), ColBtnSec, ColTextMain, () => { PlayClickSfx(); NativeFileDialog.OpenFolderInExplorer(vm?.AssetsDir); }, width: 56f, height: 28f);

            // Import feedback stays visible across rebuilds until a later import or mode change
            // replaces it.
            if (!string.IsNullOrEmpty(_importFeedback))
                AddBanner(cardAssets, _importFeedbackIsError ? 2 : 0, _importFeedbackIsError ? Loc.T("提示", "Notice") : Loc.T("完成", "Done"), _importFeedback);

            BuildLive2DSpoutCard(root, vm, mode);
        }

        private void BuildLive2DSpoutCard(Transform root, CompanionVisualManager vm, string reqMode)
        {
            // The card shows the full controls in Live2D mode. In other modes it shows only the
            // embed-portrait toggle, and shows more only when that toggle is on.
            bool isLive2D = (reqMode == "live2d_spout2" || reqMode == "live2d");
            bool bubbleEmbed = _config.Live2DBubblePortraitWithOtherModels.Value;
            bool shouldRenderCard = isLive2D || bubbleEmbed;

            Spout2Receiver sp = vm?.SpoutReceiver;
            // The header refresh button appears only when the card will show its controls. The
            // cast gives the conditional expression a delegate type.
            Transform cardLive2D = AddCard(root, "Live2D (Spout2)", shouldRenderCard ? (hdr) =>
            {
                AddButton(hdr, Loc.T("刷新发送端", "Refresh"), ColBtnSec, ColTextMain, () =>
                {
                    PlayClickSfx();
                    RefreshSpoutSenderList(true);
                    sp?.ForceRefresh();
                    RebuildBodyPreserveScroll();
                }, width: 84f, height: 24f);
            } : (Action<Transform>)null);

            if (!isLive2D)
            {
                AddToggleRow(cardLive2D, Loc.T("气泡左侧嵌入 Live2D 头像", "Embed Live2D Portrait in Bubble"), bubbleEmbed, null, v =>
                {
                    _config.Live2DBubblePortraitWithOtherModels.Value = v;
                    if (v) RefreshSpoutSenderList(true);
                    RebuildBodyPreserveScroll();
                });
                // When embedding is off outside Live2D mode, the card ends after the toggle.
                if (!bubbleEmbed) return;
            }

            // This refresh is unforced, so rebuilds more often than every 2.5 s reuse the cached
            // sender list.
            RefreshSpoutSenderList(false);

            if (sp != null && sp.IsLive)
            {
                string streamState = $"{sp.SourceWidth}x{sp.SourceHeight}  |  {sp.DxgiFormat}";
                AddBanner(cardLive2D, 0, Loc.F("已接入: {0}", "Live: {0}", sp.ActiveSenderName), streamState);
            }
            else
            {
                string msg = (sp != null && !string.IsNullOrEmpty(sp.Problem)) ? sp.Problem : Loc.T("请在 VTube Studio 开启 Spout2 输出", "Enable Spout2 in VTube Studio");
                AddBanner(cardLive2D, 1, Loc.T("等待 Spout2 画面", "Waiting for Spout2"), msg);
            }

            Transform senderRow = AddRow(cardLive2D, 30f);
            AddText(senderRow, Loc.T("发送端", "Sender"), 14.5f, ColTextMain, flexWidth: true);
            string curTarget = (_config.SpoutSenderName.Value ?? string.Empty).Trim();
            AddChip(senderRow, Loc.T("自动", "Auto"), string.IsNullOrEmpty(curTarget), () => { PlayClickSfx(); _config.SpoutSenderName.Value = string.Empty; sp?.ForceRefresh(); RebuildBodyPreserveScroll(); });
            // Only the first two senders get chips. Names over 14 characters are cut to 12 plus
            // "..", so "ABCDEFGHIJKLMNOP" shows as "ABCDEFGHIJKL..".
            for (int i = 0; i < _spoutSenders.Count && i < 2; i++)
            {
                string sName = _spoutSenders[i];
                string nsDisp = sName.Length > 14 ? sName.Substring(0, 12) + ".." : sName;
                // The selection match ignores case, but the click stores the sender's exact name.
                AddChip(senderRow, nsDisp, string.Equals(curTarget, sName, StringComparison.OrdinalIgnoreCase), () => { PlayClickSfx(); _config.SpoutSenderName.Value = sName; sp?.ForceRefresh(); RebuildBodyPreserveScroll(); });
            }

            Transform previewRow = AddRow(cardLive2D, 128f);
            // The preview tiles hand their RawImage and placeholder out to the fields that
            // RefreshLiveWidgets updates.
            BuildLive2DPreviewTile(previewRow, Loc.T("立绘", "Body"), 92f, 108f, out _liveSpoutBodyImg, out _liveSpoutBodyPlaceholder);
            BuildLive2DPreviewTile(previewRow, Loc.T("头像", "Portrait"), 96f, 96f, out _liveSpoutPortraitImg, out _liveSpoutPortraitPlaceholder);

            GameObject ctrls = new GameObject("SpoutCtrls");
            ctrls.transform.SetParent(previewRow, false);
            LayoutElement cle = ctrls.AddComponent<LayoutElement>();
            cle.flexibleWidth = 1f;
            VerticalLayoutGroup cvl = ctrls.AddComponent<VerticalLayoutGroup>();
            cvl.spacing = 6f;
            cvl.childControlWidth = true;
            cvl.childControlHeight = true;
            cvl.childForceExpandWidth = true;
            cvl.childForceExpandHeight = false;

            if (isLive2D)
            {
                AddToggleRow(cvl.transform, Loc.T("肖像气泡", "Portrait Bubble"), _config.Live2DBubblePortrait.Value, null, v =>
                {
                    _config.Live2DBubblePortrait.Value = v;
                    RebuildBodyPreserveScroll();
                });
            }
            AddToggleRow(cvl.transform, Loc.T("上下翻转", "Flip Y"), _config.SpoutFlipY.Value, null, v => { _config.SpoutFlipY.Value = v; RebuildBodyPreserveScroll(); });

            string placementMode = (_config.Live2DBubblePlacement.Value ?? "head").Trim().ToLowerInvariant();
            Transform plRow = AddRow(cvl.transform, 28f);
            AddText(plRow, Loc.T("气泡位置", "Anchor"), 14f, ColTextMain, flexWidth: true);
            // Any value other than "hud_corner", including an empty one, highlights Head.
            AddChip(plRow, Loc.T("头顶", "Head"), placementMode != "hud_corner", () => { PlayClickSfx(); _config.Live2DBubblePlacement.Value = "head"; RebuildBodyPreserveScroll(); });
            AddChip(plRow, Loc.T("左下", "Corner"), placementMode == "hud_corner", () => { PlayClickSfx(); _config.Live2DBubblePlacement.Value = "hud_corner"; RebuildBodyPreserveScroll(); });

            Transform cropRow = AddRow(cvl.transform, 28f);
            AddFlexibleSpacer(cropRow);
            // Reset writes fixed defaults for flip, body crop and portrait crop all at once, then
            // rebuilds so the sliders show them.
            AddButton(cropRow, Loc.T("重置裁剪", "Reset"), ColBtnSec, ColTextMain, () =>
            {
                PlayClickSfx();
                _config.SpoutFlipY.Value = true;
                _config.SpoutBodyZoom.Value = 1.15f;
                _config.SpoutBodyCenterX.Value = 0.5f;
                _config.SpoutBodyCenterY.Value = 0.5f;
                _config.SpoutBodyAspect.Value = 0.78f;
                _config.SpoutPortraitZoom.Value = 1.85f;
                _config.SpoutPortraitCenterX.Value = 0.5f;
                _config.SpoutPortraitCenterY.Value = 0.68f;
                RebuildBodyPreserveScroll();
            }, width: 84f, height: 28f);

            AddRule(cardLive2D);

            // Body crop sliders appear only in Live2D mode. The portrait sliders below are shown
            // in both cases.
            if (isLive2D)
            {
                AddSliderRow(cardLive2D, Loc.T("全身缩放", "Body Zoom"), _config.SpoutBodyZoom.Value, 0.5f, 3.5f, v => string.Format("{0:F2}", v), v => _config.SpoutBodyZoom.Value = (float)Math.Round(v, 2));
                AddSliderRow(cardLive2D, Loc.T("全身水平 X", "Body X"), _config.SpoutBodyCenterX.Value, 0f, 1f, v => string.Format("{0:F2}", v), v => _config.SpoutBodyCenterX.Value = (float)Math.Round(v, 2));
                AddSliderRow(cardLive2D, Loc.T("全身垂直 Y", "Body Y"), _config.SpoutBodyCenterY.Value, 0f, 1f, v => string.Format("{0:F2}", v), v => _config.SpoutBodyCenterY.Value = (float)Math.Round(v, 2));
                AddSliderRow(cardLive2D, Loc.T("立绘宽高比", "Aspect"), _config.SpoutBodyAspect.Value, 0.45f, 1.45f, v => string.Format("{0:F2}", v), v => _config.SpoutBodyAspect.Value = (float)Math.Round(v, 2));
            }

            AddSliderRow(cardLive2D, Loc.T("头像缩放", "Portrait Zoom"), _config.SpoutPortraitZoom.Value, 0.7f, 4.5f, v => string.Format("{0:F2}", v), v => _config.SpoutPortraitZoom.Value = (float)Math.Round(v, 2));
            AddSliderRow(cardLive2D, Loc.T("头像水平 X", "Portrait X"), _config.SpoutPortraitCenterX.Value, 0f, 1f, v => string.Format("{0:F2}", v), v => _config.SpoutPortraitCenterX.Value = (float)Math.Round(v, 2));
            AddSliderRow(cardLive2D, Loc.T("头像垂直 Y", "Portrait Y"), _config.SpoutPortraitCenterY.Value, 0f, 1f, v => string.Format("{0:F2}", v), v => _config.SpoutPortraitCenterY.Value = (float)Math.Round(v, 2));
        }

        private void BuildLive2DPreviewTile(Transform parent, string caption, float w, float h, out RawImage rawImg, out TextMeshProUGUI placeholder)
        {
            GameObject tileGo = new GameObject("PreviewTile");
            tileGo.transform.SetParent(parent, false);
            LayoutElement le = tileGo.AddComponent<LayoutElement>();
            // The tile is 4 px wider than its frame, leaving room for the frame's outline.
            le.minWidth = w + 4f;
            le.preferredWidth = w + 4f;
            le.flexibleWidth = 0f;
            VerticalLayoutGroup tVert = tileGo.AddComponent<VerticalLayoutGroup>();
            tVert.spacing = 3f;
            tVert.childAlignment = TextAnchor.UpperCenter;
            tVert.childControlWidth = true;
            tVert.childControlHeight = true;
            tVert.childForceExpandWidth = false;
            tVert.childForceExpandHeight = false;

            GameObject frameGo = new GameObject("Frame");
            frameGo.transform.SetParent(tileGo.transform, false);
            LayoutElement fle = frameGo.AddComponent<LayoutElement>();
            fle.minWidth = w;
            fle.preferredWidth = w;
            fle.minHeight = h;
            fle.preferredHeight = h;
            fle.flexibleWidth = 0f;
            fle.flexibleHeight = 0f;

            Image frameBg = frameGo.AddComponent<Image>();
            frameBg.color = ColInputBg;
            Outline fo = frameGo.AddComponent<Outline>();
            fo.effectColor = ColCardBorder;
            fo.effectDistance = new Vector2(1f, -1f);

            GameObject texGo = new GameObject("Tex");
            texGo.transform.SetParent(frameGo.transform, false);
            RectTransform trt = texGo.AddComponent<RectTransform>();
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = new Vector2(2f, 2f);
            trt.offsetMax = new Vector2(-2f, -2f);
            rawImg = texGo.AddComponent<RawImage>();
            // The image starts transparent so the "Idle" placeholder shows until
            // ApplyLivePreviewTex supplies a texture.
            rawImg.color = new Color(1f, 1f, 1f, 0f);

            GameObject waitGo = new GameObject("Wait");
            waitGo.transform.SetParent(frameGo.transform, false);
            RectTransform wrt = waitGo.AddComponent<RectTransform>();
            wrt.anchorMin = Vector2.zero;
            wrt.anchorMax = Vector2.one;
            wrt.offsetMin = Vector2.zero;
            wrt.offsetMax = Vector2.zero;
            placeholder = waitGo.AddComponent<TextMeshProUGUI>();
            placeholder.font = _bodyFont;
            placeholder.text = Loc.T("无画面", "Idle");
            placeholder.fontSize = 12f;
            placeholder.color = ColTextMuted;
            placeholder.alignment = TextAlignmentOptions.Center;

            TextMeshProUGUI capText = AddText(tileGo.transform, caption, 12f, ColTextMuted);
            capText.alignment = TextAlignmentOptions.Center;
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // TAB 0: 常规与玩法
        // ═══════════════════════════════════════════════════════════════════════════
        private void BuildGeneralAndGameplayTab(Transform root)
        {
            Transform cardKeys = AddCard(root, Loc.T("基础与快捷键", "General & Keys"));

            string curLang = (_config.UiLanguage.Value ?? "auto").Trim().ToLowerInvariant();
            Transform langRow = AddRow(cardKeys, 30f);
            AddText(langRow, Loc.T("界面语言", "Language"), 14.5f, ColTextMain, flexWidth: true);
            // A language change refreshes the chrome as well as the body, because the nav labels
            // and header are localized too.
            AddChip(langRow, Loc.T("自动", "Auto"), curLang == "auto", () => { PlayClickSfx(); _config.UiLanguage.Value = "auto"; RefreshChrome(); RebuildBodyPreserveScroll(); });
            AddChip(langRow, "中文", curLang == "zh", () => { PlayClickSfx(); _config.UiLanguage.Value = "zh"; RefreshChrome(); RebuildBodyPreserveScroll(); });
            AddChip(langRow, "EN", curLang == "en", () => { PlayClickSfx(); _config.UiLanguage.Value = "en"; RefreshChrome(); RebuildBodyPreserveScroll(); });

            Transform nameRow = AddRow(cardKeys, 32f);
            AddText(nameRow, Loc.T("伴侣名称", "Name"), 14.5f, ColTextMain, flexWidth: true);
            AddInputField(nameRow, _nameDraft, 24, 180f, s => _nameDraft = s);
            // Apply ignores a blank draft and stores a trimmed one. Typing alone changes only the
            // draft.
            AddButton(nameRow, Loc.T("应用", "Apply"), ColAccentGreen, Color.white, () => { PlayClickSfx(); if (!string.IsNullOrWhiteSpace(_nameDraft)) { _config.CompanionName.Value = _nameDraft.Trim(); RefreshChrome(); RebuildBodyPreserveScroll(); } }, width: 64f, height: 28f);

            AddRule(cardKeys);

            string curActionKey = (_config.CompanionActionKey.Value ?? "C").Trim();
            // Reset is enabled only when the binding differs from the default. The comparison
            // ignores case, so "c" counts as the default "C".
            bool isActionKeyDefault = string.Equals(curActionKey, "C", StringComparison.OrdinalIgnoreCase);
            AddKeybindRow(cardKeys,
                Loc.T("伴侣交互键", "Action Key"),
                Loc.T("短按贴贴或解除，长按抛掷或开背包", "Tap to hug/release, hold to throw or open bag"),
                curActionKey, _keyCaptureMode == 1, Loc.T("请按任意键...", "Press key..."), () => { _keyCaptureMode = (_keyCaptureMode == 1) ? 0 : 1; RebuildBodyPreserveScroll(); },
                Loc.T("重置", "Reset"), !isActionKeyDefault, () => { _keyCaptureMode = 0; _config.CompanionActionKey.Value = "C"; RefreshChrome(); RebuildBodyPreserveScroll(); });

            string curPanelHk = (_config.PanelToggleHotkey.Value ?? "Alt+C").Trim();
            bool isPanelHkDefault = string.Equals(curPanelHk, "Alt+C", StringComparison.OrdinalIgnoreCase);
            AddKeybindRow(cardKeys,
                Loc.T("面板快捷键", "Menu Hotkey"),
                Loc.T("支持直接按 Alt/Ctrl/Shift 组合键", "Supports Alt/Ctrl/Shift combinations"),
                curPanelHk, _keyCaptureMode == 2, Loc.T("请按组合键...", "Press combo..."), () => { _keyCaptureMode = (_keyCaptureMode == 2) ? 0 : 2; RebuildBodyPreserveScroll(); },
                Loc.T("重置", "Reset"), !isPanelHkDefault, () => { _keyCaptureMode = 0; _config.PanelToggleHotkey.Value = "Alt+C"; RefreshChrome(); RebuildBodyPreserveScroll(); });

            Transform cardPlay = AddCard(root, Loc.T("玩法与平衡", "Gameplay & Balance"));

            // The resolved rules supply the player count shown in the label, and the profile used
            // below to decide whether co-op rows appear.
            CompanionBalanceRules br = CompanionBalancePolicy.Resolve(_config);
            string curBalance = (_config.BalanceMode.Value ?? "auto").Trim().ToLowerInvariant();
            Transform balRow = AddRow(cardPlay, 30f);
            AddText(balRow, Loc.F("平衡档位 ({0}人)", "Balance ({0}P)", br.PlayerCount), 14.5f, ColTextMain, flexWidth: true);
            AddChip(balRow, Loc.T("自动", "Auto"), curBalance == "auto", () => { PlayClickSfx(); _config.BalanceMode.Value = "auto"; RebuildBodyPreserveScroll(); });
            AddChip(balRow, Loc.T("单人", "Solo"), curBalance == "solo_partner", () => { PlayClickSfx(); _config.BalanceMode.Value = "solo_partner"; RebuildBodyPreserveScroll(); });
            AddChip(balRow, Loc.T("多人", "Co-op"), curBalance == "coop_balanced", () => { PlayClickSfx(); _config.BalanceMode.Value = "coop_balanced"; RebuildBodyPreserveScroll(); });
            AddChip(balRow, Loc.T("纯伴游", "Banter"), curBalance == "banter_companion", () => { PlayClickSfx(); _config.BalanceMode.Value = "banter_companion"; RebuildBodyPreserveScroll(); });

            // The co-op reach slider is shown for auto or co-op mode, or whenever the resolved
            // profile is co-op balanced.
            bool showCoopReach = curBalance == "auto" || curBalance == "coop_balanced" || br.Profile == CompanionBalanceProfile.CoopBalanced;
            if (showCoopReach)
            {
                float liveReach = CompanionBalancePolicy.ResolveCoopHandPlacedReachMeters(_config);
                AddSliderRow(cardPlay, Loc.T("多人手放距离", "Co-op Reach"),
                    liveReach, 3.5f, 8f,
                    v => string.Format("{0:0.#}m", Mathf.Round(v * 2f) * 0.5f),
                    v => _config.CoopHandPlacedReachMeters.Value = Mathf.Clamp(Mathf.Round(v * 2f) * 0.5f, 3.5f, 8f),
                    onReset: () => { _config.CoopHandPlacedReachMeters.Value = 5.5f; RebuildBodyPreserveScroll(); });
            }

            HugAssistRules ha = CompanionBalancePolicy.ResolveHugAssist(_config);
            Transform hugRow = AddRow(cardPlay, 30f);
            AddText(hugRow, Loc.T("贴贴强度", "Hug Balance"), 14.5f, ColTextMain, flexWidth: true);
            // Chip highlighting follows the resolved tier rather than the raw config string, so
            // any config value the policy resolves to a tier still lights the matching chip.
            AddChip(hugRow, Loc.T("原版还原", "Vanilla"), ha.Tier == HugAssistTier.Vanilla, () => { PlayClickSfx(); _config.HugAssistTier.Value = "vanilla"; RebuildBodyPreserveScroll(); });
            AddChip(hugRow, Loc.T("均衡探索", "Balanced"), ha.Tier == HugAssistTier.Balanced, () => { PlayClickSfx(); _config.HugAssistTier.Value = "balanced"; RebuildBodyPreserveScroll(); });
            AddChip(hugRow, Loc.T("轻松休闲", "Casual"), ha.Tier == HugAssistTier.Casual, () => { PlayClickSfx(); _config.HugAssistTier.Value = "casual"; RebuildBodyPreserveScroll(); });

            AddToggleRow(cardPlay, Loc.T("攀爬「拉一把」协作", "Climbing Helping Hand"), _config.EnableHelpingHand.Value, null, v => { _config.EnableHelpingHand.Value = v; RebuildBodyPreserveScroll(); });
            if (_config.EnableHelpingHand.Value)
            {
                HelpingHandTier curHand = CompanionBalancePolicy.ResolveHelpingHandTier(_config);
                Transform handRow = AddRow(cardPlay, 30f);
                AddText(handRow, Loc.T("拉一把强度", "Hand Balance"), 14.5f, ColTextMain, flexWidth: true);
                AddChip(handRow, Loc.T("严苛挑战", "Strict"), curHand == HelpingHandTier.Strict, () => { PlayClickSfx(); _config.HelpingHandTier.Value = "strict"; RebuildBodyPreserveScroll(); });
                AddChip(handRow, Loc.T("均衡探索", "Balanced"), curHand == HelpingHandTier.Balanced, () => { PlayClickSfx(); _config.HelpingHandTier.Value = "balanced"; RebuildBodyPreserveScroll(); });
                AddChip(handRow, Loc.T("轻松搭档", "Relaxed"), curHand == HelpingHandTier.Relaxed, () => { PlayClickSfx(); _config.HelpingHandTier.Value = "relaxed"; RebuildBodyPreserveScroll(); });

                // The same visibility rule as the co-op reach slider decides whether co-op
                // helping-hand options appear.
                bool showCoopHand = curBalance == "auto" || curBalance == "coop_balanced" || br.Profile == CompanionBalanceProfile.CoopBalanced;
                if (showCoopHand)
                {
                    CoopHelpingHandMode curCoop = CompanionBalancePolicy.ResolveCoopHelpingHandMode(_config);
                    Transform coopHandRow = AddRow(cardPlay, 30f);
                    AddText(coopHandRow, Loc.T("多人拉一把", "Co-op Hand"), 14.5f, ColTextMain, flexWidth: true);
                    AddChip(coopHandRow, Loc.T("落单救急", "Stranded"), curCoop == CoopHelpingHandMode.Stranded, () => { PlayClickSfx(); _config.CoopHelpingHandMode.Value = "stranded"; RebuildBodyPreserveScroll(); });
                    AddChip(coopHandRow, Loc.T("仅陷阱脱困", "Trap Only"), curCoop == CoopHelpingHandMode.TrapOnly, () => { PlayClickSfx(); _config.CoopHelpingHandMode.Value = "trap_only"; RebuildBodyPreserveScroll(); });
                    AddChip(coopHandRow, Loc.T("多人关闭", "Off"), curCoop == CoopHelpingHandMode.Off, () => { PlayClickSfx(); _config.CoopHelpingHandMode.Value = "off"; RebuildBodyPreserveScroll(); });

                    if (curCoop == CoopHelpingHandMode.Stranded)
                    {
                        float liveYield = CompanionBalancePolicy.ResolveCoopHelpingHandYieldMeters(_config);
                        AddSliderRow(cardPlay, Loc.T("多人落单半径", "Co-op Yield Dist"),
                            liveYield, 10f, 35f,
                            v => string.Format("{0:0}m", Mathf.Round(v)),
                            v => _config.CoopHelpingHandYieldMeters.Value = Mathf.Clamp(Mathf.Round(v), 10f, 35f),
                            onReset: () => { _config.CoopHelpingHandYieldMeters.Value = 20f; RebuildBodyPreserveScroll(); });
                    }
                }
            }

            AddRule(cardPlay);

            AddToggleRow(cardPlay, Loc.T("动态左右侧停靠", "Dynamic Left/Right Side"), _config.DynamicSide.Value, null, v => { _config.DynamicSide.Value = v; RebuildBodyPreserveScroll(); });
            AddToggleRow(cardPlay, Loc.T("中键标记飞行", "Ping Flight"), _config.EnablePingFly.Value, null, v => { _config.EnablePingFly.Value = v; RebuildBodyPreserveScroll(); });
            if (_config.EnablePingFly.Value)
            {
                AddSliderRow(cardPlay, Loc.T("标记牵引上限", "Ping Range"),
                    Mathf.Clamp(_config.PingMaxDistance.Value, 8f, 45f), 8f, 45f,
                    v => string.Format("{0:0}m", Mathf.Round(v)),
                    v => _config.PingMaxDistance.Value = Mathf.Round(v),
                    onReset: () => { _config.PingMaxDistance.Value = 22f; RebuildBodyPreserveScroll(); });
            }
            AddToggleRow(cardPlay, Loc.T("气泡深度遮挡与环境光", "World-Depth Bubbles"), _config.BubbleWorldDepthMode.Value, null, v => { _config.BubbleWorldDepthMode.Value = v; RebuildBodyPreserveScroll(); });
            AddToggleRow(cardPlay, Loc.T("双向受击物理反应", "Hit Reactions"), _config.EnableCompanionHitReaction.Value, null, v => { _config.EnableCompanionHitReaction.Value = v; RebuildBodyPreserveScroll(); });

            string mischief = (_config.MischiefMode.Value ?? "playful").Trim().ToLowerInvariant();
            Transform misRow = AddRow(cardPlay, 30f);
            AddText(misRow, Loc.T("整活尺度", "Mischief"), 14.5f, ColTextMain, flexWidth: true);
            AddChip(misRow, Loc.T("关闭", "Off"), mischief == "off", () => { PlayClickSfx(); _config.MischiefMode.Value = "off"; RebuildBodyPreserveScroll(); });
            // Any value other than "off" or "chaotic" highlights Playful, and the slider section
            // below stays visible for it.
            AddChip(misRow, Loc.T("轻度", "Playful"), (mischief != "off" && mischief != "chaotic"), () => { PlayClickSfx(); _config.MischiefMode.Value = "playful"; RebuildBodyPreserveScroll(); });
            AddChip(misRow, Loc.T("混乱", "Chaotic"), mischief == "chaotic", () => { PlayClickSfx(); _config.MischiefMode.Value = "chaotic"; RebuildBodyPreserveScroll(); });

            if (mischief != "off")
            {
                float ptCdLive = Mathf.Clamp(_config.PrankThrowCooldownSec.Value, 0f, 90f);
                AddSliderRow(cardPlay, Loc.T("使坏冷却", "Prank CD"),
                    ptCdLive, 0f, 90f,
                    v => v < 0.8f ? Loc.T("关闭", "Off") : string.Format("{0:0}s", Mathf.Round(v)),
                    v =>
                    {
                        _config.PrankThrowCooldownSec.Value = v < 0.8f ? 0f : Mathf.Round(v);
                    },
                    onReset: () => { _config.PrankThrowCooldownSec.Value = 0f; RebuildBodyPreserveScroll(); });
                AddToggleRow(cardPlay, Loc.T("出手后清除使坏备忘", "Clear Prank Memo on Throw"), _config.AutoClearPrankWatchOnThrow.Value, null, v => { _config.AutoClearPrankWatchOnThrow.Value = v; RebuildBodyPreserveScroll(); });
            }
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // TAB 2: 语音与联机
        // ═══════════════════════════════════════════════════════════════════════════
        private void BuildVoiceAndCoopTab(Transform root)
        {
            Transform cardCoOp = AddCard(root, Loc.T("联机与发声", "Co-op & Voice Output"));

            AddToggleRow(cardCoOp, Loc.T("Photon 联机同步", "Photon Sync"), _config.EnablePhotonSync.Value, null, v => { _config.EnablePhotonSync.Value = v; RebuildBodyPreserveScroll(); });
            AddToggleRow(cardCoOp, Loc.T("伴侣 3D 语音发声", "3D Voice Output"), _config.EnableVoiceOutput.Value, null, v => { _config.EnableVoiceOutput.Value = v; RebuildBodyPreserveScroll(); });
            if (_config.EnableVoiceOutput.Value)
            {
                AddSliderRow(cardCoOp, Loc.T("发声音量", "Voice Volume"),
                    _config.VoiceOutputVolume.Value, 0f, 1f,
                    v => string.Format("{0}%", Mathf.RoundToInt(v * 100f)),
                    v => _config.VoiceOutputVolume.Value = (float)Math.Round(v, 2));
            }

            Transform cardVoiceCap = AddCard(root, Loc.T("语音识别与按键通话", "Voice STT & Push-to-Talk"));

            AddToggleRow(cardVoiceCap, Loc.T("启用语音识别与按键通话", "Enable Voice STT & PTT"), _config.EnableVoiceCapture.Value, null, v =>
            {
                _config.EnableVoiceCapture.Value = v;
                RebuildBodyPreserveScroll();
            });

            if (_config.EnableVoiceCapture.Value)
            {
                // Scope defaults to "all". Distance and track limits are hidden only for "player".
                string curScope = (_config.VoiceCaptureScope.Value ?? "all").Trim().ToLowerInvariant();
                Transform scopeRow = AddRow(cardVoiceCap, 30f);
                AddText(scopeRow, Loc.T("采音范围", "Capture Scope"), 14.5f, ColTextMain, flexWidth: true);
                AddChip(scopeRow, Loc.T("全部", "All"), curScope == "all", () => { PlayClickSfx(); _config.VoiceCaptureScope.Value = "all"; RebuildBodyPreserveScroll(); });
                AddChip(scopeRow, Loc.T("队友", "Allies"), curScope == "teammates", () => { PlayClickSfx(); _config.VoiceCaptureScope.Value = "teammates"; RebuildBodyPreserveScroll(); });
                AddChip(scopeRow, Loc.T("仅自己", "Self"), curScope == "player", () => { PlayClickSfx(); _config.VoiceCaptureScope.Value = "player"; RebuildBodyPreserveScroll(); });

                if (curScope != "player")
                {
                    float curMaxDist = _config.TeammateVoiceMaxDistance.Value;
                    Transform distRow = AddRow(cardVoiceCap, 30f);
                    AddText(distRow, Loc.T("队友听距上限", "Ally Voice Range"), 14.5f, ColTextMain, flexWidth: true);
                    // Each chip covers a range, so hand-edited values still light one. Values
                    // between 0.5 and 30 light none.
                    AddChip(distRow, "35m", curMaxDist >= 30f && curMaxDist <= 42f, () => { PlayClickSfx(); _config.TeammateVoiceMaxDistance.Value = 35f; RebuildBodyPreserveScroll(); });
                    AddChip(distRow, "50m", curMaxDist > 42f && curMaxDist <= 65f, () => { PlayClickSfx(); _config.TeammateVoiceMaxDistance.Value = 50f; RebuildBodyPreserveScroll(); });
                    AddChip(distRow, "80m", curMaxDist > 65f, () => { PlayClickSfx(); _config.TeammateVoiceMaxDistance.Value = 80f; RebuildBodyPreserveScroll(); });
                    AddChip(distRow, Loc.T("原版", "Vanilla"), curMaxDist <= 0.5f, () => { PlayClickSfx(); _config.TeammateVoiceMaxDistance.Value = 0f; RebuildBodyPreserveScroll(); });

                    // Clamped to 1–12 for display. Up to 4 lights "4", 5–7 lights "6", and 8 or
                    // more lights "10".
                    int curMaxLive = Mathf.Clamp(_config.MaxActiveTeammateVoiceTracks.Value, 1, 12);
                    Transform liveRow = AddRow(cardVoiceCap, 30f);
                    AddText(liveRow, Loc.T("同时监听上限", "Max Ally Tracks"), 14.5f, ColTextMain, flexWidth: true);
                    AddChip(liveRow, Loc.T("4人", "4"), curMaxLive <= 4, () => { PlayClickSfx(); _config.MaxActiveTeammateVoiceTracks.Value = 4; RebuildBodyPreserveScroll(); });
                    AddChip(liveRow, Loc.T("6人", "6"), curMaxLive >= 5 && curMaxLive <= 7, () => { PlayClickSfx(); _config.MaxActiveTeammateVoiceTracks.Value = 6; RebuildBodyPreserveScroll(); });
                    AddChip(liveRow, Loc.T("10人", "10"), curMaxLive >= 8, () => { PlayClickSfx(); _config.MaxActiveTeammateVoiceTracks.Value = 10; RebuildBodyPreserveScroll(); });
                }

                // A missing or unparseable key becomes None and is shown as Unbound. The secondary
                // button then offers Default, which writes "Mouse5"; when bound, it offers Clear,
                // which writes "None".
                KeyCode ptwCode = InputKeyHelper.ParseKey((_config.VoicePushToWakeKey.Value ?? "Mouse5").Trim(), KeyCode.None);
                bool ptwBound = ptwCode != KeyCode.None;
                string ptwLabel = ptwBound ? InputKeyHelper.FormatKeyName(ptwCode) : Loc.T("未绑定", "Unbound");
                AddKeybindRow(cardVoiceCap, Loc.T("按键通话键", "PTT Key"), Loc.T("按住录音识别，松开直接发给伴侣", "Hold to speak, release to send to companion"),
                    ptwLabel, _keyCaptureMode == 3, Loc.T("请按任意键...", "Press key..."), () => { _keyCaptureMode = (_keyCaptureMode == 3) ? 0 : 3; RebuildBodyPreserveScroll(); },
                    secondaryLabel: ptwBound ? Loc.T("解绑", "Clear") : Loc.T("默认", "Default"), secondaryInteractable: true,
                    onSecondaryClick: () => { _keyCaptureMode = 0; _config.VoicePushToWakeKey.Value = ptwBound ? "None" : "Mouse5"; RebuildBodyPreserveScroll(); }, isUnbound: !ptwBound);

                // Created empty. RefreshLiveWidgets fills it with capture status while this tab is
                // open.
                _liveVoiceStatusText = AddText(cardVoiceCap, string.Empty, 12.5f, ColTextMuted);
            }
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // TAB 3: 离线与连接
        // ═══════════════════════════════════════════════════════════════════════════
        private void BuildOfflineAndBridgeTab(Transform root)
        {
            Transform cardOffline = AddCard(root, Loc.T("离线独立行为", "Offline Standalone"));
            AddToggleRow(cardOffline, Loc.T("双标使用包内道具", "Double-Ping to Use Item"), _config.OfflineDoublePingUse.Value, null, v => { _config.OfflineDoublePingUse.Value = v; RebuildBodyPreserveScroll(); });

            AddToggleRow(cardOffline, Loc.T("离线自动照料", "Offline Auto-Care"), _config.EnableOfflineAutoAid.Value, null, v => { _config.EnableOfflineAutoAid.Value = v; RebuildBodyPreserveScroll(); });
            if (_config.EnableOfflineAutoAid.Value)
            {
                AddToggleRow(cardOffline, Loc.T("  零浪费自动喂食", "  Auto-Food"), _config.OfflineAutoFood.Value, null, v => { _config.OfflineAutoFood.Value = v; RebuildBodyPreserveScroll(); });
                AddToggleRow(cardOffline, Loc.T("  智能自动医疗", "  Auto-Medical"), _config.OfflineAutoMedical.Value, null, v => { _config.OfflineAutoMedical.Value = v; RebuildBodyPreserveScroll(); });
                AddToggleRow(cardOffline, Loc.T("  攀爬空体力补给", "  Climb Stamina Aid"), _config.OfflineAutoStamina.Value, null, v => { _config.OfflineAutoStamina.Value = v; RebuildBodyPreserveScroll(); });
                AddToggleRow(cardOffline, Loc.T("  自动拔除黏附物", "  Auto-Pluck Hazards"), _config.OfflineAutoPluck.Value, null, v => { _config.OfflineAutoPluck.Value = v; RebuildBodyPreserveScroll(); });
                AddToggleRow(cardOffline, Loc.T("  暗处自动开关提灯", "  Auto Lantern"), _config.OfflineAutoLantern.Value, null, v => { _config.OfflineAutoLantern.Value = v; RebuildBodyPreserveScroll(); });
            }

            // Any value other than "off" or "playful_auto" highlights Retaliate.
            string pkMode = (_config.OfflinePrankRetaliate.Value ?? "retaliate_only").Trim().ToLowerInvariant();
            Transform pkRow = AddRow(cardOffline, 30f);
            AddText(pkRow, Loc.T("离线打闹", "Offline Prank"), 14.5f, ColTextMain, flexWidth: true);
            AddChip(pkRow, Loc.T("关闭", "Off"), pkMode == "off", () => { PlayClickSfx(); _config.OfflinePrankRetaliate.Value = "off"; RebuildBodyPreserveScroll(); });
            AddChip(pkRow, Loc.T("仅反击", "Retaliate"), (pkMode != "off" && pkMode != "playful_auto"), () => { PlayClickSfx(); _config.OfflinePrankRetaliate.Value = "retaliate_only"; RebuildBodyPreserveScroll(); });
            AddChip(pkRow, Loc.T("自动玩闹", "Auto"), pkMode == "playful_auto", () => { PlayClickSfx(); _config.OfflinePrankRetaliate.Value = "playful_auto"; RebuildBodyPreserveScroll(); });

            AddToggleRow(cardOffline, Loc.T("离线自动岩台拉一把与脱困", "Auto Helping Hand & Unstick"), _config.OfflineAutoHelpingHand.Value, null, v => { _config.OfflineAutoHelpingHand.Value = v; RebuildBodyPreserveScroll(); });
            AddToggleRow(cardOffline, Loc.T("高空致死自动抓手", "Auto Grip Rescue"), _config.OfflineAutoGripRescue.Value, null, v => { _config.OfflineAutoGripRescue.Value = v; RebuildBodyPreserveScroll(); });
            AddToggleRow(cardOffline, Loc.T("真性死亡自动牺牲复活", "Auto Sacrifice Revive"), _config.OfflineAutoSacrificeRevive.Value, null, v => { _config.OfflineAutoSacrificeRevive.Value = v; RebuildBodyPreserveScroll(); });
            AddToggleRow(cardOffline, Loc.T("离线内置提示气泡", "Offline Bubbles"), _config.EnableOfflineBubbles.Value, null, v => { _config.EnableOfflineBubbles.Value = v; RebuildBodyPreserveScroll(); });

            LocalBridgeServer bridge = _bridgeGetter != null ? _bridgeGetter() : null;
            // When the companion is off, bridge actions are disabled: the connect, default and
            // save buttons are built non-interactable.
            bool notCompanionOff = _config.Enabled.Value;
            // This scan is unforced, so frequent rebuilds reuse the world list from within the
            // last 1.5 s.
            RefreshDiscoveredWorlds(force: false);

            Transform cardBridge = AddCard(root, Loc.T("Coopanion 本地连接", "Coopanion Bridge"), hdr =>
            {
                AddButton(hdr, Loc.T("刷新发现", "Scan"), ColBtnSec, ColTextMain, () =>
                {
                    PlayClickSfx();
                    RefreshDiscoveredWorlds(force: true);
                    RebuildBodyPreserveScroll();
                }, width: 82f, height: 24f);
            });

            // One status banner is shown, chosen in priority order: companion disabled, then no
            // bridge, then a startup error, then connected clients, then listening, then stopped.
            if (!notCompanionOff)
            {
                AddBanner(cardBridge, 1, Loc.T("本机伴侣已关闭", "Companion Disabled"), Loc.T("请返回机场后，在左侧顶部「本机伴侣总开关」处开启。", "Re-enable via the Master switch at top-left (Airport only)."));
            }
            else if (bridge == null)
            {
                AddBanner(cardBridge, 2, Loc.T("桥接未初始化", "Not Initialized"), "BepInEx/LogOutput.log");
            }
            else if (!string.IsNullOrEmpty(bridge.LastStartupError))
            {
                AddBanner(cardBridge, 2, Loc.T("启动失败", "Startup Error"), bridge.LastStartupError);
            }
            else if (bridge.ClientCount > 0)
            {
                // When the bridge moved off its configured port, the banner also notes the port it
                // was configured for.
                string shiftNote = bridge.PortAutoShifted ? Loc.F("  |  已从 {0} 顺延", "  |  shifted from {0}", bridge.ConfiguredPort) : string.Empty;
                AddBanner(cardBridge, 0, Loc.F("已连接本地 Coopanion ({0})", "Connected ({0})", bridge.ClientCount), bridge.WebSocketUrl + shiftNote);
            }
            else if (bridge.IsListening)
            {
                string shiftNote = bridge.PortAutoShifted ? Loc.F("{0}  |  默认端口 {1} 被占用，已自动顺延", "{0}  |  Auto-shifted from busy port {1}", bridge.WebSocketUrl, bridge.ConfiguredPort) : bridge.WebSocketUrl;
                AddBanner(cardBridge, 1, Loc.T("等待 Coopanion 连入", "Waiting for Coopanion"), shiftNote);
            }
            else
            {
                AddBanner(cardBridge, 2, Loc.T("监听已停止", "Bridge Stopped"), Loc.T("请点击下方保存并重启。", "Click Save & Restart below."));
            }
            // An auth error adds a second banner after the status banner.
            if (notCompanionOff && bridge != null && !string.IsNullOrEmpty(bridge.LastAuthError))
            {
                AddBanner(cardBridge, 2, Loc.F("鉴权拦截 ({0})", "Auth Rejected ({0})", bridge.AuthRejectionCount), bridge.LastAuthError);
            }

            if (_discoveredWorlds == null || _discoveredWorlds.Count == 0)
            {
                AddText(cardBridge, Loc.T("暂未发现运行中的本地 PEAK World。启动 Coopanion 并启用 cortico-world-peak 后点击「刷新发现」即可一键连接。", "No running local PEAK Worlds found. Launch Coopanion with cortico-world-peak enabled, then click Scan."), 12.5f, ColTextMuted);
            }
            else
            {
                for (int i = 0; i < _discoveredWorlds.Count; i++)
                {
                    DiscoveredLocalWorld world = _discoveredWorlds[i];
                    // A world matches this card when the bridge is listening on that world's port.
                    // It counts as connected here only if the bridge also has clients.
                    bool listenerMatchesCard = bridge != null && bridge.IsListening && bridge.Port == world.Port;
                    bool alreadyConnectedHere = listenerMatchesCard && bridge.ClientCount > 0;

                    string statusText;
                    Color statusColor;
                    // Status priority: connected here, then paused, then the current port, then
                    // connected elsewhere, then ready.
                    if (alreadyConnectedHere)
                    {
                        statusText = Loc.T("当前已连", "Connected");
                        statusColor = Hex("#8FE0AE");
                    }
                    else if (world.Paused)
                    {
                        statusText = Loc.T("已手动断开", "Paused");
                        statusColor = ColTextMuted;
                    }
                    else if (listenerMatchesCard)
                    {
                        statusText = Loc.T("当前端口", "Current");
                        statusColor = ColAccentGold;
                    }
                    else if (world.Connected)
                    {
                        statusText = Loc.T("已连其他窗口", "Busy");
                        statusColor = ColTextMuted;
                    }
                    else
                    {
                        statusText = Loc.T("等待连接", "Ready");
                        statusColor = Hex("#8FE0AE");
                    }
                    string portNote = world.Port != world.ConfiguredPort ? Loc.F(" (顺延自 {0})", " (shifted from {0})", world.ConfiguredPort) : string.Empty;

                    Transform cardRow = AddRow(cardBridge, 34f);
                    AddText(cardRow, $"{world.CompanionName}  <color=#9BB0BA>{world.Host}:{world.Port}{portNote}</color>", 13.5f, ColTextMain, flexWidth: true);
                    TextMeshProUGUI stLabel = AddText(cardRow, statusText, 12.5f, statusColor, prefWidth: 88f);
                    stLabel.alignment = TextAlignmentOptions.Right;

                    // Copied into a local so each button's click handler keeps its own world.
                    DiscoveredLocalWorld captured = world;
                    string btnLabel = alreadyConnectedHere ? Loc.T("当前", "Active") : Loc.T("连接此实体", "Connect");
                    Color btnBg = alreadyConnectedHere ? ColBtnSec : (world.Paused ? ColBtnSec : ColAccentGreen);
                    Color btnTxt = alreadyConnectedHere || world.Paused ? ColTextMuted : Color.white;
                    AddButton(cardRow, btnLabel, btnBg, btnTxt, () =>
                    {
                        PlayClickSfx();
                        ConnectToDiscoveredWorld(captured);
                        RefreshChrome();
                        RebuildBodyPreserveScroll();
                    }, width: 92f, height: 26f, interactable: notCompanionOff && !alreadyConnectedHere);
                }
            }

            AddRule(cardBridge);
            Transform hostRow = AddRow(cardBridge, 32f);
            AddText(hostRow, "Host", 14f, ColTextMain, prefWidth: 52f);
            AddInputField(hostRow, _hostDraft, 32, 180f, s => _hostDraft = s);
            AddText(hostRow, Loc.T("端口", "Port"), 14f, ColTextMain, prefWidth: 46f);
            AddInputField(hostRow, _portDraft, 8, 96f, s => _portDraft = s);

            // Default overwrites the drafts with the default host and port, then restarts with
            // fallback allowed, so a busy port may shift.
            AddButton(hostRow, Loc.T("默认 18765", "Default"), ColBtnSec, ColTextMain, () =>
            {
                PlayClickSfx();
                _hostDraft = "127.0.0.1";
                _portDraft = "18765";
                ApplyBridgeSettingsAndRestart(allowFallback: true);
                RefreshDiscoveredWorlds(force: true);
                RefreshChrome();
                RebuildBodyPreserveScroll();
            }, width: 92f, height: 28f, interactable: notCompanionOff);

            if (bridge != null)
            {
                // The bridge captured at build time supplies the URL. The copy button exists only
                // when there is a bridge.
                AddButton(hostRow, Loc.T("复制地址", "Copy URL"), ColBtnSec, ColTextMain, () =>
                {
                    PlayClickSfx();
                    GUIUtility.systemCopyBuffer = bridge.WebSocketUrl;
                    _bridgeNotice = Loc.F("已复制: {0}", "Copied: {0}", bridge.WebSocketUrl);
                    RebuildBodyPreserveScroll();
                }, width: 84f, height: 28f);
            }
            AddFlexibleSpacer(hostRow);

            Transform tokRow = AddRow(cardBridge, 32f);
            AddText(tokRow, "Token", 14f, ColTextMain, prefWidth: 52f);
            // Width -1 makes the token field flexible, filling the space before the save button.
            AddInputField(tokRow, _tokenDraft, 64, -1f, s => _tokenDraft = s);
            // Saves host, port and token from the drafts, then restarts. A port outside 1024–65535
            // stops it before anything is written.
            AddButton(tokRow, Loc.T("保存并重启", "Save & Restart"), ColAccentGold, Hex("#1A1610"), () =>
            {
                PlayClickSfx();
                ApplyBridgeSettingsAndRestart(allowFallback: true);
                RefreshDiscoveredWorlds(force: true);
                RefreshChrome();
                RebuildBodyPreserveScroll();
            }, width: 118f, height: 30f, interactable: notCompanionOff);

            // The notice set by the last copy, connect or restart stays until one of them replaces
            // it.
            if (!string.IsNullOrEmpty(_bridgeNotice))
                AddText(cardBridge, _bridgeNotice, 12.5f, Hex("#C7D8CE"));
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // 原生组件级组合栈引擎 (All in Layout + Interactive)
        // ═══════════════════════════════════════════════════════════════════════════

        private Transform AddCard(Transform parent, string title, Action<Transform> headerRightBuilder = null)
        {
            GameObject go = new GameObject("Card");
            go.transform.SetParent(parent, false);
            Image bg = go.AddComponent<Image>();
            bg.sprite = _roundedSprite;
            bg.type = Image.Type.Sliced;
            bg.color = ColCardBg;

            Outline outline = go.AddComponent<Outline>();
            outline.effectColor = ColCardBorder;
            outline.effectDistance = new Vector2(1f, -1f);

            VerticalLayoutGroup vl = go.AddComponent<VerticalLayoutGroup>();
            vl.padding = new RectOffset(16, 16, 12, 12);
            vl.spacing = 8f;
            vl.childControlWidth = true;
            vl.childControlHeight = true;
            vl.childForceExpandWidth = true;
            vl.childForceExpandHeight = false;

            // With a header builder, the title and the builder's buttons share one row, with the
            // title flexing. With only a title, a plain label is added. With neither, the card has
            // no header.
            if (!string.IsNullOrEmpty(title) || headerRightBuilder != null)
            {
                if (headerRightBuilder != null)
                {
                    Transform hr = AddRow(go.transform, 26f);
                    AddText(hr, title ?? string.Empty, 15.5f, ColAccentGold, flexWidth: true);
                    headerRightBuilder(hr);
                }
                else
                {
                    AddText(go.transform, title, 15.5f, ColAccentGold);
                }
            }
            return go.transform;
        }

        private void AddBanner(Transform parent, int level, string title, string body)
        {
            // Levels map to colours: 0 is green (ok), 1 is amber (warning), and any other value is
            // red (error).
            Color bgCol = (level == 1) ? ColWarnBg : (level == 0) ? ColOkBg : ColErrBg;
            Color inkCol = (level == 1) ? ColAccentGold : (level == 0) ? Hex("#8FE0AE") : Hex("#F4978E");
            GameObject go = new GameObject("Banner");
            go.transform.SetParent(parent, false);
            Image bg = go.AddComponent<Image>();
            bg.sprite = _roundedSprite;
            bg.type = Image.Type.Sliced;
            bg.color = bgCol;

            VerticalLayoutGroup vl = go.AddComponent<VerticalLayoutGroup>();
            vl.padding = new RectOffset(12, 12, 8, 8);
            vl.spacing = 2f;
            vl.childControlWidth = true;
            vl.childControlHeight = true;
            vl.childForceExpandWidth = true;
            vl.childForceExpandHeight = false;

            AddText(go.transform, title, 14f, inkCol);
            // The body line is omitted when it is empty, so a banner can be just a title.
            if (!string.IsNullOrEmpty(body))
            {
                AddText(go.transform, body, 12.5f, ColTextMain);
            }
        }

        private Transform AddRow(Transform parent, float height = 30f)
        {
            GameObject go = new GameObject("Row");
            go.transform.SetParent(parent, false);
            LayoutElement le = go.AddComponent<LayoutElement>();
            // Rows have a fixed height set from the argument. The horizontal layout centres
            // children vertically without stretching them.
            le.minHeight = height;
            le.preferredHeight = height;
            le.flexibleHeight = 0f;

            HorizontalLayoutGroup hl = go.AddComponent<HorizontalLayoutGroup>();
            hl.spacing = 6f;
            hl.childAlignment = TextAnchor.MiddleLeft;
            hl.childControlWidth = true;
            hl.childControlHeight = true;
            hl.childForceExpandWidth = false;
            hl.childForceExpandHeight = false;
            return go.transform;
        }

        private TextMeshProUGUI AddText(Transform parent, string text, float fontSize, Color color, bool useTitleFont = false, float prefWidth = -1f, bool flexWidth = false)
        {
            GameObject go = new GameObject("Label");
            go.transform.SetParent(parent, false);
            TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();

            TMP_FontAsset f = useTitleFont ? _titleFont : _bodyFont;
            // The asset font is assigned only when one is available; otherwise TextMeshPro keeps
            // its default font.
            if (f != null) tmp.font = f;

            tmp.text = text ?? string.Empty;
            tmp.fontSize = fontSize;
            tmp.color = color;
            tmp.fontStyle = FontStyles.Normal;
            tmp.textWrappingMode = TextWrappingModes.Normal;
            tmp.richText = true;
            // Labels ignore raycasts, so clicks pass through to the button or the row underneath.
            tmp.raycastTarget = false;

            // A LayoutElement is added only when a width rule is asked for. A fixed prefWidth
            // takes precedence over flexWidth.
            if ((prefWidth > 0f) || flexWidth)
            {
                LayoutElement le = go.AddComponent<LayoutElement>();
                if (prefWidth > 0f)
                {
                    le.minWidth = prefWidth;
                    le.preferredWidth = prefWidth;
                    le.flexibleWidth = 0f;
                }
                else if (flexWidth)
                {
                    le.flexibleWidth = 1f;
                }
            }
            return tmp;
        }

        private Button AddButton(Transform parent, string label, Color bgColor, Color textColor, Action onClick, float width = -1f, float height = 28f, bool interactable = true)
        {
            GameObject go = new GameObject("Button");
            go.transform.SetParent(parent, false);

            LayoutElement le = go.AddComponent<LayoutElement>();
            le.minHeight = height;
            le.preferredHeight = height;
            le.flexibleHeight = 0f;
            le.flexibleWidth = 0f;
            // Without a width the button sizes to its label, plus 10 px padding on each side from
            // the layout below.
            if (width > 0f)
            {
                le.minWidth = width;
                le.preferredWidth = width;
            }

            Image img = go.AddComponent<Image>();
            img.sprite = _roundedSprite;
            img.type = Image.Type.Sliced;
            img.color = bgColor;

            Button btn = go.AddComponent<Button>();
            btn.targetGraphic = img;
            btn.interactable = interactable;
            var c = btn.colors;
            c.normalColor = Color.white;
            c.highlightedColor = new Color(1.12f, 1.12f, 1.12f, 1f);
            c.pressedColor = new Color(0.86f, 0.86f, 0.86f, 1f);
            // A disabled button is grey and half transparent, so interactable: false is clearly
            // visible.
            c.disabledColor = new Color(0.55f, 0.55f, 0.55f, 0.52f);
            c.fadeDuration = 0f;
            btn.colors = c;
            if (onClick != null) btn.onClick.AddListener(() => { onClick(); });

            HorizontalLayoutGroup hl = go.AddComponent<HorizontalLayoutGroup>();
            hl.padding = new RectOffset(10, 10, 2, 2);
            hl.childAlignment = TextAnchor.MiddleCenter;
            hl.childControlWidth = true;
            hl.childControlHeight = true;
            hl.childForceExpandWidth = false;
            hl.childForceExpandHeight = false;

            TextMeshProUGUI tmp = AddText(go.transform, label, 13.5f, textColor);
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            return btn;
        }

        private void AddChip(Transform parent, string label, bool active, Action onClick)
        {
            // A chip is a button whose colours show whether it is selected. It is not a toggle:
            // clicking a selected chip runs its handler again.
            AddButton(parent, label, active ? ColAccentGreen : ColChipOff, active ? Color.white : ColTextMuted, onClick, height: 28f);
        }

        private void AddKeybindRow(Transform parent, string label, string hint, string currentDisplay,
                                   bool isCapturing, string capturePrompt, Action onStartCapture,
                                   string secondaryLabel = null, bool secondaryInteractable = true, Action onSecondaryClick = null, bool isUnbound = false)
        {
            // Rows with a hint are 42 px tall, fitting the label and the hint stacked in a column.
            // Rows without are 32 px.
            Transform row = AddRow(parent, string.IsNullOrEmpty(hint) ? 32f : 42f);

            if (string.IsNullOrEmpty(hint))
            {
                AddText(row, label, 14.5f, ColTextMain, flexWidth: true);
            }
            else
            {
                GameObject txtCol = new GameObject("KeybindLbl");
                txtCol.transform.SetParent(row, false);
                txtCol.AddComponent<LayoutElement>().flexibleWidth = 1f;
                VerticalLayoutGroup vgv = txtCol.AddComponent<VerticalLayoutGroup>();
                vgv.spacing = 1f;
                vgv.childControlWidth = true;
                vgv.childControlHeight = true;
                vgv.childForceExpandWidth = true;
                vgv.childForceExpandHeight = false;

                AddText(txtCol.transform, label, 14.5f, ColTextMain, flexWidth: false);
                AddText(txtCol.transform, hint, 11.5f, ColTextMuted, flexWidth: false);
            }

            // Keybind Button Keycap Graphic
            GameObject capGo = new GameObject("KeycapButton");
            capGo.transform.SetParent(row, false);
            LayoutElement cle = capGo.AddComponent<LayoutElement>();
            cle.minWidth = 134f;
            cle.preferredWidth = 134f;
            cle.flexibleWidth = 0f;
            cle.minHeight = 30f;
            cle.preferredHeight = 30f;
            cle.flexibleHeight = 0f;

            Image capImg = capGo.AddComponent<Image>();
            capImg.sprite = _roundedSprite;
            capImg.type = Image.Type.Sliced;
            // While capturing, the keycap turns gold and shows the capture prompt in dark text. An
            // unbound key is shown in muted text.
            capImg.color = isCapturing ? ColAccentGold : ColKeycapBg;
            Outline capOutline = capGo.AddComponent<Outline>();
            capOutline.effectColor = isCapturing ? ColAccentGold : ColKeycapBorder;
            capOutline.effectDistance = new Vector2(1.2f, -1.2f);

            Button capBtn = capGo.AddComponent<Button>();
            capBtn.targetGraphic = capImg;
            var capColors = capBtn.colors;
            capColors.normalColor = Color.white;
            capColors.highlightedColor = new Color(1.16f, 1.16f, 1.16f, 1f);
            capColors.pressedColor = new Color(0.88f, 0.88f, 0.88f, 1f);
            capColors.fadeDuration = 0f;
            capBtn.colors = capColors;
            capBtn.onClick.AddListener(() => { PlayClickSfx(); onStartCapture?.Invoke(); });

            HorizontalLayoutGroup capHorz = capGo.AddComponent<HorizontalLayoutGroup>();
            capHorz.padding = new RectOffset(10, 10, 2, 2);
            capHorz.childAlignment = TextAnchor.MiddleCenter;
            capHorz.childControlWidth = true;
            capHorz.childControlHeight = true;
            capHorz.childForceExpandWidth = false;
            capHorz.childForceExpandHeight = false;

            string capText = isCapturing ? capturePrompt : currentDisplay;
            Color textColor = isCapturing ? Hex("#1A1610") : (isUnbound ? ColTextMuted : ColTextMain);
            TextMeshProUGUI capTmp = AddText(capGo.transform, capText, 13.5f, textColor);
            capTmp.alignment = TextAlignmentOptions.Center;
            capTmp.textWrappingMode = TextWrappingModes.NoWrap;

            // The secondary button is created only when a label is given.
            if (!string.IsNullOrEmpty(secondaryLabel))
            {
                AddButton(row, secondaryLabel, ColBtnSec, secondaryInteractable ? ColTextMain : ColTextMuted, () => { PlayClickSfx(); onSecondaryClick?.Invoke(); }, width: 58f, height: 28f, interactable: secondaryInteractable);
            }
        }

        private void AddToggleRow(Transform parent, string label, bool value, string hint, Action<bool> onChanged)
        {
            Transform row = AddRow(parent, string.IsNullOrEmpty(hint) ? 30f : 42f);

            if (string.IsNullOrEmpty(hint))
            {
                AddText(row, label, 14.5f, ColTextMain, flexWidth: true);
            }
            else
            {
                GameObject txtCol = new GameObject("ToggleLbl");
                txtCol.transform.SetParent(row, false);
                txtCol.AddComponent<LayoutElement>().flexibleWidth = 1f;
                VerticalLayoutGroup vgv = txtCol.AddComponent<VerticalLayoutGroup>();
                vgv.spacing = 1f;
                vgv.childControlWidth = true;
                vgv.childControlHeight = true;
                vgv.childForceExpandWidth = true;
                vgv.childForceExpandHeight = false;

                AddText(txtCol.transform, label, 14.5f, ColTextMain, flexWidth: false);
                AddText(txtCol.transform, hint, 12f, ColTextMuted, flexWidth: false);
            }

            // The handler receives the opposite of the value captured at build time. That stays
            // correct only because each caller rebuilds the body after a change, which captures
            // the new value.
            AddButton(row, value ? Loc.T("开启", "ON") : Loc.T("关闭", "OFF"), value ? ColAccentGreen : ColBtnSec, value ? Color.white : ColTextMuted, () => { PlayClickSfx(); onChanged?.Invoke(!value); }, width: 64f, height: 26f);
        }

        private void AddSliderRow(Transform parent, string label, float value, float min, float max,
                                  Func<float, string> formatFn, Action<float> onChanged, Action onReset = null)
        {
            Transform row = AddRow(parent, 28f);
            AddText(row, label, 14.5f, ColTextMain, flexWidth: true);

            GameObject sliderGo = new GameObject("Slider");
            sliderGo.transform.SetParent(row, false);
            LayoutElement sle = sliderGo.AddComponent<LayoutElement>();
            sle.minWidth = 185f;
            sle.preferredWidth = 185f;
            sle.flexibleWidth = 0f;
            sle.minHeight = 22f;
            sle.preferredHeight = 22f;
            sle.flexibleHeight = 0f;

            GameObject bg = new GameObject("Background");
            bg.transform.SetParent(sliderGo.transform, false);
            RectTransform rtbg = bg.AddComponent<RectTransform>();
            // The track covers the middle 28% of the slider height, from 0.36 to 0.64. The fill
            // uses the same band.
            rtbg.anchorMin = new Vector2(0f, 0.36f);
            rtbg.anchorMax = new Vector2(1f, 0.64f);
            rtbg.offsetMin = Vector2.zero;
            rtbg.offsetMax = Vector2.zero;
            Image bgImg = bg.AddComponent<Image>();
            bgImg.sprite = _roundedSprite;
            bgImg.type = Image.Type.Sliced;
            bgImg.color = new Color(0.08f, 0.10f, 0.13f, 1f);

            GameObject fillArea = new GameObject("FillArea");
            fillArea.transform.SetParent(sliderGo.transform, false);
            RectTransform rtfa = fillArea.AddComponent<RectTransform>();
            rtfa.anchorMin = new Vector2(0f, 0.36f);
            rtfa.anchorMax = new Vector2(1f, 0.64f);
            rtfa.offsetMin = Vector2.zero;
            rtfa.offsetMax = Vector2.zero;

            GameObject fill = new GameObject("Fill");
            fill.transform.SetParent(fillArea.transform, false);
            RectTransform rtfill = fill.AddComponent<RectTransform>();
            rtfill.anchorMin = Vector2.zero;
            rtfill.anchorMax = Vector2.one;
            rtfill.offsetMin = Vector2.zero;
            rtfill.offsetMax = Vector2.zero;
            Image fillImg = fill.AddComponent<Image>();
            fillImg.sprite = _roundedSprite;
            fillImg.type = Image.Type.Sliced;
            fillImg.color = ColAccentGreen;

            GameObject handleArea = new GameObject("HandleSlideArea");
            handleArea.transform.SetParent(sliderGo.transform, false);
            RectTransform rtha = handleArea.AddComponent<RectTransform>();
            rtha.anchorMin = Vector2.zero;
            rtha.anchorMax = Vector2.one;
            // The handle area is inset 8 px on each side so the 16 px handle stays inside the
            // track at both ends.
            rtha.offsetMin = new Vector2(8f, 0f);
            rtha.offsetMax = new Vector2(-8f, 0f);

            GameObject handle = new GameObject("Handle");
            handle.transform.SetParent(handleArea.transform, false);
            RectTransform rthan = handle.AddComponent<RectTransform>();
            rthan.sizeDelta = new Vector2(16f, 16f);
            Image han = handle.AddComponent<Image>();
            han.sprite = _roundedSprite;
            han.type = Image.Type.Sliced;
            han.color = ColAccentGold;

            TextMeshProUGUI valText = AddText(row, formatFn(value), 13.5f, ColTextMuted, prefWidth: 52f);
            valText.alignment = TextAlignmentOptions.Right;

            Slider slider = sliderGo.AddComponent<Slider>();
            slider.fillRect = rtfill;
            slider.handleRect = rthan;
            slider.targetGraphic = han;
            slider.minValue = min;
            slider.maxValue = max;
            // The initial value is set without a notification and clamped into range, so building
            // the row never writes to config.
            slider.SetValueWithoutNotify(Mathf.Clamp(value, min, max));
            slider.onValueChanged.AddListener(v =>
            {
                // Only the value label updates while dragging. The body is not rebuilt, so the
                // drag is not interrupted.
                valText.text = formatFn(v);
                onChanged?.Invoke(v);
            });

            if (onReset != null)
            {
                // The reset button appears only when a reset action is given. The action is
                // responsible for any rebuild.
                AddButton(row, Loc.T("重置", "Reset"), ColBtnSec, ColTextMain, () => { PlayClickSfx(); onReset(); }, width: 52f, height: 24f);
            }
        }

        private TMP_InputField AddInputField(Transform parent, string initialText, int charLimit, float width, Action<string> onChanged)
        {
            GameObject go = new GameObject("InputField");
            go.transform.SetParent(parent, false);

            LayoutElement le = go.AddComponent<LayoutElement>();
            le.minHeight = 28f;
            le.preferredHeight = 28f;
            le.flexibleHeight = 0f;
            // Same width rule as buttons: a positive width is fixed, and anything else makes the
            // field flexible.
            if (width > 0f)
            {
                le.minWidth = width;
                le.preferredWidth = width;
                le.flexibleWidth = 0f;
            }
            else
            {
                le.flexibleWidth = 1f;
            }

            Image bg = go.AddComponent<Image>();
            bg.sprite = _roundedSprite;
            bg.type = Image.Type.Sliced;
            bg.color = ColInputBg;
            Outline outline = go.AddComponent<Outline>();
            outline.effectColor = ColCardBorder;
            outline.effectDistance = new Vector2(1f, -1f);

            GameObject textArea = new GameObject("TextArea");
            textArea.transform.SetParent(go.transform, false);
            RectTransform taRt = textArea.AddComponent<RectTransform>();
            taRt.anchorMin = Vector2.zero;
            taRt.anchorMax = Vector2.one;
            taRt.offsetMin = new Vector2(8f, 2f);
            taRt.offsetMax = new Vector2(-8f, -2f);
            // RectMask2D clips text that is longer than the field.
            textArea.AddComponent<RectMask2D>();

            GameObject textGo = new GameObject("Text");
            textGo.transform.SetParent(textArea.transform, false);
            RectTransform tRt = textGo.AddComponent<RectTransform>();
            tRt.anchorMin = Vector2.zero;
            tRt.anchorMax = Vector2.one;
            tRt.offsetMin = Vector2.zero;
            tRt.offsetMax = Vector2.zero;
            TextMeshProUGUI tmp = textGo.AddComponent<TextMeshProUGUI>();
            if (_bodyFont != null) tmp.font = _bodyFont;
            tmp.fontSize = 14f;
            tmp.color = ColTextMain;
            tmp.alignment = TextAlignmentOptions.Left;

            TMP_InputField inputField = go.AddComponent<TMP_InputField>();
            inputField.textViewport = taRt;
            inputField.textComponent = tmp;
            inputField.fontAsset = _bodyFont;
            inputField.caretColor = ColAccentGold;
            inputField.selectionColor = new Color(0.93f, 0.73f, 0.28f, 0.35f);
            inputField.characterLimit = charLimit;
            inputField.text = initialText ?? string.Empty;

            inputField.onValueChanged.AddListener((s) => onChanged?.Invoke(s));

            // Registered here so Update can suppress hotkeys while this field has focus.
            _activeInputFields.Add(inputField);
            return inputField;
        }

        private void AddColorSwatch(Transform parent, Color swatchColor, bool selected, Action onClick)
        {
            GameObject go = new GameObject("Swatch");
            go.transform.SetParent(parent, false);
            LayoutElement le = go.AddComponent<LayoutElement>();
            le.minWidth = 26f;
            le.preferredWidth = 26f;
            le.flexibleWidth = 0f;
            le.minHeight = 26f;
            le.preferredHeight = 26f;
            le.flexibleHeight = 0f;

            Image img = go.AddComponent<Image>();
            img.sprite = _roundedSprite;
            img.type = Image.Type.Sliced;
            img.color = swatchColor;

            Outline outline = go.AddComponent<Outline>();
            // A selected swatch gets a thicker gold outline, 2 px instead of 1 px.
            outline.effectColor = selected ? ColAccentGold : new Color(0f, 0f, 0f, 0.65f);
            outline.effectDistance = selected ? new Vector2(2f, -2f) : new Vector2(1f, -1f);

            Button btn = go.AddComponent<Button>();
            btn.targetGraphic = img;
            var addedColors = btn.colors;
            addedColors.fadeDuration = 0f;
            btn.colors = addedColors;
            // Swatches use the default colour tint, with the fade set to instant.
            btn.onClick.AddListener(() => { onClick?.Invoke(); });
        }

        private void AddRule(Transform parent)
        {
            GameObject go = new GameObject("Rule");
            go.transform.SetParent(parent, false);
            LayoutElement le = go.AddComponent<LayoutElement>();
            le.minHeight = 1f;
            le.preferredHeight = 1f;
            le.flexibleHeight = 0f;

            Image img = go.AddComponent<Image>();
            img.color = ColRule;
            img.raycastTarget = false;
        }

        /// <summary>
        /// A flexible spacer pushes the items after it to the far end of the row.
        /// </summary>
        private static void AddFlexibleSpacer(Transform parent)
        {
            GameObject go = new GameObject("FlexSpacer");
            go.transform.SetParent(parent, false);
            LayoutElement le = go.AddComponent<LayoutElement>();
            le.flexibleWidth = 1f;
        }

        private void PlayClickSfx()
        {
            // Click sounds are optional: a missing companion or synth, or a thrown exception, just
            // means no sound.
            try { _companion?.SfxSynth?.PlayBubblePop(); } catch { }
        }

        private void EnsureRoundedSprite()
        {
            // The sprite is built only once.
            if (_roundedSprite != null) return;
            const int size = 24;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.ignoreMipmapLimit = true;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // dx and dy are distances past the 6 px inner square on each axis. For x from
                    // 6 to 17, dx is 0; for x = 0 or x = 23, dx is 6.
                    float dx = Mathf.Max(0, Mathf.Max(6 - x, x - (size - 7)));
                    float dy = Mathf.Max(0, Mathf.Max(6 - y, y - (size - 7)));
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // Edge alpha is 6 − dist + 0.5, clamped to 0–1. Pixel (0,0) has dist ≈ 8.49,
                    // giving 0; pixel (1,2) has dist ≈ 6.40, giving 0.1; pixel (6,6) gives 1.
                    float alpha = Mathf.Clamp01(6f - dist + 0.5f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            tex.Apply();
            // The 6 px border matches the corner radius, so slicing keeps the corners intact while
            // the middle stretches.
            _roundedSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(6f, 6f, 6f, 6f));
        }

        private static void EnsureEventSystem()
        {
            // A fallback EventSystem is created only when none exists, so the UI still receives
            // clicks.
            if (EventSystem.current != null) return;
            GameObject es = new GameObject("PeakCompanion_FallbackEventSystem");
            es.AddComponent<EventSystem>();
            es.AddComponent<StandaloneInputModule>();
        }

        // ═══ 业务逻辑逻辑闭环 ═══
        private void ApplyVisualMode(string mode)
        {
            PlayClickSfx();
            // The mode is written either way. An explicit reload happens only when the stored mode
            // already matched, so picking the current mode again reloads it.
            bool changed = !string.Equals(_config.VisualMode.Value, mode, StringComparison.OrdinalIgnoreCase);
            _config.VisualMode.Value = mode;
            if (!changed)
            {
                _companion?.ReloadVisualFromConfig();
            }
            SetImportFeedback(Loc.F("已切换为：{0}", "Mode: {0}", mode), false);
            RebuildBodyPreserveScroll();
        }

        private void ImportGlbAsset()
        {
            CompanionVisualManager vm = _companion?.VisualManager;
            if (vm == null) return;

            // 通过原生文件对话框选择 .glb
            string sourcePath = NativeFileDialog.PickGlbFile(vm.ModelsDir, null);
            // An empty path means the dialog was cancelled, and nothing changes.
            if (string.IsNullOrEmpty(sourcePath)) return;

            try
            {
                vm.EnsureDirectories();
                string name = Path.GetFileName(sourcePath);
                // If no file name can be taken from the path, a fixed default name is used.
                if (string.IsNullOrWhiteSpace(name)) name = "companion.glb";

                string dest = Path.Combine(vm.ModelsDir, name);
                // The file is copied, overwriting any existing file, unless it already is the
                // destination. The path comparison ignores case.
                if (!string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(sourcePath, dest, true);
                }

                bool nameChanged = !string.Equals(_config.GlbFileName.Value, name, StringComparison.OrdinalIgnoreCase);
                bool modeChanged = !string.Equals(_config.VisualMode.Value, "glb", StringComparison.OrdinalIgnoreCase);
                _config.GlbFileName.Value = name;
                _config.VisualMode.Value = "glb";
                // An explicit reload happens only when neither the file name nor the mode changed.
                if (!nameChanged && !modeChanged)
                {
                    _companion.ReloadVisualFromConfig();
                }

                // The feedback reports the visual manager's load error or summary as it stands
                // right after the config writes and any reload.
                if (!string.IsNullOrEmpty(vm.LastLoadError))
                {
                    SetImportFeedback(vm.LastLoadError, true);
                }
                else
                {
                    SetImportFeedback(Loc.F("已加载 3D 模型: {0}", "Loaded 3D: {0}", vm.LastLoadSummary), false);
                }
            }
            catch (Exception ex)
            {
                SetImportFeedback(ex.Message, true);
            }
        }

        private void ImportExpressionPng(string slotName)
        {
            CompanionVisualManager vm = _companion?.VisualManager;
            if (vm == null) return;

            // 通过原生文件对话框选择 .png
            string sourcePath = NativeFileDialog.PickPngFile(Loc.F("选择 {0} 表情立绘 (.png)", "Select {0} sprite (.png)", slotName), vm.AssetsDir);
            if (string.IsNullOrEmpty(sourcePath)) return;

            try
            {
                vm.EnsureDirectories();
                // The PNG is copied to "<slot>.png" in the assets directory. Importing also
                // switches the mode to billboard.
                string dest = Path.Combine(vm.AssetsDir, slotName + ".png");
                if (!string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(sourcePath, dest, true);
                }

                bool changed = !string.Equals(_config.VisualMode.Value, "billboard", StringComparison.OrdinalIgnoreCase);
                _config.VisualMode.Value = "billboard";
                if (!changed)
                {
                    _companion.ReloadVisualFromConfig();
                }
                SetImportFeedback(Loc.F("已导入 assets/{0}.png", "Imported assets/{0}.png", slotName), false);
            }
            catch (Exception ex)
            {
                SetImportFeedback(ex.Message, true);
            }
        }

        private void ConnectToDiscoveredWorld(DiscoveredLocalWorld world)
        {
            if (world == null) return;
            _hostDraft = string.IsNullOrWhiteSpace(world.Host) ? "127.0.0.1" : world.Host.Trim();
            // Points the drafts at the discovered world. The token draft is kept.
            _portDraft = world.Port.ToString();

            // Fallback is disabled so the bridge either listens on the world's own port or fails,
            // rather than moving to another port.
            ApplyBridgeSettingsAndRestart(allowFallback: false);

            RefreshDiscoveredWorlds(force: true);
            LocalBridgeServer bridge = _bridgeGetter != null ? _bridgeGetter() : null;
            // This notice replaces the restart notice only when the bridge ended up listening on
            // the world's port. Otherwise the failure notice from the restart stays.
            if (bridge != null && bridge.IsListening && bridge.Port == world.Port)
            {
                _bridgeNotice = world.Paused
                    ? Loc.F("已切换监听至「{0}」({1})，该实体当前在 World 端已手动断开，恢复后将自动连入。", "Switched to '{0}' ({1}). That World is currently paused; click Reconnect there to link.", world.CompanionName, bridge.WebSocketUrl)
                    : Loc.F("已切换监听至「{0}」({1})，等待自动握手连接...", "Switched listener to '{0}' ({1}), waiting for handshake...", world.CompanionName, bridge.WebSocketUrl);
            }
        }

        private void ApplyBridgeSettingsAndRestart(bool allowFallback = true)
        {
            string host = string.IsNullOrWhiteSpace(_hostDraft) ? "127.0.0.1" : _hostDraft.Trim();
            // A port that is not a number, or is outside 1024–65535, sets an error notice and
            // returns before touching config. For example, "80" and "abc" are both rejected.
            if (!int.TryParse((_portDraft ?? string.Empty).Trim(), out int port) || port < 1024 || port > 65535)
            {
                _bridgeNotice = Loc.T("[错误] 端口需在 1024 - 65535 之间。", "[Error] Port must be 1024 - 65535.");
                return;
            }

            string token = _tokenDraft ?? string.Empty;
            // Config is written before the restart, so the values persist even if the restart
            // fails.
            _config.BridgeHost.Value = host;
            _config.BridgePort.Value = port;
            _config.BridgeToken.Value = token;

            // With no restart callback, this counts as failed. The bridge is then read again to
            // check that it really is listening.
            bool ok = _restartBridgeFn != null && _restartBridgeFn(host, port, token, allowFallback);
            LocalBridgeServer bridge = _bridgeGetter != null ? _bridgeGetter() : null;
            if (ok && bridge != null && bridge.IsListening)
            {
                _bridgeNotice = bridge.PortAutoShifted
                    ? Loc.F("端口 {0} 已被占用，已自动顺延监听 {1}", "Port {0} was busy; auto-shifted to {1}", port, bridge.WebSocketUrl)
                    : Loc.F("已重启并监听 {0}", "Restarted on {0}", bridge.WebSocketUrl);
            }
            else
            {
                // Reports the bridge's startup error, or "Unknown" when there is no bridge or no
                // error.
                _bridgeNotice = Loc.F("重启失败: {0}", "Restart failed: {0}", bridge?.LastStartupError ?? "Unknown");
            }
        }

        private void SetImportFeedback(string msg, bool isError)
        {
            _importFeedback = msg;
            _importFeedbackIsError = isError;
        }

        private static List<Color> GetPeakScoutPalette()
        {
            List<Color> cols = new List<Color>();
            try
            {
                // The palette comes from the game's skin options when they are available. Blank
                // skins are skipped, alpha is forced to 1, and near-black colours (no channel
                // above 0.05) are dropped.
                if (Zorro.Core.Singleton<Customization>.Instance != null && Zorro.Core.Singleton<Customization>.Instance.skins != null)
                {
                    CustomizationOption[] skins = Zorro.Core.Singleton<Customization>.Instance.skins;
                    for (int i = 0; i < skins.Length; i++)
                    {
                        if (skins[i] == null || skins[i].isBlank) continue;
                        Color k = skins[i].color;
                        k.a = 1f;
                        if (k.maxColorComponent > 0.05f) cols.Add(k);
                    }
                }
            }
            catch { }

            if (cols.Count == 0) cols.AddRange(FallbackScoutColors);
            return cols;
        }

        /// <summary>
        /// Straight-line distance between two colours in RGB, ignoring alpha. For example, (1,0,0)
        /// and (0,1,0) are about 1.41 apart.
        /// </summary>
        private static float ColorDistance(Color a, Color b)
        {
            float dr = a.r - b.r;
            float dg = a.g - b.g;
            float db = a.b - b.b;
            return Mathf.Sqrt(dr * dr + dg * dg + db * db);
        }

        private static Color Hex(string hex)
        {
            // A string that cannot be parsed gives white.
            if (!ColorUtility.TryParseHtmlString(hex, out Color c)) return Color.white;
            return c;
        }

        private void OnDestroy()
        {
            // The static reference is cleared only if it still points at this instance, so
            // destroying an older instance leaves a newer one registered.
            if (_activeInstance == this) _activeInstance = null;
            _modalWindow?.SetModalOpen(false);
            if (_canvasGo != null)
            {
                UnityEngine.Object.Destroy(_canvasGo);
                _canvasGo = null;
            }
            // Sprite.Create does not own its texture, so the texture is destroyed separately after
            // the sprite.
            if (_roundedSprite != null)
            {
                Texture2D tex = _roundedSprite.texture;
                UnityEngine.Object.Destroy(_roundedSprite);
                if (tex != null) UnityEngine.Object.Destroy(tex);
                _roundedSprite = null;
            }
        }
    }
}

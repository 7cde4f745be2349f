/*
 * Drives a push-to-talk voice indicator made of Unity UI objects: a caption bubble, a pill holding
 * a keycap, an icon, a level meter, a status label and a timer, plus a hint line under them. Local
 * key cues (OnLocalPttCue) and remote speech-to-text feedback (ApplyRemoteFeedback) only change
 * the phase, the texts and the hold-until time through SetPhase. Tick runs each frame with the
 * voice capture source and turns that state into alpha, pop scale, slide offset, bar heights and
 * label text. The UI is built lazily under the game's HUD canvas, or under a private overlay
 * canvas until that HUD exists, and is then moved across. The procedural sprites are drawn once,
 * kept in an owned-asset list and freed only by Dispose.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using PeakCompanion.Audio;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakCompanion.UI
{
    /// <summary>
    /// 原生 Unity HUD 按键说话指示器。
    /// 仅在玩家按住按键说话期间或短暂反馈阶段显示。
    /// </summary>
    public sealed class NativeVoiceHudUI : IDisposable
    {
        /// <summary>
        /// Display state machine. Hidden means fully faded out or not shown. Listening stays fully
        /// opaque for as long as the key is held. Every other phase stays opaque until _holdUntil
        /// and then fades out over _fadeDuration.
        /// </summary>
        private enum HudPhase
        {
            Hidden,
            Listening,
            Transcribing,
            Sent,
            Empty,
            Cancel,
            Error,
        }

        /// <summary>
        /// Sets the length of the bar arrays below. BarShapeWeights and BarPhaseOffsets must hold
        /// at least this many entries, because the meter loops index them with the same counter.
        /// </summary>
        private const int MeterBarCount = 5;

        // 会话气质：深炭底 / 米白字 / 莱姆绿点亮 / 暖金
        private static readonly Color PillBgListening = new Color(0.13f, 0.11f, 0.09f, 0.84f);
        private static readonly Color PillBgCaption = new Color(0.12f, 0.10f, 0.08f, 0.80f);
        private static readonly Color KeycapBg = new Color(0.96f, 0.92f, 0.84f, 1f);
        private static readonly Color KeycapInk = new Color(0.14f, 0.11f, 0.09f, 1f);
        private static readonly Color TextCream = new Color(1.00f, 0.97f, 0.91f, 1f);
        private static readonly Color TextMuted = new Color(0.84f, 0.79f, 0.70f, 0.92f);
        private static readonly Color AccentLime = new Color(0.55f, 0.91f, 0.36f, 1f);
        private static readonly Color AccentGold = new Color(0.96f, 0.77f, 0.30f, 1f);
        private static readonly Color AccentMint = new Color(0.49f, 0.89f, 0.50f, 1f);
        private static readonly Color AccentAmber = new Color(0.95f, 0.70f, 0.29f, 1f);
        private static readonly Color AccentCoral = new Color(0.91f, 0.42f, 0.35f, 1f);
        private static readonly Color BarTrackColor = new Color(1f, 0.96f, 0.88f, 0.18f);

        /// <summary>
        /// Per-bar multipliers on the live voice level. The middle bar reacts most and the outer
        /// bars least, so a loud input forms a peaked shape instead of a flat wall.
        /// </summary>
        private static readonly float[] BarShapeWeights = { 0.56f, 0.86f, 1.00f, 0.84f, 0.54f };
        /// <summary>
        /// Per-bar phase offsets in radians for the Listening wobble sine, so neighbouring bars do
        /// not pulse in lockstep.
        /// </summary>
        private static readonly float[] BarPhaseOffsets = { 0f, 1.15f, 2.35f, 3.55f, 4.75f };

        private readonly ManualLogSource _log;
        /// <summary>
        /// Every Texture2D and Sprite created by the sprite builders goes here. Dispose destroys
        /// them; rebuilding the UI objects does not.
        /// </summary>
        private readonly List<UnityEngine.Object> _ownedAssets = new List<UnityEngine.Object>();

        /// <summary>
        /// Transform the root is currently parented to. A null value, together with a null _rootGo,
        /// tells Tick and EnsurePrewarmed that the UI still has to be built.
        /// </summary>
        private Transform _mountedParent;
        /// <summary>
        /// Non-null only while the HUD lives on the private overlay canvas. Tick uses it as the
        /// signal to try moving onto the game's HUD canvas.
        /// </summary>
        private GameObject _fallbackCanvasGo;
        private GameObject _rootGo;
        private RectTransform _rootRect;
        private CanvasGroup _rootGroup;

        private GameObject _captionGo;
        private RectTransform _captionRect;
        private CanvasGroup _captionGroup;
        private TextMeshProUGUI _captionTmp;

        private RectTransform _pillRect;
        private Image _pillBgImage;
        private GameObject _keycapGo;
        private TextMeshProUGUI _keycapTmp;
        private Image _iconImage;
        private RectTransform _iconRect;
        private GameObject _meterGo;
        private TextMeshProUGUI _statusTmp;
        private GameObject _timerGo;
        private TextMeshProUGUI _timerTmp;
        private TextMeshProUGUI _subHintTmp;
        private readonly RectTransform[] _barFillRects = new RectTransform[MeterBarCount];
        private readonly Image[] _barFillImages = new Image[MeterBarCount];

        private Sprite _pillSprite;
        private Sprite _captionSprite;
        private Sprite _keycapSprite;
        private Sprite _barSprite;
        private Sprite _micSprite;
        private Sprite _checkSprite;
        private Sprite _alertSprite;
        private Sprite _cancelSprite;

        /// <summary>
        /// Session id of the press in progress. Empty means no session is tracked, and then the
        /// session-mismatch guards let any cue or feedback through.
        /// </summary>
        private string _activeSessionId = string.Empty;
        private string _keyLabel = "Mouse5";
        /// <summary>
        /// Caption text, either a streaming partial transcript or the final one. An empty value
        /// hides the caption bubble.
        /// </summary>
        private string _partialOrFinalText = string.Empty;
        private string _detailText = string.Empty;

        private HudPhase _phase = HudPhase.Hidden;
        private int _historyCount;
        /// <summary>
        /// Unscaled time of the last SetPhase call. Listening uses it for its 0.25 s grace period
        /// and as a fallback hold timer.
        /// </summary>
        private float _phaseChangedAt;
        /// <summary>
        /// Unscaled time until which a non-Listening phase stays fully opaque. After that point
        /// Tick fades alpha linearly over _fadeDuration.
        /// </summary>
        private float _holdUntil;
        private float _fadeDuration = 0.35f;
        private float _currentAlpha;
        /// <summary>
        /// Progress of the pop-in animation, from 0 to 1. SetPhase resets it to 0 when called with
        /// pop: true, and Tick advances it at 7.2 per second, so a pop lasts about 0.14 s.
        /// </summary>
        private float _popAnimT = 1f;
        /// <summary>
        /// Smoothed microphone level for the current Listening session. It rises faster than it
        /// falls, which makes the meter and icon snappy but not jittery.
        /// </summary>
        private float _smoothedLevel;

        private readonly float[] _barSmoothed = new float[MeterBarCount];
        /// <summary>
        /// Last strings written to each TextMeshPro label. Text is only reassigned when it changes,
        /// so the text mesh is not rebuilt every frame. These caches must be cleared whenever new
        /// label objects are created.
        /// </summary>
        private string _lastStatusStr = string.Empty;
        private string _lastTimerStr = string.Empty;
        private string _lastSubHintStr = string.Empty;
        private string _lastCaptionStr = string.Empty;
        private string _lastKeycapStr = string.Empty;

        /// <summary>承担语音反馈（可见或正在淡出）时 true。</summary>
        public bool IsVisible => _phase != HudPhase.Hidden || _currentAlpha > 0.01f;

        public NativeVoiceHudUI(ManualLogSource log)
        {
            _log = log;
        }

        /// <summary>
        /// Idempotent. Building is skipped only when both the root object and its parent are alive,
        /// so a root whose parent was destroyed gets rebuilt from scratch.
        /// </summary>
        public void EnsurePrewarmed()
        {
            if (_rootGo != null && _mountedParent != null) return;
            TryBuildUi();
        }

        /// <summary>
        /// Entry point for local key events. The UI is built on demand first, and if building fails
        /// the cue is dropped. A non-empty key label on the cue replaces the one shown on the
        /// keycap for every later phase.
        /// </summary>
        public void OnLocalPttCue(PttLocalCue cue)
        {
            EnsurePrewarmed();
            if (_rootGo == null) return;
            float now = Time.unscaledTime;
            if (!string.IsNullOrEmpty(cue.KeyLabel)) _keyLabel = cue.KeyLabel;
            switch (cue.Kind)
            {
                // A new press clears all text and counters from the previous session. The 999 s
                // hold has no effect while Listening, because Tick keeps Listening fully opaque
                // and ends it only when the key is released.
                case PttLocalCueKind.Start:
                    _activeSessionId = cue.SessionId;
                    _partialOrFinalText = string.Empty;
                    _detailText = string.Empty;
                    _historyCount = 0;
                    _smoothedLevel = 0f;
                    SetPhase(HudPhase.Listening, now, 999f, pop: true);
                    break;
                case PttLocalCueKind.EndDispatched:
                    // A release cue that names a different session than the one being tracked is
                    // ignored, so it cannot end the current press. The check applies only when
                    // both ids are non-empty.
                    if (!string.IsNullOrEmpty(_activeSessionId)
                        && !string.IsNullOrEmpty(cue.SessionId)
                        && _activeSessionId != cue.SessionId)
                    {
                        break;
                    }
                    // When the session is supported, the HUD waits in Transcribing for remote
                    // feedback, with an 8 s hold before fading if none arrives. Otherwise the HUD
                    // goes straight to a local Sent confirmation.
                    if (cue.WorldSupportsSession)
                    {
                        SetPhase(HudPhase.Transcribing, now, 8.0f, pop: false);
                    }
                    else
                    {
                        _detailText = Loc.F("已发送语音给 {0}", "Voice sent to {0}", Loc.Name);
                        SetPhase(HudPhase.Sent, now, 1.85f, pop: true);
                    }
                    break;
                // A quick tap has no session-id check. It uses a shorter 4 s transcribing hold
                // because the tap only asks the other side to push audio it has already buffered.
                case PttLocalCueKind.EndQuickTap:
                    if (cue.WorldSupportsSession)
                    {
                        SetPhase(HudPhase.Transcribing, now, 4.0f, pop: false);
                    }
                    else
                    {
                        _detailText = Loc.T("已请求推送近期语音缓存", "Requested buffered voice push");
                        SetPhase(HudPhase.Sent, now, 1.55f, pop: true);
                    }
                    break;
                case PttLocalCueKind.EndEmpty:
                    if (cue.WorldSupportsSession)
                    {
                        _detailText = Loc.T("未检测到有效语音", "No speech detected");
                        SetPhase(HudPhase.Empty, now, 1.55f, pop: false);
                    }
                    else
                    {
                        _detailText = Loc.T("未检测到有效语音", "No speech detected");
                        SetPhase(HudPhase.Empty, now, 1.55f, pop: false);
                    }
                    break;
                // Cancel, BridgeOffline and NoMicrophone all forget the active session. Any late
                // remote feedback for that session is therefore no longer blocked by the Listening
                // guard, and it no longer clears the session when it arrives.
                case PttLocalCueKind.Cancel:
                    _activeSessionId = string.Empty;
                    _partialOrFinalText = string.Empty;
                    _detailText = Loc.T("已取消本次通话", "Cancelled");
                    SetPhase(HudPhase.Cancel, now, 0.85f, pop: false);
                    break;
                case PttLocalCueKind.BridgeOffline:
                    _activeSessionId = string.Empty;
                    _partialOrFinalText = string.Empty;
                    _detailText = Loc.T("桥接未连接（无法按键通话）", "Bridge disconnected");
                    SetPhase(HudPhase.Error, now, 1.9f, pop: true);
                    break;
                case PttLocalCueKind.NoMicrophone:
                    _activeSessionId = string.Empty;
                    _partialOrFinalText = string.Empty;
                    _detailText = Loc.T("未检测到可用麦克风", "No microphone found");
                    SetPhase(HudPhase.Error, now, 2.2f, pop: true);
                    break;
            }
        }

        /// <summary>
        /// Applies a phase reported by the speech-to-text side. Phase names are matched after
        /// trimming and lowercasing, and unknown names change nothing. Text and detail are
        /// shortened and translated before any branch reads them. Text is capped at 42 characters
        /// and detail at 44.
        /// </summary>
        public void ApplyRemoteFeedback(string sessionId, string phase, string text, string detail, int historyCount,
            string code = null, float? audioDurationSec = null)
        {
            EnsurePrewarmed();
            if (_rootGo == null) return;
            string p = (phase ?? string.Empty).Trim().ToLowerInvariant();
            // While the user is speaking in one session, feedback tagged with another session is
            // discarded. Once the HUD has left Listening, feedback from any session is applied.
            if (!string.IsNullOrEmpty(_activeSessionId)
                && !string.IsNullOrEmpty(sessionId)
                && _activeSessionId != sessionId
                && _phase == HudPhase.Listening)
            {
                // 另一次 STT，不要用滞后反馈覆盖当前说话
                return;
            }
            float now = Time.unscaledTime;
            string cleanedText = LocalizeRemoteText(SanitizePreview(text), code, audioDurationSec);
            string cleanedDetail = LocalizeRemoteDetail(SanitizePreview(detail, 44), p, historyCount, code, audioDurationSec);

            switch (p)
            {
                // Streaming updates only replace the caption and never change phase. An empty
                // partial keeps the previous caption, so the text does not blink out between
                // updates.
                case "listening":
                case "partial":
                    if (!string.IsNullOrEmpty(cleanedText))
                        _partialOrFinalText = cleanedText;
                    break;
                case "transcribing":
                    if (!string.IsNullOrEmpty(cleanedText))
                        _partialOrFinalText = cleanedText;
                    // A transcribing report that arrives while the key is still held does not pull
                    // the HUD out of Listening. Otherwise it sets or extends an 8.5 s wait.
                    if (_phase != HudPhase.Listening)
                        SetPhase(HudPhase.Transcribing, now, 8.5f, pop: false);
                    break;
                case "sent":
                case "recognized":
                    if (!string.IsNullOrEmpty(cleanedText))
                        _partialOrFinalText = cleanedText;
                    _detailText = cleanedDetail;
                    _historyCount = Math.Max(0, historyCount);
                    if (_activeSessionId == sessionId)
                        _activeSessionId = string.Empty;
                    // Hold time grows with the caption length so longer transcripts stay readable.
                    // With no text the hold is 1.85 s. For 10 characters the formula gives 2.0 +
                    // 0.45 = 2.45 s. For 40 characters it gives 3.8 s, which the clamp cuts to 3.6
                    // s.
                    var holdSent = string.IsNullOrEmpty(_partialOrFinalText)
                        ? 1.85f
                        : Mathf.Clamp(2.0f + _partialOrFinalText.Length * 0.045f, 2.2f, 3.6f);
                    SetPhase(HudPhase.Sent, now, holdSent, pop: true);
                    break;
                case "empty":
                    if (_activeSessionId == sessionId)
                        _activeSessionId = string.Empty;
                    _partialOrFinalText = string.Empty;
                    _detailText = string.IsNullOrEmpty(cleanedDetail) ? Loc.T("未识别到有效语音", "No speech recognized") : cleanedDetail;
                    SetPhase(HudPhase.Empty, now, 1.75f, pop: false);
                    break;
                case "error":
                    if (_activeSessionId == sessionId)
                        _activeSessionId = string.Empty;
                    _partialOrFinalText = string.Empty;
                    _detailText = string.IsNullOrEmpty(cleanedDetail) ? Loc.T("语音识别失败", "STT failed") : cleanedDetail;
                    SetPhase(HudPhase.Error, now, 2.6f, pop: true);
                    break;
            }
        }

        /// <summary>
        /// Checks only the basic CJK Unified Ideographs block, U+4E00 to U+9FFF. That is enough to
        /// tell Chinese server text from Latin text in the English fallbacks.
        /// </summary>
        private static bool ContainsCjk(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c >= '\u4e00' && c <= '\u9fff')
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Translates the caption text for the current UI language. The audio_sent code always wins
        /// over the raw text. For example, a duration of 3.26 s gives "Audio sent (3.3s)".
        /// Durations of 0.01 s or less drop the seconds.
        /// </summary>
        private static string LocalizeRemoteText(string raw, string code, float? audioDurationSec)
        {
            string lc = (code ?? string.Empty).Trim().ToLowerInvariant();
            if (lc == "audio_sent")
            {
                if (audioDurationSec.HasValue && audioDurationSec.Value > 0.01f)
                    return Loc.F("已发送录音 ({0:0.0}s)", "Audio sent ({0:0.0}s)", audioDurationSec.Value);
                return Loc.T("已发送录音", "Audio sent");
            }

            // In Chinese mode, and for empty input, the server text is shown as it came.
            if (string.IsNullOrEmpty(raw) || Loc.IsChinese)
                return raw;

            // Converts the Chinese audio-sent prefix to English. The first bracketed part is
            // copied as it is, so "(2.5s)" survives. If there is no valid ( ) pair, the text
            // becomes plain "Audio sent".
            if (raw.StartsWith("已发送录音", StringComparison.Ordinal))
            {
                int open = raw.IndexOf('(');
                int close = raw.IndexOf(')');
                if (open >= 0 && close > open)
                    return "Audio sent " + raw.Substring(open, close - open + 1);
                return "Audio sent";
            }

            return raw;
        }

        /// <summary>
        /// Maps known codes to fixed localized strings first. Without a known code, the raw detail
        /// is kept in Chinese mode. In English mode, Chinese keywords are matched against it
        /// instead. Because the raw detail was already cut to 44 characters, a keyword past that
        /// point is not seen.
        /// </summary>
        private static string LocalizeRemoteDetail(string raw, string phase, int historyCount, string code, float? audioDurationSec)
        {
            string lc = (code ?? string.Empty).Trim().ToLowerInvariant();
            switch (lc)
            {
                case "stt_not_configured":
                    return Loc.T("未配置 STT 转写服务", "STT service not configured");
                case "no_buffered_voice":
                    return Loc.T("近期暂无缓存语音", "No recent buffered voice");
                case "no_speech":
                    return Loc.T("未识别到有效语音", "No speech recognized");
                case "history_pushed":
                    return historyCount > 0
                        ? Loc.F("已推送 {0} 条近期语音历史", "Sent {0} buffered voice lines", historyCount)
                        : Loc.T("已推送近期语音历史", "Sent buffered voice history");
                case "audio_sent":
                    return audioDurationSec.HasValue && audioDurationSec.Value > 0.01f
                        ? Loc.F("已发送录音 ({0:0.0}s)", "Audio sent ({0:0.0}s)", audioDurationSec.Value)
                        : Loc.T("已发送录音", "Audio sent");
            }

            if (string.IsNullOrEmpty(raw) || Loc.IsChinese)
                return raw;

            // Fallback for Chinese detail text
            if (raw.Contains("近期暂无缓存语音")) return "No recent buffered voice";
            // The specific STT-not-configured check must stay ahead of the generic "未配置" match
            // below, or it would fall through to "Voice service not configured".
            if (raw.Contains("未配置") && raw.IndexOf("STT", StringComparison.OrdinalIgnoreCase) >= 0)
                return "STT service not configured";
            if (raw.Contains("未识别到有效语音")) return "No speech recognized";
            if (raw.Contains("已推送") && raw.Contains("语音历史"))
                return historyCount > 0
                    ? $"Sent {historyCount} buffered voice lines"
                    : "Sent buffered voice history";
            if (raw.Contains("模型") || (raw.Contains("本地") && raw.Contains("就绪")))
                return "Local ASR model not ready";
            if (raw.Contains("超时")) return "Voice recognition timed out";
            if (raw.Contains("未配置")) return "Voice service not configured";

            // Any Chinese text still unmatched is not shown to English users. A generic message
            // picked from the phase replaces it. Latin text passes through unchanged.
            if (ContainsCjk(raw))
            {
                if (phase == "empty") return "No speech recognized";
                if (phase == "sent" || phase == "recognized") return "Voice sent";
                return "Voice recognition failed";
            }

            return raw;
        }

        /// <summary>
        /// Skips the fade. Alpha is zeroed and the root deactivated in the same call, and the
        /// session and texts are cleared so the next Start cue begins clean.
        /// </summary>
        public void HideImmediately()
        {
            _phase = HudPhase.Hidden;
            _activeSessionId = string.Empty;
            _partialOrFinalText = string.Empty;
            _detailText = string.Empty;
            _currentAlpha = 0f;
            if (_rootGroup != null) _rootGroup.alpha = 0f;
            if (_rootGo != null && _rootGo.activeSelf)
                _rootGo.SetActive(false);
        }

        /// <summary>
        /// Per-frame driver. It first makes sure the UI exists and sits on the best parent
        /// available. It then ends a stale Listening phase, computes the target alpha and eases
        /// toward it, and finally hands off to UpdateVisualsForCurrentPhase only while something is
        /// visible.
        /// </summary>
        public void Tick(GameVoiceCapture voiceCapture)
        {
            if (_rootGo == null || _mountedParent == null)
            {
                // The UI is not built until GUIManager.instance exists, so Tick does not create
                // the fallback canvas every frame before the game HUD loads. EnsurePrewarmed can
                // still build onto the fallback canvas earlier.
                if (GUIManager.instance != null) TryBuildUi();
                if (_rootGo == null) return;
            }
            else if (_fallbackCanvasGo != null
                     && GUIManager.instance != null
                     && GUIManager.instance.hudCanvas != null)
            {
                ReattachToNativeHud();
            }

            float now = Time.unscaledTime;
            // Unscaled time keeps the HUD animating while the game is paused or time-scaled. The
            // delta is clamped to the range 0.001 to 0.05 s, so a frame hitch advances the
            // animations by at most 50 ms.
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.001f, 0.05f);

            if (_phase == HudPhase.Listening)
            {
                bool stillHolding = voiceCapture != null && voiceCapture.IsPushToWakeHeld;
                // Hides the Listening phase once the key reads as not held. The 0.25 s grace keeps
                // a freshly started phase from being hidden before the capture source reports the
                // key as down. A null capture source counts as not held.
                if (!stillHolding && now - _phaseChangedAt > 0.25f)
                {
                    SetPhase(HudPhase.Hidden, now, 0f, pop: false);
                }
            }

            float targetAlpha;
            if (_phase == HudPhase.Hidden) targetAlpha = 0f;
            else if (_phase == HudPhase.Listening) targetAlpha = 1f;
            else if (now <= _holdUntil) targetAlpha = 1f;
            else
            {
                // Linear fade after the hold. For example, with _fadeDuration 0.36 and 0.18 s past
                // the hold, targetAlpha is 0.5. The divisor is kept at 0.15 or more.
                float pastHold = now - _holdUntil;
                targetAlpha = Mathf.Clamp01(1f - (pastHold / Mathf.Max(0.15f, _fadeDuration)));
                // When the fade completes, the phase switches back to Hidden and the texts are
                // cleared. The next feedback therefore cannot show a stale caption.
                if (targetAlpha <= 0.004f)
                {
                    _phase = HudPhase.Hidden;
                    _partialOrFinalText = string.Empty;
                    _detailText = string.Empty;
                    targetAlpha = 0f;
                }
            }

            // Alpha moves linearly at 14 per second going up and 10 per second going down. A full
            // fade-in takes about 0.07 s, on top of the fade target computed above.
            float lerpSpeed = targetAlpha > _currentAlpha ? 14f : 10f;
            _currentAlpha = Mathf.MoveTowards(_currentAlpha, targetAlpha, dt * lerpSpeed);
            // The root stays active while alpha is above the threshold even after the phase is
            // Hidden, so the fade-out is still drawn.
            bool shouldShow = _currentAlpha > 0.004f || _phase != HudPhase.Hidden;
            if (_rootGo.activeSelf != shouldShow) _rootGo.SetActive(shouldShow);
            if (!shouldShow) return;

            _rootGroup.alpha = _currentAlpha;

            if (_popAnimT < 1f)
                _popAnimT = Mathf.Min(1f, _popAnimT + dt * 7.2f);
            float scale = EvaluateSpringScale(_popAnimT);
            // Sinks the panel by up to 10 units as it fades. At alpha 0.5 it sits 5 units below
            // its anchor.
            float slideY = (1f - _currentAlpha) * -10f;
            _rootRect.anchoredPosition = new Vector2(0f, slideY);
            _rootRect.localScale = Vector3.one * scale;

            UpdateVisualsForCurrentPhase(voiceCapture, now, dt);
        }

        /// <summary>
        /// Builds every frame's look from _phase alone. Each branch chooses the accent colour,
        /// icon, bar targets, status text and the optional timer and hint. The shared code below
        /// then writes those values into the labels, guarded by the change caches.
        /// </summary>
        private void UpdateVisualsForCurrentPhase(GameVoiceCapture voiceCapture, float now, float dt)
        {
            // Live level is read only while Listening. In every other phase it is 0, so the
            // smoothed level decays and does not stay high after release.
            float liveLevel = voiceCapture != null && _phase == HudPhase.Listening
                ? voiceCapture.CurrentPttLevel
                : 0f;
            float rise = liveLevel > _smoothedLevel ? 22f : 11f;
            _smoothedLevel = Mathf.Lerp(_smoothedLevel, liveLevel, Mathf.Clamp01(dt * rise));

            // The keycap is shown while Listening and in Error, so errors such as a missing
            // microphone or bridge still show which key was involved.
            bool showKeycap = _phase == HudPhase.Listening || _phase == HudPhase.Error;
            if (_keycapGo != null && _keycapGo.activeSelf != showKeycap) _keycapGo.SetActive(showKeycap);
            if (showKeycap && _keycapTmp != null)
            {
                string kc = FormatShortKeycap(_keyLabel);
                if (kc != _lastKeycapStr)
                {
                    _lastKeycapStr = kc;
                    _keycapTmp.text = kc;
                }
            }

            bool showMeter = _phase == HudPhase.Listening || _phase == HudPhase.Transcribing;
            if (_meterGo != null && _meterGo.activeSelf != showMeter) _meterGo.SetActive(showMeter);

            string timerTextToSet = string.Empty;
            string subHintToSet = string.Empty;
            Color textAccent = AccentGold;
            bool captionVisible = false;
            string statusText;

            switch (_phase)
            {
                case HudPhase.Listening:
                {
                    // Hold time comes from the capture source when one is given. Otherwise it is
                    // measured from when the phase was entered.
                    float holdSec = voiceCapture != null
                        ? voiceCapture.PttHoldDurationSec
                        : Mathf.Max(0f, now - _phaseChangedAt);
                    // Shows the no-microphone warning when no audio has been heard during 1.35 s
                    // of holding. The accent changes to amber. Otherwise the accent blends from
                    // gold toward lime as the level rises and reaches full lime at a smoothed
                    // level of about 0.69.
                    bool noMicHint = !(voiceCapture != null && voiceCapture.HasHeardPttAudio)
                        && holdSec >= 1.35f;

                    textAccent = noMicHint
                        ? AccentAmber
                        : Color.Lerp(AccentGold, AccentLime, Mathf.Clamp01(_smoothedLevel * 1.45f));
                    SetIconSprite(_micSprite, textAccent);
                    if (_iconRect != null)
                    {
                        float iconScale = 1f + _smoothedLevel * 0.14f + Mathf.Sin(now * 5.2f) * 0.02f;
                        _iconRect.localScale = Vector3.one * iconScale;
                    }
                    for (int i = 0; i < MeterBarCount; i++)
                    {
                        // Bar target = a 0.14 idle height + a slow ±0.06 wave + level × shape
                        // weight × a fast 0.44 to 1.0 wobble × 1.15. At level 0 the bars idle
                        // between 0.08 and 0.20. At level 1 the middle bar can reach the clamp at
                        // 1.
                        float phaseScalar = 0.72f + 0.28f * Mathf.Sin(now * 10.5f + BarPhaseOffsets[i]);
                        float target = Mathf.Clamp01(0.14f + 0.06f * Mathf.Sin(now * 3.8f + i * 0.9f)
                                      + (_smoothedLevel * BarShapeWeights[i] * phaseScalar * 1.15f));
                        _barSmoothed[i] = Mathf.Lerp(_barSmoothed[i], target, Mathf.Clamp01(dt * 20f));
                        ApplyBarVisual(i, _barSmoothed[i], textAccent);
                    }
                    // Truncates the time to tenths without rounding. A hold of 1.37 s gives ds =
                    // 13 and the label "1.3s".
                    int ds = Mathf.FloorToInt(holdSec * 10f);
                    timerTextToSet = $"{ds / 10}.{ds % 10}s";
                    statusText = Loc.F("聆听中 · {0}", "Listening - {0}", Loc.Name);
                    // The release/cancel hint appears only after 0.3 s, so a quick tap never
                    // flashes it. The microphone warning takes priority over it.
                    if (noMicHint)
                        subHintToSet = Loc.T("未检测到声音 · 请检查麦克风", "No audio detected - check mic");
                    else if (holdSec >= 0.3f)
                        subHintToSet = Loc.T("松开发送 · Esc 取消", "Release to send - Esc cancel");
                    break;
                }
                case HudPhase.Transcribing:
                    textAccent = AccentGold;
                    SetIconSprite(_micSprite, textAccent);
                    if (_iconRect != null) _iconRect.localScale = Vector3.one;
                    for (int i = 0; i < MeterBarCount; i++)
                    {
                        // A travelling wave across the bars while waiting. It does not depend on
                        // input, and each bar's height runs from 0.18 to 0.74.
                        float wave = (Mathf.Sin(now * 7.5f - i * 0.78f) + 1f) * 0.5f;
                        float target = 0.18f + wave * 0.56f;
                        _barSmoothed[i] = Mathf.Lerp(_barSmoothed[i], target, Mathf.Clamp01(dt * 14f));
                        ApplyBarVisual(i, _barSmoothed[i], AccentGold);
                    }
                    // Cycles the dot count about 3.2 times a second. The integer time modulo 3
                    // gives 0, 1 or 2, and adding 1 maps 1 to ".", 2 to ".." and 3 to "..."
                    // through the default arm.
                    string dotSuffix = (((int)(now * 3.2f) % 3) + 1) switch { 2 => "..", 1 => ".", _ => "..." };
                    statusText = Loc.F("识别中{0}", "Recognizing{0}", dotSuffix);
                    break;
                case HudPhase.Sent:
                    textAccent = AccentMint;
                    SetIconSprite(_checkSprite, textAccent);
                    if (_iconRect != null) _iconRect.localScale = Vector3.one;
                    // The status prefers the history count. Next comes a detail message when no
                    // transcript caption is shown. Otherwise it falls back to the generic sent
                    // line.
                    if (_historyCount > 0)
                        statusText = Loc.F("已传给 {0} · 附 {1} 条历史", "Sent to {0} (+{1} history)", Loc.Name, _historyCount);
                    else if (!string.IsNullOrEmpty(_detailText) && string.IsNullOrEmpty(_partialOrFinalText))
                        statusText = _detailText;
                    else
                        statusText = Loc.F("已传给 {0}", "Sent to {0}", Loc.Name);
                    break;
                case HudPhase.Cancel:
                    textAccent = TextMuted;
                    SetIconSprite(_cancelSprite, textAccent);
                    if (_iconRect != null) _iconRect.localScale = Vector3.one;
                    statusText = string.IsNullOrEmpty(_detailText) ? Loc.T("已取消", "Cancelled") : _detailText;
                    break;
                case HudPhase.Empty:
                    textAccent = AccentAmber;
                    SetIconSprite(_alertSprite, textAccent);
                    if (_iconRect != null) _iconRect.localScale = Vector3.one;
                    statusText = string.IsNullOrEmpty(_detailText) ? Loc.T("未识别到有效语音", "No speech recognized") : _detailText;
                    break;
                // Covers Error. Hidden also lands here, but by the time this method runs in Hidden
                // the panel is only finishing its fade-out.
                default:
                    textAccent = AccentCoral;
                    SetIconSprite(_alertSprite, textAccent);
                    if (_iconRect != null) _iconRect.localScale = Vector3.one;
                    statusText = string.IsNullOrEmpty(_detailText) ? Loc.T("语音识别失败", "Voice error") : _detailText;
                    break;
            }

            if (_statusTmp != null && statusText != _lastStatusStr)
            {
                _lastStatusStr = statusText;
                _statusTmp.text = statusText;
            }

            if (_timerGo != null && _timerTmp != null)
            {
                bool showTimer = !string.IsNullOrEmpty(timerTextToSet);
                if (_timerGo.activeSelf != showTimer) _timerGo.SetActive(showTimer);
                if (showTimer && timerTextToSet != _lastTimerStr)
                {
                    _lastTimerStr = timerTextToSet;
                    _timerTmp.text = timerTextToSet;
                }
            }

            if (_subHintTmp != null)
            {
                bool showSub = !string.IsNullOrEmpty(subHintToSet);
                if (_subHintTmp.gameObject.activeSelf != showSub) _subHintTmp.gameObject.SetActive(showSub);
                if (showSub && subHintToSet != _lastSubHintStr)
                {
                    _lastSubHintStr = subHintToSet;
                    _subHintTmp.text = subHintToSet;
                    // The hint colour is picked by matching the warning wording in both languages.
                    // Changing the no-audio strings means updating this check as well.
                    _subHintTmp.color = subHintToSet.Contains("未检测到") || subHintToSet.Contains("No audio")
                        ? AccentAmber
                        : TextMuted;
                }
            }

            // The caption is shown only when there is text and the phase is Listening,
            // Transcribing or Sent. Empty, Cancel and Error clear the text anyway.
            captionVisible = !string.IsNullOrEmpty(_partialOrFinalText)
                && (_phase == HudPhase.Listening || _phase == HudPhase.Transcribing || _phase == HudPhase.Sent);
            if (_captionGo != null)
            {
                bool captionWasHidden = false;
                if (_captionGo.activeSelf != captionVisible)
                {
                    _captionGo.SetActive(captionVisible);
                    // True only on the frame the caption is switched on. That frame needs a forced
                    // rebuild like a text change does.
                    captionWasHidden = captionVisible;
                }
                if (captionVisible && _captionTmp != null)
                {
                    // A finished transcript gets closed quotes. A partial one gets a trailing
                    // ellipsis inside the quotes, which marks it as still in progress.
                    string capText = _phase == HudPhase.Sent
                        ? (Loc.IsChinese ? "「" + _partialOrFinalText + "」" : "\"" + _partialOrFinalText + "\"")
                        : (Loc.IsChinese ? "“" + _partialOrFinalText + "…”" : "\"" + _partialOrFinalText + "...\"");
                    bool cChanged = capText != _lastCaptionStr;
                    if (cChanged)
                    {
                        _lastCaptionStr = capText;
                        _captionTmp.text = capText;
                    }
                    _captionTmp.color = _phase == HudPhase.Sent ? TextCream : new Color(0.97f, 0.94f, 0.85f, 0.94f);
                    // Forces the TMP mesh and then the layout to update in the same frame. Without
                    // this, the ContentSizeFitter would size the bubble to the old text for one
                    // frame.
                    if (captionWasHidden || cChanged)
                    {
                        _captionTmp.ForceMeshUpdate(true, true);
                        if (_captionRect != null) LayoutRebuilder.ForceRebuildLayoutImmediate(_captionRect);
                    }
                    if (_captionGroup != null)
                    {
                        _captionGroup.alpha = Mathf.MoveTowards(_captionGroup.alpha, 1f, dt * 10f);
                    }
                }
                else if (_captionGroup != null)
                {
                    _captionGroup.alpha = 0f;
                }
            }
        }

        /// <summary>
        /// Sets a bar's fill height to between 5 and 22 units. A value of 0.5 gives 13.5. The fill
        /// is anchored at its centre, so it grows up and down from the middle of the track. Changes
        /// under 0.15 units are skipped to avoid layout churn.
        /// </summary>
        private void ApplyBarVisual(int idx, float normalized01, Color color)
        {
            RectTransform fill = _barFillRects[idx];
            Image img = _barFillImages[idx];
            if (fill == null || img == null) return;

            float fullHeight = 22f;
            float target = Mathf.Lerp(5f, fullHeight, Mathf.Clamp01(normalized01));
            Vector2 size = fill.sizeDelta;
            if (Mathf.Abs(size.y - target) > 0.15f)
                fill.sizeDelta = new Vector2(size.x, target);
            img.color = color;
        }

        private void SetIconSprite(Sprite sp, Color tint)
        {
            if (_iconImage == null) return;
            if (_iconImage.sprite != sp) _iconImage.sprite = sp;
            _iconImage.color = tint;
        }

        /// <summary>
        /// Single place where a phase starts. It records when the phase began and when it stops
        /// being held, and it picks a quicker 0.22 s fade for Cancel (0.36 s otherwise). It also
        /// restarts the pop when asked and reactivates the root at once, so the first frame is not
        /// lost.
        /// </summary>
        private void SetPhase(HudPhase next, float now, float holdSec, bool pop)
        {
            _phase = next;
            _phaseChangedAt = now;
            _holdUntil = now + holdSec;
            _fadeDuration = next == HudPhase.Cancel ? 0.22f : 0.36f;
            if (pop) _popAnimT = 0f;
            if (next != HudPhase.Hidden && _rootGo != null && !_rootGo.activeSelf)
                _rootGo.SetActive(true);
        }

        /// <summary>
        /// Overshooting scale curve for the pop. At t = 0 the scale is 1 − 0.14 = 0.86. At t = 0.5
        /// it is 1 − 0.25 × (0.14 − 0.18) = 1.01, a slight overshoot. At t = 1 it settles to
        /// exactly 1.
        /// </summary>
        private static float EvaluateSpringScale(float t)
        {
            if (t >= 1f) return 1f;
            float u = 1f - t;
            return 1f - u * u * (0.14f - 0.18f * Mathf.Sin(t * Mathf.PI));
        }

        /// <summary>
        /// Shortens the key label for the small badge. An empty label becomes "PTT", and the three
        /// mouse buttons get fixed short names. Labels of 7 characters or fewer are uppercased, so
        /// "Space" becomes "SPACE". Longer labels are cut to 7 characters without uppercasing, so
        /// "LeftShift" becomes "LeftShi".
        /// </summary>
        private static string FormatShortKeycap(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "PTT";
            string s = raw.Trim();
            if (s.Equals("Mouse4", StringComparison.OrdinalIgnoreCase)) return "M4";
            if (s.Equals("Mouse5", StringComparison.OrdinalIgnoreCase)) return "M5";
            if (s.Equals("MiddleMouse", StringComparison.OrdinalIgnoreCase)) return "M3";
            if (s.Length > 7) return s.Substring(0, 7);
            return s.ToUpperInvariant();
        }

        /// <summary>
        /// Turns line breaks into spaces and collapses runs of spaces to one. Text over maxChars
        /// keeps maxChars − 1 characters plus "…". For example, 50 characters with the default of
        /// 42 become 41 characters followed by the ellipsis.
        /// </summary>
        private static string SanitizePreview(string raw, int maxChars = 42)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            string s = raw.Replace('\r', ' ').Replace('\n', ' ').Trim();
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            if (s.Length > maxChars) s = s.Substring(0, maxChars - 1) + "…";
            return s;
        }

        /// <summary>
        /// Moves the already-built root from the fallback canvas onto the game's HUD. The root must
        /// be re-parented before the fallback canvas is destroyed, or it would be destroyed along
        /// with it. Fonts are refreshed afterwards because the game fonts are likely available now.
        /// </summary>
        private void ReattachToNativeHud()
        {
            if (_rootGo == null || GUIManager.instance == null) return;
            Transform parent = ResolveNativeHudParent();
            if (parent == null) return;
            // worldPositionStays false keeps the anchors, size and offsets in local terms, so the
            // layout lands in the same relative spot on the new canvas.
            _rootGo.transform.SetParent(parent, worldPositionStays: false);
            _mountedParent = parent;
            if (_fallbackCanvasGo != null)
            {
                UnityEngine.Object.Destroy(_fallbackCanvasGo);
                _fallbackCanvasGo = null;
            }
            ApplyNativeFontIfReady();
        }

        /// <summary>
        /// Prefers the HUD canvas group's transform and otherwise uses the HUD canvas itself. Any
        /// exception while reading the game object counts as "not available" and returns null.
        /// </summary>
        private static Transform ResolveNativeHudParent()
        {
            try
            {
                GUIManager gm = GUIManager.instance;
                if (gm == null) return null;
                if (gm.hudCanvasGroup != null) return gm.hudCanvasGroup.transform;
                if (gm.hudCanvas != null) return gm.hudCanvas.transform;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Destroys any earlier UI objects and then builds the whole tree inactive. Sprites are
        /// reused if they exist. A failure anywhere is logged as a warning and leaves a partial
        /// tree, which the null checks elsewhere tolerate.
        /// </summary>
        private void TryBuildUi()
        {
            try
            {
                DisposeUiObjectsOnly();
                EnsureProceduralSprites();

                Transform parent = ResolveNativeHudParent();
                if (parent == null)
                {
                    // Temporary overlay canvas used before the game HUD exists. It survives scene
                    // loads and scales from a 1920×1080 reference, matching width and height
                    // equally. Tick replaces it once the native HUD canvas appears.
                    _fallbackCanvasGo = new GameObject("PeakCompanion_VoiceHudFallbackCanvas");
                    UnityEngine.Object.DontDestroyOnLoad(_fallbackCanvasGo);
                    var cv = _fallbackCanvasGo.AddComponent<Canvas>();
                    cv.renderMode = RenderMode.ScreenSpaceOverlay;
                    cv.sortingOrder = 160;
                    var scaler = _fallbackCanvasGo.AddComponent<CanvasScaler>();
                    scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                    scaler.referenceResolution = new Vector2(1920f, 1080f);
                    scaler.matchWidthOrHeight = 0.5f;
                    parent = _fallbackCanvasGo.transform;
                }
                _mountedParent = parent;

                TMP_FontAsset hudFont = ResolveBestHudFont();
                TMP_FontAsset numFont = ResolveNativeAsciiFont() ?? hudFont;

                // 根容器：底部中央略偏上
                _rootGo = new GameObject("PeakCompanion_NativeVoiceHud",
                    typeof(RectTransform), typeof(CanvasGroup));
                _rootGo.transform.SetParent(parent, worldPositionStays: false);
                _rootRect = _rootGo.GetComponent<RectTransform>();
                // Anchored horizontally centred at 11.5% of the parent's height, with a bottom
                // pivot, so the stack grows upward from that point.
                _rootRect.anchorMin = new Vector2(0.5f, 0.115f);
                _rootRect.anchorMax = new Vector2(0.5f, 0.115f);
                _rootRect.pivot = new Vector2(0.5f, 0f);
                _rootRect.anchoredPosition = Vector2.zero;
                _rootRect.sizeDelta = new Vector2(600f, 110f);

                _rootGroup = _rootGo.GetComponent<CanvasGroup>();
                // The HUD never blocks or takes mouse input. Alpha starts at 0 so nothing shows
                // until Tick fades it in.
                _rootGroup.interactable = false;
                _rootGroup.blocksRaycasts = false;
                _rootGroup.alpha = 0f;

                // 垂直堆叠：上方字幕，下方主药丸
                var rootVLayout = _rootGo.AddComponent<VerticalLayoutGroup>();
                rootVLayout.childAlignment = TextAnchor.LowerCenter;
                rootVLayout.spacing = 6f;
                rootVLayout.childControlWidth = false;
                rootVLayout.childControlHeight = true;
                rootVLayout.childForceExpandWidth = false;
                rootVLayout.childForceExpandHeight = false;

                // ===== 顶部字幕（深色气泡）=====
                _captionGo = new GameObject("VoiceCaptionRibbon",
                    typeof(RectTransform), typeof(CanvasGroup), typeof(Image), typeof(HorizontalLayoutGroup),
                    typeof(ContentSizeFitter));
                _captionGo.transform.SetParent(_rootGo.transform, worldPositionStays: false);
                _captionRect = _captionGo.GetComponent<RectTransform>();
                _captionGroup = _captionGo.GetComponent<CanvasGroup>();
                _captionGroup.alpha = 0f;
                _captionGroup.blocksRaycasts = false;

                var capImg = _captionGo.GetComponent<Image>();
                capImg.sprite = _captionSprite;
                capImg.type = Image.Type.Sliced;
                capImg.color = PillBgCaption;
                capImg.raycastTarget = false;

                var capLayout = _captionGo.GetComponent<HorizontalLayoutGroup>();
                capLayout.padding = new RectOffset(16, 16, 7, 7);
                capLayout.childAlignment = TextAnchor.MiddleCenter;
                capLayout.childControlWidth = true;
                capLayout.childControlHeight = true;
                capLayout.childForceExpandWidth = false;
                capLayout.childForceExpandHeight = false;

                // The bubble's width follows the caption text and its height is left to the
                // parent's layout, so long transcripts widen the bubble instead of wrapping.
                var capFitter = _captionGo.GetComponent<ContentSizeFitter>();
                capFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                capFitter.verticalFit = ContentSizeFitter.FitMode.Unconstrained;

                var capTextGo = new GameObject("CaptionText",
                    typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
                capTextGo.transform.SetParent(_captionGo.transform, worldPositionStays: false);
                _captionTmp = capTextGo.GetComponent<TextMeshProUGUI>();
                ConfigureNativeTmp(_captionTmp, hudFont, 19f, TextCream, FontStyles.Bold, withOutline: true);
                _captionTmp.alignment = TextAlignmentOptions.Center;
                _captionTmp.textWrappingMode = TextWrappingModes.NoWrap;
                _captionTmp.overflowMode = TextOverflowModes.Overflow;
                var capLayoutEl = capTextGo.GetComponent<LayoutElement>();
                capLayoutEl.minHeight = 28f;
                capLayoutEl.flexibleWidth = 0f;

                _captionGo.SetActive(false);

                // ===== 主药丸 =====
                var pillGo = new GameObject("VoiceMainPill",
                    typeof(RectTransform), typeof(Image), typeof(HorizontalLayoutGroup),
                    typeof(ContentSizeFitter));
                pillGo.transform.SetParent(_rootGo.transform, worldPositionStays: false);
                _pillRect = pillGo.GetComponent<RectTransform>();

                _pillBgImage = pillGo.GetComponent<Image>();
                _pillBgImage.sprite = _pillSprite;
                _pillBgImage.type = Image.Type.Sliced;
                _pillBgImage.color = PillBgListening;
                _pillBgImage.raycastTarget = false;

                var pillLayout = pillGo.GetComponent<HorizontalLayoutGroup>();
                pillLayout.padding = new RectOffset(14, 18, 8, 8);
                pillLayout.spacing = 10f;
                pillLayout.childAlignment = TextAnchor.MiddleCenter;
                pillLayout.childControlWidth = true;
                pillLayout.childControlHeight = true;
                pillLayout.childForceExpandWidth = false;
                pillLayout.childForceExpandHeight = false;

                var pillFitter = pillGo.GetComponent<ContentSizeFitter>();
                pillFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                pillFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

                // 键帽徽章
                _keycapGo = new GameObject("KeycapBadge",
                    typeof(RectTransform), typeof(Image), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
                _keycapGo.transform.SetParent(pillGo.transform, worldPositionStays: false);

                // The keycap and the pill background use the nine-slice sprites, so the rounded
                // corners keep their size when the layout stretches them.
                var capImg2 = _keycapGo.GetComponent<Image>();
                capImg2.sprite = _keycapSprite;
                capImg2.type = Image.Type.Sliced;
                capImg2.color = KeycapBg;
                capImg2.raycastTarget = false;

                var capLayout2 = _keycapGo.GetComponent<HorizontalLayoutGroup>();
                capLayout2.padding = new RectOffset(7, 7, 2, 2);
                capLayout2.childAlignment = TextAnchor.MiddleCenter;
                capLayout2.childControlWidth = true;
                capLayout2.childControlHeight = true;

                var capLayout2El = _keycapGo.GetComponent<LayoutElement>();
                capLayout2El.minWidth = 28f;
                capLayout2El.minHeight = 24f;
                capLayout2El.preferredHeight = 24f;

                var keyTextGo = new GameObject("KeycapText",
                    typeof(RectTransform), typeof(TextMeshProUGUI));
                keyTextGo.transform.SetParent(_keycapGo.transform, worldPositionStays: false);
                _keycapTmp = keyTextGo.GetComponent<TextMeshProUGUI>();
                // The keycap and the timer use the game's own Latin font, chosen as numFont,
                // because they only hold key names and digits.
                ConfigureNativeTmp(_keycapTmp, numFont, 15f, KeycapInk, FontStyles.Bold, withOutline: false);
                _keycapTmp.alignment = TextAlignmentOptions.Center;
                _keycapTmp.textWrappingMode = TextWrappingModes.NoWrap;
                _keycapTmp.text = FormatShortKeycap(_keyLabel);

                // 状态图标
                var iconGo = new GameObject("StatusIcon",
                    typeof(RectTransform), typeof(Image), typeof(LayoutElement));
                iconGo.transform.SetParent(pillGo.transform, worldPositionStays: false);
                _iconRect = iconGo.GetComponent<RectTransform>();
                _iconImage = iconGo.GetComponent<Image>();
                _iconImage.sprite = _micSprite;
                _iconImage.preserveAspect = true;
                _iconImage.color = AccentLime;
                _iconImage.raycastTarget = false;
                var iconLayout = iconGo.GetComponent<LayoutElement>();
                iconLayout.minWidth = 26f;
                iconLayout.minHeight = 26f;
                iconLayout.preferredWidth = 26f;
                iconLayout.preferredHeight = 26f;

                // 仪表
                _meterGo = new GameObject("VoiceMeter",
                    typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
                _meterGo.transform.SetParent(pillGo.transform, worldPositionStays: false);
                var meterLayout = _meterGo.GetComponent<HorizontalLayoutGroup>();
                meterLayout.spacing = 4f;
                meterLayout.childAlignment = TextAnchor.MiddleCenter;
                meterLayout.childControlWidth = false;
                meterLayout.childControlHeight = false;
                var meterLayoutEl = _meterGo.GetComponent<LayoutElement>();
                // The fixed 38-unit width fits five 4.5-unit bars with four 4-unit gaps, which
                // come to 38.5 units.
                meterLayoutEl.minWidth = 38f;
                meterLayoutEl.preferredWidth = 38f;
                meterLayoutEl.minHeight = 24f;
                meterLayoutEl.preferredHeight = 24f;

                // Each bar is a faint track of fixed height with a centred fill inside it.
                // ApplyBarVisual later resizes only the fill's height.
                for (int i = 0; i < MeterBarCount; i++)
                {
                    var track = new GameObject($"Bar_{i}", typeof(RectTransform), typeof(Image));
                    track.transform.SetParent(_meterGo.transform, worldPositionStays: false);
                    var trackRect = track.GetComponent<RectTransform>();
                    trackRect.sizeDelta = new Vector2(4.5f, 22f);
                    var trackImg = track.GetComponent<Image>();
                    trackImg.sprite = _barSprite;
                    trackImg.type = Image.Type.Sliced;
                    trackImg.color = BarTrackColor;
                    trackImg.raycastTarget = false;

                    var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
                    fill.transform.SetParent(track.transform, worldPositionStays: false);
                    var fillRect = fill.GetComponent<RectTransform>();
                    fillRect.anchorMin = new Vector2(0.5f, 0.5f);
                    fillRect.anchorMax = new Vector2(0.5f, 0.5f);
                    fillRect.pivot = new Vector2(0.5f, 0.5f);
                    fillRect.anchoredPosition = Vector2.zero;
                    fillRect.sizeDelta = new Vector2(4.5f, 6f);
                    var fillImg = fill.GetComponent<Image>();
                    fillImg.sprite = _barSprite;
                    fillImg.type = Image.Type.Sliced;
                    fillImg.color = AccentLime;
                    fillImg.raycastTarget = false;

                    _barFillRects[i] = fillRect;
                    _barFillImages[i] = fillImg;
                }

                var statusGo = new GameObject("StatusLabel",
                    typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
                statusGo.transform.SetParent(pillGo.transform, worldPositionStays: false);
                _statusTmp = statusGo.GetComponent<TextMeshProUGUI>();
                ConfigureNativeTmp(_statusTmp, hudFont, 19f, TextCream, FontStyles.Bold, withOutline: true);
                _statusTmp.alignment = TextAlignmentOptions.MidlineLeft;
                _statusTmp.textWrappingMode = TextWrappingModes.NoWrap;
                var statusLayoutEl = statusGo.GetComponent<LayoutElement>();
                statusLayoutEl.preferredHeight = 25f;

                _timerGo = new GameObject("TimerLabel",
                    typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
                _timerGo.transform.SetParent(pillGo.transform, worldPositionStays: false);
                _timerTmp = _timerGo.GetComponent<TextMeshProUGUI>();
                ConfigureNativeTmp(_timerTmp, numFont, 16f, TextMuted, FontStyles.Bold, withOutline: true);
                _timerTmp.alignment = TextAlignmentOptions.MidlineRight;
                _timerTmp.textWrappingMode = TextWrappingModes.NoWrap;
                var timerLayoutEl = _timerGo.GetComponent<LayoutElement>();
                timerLayoutEl.minWidth = 44f;
                timerLayoutEl.preferredWidth = 44f;
                timerLayoutEl.preferredHeight = 24f;
                _timerGo.SetActive(false);

                var subGo = new GameObject("SubHint",
                    typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
                // The hint is parented to the root, not the pill, so it sits as its own line under
                // the pill in the vertical stack.
                subGo.transform.SetParent(_rootGo.transform, worldPositionStays: false);
                _subHintTmp = subGo.GetComponent<TextMeshProUGUI>();
                ConfigureNativeTmp(_subHintTmp, hudFont, 14f, TextMuted, FontStyles.Bold, withOutline: true);
                _subHintTmp.alignment = TextAlignmentOptions.Center;
                _subHintTmp.textWrappingMode = TextWrappingModes.NoWrap;
                var subLayoutEl = subGo.GetComponent<LayoutElement>();
                subLayoutEl.preferredHeight = 18f;
                subGo.SetActive(false);

                _rootGo.SetActive(false);

                // The new labels start empty, so the change caches are reset. Otherwise an
                // unchanged string would never be written into the fresh components.
                _lastStatusStr = string.Empty;
                _lastTimerStr = string.Empty;
                _lastSubHintStr = string.Empty;
                _lastCaptionStr = string.Empty;
                _lastKeycapStr = string.Empty;
            }
            catch (Exception ex)
            {
                _log?.LogWarning($"[UI:VoiceHUD] 初始化原生语音指示器失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Re-resolves fonts after moving to the native HUD. The text labels get the best font for
        /// the current language and a forced mesh refresh, and the keycap and timer get the Latin
        /// font. A null font leaves the current one in place.
        /// </summary>
        private void ApplyNativeFontIfReady()
        {
            TMP_FontAsset hudFont = ResolveBestHudFont();
            TMP_FontAsset num = ResolveNativeAsciiFont() ?? hudFont;
            if (hudFont != null)
            {
                if (_statusTmp != null) { _statusTmp.font = hudFont; _statusTmp.ForceMeshUpdate(true, true); }
                if (_captionTmp != null) { _captionTmp.font = hudFont; _captionTmp.ForceMeshUpdate(true, true); }
                if (_subHintTmp != null) { _subHintTmp.font = hudFont; _subHintTmp.ForceMeshUpdate(true, true); }
            }
            if (num != null)
            {
                if (_keycapTmp != null) _keycapTmp.font = num;
                if (_timerTmp != null) _timerTmp.font = num;
            }
        }

        /// <summary>
        /// Borrows the font from the game's interaction name text, or from the prompt text if the
        /// first has none. It marks the font's atlas textures to ignore the global mipmap limit so
        /// they stay sharp at low texture quality. Exceptions give null.
        /// </summary>
        private TMP_FontAsset ResolveNativeAsciiFont()
        {
            try
            {
                var gm = GUIManager.instance;
                if (gm == null) return null;
                TMP_FontAsset fromName = gm.interactNameText != null ? gm.interactNameText.font : null;
                if (fromName == null && gm.interactPromptText != null) fromName = gm.interactPromptText.font;
                if (fromName != null && fromName.atlasTextures != null)
                {
                    for (int i = 0; i < fromName.atlasTextures.Length; i++)
                    {
                        if (fromName.atlasTextures[i] != null) fromName.atlasTextures[i].ignoreMipmapLimit = true;
                    }
                }
                return fromName;
            }
            catch { return null; }
        }

        /// <summary>
        /// In non-Chinese mode the game font is used as soon as it exists. In Chinese mode it is
        /// kept only if it can supply three sample glyphs from the HUD strings. Otherwise the
        /// shared CJK font from WorldBubbleUI is used, with the game font as the last fallback.
        /// </summary>
        private TMP_FontAsset ResolveBestHudFont()
        {
            TMP_FontAsset hud = ResolveNativeAsciiFont();
            if (!Loc.IsChinese && hud != null) return hud;

            if (hud != null)
            {
                try
                {
                    if (hud.HasCharacter('聆', true, true) && hud.HasCharacter('听', true, true) && hud.HasCharacter('识', true, true))
                        return hud;
                }
                catch { }
            }

            TMP_FontAsset cjk = WorldBubbleUI.GetSharedCjkTmpFont(_log);
            return cjk ?? hud;
        }

        /// <summary>
        /// Applies the shared text style. Rich text is turned off so angle brackets in transcripts
        /// show literally instead of being parsed as tags. A null font keeps the component's
        /// default. Errors while setting the outline are ignored, and the text then renders without
        /// an outline.
        /// </summary>
        private static void ConfigureNativeTmp(TextMeshProUGUI tmp, TMP_FontAsset font, float size, Color color, FontStyles style, bool withOutline = true)
        {
            if (tmp == null) return;
            if (font != null) tmp.font = font;
            tmp.fontSize = size;
            tmp.color = color;
            tmp.fontStyle = style;
            tmp.raycastTarget = false;
            tmp.richText = false;
            if (withOutline)
            {
                try
                {
                    tmp.outlineWidth = 0.16f;
                    tmp.outlineColor = new Color32(22, 17, 13, 230);
                }
                catch { }
            }
        }

        /// <summary>
        /// All sprites are built together, so checking one of them is enough to tell that the set
        /// already exists. They outlive UI rebuilds and are released only in Dispose.
        /// </summary>
        private void EnsureProceduralSprites()
        {
            if (_pillSprite != null) return;
            // The slice borders are at least as large as the corner radius, so nine-slicing
            // stretches only the straight middle and never the curved corners.
            _pillSprite = BuildRoundedCapsuleSprite(64, 64, 24f, 3.2f, Color.white, new Color(0.08f, 0.06f, 0.05f, 0.96f), sliceBorder: 26);
            _captionSprite = BuildRoundedCapsuleSprite(64, 48, 16f, 2.4f, Color.white, new Color(0.08f, 0.06f, 0.05f, 0.90f), sliceBorder: 18);
            _keycapSprite = BuildRoundedCapsuleSprite(48, 48, 11f, 2.8f, Color.white, new Color(0.14f, 0.11f, 0.09f, 1f), sliceBorder: 14);
            // The bar sprite has no border and is pure white. The Image colour tints it, which
            // lets ApplyBarVisual recolour the bars freely.
            _barSprite = BuildRoundedCapsuleSprite(16, 32, 7.5f, 0f, Color.white, Color.white, sliceBorder: 7);
            _micSprite = BuildMicrophoneSprite(96);
            _checkSprite = BuildCheckSprite(96);
            _alertSprite = BuildAlertSprite(96);
            _cancelSprite = BuildCancelSprite(96);
        }

        /// <summary>
        /// Rasterises a rounded box using signed distance measured in pixels. About one pixel at
        /// the edge fades out for smoothing, an inner band of borderWidth pixels takes the border
        /// colour, and the interior takes the fill colour.
        /// </summary>
        private Sprite BuildRoundedCapsuleSprite(int w, int h, float radius, float borderWidth,
            Color fill, Color border, int sliceBorder)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, mipChain: false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.ignoreMipmapLimit = true;

            float cx = w * 0.5f;
            float cy = h * 0.5f;

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float px = x + 0.5f - cx;
                    float py = y + 0.5f - cy;
                    float sd = SdRoundedBox(px, py, cx - 0.5f, cy - 0.5f, radius);

                    // Pixels more than 0.85 outside the shape are written clear directly. From 0.5
                    // outside onward the mask is already 0, so this cutoff is only a shortcut.
                    if (sd > 0.85f)
                    {
                        tex.SetPixel(x, y, Color.clear);
                        continue;
                    }

                    float outerMask = Mathf.Clamp01(0.5f - sd);
                    // innerRatio reaches 1 once a pixel lies more than borderWidth + 0.5 pixels
                    // inside the edge. A width of 0 makes the whole shape fill colour.
                    float innerRatio = borderWidth > 0.01f
                        ? Mathf.Clamp01(0.5f - (sd + borderWidth))
                        : 1f;
                    Color c = Color.Lerp(border, fill, innerRatio);
                    c.a *= outerMask;
                    tex.SetPixel(x, y, c);
                }
            }
            tex.Apply();

            _ownedAssets.Add(tex);
            // The border vector makes the sprite nine-sliceable for Image.Type.Sliced. A FullRect
            // mesh keeps the transparent corners part of the quad.
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f),
                pixelsPerUnit: 100f, extrude: 0u, meshType: SpriteMeshType.FullRect,
                border: new Vector4(sliceBorder, sliceBorder, sliceBorder, sliceBorder));
            _ownedAssets.Add(sprite);
            return sprite;
        }

        private Sprite BuildMicrophoneSprite(int size)
        {
            // Microphone shape: a rounded capsule head, a ring arc cut off above a set height to
            // form the cradle, a thin stem and a flat foot. All are combined with min, which is
            // the union of distance fields.
            return BuildSdfIconSprite(size, (nx, ny) =>
            {
                float head = SdRoundedBox(nx, ny - 0.18f, 0.21f, 0.34f, 0.21f);
                float arc = Mathf.Abs(Mathf.Sqrt(nx * nx + (ny - 0.05f) * (ny - 0.05f)) - 0.36f) - 0.055f;
                float arcCut = (ny > 0.07f) ? ny - 0.07f : 0f;
                float cradle = Mathf.Max(arc, arcCut - 0.01f);
                float stem = SdRoundedBox(nx, ny + 0.44f, 0.055f, 0.15f, 0.04f);
                float foot = SdRoundedBox(nx, ny + 0.6f, 0.24f, 0.055f, 0.05f);
                return Mathf.Min(Mathf.Min(head, cradle), Mathf.Min(stem, foot));
            });
        }

        private Sprite BuildCheckSprite(int size)
        {
            return BuildSdfIconSprite(size, (nx, ny) =>
            {
                // Check mark made of two thick line segments that share the corner point, each
                // widened by 0.095.
                float a = SdSegment(nx, ny, -0.44f, -0.02f, -0.12f, -0.34f) - 0.095f;
                float b = SdSegment(nx, ny, -0.12f, -0.34f, 0.48f, 0.32f) - 0.095f;
                return Mathf.Min(a, b);
            });
        }

        private Sprite BuildAlertSprite(int size)
        {
            return BuildSdfIconSprite(size, (nx, ny) =>
            {
                // Alert shape: a ring with a vertical bar above the centre and a round dot below
                // it.
                float ring = Mathf.Abs(Mathf.Sqrt(nx * nx + ny * ny) - 0.56f) - 0.065f;
                float bar = SdRoundedBox(nx, ny - 0.10f, 0.065f, 0.22f, 0.06f);
                float dot = Mathf.Sqrt(nx * nx + (ny + 0.27f) * (ny + 0.27f)) - 0.075f;
                return Mathf.Min(ring, Mathf.Min(bar, dot));
            });
        }

        private Sprite BuildCancelSprite(int size)
        {
            return BuildSdfIconSprite(size, (nx, ny) =>
            {
                float d1 = SdSegment(nx, ny, -0.36f, -0.36f, 0.36f, 0.36f) - 0.09f;
                float d2 = SdSegment(nx, ny, -0.36f, 0.36f, 0.36f, -0.36f) - 0.09f;
                return Mathf.Min(d1, d2);
            });
        }

        /// <summary>
        /// Draws an icon from a distance function in normalised coordinates, −1 to 1 on each axis.
        /// Coverage extends 0.085 beyond the shape's zero edge, and aa ≈ 2.2/size gives roughly a
        /// one-pixel soft edge. The interior is white and the added rim blends toward a dark
        /// translucent colour, so the icon reads on any background.
        /// </summary>
        private Sprite BuildSdfIconSprite(int size, Func<float, float, float> sdf)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.ignoreMipmapLimit = true;

            Color inner = new Color(0.10f, 0.08f, 0.06f, 0.92f);
            float aa = 2.2f / size;
            float shrink = 0.085f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float nx = ((x + 0.5f) / size) * 2f - 1f;
                    float ny = ((y + 0.5f) / size) * 2f - 1f;
                    float d = sdf(nx, ny);
                    float shape = Mathf.Clamp01((shrink - d) / aa);
                    if (shape <= 0.002f)
                    {
                        tex.SetPixel(x, y, Color.clear);
                        continue;
                    }
                    // colorT is 1 well inside the shape and drops to 0 at the zero edge. That
                    // makes the extra shrink band dark while the Image colour tints the white
                    // core.
                    float colorT = Mathf.Clamp01((-d) / aa);
                    Color c = Color.Lerp(inner, Color.white, colorT);
                    c.a = Mathf.Lerp(inner.a, 1f, colorT) * shape;
                    tex.SetPixel(x, y, c);
                }
            }
            tex.Apply();

            _ownedAssets.Add(tex);
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            _ownedAssets.Add(sprite);
            return sprite;
        }

        /// <summary>
        /// Standard signed distance to an axis-aligned rounded box centred at the origin, with
        /// half-extents bx and by and corner radius r. The result is negative inside, zero on the
        /// edge and positive outside, in the same units as the inputs.
        /// </summary>
        private static float SdRoundedBox(float px, float py, float bx, float by, float r)
        {
            float dx = Mathf.Abs(px) - bx + r;
            float dy = Mathf.Abs(py) - by + r;
            float outer = Mathf.Sqrt(Mathf.Max(dx, 0f) * Mathf.Max(dx, 0f) + Mathf.Max(dy, 0f) * Mathf.Max(dy, 0f));
            float inner = Mathf.Min(Mathf.Max(dx, dy), 0f);
            return outer + inner - r;
        }

        /// <summary>
        /// Distance from a point to the segment a–b. The projection is clamped to the segment's
        /// ends. A near-zero-length segment falls back to the distance to a, which avoids dividing
        /// by zero.
        /// </summary>
        private static float SdSegment(float px, float py, float ax, float ay, float bx, float by)
        {
            float pax = px - ax, pay = py - ay;
            float bax = bx - ax, bay = by - ay;
            float h = (bax * bax + bay * bay) > 1e-6f
                ? Mathf.Clamp01((pax * bax + pay * bay) / (bax * bax + bay * bay))
                : 0f;
            float dx = pax - bax * h;
            float dy = pay - bay * h;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Destroys the root and the fallback canvas and nulls every cached component reference.
        /// Sprites and textures are kept, and the phase and texts are left as they are, so a
        /// rebuild picks up the current state on the next Tick.
        /// </summary>
        private void DisposeUiObjectsOnly()
        {
            if (_rootGo != null)
            {
                UnityEngine.Object.Destroy(_rootGo);
                _rootGo = null;
            }
            if (_fallbackCanvasGo != null)
            {
                UnityEngine.Object.Destroy(_fallbackCanvasGo);
                _fallbackCanvasGo = null;
            }
            _mountedParent = null;
            _rootRect = null;
            _rootGroup = null;
            _captionGo = null;
            _captionRect = null;
            _captionGroup = null;
            _captionTmp = null;
            _pillRect = null;
            _pillBgImage = null;
            _keycapGo = null;
            _keycapTmp = null;
            _iconImage = null;
            _iconRect = null;
            _meterGo = null;
            _statusTmp = null;
            _timerGo = null;
            _timerTmp = null;
            _subHintTmp = null;
            for (int i = 0; i < MeterBarCount; i++)
            {
                _barFillRects[i] = null;
                _barFillImages[i] = null;
            }
        }

        /// <summary>
        /// Final teardown. The phase is forced to Hidden, the UI objects are destroyed, and then
        /// every owned texture and sprite is freed. After this call the instance may rebuild itself
        /// if EnsurePrewarmed or Tick run again, since both checks only look at null references.
        /// </summary>
        public void Dispose()
        {
            _phase = HudPhase.Hidden;
            DisposeUiObjectsOnly();
            for (int i = 0; i < _ownedAssets.Count; i++)
            {
                if (_ownedAssets[i] != null) UnityEngine.Object.Destroy(_ownedAssets[i]);
            }
            _ownedAssets.Clear();
            _pillSprite = null;
            _captionSprite = null;
            _keycapSprite = null;
            _barSprite = null;
            _micSprite = null;
            _checkSprite = null;
            _alertSprite = null;
            _cancelSprite = null;
        }
    }
}

using System;
using System.Collections.Generic;
using BepInEx.Logging;
using PeakCompanion.Config;
using PeakCompanion.Core;
using PeakCompanion.UI;
using Photon.Pun;
using UnityEngine;

namespace PeakCompanion.Audio;

/// <summary>
/// 游戏内语音采集，上传给桌宠做识别：
/// 1) 按键通话（[Audio] VoicePushToWakeKey）：按住录麦克风，按停顿切段实时上传，松手发最后一段；
///    轻按一下只请求桌宠推送近期语音缓存；按住时 Esc 取消。
/// 2) 多人房间后台按人分轨旁听（VoiceCaptureScope）：玩家自己的麦克风与最近的若干队友语音，
///    按语音活动切段上传。单人时不开麦克风。
/// 插件壳创建组件后调用 <see cref="Initialize"/>，并订阅 <see cref="PttStateReady"/> /
/// <see cref="UtteranceReady"/>（发往桥接）与 <see cref="LocalCueRaised"/>（交给 HUD）。
/// </summary>
public sealed class GameVoiceCapture : MonoBehaviour
{
    /// <summary>上传给桌宠的 WAV 采样率（与 VoiceUtterancePayload 默认值一致）。</summary>
    private const int UploadSampleRate = 16000;

    /// <summary>按住不足这个时长算“轻按”。</summary>
    private const float QuickTapMaxSec = 0.35f;

    private const int MicClipLengthSec = 10;
    private const float SpeechRmsThreshold = 0.02f;
    private const float HeardRmsThreshold = 0.01f;
    private const float PttSegmentSilenceSec = 0.8f;
    private const float PttSegmentMinSec = 1.0f;
    private const float MaxSegmentSec = 15f;
    private const float TrackRefreshIntervalSec = 0.5f;
    /// <summary>TeammateVoiceMaxDistance 为 0 时沿用原版听觉衰减距离。</summary>
    private const float VanillaHearingDistance = 185f;
    private const float MicRetryIntervalSec = 5f;

    private static GameVoiceCapture _instance;
    private static readonly object TrackLock = new object();
    private static readonly Dictionary<CharacterVoiceHandler, VoiceTrack> TeammateTracks =
        new Dictionary<CharacterVoiceHandler, VoiceTrack>(ReferenceEqualityComparer.Instance);
    /// <summary>音频线程不能调用 Unity API，输出采样率由主线程每帧写入。</summary>
    private static volatile int _outputSampleRate = 48000;

    private CompanionConfig _config;
    private Func<bool> _isBridgeConnectedFn;
    private Func<bool> _worldSupportsSessionFn;
    private ManualLogSource _log;

    // 麦克风
    private string _micDevice;
    private AudioClip _micClip;
    private int _micReadPos;
    private bool _noMicrophone;
    private float _nextMicRetryAt;

    // 按键通话
    private bool _pttActive;
    private bool _awaitKeyRelease;
    private string _pttSessionId = string.Empty;
    private string _pttKeyLabel = string.Empty;
    private float _pttStartedAt;
    private int _pttSegmentIndex;
    private readonly List<float> _pttSegment = new List<float>();
    private bool _pttSegmentVoiced;
    private float _pttSilenceRun;
    private bool _hasHeardPttAudio;
    private float _currentPttLevel;
    private int _escapeCancelFrame = -1;

    // 后台旁听
    private bool _backgroundActive;
    private readonly VoiceSegmenter _playerSegmenter = new VoiceSegmenter();
    private float _nextTrackRefreshAt;
    private int _activeTeammateTrackCount;

    /// <summary>按键通话状态（start / end / cancel），发往桥接。</summary>
    public event Action<VoicePttStatePayload> PttStateReady;

    /// <summary>一段语音（WAV base64），发往桥接。</summary>
    public event Action<VoiceUtterancePayload> UtteranceReady;

    /// <summary>本地短反馈，交给 NativeVoiceHudUI.OnLocalPttCue。</summary>
    public event Action<PttLocalCue> LocalCueRaised;

    /// <summary>最近一次上传语音的说话人（"玩家" 或 "队友#N"）。</summary>
    public string LastSpeakerName { get; private set; } = string.Empty;

    public int EmittedUtteranceCount { get; private set; }

    public bool IsPushToWakeHeld => _pttActive;

    /// <summary>按键通话时的麦克风电平（0..1）。</summary>
    public float CurrentPttLevel => _pttActive ? _currentPttLevel : 0f;

    public float PttHoldDurationSec => _pttActive ? Mathf.Max(0f, Time.unscaledTime - _pttStartedAt) : 0f;

    /// <summary>本次按住期间是否听到过声音（用于 HUD 的“检查麦克风”提示）。</summary>
    public bool HasHeardPttAudio => _hasHeardPttAudio;

    public string StatusSummary
    {
        get
        {
            if (_config == null || !_config.EnableVoiceCapture.Value)
                return Loc.T("已关闭", "Off");
            if (_pttActive)
                return Loc.T("按键通话中", "Push-to-talk");
            if (_noMicrophone)
                return Loc.T("未检测到麦克风", "No microphone");
            if (!IsBridgeConnected)
                return Loc.T("等待桥接连接", "Waiting for bridge");
            if (_backgroundActive)
                return Loc.F("多人旁听中（队友 {0} 轨）", "Listening ({0} ally tracks)", _activeTeammateTrackCount);
            return Loc.T("待机", "Idle");
        }
    }

    private bool IsBridgeConnected
    {
        get
        {
            try { return _isBridgeConnectedFn != null && _isBridgeConnectedFn(); }
            catch { return false; }
        }
    }

    private bool WorldSupportsSession
    {
        get
        {
            try { return _worldSupportsSessionFn != null && _worldSupportsSessionFn(); }
            catch { return false; }
        }
    }

    public void Initialize(CompanionConfig config, Func<bool> isBridgeConnectedFn, Func<bool> worldSupportsSessionFn, ManualLogSource log)
    {
        _config = config;
        _isBridgeConnectedFn = isBridgeConnectedFn;
        _worldSupportsSessionFn = worldSupportsSessionFn;
        _log = log;
        _instance = this;
    }

    private void Update()
    {
        if (_config == null)
            return;

        _outputSampleRate = AudioSettings.outputSampleRate;
        bool enabled = _config.EnableVoiceCapture.Value;
        KeyCode key = InputKeyHelper.ParseKey((_config.VoicePushToWakeKey.Value ?? "Mouse5").Trim(), KeyCode.None);

        TickPushToTalk(enabled, key);
        TickBackgroundCapture(enabled);

        if (!_pttActive && !(_backgroundActive && WantsPlayerTrack()))
            StopMicrophone();
    }

    private void OnDestroy()
    {
        if (_instance == this)
            _instance = null;
        StopMicrophone();
        lock (TrackLock)
            TeammateTracks.Clear();
    }

    /// <summary>
    /// 暂停菜单拦截链的第一环：按键通话时 Esc 取消本次通话，返回 true 表示 Esc 已被消费。
    /// </summary>
    public static bool TryConsumeEscape()
    {
        GameVoiceCapture inst = _instance;
        if (inst == null)
            return false;
        // 本帧 Update 已经因 Esc 取消过，同样算已消费，免得暂停菜单接着弹出。
        if (inst._escapeCancelFrame == Time.frameCount)
            return true;
        if (!inst._pttActive)
            return false;
        inst.CancelPtt("escape");
        inst._escapeCancelFrame = Time.frameCount;
        return true;
    }

    /// <summary>
    /// CharacterVoiceHandler.OnAudioFilterRead 的后置补丁调用（音频线程）：
    /// 只把已被主线程选中的队友音轨下混为单声道存起来，不调用任何 Unity API。
    /// </summary>
    public static void OnRemoteVoiceFilterRead(CharacterVoiceHandler handler, float[] data, int channels)
    {
        if (_instance == null || handler == null || data == null || data.Length == 0 || channels <= 0)
            return;

        VoiceTrack track;
        lock (TrackLock)
        {
            if (!TeammateTracks.TryGetValue(handler, out track))
                return;
        }

        lock (track.Gate)
        {
            // 主线程停顿时最多积压 20 秒，之后丢弃新数据。
            if (track.Pending.Count > _outputSampleRate * 20)
                return;
            track.Pending.AddRange(AdpcmCodec.Downmix(data, channels));
        }
    }

    // ---------------------- 按键通话 ----------------------

    private void TickPushToTalk(bool enabled, KeyCode key)
    {
        if (_pttActive)
        {
            if (!enabled || key == KeyCode.None)
            {
                CancelPtt("disabled");
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                CancelPtt("escape");
                _escapeCancelFrame = Time.frameCount;
                return;
            }

            PumpPttAudio();
            if (!Input.GetKey(key))
                FinishPtt();
            return;
        }

        if (_awaitKeyRelease)
        {
            if (key == KeyCode.None || !Input.GetKey(key))
                _awaitKeyRelease = false;
            return;
        }

        if (!enabled || key == KeyCode.None || !Input.GetKeyDown(key))
            return;

        string label = InputKeyHelper.FormatKeyName(key);
        // 失败时同一次按住不再重复提示，等松手。
        _awaitKeyRelease = true;
        if (!IsBridgeConnected)
        {
            RaiseCue(new PttLocalCue(PttLocalCueKind.BridgeOffline, string.Empty, label));
            return;
        }
        if (!EnsureMicrophone(force: true))
        {
            RaiseCue(new PttLocalCue(PttLocalCueKind.NoMicrophone, string.Empty, label));
            return;
        }

        _awaitKeyRelease = false;
        StartPtt(label);
    }

    private void StartPtt(string keyLabel)
    {
        _pttActive = true;
        _pttSessionId = Guid.NewGuid().ToString("N");
        _pttKeyLabel = keyLabel;
        _pttStartedAt = Time.unscaledTime;
        _pttSegmentIndex = 0;
        _pttSegment.Clear();
        _pttSegmentVoiced = false;
        _pttSilenceRun = 0f;
        _hasHeardPttAudio = false;
        _currentPttLevel = 0f;

        // 从此刻开始录：丢弃后台旁听尚未读取的麦克风数据。
        _micReadPos = Microphone.GetPosition(_micDevice);
        _playerSegmenter.Reset();

        SendPttState("start", null, null, null);
        RaiseCue(new PttLocalCue(PttLocalCueKind.Start, _pttSessionId, keyLabel, worldSupportsSession: WorldSupportsSession));
        SetCompanionListening(true);
        _log?.LogInfo($"[Audio:PTT] 开始按键通话（key={keyLabel}, mic={_micDevice}, session={_pttSessionId}）");
    }

    private void PumpPttAudio()
    {
        float[] mono = ReadNewMicSamples(out int rate);
        if (mono == null || mono.Length == 0)
            return;

        float rms = Rms(mono);
        _currentPttLevel = LevelFromRms(rms);
        if (rms >= HeardRmsThreshold)
            _hasHeardPttAudio = true;

        _pttSegment.AddRange(mono);
        float blockSec = mono.Length / (float)rate;
        if (rms >= SpeechRmsThreshold)
        {
            _pttSegmentVoiced = true;
            _pttSilenceRun = 0f;
        }
        else
        {
            _pttSilenceRun += blockSec;
        }

        // 说过话之后停顿足够久（或一段过长）就先发一段，桌宠可以边听边识别。
        float segSec = _pttSegment.Count / (float)rate;
        if (_pttSegmentVoiced
            && ((_pttSilenceRun >= PttSegmentSilenceSec && segSec >= PttSegmentMinSec) || segSec >= MaxSegmentSec))
        {
            EmitPttSegment(rate, final: false);
        }
    }

    private void FinishPtt()
    {
        PumpPttAudio();
        float holdSec = Mathf.Max(0f, Time.unscaledTime - _pttStartedAt);
        int holdMs = Mathf.RoundToInt(holdSec * 1000f);
        _pttActive = false;
        SetCompanionListening(false);

        bool worldSession = WorldSupportsSession;
        if (holdSec < QuickTapMaxSec)
        {
            _pttSegment.Clear();
            SendPttState("end", _pttSegmentIndex, true, holdMs);
            RaiseCue(new PttLocalCue(PttLocalCueKind.EndQuickTap, _pttSessionId, _pttKeyLabel, _pttSegmentIndex, holdSec, worldSession));
            _log?.LogInfo($"[Audio:PTT] 轻按：请求推送近期语音缓存（{holdMs}ms）");
            return;
        }

        if (_pttSegmentVoiced)
            EmitPttSegment(_micClip != null ? _micClip.frequency : UploadSampleRate, final: true);
        _pttSegment.Clear();

        SendPttState("end", _pttSegmentIndex, false, holdMs);
        if (_pttSegmentIndex > 0)
        {
            RaiseCue(new PttLocalCue(PttLocalCueKind.EndDispatched, _pttSessionId, _pttKeyLabel, _pttSegmentIndex, holdSec, worldSession));
            _log?.LogInfo($"[Audio:PTT] 结束按键通话，已上传 {_pttSegmentIndex} 段（{holdMs}ms）");
        }
        else
        {
            RaiseCue(new PttLocalCue(PttLocalCueKind.EndEmpty, _pttSessionId, _pttKeyLabel, 0, holdSec, worldSession));
            _log?.LogInfo($"[Audio:PTT] 结束按键通话：未检测到有效语音（{holdMs}ms）");
        }
    }

    private void CancelPtt(string reason)
    {
        float holdSec = Mathf.Max(0f, Time.unscaledTime - _pttStartedAt);
        _pttActive = false;
        _awaitKeyRelease = true;
        _pttSegment.Clear();
        _pttSegmentVoiced = false;
        SetCompanionListening(false);
        SendPttState("cancel", _pttSegmentIndex, null, Mathf.RoundToInt(holdSec * 1000f));
        RaiseCue(new PttLocalCue(PttLocalCueKind.Cancel, _pttSessionId, _pttKeyLabel, _pttSegmentIndex, holdSec, WorldSupportsSession));
        _log?.LogInfo($"[Audio:PTT] 取消按键通话（reason={reason}）");
    }

    private void EmitPttSegment(int rate, bool final)
    {
        float[] samples = _pttSegment.ToArray();
        _pttSegment.Clear();
        _pttSegmentVoiced = false;
        _pttSilenceRun = 0f;
        if (samples.Length == 0)
            return;

        VoiceUtterancePayload u = BuildUtterance(samples, rate, "player", "player:local", "玩家", 0f);
        u.ForceWake = true;
        u.PttSessionId = _pttSessionId;
        u.PttSegmentIndex = _pttSegmentIndex;
        u.PttFinal = final;
        _pttSegmentIndex++;
        EmitUtterance(u);
    }

    private void SendPttState(string phase, int? segmentCount, bool? quickTap, int? holdMs)
    {
        var payload = new VoicePttStatePayload
        {
            SessionId = _pttSessionId,
            Phase = phase,
            SegmentCount = segmentCount,
            QuickTap = quickTap,
            HoldMs = holdMs,
        };
        try { PttStateReady?.Invoke(payload); }
        catch (Exception ex) { _log?.LogWarning("[Audio:PTT] 发送按键通话状态失败: " + ex.Message); }
    }

    private void RaiseCue(PttLocalCue cue)
    {
        try { LocalCueRaised?.Invoke(cue); }
        catch (Exception ex) { _log?.LogWarning("[Audio:PTT] HUD 反馈失败: " + ex.Message); }
    }

    private static void SetCompanionListening(bool listening)
    {
        try { CompanionController.ActiveInstance?.SetPttListening(listening); }
        catch { }
    }

    // ---------------------- 后台旁听 ----------------------

    private string NormalizedScope()
    {
        string s = (_config.VoiceCaptureScope.Value ?? "all").Trim().ToLowerInvariant();
        return s == "teammates" || s == "player" ? s : "all";
    }

    private bool WantsPlayerTrack() => NormalizedScope() != "teammates";

    private bool WantsTeammateTracks() => NormalizedScope() != "player";

    private static bool IsInMultiplayerRoom()
    {
        try
        {
            return PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode
                   && PhotonNetwork.PlayerList != null && PhotonNetwork.PlayerList.Length > 1;
        }
        catch
        {
            return false;
        }
    }

    private void TickBackgroundCapture(bool enabled)
    {
        _backgroundActive = enabled && IsBridgeConnected && IsInMultiplayerRoom();

        if (_backgroundActive && WantsPlayerTrack() && !_pttActive && EnsureMicrophone(force: false))
        {
            float[] mono = ReadNewMicSamples(out int rate);
            if (mono != null && mono.Length > 0)
            {
                foreach (float[] segment in _playerSegmenter.Feed(mono, rate))
                    EmitUtterance(BuildUtterance(segment, rate, "player", "player:local", "玩家", 0f));
            }
        }
        else if (!_pttActive)
        {
            _playerSegmenter.Reset();
        }

        if (_backgroundActive && WantsTeammateTracks())
        {
            if (Time.unscaledTime >= _nextTrackRefreshAt)
            {
                _nextTrackRefreshAt = Time.unscaledTime + TrackRefreshIntervalSec;
                RefreshTeammateTracks();
            }
            DrainTeammateTracks();
        }
        else
        {
            lock (TrackLock)
                TeammateTracks.Clear();
            _activeTeammateTrackCount = 0;
        }
    }

    /// <summary>按距离挑出最近的若干队友音轨（在 TeammateVoiceMaxDistance 内，最多 MaxActiveTeammateVoiceTracks 轨）。</summary>
    private void RefreshTeammateTracks()
    {
        Character local = StateSampler.TryGetLocalCharacter();
        if (local == null)
        {
            lock (TrackLock)
                TeammateTracks.Clear();
            _activeTeammateTrackCount = 0;
            return;
        }

        float maxDist = _config.TeammateVoiceMaxDistance.Value;
        if (maxDist <= 0f)
            maxDist = VanillaHearingDistance;
        int maxTracks = Mathf.Clamp(_config.MaxActiveTeammateVoiceTracks.Value, 1, 12);

        var candidates = new List<(CharacterVoiceHandler handler, Character character, float distance)>();
        foreach (CharacterVoiceHandler h in UnityEngine.Object.FindObjectsByType<CharacterVoiceHandler>(FindObjectsSortMode.None))
        {
            if (h == null)
                continue;
            Character c = h.GetComponentInParent<Character>();
            if (c == null || c == local || c.IsLocal)
                continue;
            float d = Vector3.Distance(c.Center, local.Center);
            if (d > maxDist)
                continue;
            candidates.Add((h, c, d));
        }
        candidates.Sort((a, b) => a.distance.CompareTo(b.distance));
        if (candidates.Count > maxTracks)
            candidates.RemoveRange(maxTracks, candidates.Count - maxTracks);

        lock (TrackLock)
        {
            var keep = new HashSet<CharacterVoiceHandler>(ReferenceEqualityComparer.Instance);
            foreach (var cand in candidates)
            {
                keep.Add(cand.handler);
                if (!TeammateTracks.TryGetValue(cand.handler, out VoiceTrack track))
                {
                    track = new VoiceTrack();
                    TeammateTracks[cand.handler] = track;
                }
                int actor = cand.character.photonView != null ? cand.character.photonView.OwnerActorNr : 0;
                track.SpeakerId = "teammate:" + actor;
                track.SpeakerName = "队友#" + actor;
                track.Distance = cand.distance;
            }

            var drop = new List<CharacterVoiceHandler>();
            foreach (CharacterVoiceHandler h in TeammateTracks.Keys)
            {
                if (!keep.Contains(h))
                    drop.Add(h);
            }
            foreach (CharacterVoiceHandler h in drop)
                TeammateTracks.Remove(h);
            _activeTeammateTrackCount = TeammateTracks.Count;
        }
    }

    private void DrainTeammateTracks()
    {
        List<VoiceTrack> tracks;
        lock (TrackLock)
            tracks = new List<VoiceTrack>(TeammateTracks.Values);

        int rate = _outputSampleRate;
        foreach (VoiceTrack track in tracks)
        {
            float[] pending;
            lock (track.Gate)
            {
                if (track.Pending.Count == 0)
                    continue;
                pending = track.Pending.ToArray();
                track.Pending.Clear();
            }

            foreach (float[] segment in track.Segmenter.Feed(pending, rate))
                EmitUtterance(BuildUtterance(segment, rate, "teammate", track.SpeakerId, track.SpeakerName, track.Distance));
        }
    }

    // ---------------------- 上传 ----------------------

    private VoiceUtterancePayload BuildUtterance(float[] mono, int sampleRate, string role, string speakerId, string speakerName, float distance)
    {
        float[] upload = AdpcmCodec.ResampleLinear(mono, sampleRate, UploadSampleRate);
        byte[] wav = EncodeWavPcm16(upload, UploadSampleRate);
        return new VoiceUtterancePayload
        {
            DistanceMeters = distance,
            DurationMs = Mathf.RoundToInt(upload.Length * 1000f / UploadSampleRate),
            AudioWavBase64 = Convert.ToBase64String(wav),
            UtteranceId = Guid.NewGuid().ToString("N"),
            SpeakerRole = role,
            SpeakerId = speakerId,
            SpeakerName = speakerName,
            SampleRate = UploadSampleRate,
        };
    }

    private void EmitUtterance(VoiceUtterancePayload u)
    {
        EmittedUtteranceCount++;
        LastSpeakerName = u.SpeakerName;
        if (_config != null && _config.VerboseLogging.Value)
            _log?.LogDebug($"[Audio:Capture] 上传语音片段（speaker={u.SpeakerName}, {u.DurationMs}ms, ptt={u.PttSessionId ?? "-"}）");
        try { UtteranceReady?.Invoke(u); }
        catch (Exception ex) { _log?.LogWarning("[Audio:Capture] 上传语音片段失败: " + ex.Message); }
    }

    /// <summary>单声道浮点样本 → 16-bit PCM WAV（44 字节头）。</summary>
    public static byte[] EncodeWavPcm16(float[] mono, int sampleRate)
    {
        int count = mono?.Length ?? 0;
        int dataBytes = count * 2;
        var wav = new byte[44 + dataBytes];
        void WriteAscii(int at, string s)
        {
            for (int i = 0; i < 4; i++)
                wav[at + i] = (byte)s[i];
        }
        void WriteInt(int at, int v) => BitConverter.TryWriteBytes(new Span<byte>(wav, at, 4), v);
        void WriteShort(int at, short v) => BitConverter.TryWriteBytes(new Span<byte>(wav, at, 2), v);

        WriteAscii(0, "RIFF");
        WriteInt(4, 36 + dataBytes);
        WriteAscii(8, "WAVE");
        WriteAscii(12, "fmt ");
        WriteInt(16, 16);
        WriteShort(20, 1);
        WriteShort(22, 1);
        WriteInt(24, sampleRate);
        WriteInt(28, sampleRate * 2);
        WriteShort(32, 2);
        WriteShort(34, 16);
        WriteAscii(36, "data");
        WriteInt(40, dataBytes);
        for (int i = 0; i < count; i++)
            WriteShort(44 + i * 2, AdpcmCodec.FloatToPcm16(mono[i]));
        return wav;
    }

    // ---------------------- 麦克风 ----------------------

    private bool EnsureMicrophone(bool force)
    {
        if (_micClip != null && Microphone.IsRecording(_micDevice))
            return true;
        if (!force && Time.unscaledTime < _nextMicRetryAt)
            return false;
        _nextMicRetryAt = Time.unscaledTime + MicRetryIntervalSec;

        string[] devices = Microphone.devices;
        if (devices == null || devices.Length == 0)
        {
            if (!_noMicrophone)
                _log?.LogWarning("[Audio:Capture] 未检测到可用麦克风。");
            _noMicrophone = true;
            return false;
        }

        _micDevice = devices[0];
        _micClip = Microphone.Start(_micDevice, true, MicClipLengthSec, UploadSampleRate);
        if (_micClip == null)
        {
            _noMicrophone = true;
            _log?.LogWarning($"[Audio:Capture] 麦克风 {_micDevice} 启动失败。");
            return false;
        }
        _noMicrophone = false;
        _micReadPos = Microphone.GetPosition(_micDevice);
        _log?.LogInfo($"[Audio:Capture] 麦克风已开启：{_micDevice}（{_micClip.frequency}Hz）");
        return true;
    }

    private void StopMicrophone()
    {
        if (_micClip == null)
            return;
        try { Microphone.End(_micDevice); }
        catch { }
        _micClip = null;
        _micReadPos = 0;
    }

    /// <summary>读出上次读取位置到当前录音位置之间的新样本（循环缓冲可能回绕），下混为单声道。</summary>
    private float[] ReadNewMicSamples(out int rate)
    {
        rate = _micClip != null ? _micClip.frequency : UploadSampleRate;
        if (_micClip == null)
            return null;

        int pos = Microphone.GetPosition(_micDevice);
        int total = _micClip.samples;
        int channels = Mathf.Max(1, _micClip.channels);
        if (total <= 0)
            return null;
        int available = pos - _micReadPos;
        if (available < 0)
            available += total;
        if (available <= 0)
            return null;

        var buf = new float[available * channels];
        int firstPart = Mathf.Min(available, total - _micReadPos);
        if (firstPart == available)
        {
            _micClip.GetData(buf, _micReadPos);
        }
        else
        {
            var head = new float[firstPart * channels];
            _micClip.GetData(head, _micReadPos);
            var tail = new float[(available - firstPart) * channels];
            _micClip.GetData(tail, 0);
            Array.Copy(head, 0, buf, 0, head.Length);
            Array.Copy(tail, 0, buf, head.Length, tail.Length);
        }
        _micReadPos = pos;
        return AdpcmCodec.Downmix(buf, channels);
    }

    private static float Rms(IReadOnlyList<float> samples)
    {
        if (samples.Count == 0)
            return 0f;
        double sum = 0.0;
        for (int i = 0; i < samples.Count; i++)
            sum += samples[i] * samples[i];
        return (float)Math.Sqrt(sum / samples.Count);
    }

    /// <summary>-50 dBFS → 0，-10 dBFS → 1。</summary>
    private static float LevelFromRms(float rms)
    {
        if (rms <= 1e-6f)
            return 0f;
        float db = 20f * Mathf.Log10(rms);
        return Mathf.Clamp01((db + 50f) / 40f);
    }

    // ---------------------- 分轨与切段 ----------------------

    private sealed class VoiceTrack
    {
        public readonly object Gate = new object();
        /// <summary>音频线程写入、主线程取走的单声道样本。</summary>
        public readonly List<float> Pending = new List<float>();
        public readonly VoiceSegmenter Segmenter = new VoiceSegmenter();
        public string SpeakerId = string.Empty;
        public string SpeakerName = string.Empty;
        public float Distance;
    }

    /// <summary>
    /// 20ms 一帧的能量检测切段：开口前保留 0.3 秒，停顿 0.7 秒或满 15 秒收段，
    /// 有效语音不足 0.3 秒的段丢弃。
    /// </summary>
    private sealed class VoiceSegmenter
    {
        private const float FrameSec = 0.02f;
        private const float PreRollSec = 0.3f;
        private const float HangSec = 0.7f;
        private const float MinVoicedSec = 0.3f;

        private readonly List<float> _frame = new List<float>();
        private readonly List<float> _preRoll = new List<float>();
        private readonly List<float> _segment = new List<float>();
        private bool _inSpeech;
        private float _silence;
        private float _voiced;

        public List<float[]> Feed(float[] mono, int rate)
        {
            var completed = new List<float[]>();
            int frameLen = Mathf.Max(1, Mathf.RoundToInt(rate * FrameSec));
            for (int i = 0; i < mono.Length; i++)
            {
                _frame.Add(mono[i]);
                if (_frame.Count >= frameLen)
                    ProcessFrame(rate, completed);
            }
            return completed;
        }

        public void Reset()
        {
            _frame.Clear();
            _preRoll.Clear();
            _segment.Clear();
            _inSpeech = false;
            _silence = 0f;
            _voiced = 0f;
        }

        private void ProcessFrame(int rate, List<float[]> completed)
        {
            bool speech = Rms(_frame) >= SpeechRmsThreshold;
            float frameSec = _frame.Count / (float)rate;

            if (!_inSpeech)
            {
                _preRoll.AddRange(_frame);
                int maxPre = Mathf.RoundToInt(rate * PreRollSec);
                if (_preRoll.Count > maxPre)
                    _preRoll.RemoveRange(0, _preRoll.Count - maxPre);
                if (speech)
                {
                    _inSpeech = true;
                    _segment.AddRange(_preRoll);
                    _preRoll.Clear();
                    _voiced = frameSec;
                    _silence = 0f;
                }
            }
            else
            {
                _segment.AddRange(_frame);
                if (speech)
                {
                    _voiced += frameSec;
                    _silence = 0f;
                }
                else
                {
                    _silence += frameSec;
                }

                if (_silence >= HangSec || _segment.Count / (float)rate >= MaxSegmentSec)
                {
                    if (_voiced >= MinVoicedSec)
                        completed.Add(_segment.ToArray());
                    _segment.Clear();
                    _inSpeech = false;
                    _silence = 0f;
                    _voiced = 0f;
                }
            }
            _frame.Clear();
        }
    }
}

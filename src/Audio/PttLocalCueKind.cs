namespace PeakCompanion.Audio;

/// <summary>本地按键通话（PTT）的短反馈种类，交给 NativeVoiceHudUI 显示。</summary>
public enum PttLocalCueKind
{
    /// <summary>按下热键，开始监听。</summary>
    Start,
    /// <summary>松开热键，本次语音已发出。</summary>
    EndDispatched,
    /// <summary>轻按一下：请求桌宠推送近期语音缓存。</summary>
    EndQuickTap,
    /// <summary>松开热键，但没有听到有效语音。</summary>
    EndEmpty,
    /// <summary>按住时按 Esc 取消。</summary>
    Cancel,
    /// <summary>桥接未连接，无法按键通话。</summary>
    BridgeOffline,
    /// <summary>没有可用麦克风。</summary>
    NoMicrophone,
}

/*
 * Immutable value describing one local key-press feedback cue; only the kind, session id and key
 * label are required, the rest default to zero or false.
 */
namespace PeakCompanion.Audio;

/// <summary>本地短反馈：描述按键语义。</summary>
public readonly struct PttLocalCue
{
    public readonly PttLocalCueKind Kind;
    public readonly string SessionId;
    public readonly string KeyLabel;
    public readonly int SegmentCount;
    public readonly float HoldSec;
    public readonly bool WorldSupportsSession;

    public PttLocalCue(
        PttLocalCueKind kind,
        string sessionId,
        string keyLabel,
        int segmentCount = 0,
        float holdSec = 0f,
        bool worldSupportsSession = false)
    {
        Kind = kind;
        // Nulls become empty strings, so readers of SessionId and KeyLabel need no null checks.
        SessionId = sessionId ?? string.Empty;
        KeyLabel = keyLabel ?? string.Empty;
        SegmentCount = segmentCount;
        HoldSec = holdSec;
        WorldSupportsSession = worldSupportsSession;
    }
}

/*
 * Defines the JSON payloads for voice events: one utterance with its speaker, its transcript or
 * audio and its push-to-talk segment data, and one push-to-talk state change.
 */
using Newtonsoft.Json;

namespace PeakCompanion.Core
{
    /// <summary>语音转写等可能产生的阶段性事件（共享 schema）。</summary>
    public sealed class VoiceUtterancePayload
    {
        [JsonProperty("distanceMeters")] public float DistanceMeters;
        [JsonProperty("durationMs")] public int DurationMs;
        [JsonProperty("transcript")] public string Transcript;
        /// <summary>
        /// Transcript and AudioWavBase64 have neither an initializer nor null handling, so either
        /// one left unset is written as JSON null.
        /// </summary>
        [JsonProperty("audioWavBase64")] public string AudioWavBase64;
        [JsonProperty("forceWake")] public bool ForceWake;
        /// <summary>
        /// The ptt fields are nullable and omitted when null, so an utterance that never sets them
        /// carries no ptt keys at all.
        /// </summary>
        [JsonProperty("pttSessionId", NullValueHandling = NullValueHandling.Ignore)] public string PttSessionId;
        [JsonProperty("pttSegmentIndex", NullValueHandling = NullValueHandling.Ignore)] public int? PttSegmentIndex;
        [JsonProperty("pttFinal", NullValueHandling = NullValueHandling.Ignore)] public bool? PttFinal;

        [JsonProperty("utteranceId")] public string UtteranceId = string.Empty;
        [JsonProperty("speakerRole")] public string SpeakerRole = "teammate";
        [JsonProperty("speakerId")] public string SpeakerId = string.Empty;
        [JsonProperty("speakerName")] public string SpeakerName = string.Empty;
        /// <summary>
        /// SampleRate defaults to 16000, so a sender that never sets it declares 16 kHz audio.
        /// </summary>
        [JsonProperty("sampleRate")] public int SampleRate = 16000;
    }

    /// <summary>
    /// Push-to-Talk state payload.
    /// </summary>
    public sealed class VoicePttStatePayload
    {
        [JsonProperty("segmentCount", NullValueHandling = NullValueHandling.Ignore)] public int? SegmentCount;
        [JsonProperty("sessionId")] public string SessionId = string.Empty;
        [JsonProperty("phase")] public string Phase = "start";
        [JsonProperty("speakerRole")] public string SpeakerRole = "player";
        /// <summary>
        /// These defaults describe the local player as the speaker, while VoiceUtterancePayload
        /// defaults to the teammate role.
        /// </summary>
        [JsonProperty("speakerId")] public string SpeakerId = "player:local";
        [JsonProperty("speakerName")] public string SpeakerName = "玩家";
        [JsonProperty("quickTap", NullValueHandling = NullValueHandling.Ignore)] public bool? QuickTap;
        [JsonProperty("holdMs", NullValueHandling = NullValueHandling.Ignore)] public int? HoldMs;
    }
}

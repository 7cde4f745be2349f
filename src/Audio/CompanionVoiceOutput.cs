/*
 * Plays speech audio on a Unity AudioSource attached to the same GameObject. Base64 text is
 * decoded to bytes, the bytes are parsed as a WAV into normalized float samples, and the samples
 * are wrapped in a padded AudioClip that replaces any clip already playing. Initialize must run
 * first to obtain the AudioSource; until then the byte and sample play methods return false with
 * an error. A shared unscaled-time deadline, extended by each playback or incoming-voice notice,
 * tells callers when short bubble sounds should stay quiet.
 */
using System;
using BepInEx.Logging;
using UnityEngine;

namespace PeakCompanion.Audio;

/// <summary>
/// 一个 AudioSource 包装：把服务器 TTS 合成的 WAV（base64）拿去本地播放。
/// 播放新语音前会停掉当前 clip。
/// </summary>
public sealed class CompanionVoiceOutput : MonoBehaviour
{
    /// <summary>
    /// Found or added in Initialize; null until then, and the byte and sample play paths refuse to
    /// run without it.
    /// </summary>
    private AudioSource _source;
    /// <summary>
    /// The clip built by TryPlayPcmSamples; StopAndReleaseClip destroys it before the next clip is
    /// created and when the component is destroyed.
    /// </summary>
    private AudioClip _activeClip;
    private ManualLogSource _log;

    /// <summary>
    /// When false, play methods fail with an error, NotifyVoiceIncoming does nothing, and
    /// ApplySettings stops current playback.
    /// </summary>
    private bool _enabled = true;
    private float _volume = 0.85f;
    /// <summary>
    /// Deadline in unscaled time, so pausing or slowing game time does not stretch the suppression
    /// window.
    /// </summary>
    private float _suppressBlipsUntil;

    /// <summary>主播放器是否正在占用 AudioSource。</summary>
    public bool IsPlaying => _source != null && _source.isPlaying;

    /// <summary>主语音 / 语音预告在播放时，气泡 verb 与短兜底 blip 应让路。</summary>
    public bool ShouldSuppressBubbleBlips => IsPlaying || Time.unscaledTime < _suppressBlipsUntil;

    /// <summary>收到元数据时提前遮蔽气泡 verb（语音就绪前的空档）。</summary>
    public void NotifyVoiceIncoming(float graceSec = 2.5f)
    {
        if (!_enabled)
            return;
        // Mathf.Max keeps any later deadline already set, so a notice can only extend suppression;
        // the grace is clamped to 0.3..8 seconds, e.g. 20 becomes 8.
        _suppressBlipsUntil = Mathf.Max(_suppressBlipsUntil, Time.unscaledTime + Mathf.Clamp(graceSec, 0.3f, 8f));
    }

    public void Initialize(bool enabled, float volume, ManualLogSource log)
    {
        _enabled = enabled;
        _volume = Mathf.Clamp01(volume);
        _log = log;
        // Reuses an AudioSource already on the GameObject instead of adding a second one.
        _source = gameObject.GetComponent<AudioSource>();
        if (_source == null)
            _source = gameObject.AddComponent<AudioSource>();
        CompanionSfxSynth.ConfigureSpatialGameSource(_source, _volume);
        // Set after the shared configuration call, so the final priority is 0 whatever that call
        // did.
        _source.priority = 0; // 最高优先级，别被游戏音效抢走
    }

    public void ApplySettings(bool enabled, float volume)
    {
        _enabled = enabled;
        _volume = Mathf.Clamp01(volume);
        if (_source != null)
        {
            // Takes effect on a clip already playing; later plays reapply _volume unless given an
            // override.
            _source.volume = _volume;
            CompanionSfxSynth.TryBindGameMixer(_source);
            // Disabling cuts the current voice at once, but the clip object is kept until the next
            // StopAndReleaseClip.
            if (!_enabled && _source.isPlaying)
                _source.Stop();
        }
    }

    /// <summary>
    /// 服务器推送的 <c>audioWavBase64</c>：解码 WAV → AudioClip → 播放。
    /// 成功返回 true；失败返回 false 并把原因放进 <paramref name="error"/>。
    /// </summary>
    public bool TryPlayWavBase64(string wavBase64, float? volumeOverride, out string error)
    {
        error = null;
        if (!_enabled)
        {
            error = "游戏内独立语音输出已在配置中禁用。";
            return false;
        }
        if (string.IsNullOrWhiteSpace(wavBase64))
        {
            error = "audioWavBase64 为空。";
            return false;
        }

        // Malformed base64 throws, and the exception message is returned through error instead of
        // propagating.
        try
        {
            byte[] wav = Convert.FromBase64String(wavBase64);
            return TryPlayWavBytes(wav, volumeOverride, out error);
        }
        catch (Exception ex)
        {
            error = "Base64 解码失败: " + ex.Message;
            return false;
        }
    }

    public bool TryPlayWavBytes(byte[] wavBytes, float? volumeOverride, out string error)
    {
        error = null;
        if (!_enabled || _source == null)
        {
            error = "游戏内语音 AudioSource 未就绪或已禁用。";
            return false;
        }

        // A decoding failure returns the decoder's error text unchanged.
        if (!TryDecodePcm16Wav(wavBytes, out float[] samples, out int channels, out int sampleRate, out error))
            return false;
        return TryPlayPcmSamples(samples, channels, sampleRate, volumeOverride, out error);
    }

    public bool TryPlayPcmSamples(float[] samples, int channels, int sampleRate, float? volumeOverride, out string error)
    {
        error = null;
        if (!_enabled || _source == null)
        {
            error = "游戏内语音 AudioSource 未就绪或已禁用。";
            return false;
        }

        if (samples == null || samples.Length == 0 || channels <= 0 || sampleRate <= 0)
        {
            error = "PCM 音频样本为空或参数无效。";
            return false;
        }

        try
        {
            // The previous clip is stopped and destroyed first, so new speech cuts off old speech
            // and only one voice clip exists at a time.
            StopAndReleaseClip("new_clip");
            // Adds about 60 ms of trailing silence, capped at a quarter second; at 24000 Hz that
            // is 1440 frames, at 16000 Hz 960 frames.
            int tailPadFrames = Mathf.Clamp(Mathf.RoundToInt(sampleRate * 0.06f), 0, sampleRate / 4);
            // Integer division drops a trailing partial frame; e.g. 1001 stereo samples give 500
            // frames.
            int frames = samples.Length / channels;
            int padded = frames + tailPadFrames;
            float[] playbackSamples = samples;
            if (tailPadFrames > 0)
            {
                // A new float array starts zeroed, so the copied speech is followed by silent
                // padding frames.
                playbackSamples = new float[padded * channels];
                Array.Copy(samples, 0, playbackSamples, 0, frames * channels);
            }

            // The clip length counts padded frames; the false argument means all data is supplied
            // at once with SetData rather than streamed.
            _activeClip = AudioClip.Create("PeakCompanionVoice", padded, channels, sampleRate, false);
            _activeClip.SetData(playbackSamples, 0);

            CompanionSfxSynth.TryBindGameMixer(_source);
            _source.priority = 0;
            _source.volume = volumeOverride.HasValue ? Mathf.Clamp01(volumeOverride.Value) : _volume;
            _source.clip = _activeClip;
            _source.Play();

            // Duration uses the unpadded frames: 72000 frames at 24000 Hz is 3.0 s, giving 3.45 s
            // of suppression, clamped to 0.5..35 s. This assignment replaces any longer deadline
            // set by NotifyVoiceIncoming.
            float playbackSeconds = frames / (float)sampleRate;
            _suppressBlipsUntil = Time.unscaledTime
                                  + Mathf.Clamp(playbackSeconds + 0.45f, 0.5f, 35f);
            _log?.LogInfo($"[Audio:Voice] 播放伴侣语音（时长={playbackSeconds:F2}s, {sampleRate}Hz, {channels}ch, src={gameObject.name}）");
            return true;
        }
        catch (Exception ex)
        {
            error = "创建或播放游戏内语音 AudioClip 失败: " + ex.Message;
            // Failures creating or filling the clip are logged as warnings and reported through
            // error rather than thrown.
            _log?.LogWarning("[Audio] " + error);
            return false;
        }
    }

    public void StopAndReleaseClip(string reason = null)
    {
        if (_source != null && _source.isPlaying)
        {
            // Read before Stop, because the log reports how far playback got.
            float playedSec = _source.time;
            float clipLen = _activeClip != null ? _activeClip.length : 0f;
            // Logs only real interruptions: clips longer than 0.25 s stopped more than 0.15 s
            // before their end.
            if (clipLen > 0.25f && playedSec < clipLen - 0.15f)
            {
                _log?.LogInfo($"[Audio:Voice] 中途停止伴侣语音（进度={playedSec:F2}s/{clipLen:F2}s, reason={reason ?? "unspecified"}, src={gameObject.name}）");
            }

            _source.Stop();
        }
        // The source's reference is cleared even when nothing was playing, before the clip object
        // is destroyed.
        if (_source != null)
            _source.clip = null;
        if (_activeClip != null)
        {
            // A clip made with AudioClip.Create is a Unity object that garbage collection does not
            // free, so each replaced clip is destroyed explicitly.
            UnityEngine.Object.Destroy(_activeClip);
            _activeClip = null;
        }
    }

    private void OnDestroy() => StopAndReleaseClip();

    // ---------------------- WAV 解码 ----------------------

    public static bool TryDecodePcm16Wav(byte[] wav, out float[] samples, out int channels, out int sampleRate, out string error)
    {
        // These defaults stand when no readable fmt chunk comes before data: mono, 16000 Hz,
        // 16-bit PCM.
        samples = null;
        channels = 1;
        sampleRate = 16000;
        error = null;

        // 44 bytes is the size of a minimal canonical WAV header.
        if (wav == null || wav.Length < 44)
        {
            error = "WAV 数据长度不足 44 字节。";
            return false;
        }

        // "RIFF" .... "WAVE"
        if (wav[0] != 'R' || wav[1] != 'I' || wav[2] != 'F' || wav[3] != 'F'
            || wav[8] != 'W' || wav[9] != 'A' || wav[10] != 'V' || wav[11] != 'E')
        {
            error = "不是有效的 RIFF/WAVE 头。";
            return false;
        }

        // The chunk walk starts after the 12-byte RIFF/WAVE header; each chunk has a 4-byte ASCII
        // id followed by a 32-bit size.
        int pos = 12;
        int bitsPerSample = 16;
        ushort audioFormat = 1;

        int dataOffset = -1;
        int dataLen = 0;

        // The walk stops at the data chunk, so an fmt chunk placed after data is never read.
        while (pos + 8 <= wav.Length)
        {
            string chunkId = System.Text.Encoding.ASCII.GetString(wav, pos, 4);
            uint chunkSize = BitConverter.ToUInt32(wav, pos + 4);
            pos += 8;

            if (chunkId == "data")
            {
                dataOffset = pos;
                int declaredDataLen = wav.Length - pos;
                // The declared size is distrusted when it leaves at least 16 trailing bytes whose
                // first four are not a recognized chunk id.
                var sizeCollidesWithTrailingChunk = chunkSize > 0
                                                      && chunkSize < (uint)declaredDataLen
                                                      && (declaredDataLen - (int)chunkSize) >= 16
                                                      && !LooksLikeKnownTrailingRiffChunk(wav, pos + (int)chunkSize);
                // In these cases the data length becomes all remaining bytes; e.g. a declared size
                // of 0 with 32000 bytes left yields 32000.
                if (chunkSize == 0u
                    || chunkSize == uint.MaxValue
                    || chunkSize >= 0x7FFFFF00u
                    || chunkSize > (uint)declaredDataLen
                    || sizeCollidesWithTrailingChunk)
                {
                    dataLen = declaredDataLen;
                }
                else
                {
                    dataLen = (int)chunkSize;
                }
                break;
            }

            // A non-data chunk that overruns the buffer ends the walk with dataOffset still -1, so
            // the call fails below.
            if (chunkSize > (uint)(wav.Length - pos))
                break;

            int size = (int)chunkSize;

            // Reads format tag, channels, sample rate and bits per sample at offsets 0, 2, 4 and
            // 14; the fields in between are ignored.
            if (chunkId == "fmt " && size >= 16)
            {
                audioFormat    = BitConverter.ToUInt16(wav, pos);
                channels       = BitConverter.ToInt16(wav, pos + 2);
                sampleRate     = BitConverter.ToInt32(wav, pos + 4);
                bitsPerSample  = BitConverter.ToInt16(wav, pos + 14);
                if (audioFormat == 0xFFFE && size >= 40)
                {
                    // WAVE_FORMAT_EXTENSIBLE：真实编码藏在 SubFormat GUID 的前两个字节。
                    audioFormat = BitConverter.ToUInt16(wav, pos + 24);
                }
            }

            // E.g. a 17-byte chunk advances 18 bytes.
            pos += size + (size & 1); // chunk 之间按 2 字节对齐
        }

        // Only 16-bit or 8-bit integer PCM and 32-bit float decode; everything else is rejected.
        bool isPcm16 = audioFormat == 1 && bitsPerSample == 16;
        bool isPcm8 = audioFormat == 1 && bitsPerSample == 8;
        bool isFloat32 = audioFormat == 3 && bitsPerSample == 32;
        if (!isPcm16 && !isPcm8 && !isFloat32)
        {
            error = $"不支持的 WAV 编码格式（format={audioFormat}, bits={bitsPerSample}）。";
            return false;
        }

        if (channels <= 0 || channels > 2 || sampleRate < 8000 || sampleRate > 96000)
        {
            error = $"无效采样参数（channels={channels}, sampleRate={sampleRate}）。";
            return false;
        }

        int bytesPerSample = Math.Max(1, bitsPerSample / 8);
        int frameBytes = Math.Max(1, channels * bytesPerSample);
        // Trims a partial trailing frame: stereo 16-bit frames are 4 bytes, so 1003 bytes become
        // 1000, i.e. 500 samples.
        dataLen -= dataLen % frameBytes;
        if (dataOffset < 0 || dataLen < frameBytes)
        {
            error = "未找到 WAV data 块。";
            return false;
        }
        int sampleCount = dataLen / bytesPerSample;
        samples = new float[sampleCount];

        if (isPcm16)
        {
            for (int i = 0; i < sampleCount; i++)
            {
                short pcm = BitConverter.ToInt16(wav, dataOffset + i * 2);
                // Dividing by 32768 maps -32768 to exactly -1 and 32767 to just under 1.
                samples[i] = pcm / 32768f;
            }
        }
        else if (isFloat32)
        {
            for (int i = 0; i < sampleCount; i++)
            {
                float v = BitConverter.ToSingle(wav, dataOffset + i * 4);
                // Non-finite values become silence; others are clamped to -1..1.
                samples[i] = float.IsNaN(v) || float.IsInfinity(v) ? 0f : Mathf.Clamp(v, -1f, 1f);
            }
        }
        else
        {
            for (int i = 0; i < sampleCount; i++)
                samples[i] = (wav[dataOffset + i] - 128) / 128f;
        }

        return true;
    }

    private static bool LooksLikeKnownTrailingRiffChunk(byte[] wav, int offset)
    {
        // Needs room for a full 8-byte chunk header at the offset.
        if (wav == null || offset < 0 || offset + 8 > wav.Length)
            return false;

        string chunkId = System.Text.Encoding.ASCII.GetString(wav, offset, 4);
        return chunkId == "LIST" || chunkId == "fact" || chunkId == "cue " || chunkId == "smpl"
               || chunkId == "JUNK" || chunkId == "id3 " || chunkId == "ID3 " || chunkId == "PEAK"
               || chunkId == "bext" || chunkId == "DISP" || chunkId == "inst" || chunkId == "plst"
               || chunkId == "labl" || chunkId == "note" || chunkId == "ltxt";
    }
}

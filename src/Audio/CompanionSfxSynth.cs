using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Audio;

namespace PeakCompanion.Audio;

/// <summary>
/// 伴侣程序化音效：气泡出现的轻点声与逐字电子音（blip），全部在代码里合成为 AudioClip，
/// 从伴侣身上的 3D 音源播放，并挂到游戏自己的混音器上。
/// </summary>
public sealed class CompanionSfxSynth : MonoBehaviour
{
    private const int SampleRate = 44100;
    private const float PopVolumeScale = 0.55f;
    private const float BlipVolumeScale = 0.32f;

    /// <summary>blip 音高阶梯（半音），同一个字总落在同一级，读起来有固定的“口音”。</summary>
    private static readonly int[] BlipSemitoneSteps = { 0, 2, 4, 5, 7, 9 };

    private static AudioMixerGroup _cachedGameMixerGroup;
    private static float _nextMixerScanAt = -999f;

    private AudioSource _source;
    private AudioClip _popClip;
    private readonly Dictionary<string, AudioClip[]> _blipBanks = new(StringComparer.Ordinal);
    private ManualLogSource _log;
    private bool _enabled = true;
    private float _volume = 0.85f;

    /// <summary>
    /// pluginDir 为 null 时（远端伴侣代理）同样可用：音效全部在代码里合成，不读取文件。
    /// </summary>
    public void Initialize(string pluginDir, bool enable, float volume, ManualLogSource log)
    {
        _log = log;
        _enabled = enable;
        _volume = Mathf.Clamp01(volume);

        // 独立子物体上的音源：CompanionVoiceOutput 会复用本物体上的 AudioSource，
        // 分开放才不会让语音的 Stop() 掐掉音效。
        if (_source == null)
        {
            var sfxGo = new GameObject("CompanionSfx");
            sfxGo.transform.SetParent(transform, false);
            _source = sfxGo.AddComponent<AudioSource>();
        }
        ConfigureSpatialGameSource(_source, _volume);

        if (_popClip == null)
            _popClip = SynthesizePop();
    }

    public void ApplySettings(bool enable, float volume)
    {
        _enabled = enable;
        _volume = Mathf.Clamp01(volume);
        if (_source != null)
        {
            _source.volume = _volume;
            TryBindGameMixer(_source);
            if (!_enabled && _source.isPlaying)
                _source.Stop();
        }
    }

    /// <summary>气泡弹出时的一声轻点。</summary>
    public void PlayBubblePop()
    {
        if (!_enabled || _source == null || _popClip == null)
            return;
        _source.PlayOneShot(_popClip, PopVolumeScale);
    }

    /// <summary>逐字电子音：音色随表情变化，音高按字符落在固定阶梯上。标点与空白不发声。</summary>
    public void PlayCharacterBlip(char ch, string expression)
    {
        if (!_enabled || _source == null)
            return;
        if (char.IsWhiteSpace(ch) || char.IsPunctuation(ch) || char.IsSymbol(ch) || char.IsControl(ch))
            return;

        string timbre = ResolveTimbre(expression);
        if (!_blipBanks.TryGetValue(timbre, out AudioClip[] bank))
        {
            bank = SynthesizeBlipBank(timbre);
            _blipBanks[timbre] = bank;
        }

        int step = (char.ToLowerInvariant(ch) * 7) % bank.Length;
        AudioClip clip = bank[step];
        if (clip != null)
            _source.PlayOneShot(clip, BlipVolumeScale);
    }

    /// <summary>
    /// 把音源设成游戏里的 3D 声源：不自动播放、全 3D、对数衰减、无多普勒，并挂到游戏混音器。
    /// </summary>
    public static void ConfigureSpatialGameSource(AudioSource src, float volume)
    {
        if (src == null)
            return;
        src.playOnAwake = false;
        src.loop = false;
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Logarithmic;
        src.minDistance = 1.5f;
        src.maxDistance = 45f;
        src.dopplerLevel = 0f;
        src.spread = 0f;
        src.volume = Mathf.Clamp01(volume);
        TryBindGameMixer(src);
    }

    /// <summary>
    /// 把音源接到游戏自己的混音器分组（优先名字含 SFX 的分组），这样游戏音量设置对伴侣同样生效。
    /// 找不到时音源直接输出。
    /// </summary>
    public static void TryBindGameMixer(AudioSource src)
    {
        if (src == null || src.outputAudioMixerGroup != null)
            return;

        AudioMixerGroup group = ResolveGameMixerGroup();
        if (group != null)
            src.outputAudioMixerGroup = group;
    }

    private static AudioMixerGroup ResolveGameMixerGroup()
    {
        if (_cachedGameMixerGroup != null)
            return _cachedGameMixerGroup;
        // 找不到时每 5 秒（真实时间）才重新扫描一次。
        if (Time.unscaledTime < _nextMixerScanAt)
            return null;
        _nextMixerScanAt = Time.unscaledTime + 5f;

        try
        {
            AudioMixerGroup fallback = null;
            foreach (AudioSource other in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
            {
                AudioMixerGroup g = other != null ? other.outputAudioMixerGroup : null;
                if (g == null)
                    continue;
                if (g.name != null && g.name.IndexOf("sfx", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _cachedGameMixerGroup = g;
                    return g;
                }
                if (fallback == null)
                    fallback = g;
            }
            _cachedGameMixerGroup = fallback;
        }
        catch
        {
            _cachedGameMixerGroup = null;
        }
        return _cachedGameMixerGroup;
    }

    private void OnDestroy()
    {
        if (_popClip != null)
            Destroy(_popClip);
        foreach (AudioClip[] bank in _blipBanks.Values)
        {
            foreach (AudioClip clip in bank)
            {
                if (clip != null)
                    Destroy(clip);
            }
        }
        _blipBanks.Clear();
    }

    // ---------------------- 合成 ----------------------

    private static string ResolveTimbre(string expression)
    {
        string e = string.IsNullOrWhiteSpace(expression) ? "neutral" : expression.Trim().ToLowerInvariant();
        switch (e)
        {
            case "happy":
            case "cheer":
            case "excited":
                return "happy";
            case "worried":
            case "nervous":
            case "warn":
            case "sad":
                return "worried";
            case "angry":
            case "annoyed":
            case "mad":
                return "angry";
            case "surprised":
                return "surprised";
            case "scout":
            case "thinking":
                return "thinking";
            default:
                return "neutral";
        }
    }

    /// <summary>约 70ms 的“啵”：正弦从 900Hz 下滑到 380Hz，指数衰减，开头带一点噪声 click。</summary>
    private static AudioClip SynthesizePop()
    {
        int n = Mathf.RoundToInt(SampleRate * 0.07f);
        var data = new float[n];
        var rng = new System.Random(1729);
        double phase = 0.0;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)SampleRate;
            float k = i / (float)n;
            float freq = Mathf.Lerp(900f, 380f, Mathf.Sqrt(k));
            phase += 2.0 * Math.PI * freq / SampleRate;
            float env = Mathf.Exp(-t * 55f) * Mathf.Clamp01(i / (SampleRate * 0.002f));
            float click = i < SampleRate * 0.004f ? (float)(rng.NextDouble() * 2.0 - 1.0) * 0.25f : 0f;
            data[i] = (Mathf.Sin((float)phase) * 0.8f + click) * env;
        }
        return CreateClip("PeakCompanionSfx_Pop", data);
    }

    private static AudioClip[] SynthesizeBlipBank(string timbre)
    {
        float baseHz;
        float squareMix;
        float glide;
        switch (timbre)
        {
            case "happy": baseHz = 760f; squareMix = 0.35f; glide = 1.04f; break;
            case "worried": baseHz = 520f; squareMix = 0.05f; glide = 0.94f; break;
            case "angry": baseHz = 410f; squareMix = 0.6f; glide = 0.97f; break;
            case "surprised": baseHz = 840f; squareMix = 0.2f; glide = 1.12f; break;
            case "thinking": baseHz = 580f; squareMix = 0.1f; glide = 1f; break;
            default: baseHz = 640f; squareMix = 0.2f; glide = 1f; break;
        }

        var bank = new AudioClip[BlipSemitoneSteps.Length];
        for (int s = 0; s < BlipSemitoneSteps.Length; s++)
        {
            float hz = baseHz * Mathf.Pow(2f, BlipSemitoneSteps[s] / 12f);
            bank[s] = SynthesizeBlip($"PeakCompanionSfx_Blip_{timbre}_{s}", hz, squareMix, glide);
        }
        return bank;
    }

    /// <summary>约 45ms 的短音：正弦与方波按比例混合，音高可轻微上扬/下沉，首尾各 3ms 淡入淡出。</summary>
    private static AudioClip SynthesizeBlip(string name, float hz, float squareMix, float glide)
    {
        int n = Mathf.RoundToInt(SampleRate * 0.045f);
        int fade = Mathf.RoundToInt(SampleRate * 0.003f);
        var data = new float[n];
        double phase = 0.0;
        for (int i = 0; i < n; i++)
        {
            float k = i / (float)n;
            float freq = hz * Mathf.Lerp(1f, glide, k);
            phase += 2.0 * Math.PI * freq / SampleRate;
            float sine = Mathf.Sin((float)phase);
            float square = sine >= 0f ? 1f : -1f;
            float env = Mathf.Min(1f, Mathf.Min(i / (float)fade, (n - 1 - i) / (float)fade)) * Mathf.Lerp(1f, 0.55f, k);
            data[i] = Mathf.Lerp(sine, square * 0.6f, squareMix) * env * 0.7f;
        }
        return CreateClip(name, data);
    }

    private static AudioClip CreateClip(string name, float[] data)
    {
        AudioClip clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
        clip.SetData(data, 0);
        return clip;
    }
}

// Stand-in for UnityEngine's AudioClip, AudioSource, AudioListener, AudioSettings and UnityEngine.Audio's mixer
// types (the engine is not available here): no sound is output. Clip sample data is real (Create, GetData,
// SetData, length); a source keeps what it was given and counts as playing from Play() until the clip's length has
// passed in unscaled time (for ever when looping); PlayOneShot is recorded in HostPlayedOneShots (the latest 256).
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public static class AudioSettings
    {
        public static int outputSampleRate { get; set; } = 48000;
    }

    public sealed class AudioClip : Object
    {
        float[] m_Data;

        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                m_Data = new float[lengthSamples * channels]
            };
        }

        /// <summary>Reads interleaved samples from the sample frame offsetSamples, wrapping at the end of the clip.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || m_Data.Length == 0) return false;
            int start = ((offsetSamples * channels) % m_Data.Length + m_Data.Length) % m_Data.Length;
            for (int i = 0; i < data.Length; i++) data[i] = m_Data[(start + i) % m_Data.Length];
            return true;
        }

        /// <summary>Writes interleaved samples from the sample frame offsetSamples, wrapping at the end of the clip.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || m_Data.Length == 0) return false;
            int start = ((offsetSamples * channels) % m_Data.Length + m_Data.Length) % m_Data.Length;
            int n = Math.Min(data.Length, m_Data.Length);
            for (int i = 0; i < n; i++) m_Data[(start + i) % m_Data.Length] = data[i];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        readonly List<KeyValuePair<AudioClip, float>> m_OneShots = new List<KeyValuePair<AudioClip, float>>();
        bool m_Playing;
        float m_StartedAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        const int MaxRecordedOneShots = 256;

        /// <summary>Host API: the latest PlayOneShot calls (up to 256) as (clip, volumeScale), oldest first.</summary>
        public IReadOnlyList<KeyValuePair<AudioClip, float>> HostPlayedOneShots => m_OneShots;

        void Awake()
        {
            if (playOnAwake && clip != null) Play();
        }

        float Elapsed => (Time.unscaledTime - m_StartedAt) * Math.Abs(pitch);

        public bool isPlaying
        {
            get
            {
                if (!m_Playing || clip == null) return false;
                if (loop) return true;
                if (Elapsed >= clip.length) m_Playing = false;
                return m_Playing;
            }
        }

        /// <summary>Playback position in seconds.</summary>
        public float time
        {
            get
            {
                if (!isPlaying) return 0f;
                float t = Elapsed;
                return loop && clip.length > 0f ? t % clip.length : t;
            }
            set => m_StartedAt = Time.unscaledTime - value / Math.Max(0.0001f, Math.Abs(pitch));
        }

        public void Play()
        {
            if (clip == null) return;
            m_Playing = true;
            m_StartedAt = Time.unscaledTime;
        }

        public void Stop() => m_Playing = false;

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            m_OneShots.Add(new KeyValuePair<AudioClip, float>(clip, volumeScale));
            if (m_OneShots.Count > MaxRecordedOneShots) m_OneShots.RemoveAt(0);
        }
    }

    public sealed class AudioListener : Behaviour { }
}

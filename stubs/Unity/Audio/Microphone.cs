// Stand-in for UnityEngine's Microphone (the engine is not available here): there is no sound card. The host
// names the one device (Microphone.HostSetDevice; none set means no devices) and feeds it samples
// (Microphone.HostFeed); Start returns a clip that is the recording buffer, and GetPosition/End/IsRecording follow
// what was fed, looping at the buffer's end when asked to.
using System;

namespace UnityEngine
{
    public static class Microphone
    {
        static readonly object s_Lock = new object();
        static string s_Device;
        static AudioClip s_Clip;
        static bool s_Loop;
        static bool s_Recording;
        static int s_Position;

        public static string[] devices
        {
            get { lock (s_Lock) return s_Device != null ? new[] { s_Device } : new string[0]; }
        }

        /// <summary>Host API: the one input device the system has (null or empty: none). A recording on
        /// another device ends.</summary>
        public static void HostSetDevice(string name)
        {
            lock (s_Lock)
            {
                string device = string.IsNullOrEmpty(name) ? null : name;
                if (device != s_Device) s_Recording = false;
                s_Device = device;
            }
        }

        /// <summary>Host API: the device hears these mono samples (at the recording's frequency). They are
        /// written into the recording buffer at the current position; ignored when nothing records.</summary>
        public static void HostFeed(float[] samples)
        {
            if (samples == null) return;
            lock (s_Lock)
            {
                if (!s_Recording || s_Clip == null) return;
                int total = s_Clip.samples;
                int channels = s_Clip.channels;
                int frames = samples.Length;
                if (!s_Loop) frames = Math.Min(frames, total - s_Position);
                if (frames <= 0) return;
                var interleaved = new float[Math.Min(frames, total) * channels];
                int skip = frames - interleaved.Length / channels; // more than one buffer: only the last one stays
                for (int i = 0; i < interleaved.Length / channels; i++)
                    for (int c = 0; c < channels; c++) interleaved[i * channels + c] = samples[skip + i];
                s_Clip.SetData(interleaved, (s_Position + skip) % total);
                s_Position += frames;
                if (s_Position >= total)
                {
                    if (s_Loop) s_Position %= total;
                    else
                    {
                        s_Position = total;
                        s_Recording = false;
                    }
                }
            }
        }

        static bool Matches(string deviceName) => s_Device != null && (string.IsNullOrEmpty(deviceName) || deviceName == s_Device);

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            lock (s_Lock)
            {
                if (!Matches(deviceName)) return null;
                if (lengthSec <= 0 || frequency <= 0) return null;
                s_Clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
                s_Loop = loop;
                s_Position = 0;
                s_Recording = true;
                return s_Clip;
            }
        }

        public static void End(string deviceName)
        {
            lock (s_Lock)
            {
                if (!Matches(deviceName)) return;
                s_Recording = false;
                s_Position = 0;
            }
        }

        public static bool IsRecording(string deviceName)
        {
            lock (s_Lock) return Matches(deviceName) && s_Recording;
        }

        /// <summary>The sample frame the next fed sample goes to; 0 when the device is not recording.</summary>
        public static int GetPosition(string deviceName)
        {
            lock (s_Lock) return Matches(deviceName) && s_Recording ? s_Position : 0;
        }
    }
}

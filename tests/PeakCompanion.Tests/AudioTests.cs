/*
 * Tests the voice path inside a TestHost: companion speech broadcast to the Photon room as ADPCM
 * chunks, a teammate's voice taken from its audio filter and forwarded to the app, and
 * push-to-talk fed from the test microphone. AppClient opens a real WebSocket to the plug-in's
 * private _bridge server and queues every JSON text frame, and VoiceEvents filters those frames by
 * edgeType. Time moves only through host.Run and EngineLoop.RunFrame, so a key press, a microphone
 * feed or an audio buffer takes effect only once a frame has run. The push-to-talk tests set a
 * microphone device and clear it in finally, so later tests start with none.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using PeakCompanion.Audio;
using PeakCompanion.Bridge;
using PeakCompanion.Core;
using PeakCompanion.Network;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PeakCompanion.Tests
{
    public class AudioTests
    {
        // The default [Audio] VoicePushToWakeKey, "Mouse5": the fifth mouse button, KeyCode.Mouse4.
        private static readonly KeyCode PttKey = InputKeyHelper.ParseKey("Mouse5", KeyCode.None);

        /// <summary>
        /// Returns count samples of a 440 Hz sine at the given amplitude, starting at sample index
        /// start, so back-to-back calls continue one wave without a phase jump; for example,
        /// Tone(0, 8000, 16000) is half a second at 16 kHz.
        /// </summary>
        private static float[] Tone(int start, int count, int rate, float amplitude = 0.4f)
        {
            var samples = new float[count];
            for (int i = 0; i < count; i++)
            {
                samples[i] = amplitude * Mathf.Sin(2f * Mathf.PI * 440f * (start + i) / rate);
            }
            return samples;
        }

        [Fact]
        public void CompanionVoiceBroadcastToTheRoomDecodesBackToTheSpokenTone()
        {
            using (var host = new TestHost())
            {
                host.Run(1f);
                // This is half a second of tone, 8000 samples at 16 kHz, wrapped as 16-bit PCM
                // WAV, the form that BroadcastVoiceWav takes.
                byte[] wav = GameVoiceCapture.EncodeWavPcm16(Tone(0, 8000, 16000), 16000);

                PhotonSync.Instance.BroadcastVoiceWav(wav);
                host.Run(0.5f);

                // The chunks of the one voice session, in order: [.., subtype 8, session, index,
                // total, rate, sample count, bytes].
                List<object[]> chunks = PhotonNetwork.SentEvents
                    .Select(e => e.Content as object[])
                    .Where(c => c != null && c.Length == 9 && Convert.ToInt32(c[2]) == 8)
                    .OrderBy(c => Convert.ToInt32(c[4]))
                    .ToList();
                Assert.NotEmpty(chunks);
                // Element 5 is the session's chunk total, so this checks that every chunk of the
                // session was sent.
                Assert.Equal(Convert.ToInt32(chunks[0][5]), chunks.Count);
                int rate = Convert.ToInt32(chunks[0][6]);
                int count = Convert.ToInt32(chunks[0][7]);
                // The 16 kHz input is resampled to 12 kHz before encoding: 8000 × 12000 / 16000
                // gives 6000 samples, still half a second.
                Assert.Equal(12000, rate);
                Assert.Equal(6000, count);

                // The byte payloads, joined in index order, form one IMA ADPCM stream that must
                // decode to exactly count samples.
                byte[] blob = chunks.SelectMany(c => (byte[])c[8]).ToArray();
                float[] decoded = AdpcmCodec.DecodeImaAdpcm(blob, count);
                Assert.Equal(count, decoded.Length);
                // The reference is the same 440 Hz tone generated directly at 12 kHz, so the check
                // covers resampling and ADPCM together; an RMS error under 0.01 against an
                // amplitude of 0.4 is about 2.5%.
                float[] expected = Tone(0, count, rate);
                double sq = 0;
                for (int i = 0; i < count; i++)
                {
                    sq += (decoded[i] - expected[i]) * (decoded[i] - expected[i]);
                }
                Assert.True(Math.Sqrt(sq / count) < 0.01, "rms error " + Math.Sqrt(sq / count));
            }
        }

        [Fact]
        public void TeammatesVoiceReachesTheAppAsTheirOwnUtterance()
        {
            using (var host = new TestHost())
            using (var app = new AppClient(host))
            {
                // This adds a remote player named Ana with a built character two metres to the
                // left, whose voice handler is found below.
                Character mate = PeakCompanion.Example.HostWorld.BuildCharacter("Ana", new Vector3(-2f, 0f, -1f), PhotonNetwork.HostAddRemotePlayer("Ana"));
                host.Run(0.7f);

                // The engine's audio callback passes a second of the teammate's voice, then silence, through
                // its voice handler's filter: stereo at the output rate.
                var voice = mate.GetComponentInChildren<CharacterVoiceHandler>(false);
                // OnAudioFilterRead is private and normally called by the engine; reflection
                // invokes it directly with interleaved buffers.
                MethodInfo filter = typeof(CharacterVoiceHandler).GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.NonPublic);
                int rate = AudioSettings.outputSampleRate;
                // There are 120 buffers of rate/60 samples each, for example 800 at 48 kHz.
                // Buffers 0 to 59 carry one second of tone, each starting at frame * rate / 60 so
                // the phase runs on, and buffers 60 to 119 are silence.
                for (int frame = 0; frame < 120; frame++)
                {
                    float[] mono = frame < 60 ? Tone(frame * rate / 60, rate / 60, rate) : new float[rate / 60];
                    // Each mono sample is doubled into left and right, which matches the channel
                    // count of 2 passed as the second argument.
                    filter.Invoke(voice, new object[] { mono.SelectMany(v => new[] { v, v }).ToArray(), 2 });
                    // One 1/60 s engine frame follows each buffer, keeping audio and game time in
                    // step: 120 buffers make 2 s.
                    EngineLoop.RunFrame(1f / 60f);
                }

                // Single() requires exactly one voice event, so the second of tone must arrive as
                // one utterance.
                JToken utterance = app.VoiceEvents(1).Single()["data"];
                Assert.Equal("teammate", (string)utterance["speakerRole"]);
                Assert.Equal("teammate:2", (string)utterance["speakerId"]);
                Assert.True(CompanionVoiceOutput.TryDecodePcm16Wav(Convert.FromBase64String((string)utterance["audioWavBase64"]),
                    out float[] heard, out _, out int heardRate, out string error), error);
                // Samples above 0.01 in magnitude count as voiced and must add up to about one
                // second at the heard rate. A sine spends a little time near zero, which is why
                // the lower bound is 0.9. The peak must also stay near the 0.4 amplitude, so the
                // voice is neither cut short, stretched nor rescaled.
                float[] loud = heard.Where(v => Math.Abs(v) > 0.01f).ToArray();
                Assert.InRange(loud.Length / (float)heardRate, 0.9f, 1.05f);
                Assert.InRange(loud.Max(), 0.38f, 0.42f);
            }
        }

        // The companion app's side of the bridge: a WebSocket client that keeps every text frame.
        private sealed class AppClient : IDisposable
        {
            private readonly ClientWebSocket _socket = new ClientWebSocket();
            private readonly CancellationTokenSource _stop = new CancellationTokenSource();
            public readonly ConcurrentQueue<JObject> Frames = new ConcurrentQueue<JObject>();

            public AppClient(TestHost host)
            {
                // The plug-in keeps its server in the private _bridge field; Port is the port it
                // actually bound.
                var bridge = (LocalBridgeServer)typeof(Plugin).GetField("_bridge", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(host.Plugin);
                // A failed handshake throws from Wait; a handshake still pending after 5 s is
                // caught by the ClientCount check below.
                _socket.ConnectAsync(new Uri($"ws://127.0.0.1:{bridge.Port}/"), _stop.Token).Wait(5000);
                // The receive loop runs in the background and is never awaited; it ends on cancel,
                // on close or on any exception.
                _ = ReceiveAsync();
                // The server may register the client shortly after the handshake, so this polls up
                // to 200 × 10 ms = 2 s.
                for (int i = 0; i < 200 && bridge.ClientCount == 0; i++)
                {
                    Thread.Sleep(10);
                }
                Assert.Equal(1, bridge.ClientCount);
            }

            /// <summary>
            /// Appends decoded fragments until EndOfMessage, then parses the whole text as one
            /// JObject; messages longer than the 64 KiB buffer arrive over several reads.
            /// </summary>
            private async System.Threading.Tasks.Task ReceiveAsync()
            {
                var buffer = new byte[1 << 16];
                var text = new StringBuilder();
                // Cancellation from Dispose, a closed socket or an unparsable frame all end the
                // loop silently.
                try
                {
                    while (!_stop.IsCancellationRequested)
                    {
                        WebSocketReceiveResult r = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), _stop.Token);
                        if (r.MessageType == WebSocketMessageType.Close) return;
                        text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                        if (!r.EndOfMessage) continue;
                        Frames.Enqueue(JObject.Parse(text.ToString()));
                        text.Clear();
                    }
                }
                catch (Exception)
                {
                }
            }

            // Voice events that reached the app so far, waiting a little for the send loop.
            public List<JObject> VoiceEvents(int atLeast)
            {
                // Polls up to 2 s (200 × 10 ms) for at least atLeast voice_ events and, on
                // timeout, returns whatever did arrive so the caller's assertions report the
                // shortfall. Frames is only read, never drained, so each call sees every voice
                // event since connecting; callers use Skip to pass over the earlier ones.
                for (int i = 0; i < 200; i++)
                {
                    List<JObject> voice = Frames.Where(f => (string)f["type"] == "event" && ((string)f["edgeType"]).StartsWith("voice_")).ToList();
                    if (voice.Count >= atLeast) return voice;
                    Thread.Sleep(10);
                }
                return Frames.Where(f => (string)f["type"] == "event" && ((string)f["edgeType"]).StartsWith("voice_")).ToList();
            }

            public void Dispose()
            {
                // Cancelling the token stops the receive loop before the socket is disposed.
                _stop.Cancel();
                _socket.Dispose();
            }
        }

        /// <summary>
        /// Reads the companion's private _isPttListening flag, which the push-to-talk key turns on
        /// and off.
        /// </summary>
        private static bool IsListening() =>
            (bool)typeof(CompanionController).GetField("_isPttListening", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(TestHost.Companion);

        /// <summary>
        /// Changes the key's held state, then runs one 1/60 s frame so Update sees the press or the
        /// release.
        /// </summary>
        private static void Press(TestHost host, KeyCode key, bool held)
        {
            Input.SetKeyState(key, held);
            EngineLoop.RunFrame(1f / 60f);
        }

        [Fact]
        public void PushToTalkQuickTapAsksForTheRecentVoiceAndAHoldSendsTheRecording()
        {
            using (var host = new TestHost())
            using (var app = new AppClient(host))
            {
                // The test device exists only inside this try; without it a press gives the
                // NoMicrophone cue, as the next test shows.
                Microphone.HostSetDevice("Test Mic");
                try
                {
                    var cues = new List<PttLocalCueKind>();
                    // Records the kind of each local cue in order, so the assertions check both
                    // which cues fired and their sequence.
                    Plugin.VoiceCaptureInstance.LocalCueRaised += c => cues.Add(c.Kind);
                    host.Run(0.5f);

                    // A tap: start, then a quick-tap end; no recording is sent.
                    Press(host, PttKey, true);
                    Assert.True(IsListening());
                    // Holding for 0.1 s counts as a quick tap: the end cue is EndQuickTap, and the
                    // app's second voice_ptt_state reports quickTap as true.
                    host.Run(0.1f);
                    Press(host, PttKey, false);
                    Assert.Equal(new[] { PttLocalCueKind.Start, PttLocalCueKind.EndQuickTap }, cues);
                    Assert.False(IsListening());
                    List<JObject> tap = app.VoiceEvents(2);
                    Assert.Equal(new[] { "voice_ptt_state", "voice_ptt_state" }, tap.Select(f => (string)f["edgeType"]));
                    Assert.Equal("end", (string)tap[1]["data"]["phase"]);
                    Assert.True((bool)tap[1]["data"]["quickTap"]);

                    // A hold of a little over a second with a tone: the recording goes out as one
                    // final segment before the end.
                    cues.Clear();
                    // The hold lasts 75 frames of 267 samples at 16 kHz, which is 20025 samples or
                    // about 1.25 s. Each block starts at fed.Count so the tone runs on without a
                    // break, and fed keeps every sample for the comparison below.
                    Press(host, PttKey, true);
                    var fed = new List<float>();
                    for (int frame = 0; frame < 75; frame++)
                    {
                        float[] block = Tone(fed.Count, 267, 16000);
                        fed.AddRange(block);
                        Microphone.HostFeed(block);
                        EngineLoop.RunFrame(1f / 60f);
                    }
                    Press(host, PttKey, false);
                    Assert.Equal(new[] { PttLocalCueKind.Start, PttLocalCueKind.EndDispatched }, cues);

                    // The tap's two events come first, so the hold's start, utterance and end are
                    // the three events after them.
                    List<JObject> hold = app.VoiceEvents(5).Skip(2).ToList();
                    Assert.Equal(new[] { "voice_ptt_state", "voice_utterance", "voice_ptt_state" }, hold.Select(f => (string)f["edgeType"]));
                    JToken utterance = hold[1]["data"];
                    Assert.True((bool)utterance["pttFinal"]);
                    // The utterance carries the hold's session id and pttFinal, and the end event
                    // counts one segment and no quick tap.
                    Assert.Equal((string)hold[0]["data"]["sessionId"], (string)utterance["pttSessionId"]);
                    Assert.False((bool)hold[2]["data"]["quickTap"]);
                    Assert.Equal(1, (int)hold[2]["data"]["segmentCount"]);

                    Assert.True(CompanionVoiceOutput.TryDecodePcm16Wav(Convert.FromBase64String((string)utterance["audioWavBase64"]),
                        out float[] heard, out int channels, out int rate, out string error), error);
                    Assert.Equal(1, channels);
                    Assert.Equal(16000, rate);
                    // The recording must be exactly the fed samples: the same length, with each
                    // sample within 1e-3. That is well above the 16-bit step of about 3e-5, so any
                    // trimming or resampling would fail the check.
                    Assert.Equal(fed.Count, heard.Length);
                    for (int i = 0; i < heard.Length; i++)
                    {
                        Assert.True(Math.Abs(heard[i] - fed[i]) < 1e-3f, $"sample {i}: {heard[i]} vs {fed[i]}");
                    }
                }
                finally
                {
                    // Clearing the device leaves later tests with no microphone.
                    Microphone.HostSetDevice(null);
                }
            }
        }

        [Fact]
        public void PushToTalkWithoutAMicrophoneOrCancelledByEscapeSendsNoRecording()
        {
            using (var host = new TestHost())
            using (var app = new AppClient(host))
            {
                var cues = new List<PttLocalCueKind>();
                Plugin.VoiceCaptureInstance.LocalCueRaised += c => cues.Add(c.Kind);
                host.Run(0.2f);

                // No device is set yet, so the press gives only a NoMicrophone cue and no Start.
                Press(host, PttKey, true);
                host.Run(0.5f);
                Press(host, PttKey, false);
                Assert.Equal(new[] { PttLocalCueKind.NoMicrophone }, cues);

                Microphone.HostSetDevice("Test Mic");
                try
                {
                    cues.Clear();
                    Press(host, PttKey, true);
                    // Half a second of tone is fed while the key is held, then Escape is pressed
                    // and released before the push-to-talk key comes up.
                    Microphone.HostFeed(Tone(0, 8000, 16000));
                    host.Run(0.5f);
                    Press(host, KeyCode.Escape, true);
                    Press(host, KeyCode.Escape, false);
                    Press(host, PttKey, false);
                    Assert.Equal(new[] { PttLocalCueKind.Start, PttLocalCueKind.Cancel }, cues);
                    Assert.False(Plugin.VoiceCaptureInstance.IsPushToWakeHeld);

                    List<JObject> voice = app.VoiceEvents(2);
                    Assert.Equal(new[] { "start", "cancel" }, voice.Select(f => (string)f["data"]["phase"]));
                    // An EmittedUtteranceCount of 0 shows the captured half second was discarded
                    // rather than sent.
                    Assert.Equal(0, Plugin.VoiceCaptureInstance.EmittedUtteranceCount);
                }
                finally
                {
                    Microphone.HostSetDevice(null);
                }
            }
        }
    }
}

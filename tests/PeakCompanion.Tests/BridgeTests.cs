/*
 * Exercises the local WebSocket bridge: port fallback and token checks on bare LocalBridgeServer
 * instances, commands sent through BridgeCommandRouter directly or over a live socket, state
 * frames with edges, voice subtitles on the bubble, and discovery of running worlds from
 * descriptor files. Tests with a TestHost read the plug-in's private _bridge and _router fields by
 * reflection. Socket tests keep running host frames through PumpUntil while ReadFramesAsync queues
 * whatever arrives.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PeakCompanion.Bridge;
using PeakCompanion.Core;
using Xunit;

namespace PeakCompanion.Tests
{
    public class BridgeTests
    {
        /// <summary>
        /// One 3 s limit is used for connects, spin waits and PumpUntil.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(3);

        [Fact]
        public void BusyPortShiftsWithFallbackAndFailsWithout()
        {
            int busy = FreePort();
            var holder = new TcpListener(IPAddress.Loopback, busy);
            // A listener that holds a port from FreePort makes it busy, and both servers then ask
            // for that same port.
            holder.Start();
            var shifted = new LocalBridgeServer("127.0.0.1", busy, string.Empty, null);
            var exact = new LocalBridgeServer("127.0.0.1", busy, string.Empty, null);
            try
            {
                // The settings' Connect allows the shift.
                Assert.True(shifted.Start(true));
                Assert.True(shifted.IsListening);
                // With fallback the server moves to a higher port, and the test accepts a shift of
                // 1 to 10; for example, a busy port 40000 gives a port from 40001 to 40010, and
                // WebSocketUrl reports the shifted port.
                Assert.InRange(shifted.Port, busy + 1, busy + 10);
                Assert.True(shifted.PortAutoShifted);
                Assert.Equal($"ws://127.0.0.1:{shifted.Port}/", shifted.WebSocketUrl);

                // Connecting to a discovered world binds exactly its port.
                Assert.False(exact.Start(false));
                Assert.False(exact.IsListening);
                Assert.False(exact.PortAutoShifted);
                // Without fallback, Start returns false and the startup error names the busy port.
                Assert.Contains(busy.ToString(), exact.LastStartupError);
            }
            finally
            {
                // Stop runs on both servers even when Start failed.
                shifted.Stop();
                exact.Stop();
                holder.Stop();
            }
        }

        [Fact]
        public void SetTokenRefusesMissingOrWrongAndAdmitsTheRightOne()
        {
            int port = FreePort();
            var server = new LocalBridgeServer("127.0.0.1", port, "s3cret", null);
            Assert.True(server.Start(false));
            try
            {
                // A connect with no token fails the handshake; Connect rethrows the inner
                // WebSocketException, and the server counts one rejection.
                Assert.Throws<WebSocketException>(() => Connect($"ws://127.0.0.1:{port}/").Dispose());
                Assert.Equal(1, server.AuthRejectionCount);
                Assert.False(string.IsNullOrEmpty(server.LastAuthError));

                Assert.Throws<WebSocketException>(() => Connect($"ws://127.0.0.1:{port}/?token=wrong").Dispose());
                Assert.Equal(2, server.AuthRejectionCount);

                using (ClientWebSocket ws = Connect($"ws://127.0.0.1:{port}/?token=s3cret"))
                {
                    Assert.Equal(WebSocketState.Open, ws.State);
                    // The server registers the client after the handshake returns, so the count is
                    // waited for; the rejection count stays at 2 because an admitted client is not
                    // counted.
                    Assert.True(SpinWait.SpinUntil(() => server.ClientCount == 1, Wait));
                    Assert.Equal(2, server.AuthRejectionCount);
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void MoveCommandRoundTripsOverTheSocketAndTheNextStateShowsIt()
        {
            using (var host = new TestHost())
            {
                host.Run(0.5f);
                LocalBridgeServer bridge = PluginField<LocalBridgeServer>(host, "_bridge");
                Assert.True(bridge.IsListening);

                using (ClientWebSocket ws = Connect(bridge.WebSocketUrl))
                using (var stop = new CancellationTokenSource())
                {
                    var frames = new ConcurrentQueue<JObject>();
                    // The reader runs in the background and is never awaited; cancelling stop ends
                    // it.
                    Task reader = ReadFramesAsync(ws, frames, stop.Token);
                    Assert.True(SpinWait.SpinUntil(() => bridge.ClientCount == 1, Wait));

                    // The result must echo id 7, which ties it to this command.
                    byte[] command = Encoding.UTF8.GetBytes("{\"type\":\"peak_move\",\"id\":7,\"mode\":\"orbit\"}");
                    ws.SendAsync(new ArraySegment<byte>(command), WebSocketMessageType.Text, true, CancellationToken.None).Wait(Wait);

                    // Commands run in the plug-in's Update, so frames are pumped while waiting.
                    JObject result = PumpUntil(host, frames, f => (string)f["type"] == "result");
                    Assert.Equal(7, (int)result["id"]);
                    Assert.True((bool)result["ok"], (string)result["message"]);

                    // A later state frame shows the new orbit mode in its snapshot and carries an
                    // edges array.
                    JObject state = PumpUntil(host, frames, f => (string)f["type"] == "state");
                    Assert.Equal("orbit", (string)state["snapshot"]["companion"]["moveMode"]);
                    Assert.NotNull(state["edges"] as JArray);
                    stop.Cancel();
                }
            }
        }

        [Fact]
        public void GuidingTakesOverFromALentHand()
        {
            using (var host = new TestHost())
            {
                host.Run(0.5f);
                BridgeCommandRouter router = PluginField<BridgeCommandRouter>(host, "_router");
                // A terrain scan lists the waypoints; the id of the first one is the guide target
                // below.
                JObject scan = JObject.Parse(router.Handle("{\"type\":\"peak_terrain_scan\",\"id\":1}"));
                string waypoint = (string)scan["data"]["waypoints"][0]["id"];

                // Hanging tired on the wall's face, below the ledge.
                host.Local.transform.position = new UnityEngine.Vector3(0f, 2f, 7.65f);
                host.Local.data.isGrounded = false;
                host.Local.data.isClimbing = true;
                host.Local.data.climbNormal = UnityEngine.Vector3.back;
                host.Local.data.lookDirection_Flat = UnityEngine.Vector3.forward;
                // Climbing, not grounded and low on stamina is the situation in which the lend
                // request below is expected to succeed.
                host.Local.data.currentStamina = 0.3f;
                JObject lend = JObject.Parse(router.Handle("{\"type\":\"peak_helping_hand\",\"id\":2,\"action\":\"lend\"}"));
                Assert.True((bool)lend["ok"], (string)lend["message"]);
                host.Run(0.2f);
                // After 0.2 s the helping hand has left Idle, so the guide command has an active
                // hand to take over from.
                Assert.NotEqual(HelpingHandPhase.Idle, TestHost.Companion.HelpingHand.Phase);

                JObject guide = JObject.Parse(router.Handle("{\"type\":\"peak_move\",\"id\":3,\"mode\":\"guide\",\"targetId\":\"" + waypoint + "\"}"));
                Assert.True((bool)guide["ok"], (string)guide["message"]);
                // Guiding replaces the lent hand: the interaction state becomes Guiding and the
                // hand returns to Idle.
                Assert.Equal(CompanionInteractionState.Guiding, TestHost.Companion.InteractionState);
                Assert.Equal(HelpingHandPhase.Idle, TestHost.Companion.HelpingHand.Phase);
            }
        }

        [Fact]
        public void TeammatePassingOutReachesTheAppAsATeammateDownEdge()
        {
            using (var host = new TestHost())
            {
                Character mate = PeakCompanion.Example.HostWorld.BuildCharacter("Ana", new UnityEngine.Vector3(-2f, 0f, -1f), Photon.Pun.PhotonNetwork.HostAddRemotePlayer("Ana"));
                host.Run(0.5f);
                LocalBridgeServer bridge = PluginField<LocalBridgeServer>(host, "_bridge");

                using (ClientWebSocket ws = Connect(bridge.WebSocketUrl))
                using (var stop = new CancellationTokenSource())
                {
                    var frames = new ConcurrentQueue<JObject>();
                    Task reader = ReadFramesAsync(ws, frames, stop.Token);
                    // The first state frame is waited for and dropped, so the state that shows the
                    // pass-out is one sent after it.
                    PumpUntil(host, frames, f => (string)f["type"] == "state");

                    mate.PassOutInstantly();
                    // PumpUntil skips state frames with empty edges until the pass-out appears,
                    // and Assert.Single requires it to be the only edge in that frame.
                    JObject state = PumpUntil(host, frames, f => (string)f["type"] == "state" && f["edges"].HasValues);
                    JToken edge = Assert.Single(state["edges"]);
                    Assert.Equal("teammate_down", (string)edge["edgeType"]);
                    Assert.Equal("Ana", (string)edge["data"]["teammate"]);
                    stop.Cancel();
                }
            }
        }

        [Fact]
        public void DispatcherRefusesUnknownCommandMissingFieldAndOutOfGameCommands()
        {
            using (var host = new TestHost())
            {
                host.Run(0.5f);
                BridgeCommandRouter router = PluginField<BridgeCommandRouter>(host, "_router");

                // An unknown type still echoes the id, and the message names the type.
                JObject unknown = JObject.Parse(router.Handle("{\"type\":\"peak_fly_to_moon\",\"id\":1}"));
                Assert.Equal(1, (int)unknown["id"]);
                Assert.False((bool)unknown["ok"]);
                Assert.Contains("peak_fly_to_moon", (string)unknown["message"]);

                // peak_move without mode is refused with a message that names the missing field.
                JObject missing = JObject.Parse(router.Handle("{\"type\":\"peak_move\",\"id\":2}"));
                Assert.False((bool)missing["ok"]);
                Assert.Contains("mode", (string)missing["message"]);

                // Menu or loading: no local character, so in-world commands get the block reason,
                // while commands that do not need the world still run.
                Character.localCharacter = null;
                // The message of the refused peak_say is exactly the block reason the sampler
                // reports, while get_state still succeeds.
                Assert.True(StateSampler.TryGetCompanionInGameBlockReason(TestHost.Companion, out string reason, out _));
                JObject blocked = JObject.Parse(router.Handle("{\"type\":\"peak_say\",\"id\":3,\"text\":\"hi\"}"));
                Assert.False((bool)blocked["ok"]);
                Assert.Equal(reason, (string)blocked["message"]);

                JObject state = JObject.Parse(router.Handle("{\"type\":\"get_state\",\"id\":4}"));
                Assert.True((bool)state["ok"]);
            }
        }

        [Fact]
        public void VoiceSubtitleShowsOnTheBubbleAndStopCutsIt()
        {
            using (var host = new TestHost())
            {
                host.Run(0.5f);
                BridgeCommandRouter router = PluginField<BridgeCommandRouter>(host, "_router");
                // The companion's bubble is read from its private _bubbleUI field.
                var bubble = (PeakCompanion.UI.WorldBubbleUI)typeof(CompanionController)
                    .GetField("_bubbleUI", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(TestHost.Companion);

                // A subtitle without text is refused with a message that names the field.
                JObject missing = JObject.Parse(router.Handle("{\"type\":\"peak_voice\",\"id\":1,\"action\":\"subtitle\"}"));
                Assert.False((bool)missing["ok"]);
                Assert.Contains("text", (string)missing["message"]);

                // The line types out over 8 s, so it is still up after 2 s unless stop cuts it.
                const string line = "Over the ridge, slowly now.";
                Assert.True((bool)JObject.Parse(router.Handle("{\"type\":\"peak_voice\",\"id\":2,\"action\":\"subtitle\",\"text\":\"" + line + "\",\"speakDurationSec\":8}"))["ok"]);
                host.Run(1f);
                // One second into the 8 s line, CurrentText holds the whole line.
                Assert.Equal(line, bubble.CurrentText);
                Assert.True((bool)JObject.Parse(router.Handle("{\"type\":\"peak_voice\",\"id\":3,\"action\":\"stop\"}"))["ok"]);
                // 2.5 s after the stop, well before the 8 s would have run out, the bubble shows
                // nothing.
                host.Run(2.5f);
                Assert.Equal(string.Empty, bubble.CurrentText);
            }
        }

        [Fact]
        public void DiscoveryListsLiveWorldsByPortAndSkipsDeadOrBrokenOnes()
        {
            // On this platform the local application-data folder follows XDG_DATA_HOME, and is
            // reported only when it exists.
            string saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            string root = Path.Combine(Path.GetTempPath(), "pc-disc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
            try
            {
                // WorldsDirectory is read after the variable is set, so it must fall under root.
                string dir = LocalWorldDiscovery.WorldsDirectory;
                Assert.StartsWith(root, dir);
                // WorldsDirectory itself is created here so that the descriptors can be written
                // into it.
                Directory.CreateDirectory(dir);

                int deadPid;
                // Running this process's own executable with --version and waiting for it to exit
                // gives a process id that no longer belongs to a running process.
                using (Process gone = Process.Start(new ProcessStartInfo(Environment.ProcessPath, "--version")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                }))
                {
                    // Reading the output to the end before WaitForExit keeps a full pipe from
                    // blocking the child.
                    gone.StandardOutput.ReadToEnd();
                    gone.WaitForExit();
                    deadPid = gone.Id;
                }

                int livePid = Environment.ProcessId;
                // Both live descriptors use this test's own pid; b gives a configuredPort that
                // differs from its port, while a gives none.
                WriteWorld(dir, "b", new JObject { ["port"] = 19002, ["configuredPort"] = 19000, ["companionName"] = "Bee", ["paused"] = true, ["pid"] = livePid });
                WriteWorld(dir, "a", new JObject { ["host"] = "127.0.0.1", ["port"] = 19001, ["companionName"] = "Ann", ["connected"] = true, ["pid"] = livePid });
                WriteWorld(dir, "dead", new JObject { ["port"] = 19003, ["companionName"] = "Gone", ["pid"] = deadPid });
                File.WriteAllText(Path.Combine(dir, "broken.json"), "{ not json");

                // The dead pid and the unparsable file are expected to be left out of the result.
                List<DiscoveredLocalWorld> worlds = LocalWorldDiscovery.ScanRunningWorlds(null);

                // Only Ann and Bee come back, ordered by port (19001 before 19002) even though b
                // was written first; Ann has no configuredPort, so her ConfiguredPort is her port,
                // 19001.
                Assert.Equal(new[] { "Ann", "Bee" }, worlds.Select(w => w.CompanionName).ToArray());
                Assert.Equal(19001, worlds[0].ConfiguredPort);
                Assert.True(worlds[0].Connected);
                Assert.Equal(19000, worlds[1].ConfiguredPort);
                Assert.True(worlds[1].Paused);
            }
            finally
            {
                // The variable is restored and the temporary tree removed; an IOException from the
                // delete is ignored.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
                try { Directory.Delete(root, true); } catch (IOException) { }
            }
        }

        private static void WriteWorld(string dir, string name, JObject descriptor)
        {
            File.WriteAllText(Path.Combine(dir, name + ".json"), descriptor.ToString());
        }

        private static int FreePort()
        {
            // Binding port 0 lets the system pick a free port, which is released at once so the
            // test can bind it itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static T PluginField<T>(TestHost host, string name)
        {
            // GetField returns null for a wrong name, which makes this line throw a
            // NullReferenceException.
            return (T)typeof(Plugin).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(host.Plugin);
        }

        /// <summary>
        /// Wait blocks up to 3 s and wraps a failed connect in an AggregateException. The socket is
        /// then disposed and the inner exception is rethrown, so tests can assert on
        /// WebSocketException itself. A connect still pending after 3 s returns the socket
        /// unconnected.
        /// </summary>
        private static ClientWebSocket Connect(string url)
        {
            var ws = new ClientWebSocket();
            try
            {
                ws.ConnectAsync(new Uri(url), CancellationToken.None).Wait(Wait);
            }
            catch (AggregateException ex)
            {
                ws.Dispose();
                throw ex.InnerException;
            }
            return ws;
        }

        /// <summary>
        /// Collects each message's fragments in a MemoryStream and decodes them only at
        /// EndOfMessage, so a UTF-8 character split across reads stays whole; ConfigureAwait(false)
        /// continues on the thread pool rather than the test's context.
        /// </summary>
        private static async Task ReadFramesAsync(ClientWebSocket ws, ConcurrentQueue<JObject> frames, CancellationToken ct)
        {
            byte[] buffer = new byte[64 * 1024];
            var message = new MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close) return;
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    frames.Enqueue(JObject.Parse(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length)));
                    // SetLength(0) empties the stream so it can be reused for the next message.
                    message.SetLength(0);
                }
            }
            catch (Exception)
            {
                // Cancelled or closed at the end of the test.
            }
        }

        /// <summary>Runs frames until a received frame matches, dropping the ones before it.</summary>
        private static JObject PumpUntil(TestHost host, ConcurrentQueue<JObject> frames, Func<JObject, bool> match)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed < Wait)
            {
                // Frames already queued are checked first, and those that do not match are dropped
                // for good, so a later call sees only newer frames.
                while (frames.TryDequeue(out JObject f))
                {
                    if (match(f)) return f;
                }
                // One 1/60 s host frame runs between checks; after 3 s of wall-clock time the loop
                // gives up and throws TimeoutException.
                host.Run(1f / 60f);
            }
            throw new TimeoutException("no matching frame within " + Wait.TotalSeconds + " s");
        }
    }
}

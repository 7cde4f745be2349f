/*
 * Connects a WebSocket client (AppClient) to the plug-in's bridge and checks the event frames that
 * the game's own calls produce. Each test makes a TestHost world with the plug-in running, sets up
 * the cause the way the game does, and runs game time. WaitFor then scans every frame received so
 * far, state frames excepted. Frames arrive on a background thread into a concurrent queue. Drain
 * moves them into Received on the test thread, so assertions read a plain list. Private fields of
 * game and plug-in types are reached by reflection through AnyInstance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using PeakCompanion.Bridge;
using PeakCompanion.Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PeakCompanion.Tests
{
    /// <summary>
    /// The game's own calls, through the Harmony patches, become the companion's jobs: ragdoll
    /// attribution and the end cutscene, seen as event frames by an app connected to the bridge.
    /// </summary>
    public class PatchJobTests
    {
        /// <summary>
        /// These binding flags cover public and non-public instance members, which the tests use to
        /// read private fields.
        /// </summary>
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // Each cause knocks a character over the way the game does; the app hears one event with that cause.
        [Theory]
        [InlineData("thrown_item", "player_ragdolled", "teammate")]
        [InlineData("banana_slip", "player_ragdolled", "environment")]
        [InlineData("jellyfish_slip", "player_ragdolled", "environment")]
        [InlineData("character_throw", "player_ragdolled", "teammate")]
        [InlineData("explosion", "teammate_ragdolled", "environment")]
        [InlineData("tumbleweed", "player_ragdolled", "environment")]
        [InlineData("tornado", "player_ragdolled", "environment")]
        [InlineData("companion_prank", "player_ragdolled", "companion")]
        public void EachCauseOfAFallReachesTheAppAsOneRagdollEvent(string cause, string edgeType, string culpritRole)
        {
            using (var host = new TestHost())
            using (var app = AppClient.Connect(host))
            {
                // After 0.5 s of frames, a teammate joins 8 m to the player's -x as a remote
                // player. The teammate is the culprit in the teammate cases and the victim in the
                // explosion case.
                host.Run(0.5f);
                Character local = host.Local;
                Character mate = Join("Mate", local.transform.position + new Vector3(-8f, 0f, 0f));
                Character victim = local;
                // The expected cause normally equals the case name. Only the prank changes it,
                // because the companion's throw ends in an ordinary banana slip.
                string causeKind = cause;

                switch (cause)
                {
                    case "thrown_item":
                        // A rock the teammate threw 5 s ago (past the nearby-item guess, within the
                        // hit's credit) flies into the player.
                        Item rock = MakeItem("Rock", local.Center + new Vector3(2f, 0f, 0f), typeof(Bonkable));
                        // The rock is held kinematic so it stays in place while its 5 s thrown-by
                        // credit ages.
                        rock.rig.isKinematic = true;
                        rock.RPC_SetThrownData(mate.photonView.ViewID, 1f);
                        host.Run(5f);
                        rock.rig.isKinematic = false;
                        // Released 2 m on the player's +x and moving at -14 m/s along x, the rock
                        // reaches the player within the next 0.5 s.
                        rock.rig.linearVelocity = new Vector3(-14f, 0f, 0f);
                        host.Run(0.5f);
                        break;
                    case "banana_slip":
                        // The world is expected to hold a banana peel already; First throws if
                        // there is none.
                        BananaPeel peel = UnityEngine.Object.FindObjectsByType<BananaPeel>(FindObjectsSortMode.None).First();
                        peel.photonView.RPC("RPCA_TriggerBanana", RpcTarget.All, local.photonView.ViewID);
                        host.Run(0.2f);
                        break;
                    case "jellyfish_slip":
                        var jelly = new GameObject("Jellyfish");
                        // A PhotonView is added before SlipperyJellyfish, which is then triggered
                        // directly on the player's view ID.
                        jelly.AddComponent<PhotonView>();
                        jelly.AddComponent<SlipperyJellyfish>().Trigger(local.photonView.ViewID);
                        host.Run(0.2f);
                        break;
                    case "character_throw":
                        // The teammate's private grabbedPlayer field is set to the player, so that
                        // Throw throws the player.
                        typeof(CharacterData).GetField("grabbedPlayer", AnyInstance).SetValue(mate.data, local);
                        mate.refs.grabbing.Throw();
                        host.Run(0.2f);
                        break;
                    case "explosion":
                        // Only the teammate is in the blast.
                        victim = mate;
                        var dynamite = new GameObject("Dynamite");
                        // The dynamite sits 1 m from the teammate, which puts it 9 m from the
                        // player, so only the teammate is knocked over.
                        dynamite.transform.position = mate.transform.position + new Vector3(-1f, 0f, 0f);
                        dynamite.AddComponent<AOE>().Explode();
                        host.Run(0.2f);
                        break;
                    case "tumbleweed":
                        var weed = new GameObject("TumbleWeed");
                        // The tumbleweed starts 1.5 m on the player's +x and moves at -8 m/s along
                        // x, so it hits within 0.5 s.
                        weed.transform.position = local.Center + new Vector3(1.5f, 0f, 0f);
                        weed.AddComponent<SphereCollider>().radius = 0.4f;
                        weed.AddComponent<Rigidbody>().linearVelocity = new Vector3(-8f, 0f, 0f);
                        weed.AddComponent<TumbleWeed>();
                        host.Run(0.5f);
                        break;
                    case "tornado":
                        var tornado = new GameObject("Tornado");
                        tornado.transform.position = local.transform.position + new Vector3(3f, 0f, 0f);
                        tornado.AddComponent<Tornado>();
                        host.Run(0.2f);
                        break;
                    case "companion_prank":
                        // The app has the companion throw the peel at the player, who then steps on it.
                        causeKind = "banana_slip";
                        // The app's prank request goes through the bridge, and its result frame
                        // must report ok before the peel is looked for.
                        app.Send("{\"type\":\"peak_prank\",\"id\":1,\"action\":\"throw\",\"targetSpecifier\":\"player\"}");
                        Assert.True((bool)app.WaitFor(f => (string)f["type"] == "result", host)["ok"]);
                        BananaPeel thrown = UnityEngine.Object.FindObjectsByType<BananaPeel>(FindObjectsSortMode.None).First();
                        Item thrownItem = thrown.GetComponent<Item>();
                        // Polls for up to 40 × 0.25 s = 10 s until the plug-in recognises the peel
                        // as thrown by the companion. It then waits 1 s more before the player
                        // steps on it.
                        for (int i = 0; i < 40 && !Plugin.TryMatchCompanionThrownItem(thrownItem, null, out _, out _); i++)
                        {
                            host.Run(0.25f);
                        }
                        host.Run(1f);
                        thrown.photonView.RPC("RPCA_TriggerBanana", RpcTarget.All, local.photonView.ViewID);
                        host.Run(0.2f);
                        break;
                }

                // WaitFor returns the first ragdoll frame received, so an extra frame from an
                // earlier fall would fail the asserts below.
                JObject frame = app.WaitFor(f => ((string)f["edgeType"])?.EndsWith("_ragdolled") == true, host);
                Assert.Equal(edgeType, (string)frame["edgeType"]);
                Assert.Equal(causeKind, (string)frame["data"]["causeKind"]);
                Assert.Equal(victim.characterName, (string)frame["data"]["victimName"]);
                Assert.Equal(culpritRole, (string)frame["data"]["culpritRole"]);
                // isCompanionHit must be true only in the companion case. A culprit name is
                // asserted only for teammates.
                Assert.Equal(culpritRole == "companion", (bool)frame["data"]["isCompanionHit"]);
                if (culpritRole == "teammate")
                {
                    Assert.Equal("Mate", (string)frame["data"]["culpritName"]);
                }
                Assert.False(string.IsNullOrEmpty((string)frame["summary"]));

                // One fall, one event.
                host.Run(0.5f);
                app.Drain();
                Assert.Empty(app.Received.Where(f => ((string)f["edgeType"])?.EndsWith("_ragdolled") == true).Skip(1));
            }
        }

        // A cannon launch is the player's own doing: its fall is kept out, and the next plain knockdown is reported.
        [Fact]
        public void CannonLaunchFallIsSuppressedButALaterKnockdownIsReported()
        {
            using (var host = new TestHost())
            using (var app = AppClient.Connect(host))
            {
                host.Run(0.5f);
                Character local = host.Local;
                var cannon = new GameObject("ScoutCannon");
                cannon.AddComponent<PhotonView>();
                // The launch RPC must leave the player falling for more than 2 s.
                cannon.AddComponent<ScoutCannon>().photonView.RPC("RPCA_LaunchTarget", RpcTarget.All, local.photonView.ViewID);
                Assert.True(local.data.fallSeconds > 2f);

                // After 3.5 s the launch fall has passed. Then a plain 1.5 s fall is started
                // directly.
                host.Run(3.5f);
                local.RPCA_Fall(1.5f);

                // Because WaitFor searches all frames so far, getting external_knockdown here also
                // shows that the launch produced no ragdoll frame.
                JObject frame = app.WaitFor(f => ((string)f["edgeType"])?.EndsWith("_ragdolled") == true, host);
                Assert.Equal("external_knockdown", (string)frame["data"]["causeKind"]);
                Assert.Equal(1.5f, (float)frame["data"]["fallSeconds"]);
            }
        }

        // The end cutscene in the game's order: each stage's text goes to the app, and the companion
        // joins the player's cutscene scout of that stage.
        [Fact]
        public void EndCutsceneStagesReachTheAppInOrderAndTheCompanionJoinsTheScout()
        {
            using (var host = new TestHost())
            using (var app = AppClient.Connect(host))
            {
                host.Run(0.5f);
                // The world's cutscene: a boarding and a final stage, each with one scout.
                PeakHandler handler = UnityEngine.Object.FindObjectsByType<PeakHandler>(FindObjectsSortMode.None).Single();
                // Each stage's scouts sit in private arrays on PeakHandler. The first scout of the
                // boarding and final stages is taken.
                CustomizationRefs seat = ((CustomizationRefs[])GetField(handler, "cutsceneScoutRefs"))[0];
                CustomizationRefs final = ((CustomizationRefs[])GetField(handler, "finalCutsceneScoutRefs"))[0];

                handler.EndCutscene();
                host.Run(2f);
                // Two seconds after each stage starts, the companion must be beside that stage's
                // scout.
                AssertCompanionBeside(seat);

                handler.EndCutsceneFinal();
                host.Run(2f);
                AssertCompanionBeside(final);

                handler.ContinueFinalCutscene();
                // The remaining two calls finish the cutscene, and each stage should send one
                // frame.
                handler.EndScreenComplete();
                host.Run(0.2f);

                string[] expected = { "boarding_normal", "hidden_scoutmaster_chase", "boarding_with_scoutmaster", "takeoff_finale" };
                // The null-conditional indexer skips frames without data. The wait ends once the
                // last expected stage key has arrived.
                app.WaitFor(f => (string)f["data"]?["stageKey"] == expected[expected.Length - 1], host);
                List<JObject> stages = app.Received.Where(f => (string)f["edgeType"] == "cutscene_stage_entered").ToList();
                // All stage frames must appear in exactly the expected order, with none missing or
                // added.
                Assert.Equal(expected, stages.Select(f => (string)f["data"]["stageKey"]));
                Assert.All(stages, f => Assert.False(string.IsNullOrEmpty((string)f["summary"])));
            }
        }

        // A teammate's item on the ground, far off its owner's last package, snaps there at once and
        // then settles asleep instead of being steered on by the stale package.
        [Fact]
        public void RemoteGroundItemSnapsToItsOwnersPackageAndSettles()
        {
            using (var host = new TestHost())
            {
                Item crate = MakeItem("Crate", new Vector3(4f, 0.15f, 4f), typeof(ItemPhysicsSyncer));
                // Ownership goes to a remote player, so the crate is driven by received packages
                // rather than local physics.
                crate.photonView.TransferOwnership(PhotonNetwork.HostAddRemotePlayer("Mate"));
                host.Run(0.2f);

                var remote = new Vector3(7f, 0.15f, 4f);
                // The received package puts the crate 3 m off along x from where it lies.
                crate.GetComponent<ItemPhysicsSyncer>().HostReceivePackage(new ItemPhysicsSyncData { position = remote, rotation = Quaternion.identity });
                host.Run(0.05f);
                // Within 0.05 s the crate must be within 0.05 m of the package position, which is
                // a snap rather than a glide.
                Assert.InRange(Vector3.Distance(crate.rig.position, remote), 0f, 0.05f);

                host.Run(0.5f);
                // After 0.5 s more the rigidbody must be asleep, still at the package position.
                Assert.True(crate.rig.IsSleeping());
                Assert.InRange(Vector3.Distance(crate.rig.position, remote), 0f, 0.05f);
            }
        }

        // Hugging the companion that holds the open parasol: the game's own weight refresh, sun heat
        // and stamina tick take on the shared weight, the shade and the grounded regen bonus.
        [Fact]
        public void HugAddsTheSharedWeightTheShadeAndTheGroundedRegenToThePlayersValues()
        {
            using (var host = new TestHost())
            {
                host.Run(0.3f);
                Character local = host.Local;
                CharacterAfflictions afflictions = local.refs.afflictions;
                host.PickUp("Parasol");
                Assert.True(TestHost.Companion.Inventory.TryStoreFromPlayer(local, out string stored), stored);
                // The parasol is stored and opened before the hug, so the player's Weight is still
                // 0 at this point.
                Assert.True(TestHost.Companion.Inventory.TryUseStoredItem(local, "player", null, null, out _, out string opened), opened);
                Assert.Equal(0f, afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Weight));

                Assert.True(TestHost.Companion.TryStartHug(false, false, out string hug), hug);
                // 1 × 0.88 × 0.025 = 0.022 Weight is expected, to four decimals, once the hug has
                // run 0.2 s.
                host.Run(0.2f);
                // Balanced hug rules: the parasol's weight 1 × 0.88 shared, 0.025 Weight a unit.
                Assert.Equal(0.88f * 0.025f, afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Weight), 4);

                afflictions.AddSunHeat(0.3f);
                // The shade of the shared parasol must stop 0.3 sun heat from adding any Hot.
                Assert.Equal(0f, afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot));

                // Vanilla regen is 0.2 a second; the balanced hug adds 10 % of it.
                local.data.currentStamina = 0.3f;
                host.Run(1f);
                // Starting from 0.3 stamina, one second must add 0.2 + 10 % = 0.22, checked to two
                // decimals.
                Assert.Equal(0.22f, local.data.currentStamina - 0.3f, 2);
            }
        }

        private static void AssertCompanionBeside(CustomizationRefs scout)
        {
            // The target is 0.85 m above the scout's position. The companion must be between 0.1
            // and 2 m from it.
            Vector3 body = scout.transform.position + Vector3.up * 0.85f;
            Assert.InRange(Vector3.Distance(TestHost.Companion.transform.position, body), 0.1f, 2f);
        }

        private static object GetField(object target, string name) =>
            target.GetType().GetField(name, AnyInstance).GetValue(target);

        /// <summary>
        /// The new character is owned by a remote player added on the host under the same name.
        /// </summary>
        private static Character Join(string name, Vector3 at) =>
            HostWorld.BuildCharacter(name, at, PhotonNetwork.HostAddRemotePlayer(name));

        /// <summary>
        /// Builds a minimal networked item: a PhotonView, a Rigidbody, a 0.15 m sphere collider and
        /// an Item with the given name. The part given by the caller, such as Bonkable or
        /// ItemPhysicsSyncer, supplies the behaviour being tested.
        /// </summary>
        private static Item MakeItem(string name, Vector3 at, Type part)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<PhotonView>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<SphereCollider>().radius = 0.15f;
            Item item = go.AddComponent<Item>();
            item.UIData.itemName = name;
            go.AddComponent(part);
            return item;
        }

        /// <summary>The companion app's part: a WebSocket client of the plug-in's bridge that keeps every frame.</summary>
        private sealed class AppClient : IDisposable
        {
            private readonly ClientWebSocket _socket = new ClientWebSocket();
            /// <summary>
            /// The receive thread writes to this queue, and Drain empties it on the test thread.
            /// </summary>
            private readonly ConcurrentQueue<JObject> _incoming = new ConcurrentQueue<JObject>();
            private readonly CancellationTokenSource _stop = new CancellationTokenSource();

            /// <summary>
            /// Received is only touched by the test thread. It keeps every frame, so frames already
            /// matched remain visible to later WaitFor calls.
            /// </summary>
            public List<JObject> Received { get; } = new List<JObject>();

            public static AppClient Connect(TestHost host)
            {
                // The bridge is read from the plug-in's private _bridge field so the client can
                // use its WebSocket URL.
                var bridge = (LocalBridgeServer)typeof(Plugin).GetField("_bridge", AnyInstance).GetValue(host.Plugin);
                var client = new AppClient();
                client._socket.ConnectAsync(new Uri(bridge.WebSocketUrl), CancellationToken.None).Wait(5000);
                var clock = Stopwatch.StartNew();
                // The client waits up to 5 s, in 10 ms steps, until the server counts the client.
                // This ensures no frame is sent before the client is registered.
                while (bridge.ClientCount == 0 && clock.ElapsedMilliseconds < 5000)
                {
                    Thread.Sleep(10);
                }
                // The receive loop runs on a background thread, so it cannot keep the test process
                // alive.
                new Thread(client.ReceiveLoop) { IsBackground = true }.Start();
                return client;
            }

            /// <summary>
            /// Sends one complete text message and waits up to 5 s for it to go out.
            /// </summary>
            public void Send(string json) =>
                _socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000);

            public void Drain()
            {
                // The 100 ms sleep gives the receive thread time to queue frames that are still in
                // flight before the queue is moved into Received.
                Thread.Sleep(100);
                while (_incoming.TryDequeue(out JObject frame))
                {
                    Received.Add(frame);
                }
            }

            // Runs frames (up to 10 s of game time) until a frame that matches has come.
            public JObject WaitFor(Func<JObject, bool> match, TestHost host)
            {
                // The loop runs 100 rounds of 0.1 s, which is 10 s of game time, and drains before
                // each check.
                for (int i = 0; i < 100; i++)
                {
                    Drain();
                    // State frames never match. The search covers all of Received, not only the
                    // newest frames.
                    JObject found = Received.FirstOrDefault(f => (string)f["type"] != "state" && match(f));
                    if (found != null)
                    {
                        return found;
                    }
                    host.Run(0.1f);
                }
                // The failure message lists every non-state frame received, as compact JSON.
                throw new Xunit.Sdk.XunitException("no such frame; got: " +
                    string.Join(" | ", Received.Where(f => (string)f["type"] != "state").Select(f => f.ToString(Newtonsoft.Json.Formatting.None))));
            }

            private void ReceiveLoop()
            {
                // A message can arrive in parts. Parts are collected in message until
                // EndOfMessage, then parsed as one JObject.
                var buffer = new byte[1 << 16];
                var message = new List<byte>();
                try
                {
                    while (_socket.State == WebSocketState.Open)
                    {
                        WebSocketReceiveResult result = _socket.ReceiveAsync(new ArraySegment<byte>(buffer), _stop.Token).GetAwaiter().GetResult();
                        // A Close frame ends the loop.
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            return;
                        }
                        message.AddRange(new ArraySegment<byte>(buffer, 0, result.Count));
                        if (result.EndOfMessage)
                        {
                            _incoming.Enqueue(JObject.Parse(Encoding.UTF8.GetString(message.ToArray())));
                            message.Clear();
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            public void Dispose()
            {
                // Cancelling first stops a receive that is still waiting, before the socket is
                // disposed.
                _stop.Cancel();
                _socket.Dispose();
            }
        }
    }
}

using System.Collections;
using System.Reflection;
using PeakCompanion.Example;
using PeakCompanion.Network;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace PeakCompanion.Tests
{
    // One process holds one client, so a teammate is a remote player who repeats back, as its own, each
    // event the local client sends to others (the example's `join`): what the local companion sends comes
    // back through PhotonSync's decode onto that player's RemoteCompanionProxy.
    public class NetworkTests
    {
        private const byte EventCode = 189;

        // The capability handshake (SubType 11) comes back as the teammate's, a proxy appears for it at the
        // companion's pose (SubType 1), and what the companion says and does shows on it (SubTypes 2 and 3).
        [Fact]
        public void JoinedTeammateGetsHandshakeProxyPoseBubbleAndEmote()
        {
            using (var host = new TestHost())
            {
                var echo = new Echo(host, "Alice");
                echo.Run(1f);

                Assert.True(PhotonSync.Instance.IsActorModded(echo.Player.ActorNumber, PhotonSync.AllCapabilities));
                Component proxy = echo.Proxy();
                Assert.NotNull(proxy);
                Assert.Equal("PeakCompanion_Remote_" + echo.Player.ActorNumber, proxy.gameObject.name);
                Assert.True(Vector3.Distance(proxy.transform.position, TestHost.Companion.transform.position) < 0.5f);

                TestHost.Companion.Say("你好，队友！", "happy", "spin", 4f, null, out _);
                echo.Run(0.2f);

                var bubble = Field<PeakCompanion.UI.WorldBubbleUI>(proxy, "_bubble");
                Assert.Equal("你好，队友！", bubble.CurrentText);
                Assert.Equal("spin", Field<string>(proxy, "_activeEmote"));
            }
        }

        // The bridge hands PhotonSync the spoken WAV (mono 24 kHz, as the app sends it): it goes out as IMA-ADPCM
        // chunks (SubType 8) and the teammate's proxy plays the reassembled tone at the broadcast rate.
        [Fact]
        public void CompanionVoiceReachesTheTeammatesProxyAsChunks()
        {
            using (var host = new TestHost())
            {
                var echo = new Echo(host, "Alice");
                echo.Run(0.5f);
                int sentBefore = PhotonNetwork.SentEvents.Count;

                PhotonSync.Instance.BroadcastVoiceWav(Wav(24000, 1, 48000));
                echo.Run(0.5f);

                int chunks = 0;
                for (int i = sentBefore; i < PhotonNetwork.SentEvents.Count; i++)
                {
                    if (PhotonNetwork.SentEvents[i].Content is object[] c && (byte)c[2] == 8) chunks++;
                }
                Assert.Equal(2, chunks); // 2 s at 12 kHz: 12004 ADPCM bytes, 8192 a chunk
                var voice = Field<PeakCompanion.Audio.CompanionVoiceOutput>(echo.Proxy(), "_voice");
                Assert.True(voice.IsPlaying);
                AudioClip clip = voice.GetComponent<AudioSource>().clip;
                Assert.Equal(12000, clip.frequency);
                Assert.InRange(clip.length, 2f, 2.1f); // with its 60 ms silent tail
                var samples = new float[clip.samples];
                clip.GetData(samples, 0);
                double sum = 0;
                for (int i = 0; i < 24000; i++) sum += samples[i] * samples[i];
                Assert.InRange(System.Math.Sqrt(sum / 24000), 0.15, 0.19); // the tone's RMS: 8000/32768/sqrt(2)
            }
        }

        // The local player's throw crosses the teammate's proxy: the proxy predicts the hit and asks its owner
        // (SubType 10); the owner's prank controller accepts it and stuns the companion, whose knockback comes
        // back as an authoritative hit-stun (SubType 9).
        [Fact]
        public void ThrowAtTeammatesProxyIsPredictedJudgedByOwnerAndStunsEverywhere()
        {
            using (var host = new TestHost())
            {
                var echo = new Echo(host, "Alice");
                echo.Run(1f);
                Component proxy = echo.Proxy();
                // The teammate's view of the companion stays put while the companion follows the player 2.5 m
                // aside, so the throw passes the proxy alone (the owner still takes hits within 4.5 m).
                echo.RepeatPoses = false;
                host.Local.transform.position += new Vector3(0f, 0f, 2.5f);
                echo.Run(1.5f);
                string ownerEdge = null;
                TestHost.Companion.PrankController.OnPrankNarrativeEdge += (code, severity, summary) => ownerEdge = summary;

                Item thrown = Object.FindObjectsByType<Item>(FindObjectsSortMode.None)[0];
                Vector3 target = proxy.transform.position;
                thrown.transform.position = target + new Vector3(2.5f, 0.35f, 0f);
                thrown.rig.isKinematic = false;
                thrown.rig.linearVelocity = new Vector3(-14f, 0f, 0f);
                thrown.RPC_SetThrownData(host.Local.photonView.ViewID, 1f);
                int sentBefore = PhotonNetwork.SentEvents.Count;
                echo.Run(0.5f);

                PhotonNetwork.SentEvent request = FindSent(sentBefore, 10);
                Assert.NotNull(request);
                Assert.Equal(new[] { echo.Player.ActorNumber }, request.Options.TargetActors);
                Assert.Contains("Host", ownerEdge);
                Assert.Equal(PeakCompanion.Core.CompanionInteractionState.StunnedPhysics, TestHost.Companion.InteractionState);
                Assert.NotNull(FindSent(sentBefore, 9));
                Assert.True(Field<bool>(proxy, "_simStunActive"));
                Assert.False(Field<bool>(proxy, "_simIsOptimistic"));
            }
        }

        // The sacrifice revive marks the player (SubType 6) and merges the companion into them: the teammate's
        // proxy goes (SubType 5) and stays gone; the campfire brings it back at once (SubType 18 ends the hidden
        // window before its 2.8 s) and clears the mark.
        [Fact]
        public void SacrificeHidesTheProxyAndMarksThePlayerUntilTheCampfireRevealsIt()
        {
            using (var host = new TestHost())
            {
                var echo = new Echo(host, "Alice");
                echo.Run(1f);
                int actor = echo.Player.ActorNumber;

                host.Local.data.passedOut = true;
                Assert.True(TestHost.Companion.RescueDirector.TryResolveSacrificeDecision(true, out _));
                echo.Run(0.5f);
                Assert.True(PhotonSync.Instance.TryGetRemoteSacrificeMark(actor, out bool merged, out _));
                Assert.False(merged);
                echo.Run(2.5f);
                Assert.True(PhotonSync.Instance.TryGetRemoteSacrificeMark(actor, out merged, out _));
                Assert.True(merged);
                Assert.Null(echo.Proxy());

                echo.Run(0.5f);
                Assert.Null(echo.Proxy());
                Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None)[0].Light_Rpc();
                echo.Run(0.5f);
                Assert.True(Field<bool>(echo.Proxy(), "_hasPose"));
                Assert.False(PhotonSync.Instance.TryGetRemoteSacrificeMark(actor, out _, out _));
            }
        }

        // A client whose room master runs the mod takes the bag's item back through the master (SubType 12);
        // the master side gives it to that teammate's slot, tells its client (OnPickupAccepted) and answers
        // with an ACK (SubType 13). One process plays both: first the requester, then the master.
        [Fact]
        public void NonMastersBagWithdrawIsGivenByTheMasterAndAcknowledged()
        {
            using (var host = new TestHost())
            {
                var echo = new Echo(host, "Alice");
                echo.Run(0.5f);
                Character local = host.Local;
                ushort heldId = host.PickUp("Parasol").itemID;
                var bag = TestHost.Companion.Inventory;
                Assert.True(bag.TryStoreFromPlayer(local, out string message), message);

                PhotonNetwork.HostSetMasterClient(echo.Player);
                int from = PhotonNetwork.SentEvents.Count;
                Assert.True(bag.TryWithdrawToPlayer(local, local.transform.position, out message), message);
                PhotonNetwork.SentEvent request = FindSent(from, 12);
                Assert.Equal(ReceiverGroup.MasterClient, request.Options.Receivers);

                PhotonNetwork.HostSetMasterClient(PhotonNetwork.LocalPlayer);
                from = PhotonNetwork.SentEvents.Count;
                int rpcsFrom = PhotonNetwork.SentRpcs.Count;
                PhotonNetwork.HostDeliverEvent(echo.Player, EventCode, request.Content);

                ItemSlot given = echo.Character.player.itemSlots[0];
                Assert.Equal(heldId, given.prefab.itemID);
                Assert.Contains(PhotonNetwork.SentRpcs.GetRange(rpcsFrom, PhotonNetwork.SentRpcs.Count - rpcsFrom),
                    r => r.MethodName == "OnPickupAccepted" && r.TargetPlayer == echo.Player);
                PhotonNetwork.SentEvent ack = FindSent(from, 13);
                Assert.Equal(new[] { echo.Player.ActorNumber }, ack.Options.TargetActors);
                var content = (object[])ack.Content;
                Assert.Equal(((object[])request.Content)[3], content[3]);
                Assert.True((bool)content[4]);
                Assert.True((bool)content[5]);
            }
        }

        // A lantern lit in the companion's bag lights the teammate's proxy (SubType 22, then every pose's light
        // slots) with that item's light; put out, the proxy goes dark.
        [Fact]
        public void LanternLitInTheBagLightsTheTeammatesProxy()
        {
            using (var host = new TestHost())
            {
                var echo = new Echo(host, "Alice");
                echo.Run(0.5f);
                Character local = host.Local;
                Assert.True(ItemDatabase.TryGetItem(host.PickUp("Lantern").itemID, out Item lantern));
                var bag = TestHost.Companion.Inventory;
                Assert.True(bag.TryStoreFromPlayer(local, out string message), message);
                int from = PhotonNetwork.SentEvents.Count;

                Assert.True(bag.TryUseStoredItem(local, "player", null, null, out _, out message), message);
                echo.Run(0.5f);
                Component proxy = echo.Proxy();
                Assert.NotNull(FindSent(from, 22));
                Assert.True(Field<bool>(proxy, "_remoteLightLit"));
                Assert.Same(lantern, Field<Item>(proxy, "_remoteLightPrefab"));

                Assert.True(bag.TryUseStoredItem(local, "player", null, null, out _, out message), message);
                echo.Run(0.5f);
                Assert.False(Field<bool>(proxy, "_remoteLightLit"));
            }
        }

        private static PhotonNetwork.SentEvent FindSent(int from, byte subType)
        {
            for (int i = from; i < PhotonNetwork.SentEvents.Count; i++)
            {
                PhotonNetwork.SentEvent e = PhotonNetwork.SentEvents[i];
                if (e.Code == EventCode && e.Content is object[] c && c.Length > 2 && c[2] is byte t && t == subType)
                {
                    return e;
                }
            }
            return null;
        }

        // 16-bit PCM WAV of a tone: sampleRate, channels, total frames.
        private static byte[] Wav(int sampleRate, int channels, int frames)
        {
            var ms = new System.IO.MemoryStream();
            var w = new System.IO.BinaryWriter(ms);
            int dataBytes = frames * channels * 2;
            w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            w.Write(36 + dataBytes);
            w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write((short)channels);
            w.Write(sampleRate);
            w.Write(sampleRate * channels * 2);
            w.Write((short)(channels * 2));
            w.Write((short)16);
            w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            w.Write(dataBytes);
            for (int i = 0; i < frames * channels; i++)
            {
                w.Write((short)(8000 * Mathf.Sin(2f * Mathf.PI * 440f * (i / channels) / sampleRate)));
            }
            return ms.ToArray();
        }

        private static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        // A remote player with a character near the local one; each frame, the events that the local client
        // sent to others come back from it as its own.
        private sealed class Echo
        {
            private int _seen;

            public Echo(TestHost host, string name)
            {
                Player = PhotonNetwork.HostAddRemotePlayer(name);
                Character = HostWorld.BuildCharacter(name, host.Local.transform.position + new Vector3(-2f, 0f, -1f), Player);
                _seen = PhotonNetwork.SentEvents.Count;
            }

            public Photon.Realtime.Player Player { get; }

            // False: the player's proxy keeps the last pose it got (its companion stays where it was).
            public bool RepeatPoses { get; set; } = true;

            public Character Character { get; }

            public void Run(float seconds)
            {
                int frames = Mathf.Max(1, Mathf.RoundToInt(seconds * 60f));
                for (int i = 0; i < frames; i++)
                {
                    EngineLoop.RunFrame(1f / 60f);
                    for (int end = PhotonNetwork.SentEvents.Count; _seen < end; _seen++)
                    {
                        PhotonNetwork.SentEvent e = PhotonNetwork.SentEvents[_seen];
                        bool reaches = e.Options.TargetActors != null
                            ? System.Array.IndexOf(e.Options.TargetActors, Player.ActorNumber) >= 0
                            : e.Options.Receivers == ReceiverGroup.Others || e.Options.Receivers == ReceiverGroup.All;
                        bool pose = e.Content is object[] c && (byte)c[2] == 1;
                        if (reaches && (RepeatPoses || !pose))
                        {
                            PhotonNetwork.HostDeliverEvent(Player, e.Code, e.Content);
                        }
                    }
                }
            }

            // The player's RemoteCompanionProxy (PhotonSync's table by actor number), or null.
            public Component Proxy()
            {
                var remotes = Field<IDictionary>(PhotonSync.Instance, "_remotes");
                var proxy = remotes[Player.ActorNumber] as Component;
                return proxy != null ? proxy : null;
            }
        }
    }
}

/*
 * Drives the companion's rescue logic through a running plug-in and checks what the character, the
 * rescue director and the events meant for the app show afterwards. Most tests build a Rig. It
 * starts the plug-in on a config of its own with a random bridge port and short rescue timings,
 * connects a WebSocket client so the bridge counts as online, and records every OnRescueEvent as
 * an (edge, data) pair. The tests without the app use a plain TestHost instead. Each test creates
 * a danger by writing the character's data fields directly (HangOverDrop, PassOutInstantly),
 * advances game time with Run, and then reads director flags or the last payload sent for an edge.
 * The order of steps matters: armed or pending state is read after one short Run and before the
 * next setup step changes the character.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Threading;
using BepInEx;
using PeakCompanion.Core;
using UnityEngine;
using Xunit;

namespace PeakCompanion.Tests
{
    public class RescueTests
    {
        // ═══ The jobs, through the running plug-in ═══

        [Fact]
        public void LethalRiskClimbArmsTheGripAndTheFallIsCaughtOnIt()
        {
            // The Rig's config sets SacrificeDecisionGraceSec = 1 and GripSafeDisarmHoldSec = 0.5,
            // and every duration passed to Run below is sized against those two values.
            using (var rig = new Rig())
            {
                HangOverDrop(rig.Local);
                // One 0.3 s step is enough for the director to judge the climb lethal and, with
                // the app online, to arm the grip and send climb_lethal_risk.
                rig.Host.Run(0.3f);

                Assert.True(rig.Rescue.GripRescueArmed);
                Assert.IsType<ClimbLethalRiskPayload>(rig.Payload("climb_lethal_risk"));

                // Letting go of the wall starts the fall, and the armed grip must catch it within
                // the next 0.6 s.
                rig.Local.data.isClimbing = false;
                rig.Host.Run(0.6f);

                // The catch shows as the character holding a climb handle that the plug-in
                // spawned, which is recognised by its object name.
                ClimbHandle grip = rig.Local.data.currentClimbHandle;
                Assert.NotNull(grip);
                Assert.Equal("PeakCompanion_GripHandle", grip.name);
                // The default grip look is the game's hand model in gold, not the fallback light wings.
                Assert.Contains(grip.GetComponentsInChildren<Transform>(true), t => t.name == "GoldenHandCore");
                Assert.Equal(CompanionInteractionState.GripRescue, TestHost.Companion.InteractionState);
                // Catching the fall spends the grip for the rest of the run and reports the
                // outcome to the app.
                Assert.True(rig.Rescue.GripRescueUsedThisRun);
                Assert.Contains(rig.Edges, e => e.Edge == "grip_rescue_outcome");
            }
        }

        [Fact]
        public void FatalCollapseSendsItsPayloadAndHoldsDeathForTheGraceTime()
        {
            using (var rig = new Rig())
            {
                // The payload reflects the Rig config: the collapse is a true death, a sacrifice
                // is still on offer, and the grace is the 1 s written into the cfg.
                rig.Local.PassOutInstantly();
                rig.Host.Run(0.3f);

                var payload = Assert.IsType<FatalCollapsePayload>(rig.Payload("fatal_collapse"));
                Assert.True(payload.IsTrueDeath);
                Assert.True(payload.CanSacrificeRevive);
                Assert.Equal(1f, payload.DecisionGraceSeconds);
                Assert.True(rig.Rescue.IsPendingFatalCollapse);

                // The countdown near its end: it stops short of death while the app decides...
                rig.Local.data.deathTimer = 0.95f;
                // 0.6 s after the countdown is set to 0.95 it reads 0.97 and the character is
                // alive, so the director holds it just short of its end. Only 0.9 s of the 1 s
                // grace has passed since the collapse.
                rig.Host.Run(0.6f);
                Assert.False(rig.Local.data.dead);
                Assert.Equal(0.97f, rig.Local.data.deathTimer, 3);

                // ...and runs out once the grace time has passed with no answer.
                rig.Host.Run(1.2f);
                // 2.1 s (0.3 + 0.6 + 1.2) have now passed since the collapse, which is more than
                // the 1 s grace. The countdown is released, and death comes without the sacrifice
                // being used.
                Assert.True(rig.Local.data.dead);
                Assert.False(rig.Rescue.SacrificeReviveUsedThisRun);
            }
        }

        [Fact]
        public void ChosenSacrificeRevivesAndALitCampfireReunites()
        {
            using (var rig = new Rig())
            {
                rig.Local.PassOutInstantly();
                rig.Host.Run(0.3f);
                // A yes inside the grace window starts the sacrifice. If the director refuses, the
                // feedback string becomes the assertion message.
                Assert.True(rig.Rescue.TryResolveSacrificeDecision(true, out string feedback), feedback);
                // 3 s is long enough for the whole sacrifice sequence to finish.
                rig.Host.Run(3f);

                Assert.False(rig.Local.data.passedOut || rig.Local.data.dead);
                // After the revive the companion is merged into the player and its own body is
                // hidden, until a campfire is lit.
                Assert.True(rig.Rescue.MergedWithPlayer);
                Assert.True(rig.Rescue.ShouldHideCompanionBody);
                Assert.Contains(rig.Edges, e => e.Edge == "sacrifice_revived");

                // Lights the first campfire in the scene through its RPC, the same path the game
                // uses; lighting it is what ends the merge.
                UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None)[0].Light_Rpc();
                rig.Host.Run(0.2f);

                Assert.False(rig.Rescue.MergedWithPlayer);
                Assert.False(rig.Rescue.ShouldHideCompanionBody);
                Assert.IsType<CompanionReunitedPayload>(rig.Payload("companion_reunited"));
            }
        }

        // ═══ Arming ═══

        [Fact]
        public void ArmingFollowsTheAppAndTheGround()
        {
            // Without the app a lethal climb arms nothing (the offline grip still catches).
            using (var host = new TestHost())
            {
                // No app is connected here, so the director runs with the plug-in's own config and
                // not the Rig's short timings.
                CompanionRescueDirector rescue = TestHost.Companion.RescueDirector;
                HangOverDrop(host.Local);
                host.Run(0.3f);
                // With no app to ask, a lethal climb leaves the grip unarmed, yet the fall below
                // is still caught.
                Assert.False(rescue.GripRescueArmed);
                host.Local.data.isClimbing = false;
                host.Run(0.6f);
                Assert.True(rescue.GripRescueUsedThisRun);
            }

            using (var rig = new Rig())
            {
                // Disarmed by the app: the fall is not caught.
                HangOverDrop(rig.Local);
                rig.Host.Run(0.3f);
                // The first step armed the grip, because the app is online; disarming it through
                // the app's call is what leaves the fall uncaught.
                Assert.True(rig.Rescue.TryDisarmGripRescue(out _));
                rig.Local.data.isClimbing = false;
                rig.Host.Run(0.6f);
                Assert.Null(rig.Local.data.currentClimbHandle);
                Assert.False(rig.Rescue.GripRescueUsedThisRun);

                // Armed by the app, then standing safe on the ground for GripSafeDisarmHoldSec disarms.
                Assert.True(rig.Rescue.TryArmGripRescue(out _));
                // Moving the player to the origin on the ground removes the drop. The first 0.3 s
                // is shorter than the 0.5 s hold, so the grip stays armed, and the next 0.5 s
                // takes the total past the hold and disarms it.
                rig.Local.transform.position = Vector3.zero;
                rig.Local.data.isGrounded = true;
                rig.Host.Run(0.3f);
                Assert.True(rig.Rescue.GripRescueArmed);
                rig.Host.Run(0.5f);
                Assert.False(rig.Rescue.GripRescueArmed);

                // Grab on demand needs the player off the ground.
                Assert.False(rig.Rescue.TryGrabNow(out _));
            }
        }

        // ═══ The grace wait ═══

        [Fact]
        public void GraceEndsOnRefusalRecoveryOrOfflineSacrifice()
        {
            using (var rig = new Rig())
            {
                // Refused: the countdown is no longer held.
                rig.Local.PassOutInstantly();
                rig.Host.Run(0.3f);
                // Refusing ends the hold at once, so the countdown set to 0.95 runs out within the
                // next 0.6 s.
                Assert.True(rig.Rescue.TryResolveSacrificeDecision(false, out _));
                rig.Local.data.deathTimer = 0.95f;
                rig.Host.Run(0.6f);
                Assert.True(rig.Local.data.dead);
            }

            using (var rig = new Rig())
            {
                // The player comes round: the pending decision is dropped.
                rig.Local.PassOutInstantly();
                rig.Host.Run(0.3f);
                Assert.True(rig.Rescue.IsPendingFatalCollapse);
                // Clearing both pass-out flags brings the player round, and one step later the
                // pending decision is gone.
                rig.Local.data.passedOut = false;
                rig.Local.data.fullyPassedOut = false;
                rig.Host.Run(0.1f);
                Assert.False(rig.Rescue.IsPendingFatalCollapse);
            }

            // Offline the sacrifice starts on its own at 70 % of the countdown.
            using (var host = new TestHost())
            {
                CompanionRescueDirector rescue = TestHost.Companion.RescueDirector;
                host.Local.PassOutInstantly();
                host.Run(0.3f);
                // With the countdown at 0.65, the sacrifice has not started after the first 0.3 s
                // step but has started after the second. The start therefore falls between the two
                // steps, when the countdown passes the 70 % point.
                host.Local.data.deathTimer = 0.65f;
                host.Run(0.3f);
                Assert.False(rescue.IsSacrificeSequenceRunning);
                host.Run(0.3f);
                Assert.True(rescue.IsSacrificeSequenceRunning);
                // The offline sacrifice ends the same way as a chosen one: the player lives and
                // the companion is merged.
                host.Run(3f);
                Assert.False(host.Local.data.dead);
                Assert.True(rescue.MergedWithPlayer);
            }
        }

        // ═══ Once per run ═══

        [Fact]
        public void GripAndSacrificeAreOncePerRunUntilANewRunOrTheAirport()
        {
            using (var rig = new Rig())
            {
                HangOverDrop(rig.Local);
                // A grab on demand spends the grip just as a caught fall does, so after it neither
                // arming nor a second grab is allowed.
                Assert.True(rig.Rescue.TryGrabNow(out _));
                Assert.False(rig.Rescue.TryArmGripRescue(out _));
                Assert.False(rig.Rescue.TryGrabNow(out _));

                rig.Local.PassOutInstantly();
                // The sacrifice is spent next, and the campfire ends the merge, so both rescues
                // are used in this run.
                rig.Host.Run(0.3f);
                Assert.True(rig.Rescue.TryResolveSacrificeDecision(true, out _));
                rig.Host.Run(3f);
                UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None)[0].Light_Rpc();
                rig.Host.Run(0.1f);

                // A second fatal collapse in the same run: told, but not held for a decision.
                rig.Edges.Clear();
                // Edges was emptied just before, so Payload below can only return the payload of
                // this second collapse.
                rig.Local.PassOutInstantly();
                rig.Host.Run(0.3f);
                var payload = Assert.IsType<FatalCollapsePayload>(rig.Payload("fatal_collapse"));
                Assert.False(payload.CanSacrificeRevive);
                Assert.False(rig.Rescue.IsPendingFatalCollapse);
                Assert.False(rig.Rescue.TryResolveSacrificeDecision(true, out _));
                // Revives the character directly so that the rest of the test starts from a living
                // player; the arguments are passed as they stand.
                rig.Local.RPCA_ReviveAtPosition(Vector3.zero, false, -1);

                // A new run gives both back.
                RunManager.Instance.StartRun();
                // A single step after StartRun is enough for both once-per-run flags to clear.
                rig.Host.Run(0.1f);
                Assert.False(rig.Rescue.GripRescueUsedThisRun || rig.Rescue.SacrificeReviveUsedThisRun);
                Assert.True(rig.Rescue.TryArmGripRescue(out _));

                // So does the airport.
                HangOverDrop(rig.Local);
                Assert.True(rig.Rescue.TryGrabNow(out _));
                rig.Local.inAirport = true;
                rig.Host.Run(0.1f);
                // Entering the airport resets the grip and also releases the handle that the grab
                // had just put in the player's hand.
                Assert.False(rig.Rescue.GripRescueUsedThisRun);
                Assert.Null(rig.Local.data.currentClimbHandle);
            }
        }

        // Climbing a face 24 m above the ground, nearly out of stamina and badly hurt: a fall now is fatal.
        private static void HangOverDrop(Character local)
        {
            // z 7.5 puts the player at the test world's wall, and climbNormal pointing back means
            // the face looks toward -z. The low stamina and 0.97 injury make any fall from this
            // height count as lethal.
            local.transform.position = new Vector3(0f, 24f, 7.5f);
            local.data.isGrounded = false;
            local.data.isClimbing = true;
            local.data.climbNormal = Vector3.back;
            local.data.currentStamina = 0.05f;
            local.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.97f);
        }

        /// <summary>
        /// The plug-in started with a config of its own (a private bridge port, short rescue timings)
        /// and the companion app connected, recording the rescue events the app is sent.
        /// </summary>
        private sealed class Rig : IDisposable
        {
            /// <summary>
            /// Plays the app's side of the bridge; the bridge only reports itself online once a
            /// client is connected.
            /// </summary>
            private readonly ClientWebSocket _app = new ClientWebSocket();

            public Rig()
            {
                // The host is created without the plug-in so the config file exists before the
                // plug-in first reads it.
                Host = new TestHost(startPlugin: false);
                // Random.Next excludes its upper bound, so the port falls in 30000..38999. This
                // keeps separate Rigs from depending on one fixed port.
                int port = 30000 + new System.Random().Next(0, 9000);
                // The file is named after the plug-in GUID in the config folder, the name the
                // plug-in's config is read from.
                File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg"),
                    $"[Bridge]\nPort = {port}\n\n[FallbackRescue]\nSacrificeDecisionGraceSec = 1\nGripSafeDisarmHoldSec = 0.5\n");
                // Adding the Plugin component to a manager object starts the plug-in inside the
                // test host.
                new GameObject("BepInEx_Manager").AddComponent(typeof(Plugin));
                Rescue = TestHost.Companion.RescueDirector;
                // The subscription is made before the app connects, so no rescue event sent after
                // connecting is missed.
                Rescue.OnRescueEvent += (edge, severity, summary, data) => Edges.Add((edge, data));

                // Wait(5000) caps the connect attempt at 5 s. Its result is not checked here; the
                // poll and the assert below catch a failed connection.
                _app.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None).Wait(5000);
                // Polls at most 300 × 10 ms, about 3 s, for the plug-in to register the client.
                for (int i = 0; i < 300 && !TestHost.Companion.IsBridgeOnline; i++)
                {
                    Thread.Sleep(10);
                }
                Assert.True(TestHost.Companion.IsBridgeOnline);
            }

            public TestHost Host { get; }

            public Character Local => Host.Local;

            public CompanionRescueDirector Rescue { get; }

            public List<(string Edge, object Data)> Edges { get; } = new List<(string, object)>();

            /// <summary>
            /// When no event with that edge was recorded, LastOrDefault returns a default tuple
            /// with null Data. The test then fails on its IsType check and not with an exception.
            /// </summary>
            public object Payload(string edge) => Edges.LastOrDefault(e => e.Edge == edge).Data;

            public void Dispose()
            {
                // Abort drops the socket without a close handshake. The host is disposed last,
                // after the client is gone.
                _app.Abort();
                _app.Dispose();
                Host.Dispose();
            }
        }
    }
}

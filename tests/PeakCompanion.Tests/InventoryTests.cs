/*
 * Drives the companion's one-item bag through the running plug-in: items are stored from the
 * player's hand, then used, dropped, auto-used, saved and restored. Each test runs game time with
 * host.Run, then checks the bag's state, the RPCs sent, or the JSON snapshot files in
 * Application.persistentDataPath. The helpers StoreFromHand and Use wrap the bag's public entry
 * points. InventoryStatic reads private static flags by reflection, so renaming one of them breaks
 * these tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using PeakCompanion.Core;
using UnityEngine;
using Xunit;

namespace PeakCompanion.Tests
{
    public class InventoryTests
    {
        /// <summary>
        /// This is the per-run snapshot the bag writes as its contents change. One test writes it
        /// directly before the plug-in starts.
        /// </summary>
        private static string SessionFile => Path.Combine(Application.persistentDataPath, "PeakCompanion_SessionBag.json");

        /// <summary>
        /// This is the snapshot written when the game's Quicksave saves.
        /// </summary>
        private static string QuicksaveFile => Path.Combine(Application.persistentDataPath, "PeakCompanion_QuicksaveBag.json");

        // ═══ The jobs, through the running plug-in ═══

        [Fact]
        public void StoredParasolHookAndDartEachRunTheirOwnPath()
        {
            using (var host = new TestHost())
            {
                // Each test first lets 0.3 s of frames run before it reads TestHost.Companion.
                host.Run(0.3f);
                CompanionInventory bag = TestHost.Companion.Inventory;
                Vector3 wallPing = new Vector3(0f, 2f, 8f);

                StoreFromHand(host, "Parasol");
                // A null ping with the "player" target opens the parasol. After 0.2 s of frames
                // the glide is on, and a second use closes it again.
                Assert.True(Use(host, "player", null), "parasol");
                host.Run(0.2f);
                Assert.True(bag.IsParasolGliding);
                Assert.True(Use(host, "player", null), "parasol close");
                Assert.False(bag.IsParasolGliding);
                // The slot is emptied before the next item is stored, so each item is tested on
                // its own.
                bag.TryDropStoredItem(host.Local, "player", out _, out _);

                StoreFromHand(host, "RescueHook");
                float startZ = host.Local.transform.position.z;
                // The ping is a wall point 8 m ahead along z. Use then also passes Vector3.back as
                // the second vector.
                Assert.True(Use(host, null, wallPing), "hook");
                host.Run(1f);
                Assert.Contains(PhotonNetwork.SentRpcs, r => r.MethodName == "RPCA_RescueWall");
                // The hook must have pulled the player more than 1 m toward the wall along z
                // within one second.
                Assert.True(host.Local.transform.position.z > startZ + 1f);
                bag.TryDropStoredItem(host.Local, "player", out _, out _);

                StoreFromHand(host, "BlowDart");
                Assert.True(Use(host, "player", null), "dart");
                host.Run(1f);
                // The dart's impact RPC must name the local player's view ID as its first
                // parameter, because the target was "player".
                Assert.Contains(PhotonNetwork.SentRpcs, r => r.MethodName == "RPC_DartImpact"
                    && (int)r.Parameters[0] == host.Local.photonView.ViewID);
            }
        }

        [Fact]
        public void StoredItemSurvivesAQuicksaveSaveAndLoad()
        {
            using (var host = new TestHost())
            {
                // A Quicksave is added to the scene before the bag is filled, so SaveNow captures
                // the stored parasol.
                var quicksave = new GameObject("Quicksave").AddComponent<Peak.Quicksave>();
                host.Run(0.3f);
                CompanionInventory bag = TestHost.Companion.Inventory;
                StoreFromHand(host, "Parasol");

                quicksave.SaveNow();
                Assert.Contains("\"HasItem\": true", File.ReadAllText(QuicksaveFile));
                // Dropping the item makes the later HasItem come from the quicksave, not from what
                // is left in the bag.
                bag.TryDropStoredItem(host.Local, "player", out _, out _);
                Assert.False(bag.HasItem);

                // Once the run setup is finalized, 0.6 s of frames must restore the parasol and
                // rewrite the session file with it.
                quicksave.FinalizeRunSetup();
                host.Run(0.6f);

                Assert.True(bag.HasItem);
                Assert.Equal("Parasol", bag.CurrentItemInfo.Name);
                Assert.Contains("\"HasItem\": true", File.ReadAllText(SessionFile));
            }
        }

        [Fact]
        public void SessionSnapshotOfTheRunIsRestoredWhenThePlugInStarts()
        {
            using (var host = new TestHost(startPlugin: false))
            {
                // The snapshot is keyed by the current run's id and written while no plug-in
                // exists yet. This way only the plug-in's own start-up can load it into the bag.
                CompanionBagPersistence.SaveSessionSnapshot(RunManager.Instance.RunId.ToString(), true, 4, null, false, null);
                // Adding the Plugin component to a BepInEx_Manager object starts the plug-in here,
                // because TestHost was told not to.
                new GameObject("BepInEx_Manager").AddComponent(typeof(Plugin));
                host.Run(0.6f);

                Assert.True(TestHost.Companion.Inventory.HasItem);
                Assert.Equal("Rescue Hook", TestHost.Companion.Inventory.CurrentItemInfo.Name);
            }
        }

        // ═══ Clearing the slot ═══

        [Fact]
        public void ClearingTheSlotEndsTheGlideAndEveryHugShare()
        {
            using (var host = new TestHost())
            {
                host.Run(0.3f);
                CompanionInventory bag = TestHost.Companion.Inventory;
                StoreFromHand(host, "Parasol");
                Assert.True(Use(host, "player", null));
                // The hug starts while the parasol is open, so both static flags below must be
                // true before the drop.
                Assert.True(TestHost.Companion.TryStartHug(false, false, out string hug), hug);
                host.Run(0.5f);
                Assert.True(InventoryStatic("IsLocalHuggingActive"));
                Assert.True(InventoryStatic("IsLocalSharingOpenParasol"));
                // The live parasol object is a private field, read so that its destruction can be
                // checked after the drop.
                GameObject liveParasol = (GameObject)typeof(CompanionInventory)
                    .GetField("_liveParasolGo", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(bag);
                Assert.NotNull(liveParasol);

                Assert.True(bag.TryDropStoredItem(host.Local, "player", out _, out string drop), drop);
                // Dropping clears the hugging flag at once. The next tick sets it again, as the
                // comment below notes.
                Assert.False(InventoryStatic("IsLocalHuggingActive"));
                host.Run(0.1f);

                // The hug goes on (its flag comes back with the next tick), but shares nothing now.
                Assert.False(bag.HasItem);
                Assert.False(bag.IsParasolGliding);
                // This uses Unity's == operator, which reports a destroyed object as null even
                // though the reference itself is not null.
                Assert.True(liveParasol == null);
                Assert.False(InventoryStatic("IsLocalSharingOpenParasol"));
                // The cleared bag is written to the session file as well.
                Assert.Contains("\"HasItem\": false", File.ReadAllText(SessionFile));
            }
        }

        // ═══ Run persistence ═══

        [Fact]
        public void ANewRunOrTheAirportClearsTheBag()
        {
            using (var host = new TestHost())
            {
                host.Run(0.3f);
                CompanionInventory bag = TestHost.Companion.Inventory;

                // The item belongs to the run it was stored in; the next run starts empty and does not
                // take back the old run's snapshot.
                StoreFromHand(host, "Parasol");
                // Starting a new run must empty the bag within 0.6 s. The file may be gone, or
                // hold a false snapshot, but never a true one.
                RunManager.Instance.StartRun();
                host.Run(0.6f);
                Assert.False(bag.HasItem);
                Assert.False(File.Exists(SessionFile) && File.ReadAllText(SessionFile).Contains("\"HasItem\": true"));

                // Back in the airport: cleared, and the session snapshot goes.
                StoreFromHand(host, "RescueHook");
                // Entering the airport clears the bag and deletes the session snapshot.
                host.Local.inAirport = true;
                host.Run(0.1f);
                Assert.False(bag.HasItem);
                Assert.False(File.Exists(SessionFile));

                // Stored in the airport: kept there, written nowhere, cleared on leaving for a run.
                StoreFromHand(host, "BlowDart");
                host.Run(0.6f);
                Assert.True(bag.HasItem);
                // While in the airport the item is kept but not written. Setting inAirport back to
                // false, as when leaving for a run, clears it.
                Assert.False(File.Exists(SessionFile));
                host.Local.inAirport = false;
                host.Run(0.1f);
                Assert.False(bag.HasItem);
            }
        }

        // ═══ Offline auto-aid ═══

        [Fact]
        public void WithoutTheAppTheCompanionUsesTheBandagesOnceTheInjuryIsWorthThem()
        {
            using (var host = new TestHost())
            {
                host.Run(0.3f);
                CompanionInventory bag = TestHost.Companion.Inventory;
                CharacterAfflictions afflictions = host.Local.refs.afflictions;
                StoreFromHand(host, "Bandages");

                // The bandages take 0.3 off: a 0.2 injury is below the 0.255 they wait for.
                afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.2f);
                // With only 0.2 injury, the companion waits 1.5 s of frames and keeps the
                // bandages.
                host.Run(1.5f);
                Assert.True(bag.HasItem);

                // The injury is now 0.5, which passes 0.255, so the bandages are used and the bag
                // is left empty.
                afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.3f);
                host.Run(1.5f);
                Assert.False(bag.HasItem);
                // 0.5 minus the 0.3 that the bandages take off leaves 0.2, checked to three
                // decimals.
                Assert.Equal(0.2f, afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), 3);
            }
        }

        private static bool Use(TestHost host, string target, Vector3? ping)
        {
            // A ping sends Vector3.back as its direction, and no ping sends no direction. Only the
            // success flag is returned; the two out values are discarded.
            return TestHost.Companion.Inventory.TryUseStoredItem(host.Local, target, ping, ping.HasValue ? Vector3.back : (Vector3?)null, out _, out _);
        }

        // The player picks up the world item (a clone of the prefab) into a free slot, holds it, and it
        // goes into the companion's bag.
        private static void StoreFromHand(TestHost host, string prefabName)
        {
            // PickUp clones the named prefab into the player's hand. Storing must succeed, and if
            // it does not, its message becomes the assert text.
            host.PickUp(prefabName);
            Assert.True(TestHost.Companion.Inventory.TryStoreFromPlayer(host.Local, out string message), message);
        }

        private static bool InventoryStatic(string name)
        {
            // The private static bool property is read by reflection. If the name is not found,
            // GetProperty returns null and the call throws.
            return (bool)typeof(CompanionInventory).GetProperty(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        }
    }
}

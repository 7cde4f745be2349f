using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using PeakCompanion.Core;
using PeakCompanion.Example;
using UnityEngine;
using Xunit;
using Zorro.Core;

namespace PeakCompanion.Tests
{
    /// <summary>
    /// The example's world and the loader's part, for a test: folders under a fresh temp root, the
    /// level with the local character, and (unless told otherwise) the plug-in created as the loader
    /// does. Dispose destroys every object, as leaving the game would.
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        private readonly string _root;

        public TestHost(bool startPlugin = true)
        {
            _root = Path.Combine(Path.GetTempPath(), "pc-test-" + Guid.NewGuid().ToString("N"));
            HostWorld.LayOutFolders(_root);
            HostWorld.Build("Host");
            if (startPlugin)
            {
                Plugin = (Plugin)new GameObject("BepInEx_Manager").AddComponent(typeof(Plugin));
            }
        }

        public Plugin Plugin { get; }

        public Character Local => HostWorld.LocalCharacter;

        public static CompanionController Companion =>
            (CompanionController)typeof(CompanionController)
                .GetProperty("ActiveInstance", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .GetValue(null);

        /// <summary>
        /// The player picks up an item of the world's (a clone of that prefab), as the game grants a pickup:
        /// into a free slot, then in hand. Returns the held item.
        /// </summary>
        public Item PickUp(string prefabName)
        {
            Item world = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None)
                .First(i => i.name.StartsWith(prefabName + "(", StringComparison.Ordinal));
            Assert.True(Local.player.AddItem(world.itemID, null, out ItemSlot slot));
            Local.refs.items.EquipSlot(Optionable<byte>.Some(slot.itemSlotID));
            return Local.data.currentItem;
        }

        public void Run(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds * 60f));
            for (int i = 0; i < frames; i++)
            {
                EngineLoop.RunFrame(1f / 60f);
            }
        }

        public void Dispose()
        {
            EngineLoop.Shutdown();
            Character.localCharacter = null;
            Character.AllCharacters.Clear();
            PhotonNetwork.SentEvents.Clear();
            PhotonNetwork.SentRpcs.Clear();
            try
            {
                Directory.Delete(_root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}

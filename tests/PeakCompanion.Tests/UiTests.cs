/*
 * Drives the settings panel, the Escape chain, push-to-talk and the companion's bag wheel through
 * simulated key states and frames. The tests check widgets found by object name, the cfg file on
 * disk and game flags such as the pause menu. Press sets keys down and up and then runs two
 * frames. Find searches the panel's canvas, including inactive objects, and Click refuses a locked
 * button the way a real click would. HoldActionKeyAtCompanion holds C while turning the player's
 * look toward the companion until the wheel opens. Tests that change shared static state (language
 * mode, microphone device, held keys) restore it in finally, so later tests start from the
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PeakCompanion.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PeakCompanion.Tests
{
    public class UiTests
    {
        [Fact]
        public void MasterSwitchIsLockedInARunAndTurnsTheCompanionOffInTheAirport()
        {
            using (var host = new TestHost())
            {
                // Half a second lets the plug-in start and build its canvas before the hotkey is
                // pressed.
                host.Run(0.5f);
                OpenPanelWithHotkey(host);
                Button master = Find<Button>("MasterSwitchBtn");

                // In a run the switch is locked: a click cannot reach it and the config keeps Enabled.
                Assert.False(master.interactable);
                // The cfg on disk is read directly, so the check holds no matter what the panel
                // shows.
                Assert.Contains("Enabled = true", File.ReadAllText(CfgPath()));

                // Back at the Airport the lock lifts within the live refresh, and a click writes the switch.
                host.Local.inAirport = true;
                // 0.3 s covers the panel's live refresh, which is what notices the airport and
                // unlocks the switch.
                host.Run(0.3f);
                Click(master);
                // One frame is enough for the config write and the relabelling that the asserts
                // below read.
                host.Run(1f / 60f);
                Assert.Contains("Enabled = false", File.ReadAllText(CfgPath()));
                Assert.Equal("Disabled", LabelOf(Find<Transform>("StatusPill")));
                // The card's last text line is its status caption, which must now say the
                // companion is disabled.
                Assert.Contains("disabled", Find<Transform>("MasterSwitchCard").GetComponentsInChildren<TextMeshProUGUI>(true).Last().text);
            }
        }

        [Fact]
        public void LanguageChipWritesTheCfgAndThePanelRedrawsInThatLanguage()
        {
            using (var host = new TestHost())
            {
                try
                {
                    host.Run(0.5f);
                    OpenPanelWithHotkey(host);
                    Assert.Equal("General & Play", LabelOf(Find<Transform>("NavItem_0")));

                    Click(ContentButton("中文"));
                    Assert.Contains("UiLanguage = zh", File.ReadAllText(CfgPath()));
                    // The chip redraws the panel right after writing: it must already read the new language.
                    Assert.Equal("常规与玩法", LabelOf(Find<Transform>("NavItem_0")));
                    host.Run(1f / 60f);
                    // After one frame the static Loc mode has also switched to Chinese.
                    Assert.True(Loc.IsChinese);
                }
                finally
                {
                    // Resets the shared language mode so later tests see English labels again.
                    Loc.Mode = "auto";
                }
            }
        }

        [Fact]
        public void EscapeFirstCancelsKeyCaptureThenClosesThePanelAndThePauseMenuStaysShut()
        {
            using (var host = new TestHost())
            {
                host.Run(0.5f);
                OpenPanelWithHotkey(host);
                // Clicking the keycap starts key capture, and its label changes to a prompt.
                Click(Find<Transform>("Content").GetComponentsInChildren<Button>(false).First(b => b.name == "KeycapButton"));
                Assert.Equal("Press key...", LabelOf(Find<Transform>("Content").GetComponentsInChildren<Button>(false).First(b => b.name == "KeycapButton")));

                // The first Escape only cancels the capture, so the keycap shows its bound key
                // again and the panel stays open.
                Press(host, KeyCode.Escape);
                Assert.True(CompanionSettingsUI.IsAnyPanelOpen);
                Assert.Equal("C", LabelOf(Find<Transform>("Content").GetComponentsInChildren<Button>(false).First(b => b.name == "KeycapButton")));

                // The second Escape closes the panel and is used up there, so the game's pause
                // menu does not open.
                Press(host, KeyCode.Escape);
                Assert.False(CompanionSettingsUI.IsAnyPanelOpen);
                Assert.False(GUIManager.instance.pauseMenuOpen);

                // With nothing of ours open, Escape is the game's again.
                Press(host, KeyCode.Escape);
                Assert.True(GUIManager.instance.pauseMenuOpen);
            }
        }

        [Fact]
        public void EscapeGoesToPushToTalkBeforeThePanelAndTheBagWheel()
        {
            using (var host = new TestHost())
            using (var app = new System.Net.WebSockets.ClientWebSocket())
            {
                try
                {
                    // Push-to-talk needs the app on the bridge and a microphone.
                    Microphone.HostSetDevice("Test Mic");
                    host.Run(0.2f);
                    // The bridge is read from the plug-in's private _bridge field to get its URL
                    // and client count.
                    var bridge = (PeakCompanion.Bridge.LocalBridgeServer)typeof(Plugin)
                        .GetField("_bridge", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(host.Plugin);
                    app.ConnectAsync(new Uri(bridge.WebSocketUrl), default).Wait(2000);
                    // Polls up to 100 × 10 ms for the bridge to register the client, since
                    // push-to-talk needs the app connected.
                    for (int i = 0; i < 100 && bridge.ClientCount == 0; i++) System.Threading.Thread.Sleep(10);
                    OpenPanelWithHotkey(host);
                    // The default key "Mouse5" counts buttons from 1: KeyCode.Mouse4.
                    Input.SetKeyState(KeyCode.Mouse4, true);
                    host.Run(0.2f);
                    Assert.True(Plugin.VoiceCaptureInstance.IsPushToWakeHeld);

                    // The first Escape ends the talk and leaves the panel open; the next closes the panel.
                    Press(host, KeyCode.Escape);
                    Assert.False(Plugin.VoiceCaptureInstance.IsPushToWakeHeld);
                    Assert.True(CompanionSettingsUI.IsAnyPanelOpen);
                    Press(host, KeyCode.Escape);
                    Assert.False(CompanionSettingsUI.IsAnyPanelOpen);
                    Assert.False(GUIManager.instance.pauseMenuOpen);

                    // With the bag wheel open instead, one Escape a layer: the talk, the wheel, then the pause menu.
                    Input.SetKeyState(KeyCode.Mouse4, false);
                    // Releasing the talk key and waiting 0.5 s ends the talk before the wheel is
                    // opened.
                    host.Run(0.5f);
                    Assert.True(HoldActionKeyAtCompanion(host));
                    Input.SetKeyState(KeyCode.C, false);
                    // The talk key is pressed again only once the wheel is open, so both layers
                    // are active together.
                    Input.SetKeyState(KeyCode.Mouse4, true);
                    host.Run(0.2f);
                    Assert.True(Plugin.VoiceCaptureInstance.IsPushToWakeHeld);
                    Assert.True(TestHost.Companion.Inventory.IsBagMenuOpen);
                    Press(host, KeyCode.Escape);
                    Assert.False(Plugin.VoiceCaptureInstance.IsPushToWakeHeld);
                    Assert.True(TestHost.Companion.Inventory.IsBagMenuOpen);
                    Press(host, KeyCode.Escape);
                    Assert.False(TestHost.Companion.Inventory.IsBagMenuOpen);
                    Assert.False(GUIManager.instance.pauseMenuOpen);
                    Press(host, KeyCode.Escape);
                    Assert.True(GUIManager.instance.pauseMenuOpen);
                }
                finally
                {
                    // Releases the keys and removes the microphone even when an assert fails, so
                    // no later test starts with them held.
                    Input.SetKeyState(KeyCode.C, false);
                    Input.SetKeyState(KeyCode.Mouse4, false);
                    Microphone.HostSetDevice(null);
                }
            }
        }

        [Fact]
        public void BagWheelStoresTheHeldItemGivesItBackAndEscapeClosesItWithoutPausing()
        {
            using (var host = new TestHost())
            {
                // One second gives the companion time to spawn before an item is picked up.
                host.Run(1f);
                var inventory = TestHost.Companion.Inventory;
                Item item = host.PickUp("Parasol");

                // Hold the action key at the companion; release it over the storage slot.
                Assert.True(HoldActionKeyAtCompanion(host));
                ((UnityEngine.EventSystems.IPointerEnterHandler)SliceProxy("Slice1")).OnPointerEnter(null);
                // The pointer is sent into Slice1 directly. Releasing C while over it stores the
                // held item and closes the wheel.
                Input.SetKeyState(KeyCode.C, false);
                host.Run(0.1f);
                Assert.True(inventory.HasItem);
                Assert.False(inventory.IsBagMenuOpen);
                Assert.Null(host.Local.data.currentItem);
                // Every slot is empty, so the item was moved into the companion and not copied.
                Assert.True(host.Local.player.itemSlots.All(s => s.IsEmpty()));

                // Esc closes the wheel and only the wheel.
                host.Run(0.5f);
                Assert.True(HoldActionKeyAtCompanion(host));
                // Releasing C with no slice hovered leaves the wheel open for the Escape below.
                Input.SetKeyState(KeyCode.C, false);
                host.Run(0.1f);
                Assert.True(inventory.IsBagMenuOpen);
                Press(host, KeyCode.Escape);
                Assert.False(inventory.IsBagMenuOpen);
                Assert.False(GUIManager.instance.pauseMenuOpen);

                // A click on the slot hands the item back into the player's selected slot.
                host.Run(0.5f);
                Assert.True(HoldActionKeyAtCompanion(host));
                Input.SetKeyState(KeyCode.C, false);
                host.Run(0.1f);
                // The slot's button click is what hands the stored item back.
                Click(SliceProxy("Slice1").GetComponent<Button>());
                host.Run(0.1f);
                Assert.False(inventory.HasItem);
                // Single fails unless exactly one slot is filled, which rules out the item having
                // been duplicated.
                ItemSlot back = host.Local.player.itemSlots.Single(s => !s.IsEmpty());
                Assert.Equal(item.itemID, back.prefab.itemID);
                // The returned item lands in the slot that is now selected and is held in hand.
                Assert.Equal(back.itemSlotID, host.Local.refs.items.currentSelectedSlot.Value);
                Assert.Equal(item.itemID, host.Local.data.currentItem.itemID);
            }
        }

        // ═══ helpers ═══

        private static string CfgPath() => Directory.GetFiles(BepInEx.Paths.ConfigPath, "*.cfg").Single();

        /// <summary>
        /// Alt+C opens the panel, and the assert fails the test right there if it does not.
        /// </summary>
        private static void OpenPanelWithHotkey(TestHost host)
        {
            Press(host, KeyCode.LeftAlt, KeyCode.C);
            Assert.True(CompanionSettingsUI.IsAnyPanelOpen);
        }

        // Pressed in one frame, released in the next, as the example's `key` action does.
        private static void Press(TestHost host, params KeyCode[] keys)
        {
            // Keys go down in the given order and come up in reverse, so a modifier such as Alt
            // stays held around the key it modifies.
            foreach (KeyCode k in keys) Input.SetKeyState(k, true);
            foreach (KeyCode k in keys.Reverse()) Input.SetKeyState(k, false);
            // Two frames at 60 fps let the game see first the press and then the release.
            host.Run(2f / 60f);
        }

        private static T Find<T>(string name) where T : Component
        {
            // Inactive objects are included because the panel's canvas can be hidden. First throws
            // if the canvas does not exist, which fails the test.
            Transform root = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .First(c => c.name == "PeakCompanion_SettingsMenuCanvas").transform;
            // The first child with that exact name wins, and inactive children are searched too.
            return root.GetComponentsInChildren<T>(true).First(c => c.name == name);
        }

        private static Button ContentButton(string label)
        {
            // Only active buttons are searched, so a chip with the same label on a hidden page
            // cannot be matched.
            return Find<Transform>("Content").GetComponentsInChildren<Button>(false).First(b => LabelOf(b) == label);
        }

        private static string LabelOf(Component c)
        {
            TextMeshProUGUI t = c.GetComponentInChildren<TextMeshProUGUI>(true);
            // Falls back to the object's name when the component has no text child.
            return t != null ? t.text : c.name;
        }

        // A user's click: a locked button takes none.
        private static void Click(Button button)
        {
            Assert.True(button.interactable, LabelOf(button) + " is locked");
            button.onClick.Invoke();
        }

        private static MonoBehaviour SliceProxy(string sliceName)
        {
            // The slice is matched by its type name and object name. First throws when no such
            // slice exists.
            return UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
                .First(m => m.GetType().Name == "CompanionWheelSliceProxy" && m.name == sliceName);
        }

        // Holds the action key while the player looks at the companion, until the wheel opens (at most 1 s).
        private static bool HoldActionKeyAtCompanion(TestHost host)
        {
            Input.SetKeyState(KeyCode.C, true);
            // At most 60 frames of 1/60 s, that is one second, before the function gives up and
            // returns false.
            for (int i = 0; i < 60 && !TestHost.Companion.Inventory.IsBagMenuOpen; i++)
            {
                // The look is aimed again every frame because the companion keeps moving while it
                // follows the player.
                host.Local.data.lookDirection = (TestHost.Companion.transform.position - host.Local.Head).normalized;
                host.Run(1f / 60f);
            }
            return TestHost.Companion.Inventory.IsBagMenuOpen;
        }
    }
}

/*
 * Keeps a one-slot companion bag on a MonoBehaviour: the store path takes the player's held item
 * off the hotbar and records its id, instance data, database prefab and inspected info. Those
 * fields are guarded by _hasItem, which every reader checks first. Derived properties such as
 * glider readiness, lit light and durability are computed from that state for the wheel, badge and
 * network code, and static helpers resolve icons, cook tint and durability ratios for any item.
 * Initialize must run first: it subscribes to scene loads, adds the backpack wheel and builds the
 * badge and light. Each single-mode scene load empties the bag and, on airport or menu
 * transitions, clears the saved session snapshot.
 */
using System;
using BepInEx.Logging;
using PeakCompanion.Config;
using PeakCompanion.Network;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;
using PeakCompanion.Visual;
using PeakCompanion.UI;

namespace PeakCompanion.Core
{
    public sealed partial class CompanionInventory : MonoBehaviour
    {
        /// <summary>
        /// Logger and config are only assigned in Initialize, so logging goes through
        /// null-conditional calls until then.
        /// </summary>
        private ManualLogSource _log;
        private CompanionConfig _config;

        private Transform _visualAnchor;
        /// <summary>
        /// Added to this same GameObject by Initialize; IsBagMenuOpen and TryConsumeEscape read its
        /// open and closed-by-escape state.
        /// </summary>
        private PeakCompanion.UI.CompanionBackpackWheel _nativeWheel;
        /// <summary>
        /// The slot state: _hasItem gates every other field here, and the id, data, prefab and
        /// cached info are set together when an item is stored.
        /// </summary>
        private bool _hasItem;
        private ushort _itemId;
        private ItemInstanceData _itemData;
        private Item _prefabRef;
        private ItemInfoDto _cachedInfo;
        private bool _isFeedingInProgress;
        /// <summary>
        /// Unscaled time before which a store attempt is refused with a "syncing the bag" message.
        /// </summary>
        private float _bagOpBusyUntil;

        private bool _isRescueHookActive;
        /// <summary>
        /// Glide flags: IsParasolEmergencyHover is true only when gliding and the auto-emergency
        /// flag are both set.
        /// </summary>
        private bool _parasolGliding;
        private bool _parasolAutoEmergency;
        private float _parasolGlideStartTime;
        private float _parasolSinceGroundedOnClose;
        private GameObject _liveParasolGo;
        private Item _liveParasolItem;
        private Parasol _liveParasolComp;
        private bool _liveParasolIsNetworked;
        private bool _autoParachuteDeployed;
        private float _autoGliderCooldownUntil;

        /// <summary>
        /// Temporary display object and its cleanup coroutine, torn down by
        /// CleanupActiveBingBongDisplay when the master switch turns off.
        /// </summary>
        private GameObject _activeBingBongTempGo;
        private Coroutine _activeBingBongCleanupRoutine;

        /// <summary>
        /// Hug-share state; ClearHugAbilityShare is called on master disable so none of it stays
        /// active.
        /// </summary>
        private bool _isHugSharingParasol;
        private bool _hugShieldAppliedByUs;
        private float _nextHugShieldRefreshAt;
        private ItemSlot _hugPocketSlot;
        private Item _hugPocketBoundPrefab;
        private ItemInstanceData _hugPocketBoundData;
        private Character _hugPocketBoundChar;
        /// <summary>
        /// Badge quad and durability bar objects, hidden on master disable and restored through
        /// RefreshAttachmentVisuals.
        /// </summary>
        private GameObject _badgeQuad;
        private Material _badgeMat;
        private GameObject _badgeBarRoot;
        private Transform _badgeBarFillTf;
        private Material _badgeBarBgMat;
        private Material _badgeBarFillMat;
        private bool _worldBadgeSuppressed;
        private CompanionLightRig _lightRig;
        /// <summary>
        /// _lightOn is the stored item's lit flag; the two _lastBroadcast fields hold the lit state
        /// and item id last passed on to the network.
        /// </summary>
        private bool _lightOn;
        private bool _lastBroadcastLightLit;
        private ushort _lastBroadcastLightItemId;
        /// <summary>
        /// Stored as the owner run id when an item is stashed in the airport, in place of a real
        /// run id.
        /// </summary>
        private const string AirportRunToken = "__AIRPORT__";
        /// <summary>
        /// Airport flags feed the fromAirport test in OnSceneLoaded, which decides whether the
        /// session snapshot is cleared.
        /// </summary>
        private bool _bagStoredInAirport;
        private bool _wasInAirport;
        private bool _pendingQuicksaveRestore;
        private float _nextPersistCheckTime;
        private bool _suppressBagChangedEvent;

        /// <summary>
        /// Static, so the hotbar fuel colors are sampled once for all instances rather than once
        /// per companion.
        /// </summary>
        private static bool _cachedNativeFuelColors;
        private const float FreshOutOfRangePingSec = 12.0f;
        private const float FreshAutoPingWindowSec = 10.0f;
        /// <summary>
        /// Static instance whose bag menu counts as the open one; AnyBagMenuOpen and
        /// TryConsumeEscape route through it.
        /// </summary>
        private static CompanionInventory _openMenuOwner;
        private float _nextAutoPluckCheckAt;
        private float _autoPluckSafeSince;
        private float _nextLanternSampleAt;
        private float _lanternDarkSince;
        private float _lanternBrightSince;
        private bool _autoLanternLitByUs;
        /// <summary>
        /// Set by SetMasterDisabled; while true ActiveLightItemId reports 0 even if a lantern is
        /// lit.
        /// </summary>
        private bool _masterDisabled;

        /// <summary>
        /// Static read-only views for other systems; the setters are private, so only this class
        /// writes them.
        /// </summary>
        internal static float ActiveSharedCarryWeightUnits { get; private set; }

        internal static bool IsLocalSharingOpenParasol { get; private set; }

        internal static bool IsLocalHuggingActive { get; private set; }

        internal static float ActiveHugGroundedRegenBonusRatio { get; private set; }

        /// <summary>
        /// Stamps the unscaled time of the latest grounded regen boost, which
        /// IsGroundedRegenBoostingNow compares against.
        /// </summary>
        internal static void MarkGroundedRegenBoostTick() {
            _lastGroundedRegenBoostAt = Time.unscaledTime;
        }

        /// <summary>
        /// True only while hugging, with a bonus ratio above 0.0001, and within 0.22 s of the last
        /// tick; a tick at 10.00 reads true at 10.20 and false at 10.25.
        /// </summary>
        public static bool IsGroundedRegenBoostingNow {
            get {
                return IsLocalHuggingActive
                    && ActiveHugGroundedRegenBonusRatio > 0.0001f
                    && (Time.unscaledTime - _lastGroundedRegenBoostAt) <= 0.22f;
            }
        }

        /// <summary>
        /// Resolved from the config on every read, so a config change takes effect without
        /// re-initializing.
        /// </summary>
        public HugAssistRules CurrentHugAssistRules {
            get { return CompanionBalancePolicy.ResolveHugAssist(_config); }
        }

        public static bool AnyBagMenuOpen {
            get { return _openMenuOwner != null && _openMenuOwner.IsBagMenuOpen; }
        }

        /// <summary>吞掉一次 Escape 类关闭：关贴贴背包菜单（关掉时返回 true）。</summary>
        public static bool TryConsumeEscape() {
            // Returns false when no menu owner exists so the caller can handle Escape itself; true
            // means the press was used to close the bag menu.
            if (_openMenuOwner == null) return false;
            // The wheel closed itself on this same press.
            if (_openMenuOwner._nativeWheel != null && _openMenuOwner._nativeWheel.ClosedByEscapeThisFrame) return true;
            // A registered owner whose wheel is already closed does not consume the press.
            if (!_openMenuOwner.IsBagMenuOpen) return false;
            _openMenuOwner.CloseBagMenu();
            return true;
        }

        public bool HasItem
        {
            get { return _hasItem; }
        }

        public bool IsBagMenuOpen {
            get { return _nativeWheel != null && _nativeWheel.IsOpen; }
        }

        public ItemInfoDto CurrentItemInfo
        {
            get
            {
                // Returns null whenever the bag is empty, even if a stale DTO is still cached.
                if (!_hasItem || _cachedInfo == null) return null;
                if (_prefabRef != null)
                {
                    // Refreshes durability inside the cached DTO on every read, so the same object
                    // is returned with updated values and the current lit state.
                    ItemInspector.PopulateDynamicDurability(_cachedInfo, _prefabRef, _itemData, _lightOn);
                }
                return _cachedInfo;
            }
        }

        /// <summary>
        /// Rebuilt from the config on each access rather than cached.
        /// </summary>
        public CompanionBalanceRules CurrentBalanceRules {
            get { return CompanionBalancePolicy.Resolve(_config); }
        }

        /// <summary>
        /// 当前是否已经收下一只滑翔器（Glider 物品）。
        /// </summary>
        public bool HasGliderReady {
            get {
                // Matches the inspector's category string exactly; any other category means no
                // glider.
                return _hasItem && _cachedInfo != null && _cachedInfo.Category == "glider";
            }
        }

        /// <summary>
        /// 当前是否有「可自动开伞」候选：
        /// 物品 + 策略允许的静态资格。attachment / safe-state 由调用点另行判定。
        /// </summary>
        public bool HasAutoGliderProtection {
            get {
                // Only the item and policy parts are checked here; attachment and safe-state
                // checks are left to the callers.
                return HasGliderReady && CurrentBalanceRules.AllowAutoGliderDeploy;
            }
        }

        public bool IsParasolGliding {
            get { return _parasolGliding; }
        }

        public bool IsParasolEmergencyHover {
            get { return _parasolGliding && _parasolAutoEmergency; }
        }

        public bool IsRescueHookActive {
            get { return _isRescueHookActive; }
        }

        public bool RequiresConfirmationForCurrent
        {
            get { return _hasItem && _cachedInfo != null && _cachedInfo.RequiresConfirmation; }
        }

        public bool IsLightCurrentlyLit
        {
            // All of: an item, cached info, the "light" category, the lit flag and usable fuel; a
            // lit lantern with no fuel reads as not lit.
            get { return _hasItem && _cachedInfo != null && _cachedInfo.Category == "light" && _lightOn && HasUsableLanternFuel(); }
        }

        public ushort ActiveLightItemId {
            // Zero means no active light; for example a lit lantern while master-disabled reports
            // 0 instead of its id.
            get { return _masterDisabled || !IsLightCurrentlyLit ? (ushort)0 : _itemId; }
        }

        /// <summary>
        /// Feedback carries a message and an expression and is raised through RaiseFeedback.
        /// </summary>
        public event Action<string, string> OnCompanionFeedback;
        public event Action<string, string, string> OnNarrativeEvent;
        /// <summary>
        /// Bag changes carry two strings plus the item info; the store path passes "store" and a
        /// description to NotifyBagChanged.
        /// </summary>
        public event Action<string, string, ItemInfoDto> OnBagChanged;

        /// <summary>
        /// Order matters: the scene name is captured before subscribing so the first OnSceneLoaded
        /// has a previous scene to compare, and the wheel exists before the visuals are refreshed.
        /// </summary>
        public void Initialize(Transform visualAnchor, CompanionConfig config, ManualLogSource log)
        {
            _visualAnchor = visualAnchor;
            _config = config;
            _log = log;

            // Empty string instead of null keeps IsAirportSceneName and later comparisons working
            // on an unnamed scene.
            _lastObservedSceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name ?? string.Empty;
            _wasInAirport = IsAirportSceneName(_lastObservedSceneName);
            // Removing before adding keeps a repeated Initialize from registering the handler
            // twice.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;

            // The wheel is given this instance so it can read and drive the bag.
            _nativeWheel = gameObject.AddComponent<PeakCompanion.UI.CompanionBackpackWheel>();
            _nativeWheel.Initialize(this, _log);
            BuildSideBadge();
            BuildCompanionLight();
            RefreshAttachmentVisuals();
        }

        /// <summary>
        /// Disabling tears down every active behaviour but keeps the stored item; enabling only
        /// redraws the visuals for it.
        /// </summary>
        public void SetMasterDisabled(bool disabled)
        {
            _masterDisabled = disabled;
            if (disabled)
            {
                CloseBagMenu();
                // 主开关关闭：不留残留行为（光灯、滑翔、信标、贴贴规则）。
                ClearHugAbilityShare(StateSampler.TryGetLocalCharacter());
                StopParasolGlide(null, false);
                CleanupActiveBingBongDisplay();
                if (_badgeQuad != null) _badgeQuad.SetActive(false);
                if (_badgeBarRoot != null) _badgeBarRoot.SetActive(false);
                // Forces the light rig off and passes unlit with item id 0 to the network sync, so
                // the light also ends for others.
                _lightRig?.SetState(false, _prefabRef);
                SyncNetworkLightStateIfChanged(false, 0);
            }
            else
            {
                // Nothing else is restored here; glide, hug share and light come back only through
                // their own paths.
                RefreshAttachmentVisuals();
            }
        }

        /// <summary>
        /// True when the bag is empty or the item went back by withdraw or, failing that, by drop;
        /// false only when both fail, leaving the item stored.
        /// </summary>
        public bool TryReturnItemBeforeDisable(Character local, out string note)
        {
            note = string.Empty;
            if (!_hasItem) return true;

            // Flat look direction is used only when its squared length exceeds 0.001; otherwise
            // world forward is the fallback.
            Vector3 look = local != null && local.data != null && local.data.lookDirection_Flat.sqrMagnitude > 0.001f
                ? local.data.lookDirection_Flat.normalized
                : Vector3.forward;
            // Hand-back point is 0.85 ahead of the head and 0.1 up; with no character it is 0.2
            // above the companion.
            Vector3 point = local != null
                ? local.Head + look * 0.85f + Vector3.up * 0.1f
                : transform.position + Vector3.up * 0.2f;

            if (TryWithdrawToPlayer(local, point, out string withdrawNote))
            {
                note = withdrawNote;
                return true;
            }
            // Drop fallback with the "player" target; the first out value is not needed here.
            if (TryDropStoredItem(local, "player", out _, out string dropNote))
            {
                note = dropNote;
                return true;
            }

            return false;
        }

        /// <summary>
        /// False when the bag is empty or the item needs confirmation; otherwise only the thirteen
        /// listed categories qualify, so glider, hug_share, consumable and the scoutmaster bugle
        /// never do.
        /// </summary>
        public bool IsEligibleForOfflineDoublePing()
        {
            if (!_hasItem || _cachedInfo == null) return false;
            if (_cachedInfo.RequiresConfirmation) return false;

            switch (_cachedInfo.Category)
            {
                case "rope":
                case "vine":
                case "piton":
                case "flare":
                case "bugle":
                case "light":
                case "magic_bean":
                case "constructable":
                case "rescue_hook":
                case "blowdart":
                case "hazard_throw":
                case "throwable":
                case "balloon":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Lets other parts of the class raise the feedback event without touching the delegate
        /// directly.
        /// </summary>
        internal void RaiseFeedback(string msg, string expression) {
            OnCompanionFeedback?.Invoke(msg, expression);
        }


        /// <summary>
        /// Returns false with a null icon and white tint when the bag is empty, or else defers to
        /// the static resolver with the stored prefab and data.
        /// </summary>
        internal bool GetStoredItemIconAndTint(out Texture2D icon, out Color tint)
        {
            if (!_hasItem || _prefabRef == null)
            {
                icon = null;
                tint = Color.white;
                return false;
            }
            return ResolveItemIconAndTint(_prefabRef, _itemData, out icon, out tint);
        }

        /// <summary>
        /// Returns false with ratio 0 when empty; otherwise the result and ratio come from the
        /// static durability helper.
        /// </summary>
        internal bool TryGetStoredDurabilityRatio(out float ratio)
        {
            if (!_hasItem || _prefabRef == null)
            {
                ratio = 0f;
                return false;
            }
            return TryGetItemDurabilityRatio(_prefabRef, _itemData, out ratio);
        }

        // ============================================================
        // 物品图标 / 耐久静态 helper
        // ============================================================

        internal static bool ResolveItemIconAndTint(
            Item item,
            ItemInstanceData data,
            out Texture2D icon,
            out Color tint)
        {
            // Defaults are set first so every early return leaves a null icon and white tint.
            icon = null;
            tint = Color.white;
            if (item == null || item.UIData == null)
            {
                return false;
            }

            // GetIcon failures are swallowed, and the raw icon field is tried when it yields
            // nothing.
            try { icon = item.UIData.GetIcon(); } catch { icon = null; }
            if (icon == null) icon = item.UIData.icon;
            if (icon == null)
            {
                return false;
            }

            // Cook status comes from the instance's int entry under key 1 when present, else from
            // the prefab's preCooked; any exception leaves it 0, meaning untinted.
            int cookStatus = 0;
            try
            {
                if (data != null && data.TryGetDataEntry<IntItemData>((DataEntryKey)1, out IntItemData cookData) && cookData != null)
                {
                    cookStatus = cookData.Value;
                }
                else if (item.cooking != null)
                {
                    cookStatus = item.cooking.preCooked;
                }
            }
            catch { }

            // Only cooked items get a tint; alpha is forced to 1 so the icon is never drawn
            // translucent.
            if (cookStatus > 0)
            {
                try
                {
                    tint = ItemCooking.GetCookColor(cookStatus);
                    tint.a = 1f;
                }
                catch
                {
                    // Fallback when the cook color lookup throws: a lighter tan for status 1 and a
                    // darker brown for any higher status.
                    tint = cookStatus == 1
                        ? new Color(0.84f, 0.56f, 0.34f)
                        : new Color(0.32f, 0.24f, 0.20f);
                }
            }

            // True means an icon was found; the tint may still be plain white.
            return true;
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins: hidden fuel, an explicit ratio
        /// entry, fuel lights, rope spools, then multi-use items; false is returned with ratio 1
        /// when nothing matches or anything throws.
        /// </summary>
        internal static bool TryGetItemDurabilityRatio(Item prefab, ItemInstanceData data, out float ratio)
        {
            ratio = 1f;
            if (prefab == null) return false;
            if (prefab.UIData != null && prefab.UIData.hideFuel)
            {
                return false;
            }

            try
            {
                // A float entry under key 11 is taken directly as the ratio, clamped to 0..1.
                if (data != null && data.TryGetDataEntry<FloatItemData>((DataEntryKey)11, out FloatItemData durData) && durData != null)
                {
                    ratio = Mathf.Clamp01(durData.Value);
                    return true;
                }

                // Fuel lights divide the float entry under key 10 by the starting fuel; 45 of 90
                // gives 0.5, and a missing entry counts as full.
                if (TryGetFuelLightConfig(prefab, out float startingFuel) && startingFuel > 0.01f)
                {
                    if (data != null && data.TryGetDataEntry<FloatItemData>((DataEntryKey)10, out FloatItemData fuelData) && fuelData != null)
                    {
                        ratio = Mathf.Clamp01(fuelData.Value / startingFuel);
                    }
                    else
                    {
                        ratio = 1f;
                    }
                    return true;
                }

                // Rope spools use the same key 10 entry divided by ropeStartFuel, also treating a
                // missing entry as full.
                RopeSpool rs = prefab.GetComponentInChildren<RopeSpool>(true);
                if (rs != null && rs.ropeStartFuel > 0.01f)
                {
                    if (data != null && data.TryGetDataEntry<FloatItemData>((DataEntryKey)10, out FloatItemData ropeData) && ropeData != null)
                    {
                        ratio = Mathf.Clamp01(ropeData.Value / rs.ropeStartFuel);
                    }
                    else
                    {
                        ratio = 1f;
                    }
                    return true;
                }

                // Single-use items get no ratio; with totalUses 3 and 1 remaining the ratio is
                // about 0.33, and an entry without data counts as full.
                if (prefab.totalUses > 1)
                {
                    if (data != null && data.TryGetDataEntry<OptionableIntItemData>((DataEntryKey)2, out OptionableIntItemData usesData) && usesData != null && usesData.HasData)
                    {
                        ratio = Mathf.Clamp01((float)usesData.Value / prefab.totalUses);
                    }
                    else
                    {
                        ratio = 1f;
                    }
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Samples the first hotbar slot that has both fuel bar parts; the cache flag is set after
        /// that slot even if its colors were rejected, so the defaults stay, while a missing GUI
        /// leaves it unset and it is retried on the next call.
        /// </summary>
        private static void EnsureNativeFuelColorsSampled()
        {
            if (_cachedNativeFuelColors) return;
            try
            {
                var gui = GUIManager.instance;
                if (gui == null || gui.items == null) return;
                for (int i = 0; i < gui.items.Length; i++)
                {
                    var slot = gui.items[i];
                    if (slot == null || slot.fuelBar == null || slot.fuelBarFill == null) continue;
                    Color c = slot.fuelBarFill.color;
                    // Fill color is kept only if fairly opaque (alpha above 0.2) and not near
                    // black (RGB sum above 0.25).
                    if (c.a > 0.2f && (c.r + c.g + c.b) > 0.25f)
                    {
                        _nativeFuelFillColor = new Color(c.r, c.g, c.b, 1f);
                    }
                    Image bgImg = slot.fuelBar.GetComponent<Image>();
                    // Background is taken from the bar's own Image, distinct from the fill, and
                    // only if alpha exceeds 0.15.
                    if (bgImg != null && bgImg != slot.fuelBarFill && bgImg.color.a > 0.15f)
                    {
                        _nativeFuelBgColor = bgImg.color;
                    }
                    _cachedNativeFuelColors = true;
                    return;
                }
            }
            catch { }
        }

        internal static Color GetVanillaDurabilityBgColor()
        {
            EnsureNativeFuelColorsSampled();
            return _nativeFuelBgColor;
        }

        /// <summary>
        /// Returns the sampled fill color; the ratio argument does not change the result.
        /// </summary>
        internal static Color GetVanillaDurabilityFillColor(float ratio)
        {
            EnsureNativeFuelColorsSampled();
            return _nativeFuelFillColor;
        }



        /// <summary>
        /// Static entry point to the private name resolver for code outside this class.
        /// </summary>
        internal static string GetSafeItemNameStatic(Item item, ItemInstanceData data = null)
        {
            return GetSafeItemName(item, data);
        }

        /// <summary>
        /// Empty bag shows a generic label; otherwise the label is chosen by category, and the
        /// glider, light and amulet labels flip with their current state.
        /// </summary>
        internal string GetQuickUseWheelLabel() {
            if (!_hasItem || _cachedInfo == null) {
                return PeakCompanion.UI.Loc.T("使用物品", "USE ITEM");
            }

            // 轮盘把手：直接使用当前持有的伴侣物品（跨类型兼容）
            string itemName = _cachedInfo.Name;
            switch (_cachedInfo.Category) {
                case "rope":
                    return PeakCompanion.UI.Loc.F("部署绳索：{0}", "DEPLOY ROPE: {0}", itemName);
                case "piton":
                    return PeakCompanion.UI.Loc.F("打入岩钉：{0}", "HAMMER PITON: {0}", itemName);
                case "vine":
                    return PeakCompanion.UI.Loc.F("架设藤蔓/链桥：{0}", "SHOOT BRIDGE: {0}", itemName);
                case "magic_bean":
                    return PeakCompanion.UI.Loc.F("种下魔豆：{0}", "PLANT BEAN: {0}", itemName);
                case "flare":
                    return PeakCompanion.UI.Loc.F("点燃信号弹：{0}", "LIGHT FLARE: {0}", itemName);
                case "constructable":
                    return PeakCompanion.UI.Loc.F("放置装置：{0}", "PLACE: {0}", itemName);
                case "rescue_hook":
                    return PeakCompanion.UI.Loc.F("发射救援抓钩：{0}", "FIRE RESCUE HOOK: {0}", itemName);
                case "bugle":
                    return PeakCompanion.UI.Loc.F("吹响号角：{0}", "TOOT BUGLE: {0}", itemName);
                case "scoutmaster_bugle":
                    return PeakCompanion.UI.Loc.F("⚠ 吹响侦察长号角：{0}", "⚠ CALL SCOUTMASTER: {0}", itemName);
                case "blowdart":
                    return PeakCompanion.UI.Loc.F("发射吹箭：{0}", "FIRE DART: {0}", itemName);
                case "glider":
                    return _parasolGliding
                        ? PeakCompanion.UI.Loc.F("收起阳伞：{0}", "CLOSE PARASOL: {0}", itemName)
                        : PeakCompanion.UI.Loc.F("撑开阳伞：{0}", "OPEN PARASOL: {0}", itemName);
                case "hug_share":
                    // Items carrying an AmuletBase get an enable or disable toggle label; other
                    // hug-share items get the press-C hint.
                    return _prefabRef != null && _prefabRef.GetComponentInChildren<Peak.AmuletBase>(true) != null
                        ? IsStoredAmuletPowerEnabled()
                            ? PeakCompanion.UI.Loc.F("关闭护符：{0}", "DISABLE AMULET: {0}", itemName)
                            : PeakCompanion.UI.Loc.F("开启护符：{0}", "ENABLE AMULET: {0}", itemName)
                        : PeakCompanion.UI.Loc.F("按 C 贴贴共享：{0}", "HUG (C) TO SHARE: {0}", itemName);
                case "balloon":
                    return PeakCompanion.UI.Loc.F("给玩家系上气球：{0}", "TIE BALLOON: {0}", itemName);
                case "hazard_throw":
                    return PeakCompanion.UI.Loc.F("向标记点远投：{0}", "THROW AT PING: {0}", itemName);
                case "throwable":
                    return PeakCompanion.UI.Loc.F("朝目标 / 标记点丢出：{0}", "THROW / PLACE: {0}", itemName);
                case "high_cost_confirm":
                    return PeakCompanion.UI.Loc.F("⚠ 高代价触发：{0}", "⚠ HIGH-COST: {0}", itemName);
                case "light":
                    return _lightOn
                        ? PeakCompanion.UI.Loc.F("熄灭照明：{0}", "LIGHT OFF: {0}", itemName)
                        : PeakCompanion.UI.Loc.F("点亮照明：{0}", "LIGHT ON: {0}", itemName);
                case "consumable":
                    return PeakCompanion.UI.Loc.F("喂食 / 治疗玩家：{0}", "FEED / HEAL: {0}", itemName);
                case "player_only":
                    return PeakCompanion.UI.Loc.F("交还玩家亲自使用：{0}", "DROP FOR PLAYER: {0}", itemName);
                // Unknown categories fall back to the same hand-back label as player_only.
                default:
                    return PeakCompanion.UI.Loc.F("交还玩家亲自使用：{0}", "DROP FOR PLAYER: {0}", itemName);
            }
        }

        /// <summary>
        /// Relay only for a non-master client in an online room whose master reports the item-relay
        /// capability.
        /// </summary>
        private static bool ShouldUseMasterItemRelay() {
            return PhotonSync.Instance != null
                   && PhotonSync.Instance.IsInOnlineRoom
                   && !PhotonNetwork.IsMasterClient
                   && PhotonSync.Instance.IsMasterClientModded(PhotonSync.CapItemRelay);
        }

        /// <summary>
        /// Case-insensitive substring match, so any name containing "airport" in any case counts;
        /// null or blank names do not.
        /// </summary>
        private static bool IsAirportSceneName(string sceneName) {
            return !string.IsNullOrWhiteSpace(sceneName)
                   && sceneName.IndexOf("Airport", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Menu scenes are any name containing Title or MainMenu, ignoring case.
        /// </summary>
        private static bool IsMenuSceneName(string sceneName) {
            if (string.IsNullOrWhiteSpace(sceneName)) return false;
            return sceneName.IndexOf("Title", StringComparison.OrdinalIgnoreCase) >= 0
                   || sceneName.IndexOf("MainMenu", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The character's own flag wins; the active scene name is checked only when it is false or
        /// there is no character.
        /// </summary>
        private static bool IsInAirportContext(Character local) {
            if (local != null && local.inAirport) {
                return true;
            }
            return IsAirportSceneName(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        }

        /// <summary>校验物品能否存入伴侣背包：拒绝 <see cref="Backpack"/>、护照及不可入包的物品。</summary>
        public static bool CanStorePrefab(Item prefab, out string rejectReason) {
            rejectReason = string.Empty;
            if (prefab == null) {
                rejectReason = PeakCompanion.UI.Loc.T("无效物品，无法存入背包。", "Invalid item — cannot be stashed.");
                return false;
            }
            if (prefab is Backpack) {
                rejectReason = PeakCompanion.UI.Loc.F("不能把大背包塞进{0}的 1 格小包里哦。", "Can't stuff a full backpack into {0}'s 1-slot bag.", PeakCompanion.UI.Loc.Name);
                return false;
            }
            if (prefab.GetComponentInChildren<Action_Passport>(true) != null) {
                rejectReason = PeakCompanion.UI.Loc.F("护照无法存入{0}的背包哦。", "Passport cannot be stashed in {0}'s bag.", PeakCompanion.UI.Loc.Name);
                return false;
            }
            if (prefab.UIData != null && (!prefab.UIData.canBackpack || !prefab.UIData.canDrop)) {
                string label = GetSafeItemName(prefab, null);
                rejectReason = PeakCompanion.UI.Loc.F("「{0}」无法存入{1}的背包哦。", "'{0}' cannot be stashed in {1}'s bag.", label, PeakCompanion.UI.Loc.Name);
                return false;
            }
            return true;
        }

        /// <summary>校验玩家手持物品能否收进伴侣背包；只用于前置提示，不改变背包状态。</summary>
        public static bool CanStoreHeldItem(
            Character local,
            Item held,
            out string rejectReason) {
            // Only checks and reports; an exception during the sticky check is swallowed and the
            // item is treated as not stuck.
            rejectReason = string.Empty;
            if (held == null) {
                rejectReason = PeakCompanion.UI.Loc.T("你当前空手，没有可存入的物品。", "Hands are empty — nothing to stash.");
                return false;
            }
            if (!CanStorePrefab(held, out rejectReason)) {
                return false;
            }
            try {
                var sticky = held.GetComponentInChildren<StickyItemComponent>(true);
                // Stuck if the item's sticky component is attached to a character or the player's
                // current sticky item is this same object.
                bool stuck = (sticky != null && sticky.stuckToCharacter != null)
                             || (local != null
                                 && local.data != null
                                 && local.data.currentStickyItem != null
                                 && local.data.currentStickyItem.gameObject == held.gameObject);
                if (stuck) {
                    rejectReason = PeakCompanion.UI.Loc.T("粘在手上的物品无法存入背包哦。", "Cannot stash an item stuck to your hand.");
                    return false;
                }
            } catch {
            }
            return true;
        }

        /// <summary>
        /// Only single-mode loads act; additive loads keep the bag and the recorded scene name.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode) {
            if (mode != LoadSceneMode.Single) return;
            string previousScene = _lastObservedSceneName;
            string sceneName = scene.name ?? string.Empty;
            _lastObservedSceneName = sceneName;

            bool toAirport = IsAirportSceneName(sceneName);
            bool toMenu = IsMenuSceneName(sceneName);
            // Leaving the airport is detected from the previous scene name, an item stored there,
            // or the flag set on the last load.
            bool fromAirport = IsAirportSceneName(previousScene)
                               || _bagStoredInAirport
                               || _wasInAirport;
            // The in-memory bag is emptied on every single-mode scene change, whether or not the
            // snapshot is cleared.
            if (_hasItem) {
                string name = _cachedInfo?.Name ?? _itemId.ToString();
                _log?.LogInfo($"[BagPersist] 场景切换（{previousScene} -> {sceneName}），已清空伴侣内存背包（原物品：{name}，airport={_bagStoredInAirport}）。");
                ClearSlot(false);
            }
            // Snapshot cleared when entering the airport or a menu, or leaving the airport; a
            // level-to-level load with an item stored outside the airport keeps it.
            if (toAirport | toMenu | fromAirport) {
                CompanionBagPersistence.ClearSessionSnapshot(_log);
            }

            // Run ids are reset so the next store or restore records fresh ones.
            _bagStoredInAirport = false;
            _bagOwnerRunId = string.Empty;
            _lastObservedRunId = string.Empty;
            _wasInAirport = toAirport;
        }

        /// <summary>
        /// The public path always broadcasts the emptied hotbar slot.
        /// </summary>
        public bool TryStoreFromPlayer(Character local, out string message) {
            return TryStoreFromPlayerInternal(local, true, out message);
        }


        /// <summary>
        /// Checks come before any change: busy gate, player readiness, held-item rules, free slot,
        /// slot read, database lookup and prefab rules; only then is the hotbar cleared and the bag
        /// filled.
        /// </summary>
        private bool TryStoreFromPlayerInternal(Character local, bool broadcastEmptySlot, out string message) {
            message = string.Empty;

            if (Time.unscaledTime < _bagOpBusyUntil) {
                message = PeakCompanion.UI.Loc.F("{0}正在同步背包，请稍候片刻。", "{0} is syncing the bag, please wait a moment.", PeakCompanion.UI.Loc.Name);
                return false;
            }

            // Every reference the later steps use is checked here, so the clearing block does not
            // hit a null character part.
            if (local == null || local.data == null || local.player == null || local.refs == null || local.refs.items == null) {
                message = PeakCompanion.UI.Loc.T("玩家角色未就绪，无法存入物品。", "Player not ready to stash item.");
                return false;
            }

            var held = local.data.currentItem;
            if (!CanStoreHeldItem(local, held, out message)) {
                return false;
            }

            // One slot only; a second item is refused until the first is taken or swapped.
            if (_hasItem) {
                message = PeakCompanion.UI.Loc.F("{0}背包已满（当前：{1}），请先取出或互换。", "{0}'s bag is full (holding {1}). Take or swap first.", PeakCompanion.UI.Loc.Name, _cachedInfo?.Name ?? PeakCompanion.UI.Loc.T("物品", "item"));
                return false;
            }
            if (!TryReadHeldSlot(local, out byte slotIndex, out ItemInstanceData dataCopy)) {
                message = PeakCompanion.UI.Loc.T("未能读取当前物品栏槽位，存入已取消。", "Could not read active hotbar slot; stash canceled.");
                return false;
            }

            if (!ItemDatabase.TryGetItem(held.itemID, out var prefab) || prefab == null) {
                message = PeakCompanion.UI.Loc.F("物品 #{0} 暂不支持存入。", "Item #{0} cannot be stashed.", held.itemID);
                return false;
            }

            // Checked again against the database prefab, which is the object stored as _prefabRef.
            if (!CanStorePrefab(prefab, out message)) {
                return false;
            }

            // Data comes from the slot read when available, else from the held item's data, else
            // none.
            ItemInstanceData data = dataCopy != null
                ? dataCopy.Copy()
                : held.data != null
                    ? held.data.Copy()
                    : null;
            // Inspected before the destroy RPC below, while the held object still exists.
            ItemInfoDto info = ItemInspector.InspectItem(held, data);
            // Clear the player's hotbar slot before making the companion visibly
            // hold the item.
            bool storedInAirport;
            // Hotbar clearing: cancel any use, empty the slot, destroy the held object on all
            // clients, update carried weight, then unequip; a failure here returns before any bag
            // field is written.
            try {
                try { held.CancelUsePrimary(); } catch { }
                try { held.CancelUseSecondary(); } catch { }
                local.player.EmptySlot(Optionable<byte>.Some(slotIndex), broadcastEmptySlot);
                if (local.photonView != null) {
                    local.photonView.RPC("DestroyHeldItemRpc", RpcTarget.All);
                }
                try {
                    if (local.refs.afflictions != null) {
                        UpdateWeightMethod?.Invoke(local.refs.afflictions, null);
                    }
                } catch { }
                local.refs.items.EquipSlot(Optionable<byte>.None);
            } catch (Exception ex) {
                message = PeakCompanion.UI.Loc.F("清空物品栏失败：{0}", "Failed to clear hotbar slot: {0}", ex.Message);
                _log?.LogWarning("[Bag] " + message);
                return false;
            }

            // Bag fields are written only after the hotbar was cleared without throwing.
            storedInAirport = IsInAirportContext(local);
            _hasItem = true;
            _itemId = held.itemID;
            _itemData = data;
            _prefabRef = prefab;
            _cachedInfo = info;
            _bagStoredInAirport = storedInAirport;
            // Airport stashes get the token instead of a run id, and the session snapshot is not
            // updated for them.
            _bagOwnerRunId = storedInAirport ? AirportRunToken : CompanionBagPersistence.ResolveCurrentRunId();
            // Lit state is carried over from the item's data, and the auto-lantern flag is reset
            // since the companion did not light it.
            _lightOn = ReadLanternLitFlag(data, prefab);
            _autoLanternLitByUs = false;
            RefreshAttachmentVisuals();
            if (!storedInAirport) {
                SyncSessionPersistence();
            }

            message = PeakCompanion.UI.Loc.F("已收下「{0}」：{1}", "Stashed '{0}' - {1}", info.Name, DescribeCapabilityHint(info));
            _log?.LogInfo($"[Bag] {message} (lightOn={_lightOn}, runId={_bagOwnerRunId}, airport={storedInAirport})");

            NotifyBagChanged("store", "玩家刚刚将「" + info.Name + "」放入你的背包（" + DescribeCapabilityHint(info) + "）。");
            return true;
        }

        /// <summary>
        /// Lanterns are checked before candles; a starting fuel of 0.1 or less falls back to 90.
        /// </summary>
        private static bool TryGetFuelLightConfig(Item prefab, out float startingFuel) {
            startingFuel = 0f;
            if (prefab == null) return false;

            var lantern = prefab.GetComponentInChildren<Lantern>(true);
            if (lantern != null) {
                startingFuel = lantern.startingFuel > 0.1f ? lantern.startingFuel : 90f;
                return true;
            }

            var candle = prefab.GetComponentInChildren<Candle>(true);
            if (candle != null) {
                startingFuel = candle.startingFuel > 0.1f ? candle.startingFuel : 90f;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only fuel lights can be lit; the flag is the bool entry under key 3, and a missing entry
        /// or any exception reads as unlit.
        /// </summary>
        private static bool ReadLanternLitFlag(ItemInstanceData data, Item prefab) {
            if (!TryGetFuelLightConfig(prefab, out _)) return false;
            try {
                if (data != null && data.TryGetDataEntry<BoolItemData>((DataEntryKey)3, out BoolItemData bd) && bd != null) {
                    return bd.Value;
                }
            } catch {}
            return false;
        }

        /// <summary>
        /// Does nothing for null data or non-fuel items; creates the key 3 entry when missing so
        /// the lit state can always be written.
        /// </summary>
        private static void WriteLanternLitFlag(ItemInstanceData data, Item prefab, bool lit) {
            if (data == null || !TryGetFuelLightConfig(prefab, out _)) return;
            try {
                if (!data.TryGetDataEntry<BoolItemData>((DataEntryKey)3, out BoolItemData bd) || bd == null) {
                    bd = data.RegisterNewEntry<BoolItemData>((DataEntryKey)3);
                }
                if (bd != null) bd.Value = lit;
            } catch {}
        }
    }
}

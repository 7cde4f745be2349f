/*
 * Keeps the companion's single-item bag tied to the current run. It writes the bag into quicksave
 * and session snapshots, restores it when a save is loaded or a run starts, and empties it when
 * the player is in the airport or a different run begins. On the host, quicksave save, load and
 * delete also broadcast the same operation through PhotonSync so other room members follow along.
 * TickRunPersistence handles airport state on every call, then at most every 0.5 s (or at once
 * while a quicksave restore is pending) compares the resolved run id with the last one seen and
 * calls TryRestoreFromPersistence. Withdraw and swap hand the bag item to the player through a
 * host relay, a direct inventory add, or a world drop, and _bagOpBusyUntil blocks new bag
 * operations while a relay reply is outstanding.
 */
using System;
using Photon.Pun;
using PeakCompanion.Network;
using PeakCompanion.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace PeakCompanion.Core;

/// <summary>
/// 伴侣背包的局内持久化与取出/互换：
///   a) 存档（quicksave）即刻把当前背包写入存档快照，再次读取时恢复。
///   b) 房主把存档/读档/删除存档的指令广播给房间成员。
///   c) 监听新一局开始 —— 局号与机场标记双重判定，出现即清空。
///   d) 玩家回到机场时已经清空，不应在机场残留「上一局」的伴侣背包。
/// </summary>
public sealed partial class CompanionInventory : MonoBehaviour
{
    /// <summary>
    /// Skipped entirely in the airport context or while the item is flagged as stored in the
    /// airport, so an airport item never enters a run's quicksave. Run id choice: a non-blank
    /// override wins after trimming. Otherwise the item's owning run is used, unless that is blank
    /// or equals AirportRunToken. Otherwise the currently resolved run is used. Example: override
    /// null and _bagOwnerRunId equal to AirportRunToken, so ResolveCurrentRunId decides.
    /// </summary>
    public void OnQuicksaveSaved(string runIdOverride = null, bool broadcastToRoom = true)
    {
        if (IsInAirportContext(StateSampler.TryGetLocalCharacter()) || _bagStoredInAirport)
        {
            return;
        }

        bool preferOwnerRunId = !string.IsNullOrWhiteSpace(_bagOwnerRunId)
            && !string.Equals(_bagOwnerRunId, AirportRunToken, StringComparison.OrdinalIgnoreCase);
        string runId = !string.IsNullOrWhiteSpace(runIdOverride)
            ? runIdOverride.Trim()
            : (preferOwnerRunId ? _bagOwnerRunId : CompanionBagPersistence.ResolveCurrentRunId());

        // 在序列化前把点灯状态烙印到 slot0，确保存档快照里灯笼状态一致。
        if (_hasItem)
        {
            WriteLanternLitFlag(_itemData, _prefabRef, _lightOn);
        }

        CompanionBagPersistence.SaveQuicksaveSnapshot(runId, _hasItem, _itemId, _itemData, _lightOn, _log);

        // 广播给房间成员，保证非房主视角的伴侣背包一致。
        if (broadcastToRoom && Photon.Pun.PhotonNetwork.IsMasterClient)
        {
            // Only the master client broadcasts, and passing broadcastToRoom false skips it even
            // on the host.
            Network.PhotonSync.Instance?.BroadcastQuicksaveBagSync(PhotonSync.QuicksaveOpSave, runId);
        }
    }

    public void OnQuicksaveLoaded(string savedRunId, bool broadcastToRoom = true)
    {
        // Null becomes an empty string. The pending flag stays set after the immediate attempt
        // below, so TickRunPersistence restores again once the resolved run id matches, or on its
        // next check if the id is empty.
        _pendingQuicksaveRestore = true;
        _pendingQuicksaveRunId = (savedRunId ?? string.Empty).Trim();

        // 直接尝试本地即时恢复。
        if (!string.IsNullOrWhiteSpace(_pendingQuicksaveRunId))
        {
            // With an empty saved id there is no immediate attempt; only the tick path restores,
            // using whatever run is current then.
            TryRestoreFromPersistence(_pendingQuicksaveRunId, preferQuicksave: true);
        }

        // 把读档指令广播到房间。
        if (broadcastToRoom && Photon.Pun.PhotonNetwork.IsMasterClient)
        {
            Network.PhotonSync.Instance?.BroadcastQuicksaveBagSync(
                PhotonSync.QuicksaveOpLoad,
                _pendingQuicksaveRunId);
        }
    }

    public void OnQuicksaveDestroyed(bool broadcastToRoom = true)
    {
        // Clears the quicksave snapshot without any airport check; the destroy broadcast carries
        // an empty run id.
        CompanionBagPersistence.ClearQuicksaveSnapshot(_log);
        // 快速存档被删除时，把删除指令广播给房间成员。
        if (broadcastToRoom && Photon.Pun.PhotonNetwork.IsMasterClient)
        {
            Network.PhotonSync.Instance?.BroadcastQuicksaveBagSync(
                PhotonSync.QuicksaveOpDestroy,
                string.Empty);
        }
    }

    /// <summary>
    /// Writes the session snapshot for the resolved run. Nothing is written for airport or menu
    /// scenes, an airport-flagged item, an owner equal to AirportRunToken, a local character in the
    /// airport, or a blank run id.
    /// </summary>
    private void SyncSessionPersistence()
    {
        Character local = StateSampler.TryGetLocalCharacter();
        string scene = SceneManager.GetActiveScene().name;
        if (_bagStoredInAirport
            || string.Equals(_bagOwnerRunId, AirportRunToken, StringComparison.OrdinalIgnoreCase)
            || IsAirportSceneName(scene)
            || IsMenuSceneName(scene)
            || (local != null && local.inAirport))
        {
            return;
        }

        string runId = CompanionBagPersistence.ResolveCurrentRunId();
        if (string.IsNullOrWhiteSpace(runId))
        {
            return;
        }

        if (_hasItem)
        {
            // Claiming the item for this run means TickRunPersistence's run-change check will not
            // treat it as left over from an earlier run.
            _bagOwnerRunId = runId;
            WriteLanternLitFlag(_itemData, _prefabRef, _lightOn);
        }

        CompanionBagPersistence.SaveSessionSnapshot(runId, _hasItem, _itemId, _itemData, _lightOn, _log);
    }

    /// <summary>
    /// 每 0.5s 检查当前游戏是否处于新一局开始状态。
    /// 判定优先级
    ///   ① 玩家在机场 → 伴侣背包应清空；
    ///   ② 有待恢复的读档且局号匹配 → 优先从 quicksave 快照恢复；
    ///   ③ runId 变化 → 清空上一局物品，清理过期快照，背包为空时尝试从快照恢复。
    /// </summary>
    private void TickRunPersistence(Character local)
    {
        // Without a local character nothing runs, including a pending quicksave restore.
        if (local == null)
        {
            return;
        }

        // In the airport an unflagged item is cleared along with the session snapshot, while an
        // item flagged as stored in the airport is kept. Resetting _lastObservedRunId makes the
        // first run id seen after leaving count as a change, and _wasInAirport feeds the departure
        // check below.
        if (IsInAirportContext(local))
        {
            if (_hasItem && !_bagStoredInAirport)
            {
                // 玩家回到机场但伴侣背包仍然有物品 → 说明上一局结算后没触发过清空事件(兜底)。
                ClearSlot(false);
                CompanionBagPersistence.ClearSessionSnapshot(_log);
                _log?.LogInfo("[BagPersist] 玩家已返回机场，已自动清理上一局伴侣背包。");
            }
            _wasInAirport = true;
            _lastObservedRunId = string.Empty;
            return;
        }

        // 真实游戏流程触发：玩家「回到机场」→「再次出发」。
        if (_hasItem)
        {
            // On the first tick outside the airport _wasInAirport is still true, so any held item
            // is dropped then. On later ticks an item is dropped only if it carries the airport
            // flag, the airport token, or no owning run.
            bool justRestoredFromAirport = _bagStoredInAirport
                || _wasInAirport
                || string.Equals(_bagOwnerRunId, AirportRunToken, StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(_bagOwnerRunId);
            if (justRestoredFromAirport)
            {
                string itemName = _cachedInfo?.Name ?? _itemId.ToString();
                _log?.LogInfo($"[BagPersist] 检测到机场或无局号残留物品「{itemName}」进入正式局，已立即清空伴侣背包。");
                ClearSlot(false);
                _bagStoredInAirport = false;
                _bagOwnerRunId = string.Empty;
            }
        }
        _wasInAirport = false;

        // Throttle on unscaled time, so a paused timescale does not stop it; a pending quicksave
        // restore bypasses the wait.
        if (Time.unscaledTime < _nextPersistCheckTime && !_pendingQuicksaveRestore)
        {
            return;
        }

        _nextPersistCheckTime = Time.unscaledTime + 0.5f;

        string currentRunId = CompanionBagPersistence.ResolveCurrentRunId();
        // With no resolvable run id nothing changes and any pending restore stays pending.
        if (string.IsNullOrWhiteSpace(currentRunId))
        {
            return;
        }

        // The pending restore is consumed when its id is empty or matches the current run,
        // ignoring case. Recording _lastObservedRunId first means the next check sees no run
        // change and leaves the restored item alone.
        if (_pendingQuicksaveRestore
            && (string.IsNullOrWhiteSpace(_pendingQuicksaveRunId)
                || string.Equals(_pendingQuicksaveRunId, currentRunId, StringComparison.OrdinalIgnoreCase)))
        {
            _pendingQuicksaveRestore = false;
            _pendingQuicksaveRunId = string.Empty;
            _lastObservedRunId = currentRunId;
            TryRestoreFromPersistence(currentRunId, preferQuicksave: true);
            return;
        }

        // Example: last seen empty after the airport, current "r1". An item owned by "r1" is kept
        // and any other item is cleared. Stale snapshots for other runs are then removed, and an
        // empty bag is refilled from the session snapshot, since preferQuicksave is false.
        if (!string.Equals(currentRunId, _lastObservedRunId, StringComparison.OrdinalIgnoreCase))
        {
            _lastObservedRunId = currentRunId;
            if (_hasItem && !string.Equals(_bagOwnerRunId, currentRunId, StringComparison.OrdinalIgnoreCase))
            {
                // 新一局且伴侣背包仍持有上一局物品 —— 清掉。
                ClearSlot(false);
            }

            CompanionBagPersistence.ClearStaleSnapshotsForNewRun(currentRunId, _log);

            if (!_hasItem)
            {
                TryRestoreFromPersistence(currentRunId, preferQuicksave: false);
            }
        }
    }

    /// <summary>
    /// Leaves the bag untouched when the run id is blank, loading fails, or no snapshot exists for
    /// the run.
    /// </summary>
    private void TryRestoreFromPersistence(string runId, bool preferQuicksave)
    {
        if (string.IsNullOrWhiteSpace(runId))
        {
            return;
        }

        if (!CompanionBagPersistence.TryLoadForRun(runId, preferQuicksave, out bool hasSnapshot, out bool hasItem,
                out ushort itemId, out ItemInstanceData savedData, out bool lightOn, out string source, _log))
        {
            return;
        }
        if (!hasSnapshot)
        {
            return;
        }

        // A snapshot that records an empty bag clears the bag and marks it as owned by runId. When
        // it came from "Quicksave", the session snapshot is also overwritten as empty so it agrees
        // with the loaded save.
        if (!hasItem)
        {
            // 快照里显式是空 —— 清空当前伴侣背包即可。
            if (_hasItem)
            {
                ClearSlot(false);
            }
            _bagStoredInAirport = false;
            _bagOwnerRunId = runId;
            // 同步把空态重写到 session 快照。
            if (string.Equals(source, "Quicksave", StringComparison.Ordinal))
            {
                CompanionBagPersistence.SaveSessionSnapshot(runId, false, 0, null, false, _log);
            }
            return;
        }

        // An id the ItemDatabase no longer knows is skipped with a warning, and the bag keeps
        // whatever it held.
        if (!ItemDatabase.TryGetItem(itemId, out Item prefab) || prefab == null)
        {
            _log?.LogWarning($"[BagPersist] ItemDatabase 中未找到持久化物品 #{itemId}，跳过恢复。");
            return;
        }

        // An item that fails the current storage rules is dropped, and the session snapshot is
        // overwritten as empty so it no longer offers that item.
        if (!CanStorePrefab(prefab, out string rejectReason))
        {
            _log?.LogWarning($"[BagPersist] 持久化物品 #{itemId}（{GetSafeItemName(prefab, null)}）不符合入包规则（{rejectReason}），已丢弃恢复。");
            CompanionBagPersistence.SaveSessionSnapshot(runId, false, 0, null, false, _log);
            return;
        }

        _hasItem = true;
        _itemId = itemId;
        // Missing saved data gets a fresh instance with a new Guid. The light stays on only if the
        // snapshot said so and HasUsableLanternFuel agrees, and that result is stamped into the
        // data before inspection.
        _itemData = savedData ?? new ItemInstanceData(Guid.NewGuid());
        _prefabRef = prefab;
        _bagStoredInAirport = false;
        _bagOwnerRunId = runId;
        _lightOn = lightOn && HasUsableLanternFuel();
        WriteLanternLitFlag(_itemData, _prefabRef, _lightOn);
        _cachedInfo = ItemInspector.InspectItem(prefab, _itemData);
        RefreshAttachmentVisuals();

        // A restore from the quicksave is copied into the session snapshot so later run checks
        // find the same item.
        if (string.Equals(source, "Quicksave", StringComparison.Ordinal))
        {
            // 读档恢复 → 再落一次 session 快照。
            CompanionBagPersistence.SaveSessionSnapshot(runId, true, _itemId, _itemData, _lightOn, _log);
        }

        _log?.LogInfo($"[BagPersist] 已从 {source} 恢复伴侣背包物品「{_cachedInfo?.Name ?? itemId.ToString()}」(runId={runId}, lightOn={_lightOn})。");

        NotifyBagChanged(
            "restore",
            $"已恢复你背包里的物品「{_cachedInfo?.Name ?? itemId.ToString()}」。");
    }

    /// <summary>
    /// Returns true once the item has left the bag, and message always carries localized text. The
    /// guards run in order: item action in progress, relay reply pending, empty bag, player not
    /// ready.
    /// </summary>
    public bool TryWithdrawToPlayer(Character local, Vector3 dropFallbackPos, out string message)
    {
        message = string.Empty;
        if (_isFeedingInProgress || _isRescueHookActive)
        {
            message = Loc.F("{0}正在使用当前物品，请稍候片刻。", "{0} is currently busy with an item action, please wait.", Loc.Name);
            return false;
        }

        if (Time.unscaledTime < _bagOpBusyUntil)
        {
            message = Loc.F("{0}正在同步背包，请稍候片刻。", "{0} is syncing the bag, please wait a moment.", Loc.Name);
            return false;
        }

        if (!_hasItem)
        {
            message = Loc.F("{0}的背包目前是空的。", "{0}'s bag is empty.", Loc.Name);
            return false;
        }

        if (local == null || local.player == null)
        {
            message = Loc.T("玩家未就绪，无法取出物品。", "Player not ready to take item.");
            return false;
        }

        string itemName = _cachedInfo?.Name ?? Loc.T("物品", "item");
        ushort itemId = _itemId;
        Item savedPrefab = _prefabRef;
        // The lantern state is stamped before copying, so the relay, the direct add and the
        // fallback drop all receive the same copy with that state.
        WriteLanternLitFlag(_itemData, _prefabRef, _lightOn);
        ItemInstanceData dataToGive = _itemData?.Copy();

        // 非房主时优先请房主代理发放，失败则回退地面生成。
        if (ShouldUseMasterItemRelay())
        {
            // The 0.55 s busy window stays in place until the callback resets it. If the request
            // is accepted, the bag is cleared right away without waiting for the reply, and a
            // failed reply later drops the copy at dropFallbackPos. If the request cannot be sent,
            // the window is reset and the local paths below run.
            _bagOpBusyUntil = Time.unscaledTime + 0.55f;
            bool requested = PhotonSync.Instance.RequestMasterBagGiveOrSwap(
                itemId,
                dataToGive,
                dropFallbackPos,
                false,
                0,
                (ok, addedToSlot) =>
                {
                    _bagOpBusyUntil = 0f;
                    if (!ok)
                    {
                        _log?.LogWarning($"[Bag] 房主代理取出「{itemName}」超时或失败，回退地面生成并移交房主所有权。");
                        TrySpawnWorldItemLocalDirect(savedPrefab, dataToGive, dropFallbackPos, out _, out _, true, 0.08f);
                    }
                });
            if (requested)
            {
                ClearSlotSilent(true);
                message = Loc.F("已把「{0}」还给你。", "Returned '{0}' to you.", itemName);
                _log?.LogInfo($"[Bag] {message} (MasterRelay)");
                NotifyBagChanged("take", $"玩家已从你的背包取回「{itemName}」，你的背包现已清空。");
                return true;
            }
            _bagOpBusyUntil = 0f;
        }

        bool addedToInventory = false;
        // A direct inventory add is tried only as master, outside a room, or offline. An exception
        // from AddItem is logged and treated as not added, which leads to the world drop.
        bool canAddDirectly = PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode;
        if (canAddDirectly)
        {
            try
            {
                addedToInventory = local.player.AddItem(itemId, dataToGive, out ItemSlot slot);
                if (addedToInventory && slot != null && local.refs != null && local.refs.items != null)
                {
                    local.refs.items.EquipSlot(Optionable<byte>.Some(slot.itemSlotID));
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning($"[Bag] Player.AddItem 失败，尝试在地面生成: {ex.Message}");
            }
        }

        if (!addedToInventory)
        {
            if (!TrySpawnWorldItemLocalDirect(savedPrefab, dataToGive, dropFallbackPos, out _, out string spawnError, true, 0.08f))
            {
                message = Loc.F("背包已满且地面投放失败：{0}", "Inventory full and drop failed: {0}", spawnError);
                return false;
            }

            ClearSlotSilent(true);
            // canAddDirectly decides the wording: true means the inventory was full, false means a
            // non-host drop with ownership handed over.
            message = canAddDirectly
                ? Loc.F("背包已满，已把「{0}」放在你面前。", "Inventory full — dropped '{0}' in front of you.", itemName)
                : Loc.F("已把「{0}」放在你面前（野房模式已自动移交房主权限防刷物）。", "Dropped '{0}' in front of you (ownership handed to host).", itemName);
            NotifyBagChanged("take", $"玩家从你的背包取出了「{itemName}」（已放在玩家面前），你的背包现已清空。");
            return true;
        }

        ClearSlotSilent(true);
        message = Loc.F("已把「{0}」还给你。", "Returned '{0}' to you.", itemName);
        _log?.LogInfo($"[Bag] {message}");
        NotifyBagChanged("take", $"玩家已从你的背包取回「{itemName}」，你的背包现已清空。");
        return true;
    }

    /// <summary>
    /// With an empty bag this becomes a store, and with nothing in hand it becomes a withdraw. Only
    /// an item in the bag plus an item in hand leads to a real exchange.
    /// </summary>
    public bool TrySwapWithPlayer(Character local, Vector3 dropFallbackPos, out string message)
    {
        if (_isFeedingInProgress || _isRescueHookActive)
        {
            message = Loc.F("{0}正在使用当前物品，请稍候片刻。", "{0} is currently busy with an item action, please wait.", Loc.Name);
            return false;
        }

        if (Time.unscaledTime < _bagOpBusyUntil)
        {
            message = Loc.F("{0}正在同步背包，请稍候片刻。", "{0} is syncing the bag, please wait a moment.", Loc.Name);
            return false;
        }

        // 背包为空 → 直接存入；玩家手上没东西 → 直接取出。
        if (!_hasItem)
        {
            return TryStoreFromPlayer(local, out message);
        }

        if (local == null || local.data == null || local.data.currentItem == null)
        {
            return TryWithdrawToPlayer(local, dropFallbackPos, out message);
        }

        if (!CanStoreHeldItem(local, local.data.currentItem, out message))
        {
            return false;
        }

        // The old item's state is captured before the bag is cleared, so RestoreOldItem can put it
        // back if any later step fails. oldData is a copy made after the lantern flag is stamped.
        WriteLanternLitFlag(_itemData, _prefabRef, _lightOn);
        ushort oldItemId = _itemId;
        ItemInstanceData oldData = _itemData?.Copy();
        Item oldPrefab = _prefabRef;
        bool oldLightOn = _lightOn;
        bool oldStoredInAirport = _bagStoredInAirport;
        string oldOwnerRunId = _bagOwnerRunId;
        string oldName = _cachedInfo?.Name ?? Loc.T("原物品", "previous item");

        void RestoreOldItem()
        {
            _hasItem = true;
            _itemId = oldItemId;
            _itemData = oldData;
            _prefabRef = oldPrefab;
            _lightOn = oldLightOn;
            _bagStoredInAirport = oldStoredInAirport;
            _bagOwnerRunId = oldOwnerRunId;
            _cachedInfo = ItemInspector.InspectItem(oldPrefab, oldData);
            RefreshAttachmentVisuals();
        }

        byte heldSlotIdx = 0;
        // The relay is used only if the held slot index can be read; heldSlotIdx then names the
        // slot the host fills and the slot emptied on failure.
        bool useRelay = ShouldUseMasterItemRelay() && TryReadHeldSlot(local, out heldSlotIdx, out _);

        bool previousSuppress = _suppressBagChangedEvent;
        // Bag-changed events are suppressed while clearing and storing so that only the single
        // "swap" notice goes out. The finally block restores the previous setting even if storing
        // throws.
        _suppressBagChangedEvent = true;
        bool stored;
        string storeMessage;
        try
        {
            ClearSlot(false);
            stored = TryStoreFromPlayerInternal(local, !useRelay, out storeMessage);
        }
        finally
        {
            _suppressBagChangedEvent = previousSuppress;
        }

        if (!stored)
        {
            // 收下新物品失败 → 把原物品放回伴侣背包。
            RestoreOldItem();
            message = storeMessage;
            return false;
        }

        if (useRelay)
        {
            // The busy window is 0.65 s here. A failed relay reply empties the held slot locally
            // and drops the old item into the world. If the request cannot be sent, the held slot
            // is emptied here before the local fallback runs.
            _bagOpBusyUntil = Time.unscaledTime + 0.65f;
            bool requested = PhotonSync.Instance.RequestMasterBagGiveOrSwap(
                oldItemId,
                oldData,
                dropFallbackPos,
                true,
                heldSlotIdx,
                (ok, addedToSlot) =>
                {
                    _bagOpBusyUntil = 0f;
                    if (!ok)
                    {
                        try
                        {
                            local?.player?.EmptySlot(Optionable<byte>.Some(heldSlotIdx), true);
                        }
                        catch
                        {
                        }
                        _log?.LogWarning($"[Bag] 房主代理互换归还「{oldName}」超时或失败，补清旧槽并回退地面生成。");
                        TrySpawnWorldItemLocalDirect(oldPrefab, oldData, dropFallbackPos, out _, out _, true, 0.08f);
                    }
                });
            if (requested)
            {
                message = Loc.F("已互换：收下「{0}」，归还「{1}」。", "Swapped: stashed '{0}', returned '{1}'.", _cachedInfo?.Name, oldName);
                NotifyBagChanged("swap", "玩家刚刚互换了你背包里的物品：现存放「" + _cachedInfo?.Name + "」（" + DescribeCapabilityHint(_cachedInfo) + "），原「" + oldName + "」已归还玩家。");
                return true;
            }

            _bagOpBusyUntil = 0f;
            try
            {
                local?.player?.EmptySlot(Optionable<byte>.Some(heldSlotIdx), true);
            }
            catch
            {
            }
        }

        bool returnedToInventory = false;
        bool canAddDirectly = PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode;
        if (canAddDirectly)
        {
            try
            {
                returnedToInventory = local.player.AddItem(oldItemId, oldData, out ItemSlot slot);
                if (returnedToInventory && slot != null && local.refs != null && local.refs.items != null)
                {
                    local.refs.items.EquipSlot(Optionable<byte>.Some(slot.itemSlotID));
                }
            }
            catch
            {
            }
        }

        // When the old item can be neither added nor dropped, the new item is handed back instead,
        // by direct add when allowed or else by a world drop. Only if that works is the old item
        // restored into the bag, and false is returned either way.
        if (!returnedToInventory
            && !TrySpawnWorldItemLocalDirect(oldPrefab, oldData, dropFallbackPos, out _, out string spawnError, true, 0.08f))
        {
            // The old item could not be placed anywhere: hand the newly stored item back when
            // possible and keep the old item in the bag.
            bool newReturned = false;
            ItemInstanceData newData = _itemData?.Copy();
            try
            {
                newReturned = canAddDirectly && local.player.AddItem(_itemId, newData, out _);
            }
            catch
            {
            }
            if (newReturned || TrySpawnWorldItemLocalDirect(_prefabRef, newData, dropFallbackPos, out _, out _, true, 0.08f))
            {
                RestoreOldItem();
            }
            message = Loc.F("背包已满且地面投放失败：{0}", "Inventory full and drop failed: {0}", spawnError);
            return false;
        }

        // _cachedInfo now describes the newly stored item, so its name and capability hint fill
        // the message and the notice.
        message = Loc.F("已互换：收下「{0}」，归还「{1}」。", "Swapped: stashed '{0}', returned '{1}'.", _cachedInfo?.Name, oldName);
        NotifyBagChanged("swap", "玩家刚刚互换了你背包里的物品：现存放「" + _cachedInfo?.Name + "」（" + DescribeCapabilityHint(_cachedInfo) + "），原「" + oldName + "」已归还玩家。");
        return true;
    }
}

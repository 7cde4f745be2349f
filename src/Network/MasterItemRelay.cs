/*
 * Runs item actions for other players on the room host: spawning and throwing world items,
 * deploying ropes, vines and other placed objects, giving items back into a player's inventory,
 * moving "prank" items and teleporting players. Every public handler returns at once unless this
 * client is the Photon master client, so a request only takes effect where the host processes it.
 * After acting, some handlers answer the requester through the PhotonSync instance. Two
 * dictionaries hold the shared state: item claims from prank grabs, keyed by item view ID, and
 * recently seen bag requests, keyed by sender and request ID. TickMaintenance,
 * ReleasePrankGrabsByActor and ClearAll keep those dictionaries from holding stale entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;
using Zorro.Core.Serizalization;
using PeakCompanion.Core;
using PeakCompanion.UI;

namespace PeakCompanion.Network
{
    /// <summary>
    /// 队友代理取物/投放统一到房主权威：请求端只向房主发请求，由 Master 执行生成、部署与物理同步。
    /// </summary>
    internal sealed class MasterItemRelay
    {
        /// <summary>
        /// Mode values select a branch in the switch in HandleMasterSpawnItem. Any value not listed
        /// here matches no case, so the request is silently ignored.
        /// </summary>
        public const byte SpawnModeWorldItem = 0;
        public const byte SpawnModeMagicBean = 1;
        public const byte SpawnModeFlare = 2;
        public const byte SpawnModeHazardThrow = 3;
        public const byte SpawnModePiton = 4;
        public const byte SpawnModeRopeShooter = 5;
        public const byte SpawnModeRopeSpool = 6;
        public const byte SpawnModeVineBridge = 7;
        /// <summary>
        /// Mode 8 spawns a prefab by name as a room object and only bumps the placed-items counter.
        /// It sets no item data and no physics.
        /// </summary>
        public const byte SpawnModeConstructableWithPV = 8;
        /// <summary>
        /// 房主权威拔除并重建房间黏附物。
        /// intParam1&gt;0 时先对该 viewID 的物品执行拔除；非房主持有时广播拔除并下发物理后不再重建。
        /// prefabName/dataBytes: 重建用物品名与数据. pos/rot: 重建位置与朝向. vec1: 线速度. vec2: 角速度.
        /// </summary>
        public const byte SpawnModeUnstickRebuildCactus = 9;

        // 恶作剧拿起动作的房主物理总线阶段。
        public const byte PrankPhaseGrab = 0;
        /// <summary>
        /// Move only refreshes a claim that the same sender already holds. ReleaseThrow and
        /// DropCancel end the claim. See HandleMasterPrankControl for how each phase checks
        /// ownership.
        /// </summary>
        public const byte PrankPhaseMove = 1;
        public const byte PrankPhaseReleaseThrow = 2;
        public const byte PrankPhaseDropCancel = 3;

        /// <summary>当前恶作剧占用中的房主代理物品（按 PhotonView viewID 索引）。</summary>
        private readonly Dictionary<int, ActivePrankGrab> _activePrankGrabs = new Dictionary<int, ActivePrankGrab>();

        /// <summary>Master 端背包原子取出/互换 reqId 去重（sender actor + reqId）。</summary>
        private readonly Dictionary<long, float> _processedBagGiveReqs = new Dictionary<long, float>();

        /// <summary>
        /// One claim per item view ID. At most one actor can steer an item at a time, and the
        /// timestamp lets stale claims be taken over or expired.
        /// </summary>
        private sealed class ActivePrankGrab
        {
            /// <summary>
            /// Photon actor number of the claimant. Move and DropCancel compare it with the sender,
            /// and ReleasePrankGrabsByActor matches on it when a player leaves.
            /// </summary>
            public int OwnerActorNr;
            public int ItemViewId;
            /// <summary>最近一次收到 Grab/Move 的 Time.unscaledTime，用于卡死回收。</summary>
            public float LastUpdatedAt;
        }

        /// <summary>
        /// MonoBehaviour on which the next-frame and rope-deploy coroutines run. If it is null
        /// those calls are skipped through the null-conditional operator, so no coroutine runs.
        /// </summary>
        private readonly MonoBehaviour _coroutineHost;
        private readonly PhotonSync _sync;
        private readonly ManualLogSource _log;

        /// <summary>
        /// All three dependencies are optional as far as this class goes: the log and the sync
        /// object are always used with null-conditional calls.
        /// </summary>
        public MasterItemRelay(MonoBehaviour coroutineHost, PhotonSync sync, ManualLogSource log)
        {
            _coroutineHost = coroutineHost;
            _sync = sync;
            _log = log;
        }

        /// <summary>
        /// 周期调用：非 Master 端清空占用表；Master 端回收超时的恶作剧取物。
        /// </summary>
        public void TickMaintenance()
        {
            // Cheap exit for the common case where nothing is claimed, so the master check and the
            // allocations below are skipped.
            if (_activePrankGrabs.Count == 0)
            {
                return;
            }
            // Only the master may hold claims. A client that is no longer master drops them all
            // and does not touch any physics.
            if (!PhotonNetwork.IsMasterClient)
            {
                _activePrankGrabs.Clear();
                return;
            }
            float now = Time.unscaledTime;
            // Expired keys are collected first and removed afterwards, because
            // ReleasePrankGrabInternal removes entries and changing a Dictionary while enumerating
            // it throws. The list is only allocated when at least one key has expired.
            List<int> expired = null;
            foreach (var kvp in _activePrankGrabs)
            {
                // A claim expires once it has gone more than 5.5 seconds of unscaled time without
                // a Grab or Move. For example, a last update at 10.0 s and a tick at 15.6 s gives
                // 5.6 > 5.5, so the item is released.
                if (now - kvp.Value.LastUpdatedAt > 5.5f)
                {
                    if (expired == null) expired = new List<int>();
                    expired.Add(kvp.Key);
                }
            }
            if (expired != null)
            {
                for (int i = 0; i < expired.Count; i++)
                {
                    ReleasePrankGrabInternal(expired[i]);
                }
            }
        }

        /// <summary>actor 离开房间时，回收其名下所有恶作剧取物。</summary>
        public void ReleasePrankGrabsByActor(int actorNumber)
        {
            if (_activePrankGrabs.Count == 0)
            {
                return;
            }
            // Uses the same collect-then-release pattern as TickMaintenance, because releasing
            // changes the dictionary being scanned.
            List<int> mine = null;
            foreach (var kvp in _activePrankGrabs)
            {
                if (kvp.Value.OwnerActorNr == actorNumber)
                {
                    if (mine == null) mine = new List<int>();
                    mine.Add(kvp.Key);
                }
            }
            if (mine != null)
            {
                for (int i = 0; i < mine.Count; i++)
                {
                    ReleasePrankGrabInternal(mine[i]);
                }
            }
        }

        /// <summary>断连/Master 切换前清空缓存。</summary>
        public void ClearAll()
        {
            // Drops both the prank claims and the bag request history, so a request ID seen before
            // the reset is processed again if it arrives afterwards.
            _activePrankGrabs.Clear();
            _processedBagGiveReqs.Clear();
        }

        // -----------------------------------------------------------------
        // 恶作剧拿起物理总线（Master 权威）
        // -----------------------------------------------------------------

        /// <summary>
        /// 房主端：移除恶作剧占用并恢复物品为正常物理物体（isKinematic=false）。
        /// </summary>
        private void ReleasePrankGrabInternal(int itemViewId)
        {
            // The claim is removed on every client. Only the master goes on to restore physics,
            // because the RPC below must come from the authority.
            _activePrankGrabs.Remove(itemViewId);
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }
            try
            {
                PhotonView view = PhotonNetwork.GetPhotonView(itemViewId);
                Item item = view != null ? view.GetComponent<Item>() : null;
                // Only items still lying on the ground are restored. An item that someone has
                // since picked up, or whose view is gone, just loses its claim.
                if (item != null && item.itemState == ItemState.Ground && item.photonView != null)
                {
                    // Turns kinematic off for everyone and resends the current pose, so all
                    // clients unfreeze the item where the master sees it.
                    item.photonView.RPC(
                        "SetKinematicRPC",
                        RpcTarget.All,
                        new object[] { false, item.transform.position, item.transform.rotation });
                    if (item.rig != null)
                    {
                        // Also changes the local rigidbody right away and zeroes its velocity, so
                        // the item drops from rest instead of keeping motion left over from being
                        // carried.
                        item.rig.isKinematic = false;
                        item.rig.linearVelocity = Vector3.zero;
                    }
                    // Forces physics sync for 8 frames so the fall is broadcast right away.
                    ForceSyncItemPhysics(item, 8);
                }
            }
            catch { }
        }

        // -----------------------------------------------------------------
        // 房主权威代理取物/背包请求
        // -----------------------------------------------------------------

        public void HandleBagGiveOrSwap(
            int senderActorNr,
            int reqId,
            ushort giveItemId,
            byte[] giveDataBytes,
            Vector3 dropFallbackPos,
            bool clearHotbarFirst,
            byte clearSlotIdx)
        {
            // Only the master applies inventory changes. On other clients the request is dropped
            // with no acknowledgement.
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            // Packs the sender into the high 32 bits and the request ID into the low 32. The cast
            // to uint stops a negative reqId from sign-extending over the actor bits. For example,
            // actor 3 with reqId 7 gives 0x0000000300000007.
            long reqKey = ((long)senderActorNr << 32) | (uint)reqId;
            float now = Time.unscaledTime;
            float prev;
            // A repeat of the same key within 20 seconds returns without doing anything and
            // without sending another acknowledgement, so a resent request cannot give an item
            // twice.
            if (_processedBagGiveReqs.TryGetValue(reqKey, out prev) && now - prev < 20f)
            {
                _log?.LogDebug($"[MasterRelay] 忽略重复背包代理请求 actor={senderActorNr}, reqId={reqId}");
                return;
            }
            // The key is stamped before any work starts, so a request that later fails or throws
            // is still treated as seen for 20 seconds.
            _processedBagGiveReqs[reqKey] = now;
            // Old entries are only pruned once the table holds more than 64 keys. Then every entry
            // older than 20 seconds is removed, and entries within the window stay even if that
            // leaves more than 64.
            if (_processedBagGiveReqs.Count > 64)
            {
                List<long> expired = null;
                foreach (var kvp in _processedBagGiveReqs)
                {
                    if (now - kvp.Value > 20f)
                    {
                        if (expired == null) expired = new List<long>();
                        expired.Add(kvp.Key);
                    }
                }
                if (expired != null)
                {
                    for (int i = 0; i < expired.Count; i++)
                    {
                        _processedBagGiveReqs.Remove(expired[i]);
                    }
                }
            }

            // success reports whether the item ended up anywhere, slot or ground. addedToSlot says
            // whether it went into the inventory. Both go into the final acknowledgement.
            bool success = false;
            bool addedToSlot = false;
            try
            {
                // The requester's character has to be found on the master, because the item is
                // added to that character's Player. Without it the request fails at once with a
                // negative acknowledgement.
                Character requester = PhotonSync.FindCharacterByActorNumber(senderActorNr);
                if (requester == null || requester.player == null)
                {
                    _log?.LogWarning($"[MasterRelay] 未找到请求者角色 actor={senderActorNr}，无法执行原子取出/互换。");
                    _sync?.SendMasterBagGiveAck(senderActorNr, reqId, false, false);
                    return;
                }

                // In a swap, the given hotbar slot is emptied before the new item is added, so
                // AddItem can use that slot. Failures while emptying are swallowed and the add
                // still goes ahead.
                if (clearHotbarFirst)
                {
                    try
                    {
                        requester.player.GetItemSlot(clearSlotIdx)?.EmptyOut();
                    }
                    catch { }
                }

                // If the serialized instance data cannot be restored, a fresh data object with a
                // new GUID is created and registered, so AddItem always gets non-null data.
                ItemInstanceData restoredData = CompanionBagPersistence.DeserializeItemDataBytes(giveDataBytes, _log, true);
                if (restoredData == null)
                {
                    restoredData = new ItemInstanceData(Guid.NewGuid());
                    try { ItemInstanceDataHandler.AddInstanceData(restoredData); } catch { }
                }

                Item giveItem;
                // An unknown item ID skips both adding and the ground fallback. The request then
                // ends with success false.
                if (ItemDatabase.TryGetItem(giveItemId, out giveItem) && giveItem != null)
                {
                    ItemSlot addedSlot;
                    // AddItem reports both whether it fit and which slot it used. That slot ID is
                    // what the owning client is told about below.
                    addedToSlot = requester.player.AddItem(giveItemId, restoredData, out addedSlot);
                    if (addedToSlot && addedSlot != null)
                    {
                        // AddItem 是无 RPC 的本地加物；像原版拾取一样回传 OnPickupAccepted 给队友本人。
                        if (requester.refs != null && requester.refs.view != null
                            && requester.player.photonView != null && requester.player.photonView.Owner != null)
                        {
                            requester.refs.view.RPC("OnPickupAccepted", requester.player.photonView.Owner, addedSlot.itemSlotID);
                        }
                        success = true;
                        _log?.LogInfo($"[MasterRelay] 已为队友 actor={senderActorNr} 直接归还物品 #{giveItemId} 到槽位 {addedSlot.itemSlotID} (swap={clearHotbarFirst})。");
                    }
                    else
                    {
                        // 原子互换：快捷栏已清空但入包失败 → 把清空后的物品栏同步给其他端。
                        if (clearHotbarFirst)
                        {
                            PushPlayerInventorySyncOnMaster(requester.player);
                        }
                        string spawnError;
                        // When the inventory is full, the item is spawned as a room item at the
                        // requester's fallback position, carrying the restored data, so it is not
                        // lost.
                        success = SpawnRoomWorldItem(giveItem.name, restoredData, dropFallbackPos, Quaternion.identity, out spawnError) != null;
                        if (success)
                        {
                            _log?.LogInfo($"[MasterRelay] 队友 actor={senderActorNr} 物品栏已满，已由房主在地面生成房间物品 {giveItem.name} @ {dropFallbackPos}。");
                        }
                        else
                        {
                            _log?.LogWarning($"[MasterRelay] 为队友 actor={senderActorNr} 地面生成回退物品失败: {spawnError}");
                        }
                    }
                }
                else if (clearHotbarFirst)
                {
                    // The ID was not found, so nothing is given. If the hotbar slot was already
                    // emptied, the emptied inventory is still pushed to the other clients.
                    PushPlayerInventorySyncOnMaster(requester.player);
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning($"[MasterRelay] 处理原子取出/互换异常 (actor={senderActorNr}): {ex.Message}");
                success = false;
            }

            // Exactly one acknowledgement is sent for each non-duplicate request, including after
            // an exception, when both flags are false.
            _sync?.SendMasterBagGiveAck(senderActorNr, reqId, success, addedToSlot);
        }

        /// <summary>
        /// Serializes the player's hotbar slots, backpack slot and temporary full slot with the
        /// game's binary serializer. Only the master sends it, and only if the player has a
        /// PhotonView.
        /// </summary>
        private static void PushPlayerInventorySyncOnMaster(Player player)
        {
            if (player == null || player.photonView == null || !PhotonNetwork.IsMasterClient)
            {
                return;
            }
            try
            {
                byte[] data = IBinarySerializable.ToManagedArray(new InventorySyncData(player.itemSlots, player.backpackSlot, player.tempFullSlot));
                // Sent to Others, so the master's own copy, which already holds the change, is not
                // re-applied. The trailing false is passed to the RPC unchanged.
                player.photonView.RPC("SyncInventoryRPC", RpcTarget.Others, data, false);
            }
            catch { }
        }

        // -----------------------------------------------------------------
        // 房主权威代队友生成/部署
        // -----------------------------------------------------------------

        public void HandleMasterSpawnItem(
            int senderActorNr,
            byte mode,
            int itemId,
            string prefabName,
            byte[] dataBytes,
            Vector3 pos,
            Quaternion rot,
            Vector3 vec1,
            Vector3 vec2,
            int intParam1,
            int intParam2,
            float floatParam1,
            float floatParam2,
            bool boolParam1,
            bool boolParam2)
        {
            // Every spawn or deploy mode runs only on the master, and most create room-owned
            // objects. Non-master clients ignore the request completely.
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            try
            {
                // Each case reads the general-purpose parameters its own way. Any exception in a
                // case is caught by the outer handler and only logged. No acknowledgement is sent
                // from this method.
                switch (mode)
                {
                    case SpawnModeWorldItem:
                    {
                        // The data may be null here. SpawnRoomWorldItem then spawns the item
                        // without writing any instance data.
                        ItemInstanceData data = CompanionBagPersistence.DeserializeItemDataBytes(dataBytes, _log, true);
                        // A known item ID takes priority over the prefab name sent by the client.
                        // The name is only used when the ID lookup fails.
                        string name = ResolveCleanItemName(itemId, prefabName);
                        string error;
                        Item spawned = SpawnRoomWorldItem(name, data, pos, rot, out error);
                        if (spawned != null)
                        {
                            // boolParam1 requests a thrown launch. vec1 is the linear velocity,
                            // and vec2 is applied only if its squared length is above 0.0001, that
                            // is, its speed is above 0.01.
                            if (boolParam1 && spawned.rig != null)
                            {
                                spawned.rig.isKinematic = false;
                                spawned.rig.linearVelocity = vec1;
                                if (vec2.sqrMagnitude > 0.0001f)
                                {
                                    spawned.rig.angularVelocity = vec2;
                                }
                                ForceSyncItemPhysics(spawned, 14);
                            }
                            // intParam1 is the thrower's character view ID and boolParam2 the
                            // aimed-at-owner flag. Both are passed to the thrower metadata helper
                            // whether or not the item was launched.
                            ApplyThrownMetadataOnMaster(spawned, intParam1, boolParam2);
                        }
                        break;
                    }

                    case SpawnModeMagicBean:
                    {
                        // A bean always gets instance data, creating an empty one if the bytes
                        // fail to restore, because the Used entry below needs somewhere to live.
                        ItemInstanceData data = CompanionBagPersistence.DeserializeItemDataBytes(dataBytes, _log, true) ?? new ItemInstanceData(Guid.NewGuid());
                        OptionableBoolItemData beanData;
                        // Marks the bean as used, creating the Used entry if it is missing, before
                        // the data is registered and attached to the spawned item.
                        if (!data.TryGetDataEntry(DataEntryKey.Used, out beanData) || beanData == null)
                        {
                            beanData = data.RegisterNewEntry<OptionableBoolItemData>(DataEntryKey.Used);
                        }
                        if (beanData != null)
                        {
                            beanData.HasData = true;
                            beanData.Value = true;
                        }
                        try { ItemInstanceDataHandler.AddInstanceData(data); } catch { }
                        string name = ResolveCleanItemName(itemId, prefabName);
                        string error;
                        Item spawned = SpawnRoomWorldItem(name, data, pos, Quaternion.identity, out error);
                        if (spawned != null && spawned.rig != null)
                        {
                            // vec1 only gives a direction. The bean is sent opposite to it at 6.5.
                            // For example, vec1 = (0, 2, 0) gives the velocity (0, -6.5, 0), and a
                            // zero vec1 also falls straight down.
                            Vector3 dropDir = vec1.sqrMagnitude > 0.001f ? vec1.normalized : Vector3.up;
                            spawned.rig.isKinematic = false;
                            spawned.rig.linearVelocity = -dropDir * 6.5f;
                            ForceSyncItemPhysics(spawned, 12);
                            _log?.LogInfo($"[MasterRelay:MagicBean] 已由房主代队友 actor={senderActorNr} 投下房间魔豆 @ {pos}");
                        }
                        break;
                    }

                    case SpawnModeFlare:
                    {
                        ItemInstanceData data = CompanionBagPersistence.DeserializeItemDataBytes(dataBytes, _log, true) ?? new ItemInstanceData(Guid.NewGuid());
                        // vec1 carries an RGB colour. Each part is clamped to 0..1 and alpha is
                        // fixed at 1, so (1.4, 0.5, -0.2) becomes (1, 0.5, 0, 1).
                        Color color = new Color(Mathf.Clamp01(vec1.x), Mathf.Clamp01(vec1.y), Mathf.Clamp01(vec1.z), 1f);
                        string name = ResolveCleanItemName(itemId, prefabName);
                        string error;
                        Item spawned = SpawnRoomWorldItem(name, data, pos, Quaternion.identity, out error);
                        if (spawned != null)
                        {
                            // The requester may be null if the actor cannot be found. The lighting
                            // routine then uses the colour above instead of a holder.
                            Character requester = PhotonSync.FindCharacterByActorNumber(senderActorNr);
                            // Lighting is deferred by one frame through the coroutine host. With
                            // no host, the flare is spawned but never lit.
                            _coroutineHost?.StartCoroutine(IgniteFlareNativeNextFrameRoutine(spawned, requester, color, pos));
                            _log?.LogInfo($"[MasterRelay:Flare] 已由房主代队友 actor={senderActorNr} 原生点燃信号弹 @ {pos}");
                        }
                        break;
                    }

                    case SpawnModeHazardThrow:
                    {
                        ItemInstanceData data = CompanionBagPersistence.DeserializeItemDataBytes(dataBytes, _log, true);
                        string name = ResolveCleanItemName(itemId, prefabName);
                        string error;
                        Item spawned = SpawnRoomWorldItem(name, data, pos, Quaternion.identity, out error);
                        if (spawned != null)
                        {
                            if (spawned.rig != null)
                            {
                                spawned.rig.isKinematic = false;
                                // A hazard throw sets only linear velocity from vec1. No angular
                                // velocity is applied in this mode.
                                spawned.rig.linearVelocity = vec1;
                                ForceSyncItemPhysics(spawned, 14);
                            }
                            // The thrower view ID comes from intParam1, and the aimed-at-owner
                            // flag is always false for this mode.
                            ApplyThrownMetadataOnMaster(spawned, intParam1, false);
                            // boolParam1 asks for dynamite to be lit one frame after spawning,
                            // through LightDynamiteNextFrameRoutine.
                            if (boolParam1)
                            {
                                _coroutineHost?.StartCoroutine(LightDynamiteNextFrameRoutine(spawned));
                            }
                            _log?.LogInfo($"[MasterRelay:Hazard] 已由房主代队友 actor={senderActorNr} 抛投高危物 {name} (litDyn={boolParam1})");
                        }
                        break;
                    }

                    case SpawnModePiton:
                    {
                        // Pitons use prefabName exactly as received, with no ID lookup and no
                        // "(Clone)" trimming, and are spawned without any item data.
                        if (string.IsNullOrWhiteSpace(prefabName))
                        {
                            break;
                        }
                        GameObject spawned = PhotonNetwork.InstantiateItemRoom(prefabName, pos, rot, false);
                        if (spawned != null)
                        {
                            TryIncrementPermanentItemsPlaced();
                            _log?.LogInfo($"[MasterRelay:Piton] 已由房主代队友 actor={senderActorNr} 钉入房间岩钉 @ {pos}");
                        }
                        break;
                    }

                    case SpawnModeRopeShooter:
                    {
                        if (!string.IsNullOrWhiteSpace(prefabName))
                        {
                            // The shooter is created as a room object. If it cannot become a
                            // working rope anchor, the final block destroys it so no broken object
                            // is left behind.
                            GameObject shooter = PhotonNetwork.InstantiateRoomObject(prefabName, pos, rot, 0, null);
                            RopeAnchorWithRope anchorWithRope = shooter != null ? shooter.GetComponent<RopeAnchorWithRope>() : null;
                            bool deployed = false;
                            if (anchorWithRope != null && anchorWithRope.ropePrefab != null)
                            {
                                // The segment count comes from floatParam1 if it is above 1,
                                // otherwise 16, clamped to 4..Rope.MaxSegments. For example, 0
                                // gives 16 and 2 gives 4.
                                float targetSegments = Mathf.Clamp(floatParam1 > 1f ? floatParam1 : 16f, 4f, Rope.MaxSegments);
                                // The spool time comes from floatParam2 if it is above 0.2,
                                // otherwise 6% of the segment count, clamped to 1..3 seconds. For
                                // example, 16 segments give 0.96, which is raised to 1.
                                float spool = Mathf.Clamp(floatParam2 > 0.2f ? floatParam2 : targetSegments * 0.06f, 1f, 3f);
                                // Prefers the anchor referenced by the shooter component, then a
                                // RopeAnchor on the same object.
                                RopeAnchor anchor = anchorWithRope.anchor != null ? anchorWithRope.anchor : shooter.GetComponent<RopeAnchor>();
                                // 对齐原生抛出：激活 anchorPoint 并取消 Ghost。
                                if (anchor != null)
                                {
                                    try
                                    {
                                        if (anchor.anchorPoint != null && !anchor.anchorPoint.gameObject.activeSelf)
                                        {
                                            anchor.anchorPoint.gameObject.SetActive(true);
                                        }
                                        anchor.Ghost = false;
                                    }
                                    catch { }
                                }
                                // The rope hangs from the anchor point when there is one,
                                // otherwise from the shooter's own transform. The matching
                                // PhotonView is chosen the same way.
                                Transform realSurface = anchor != null && anchor.anchorPoint != null
                                    ? anchor.anchorPoint
                                    : shooter.transform;
                                PhotonView realSurfacePv = anchor != null && anchor.photonView != null
                                    ? anchor.photonView
                                    : shooter.GetComponent<PhotonView>();
                                // anchorPoint 落进地形时沿法线轻微上抬，否则保持原位
                                Vector3 spawnPos = ResolveSafeRopeSpawnPos(realSurface.position, shooter.transform.up);
                                GameObject ropeObj = PhotonNetwork.InstantiateRoomObject(
                                    anchorWithRope.ropePrefab.name,
                                    spawnPos,
                                    Quaternion.identity,
                                    0,
                                    null);
                                Rope rope = ropeObj != null ? ropeObj.GetComponent<Rope>() : null;
                                // Deployment needs both a Rope component and a view to attach it
                                // to. Otherwise the spawned rope object is destroyed through
                                // Photon, falling back to a local Destroy if that throws.
                                if (rope != null && realSurfacePv != null)
                                {
                                    // The chosen length, spool time and rope instance are written
                                    // onto the shooter component, so its state matches the rope
                                    // attached by the coroutine.
                                    anchorWithRope.ropeSegmentLength = targetSegments;
                                    anchorWithRope.spoolOutTime = spool;
                                    anchorWithRope.ropeInstance = ropeObj;
                                    anchorWithRope.rope = rope;
                                    _coroutineHost?.StartCoroutine(DeployAnchoredRopeRoutine(
                                        rope,
                                        realSurfacePv,
                                        targetSegments,
                                        spool));
                                    TryIncrementPermanentItemsPlaced();
                                    deployed = true;
                                    _log?.LogInfo($"[MasterRelay:RopeShooter] 已由房主代队友 actor={senderActorNr} 部署房间绳索发射器 segs={targetSegments:0.#}");
                                }
                                else if (ropeObj != null)
                                {
                                    try { PhotonNetwork.Destroy(ropeObj); } catch { UnityEngine.Object.Destroy(ropeObj); }
                                }
                            }
                            // Reached when the prefab had no anchor-with-rope component, no rope
                            // prefab, or the rope could not be attached. The half-built shooter is
                            // removed.
                            if (!deployed && shooter != null)
                            {
                                try { PhotonNetwork.Destroy(shooter); } catch { UnityEngine.Object.Destroy(shooter); }
                            }
                        }
                        break;
                    }

                    case SpawnModeRopeSpool:
                    {
                        if (!string.IsNullOrWhiteSpace(prefabName))
                        {
                            // prefabName holds "anchorPrefab|ropePrefab". Both parts must be
                            // non-blank, and any further parts are ignored.
                            string[] names = prefabName.Split('|');
                            if (names.Length >= 2 && !string.IsNullOrWhiteSpace(names[0]) && !string.IsNullOrWhiteSpace(names[1]))
                            {
                                GameObject anchorObj = PhotonNetwork.InstantiateRoomObject(
                                    names[0],
                                    pos,
                                    rot,
                                    0,
                                    null);
                                if (anchorObj != null)
                                {
                                    bool deployed = false;
                                    RopeAnchor anchor = anchorObj.GetComponent<RopeAnchor>();
                                    // 对齐原生绳卷抛出：激活 anchorPoint 并取消 Ghost。
                                    if (anchor != null)
                                    {
                                        try
                                        {
                                            if (anchor.anchorPoint != null)
                                            {
                                                if (!anchor.anchorPoint.gameObject.activeSelf)
                                                {
                                                    anchor.anchorPoint.gameObject.SetActive(true);
                                                }
                                            }
                                            anchor.Ghost = false;
                                        }
                                        catch { }
                                    }
                                    // The anchor point and view are chosen the same way as for the
                                    // rope shooter, with the anchor object itself as the fallback.
                                    Transform realSurface = anchor != null && anchor.anchorPoint != null ? anchor.anchorPoint : anchorObj.transform;
                                    PhotonView realSurfacePv = anchor != null && anchor.photonView != null ? anchor.photonView : anchorObj.GetComponent<PhotonView>();
                                    Vector3 spawnPos = ResolveSafeRopeSpawnPos(realSurface.position, anchorObj.transform.up);
                                    GameObject ropeObj = PhotonNetwork.InstantiateRoomObject(
                                        names[1],
                                        spawnPos,
                                        Quaternion.identity,
                                        0,
                                        null);
                                    Rope rope = ropeObj != null ? ropeObj.GetComponent<Rope>() : null;
                                    if (rope != null && realSurfacePv != null)
                                    {
                                        // Same length and spool rules as the shooter, but with a
                                        // default of 24 segments. With no override that gives a
                                        // spool of 24 × 0.06 = 1.44 seconds. No fields are written
                                        // back onto the anchor here.
                                        float targetSegments = Mathf.Clamp(floatParam1 > 1f ? floatParam1 : 24f, 4f, Rope.MaxSegments);
                                        float spool = Mathf.Clamp(floatParam2 > 0.2f ? floatParam2 : targetSegments * 0.06f, 1f, 3f);
                                        _coroutineHost?.StartCoroutine(DeployAnchoredRopeRoutine(rope, realSurfacePv, targetSegments, spool));
                                        TryIncrementPermanentItemsPlaced();
                                        deployed = true;
                                        _log?.LogInfo($"[MasterRelay:RopeSpool] 已由房主代队友 actor={senderActorNr} 部署房间绳卷 segs={targetSegments:0.#}");
                                    }
                                    else if (ropeObj != null)
                                    {
                                        try { PhotonNetwork.Destroy(ropeObj); } catch { UnityEngine.Object.Destroy(ropeObj); }
                                    }
                                    // The anchor object is destroyed whenever the rope could not
                                    // be attached, so a failed spool leaves nothing in the room.
                                    if (!deployed)
                                    {
                                        try { PhotonNetwork.Destroy(anchorObj); } catch { UnityEngine.Object.Destroy(anchorObj); }
                                    }
                                }
                            }
                        }
                        break;
                    }

                    case SpawnModeVineBridge:
                    {
                        if (string.IsNullOrWhiteSpace(prefabName))
                        {
                            break;
                        }
                        // The vine is created at pos with identity rotation. All of its shape
                        // comes from the build RPC below.
                        GameObject vineObj = PhotonNetwork.InstantiateRoomObject(prefabName, pos, Quaternion.identity, 0, null);
                        JungleVine vine = vineObj != null ? vineObj.GetComponent<JungleVine>() : null;
                        if (vine != null && vine.photonView != null)
                        {
                            // The payload is sent as pos, vec1, floatParam1, vec2, in that order,
                            // and is buffered so players who join later also build the vine. The
                            // log treats vec1 as the far end.
                            vine.photonView.RPC("ForceBuildVine_RPC", RpcTarget.AllBuffered, new object[] { pos, vec1, floatParam1, vec2 });
                            TryIncrementPermanentItemsPlaced();
                            _log?.LogInfo($"[MasterRelay:Vine] 已由房主代队友 actor={senderActorNr} 部署房间藤蔓/链桥 {pos} -> {vec1}");
                        }
                        break;
                    }

                    case SpawnModeConstructableWithPV:
                    {
                        if (!string.IsNullOrWhiteSpace(prefabName))
                        {
                            GameObject spawned = PhotonNetwork.InstantiateRoomObject(prefabName, pos, rot, 0, null);
                            if (spawned != null)
                            {
                                TryIncrementPermanentItemsPlaced();
                                _log?.LogInfo($"[MasterRelay:Constructable] 已由房主代队友 actor={senderActorNr} 部署房间装置 {prefabName} @ {pos}");
                            }
                        }
                        break;
                    }

                    case SpawnModeUnstickRebuildCactus:
                    {
                        // A positive intParam1 is the view ID of the stuck item to pull loose
                        // first. Zero or less skips straight to the rebuild.
                        if (intParam1 > 0)
                        {
                            PhotonView clonePv = PhotonNetwork.GetPhotonView(intParam1);
                            if (clonePv != null)
                            {
                                // Searches inactive children too, so an item whose sticky part is
                                // disabled is still released.
                                StickyItemComponent sticky = clonePv.GetComponentInChildren<StickyItemComponent>(true);
                                if (sticky != null)
                                {
                                    PeakCompanion.Core.BodyAttachmentHelper.InvokeUnstick(sticky);
                                }
                                // If the master owns the stuck item, it is destroyed and a fresh
                                // copy is rebuilt below from the sent data.
                                if (clonePv.IsMine)
                                {
                                    try { PhotonNetwork.Destroy(clonePv.gameObject); }
                                    catch { }
                                }
                                else
                                {
                                    _sync?.BroadcastUnstickItem(intParam1);
                                    try
                                    {
                                        // Physics steps per second, with the step capped below at
                                        // 0.01 s. For example, a fixedDeltaTime of 0.02 gives 50,
                                        // so the force sent is vec1 × 50.
                                        float fps = 1f / Mathf.Max(Time.fixedDeltaTime, 0.01f);
                                        // When another client owns the item, the master broadcasts
                                        // the unstick, unfreezes the item at pos/rot and pushes it
                                        // through RPCs on all clients, instead of replacing an
                                        // object it does not own.
                                        clonePv.RPC("SetKinematicAndResetSyncData", RpcTarget.All, false, pos, rot);
                                        clonePv.RPC("ApplyForceRPC", RpcTarget.All, vec1 * fps, vec2);
                                    }
                                    catch { }
                                    // Leaves the case, so an item owned elsewhere is never rebuilt
                                    // as well.
                                    break;
                                }
                            }
                        }

                        // 房主直接生成房间物品重建并写入物品数据
                        ItemInstanceData rebuildData = CompanionBagPersistence.DeserializeItemDataBytes(dataBytes, _log, true);
                        string rebuildName = ResolveCleanItemName(itemId, prefabName);
                        string rebuildError;
                        Item rebuilt = SpawnRoomWorldItem(rebuildName, rebuildData, pos, rot, out rebuildError);
                        if (rebuilt != null && rebuilt.rig != null)
                        {
                            rebuilt.rig.isKinematic = false;
                            rebuilt.rig.linearVelocity = vec1;
                            rebuilt.rig.angularVelocity = vec2;
                            // Uses the default 12 frames of forced physics sync.
                            ForceSyncItemPhysics(rebuilt);
                        }
                        _log?.LogInfo($"[MasterRelay:Unstick] 已由房主权威拔除并重建房间黏附物 {rebuildName} (actor={senderActorNr})");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning($"[MasterRelay] 处理房主生成事件异常 (mode={mode}, actor={senderActorNr}): {ex.Message}");
            }
        }

        public void HandleMasterPrankControl(
            int senderActorNr,
            byte phase,
            int itemViewId,
            Vector3 pos,
            Quaternion rot,
            Vector3 launchVel,
            Vector3 angVel,
            int throwerViewId,
            bool aimedAtOwnerNullThrower,
            bool lightDynamite)
        {
            // View IDs of zero or less are rejected before any lookup. Only the master moves prank
            // items.
            if (!PhotonNetwork.IsMasterClient || itemViewId <= 0)
            {
                return;
            }
            try
            {
                PhotonView itemView = PhotonNetwork.GetPhotonView(itemViewId);
                Item item = itemView != null ? itemView.GetComponent<Item>() : null;
                // Any phase for an item that is gone or no longer on the ground drops its claim,
                // so a picked-up item cannot be steered further.
                if (item == null || item.itemState != ItemState.Ground)
                {
                    _activePrankGrabs.Remove(itemViewId);
                    return;
                }

                switch (phase)
                {
                    case PrankPhaseGrab:
                    {
                        // 拒绝覆盖他人仍在活的占位（抢占）
                        ActivePrankGrab existing;
                        // Another player's claim updated less than 3.5 s ago blocks the grab. For
                        // example, a claim at 10 s blocks a grab at 12 s but not one at 14 s. The
                        // same sender grabbing again only refreshes its claim.
                        if (_activePrankGrabs.TryGetValue(itemViewId, out existing)
                            && existing.OwnerActorNr != senderActorNr
                            && Time.unscaledTime - existing.LastUpdatedAt < 3.5f)
                        {
                            return;
                        }
                        // Creating or replacing the claim stamps the current time, which starts
                        // both the 3.5 s takeover window and the 5.5 s expiry in TickMaintenance.
                        _activePrankGrabs[itemViewId] = new ActivePrankGrab
                        {
                            OwnerActorNr = senderActorNr,
                            ItemViewId = itemViewId,
                            LastUpdatedAt = Time.unscaledTime,
                        };
                        // Grab and ReleaseThrow pass true to the controller, Move passes false.
                        PeakCompanion.Core.CompanionPrankController.PrepareMobForBallisticFlight(item, true);
                        // Grab freezes the item as kinematic at the sent pose on all clients.
                        itemView.RPC("SetKinematicRPC", RpcTarget.All, true, pos, rot);
                        break;
                    }
                    case PrankPhaseMove:
                    {
                        ActivePrankGrab g;
                        // Moves from anyone but the claimant, or for an item with no claim, are
                        // silently ignored. A valid move refreshes the timestamp and snaps the
                        // kinematic item to the new pose.
                        if (_activePrankGrabs.TryGetValue(itemViewId, out g) && g.OwnerActorNr == senderActorNr)
                        {
                            g.LastUpdatedAt = Time.unscaledTime;
                            PeakCompanion.Core.CompanionPrankController.PrepareMobForBallisticFlight(item, false);
                            itemView.RPC("SetKinematicRPC", RpcTarget.All, true, pos, rot);
                        }
                        break;
                    }
                    case PrankPhaseReleaseThrow:
                    {
                        // The claim is dropped without checking who sent the throw, so any sender
                        // can release an item that is on the ground.
                        _activePrankGrabs.Remove(itemViewId);
                        // 恢复刚体前先点燃炸药
                        if (lightDynamite)
                        {
                            try
                            {
                                // The dynamite is lit while the item is still held kinematic,
                                // before the rigidbody is released.
                                var dyn = item.GetComponentInChildren<Dynamite>(true);
                                dyn?.LightFlare();
                            }
                            catch { }
                        }
                        PeakCompanion.Core.CompanionPrankController.PrepareMobForBallisticFlight(item, true);
                        // After the unfreeze RPC, the master's own rigidbody is set straight to
                        // the throw pose and velocities, and constraints are cleared, so the
                        // authority simulates the launch at once.
                        itemView.RPC("SetKinematicRPC", RpcTarget.All, false, pos, rot);
                        if (item.rig != null)
                        {
                            item.rig.isKinematic = false;
                            item.rig.constraints = RigidbodyConstraints.None;
                            item.rig.position = pos;
                            item.rig.rotation = rot;
                            item.rig.linearVelocity = launchVel;
                            item.rig.angularVelocity = angVel;
                        }
                        // 由 Master 权威写入投掷元数据
                        ApplyThrownMetadataOnMaster(item, throwerViewId, aimedAtOwnerNullThrower);
                        // Forces 16 frames of physics sync, the longest in this class, to spread
                        // the throw quickly.
                        ForceSyncItemPhysics(item, 16);
                        break;
                    }
                    case PrankPhaseDropCancel:
                    {
                        // 仅释放自己占用中的取物，不误伤他人
                        ActivePrankGrab g;
                        // A drop from another player leaves their claim alone. With no claim at
                        // all, the release still runs and restores normal physics.
                        if (_activePrankGrabs.TryGetValue(itemViewId, out g) && g.OwnerActorNr != senderActorNr)
                        {
                            return;
                        }
                        ReleasePrankGrabInternal(itemViewId);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning($"[MasterRelay:Prank] 执行整活物理指令异常 (phase={phase}, viewId={itemViewId}): {ex.Message}");
            }
        }

        public void HandleConsumeFakeItemForPrank(int senderActorNr, int reqId, int fakeItemIndex, Vector3 spawnPos, Quaternion spawnRot)
        {
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }
            bool success = false;
            int spawnedViewId = -1;
            try
            {
                FakeItemManager manager = FakeItemManager.Instance;
                FakeItem fake;
                // The fake item must exist, be unused, be active in the scene and have a real
                // prefab. Otherwise nothing happens and the acknowledgement reports failure.
                if (manager != null && manager.TryGetFakeItem(fakeItemIndex, out fake)
                    && fake != null && !fake.pickedUp && fake.gameObject.activeInHierarchy && fake.realItemPrefab != null)
                {
                    // 调用原生 RPC_FakeItemPickupSuccess 让原物消失且不可二次提取
                    if (manager.photonView != null)
                    {
                        // The manager's pickup RPC goes to everyone so all clients mark the fake
                        // item as taken. Without a manager view, the fake item is only picked up
                        // locally.
                        manager.photonView.RPC("RPC_FakeItemPickupSuccess", RpcTarget.All, fakeItemIndex);
                    }
                    else
                    {
                        fake.PickUpVisibly();
                    }
                    // The real item is spawned under its prefab name with "(Clone)" removed,
                    // without instance data, at the pose the requester gave.
                    string name = fake.realItemPrefab.name.Replace("(Clone)", string.Empty).Trim();
                    string error;
                    Item spawned = SpawnRoomWorldItem(name, null, spawnPos, spawnRot, out error);
                    if (spawned != null && spawned.photonView != null)
                    {
                        spawnedViewId = spawned.photonView.ViewID;
                        // 房主先设为动力学，后续 PrankPhaseGrab 再确认
                        spawned.photonView.RPC("SetKinematicRPC", RpcTarget.All, true, spawnPos, spawnRot);
                        if (spawned.rig != null)
                        {
                            spawned.rig.isKinematic = true;
                            spawned.rig.linearVelocity = Vector3.zero;
                            spawned.rig.angularVelocity = Vector3.zero;
                        }
                        ForceSyncItemPhysics(spawned, 6);
                        // The requester is given the claim right away, so its following Grab and
                        // Move phases are accepted, and TickMaintenance releases the item if they
                        // stop for 5.5 s.
                        _activePrankGrabs[spawnedViewId] = new ActivePrankGrab
                        {
                            OwnerActorNr = senderActorNr,
                            ItemViewId = spawnedViewId,
                            LastUpdatedAt = Time.unscaledTime,
                        };
                        success = true;
                        _log?.LogInfo($"[MasterRelay:FakeItem] 已代队友 actor={senderActorNr} 从雪堆/地物 #{fakeItemIndex} 取出房间物品 {name} (viewId={spawnedViewId})。");
                    }
                    else
                    {
                        _log?.LogWarning($"[MasterRelay:FakeItem] 从 FakeItem #{fakeItemIndex} 生成房间物品 {name} 失败: {error}");
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning($"[MasterRelay:FakeItem] 房主消费 FakeItem #{fakeItemIndex} 异常: {ex.Message}");
                success = false;
            }
            // The acknowledgement carries the new view ID, or -1 when nothing was spawned.
            _sync?.SendMasterConsumeFakeItemAck(senderActorNr, reqId, success, spawnedViewId);
        }

        /// <summary>
        /// Returns the spawned Item or null. On failure, error holds a readable reason. A spawned
        /// object without an Item component also returns null, with error left null.
        /// </summary>
        public static Item SpawnRoomWorldItem(string cleanPrefabName, ItemInstanceData data, Vector3 pos, Quaternion rot, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(cleanPrefabName))
            {
                error = Loc.T("物品预制体名为空。", "Item prefab name is empty.");
                return null;
            }
            try
            {
                string cleanName = cleanPrefabName.Replace("(Clone)", string.Empty).Trim();
                // The master spawns a room-owned item by name. Any other client falls back to a
                // normal Instantiate under the "0_Items/" resource path, which that client then
                // owns.
                GameObject spawned = PhotonNetwork.IsMasterClient
                    ? PhotonNetwork.InstantiateItemRoom(cleanName, pos, rot, false)
                    : PhotonNetwork.Instantiate("0_Items/" + cleanName, pos, rot, 0, null);
                if (spawned == null)
                {
                    error = Loc.F("InstantiateItemRoom({0}) 返回 null。", "InstantiateItemRoom({0}) returned null.", cleanName);
                    return null;
                }
                Item item = spawned.GetComponent<Item>();
                if (item != null && data != null)
                {
                    // The data is copied so the caller's object is never attached to the item. If
                    // the copy's GUID is empty or already registered, it gets a fresh GUID so two
                    // items never share one data record.
                    ItemInstanceData clone = data.Copy();
                    bool cloneCollision = clone.guid == Guid.Empty || ItemInstanceDataHandler.TryGetInstanceData(clone.guid, out _);
                    if (cloneCollision)
                    {
                        clone.guid = Guid.NewGuid();
                    }
                    try { ItemInstanceDataHandler.AddInstanceData(clone); } catch { }
                    bool sent = false;
                    if (item.photonView != null)
                    {
                        try
                        {
                            // Sends the data to every client. If the item has no view or the RPC
                            // throws, the data is set and applied locally only.
                            item.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, clone);
                            sent = true;
                        }
                        catch { }
                    }
                    if (!sent)
                    {
                        item.data = clone;
                        try { item.SetItemInstanceDataRPC(clone); } catch { }
                    }
                }
                return item;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        /// <summary>代理部署后提升 ItemPhysicsSyncer 同步帧数（ForceSyncForFrames）。</summary>
        public static void ForceSyncItemPhysics(Item item, int frames = 12)
        {
            // A null item or a missing syncer is a no-op, and any exception is swallowed.
            if (item == null) return;
            try
            {
                ItemPhysicsSyncer syncer = item.GetComponent<ItemPhysicsSyncer>();
                syncer?.ForceSyncForFrames(frames);
            }
            catch { }
        }

        /// <summary>
        /// Summons the helicopter only when the position counts as the peak, no helicopter has been
        /// summoned yet, and Ascents.shouldRequireNadir is false.
        /// </summary>
        public static void TrySummonPeakHelicopterSafe(Flare flare, Vector3 pos)
        {
            if (flare == null) return;
            try
            {
                if (MountainProgressHandler.Instance != null && MountainProgressHandler.Instance.IsAtPeak(pos))
                {
                    if (PeakHandler.Instance != null && !PeakHandler.Instance.summonedHelicopter && !Ascents.shouldRequireNadir)
                    {
                        PhotonView pv = flare.GetComponent<PhotonView>();
                        if (pv != null)
                        {
                            // Buffered to all, so late joiners also see the summon. A flare
                            // without a view triggers it only locally.
                            pv.RPC("TriggerHelicopter", RpcTarget.AllBuffered, Array.Empty<object>());
                        }
                        else
                        {
                            flare.TriggerHelicopter();
                        }
                    }
                }
            }
            catch { }
        }

        private static void ApplyThrownMetadataOnMaster(Item item, int throwerViewId, bool aimedAtOwnerNullThrower)
        {
            if (item == null)
            {
                return;
            }
            Character thrower = null;
            // The thrower character is only looked up when the aimed-at-owner flag is off and the
            // ID is positive. Otherwise it stays null, but the raw view ID and the flag are still
            // passed on.
            if (!aimedAtOwnerNullThrower && throwerViewId > 0)
            {
                try
                {
                    PhotonView tpv = PhotonNetwork.GetPhotonView(throwerViewId);
                    thrower = tpv != null ? tpv.GetComponent<Character>() : null;
                }
                catch { }
            }
            CompanionPrankController.ApplyMasterAuthoritativeThrowMetadata(item, thrower, throwerViewId, aimedAtOwnerNullThrower);
        }

        private static string ResolveCleanItemName(int itemId, string fallbackName)
        {
            Item resolved;
            // A positive ID found in the item database wins. Otherwise the fallback name is used,
            // with null treated as empty. Either way "(Clone)" is stripped and whitespace trimmed,
            // so "Rope(Clone) " becomes "Rope".
            if (itemId > 0 && ItemDatabase.TryGetItem((ushort)itemId, out resolved) && resolved != null)
            {
                return resolved.name.Replace("(Clone)", string.Empty).Trim();
            }
            return (fallbackName ?? string.Empty).Replace("(Clone)", string.Empty).Trim();
        }

        /// <summary>
        /// Looked up once when the type is first used, including non-public methods. If the method
        /// is not found the field is null and increments are skipped.
        /// </summary>
        private static readonly MethodInfo IncrementPermanentItemsPlacedMethod =
            typeof(GameUtils).GetMethod("IncrementPermanentItemsPlaced", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Called after each successful permanent placement. Every error is swallowed, so a missing
        /// counter never blocks a deployment.
        /// </summary>
        private static void TryIncrementPermanentItemsPlaced()
        {
            try
            {
                if (GameUtils.instance != null && IncrementPermanentItemsPlacedMethod != null)
                {
                    IncrementPermanentItemsPlacedMethod.Invoke(GameUtils.instance, null);
                }
            }
            catch { }
        }

        /// <summary>房主权威代队友执行原生 WarpPlayerRPC 传送。</summary>
        public void HandleMasterWarpPlayer(int senderActorNr, Vector3 destPos, bool poof)
        {
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }
            try
            {
                Character character = PhotonSync.FindCharacterByActorNumber(senderActorNr);
                // Only the requester can be warped, and only while its character, view and data
                // exist and it is alive.
                if (character == null || character.photonView == null || character.data == null || character.data.dead)
                {
                    return;
                }
                // Any NaN or infinite coordinate cancels the warp, so a bad position is never sent
                // to every client.
                if (float.IsNaN(destPos.x) || float.IsNaN(destPos.y) || float.IsNaN(destPos.z)
                    || float.IsInfinity(destPos.x) || float.IsInfinity(destPos.y) || float.IsInfinity(destPos.z))
                {
                    return;
                }
                // Runs the game's warp RPC on all clients. The poof flag is passed through
                // unchanged.
                character.photonView.RPC("WarpPlayerRPC", RpcTarget.All, destPos, poof);
                _log?.LogInfo($"[MasterRelay:Warp] 已由房主代队友 actor={senderActorNr} ({character.characterName}) 执行原生 WarpPlayerRPC -> {destPos}");
            }
            catch (Exception ex)
            {
                _log?.LogWarning($"[MasterRelay:Warp] 执行房主权威传送异常 (actor={senderActorNr}): {ex.Message}");
            }
        }

        /// <summary>下一帧以请求者为持有者原生点燃信号弹；无请求者时使用回退颜色。</summary>
        private static IEnumerator IgniteFlareNativeNextFrameRoutine(Item spawned, Character requester, Color fallbackColor, Vector3 pos)
        {
            // Waits one frame after spawning. If the item was destroyed in that time, Unity's null
            // check ends the routine.
            yield return null;
            if (spawned == null)
            {
                yield break;
            }
            try
            {
                Flare flare = spawned.GetComponentInChildren<Flare>(true);
                Action_Flare action = spawned.GetComponentInChildren<Action_Flare>(true);
                // The holder is swapped to the requester only for the lighting call and restored
                // at the end.
                Character previousHolder = spawned.holderCharacter;
                if (requester != null)
                {
                    spawned.holderCharacter = requester;
                }
                else if (flare != null)
                {
                    // With no requester, the fallback colour is set on the flare before it is lit.
                    flare.flareColor = fallbackColor;
                }
                if (action != null)
                {
                    // The item's own action component is preferred. The flare is only lit directly
                    // when there is no action.
                    action.RunAction();
                }
                else if (flare != null)
                {
                    flare.LightFlare();
                }
                if (flare != null)
                {
                    if (requester == null)
                    {
                        // With no requester, the colour is written again after lighting, both to
                        // the component and to the item's Color data entry.
                        flare.flareColor = fallbackColor;
                        flare.GetData<ColorItemData>(DataEntryKey.Color).Value = fallbackColor;
                    }
                    TrySummonPeakHelicopterSafe(flare, pos);
                }
                // Plays the item's use sound at its position, if it has one.
                ItemUseFeedback feedback = spawned.GetComponentInChildren<ItemUseFeedback>(true);
                if (feedback != null && feedback.sfxUsed != null)
                {
                    feedback.sfxUsed.Play(spawned.transform.position);
                }
                spawned.holderCharacter = previousHolder;
            }
            catch { }
        }

        /// <summary>anchorPoint 落进地形时沿法线上抬 0.14，否则原位返回。</summary>
        public static Vector3 ResolveSafeRopeSpawnPos(Vector3 anchorPointPos, Vector3 surfaceNormal)
        {
            try
            {
                // Only terrain-map layers count as inside the ground.
                int mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
                // A normal shorter than about 0.03 is treated as straight up. Otherwise it is
                // normalized so the lift distance is exact.
                Vector3 normal = surfaceNormal.sqrMagnitude > 0.001f ? surfaceNormal.normalized : Vector3.up;
                // A sphere of radius 0.08 that overlaps terrain means the point is buried. For
                // example, a buried point at (0, 5, 0) with normal up moves to (0, 5.14, 0).
                if (Physics.CheckSphere(anchorPointPos, 0.08f, mask, QueryTriggerInteraction.Ignore))
                {
                    return anchorPointPos + normal * 0.14f;
                }
            }
            catch { }
            return anchorPointPos;
        }

        /// <summary>
        /// 权威部署锚定绳索：
        /// 1. 激活真实锚点并清 Ghost；
        /// 2. 等待绳段生成；
        /// 3. owner 移除首段残留的 ConfigurableJoint，再 AttachToAnchor_Rpc(targetSegments)；
        /// 4. spool 动画只插值可见段数，最后等待段数达到目标。
        /// </summary>
        public static System.Collections.IEnumerator DeployAnchoredRopeRoutine(
            Rope rope,
            PhotonView anchorPv,
            float targetSegments,
            float spoolOutTime)
        {
            // Needs a rope with a view and an anchor view. Otherwise the routine ends without
            // changing anything.
            if (rope == null || anchorPv == null || (rope.photonView == null))
            {
                yield break;
            }

            try
            {
                // Activates the anchor point again and clears Ghost, even though the spawn
                // branches already tried. Failures here do not stop the deployment.
                RopeAnchor anchorComp = anchorPv.GetComponent<RopeAnchor>();
                if (anchorComp != null)
                {
                    if (anchorComp.anchorPoint != null && !anchorComp.anchorPoint.gameObject.activeSelf)
                    {
                        anchorComp.anchorPoint.gameObject.SetActive(true);
                    }
                    anchorComp.Ghost = false;
                }
            }
            catch { }
            // The rope starts at one segment, so the spool below grows it from 1.
            rope.Segments = 1f;

            // 短暂等待绳段生成
            int waitFrames = 0;
            // Waits at most 10 frames for the first segment to appear. It carries on after that
            // even if none has.
            while (rope != null && rope.SegmentCount < 1 && waitFrames < 10)
            {
                waitFrames++;
                yield return null;
            }
            // The rope or anchor may have been destroyed during the wait, so both are checked
            // again before the attach RPC.
            if (rope == null || anchorPv == null || rope.photonView == null)
            {
                yield break;
            }

            // Only the rope's owner removes joints from the first segment. DestroyImmediate makes
            // sure they are gone before the attach RPC is sent in the same frame.
            if (rope.photonView.IsMine)
            {
                try
                {
                    List<Transform> ropeSegs = rope.GetRopeSegments();
                    if (ropeSegs != null && ropeSegs.Count > 0 && ropeSegs[0] != null)
                    {
                        ConfigurableJoint[] joints = ropeSegs[0].GetComponents<ConfigurableJoint>();
                        for (int ci = 0; ci < joints.Length; ci++)
                        {
                            if (joints[ci] != null) UnityEngine.Object.DestroyImmediate(joints[ci]);
                        }
                    }
                }
                catch { }
            }
            // Buffered to all, so players who join later attach the rope to the same anchor with
            // the same length.
            rope.photonView.RPC("AttachToAnchor_Rpc", RpcTarget.AllBuffered, anchorPv, targetSegments);

            yield return null;

            // 可见段数 spool 动画
            float elapsed = 0f;
            // The spool takes at least 0.45 s. For example, a spool time of 1 runs for one second,
            // and halfway the rope shows Lerp(1, 16, 0.5) = 8.5 segments.
            float duration = Mathf.Max(0.45f, spoolOutTime);
            while (rope != null && elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float companionRopeSpoolT = Mathf.Clamp01(elapsed / duration);
                rope.Segments = Mathf.Lerp(1f, targetSegments, companionRopeSpoolT);
                yield return null;
            }
            if (rope != null)
            {
                rope.Segments = targetSegments;
                float waitExtra = 0f;
                // After the spool, waits up to 2 more seconds until the real segment count reaches
                // the floor of the target, for example 16 for 16.5, and keeps reasserting the
                // target each frame.
                int expected = Mathf.Max(1, Mathf.FloorToInt(targetSegments));
                while (rope != null && rope.SegmentCount < expected && waitExtra < 2f)
                {
                    rope.Segments = targetSegments;
                    waitExtra += Time.deltaTime;
                    yield return null;
                }
            }
        }

        /// <summary>下一帧点燃物品上的炸药。</summary>
        private static IEnumerator LightDynamiteNextFrameRoutine(Item item)
        {
            // Waits one frame, then lights any dynamite under the item, including inactive
            // children. A destroyed item or a missing component does nothing.
            yield return null;
            if (item == null)
            {
                yield break;
            }
            try
            {
                item.GetComponentInChildren<Dynamite>(true)?.LightFlare();
            }
            catch { }
        }
    }
}

/*
 * Runs one use of a bag-held item through the game's own item code, as a coroutine on the
 * companion. It spawns a temporary networked copy of the prefab and sends the bag's instance data
 * to it by RPC. It then either feeds the copy to a target character, or drives its primary use as
 * if the local character held it, with a charge ring shown through feed-data RPCs.
 * _isFeedingInProgress stays true throughout, and the routine stops early if the target dies or
 * _hasItem and _prefabRef stop matching the prefab. Uses and fuel are compared before and after to
 * choose between clearing the slot, committing partial data or keeping the item, and then cleanup
 * of the temp object is scheduled.
 */
using System;
using System.Collections;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Peak;
using PeakCompanion.Network;
using PeakCompanion.UI;
using UnityEngine;

namespace PeakCompanion.Core;

public sealed partial class CompanionInventory : MonoBehaviour
{
    /// <summary>
    /// useFriendFeedPath chooses between Character.FeedItem on targetChar and a primary use held by
    /// local. On the primary path, holdDurationSec above 0.05 gives a fixed-length hold; otherwise
    /// the routine waits for finishedCast with a timeout. trackWorldAnchor with keepPhysics false
    /// moves the temp object every frame. role only changes the log label.
    /// </summary>
    private IEnumerator ExecuteNativeItemActionRoutine(
        Character local,
        Character targetChar,
        string role,
        ushort itemId,
        Item prefab,
        ItemInstanceData data,
        ItemInfoDto info,
        Vector3 spawnPos,
        Quaternion spawnRot,
        bool keepVisibleInWorld,
        bool keepPhysics,
        bool keepAliveForever,
        bool trackWorldAnchor,
        bool useFriendFeedPath,
        float holdDurationSec,
        float postCleanupDelaySec,
        bool showFeedRing,
        string expressionOnStart,
        string emoteOnStart)
    {
        // Reset to false at each yield break and at the end, so other code can tell a use is
        // running.
        _isFeedingInProgress = true;
        string itemName = info != null ? info.Name : GetSafeItemName(prefab, null);
        // Read from the prefab, not the spawned copy; the outcome block uses it to decide whether
        // a friend feed takes one use or the whole item.
        bool hasReduceUses = prefab != null && prefab.GetComponentInChildren<Action_ReduceUses>(true) != null;
        // The item counts as consumable if any of the three consume-style actions sits anywhere in
        // the prefab, inactive children included.
        bool isConsumable = prefab != null && (prefab.GetComponentInChildren<Action_Consume>(true) != null
            || prefab.GetComponentInChildren<Action_ConsumeAndSpawn>(true) != null
            || prefab.GetComponentInChildren<Action_SpawnGuidebookPage>(true) != null);
        bool isBingBong = prefab != null && prefab.GetComponentInChildren<Action_AskBingBong>(true) != null;
        // The side is resolved once from the main camera, so the whole display stays on one side;
        // for other items the value is 1 and goes unused.
        float bingBongSideSign = isBingBong ? ResolveBingBongSideSign(ScoutCamera.ResolveMainCamera()) : 1f;
        float bingBongPhase = 0f;
        GameObject ownerWorldGoForCleanup = null;
        Item ownerNetItem = null;
        bool ownerPhotonFeedRpcSent = false;
        // The same key goes with both SendFeedDataRPC and RemoveFeedDataRPC, so the ring that is
        // added is the one removed. Example: ViewID 1001 gives -(1001 + 1000) = -2001; with no
        // local view the key is -999.
        int feedDataKey = local != null && local.photonView != null
            ? -(Mathf.Abs(local.photonView.ViewID) + 1000)
            : -999;

        // Face and emote errors are swallowed, so a cosmetic failure cannot stop the use.
        try
        {
            var selfMono = GetComponent<CompanionController>();
            if (selfMono != null)
            {
                // The expression lasts at least 2.8 s or the hold plus 2.2 s: a 1.0 s hold gives
                // max(2.8, 3.2) = 3.2 s.
                selfMono.SetExpressionTimed(expressionOnStart, Mathf.Max(2.8f, holdDurationSec + 2.2f), true, true);
            }
            if (!string.IsNullOrEmpty(emoteOnStart) && selfMono != null)
                selfMono.TriggerEmote(emoteOnStart, 0.75f, 0.85f);
        }
        catch { }

        // -1 marks an unknown value; the matching Had flag says whether the before-value was
        // actually read.
        int ownerFeedUsesBefore = -1;
        float ownerFeedFuelBefore = -1f;
        bool ownerFeedUsesHad = false;
        bool ownerFeedFuelHad = false;

        try
        {
            // Any earlier Bing Bong display is removed before a new one is spawned, and the new
            // one is then tracked in _activeBingBongTempGo.
            if (isBingBong)
                CleanupActiveBingBongDisplay();
            ownerWorldGoForCleanup = SpawnHiddenTempNetworkedItem(prefab, spawnPos, spawnRot, out ownerNetItem, keepVisibleInWorld, keepPhysics);
            if (ownerWorldGoForCleanup != null && isBingBong)
            {
                _activeBingBongTempGo = ownerWorldGoForCleanup;
                ownerWorldGoForCleanup.transform.localScale = Vector3.one * 0.12f;
            }

            if (ownerWorldGoForCleanup != null && ownerNetItem != null && ownerNetItem.photonView != null)
            {
                // The before-values come from the same data that is sent, so they describe the
                // bag's state at the start of the use.
                ItemInstanceData ownerFeedSyncedData = PrepareSyncedInstanceData(prefab, data);
                ownerFeedUsesHad = TryReadRemainingUses(ownerFeedSyncedData, out ownerFeedUsesBefore);
                ownerFeedFuelHad = TryReadFuel(ownerFeedSyncedData, out ownerFeedFuelBefore);
                // RpcTarget.All applies the bag's data to the copy on every client, this one
                // included.
                ownerNetItem.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, ownerFeedSyncedData);
            }
        }
        catch (Exception ex)
        {
            _log?.LogWarning("[Bag:NativeUse] 准备原生联网道具「" + itemName + "」异常: " + ex.Message);
            // Nulling the item forces the abort check below to discard the half-made copy.
            ownerNetItem = null;
        }

        // If spawning or networking failed, the copy is destroyed through Photon, with a local
        // Destroy when that throws, and nothing is used.
        if (ownerWorldGoForCleanup == null || ownerNetItem == null || ownerNetItem.photonView == null)
        {
            if (ownerWorldGoForCleanup != null)
            {
                try { PhotonNetwork.Destroy(ownerWorldGoForCleanup); }
                catch { UnityEngine.Object.Destroy(ownerWorldGoForCleanup); }
            }
            _isFeedingInProgress = false;
            yield break;
        }

        // One frame passes before the copy is used. The target and the bag can change during it,
        // so the checks below run again.
        yield return null;

        // Items with a raycast-spawn action also wait for a physics step.
        if (prefab != null && prefab.GetComponentInChildren<Peak.Action_RaycastSpawnSomething>(true) != null)
        {
            yield return new WaitForFixedUpdate();
        }

        // This runs again after the waits: the target must be alive and the bag must still hold
        // this same prefab, or the copy is thrown away.
        if (ownerNetItem == null || ownerWorldGoForCleanup == null
            || targetChar == null || targetChar.data == null || targetChar.data.dead
            || !_hasItem || _prefabRef != prefab)
        {
            if (ownerWorldGoForCleanup != null)
            {
                try { PhotonNetwork.Destroy(ownerWorldGoForCleanup); }
                catch { UnityEngine.Object.Destroy(ownerWorldGoForCleanup); }
            }
            _isFeedingInProgress = false;
            yield break;
        }

        // If the synced data had no uses or fuel, the live copy's data is read as a fallback.
        if (!ownerFeedUsesHad)
            ownerFeedUsesHad = TryReadRemainingUses(ownerNetItem.data, out ownerFeedUsesBefore);
        if (!ownerFeedFuelHad)
            ownerFeedFuelHad = TryReadFuel(ownerNetItem.data, out ownerFeedFuelBefore);

        // An empty bugle cannot be used: drop the temp copy and empty the slot.
        var bugle = ownerNetItem.GetComponentInChildren<MagicBugle>(true);
        // The threshold is at least 0.02: with an initialTootCost of 0.01, a bugle holding 0.015
        // fuel is discarded.
        if (bugle != null && bugle.currentFuel < Mathf.Max(0.02f, bugle.initialTootCost))
        {
            try { PhotonNetwork.Destroy(ownerWorldGoForCleanup); }
            catch { UnityEngine.Object.Destroy(ownerWorldGoForCleanup); }
            ClearSlot(true);
            _isFeedingInProgress = false;
            yield break;
        }

        bool successPath = false;
        // With keepAliveForever, or for biome-warp items, a successful use always counts as
        // consuming the item.
        bool forceConsumed = keepAliveForever
            || ownerNetItem.GetComponentInChildren<Action_WarpToBiome>(true) != null;
        float friendChargeSec;

        if (useFriendFeedPath)
        {
            // The ring length is totalSecondaryUsingTime clamped to 0.55–1.45 s: 2.0 becomes 1.45,
            // and 0.05 falls back to 1.0. With showFeedRing false it is 0, so no RPC is sent and
            // there is no wait.
            friendChargeSec = showFeedRing
                ? (ownerNetItem.totalSecondaryUsingTime > 0.1f
                    ? Mathf.Clamp(ownerNetItem.totalSecondaryUsingTime, 0.55f, 1.45f)
                    : 1.0f)
                : 0f;

            try
            {
                // The ring is keyed to the target's view, so it shows on the character being fed.
                if (friendChargeSec > 0.05f && targetChar.photonView != null)
                {
                    try
                    {
                        ownerNetItem.photonView.RPC(
                            "SendFeedDataRPC",
                            RpcTarget.All,
                            feedDataKey,
                            targetChar.photonView.ViewID,
                            (int)itemId,
                            friendChargeSec);
                        // The flag is recorded so the finally block removes only a ring that was
                        // actually sent.
                        ownerPhotonFeedRpcSent = true;
                    }
                    catch { }

                    float chargeT = 0f;
                    // The charge loop counts frame time and stops early if the target dies or the
                    // bag changes; the check after it decides whether the feed still happens.
                    while (chargeT < friendChargeSec)
                    {
                        if (targetChar == null || targetChar.data == null || targetChar.data.dead
                            || !_hasItem || _prefabRef != prefab || ownerNetItem == null)
                            break;
                        chargeT += Time.deltaTime;
                        yield return null;
                    }
                }
            }
            finally
            {
                // Runs whether the charge finished or broke off, so the ring never stays on other
                // clients.
                if (ownerPhotonFeedRpcSent && ownerNetItem != null && ownerNetItem.photonView != null)
                {
                    try { ownerNetItem.photonView.RPC("RemoveFeedDataRPC", RpcTarget.All, feedDataKey); }
                    catch { }
                    ownerPhotonFeedRpcSent = false;
                }
            }

            Peak.IExtraFeedBehavior extraFeed;
            // The same conditions are checked again, because the charge loop may have stopped
            // early for any of them.
            if (ownerNetItem != null
                && targetChar != null && targetChar.data != null
                && !targetChar.data.dead && _hasItem && _prefabRef == prefab)
            {
                try
                {
                    // The local character is set as holder before FeederAction and FeedItem run on
                    // the copy.
                    if (local != null)
                        ownerNetItem.holderCharacter = local;

                    // The extra feed behaviour runs only while the feeder is alive, and its errors
                    // are ignored so FeedItem still runs.
                    if (ownerNetItem.TryGetComponent<Peak.IExtraFeedBehavior>(out extraFeed)
                        && local != null && local.data != null && !local.data.dead)
                    {
                        try { extraFeed.FeederAction(local, targetChar); }
                        catch { }
                    }

                    // successPath is set only if FeedItem and the sound both return without
                    // throwing.
                    targetChar.FeedItem(ownerNetItem);
                    PlayItemUsedSfx(prefab, targetChar.Head);
                    successPath = true;
                }
                catch (Exception ex)
                {
                    _log?.LogWarning("[Bag:NativeFeed] 调用原版 Character.FeedItem 异常: " + ex.Message);
                }
            }

            if (successPath)
            {
                // The routine waits at most 0.35 s for a sign of use: the copy is consuming, its
                // object is inactive, or its uses count changed. The outcome block then reads the
                // same fields.
                float consumedWaitMax = 0.35f;
                float consumedWaitT = 0f;
                while (consumedWaitT < consumedWaitMax)
                {
                    if (ownerNetItem == null)
                        break;
                    bool consumed = ownerNetItem.consuming || !ownerNetItem.gameObject.activeSelf;
                    bool usesChanged = ownerFeedUsesHad
                        && TryReadRemainingUses(ownerNetItem.data, out int usesAfter)
                        && usesAfter != ownerFeedUsesBefore;
                    if (consumed || usesChanged)
                        break;
                    consumedWaitT += Time.deltaTime;
                    yield return null;
                }
            }
        }
        else
        {
            // The self-use ring comes from usingTimePrimary clamped to 0.55–1.85 s, with 0.75 s
            // when that time is 0.1 or less.
            friendChargeSec = showFeedRing
                ? (ownerNetItem.usingTimePrimary > 0.1f
                    ? Mathf.Clamp(ownerNetItem.usingTimePrimary, 0.55f, 1.85f)
                    : 0.75f)
                : 0f;

            try
            {
                // The copy is used as if local held it, with any override holder cleared.
                ownerNetItem.holderCharacter = local;
                ownerNetItem.overrideHolderCharacter = null;
                // The ring is keyed to the local character's view.
                if (friendChargeSec > 0.05f && local != null && local.photonView != null)
                {
                    try
                    {
                        ownerNetItem.photonView.RPC(
                            "SendFeedDataRPC",
                            RpcTarget.All,
                            feedDataKey,
                            local.photonView.ViewID,
                            (int)itemId,
                            friendChargeSec);
                        ownerPhotonFeedRpcSent = true;
                    }
                    catch { }
                }

                var friendWarpConsume = ownerNetItem.GetComponentInChildren<Action_WarpToRandomPlayer>(true);
                // The warp goes through the master only for a random-player warp item, inside an
                // online room, when this client is not master and the master reports CapWarpRelay.
                bool ownerWarpViaModdedMaster = friendWarpConsume != null
                    && PhotonSync.Instance != null
                    && PhotonSync.Instance.IsInOnlineRoom
                    && !PhotonNetwork.IsMasterClient
                    && PhotonSync.Instance.IsMasterClientModded(PhotonSync.CapWarpRelay);

                if (ownerWarpViaModdedMaster)
                {
                    float ownerWarpAnimSec = ownerNetItem.usingTimePrimary > 0.05f
                        ? ownerNetItem.usingTimePrimary
                        : 0.75f;
                    try { ownerNetItem.StartUsePrimary(); }
                    catch (Exception ex)
                    {
                        _log?.LogWarning("[Bag:NativeUse] StartUsePrimary 异常: " + ex.Message);
                    }
                    float ownerFinishWaity = 0f;
                    // The use animation plays to 96% of its length, e.g. 0.96 s for 1.0 s, and the
                    // warp itself is then requested from the master.
                    while (ownerFinishWaity < ownerWarpAnimSec * 0.96f
                        && ownerNetItem != null
                        && local != null && !local.data.dead)
                    {
                        ownerFinishWaity += Time.deltaTime;
                        try { ownerNetItem.ContinueUsePrimary(); }
                        catch { break; }
                        yield return null;
                    }
                    // If no teammate meets minimumDistance, successPath stays false and no use is
                    // taken.
                    var ownerWarpPick = PickEligibleWarpTeammate(local, friendWarpConsume.minimumDistance);
                    if (ownerWarpPick != null)
                    {
                        try
                        {
                            if (friendWarpConsume.warpSFX != null)
                                foreach (var sfx in friendWarpConsume.warpSFX)
                                    sfx?.Play(default);
                        }
                        catch { }
                        PhotonSync.Instance.RequestMasterWarpPlayer(ownerWarpPick.Center, true);
                        // ReduceUses and Consume run directly on the copy, so the before/after
                        // comparison below sees the change.
                        var reduceUsesW = ownerNetItem.GetComponentInChildren<Action_ReduceUses>(true);
                        if (reduceUsesW != null)
                        {
                            try { reduceUsesW.RunAction(); }
                            catch { }
                        }
                        var consumeW = ownerNetItem.GetComponentInChildren<Action_Consume>(true);
                        if (consumeW != null)
                        {
                            try { consumeW.RunAction(); }
                            catch { }
                        }
                        successPath = true;
                    }
                }
                else
                {
                    // The extra wait only applies when a ring is shown and the item has no primary
                    // use time of its own; it makes the ring's length visible before the use
                    // starts.
                    if (friendChargeSec > 0.05f && ownerNetItem.usingTimePrimary <= 0.05f)
                    {
                        float ownerHoldWaity = 0f;
                        while (ownerHoldWaity < friendChargeSec
                            && ownerNetItem != null
                            && local != null && !local.data.dead
                            && _hasItem && _prefabRef == prefab)
                        {
                            ownerHoldWaity += Time.deltaTime;
                            yield return null;
                        }
                    }

                    if (ownerNetItem != null && local != null
                        && !local.data.dead
                        && _hasItem && _prefabRef == prefab)
                    {
                        try { ownerNetItem.StartUsePrimary(); }
                        catch (Exception ex)
                        {
                            _log?.LogWarning("[Bag:NativeUse] StartUsePrimary 异常（「" + itemName + "」）: " + ex.Message);
                        }

                        // Two modes: a fixed hold of holdDurationSec, or waiting until the item
                        // reports a finished cast.
                        if (holdDurationSec > 0.05f)
                        {
                            float holdWaity = 0f;
                            while (holdWaity < holdDurationSec
                                && ownerNetItem != null
                                && local != null && !local.data.dead)
                            {
                                if (trackWorldAnchor && !keepPhysics && ownerWorldGoForCleanup != null)
                                {
                                    // The copy follows the companion while it is within 5.5 units
                                    // of the local character; otherwise it sits 0.35 above the
                                    // character's head.
                                    Vector3 liveSource = Vector3.Distance(transform.position, local.Center) <= 5.5f
                                        ? transform.position
                                        : local.Head + Vector3.up * 0.35f;
                                    ownerWorldGoForCleanup.transform.position = liveSource;
                                    if (ownerNetItem.rig != null)
                                        ownerNetItem.rig.position = liveSource;
                                }

                                try { ownerNetItem.ContinueUsePrimary(); }
                                catch (Exception ex)
                                {
                                    _log?.LogWarning("[Bag:NativeUse] ContinueUsePrimary 异常（「" + itemName + "」）: " + ex.Message);
                                    break;
                                }

                                // Success is counted once a ContinueUsePrimary call returns. The
                                // hold ends early when the copy is consuming, inactive, or a bugle
                                // is down to 0.02 fuel.
                                successPath = true;
                                if (ownerNetItem.consuming || !ownerNetItem.gameObject.activeSelf
                                    || (bugle != null && bugle.currentFuel <= 0.02f))
                                    break;

                                holdWaity += Time.deltaTime;
                                yield return null;
                            }
                        }
                        else
                        {
                            // Timeout example: usingTimePrimary 1.0 gives max(3.5, 2.5) = 3.5 s,
                            // and 3.0 gives 4.5 s.
                            float warpTimeoutSec = Mathf.Max(3.5f, ownerNetItem.usingTimePrimary + 1.5f);
                            float waity = 0f;
                            while (waity < warpTimeoutSec
                                && ownerNetItem != null
                                && local != null && !local.data.dead)
                            {
                                if (trackWorldAnchor && !keepPhysics && ownerWorldGoForCleanup != null)
                                {
                                    // The Bing Bong display advances its phase each frame, keeping
                                    // the side chosen at the start.
                                    if (isBingBong)
                                    {
                                        bingBongPhase += Time.deltaTime;
                                        ApplyBingBongDisplayFrame(
                                            ownerWorldGoForCleanup,
                                            ownerNetItem,
                                            ScoutCamera.ResolveMainCamera(),
                                            bingBongSideSign,
                                            bingBongPhase,
                                            1.0f);
                                    }
                                    else
                                    {
                                        Vector3 liveSource = local.Head + Vector3.up * 0.25f;
                                        ownerWorldGoForCleanup.transform.position = liveSource;
                                        if (ownerNetItem.rig != null)
                                            ownerNetItem.rig.position = liveSource;
                                    }
                                }

                                try { ownerNetItem.ContinueUsePrimary(); }
                                catch (Exception ex)
                                {
                                    _log?.LogWarning("[Bag:NativeUse] ContinueUsePrimary 异常（「" + itemName + "」）: " + ex.Message);
                                    break;
                                }

                                // Only finishedCast, consuming or an inactive object count as
                                // success; reaching the timeout leaves successPath false.
                                if (ownerNetItem.finishedCast || ownerNetItem.consuming || !ownerNetItem.gameObject.activeSelf)
                                {
                                    successPath = true;
                                    break;
                                }

                                waity += Time.deltaTime;
                                yield return null;
                            }
                        }
                    }
                }
            }
            finally
            {
                if (ownerPhotonFeedRpcSent && ownerNetItem != null && ownerNetItem.photonView != null)
                {
                    try { ownerNetItem.photonView.RPC("RemoveFeedDataRPC", RpcTarget.All, feedDataKey); }
                    catch { }
                    ownerPhotonFeedRpcSent = false;
                }
            }

            // One more frame passes after the ring is removed, before the copy's use state is
            // checked.
            yield return null;

            // Ensure local item use is stopped (clean state, no leftover owner-side charge loop).
            if (ownerNetItem != null && ownerNetItem.isUsingPrimary)
            {
                // The cancel callback runs before the flag is cleared.
                try { ownerNetItem.OnPrimaryCancelled?.Invoke(); } catch { }
                ownerNetItem.isUsingPrimary = false;
            }
        }

        // The outcome is only worked out when the use succeeded and the bag still holds the same
        // prefab.
        if (successPath && _hasItem && _prefabRef == prefab)
        {
            bool consumedByUse = forceConsumed
                || ownerNetItem == null
                || ownerNetItem.consuming
                || !ownerNetItem.gameObject.activeSelf;
            bool partialStateChanged = false;
            bool bagDataReduced = false;

            // A changed uses count marks a partial change. Zero uses consumes the item when the
            // prefab has no ReduceUses, when ReduceUses has consumeOnFullyUsed, or when the item
            // is consumable.
            if (!consumedByUse && ownerNetItem != null && ownerNetItem.data != null)
            {
                if (TryReadRemainingUses(ownerNetItem.data, out int usesAfter))
                {
                    if (ownerFeedUsesHad && usesAfter != ownerFeedUsesBefore)
                        partialStateChanged = true;
                    if (usesAfter <= 0)
                    {
                        var uses = prefab.GetComponentInChildren<Action_ReduceUses>(true);
                        if ((uses == null || uses.consumeOnFullyUsed) || isConsumable)
                            consumedByUse = true;
                    }
                }
                // Bugle fuel counts as changed if there was no before-value or it moved by more
                // than 0.005: 0.5 going to 0.3 is partial, and anything at or below 0.05 consumes
                // the item.
                if (bugle != null && TryReadFuel(ownerNetItem.data, out float fuelAfter))
                {
                    if (!ownerFeedFuelHad || Mathf.Abs(fuelAfter - ownerFeedFuelBefore) > 0.005f)
                        partialStateChanged = true;
                    if (fuelAfter <= 0.05f)
                        consumedByUse = true;
                }
            }

            // On the friend path, if the copy shows no change, the use is charged to the bag
            // itself.
            if (useFriendFeedPath && !consumedByUse && !partialStateChanged)
            {
                if (isConsumable && !hasReduceUses)
                    consumedByUse = true;
                else if (hasReduceUses)
                {
                    // The bag's own _itemData loses one use. If the item is not cleared,
                    // bagDataReduced stops the copy's data from overwriting that reduction.
                    consumedByUse = ConsumeOneUseOrClear(prefab, _itemData);
                    partialStateChanged = !consumedByUse;
                    bagDataReduced = partialStateChanged;
                }
            }
            // Only the exact role "player" gets the player label; any other role names the target
            // teammate.
            string useOwnerLabel = role == "player" ? "玩家" : "队友 " + targetChar.characterName;
            if (consumedByUse)
            {
                // The slot is emptied because the item was used up.
                ClearSlot(true);
                _log?.LogInfo("[Bag:NativeUse] 已按原版原生方式对" + useOwnerLabel + "完成使用「" + itemName + "」（已消耗）");
            }
            else if (partialStateChanged && ownerNetItem != null && ownerNetItem.data != null)
            {
                // Unless the bag's own data already had a use taken, the bag copies the copy's live
                // data, so the next use starts from the reduced uses or fuel.
                if (!bagDataReduced)
                    _itemData = ownerNetItem.data.Copy();
                // Runs after _itemData is updated; the log then reads the refreshed _cachedInfo.
                CommitPartialUseChange();
                _log?.LogInfo(string.Format(
                    "[Bag:NativeUse] 已按原版原生方式对{0}使用「{1}」（剩余次数={2}，燃料={3:0.##}）",
                    useOwnerLabel,
                    itemName,
                    _cachedInfo?.UsesRemaining,
                    _cachedInfo?.Fuel));
            }
            else
            {
                // Neither consumed nor changed, so the item stays in the bag unchanged.
                _log?.LogInfo("[Bag:NativeUse] 已按原版原生方式对" + useOwnerLabel + "触发「" + itemName + "」（可重复使用，保留在背包）");
            }
        }

        // Cleared before cleanup is scheduled, because cleanup runs in separate coroutines after a
        // delay.
        _isFeedingInProgress = false;

        // With keepAliveForever, the temp object stays in the world.
        if (!keepAliveForever && ownerWorldGoForCleanup != null)
        {
            if (isBingBong)
            {
                _activeBingBongTempGo = ownerWorldGoForCleanup;
                // The Bing Bong cleanup gets the last phase and side sign so its display carries
                // on, and its handle is stored in _activeBingBongCleanupRoutine.
                _activeBingBongCleanupRoutine = StartCoroutine(
                    TrackAndCleanupTempItemRoutine(
                        ownerWorldGoForCleanup,
                        postCleanupDelaySec,
                        bingBongSideSign,
                        bingBongPhase));
            }
            else
            {
                // Other items are removed after postCleanupDelaySec.
                StartCoroutine(CleanupTempNetworkedObjectDelayed(ownerWorldGoForCleanup, postCleanupDelaySec));
            }
        }
    }
}

/*
 * Drives the companion through one prank throw as a coroutine. It flies to a chosen ground item or
 * item shell, takes control of it, and carries it to a spot with a clear arc to the target. There
 * it winds up, checks the arc again and launches the item with the computed velocity. On a
 * non-master client it either relays Grab, Move, ReleaseThrow and DropCancel phases to a modded
 * master, or takes Photon ownership and moves the item itself. A try/finally resets the shared
 * prank fields on every exit and drops any item still being carried. The full cooldown is
 * committed only once the final arc check passes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;
using PeakCompanion.Audio;
using PeakCompanion.Network;
using PeakCompanion.UI;

namespace PeakCompanion.Core
{
    public sealed partial class CompanionPrankController : MonoBehaviour
    {
        /// <summary>
        /// Runs as a coroutine started elsewhere. isOnlineToolCall controls whether aborts emit an
        /// outcome message and whether a successful throw starts outcome monitoring. A
        /// commitCooldownSec of 0.05 or less never sets a cooldown.
        /// </summary>
        private IEnumerator PrankPickupAndThrowRoutine(Character local, Character target, string targetLabel, PrankItemCandidate picked, bool allowChaotic, float commitCooldownSec, bool isOnlineToolCall)
        {
            // These flags are set before any yield, so the finally block below restores them even
            // when the routine stops at its first check.
            _isExecutingPrank = true;
            _hasPrankLookTarget = false;
            _carriedPrankItem = null;
            Item itemToPickUp = picked.Item;
            FakeItem sourceFakeItem = picked.SourceFakeItem;
            // Holds the shell's transform for the duration of the prank and is cleared in finally;
            // null when the candidate is a real item.
            _ignoredSourceFakeTf = sourceFakeItem != null ? sourceFakeItem.transform : null;
            string targetDesc = FormatTargetDesc(target, targetLabel);
            // True for master and non-master alike whenever the local player is in an online room;
            // the master case is separated out later with IsMasterClient checks.
            bool clientMode = PhotonSync.Instance != null && PhotonSync.Instance.IsInOnlineRoom;
            // Two-phase mode: a non-master client in an online room, with a master that reports
            // IsMasterClientModded(CapPrankRelay). The master then moves the item; this client only sends it
            // control messages.
            bool clientTwoPhaseConsume = clientMode && !PhotonNetwork.IsMasterClient && PhotonSync.Instance.IsMasterClientModded(PhotonSync.CapPrankRelay);
            // -1 stands for "no network view", and every relay message below is gated on
            // pickupViewId > 0.
            int pickupViewId = itemToPickUp != null && itemToPickUp.photonView != null ? itemToPickUp.photonView.ViewID : -1;
            // True while the master moves the item on this client's behalf; if still true when the
            // routine ends, finally sends a DropCancel phase.
            bool clientRelayOwned = false;
            // True only when this non-master client holds Photon ownership of the carried item, so
            // the drop path in finally can hand it back to the master.
            bool clientOwnsCarriedView = false;
            // Relay messages are throttled to one per 0.08 s, about 12 per second, while the local
            // transform is still updated every frame.
            float nextCarryRelayAt = 0f;

            try
            {
                _controller?.SetExpressionTimed("excited", 4.5f, true, true);
                // The approach lasts at most 1.7 s; on timeout the routine goes on to the grab
                // even if it never got within 0.62 m.
                float reachEnd = Time.unscaledTime + 1.7f;
                while (Time.unscaledTime < reachEnd)
                {
                    // A stun ends the prank silently: no abort message and no cooldown.
                    if (_controller != null
                        && _controller.InteractionState == CompanionInteractionState.StunnedPhysics)
                    {
                        yield break;
                    }

                    // Leaving here sets no cooldown, as the log text notes, so another prank can
                    // be picked at once.
                    if (!picked.IsStillAvailable())
                    {
                        _log?.LogInfo($"[Prank:Throw] 目标道具「{picked.DisplayName}」在飞去途中已被捡走或失效，取消本次整活（未消耗冷却）。");
                        EmitOnlineAbortOutcome(isOnlineToolCall, $"{Loc.Name}飞过去时地上的「{picked.DisplayName}」已被拿走，取消本次投掷。");
                        yield break;
                    }

                    // Only this approach loop treats a dead target as a reason to stop; the later
                    // checks test for null target or data only.
                    if (target == null || target.data == null || target.data.dead)
                    {
                        yield break;
                    }

                    // The source position is re-read each frame, so the hover point follows an
                    // item that is still moving. The hover point is 0.34 m above it.
                    Vector3 sourcePos = picked.SourcePosition;
                    Vector3 hoverPos = sourcePos + Vector3.up * 0.34f;
                    _prankFlyTargetPos = hoverPos;
                    _prankLookTargetPos = sourcePos;
                    _hasPrankLookTarget = true;
                    if (Vector3.Distance(transform.position, hoverPos) <= 0.62f) break;
                    yield return null;
                }

                // Repeated after the loop because the loop can also end by timeout, which skips
                // its per-frame checks.
                if (_controller != null
                    && _controller.InteractionState == CompanionInteractionState.StunnedPhysics)
                {
                    yield break;
                }

                if (!picked.IsStillAvailable())
                {
                    EmitOnlineAbortOutcome(isOnlineToolCall, $"{Loc.Name}没能捡到「{picked.DisplayName}」，取消本次投掷。");
                    yield break;
                }

                if (target == null || target.data == null)
                {
                    yield break;
                }

                // The grab pose sits 0.36 m toward the target's head and 0.08 m up. A vector
                // shorter than 0.1 m (squared length 0.01) falls back to the companion's forward
                // axis so Normalize never gets a near-zero vector.
                Vector3 throwInsideAim = target.Head - transform.position;
                if (throwInsideAim.sqrMagnitude < 0.01f) throwInsideAim = transform.forward;
                throwInsideAim.Normalize();
                Vector3 throwInsideSpawn = transform.position + throwInsideAim * 0.36f + Vector3.up * 0.08f;
                Quaternion throwInsideRot = Quaternion.LookRotation(throwInsideAim, Vector3.up);

                // Taken when the candidate exists only as a shell, with no real Item yet.
                if (itemToPickUp == null && sourceFakeItem != null)
                {
                    // 只有 FakeItem 壳子：现场扒壳生成真实 Item 再投掷。
                    Item realPrefab = sourceFakeItem.realItemPrefab;
                    if (realPrefab == null)
                    {
                        EmitOnlineAbortOutcome(isOnlineToolCall, $"{Loc.Name}没能从「{picked.DisplayName}」里挖出道具，取消本次投掷。");
                        yield break;
                    }
                    // A master reporting CapFakeItemConsume spawns the real item itself; this
                    // client waits for the callback and then for the new view to appear locally.
                    if (clientMode && !PhotonNetwork.IsMasterClient
                        && PhotonSync.Instance.IsMasterClientModded(PhotonSync.CapFakeItemConsume))
                    {
                        bool consumeDone = false;
                        bool consumeOk = false;
                        int spawnedVid = -1;
                        // A false return means the request was not sent, so the callback will
                        // never fire and the routine aborts at once.
                        if (!PhotonSync.Instance.RequestMasterConsumeFakeItem(
                            sourceFakeItem.index, throwInsideSpawn, throwInsideRot, (ok, vid) =>
                            {
                                consumeDone = true;
                                consumeOk = ok;
                                spawnedVid = vid;
                            }))
                        {
                            EmitOnlineAbortOutcome(isOnlineToolCall, $"{Loc.Name}没能挖出「{picked.DisplayName}」，取消本次投掷。");
                            yield break;
                        }
                        // Waits up to 2.6 s for the callback; on timeout consumeOk stays false and
                        // the check below aborts.
                        float spawnGateDeadline = Time.unscaledTime + 2.6f;
                        while (!consumeDone && Time.unscaledTime < spawnGateDeadline)
                        {
                            if (_controller != null
                                && _controller.InteractionState == CompanionInteractionState.StunnedPhysics)
                            {
                                yield break;
                            }
                            yield return null;
                        }
                        // A successful callback with a view id of zero or less is treated the same
                        // as a failure.
                        if (!consumeOk || spawnedVid <= 0)
                        {
                            EmitOnlineAbortOutcome(isOnlineToolCall, $"{Loc.Name}飞过去时「{picked.DisplayName}」已被拿走，取消本次投掷。");
                            yield break;
                        }
                        // The spawned view may not exist on this client yet; it is polled each
                        // frame for up to 0.9 s.
                        float relayDeadline = Time.unscaledTime + 0.9f;
                        while (itemToPickUp == null && Time.unscaledTime < relayDeadline)
                        {
                            PhotonView spawnedPv = PhotonNetwork.GetPhotonView(spawnedVid);
                            if (spawnedPv != null) itemToPickUp = spawnedPv.GetComponent<Item>();
                            if (itemToPickUp == null)
                            {
                                yield return null;
                            }
                        }
                        if (itemToPickUp == null)
                        {
                            EmitOnlineAbortOutcome(isOnlineToolCall, $"{Loc.Name}挖出的「{picked.DisplayName}」同步超时，已取消投掷。");
                            yield break;
                        }
                        // From here the master owns the movement, so clientRelayOwned is set and
                        // finally will cancel the carry if the throw does not happen.
                        _carriedPrankItem = itemToPickUp;
                        pickupViewId = spawnedVid;
                        clientRelayOwned = true;
                        nextCarryRelayAt = Time.unscaledTime + 0.08f;
                        // Setting the local transform shows the item in the companion's grip
                        // without waiting for the master's first update.
                        itemToPickUp.transform.position = throwInsideSpawn;
                        itemToPickUp.transform.rotation = throwInsideRot;
                    }
                    else
                    {
                        // Used by the master, offline play, or a master without the consume
                        // capability. The shell is marked picked up by RPC to all in an online
                        // room, or locally otherwise. Errors are swallowed so the spawn is still
                        // attempted.
                        try
                        {
                            FakeItemManager itemManager = FakeItemManager.Instance;
                            if (clientMode && itemManager != null && itemManager.photonView != null)
                                itemManager.photonView.RPC(nameof(FakeItemManager.RPC_FakeItemPickupSuccess), RpcTarget.All, sourceFakeItem.index);
                            else sourceFakeItem.PickUpVisibly();
                        }
                        catch
                        {
                            // ignore
                        }

                        // Clone suffixes are stripped so the spawn call gets the prefab's plain
                        // name, e.g. "Foo(Clone) " becomes "Foo".
                        string extractedName = realPrefab.name.Replace("(Clone)", string.Empty).Trim();
                        itemToPickUp = MasterItemRelay.SpawnRoomWorldItem(extractedName, null, throwInsideSpawn, throwInsideRot, out string spawnErr);
                        if (itemToPickUp == null)
                        {
                            _log?.LogWarning($"[Prank:FakeItem] 从「{picked.DisplayName}」生成实体道具 {extractedName} 失败: {spawnErr}");
                            EmitOnlineAbortOutcome(isOnlineToolCall, $"{Loc.Name}没能从「{picked.DisplayName}」挖出道具，取消本次投掷。");
                            yield break;
                        }

                        _carriedPrankItem = itemToPickUp;
                        pickupViewId = itemToPickUp.photonView != null ? itemToPickUp.photonView.ViewID : -1;
                        // Recorded only for a non-master client that ends up owning the spawned
                        // view; finally uses it to decide whether to schedule a handover.
                        clientOwnsCarriedView = clientMode
                            && !PhotonNetwork.IsMasterClient
                            && itemToPickUp.photonView != null
                            && itemToPickUp.photonView.IsMine;
                        // The item is made kinematic at the grab pose so physics does not pull it
                        // away while it is carried.
                        PrepareMobForBallisticFlight(itemToPickUp, true);
                        TrySetItemKinematicNetworked(itemToPickUp, true, throwInsideSpawn, throwInsideRot);
                        nextCarryRelayAt = Time.unscaledTime + 0.08f;
                        _log?.LogInfo($"[Prank:FakeItem] {Loc.Name}从「{picked.DisplayName}」现挖出「{extractedName}」准备投掷！");
                    }
                }
                else
                {
                    // Taken for a real item already lying on the ground.
                    _carriedPrankItem = itemToPickUp;
                    pickupViewId = itemToPickUp.photonView != null ? itemToPickUp.photonView.ViewID : -1;
                    // Two-phase relay needs a valid view id; an item without one falls through to
                    // the local path.
                    if (clientTwoPhaseConsume && pickupViewId > 0)
                    {
                        // The Grab phase asks the master to take the item at the grab pose;
                        // velocities are zero because nothing is thrown yet.
                        PhotonSync.Instance.SendMasterPrankControl(
                            phase: MasterItemRelay.PrankPhaseGrab,
                            itemViewId: pickupViewId,
                            pos: throwInsideSpawn,
                            rot: throwInsideRot,
                            launchVel: Vector3.zero,
                            angVel: Vector3.zero,
                            throwerViewId: -1,
                            aimedAtOwnerNullThrower: false,
                            lightDynamite: false);
                        clientRelayOwned = true;
                        nextCarryRelayAt = Time.unscaledTime + 0.08f;
                        itemToPickUp.transform.position = throwInsideSpawn;
                        itemToPickUp.transform.rotation = throwInsideRot;
                    }
                    else
                    {
                        // A non-master client that does not own the item asks for ownership and
                        // waits up to 0.22 s. If ownership is not granted in time the carry still
                        // goes ahead, with clientOwnsCarriedView false.
                        if (clientMode && !PhotonNetwork.IsMasterClient && itemToPickUp.photonView != null && !itemToPickUp.photonView.IsMine)
                        {
                            try { itemToPickUp.photonView.RequestOwnership(); }
                            catch { }

                            float ownershipDeadline = Time.unscaledTime + 0.22f;
                            while (Time.unscaledTime < ownershipDeadline && itemToPickUp != null && itemToPickUp.photonView != null && !itemToPickUp.photonView.IsMine)
                            {
                                yield return null;
                            }
                            // An item state other than Ground means someone else took the item
                            // during the wait, so the prank stops.
                            if (itemToPickUp == null || itemToPickUp.itemState != ItemState.Ground || target == null || target.data == null)
                            {
                                yield break;
                            }
                            clientOwnsCarriedView = itemToPickUp.photonView != null
                                && itemToPickUp.photonView.IsMine;
                        }
                        PrepareMobForBallisticFlight(itemToPickUp, true);
                        TrySetItemKinematicNetworked(itemToPickUp, true, throwInsideSpawn, throwInsideRot);
                        nextCarryRelayAt = Time.unscaledTime + 0.08f;
                    }
                }

                Vector3 vantagePos;
                Vector3 earlyLaunchPos;
                Vector3 earlyLaunchVel;
                float earlyFlightTime;
                // Looks for a position with an unobstructed arc to the target; on failure the
                // prank is dropped and finally releases the item.
                if (!TryFindClearVantageAndArc(transform.position, target, itemToPickUp, picked.Kind, out vantagePos, out earlyLaunchPos, out earlyLaunchVel, out earlyFlightTime, out string blockReasonEarly))
                {
                    _log?.LogInfo($"[Prank:Predict] 拾取「{picked.DisplayName}」后目标已躲入障碍（{blockReasonEarly}）后，放弃投掷并轻放道具。");
                    // Sets a short cooldown of at most 4 s that never shortens a longer existing
                    // one. For example, 10 s gives 4 s, 2 s gives 2 s, and 0.1 s or less gives
                    // none.
                    if (commitCooldownSec > 0.1f)
                        _prankCooldownUntil = Mathf.Max(_prankCooldownUntil, Time.unscaledTime + Mathf.Min(4f, commitCooldownSec));
                    _controller?.SetExpressionTimed("thinking", 2.5f, false, false);
                    if (!_controller.IsBridgeOnline && _config.EnableOfflineBubbles.Value)
                        _controller?.ShowRescueBubble(Loc.T("被石头挡住了砸不到，先放回去啦…", "Blocked by obstacles — putting it back..."), "thinking");
                    EmitOnlineAbortOutcome(isOnlineToolCall, $"{Loc.Name}叼起「{picked.DisplayName}」后发现与{targetDesc}之间被障碍（{blockReasonEarly}）挡住，已收手放回。");
                    yield break;
                }

                // The companion moves only if the vantage point is more than 0.4 m away. It takes
                // at most 1.75 s and stops within 0.22 m; on timeout the windup starts from
                // wherever it is.
                if (Vector3.Distance(transform.position, vantagePos) > 0.4f)
                {
                    float moveEnd = Time.unscaledTime + 1.75f;
                    while (Time.unscaledTime < moveEnd)
                    {
                        if (_controller != null
                            && _controller.InteractionState == CompanionInteractionState.StunnedPhysics)
                        {
                            yield break;
                        }

                        // Stops if the item vanished, left the Ground state, or the target is
                        // gone.
                        if (itemToPickUp == null || itemToPickUp.itemState != ItemState.Ground || target == null || target.data == null)
                        {
                            yield break;
                        }
                        _prankFlyTargetPos = vantagePos;
                        _prankLookTargetPos = target.Head;
                        _hasPrankLookTarget = true;

                        // While moving, the item is held 0.36 m toward the target's head and 0.1 m
                        // up, recomputed every frame.
                        Vector3 aimDirMove = target.Head - transform.position;
                        if (aimDirMove.sqrMagnitude < 0.01f) aimDirMove = transform.forward;
                        aimDirMove.Normalize();
                        Vector3 moveCarryPos = transform.position + aimDirMove * 0.36f + Vector3.up * 0.1f;
                        // A frisbee is kept level by using only the horizontal part of the aim; a
                        // near-vertical aim falls back to world forward.
                        Quaternion moveCarryRot = picked.Kind == "frisbee"
                            ? Quaternion.LookRotation(new Vector3(aimDirMove.x, 0f, aimDirMove.z).sqrMagnitude > 0.001f ? new Vector3(aimDirMove.x, 0f, aimDirMove.z).normalized : Vector3.forward, Vector3.up)
                            : Quaternion.LookRotation(aimDirMove, Vector3.up);
                        itemToPickUp.transform.position = moveCarryPos;
                        itemToPickUp.transform.rotation = moveCarryRot;

                        if (Time.unscaledTime >= nextCarryRelayAt)
                        {
                            nextCarryRelayAt = Time.unscaledTime + 0.08f;
                            // In relay mode the pose goes to the master as a Move phase; it is not
                            // applied to the network locally.
                            if (clientRelayOwned && pickupViewId > 0)
                            {
                                PhotonSync syncMove = PhotonSync.Instance;
                                syncMove?.SendMasterPrankControl(
                                    phase: MasterItemRelay.PrankPhaseMove,
                                    itemViewId: pickupViewId,
                                    pos: moveCarryPos,
                                    rot: moveCarryRot,
                                    launchVel: Vector3.zero,
                                    angVel: Vector3.zero,
                                    throwerViewId: -1,
                                    aimedAtOwnerNullThrower: false,
                                    lightDynamite: false);
                            }
                            else
                            {
                                // The master or the owner pushes the kinematic pose over the
                                // network; any other client only prepares the item locally.
                                if (clientMode && itemToPickUp.photonView != null
                                    && (PhotonNetwork.IsMasterClient || itemToPickUp.photonView.IsMine))
                                {
                                    PrepareMobForBallisticFlight(itemToPickUp, false);
                                    TrySetItemKinematicNetworked(itemToPickUp, true, moveCarryPos, moveCarryRot);
                                }
                                else
                                    PrepareMobForBallisticFlight(itemToPickUp, false);
                            }
                        }

                        if (Vector3.Distance(transform.position, vantagePos) <= 0.22f) break;
                        yield return null;
                    }
                }

                // The windup lasts 0.48 s, with the aim frozen for its last 0.1 s.
                float windupSec = 0.48f;
                float windupStart = Time.unscaledTime;
                float windupEnd = windupStart + windupSec;
                bool hasReaimed = false;
                // The aim point lies on the line from the target's center to its head: 42% of the
                // way for a frisbee and 52% otherwise. With center at height 1.0 and head at 1.6,
                // that is 1.252 versus 1.312.
                Vector3 aimAnchor0 = target.Center + (target.Head - target.Center) * (picked.Kind == "frisbee" ? 0.42f : 0.52f);
                Vector3 aimHead0 = target.Head;
                while (Time.unscaledTime < windupEnd)
                {
                    if (_controller != null
                        && _controller.InteractionState == CompanionInteractionState.StunnedPhysics)
                    {
                        yield break;
                    }

                    // Same loss checks as during the move, applied every windup frame.
                    if (itemToPickUp == null || itemToPickUp.itemState != ItemState.Ground || target == null || target.data == null)
                    {
                        yield break;
                    }

                    float tWindup = Time.unscaledTime - windupStart;
                    float timeLeft = windupEnd - Time.unscaledTime;

                    // Once at most 0.1 s of windup is left, the aim is frozen
                    // once. The item then swings from -0.14 m to +0.12 m, ending 0.48 m out, and
                    // the target can no longer pull the aim late.
                    if (!hasReaimed && timeLeft <= 0.1f)
                    {
                        hasReaimed = true;
                        aimAnchor0 = target.Center + (target.Head - target.Center) * (picked.Kind == "frisbee" ? 0.42f : 0.52f);
                        aimHead0 = target.Head;
                    }
                    Vector3 aimHeadNow = hasReaimed ? aimHead0 : target.Head;
                    Vector3 liveDirWindup = aimHeadNow - transform.position;
                    if (liveDirWindup.sqrMagnitude < 0.01f) liveDirWindup = transform.forward;
                    liveDirWindup.Normalize();
                    // Before the freeze the item draws back from 0 to -0.14 m over the first 0.38
                    // s. For example, at 0.19 s the drop is -0.07 m, holding the item 0.29 m out.
                    float windupDrop = hasReaimed ? Mathf.Lerp(-0.14f, 0.12f, 1f - Mathf.Clamp01(timeLeft / 0.1f)) : -0.14f * Mathf.Clamp01(tWindup / Mathf.Max(0.05f, 0.38f));
                    Vector3 windupPos = transform.position + liveDirWindup * (0.36f + windupDrop) + Vector3.up * 0.12f;
                    Quaternion windupRot = picked.Kind == "frisbee"
                        ? Quaternion.LookRotation(new Vector3(liveDirWindup.x, 0f, liveDirWindup.z).sqrMagnitude > 0.001f ? new Vector3(liveDirWindup.x, 0f, liveDirWindup.z).normalized : Vector3.forward, Vector3.up)
                        : Quaternion.LookRotation(liveDirWindup, Vector3.up);

                    // Setting the fly target to the current position keeps the companion in place
                    // during the windup.
                    _prankFlyTargetPos = transform.position;
                    _prankLookTargetPos = aimHeadNow;
                    _hasPrankLookTarget = true;
                    itemToPickUp.transform.position = windupPos;
                    itemToPickUp.transform.rotation = windupRot;
                    if (Time.unscaledTime >= nextCarryRelayAt)
                    {
                        nextCarryRelayAt = Time.unscaledTime + 0.08f;
                        if (clientRelayOwned && pickupViewId > 0)
                        {
                            PhotonSync syncWindup = PhotonSync.Instance;
                            syncWindup?.SendMasterPrankControl(
                                phase: MasterItemRelay.PrankPhaseMove,
                                itemViewId: pickupViewId,
                                pos: windupPos,
                                rot: windupRot,
                                launchVel: Vector3.zero,
                                angVel: Vector3.zero,
                                throwerViewId: -1,
                                aimedAtOwnerNullThrower: false,
                                lightDynamite: false);
                        }
                        else
                        {
                            if (clientMode && itemToPickUp.photonView != null
                                && (PhotonNetwork.IsMasterClient || itemToPickUp.photonView.IsMine))
                            {
                                PrepareMobForBallisticFlight(itemToPickUp, false);
                                TrySetItemKinematicNetworked(itemToPickUp, true, windupPos, windupRot);
                            }
                            else
                                PrepareMobForBallisticFlight(itemToPickUp, false);
                        }
                    }
                    yield return null;
                }

                // Checks again after the windup, since the last frame may have ended with a stun
                // or a lost item.
                if (_controller != null
                    && _controller.InteractionState == CompanionInteractionState.StunnedPhysics)
                {
                    yield break;
                }

                if (itemToPickUp == null || itemToPickUp.itemState != ItemState.Ground || target == null || target.data == null)
                {
                    yield break;
                }

                // If one long frame jumped past the freeze window, hasReaimed is still false and
                // the aim point is taken live from the target instead.
                Vector3 aimAnchorLive;
                if (!hasReaimed)
                {
                    aimAnchorLive = target.Center + (target.Head - target.Center) * (picked.Kind == "frisbee" ? 0.42f : 0.52f);
                }
                else
                {
                    aimAnchorLive = aimAnchor0;
                }
                Vector3 toAimAnchor = aimAnchorLive - transform.position;
                Vector3 launchDir = toAimAnchor.sqrMagnitude > 0.01f ? toAimAnchor.normalized : Vector3.forward;
                // The launch starts 0.44 m toward the aim point and 0.14 m up, farther out than
                // the carry pose.
                Vector3 launchSpawnPos = transform.position + launchDir * 0.44f + Vector3.up * 0.14f;
                Vector3 vLaunch;
                float tLaunchFlight;
                string launchFailNote;
                // This is the final arc check from the actual launch point; it yields the launch
                // velocity and flight time used below.
                if (!TryPredictClearHitArc(launchSpawnPos, target, itemToPickUp, picked.Kind, out vLaunch, out tLaunchFlight, out launchFailNote, aimAnchorLive, true))
                {
                    _log?.LogInfo($"[Prank:Predict] 出手瞬间目标走位被障碍（{launchFailNote}）遮挡，伴侣收手放回「{picked.DisplayName}」。");
                    if (commitCooldownSec > 0.1f)
                        _prankCooldownUntil = Mathf.Max(_prankCooldownUntil, Time.unscaledTime + Mathf.Min(4f, commitCooldownSec));
                    _controller?.SetExpressionTimed("thinking", 2.5f, false, false);
                    if (!_controller.IsBridgeOnline && _config.EnableOfflineBubbles.Value)
                        _controller?.ShowRescueBubble(Loc.T("咦被挡住了，留着下次再砸你！", "Aw, blocked — saving this for next time!"), "thinking");
                    EmitOnlineAbortOutcome(isOnlineToolCall,
                        $"{Loc.Name}出手瞬间发现与{targetDesc}之间被障碍（{launchFailNote}）挡住，已收手放回「{picked.DisplayName}」。");
                    yield break;
                }

                // The full cooldown is committed only here and replaces any earlier value instead
                // of taking the larger one.
                if (commitCooldownSec > 0.05f)
                    _prankCooldownUntil = Time.unscaledTime + commitCooldownSec;

                // Recorded before the launch so the outcome monitor started at the end can follow
                // this throw.
                RecentCompanionThrow recordThrow = RecordRecentCompanionThrow(
                    itemToPickUp,
                    picked.DisplayName,
                    picked.Kind,
                    target,
                    targetLabel,
                    launchSpawnPos,
                    vLaunch,
                    tLaunchFlight);
                // A prank watch either clears itself on a throw or counts it and notifies
                // listeners.
                if (_prankWatchActive)
                {
                    if (ShouldAutoClearPrankWatchOnThrow())
                        ClearPrankWatch(true);
                    else
                    {
                        _prankWatchThrowsSinceArmed++;
                        _wasOpportunityReadyLastTick = true;
                        OnPrankWatchChanged?.Invoke();
                    }
                }
                // Dynamite is lit only when chaotic pranks are allowed; otherwise it is thrown
                // unlit.
                bool throwDynamiteIgnite = allowChaotic && picked.Kind == "dynamite";
                bool dynamiteLitApplied = false;

                // For 3.5 s the thrown item is remembered and ignored by the companion, so it is
                // not picked again right away.
                _recentlyThrownPrankItem = itemToPickUp;
                _recentlyThrownPrankUntil = Time.unscaledTime + 3.5f;
                RegisterCompanionIgnoredItem(itemToPickUp, 3.5f);
                Quaternion throwRot;
                Vector3 throwAng;
                // A frisbee flies level along the horizontal launch direction, spinning about the
                // vertical axis. Any other item faces the launch direction and gets a random
                // tumble of at most 8.5.
                if (picked.Kind == "frisbee")
                {
                    Vector3 throwXZ = new Vector3(vLaunch.x, 0f, vLaunch.z);
                    throwRot = throwXZ.sqrMagnitude > 0.001f ? Quaternion.LookRotation(throwXZ.normalized, Vector3.up) : Quaternion.identity;
                    throwAng = Vector3.up * 26f;
                }
                else
                {
                    throwRot = Quaternion.LookRotation(launchDir, Vector3.up);
                    throwAng = UnityEngine.Random.insideUnitSphere * 8.5f;
                }

                // The flag is cleared before sending so finally does not also send DropCancel. The
                // master is asked to light dynamite, and lighting is recorded as done on that
                // request alone.
                if (clientRelayOwned && pickupViewId > 0)
                {
                    clientRelayOwned = false;
                    int throwerViewId = local != null && local.photonView != null ? local.photonView.ViewID : -1;
                    PhotonSync syncThrow = PhotonSync.Instance;
                    syncThrow?.SendMasterPrankControl(
                        phase: MasterItemRelay.PrankPhaseReleaseThrow,
                        itemViewId: pickupViewId,
                        pos: launchSpawnPos,
                        rot: throwRot,
                        launchVel: vLaunch,
                        angVel: throwAng,
                        throwerViewId: throwerViewId,
                        aimedAtOwnerNullThrower: target.IsLocal,
                        lightDynamite: throwDynamiteIgnite);
                    dynamiteLitApplied = throwDynamiteIgnite;
                    // The thrower is left null when the target is the local player; otherwise the
                    // local character is recorded.
                    SetThrownFields(itemToPickUp, Time.time, 1f, target.IsLocal ? null : local);
                    MarkBonkableAndGlobalThrown(itemToPickUp);
                }
                else
                {
                    // Off the relay path, dynamite is lit locally before the launch; errors are
                    // swallowed and the throw goes on unlit.
                    if (throwDynamiteIgnite)
                    {
                        try
                        {
                            Dynamite thrownDynamite = itemToPickUp.GetComponentInChildren<Dynamite>(true);
                            if (thrownDynamite != null)
                            {
                                thrownDynamite.LightFlare();
                                dynamiteLitApplied = true;
                            }
                        }
                        catch { }
                    }

                    // 炸药需在出手瞬间显式 LightFlare()；随后剥掉 isKinematic / Constraints 并施加抛掷速度。
                    PrepareMobForBallisticFlight(itemToPickUp, true);
                    TrySetItemKinematicNetworked(itemToPickUp, false, launchSpawnPos, throwRot);
                    try
                    {
                        // A client that does not own the item cannot set its velocity, so it sends
                        // ApplyForceRPC with the velocity scaled by 1/fixedDeltaTime. With a 0.02
                        // s step, 8 m/s becomes 400. The 0.01 floor caps the factor at 100.
                        if (clientMode && !PhotonNetwork.IsMasterClient && itemToPickUp.photonView != null
                            && !itemToPickUp.photonView.IsMine)
                        {
                            float forceScale = 1f / Mathf.Max(Time.fixedDeltaTime, 0.01f);
                            itemToPickUp.photonView.RPC("ApplyForceRPC", RpcTarget.All, vLaunch * forceScale, throwAng);
                        }
                        else
                        {
                            // The master or owning client sets the rigidbody directly, removing
                            // constraints so the launch velocity applies on every axis.
                            if (itemToPickUp.rig != null)
                            {
                                itemToPickUp.rig.isKinematic = false;
                                itemToPickUp.rig.constraints = RigidbodyConstraints.None;
                                itemToPickUp.rig.linearVelocity = vLaunch;
                                itemToPickUp.rig.angularVelocity = throwAng;
                            }
                            MasterItemRelay.ForceSyncItemPhysics(itemToPickUp, 16);
                            // An owning client hands the item back to the master once the throw
                            // should have landed: flight time plus 0.45 s, clamped to 0.75–1.45 s.
                            // A flight of 0.6 s gives 1.05 s and 1.2 s gives 1.45 s. This is
                            // skipped when dynamite was lit.
                            if (clientMode && !PhotonNetwork.IsMasterClient && !dynamiteLitApplied
                                && itemToPickUp.photonView != null && itemToPickUp.photonView.IsMine)
                            {
                                PhotonSync.Instance?.ScheduleHandoverItemToMaster(
                                    itemToPickUp,
                                    Mathf.Clamp(tLaunchFlight + 0.45f, 0.75f, 1.45f));
                                clientOwnsCarriedView = false;
                            }
                        }

                        SetThrownFields(itemToPickUp, Time.time, 1f, target.IsLocal ? null : local);
                        // Thrown data naming the local character goes to all clients only when the
                        // target is someone other than the local player.
                        if (!target.IsLocal && itemToPickUp.photonView != null && local != null && local.photonView != null)
                        {
                            itemToPickUp.photonView.RPC(nameof(Item.RPC_SetThrownData), RpcTarget.All, local.photonView.ViewID, 1f);
                        }
                        MarkBonkableAndGlobalThrown(itemToPickUp);
                    }
                    catch (Exception ex)
                    {
                        // A launch error is only logged; the cooldown is already committed and the
                        // cheer and logging still run.
                        _log?.LogWarning($"[Prank:Throw] 施加投掷初速度异常: {ex.Message}");
                    }
                }

                // Cleared so finally treats the item as released rather than dropping it in place.
                _carriedPrankItem = null;
                _controller?.TriggerEmote("cheer", 0.75f, 0.85f);
                _controller?.SfxSynth?.PlayBubblePop();
                float throwDist = Vector3.Distance(launchSpawnPos, target.Center);
                _log?.LogInfo($"[Prank:Throw] {Loc.Name}弹道校验通过，已将「{picked.DisplayName}」({picked.Kind}, litDyn={dynamiteLitApplied}, masterRelay={clientTwoPhaseConsume}) 以 {vLaunch.magnitude:F1}m/s（预计飞行 {tLaunchFlight:F2}s）精准抛向 {targetLabel}（距 {throwDist:F1}m）。");

                // Only online tool calls with a throw record get an outcome monitor.
                if (isOnlineToolCall && recordThrow != null)
                    StartCoroutine(MonitorThrownPrankOutcomeRoutine(recordThrow));
            }
            finally
            {
                // 协程结束（含中途取消）时释放搬运中的道具并复位整活状态。
                if (clientRelayOwned && pickupViewId > 0)
                {
                    // The cancel uses the item's current pose if it is known, else the companion's
                    // position with no rotation.
                    Vector3 releasePos = _carriedPrankItem != null ? _carriedPrankItem.transform.position : transform.position;
                    Quaternion releaseRot = _carriedPrankItem != null ? _carriedPrankItem.transform.rotation : Quaternion.identity;
                    PhotonSync.Instance?.SendMasterPrankControl(
                        phase: MasterItemRelay.PrankPhaseDropCancel,
                        itemViewId: pickupViewId,
                        pos: releasePos,
                        rot: releaseRot,
                        launchVel: Vector3.zero,
                        angVel: Vector3.zero,
                        throwerViewId: -1,
                        aimedAtOwnerNullThrower: false,
                        lightDynamite: false);
                    // Both are reset so that nothing else acts on the item afterwards.
                    clientRelayOwned = false;
                    _carriedPrankItem = null;
                }
                else if (_carriedPrankItem != null)
                {
                    // A carried item is dropped in place: made dynamic, velocity zeroed and
                    // physics synced. An owning client then hands it back to the master after
                    // 0.1 seconds.
                    TrySetItemKinematicNetworked(_carriedPrankItem, false, _carriedPrankItem.transform.position, _carriedPrankItem.transform.rotation);
                    try
                    {
                        // The velocity is zeroed so the dropped item falls straight down rather
                        // than keeping any carry motion.
                        if (_carriedPrankItem.rig != null)
                        {
                            _carriedPrankItem.rig.isKinematic = false;
                            _carriedPrankItem.rig.linearVelocity = Vector3.zero;
                        }
                        MasterItemRelay.ForceSyncItemPhysics(_carriedPrankItem, 8);
                        if (clientOwnsCarriedView && _carriedPrankItem.photonView != null && _carriedPrankItem.photonView.IsMine)
                            PhotonSync.Instance?.ScheduleHandoverItemToMaster(_carriedPrankItem, 0.1f);
                    }
                    catch { }
                    _carriedPrankItem = null;
                }
                // These resets run on every exit path, including stuns and aborts.
                _ignoredSourceFakeTf = null;
                _isExecutingPrank = false;
                _hasPrankLookTarget = false;
            }
        }
    }
}

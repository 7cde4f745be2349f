/*
 * Coroutines that use a bag item by spawning a temporary networked copy of its prefab, sending the
 * stored instance data to every client, and after a frame firing the item's own action RPCs. The
 * blowdart and rescue-hook routines follow the same path: spawn, sync data, wait a frame, run the
 * actions, wait again, then read the temp item's use state. From that state they either clear the
 * slot or store the new data, and finally they schedule delayed destruction of the temp object.
 * They share the slot fields _hasItem, _prefabRef and _itemData, and each raises its own busy flag
 * while it runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;
using Object = UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;
using Color = UnityEngine.Color;
using Application = UnityEngine.Application;
using Photon.Pun;
using Photon.Realtime;

namespace PeakCompanion.Core
{
    public sealed partial class CompanionInventory : MonoBehaviour
    {
        /// <summary>
        /// Fires one dart from the stored item at endpoint, treating hitChar as the hit target, and
        /// spends the use on the temp copy so the slot can be updated from the result.
        /// </summary>
        private IEnumerator FireNetworkedBlowdartRoutine(Item prefab, ItemInstanceData data, Character local, Vector3 origin, Vector3 endpoint, Character hitChar)
        {
            // Raised for the whole routine and lowered only after the slot has been updated.
            _isFeedingInProgress = true;
            GameObject tempObject = null;
            Item tempItem = null;
            try
            {
                // LookRotation needs a non-zero direction, so an endpoint within about 0.03 units
                // of origin (squared distance 0.001) falls back to Vector3.forward.
                Vector3 direction = (endpoint - origin).sqrMagnitude > 0.001f ? (endpoint - origin).normalized : Vector3.forward;
                tempObject = SpawnHiddenTempNetworkedItem(prefab, origin, Quaternion.LookRotation(direction, Vector3.up), out tempItem, false, false);
                if (tempObject != null && tempItem != null && tempItem.photonView != null)
                {
                    // Sending the prepared data to all clients before firing makes every copy of
                    // the temp item start from the slot's stored state.
                    ItemInstanceData syncedData = PrepareSyncedInstanceData(prefab, data);
                    tempItem.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, new object[] { syncedData });
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[Bag:Blowdart] 实例化临时吹箭异常: " + ex.Message);
            }
            // Gives the spawned object and the data RPC one frame before any action runs on it.
            yield return null;

            bool fired = false;
            try
            {
                if (tempObject != null && tempItem != null)
                {
                    // Sets the local character as holder before the item's actions run.
                    tempItem.holderCharacter = local;
                    Action_RaycastDart dartAction = tempObject.GetComponentInChildren<Action_RaycastDart>(true);
                    // -1 is sent when there is no hit character or it has no photon view.
                    int hitViewId = hitChar != null && hitChar.photonView != null ? hitChar.photonView.ViewID : -1;
                    if (dartAction != null && dartAction.photonView != null)
                    {
                        // The sound is played locally, and any failure is swallowed so it cannot
                        // stop the impact RPC.
                        if (dartAction.shotSFX != null)
                        {
                            try
                            {
                                dartAction.shotSFX.Play(origin);
                            }
                            catch
                            {
                            }
                        }
                        // The impact is sent to all clients with the hit view id and the shot's
                        // start and end points.
                        dartAction.photonView.RPC("RPC_DartImpact", RpcTarget.All, new object[] { hitViewId, origin, endpoint });
                        // Uses are reduced and then the item is consumed. Each step has its own
                        // try, so a failure in one still lets the other run and lets fired be set.
                        Action_ReduceUses reduceUses = tempItem.GetComponentInChildren<Action_ReduceUses>(true);
                        if (reduceUses != null)
                        {
                            try
                            {
                                reduceUses.RunAction();
                            }
                            catch
                            {
                            }
                        }
                        Action_Consume consume = tempItem.GetComponentInChildren<Action_Consume>(true);
                        if (consume != null)
                        {
                            try
                            {
                                consume.RunAction();
                            }
                            catch
                            {
                            }
                        }
                        // Set only once the impact RPC has gone out; without it the slot is left
                        // untouched.
                        fired = true;
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[Bag:Blowdart] 原版 RPC_DartImpact 异常: " + ex.Message);
            }
            // A second frame lets the reduce and consume results show on the temp item before they
            // are read.
            yield return null;

            // The slot is updated only if it still holds the same prefab, since the item may have
            // been replaced during the two frames.
            if (fired && _hasItem && _prefabRef == prefab)
            {
                // The item counts as used up if it is gone, consuming or deactivated. Otherwise
                // the remaining uses decide: 0 clears the slot, while 2 keeps the item with the
                // temp item's data.
                bool usedUp = tempItem == null || tempItem.consuming || !tempItem.gameObject.activeSelf;
                int remainingUses;
                if (!usedUp && tempItem != null && TryReadRemainingUses(tempItem.data, out remainingUses))
                {
                    usedUp = remainingUses <= 0;
                }
                if (usedUp)
                {
                    ClearSlot(true);
                }
                else if (tempItem != null && tempItem.data != null)
                {
                    // A copy is stored because the temp object is destroyed shortly after.
                    _itemData = tempItem.data.Copy();
                    CommitPartialUseChange();
                }
            }
            _isFeedingInProgress = false;
            if (tempObject != null)
            {
                // The temp object is destroyed after a 0.55 s delay rather than at once.
                StartCoroutine(CleanupTempNetworkedObjectDelayed(tempObject, 0.55f));
            }
        }

        /// <summary>
        /// Waits one frame before lighting the dynamite on the given item. The null check after the
        /// wait covers an item destroyed during that frame.
        /// </summary>
        private IEnumerator LightDynamiteNextFrameRoutine(Item item)
        {
            yield return null;
            if (item == null)
            {
                yield break;
            }
            try
            {
                item.GetComponentInChildren<Dynamite>(true)?.LightFlare();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fires the stored rescue hook at targetAlly, or at wallHitPoint when no ally is given,
        /// then follows the pull until it ends or times out.
        /// </summary>
        private IEnumerator RescueHookNativePullRoutine(Item prefab, ItemInstanceData data, Character local, Character targetAlly, Vector3 wallHitPoint)
        {
            _isRescueHookActive = true;
            bool isWallShot = targetAlly == null;
            // Shows the companion's "excited" expression for 3.5 s.
            GetComponent<CompanionController>()?.SetExpressionTimed("excited", 3.5f, true, false);
            GameObject tempObject = null;
            Item tempItem = null;
            RescueHook rescueHook = null;
            try
            {
                // Spawns at the local character's center, or at this object when there is no local
                // character.
                Vector3 spawnPosition = local != null ? local.Center : transform.position;
                tempObject = SpawnHiddenTempNetworkedItem(prefab, spawnPosition, Quaternion.identity, out tempItem, false, false);
                if (tempObject != null && tempItem != null && tempItem.photonView != null)
                {
                    ItemInstanceData syncedData = PrepareSyncedInstanceData(prefab, data);
                    tempItem.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, new object[] { syncedData });
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[Bag:RescueHook] 实例化原版救援抓钩异常: " + ex.Message);
            }
            yield return null;

            bool triggered = false;
            try
            {
                if (tempObject != null && tempItem != null)
                {
                    tempItem.holderCharacter = local;
                    rescueHook = tempObject.GetComponentInChildren<RescueHook>(true);
                    if (rescueHook != null && rescueHook.photonView != null)
                    {
                        // Turns on every renderer under the claw, including inactive ones, so the
                        // claw shows on the spawned temp item.
                        if (rescueHook.claw != null)
                        {
                            Renderer[] renderers = rescueHook.claw.GetComponentsInChildren<Renderer>(true);
                            for (int i = 0; i < renderers.Length; i++)
                            {
                                if (renderers[i] != null)
                                {
                                    renderers[i].enabled = true;
                                }
                            }
                        }
                        if (rescueHook.rescueShot != null)
                        {
                            Vector3 shotPosition = local != null ? local.Center : tempObject.transform.position;
                            for (int i = 0; i < rescueHook.rescueShot.Length; i++)
                            {
                                rescueHook.rescueShot[i]?.Play(shotPosition);
                            }
                        }
                        // The use is spent before the wall or character RPC is sent.
                        Action_ReduceUses reduceUses = tempItem.GetComponentInChildren<Action_ReduceUses>(true);
                        if (reduceUses != null)
                        {
                            try
                            {
                                reduceUses.RunAction();
                            }
                            catch
                            {
                            }
                        }
                        // A wall shot sends false and the hit point; an ally shot sends the ally's
                        // photon view. Only a sent RPC sets triggered.
                        if (isWallShot)
                        {
                            rescueHook.photonView.RPC("RPCA_RescueWall", RpcTarget.All, new object[] { false, wallHitPoint });
                            triggered = true;
                        }
                        else if (targetAlly != null && targetAlly.photonView != null)
                        {
                            rescueHook.photonView.RPC("RPCA_RescueCharacter", RpcTarget.All, new object[] { targetAlly.photonView });
                            triggered = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[Bag:RescueHook] 触发原版 RescueHook RPC 异常: " + ex.Message);
            }

            if (triggered && rescueHook != null)
            {
                // Caps how long the pull is followed. Example: a maxWallHookTime of 3 gives 4 s,
                // inside the 2 to 5 s clamp, while a maxScoutHookTime of 6 gives 7 s, which is
                // clamped to 5.5 s.
                float maxDuration = isWallShot
                    ? Mathf.Clamp(rescueHook.maxWallHookTime + 1f, 2f, 5f)
                    : Mathf.Clamp(rescueHook.maxScoutHookTime + 1f, 2.5f, 5.5f);
                float elapsed = 0f;
                while (elapsed < maxDuration && rescueHook != null && tempObject != null)
                {
                    elapsed += Time.deltaTime;
                    // Stops following if the local character is dead, passed out or has no data,
                    // or, for an ally shot, if the ally is gone, has no data or is dead.
                    if (local == null || local.data == null || local.data.dead || local.data.passedOut
                        || (!isWallShot && (targetAlly == null || targetAlly.data == null || targetAlly.data.dead)))
                    {
                        break;
                    }
                    // Each frame the temp hook is moved to the local character's center.
                    tempObject.transform.position = local.Center;
                    bool isPulling = true;
                    try
                    {
                        // The pulling flag is read through reflection. If the field is missing or
                        // the read fails, isPulling stays true and only the timeout or the checks
                        // above end the loop.
                        if (RescueHookIsPullingField != null)
                        {
                            isPulling = (bool)RescueHookIsPullingField.GetValue(rescueHook);
                        }
                    }
                    catch
                    {
                    }
                    // Ignores a not-pulling reading during the first 0.2 s, so the loop does not
                    // end before the pull has started.
                    if (!isPulling && elapsed > 0.2f)
                    {
                        break;
                    }
                    yield return null;
                }

                // If the hook is still pulling after the loop ends by timeout or abort, a let-go
                // RPC is sent to all clients.
                bool stillPulling = false;
                try
                {
                    if (rescueHook != null && RescueHookIsPullingField != null)
                    {
                        stillPulling = (bool)RescueHookIsPullingField.GetValue(rescueHook);
                    }
                }
                catch
                {
                }
                if (stillPulling && rescueHook != null && rescueHook.photonView != null)
                {
                    try
                    {
                        rescueHook.photonView.RPC("RPCA_LetGo", RpcTarget.All, Array.Empty<object>());
                    }
                    catch
                    {
                    }
                }
                // Waits one frame so the let-go and use changes show on the temp item before they
                // are read.
                yield return null;

                // Uses the same rules as the blowdart: same prefab still in the slot, then either
                // clear it or store a copy of the remaining data.
                if (_hasItem && _prefabRef == prefab)
                {
                    bool usedUp = tempItem == null || tempItem.consuming || !tempItem.gameObject.activeSelf;
                    int remainingUses;
                    if (!usedUp && tempItem != null && TryReadRemainingUses(tempItem.data, out remainingUses))
                    {
                        usedUp = remainingUses <= 0;
                    }
                    if (usedUp)
                    {
                        ClearSlot(true);
                    }
                    else if (tempItem != null && tempItem.data != null)
                    {
                        _itemData = tempItem.data.Copy();
                        CommitPartialUseChange();
                    }
                }
            }

            if (tempObject != null)
            {
                // Schedules cleanup with a 0.35 s delay before clearing the active flag. The flag
                // is cleared even when nothing was triggered.
                StartCoroutine(CleanupTempNetworkedObjectDelayed(tempObject, 0.35f));
            }
            _isRescueHookActive = false;
        }

        /// <summary>
        /// Settings for picking a surface to deploy a tool on. They cover range and ping-age
        /// limits, whether a ping is required, which fallback surfaces may be used, normal and
        /// slope limits, and label and hint text.
        /// </summary>
        private struct DeploySurfaceOptions
        {
            public float MaxRange;

            public float CrosshairSearchRange;

            public float MaxPingRange;

            public float MaxPingAgeSec;

            public bool PreferWall;

            public bool RequireExplicitPing;

            public bool AllowFreshAutoPing;

            public bool AllowCliffLipFallback;

            public bool RequireCliffDropOffForLip;

            public bool AllowUnderFeetFallback;

            public bool AllowFrontWallFallback;

            public bool AllowClimbingWallFallback;

            public float MinNormalY;

            public float MaxNormalYForFallback;

            public float MaxSlopeAngleFromUp;

            public bool IsCoopHandLimited;

            /// <summary>
            /// The label and the hint each come in a Zh and an En form.
            /// </summary>
            public string ToolLabelZh;

            public string ToolLabelEn;

            public string ExtraHintZh;

            public string ExtraHintEn;
        }
    }
}

/*
 * Shows a temporary item beside the camera and animates it until its voice clip and subtitles
 * finish, then shrinks and destroys it, and places pitons, vine bridges, magic beans and flares
 * into the world over Photon. The display's state is shared through _activeBingBongTempGo and
 * _activeBingBongCleanupRoutine: the tracking coroutine drives each frame through
 * ApplyBingBongDisplayFrame and clears those fields only while they still point at its own object,
 * and CleanupActiveBingBongDisplay stops the coroutine before destroying. Each deploy method first
 * tries a master relay spawn request and, if that path is not taken or returns false, spawns
 * through Photon itself. The deploy methods report a localized result through an out message, and
 * any exception becomes that message with a false return.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PeakCompanion.UI;
using UnityEngine;

namespace PeakCompanion.Core;

public sealed partial class CompanionInventory : MonoBehaviour
{
    // ============================================================================
    // Quick Utility Helpers
    // ============================================================================

    private void ApplyBingBongDisplayFrame(GameObject tempGo, Item? bbItem, Camera? cam, float sideSign, float elapsedSec, float popOutAlpha)
    {
        // Hover is a sine at 4.4 rad/s with amplitude 0.022 units. Pop is a roll wobble at 30
        // rad/s whose 8.5 degree amplitude decays linearly to zero at 0.48 s: at t=0.24 s the
        // factor is 0.5, so the peak roll is 4.25 degrees.
        ComputeBingBongDisplayPose(cam, sideSign, out Vector3 basePos, out Quaternion baseRot);
        float hover = Mathf.Sin(elapsedSec * 4.4f) * 0.022f;
        float pop = elapsedSec < 0.48f
            ? Mathf.Sin(elapsedSec * 30.0f) * 8.5f * (1.0f - elapsedSec / 0.48f)
            : 0.0f;
        Vector3 desiredPos = basePos + Vector3.up * hover;
        Quaternion desiredRot = baseRot * Quaternion.Euler(0f, 0f, pop);
        float targetSc = 0.72f;
        // During the first 0.16 s the scale eases out quadratically from 0.12 to 0.72. For example
        // at t=0.08, ct=0.5 and eased=0.75, so the scale is 0.12+0.6*0.75=0.57.
        if (elapsedSec < 0.16f)
        {
            float ct = Mathf.Clamp01(elapsedSec / 0.16f);
            float eased = 1.0f - (1.0f - ct) * (1.0f - ct);
            targetSc = Mathf.Lerp(0.12f, 0.72f, eased);
        }
        // Pop-out shrinks whatever scale was chosen toward 0.05 using alpha squared. At alpha 0.5
        // the full size gives 0.05+0.67*0.25=0.2175.
        if (popOutAlpha < 1.0f)
        {
            float p = Mathf.Clamp01(popOutAlpha);
            targetSc = Mathf.Lerp(0.05f, targetSc, p * p);
        }

        tempGo.transform.SetPositionAndRotation(desiredPos, desiredRot);
        tempGo.transform.localScale = Vector3.one * targetSc;

        // The rigidbody is moved as well, so physics reports the same pose the transform shows
        // this frame.
        if (bbItem != null && bbItem.rig != null)
        {
            bbItem.rig.position = desiredPos;
            bbItem.rig.rotation = desiredRot;
        }
    }

    private void CleanupActiveBingBongDisplay()
    {
        // The coroutine is stopped first so it cannot touch the object again after it is
        // destroyed. A failure to stop is ignored.
        if (_activeBingBongCleanupRoutine != null)
        {
            try { StopCoroutine(_activeBingBongCleanupRoutine); }
            catch { }
            _activeBingBongCleanupRoutine = null;
        }
        if (_activeBingBongTempGo != null)
        {
            GameObject go = _activeBingBongTempGo;
            // The field is cleared before destroying, so a re-entrant call finds nothing left to
            // clean.
            _activeBingBongTempGo = null;
            DestroyTempNetworkedObjectImmediate(go);
        }
    }

    private static void DestroyTempNetworkedObjectImmediate(GameObject go)
    {
        // A networked destroy is used only when this client owns the view and is in a room;
        // otherwise a plain local destroy is used. An exception anywhere falls back to a guarded
        // local destroy.
        if (go == null) return;
        try
        {
            var pv = go.GetComponent<Photon.Pun.PhotonView>();
            if (pv != null && pv.IsMine && Photon.Pun.PhotonNetwork.InRoom)
                Photon.Pun.PhotonNetwork.Destroy(go);
            else
                UnityEngine.Object.Destroy(go);
        }
        catch
        {
            try { UnityEngine.Object.Destroy(go); } catch { }
        }
    }

    private IEnumerator TrackAndCleanupTempItemRoutine(GameObject tempGo, float fallbackDurationSec, float sideSign, float initialElapsedSec)
    {
        // t starts at initialElapsedSec, clamped to at least 0, and advances by frame time.
        // popOutElapsed of -1 means still showing; once it is 0 or above, the 0.18 s pop-out runs
        // and then the loop ends.
        float t = Mathf.Max(0f, initialElapsedSec);
        float silentElapsed = 0f;
        float popOutElapsed = -1f;
        Item? bbItem = tempGo != null ? tempGo.GetComponent<Item>() : null;
        Action_AskBingBong? bbAsk = tempGo != null ? tempGo.GetComponentInChildren<Action_AskBingBong>(true) : null;

        while (tempGo != null)
        {
            float dt = Time.deltaTime;
            t += dt;

            if (popOutElapsed < 0f)
            {
                // There are three end rules. A hard cap fires at 6.5 s. Without an ask action, it
                // ends at max(2.2, fallback), so a fallback of 1.5 still waits until 2.2 s. With
                // an ask action, after 1.65 s it needs both clip and subtitles off for 0.28 s in a
                // row, and any frame where either is active resets that silence count.
                bool endPending = false;
                if (t >= 6.5f)
                {
                    endPending = true;
                }
                else if (bbAsk == null)
                {
                    endPending = t >= Mathf.Max(2.2f, fallbackDurationSec);
                }
                else if (t >= 1.65f)
                {
                    bool clipStillPlaying = bbAsk.source != null && bbAsk.source.isPlaying;
                    bool subOpen = bbAsk.subtitles != null && bbAsk.subtitles.gameObject.activeSelf;
                    if (clipStillPlaying || subOpen)
                        silentElapsed = 0f;
                    else
                    {
                        silentElapsed += dt;
                        if (silentElapsed >= 0.28f)
                            endPending = true;
                    }
                }
                if (endPending)
                    popOutElapsed = 0f;
            }
            else
            {
                popOutElapsed += dt;
                if (popOutElapsed >= 0.18f)
                    break;
            }

            // Alpha falls linearly from 1 to 0 across the pop-out, for example 0.5 at 0.09 s.
            float alpha = (popOutElapsed >= 0f)
                ? Mathf.Clamp01(1f - popOutElapsed / 0.18f)
                : 1f;
            // The camera is resolved every frame, so the pose follows whichever camera is current.
            ApplyBingBongDisplayFrame(tempGo, bbItem, ScoutCamera.ResolveMainCamera(), sideSign, t, alpha);
            yield return null;
        }

        // The shared fields are reset only when they still refer to this object. That way a newer
        // display started meanwhile keeps its own object and routine.
        if (_activeBingBongTempGo == tempGo)
        {
            _activeBingBongTempGo = null;
            _activeBingBongCleanupRoutine = null;
        }
        // The loop ends either after the pop-out or because the object was destroyed elsewhere.
        // The destroy helper returns early on null.
        DestroyTempNetworkedObjectImmediate(tempGo);
    }

    private static Character? PickEligibleWarpTeammate(Character local, float minDistance)
    {
        // Candidates skip null, the local character, bots, the scoutmaster, missing or dead data,
        // and anyone at or within minDistance. One survivor is picked uniformly at random (the int
        // Range upper bound is exclusive), or null when there is none.
        var candidates = new List<Character>();
        var all = Character.AllCharacters;
        if (all != null)
        {
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c == local) continue;
                if (c.isBot || c.isScoutmaster) continue;
                if (c.data == null || c.data.dead) continue;
                if (Vector3.Distance(local.Center, c.Center) <= minDistance) continue;
                candidates.Add(c);
            }
        }
        if (candidates.Count == 0) return null;
        return candidates[UnityEngine.Random.Range(0, candidates.Count)];
    }

    private IEnumerator CleanupTempNetworkedObjectDelayed(GameObject tempGo, float delaySec)
    {
        // After the delay, the networked destroy here checks only ownership, not room membership.
        // Exceptions fall back to a guarded local destroy.
        yield return new WaitForSeconds(delaySec);
        if (tempGo != null)
        {
            try
            {
                var pv = tempGo.GetComponent<Photon.Pun.PhotonView>();
                if (pv != null && pv.IsMine)
                {
                    Photon.Pun.PhotonNetwork.Destroy(tempGo);
                }
                else
                {
                    UnityEngine.Object.Destroy(tempGo);
                }
            }
            catch
            {
                try { UnityEngine.Object.Destroy(tempGo); } catch { }
            }
        }
    }

    private static void PlayItemUsedSfx(Item prefab, Vector3 pos)
    {
        // Plays the prefab's "used" sound at pos. A missing prefab, component or sound, or any
        // exception, silently plays nothing.
        if (prefab == null) return;
        try
        {
            var feedback = prefab.GetComponentInChildren<ItemUseFeedback>(true);
            if (feedback != null && feedback.sfxUsed != null)
                feedback.sfxUsed.Play(pos);
        }
        catch { }
    }

    private bool TryDeployNetworkedPiton(Item prefab, Character local, Vector3 pos, Vector3 normal, out string message)
    {
        try
        {
            // The piton itself is the hammered variant referenced by the climbing spike component.
            // Without it, nothing can be spawned.
            var clipComp = prefab.GetComponentInChildren<ClimbingSpikeComponent>(true);
            if (clipComp == null || clipComp.hammeredVersionPrefab == null)
            {
                message = Loc.T("未在岩钉预制体上找到可钉入版本。", "Hammered piton prefab not found.");
                return false;
            }
            // A near-zero normal falls back to world forward. When the surface is nearly
            // horizontal (|dot| above 0.9, within about 25.8 degrees), the piton faces the
            // player's flat look direction; otherwise it faces into the wall along the negative
            // normal.
            Vector3 up = normal.sqrMagnitude > 0.001f ? normal.normalized : Vector3.forward;
            Vector3 forward;
            if (Mathf.Abs(Vector3.Dot(up, Vector3.up)) > 0.9f)
            {
                forward = (local != null && local.data != null && local.data.lookDirection_Flat.sqrMagnitude > 0.001f)
                ? local.data.lookDirection_Flat.normalized
                : Vector3.forward;
            }
            else
            {
                forward = -up;
            }
            Quaternion rot = Quaternion.LookRotation(forward, Vector3.up);
            // Slight offset over the plane surface to prevent ground clipping
            Vector3 deployPos = pos + up * 0.02f;
            // On relay success it returns immediately, so the sound and the placed-items counter
            // below run only on the local spawn path.
            if (ShouldUseMasterItemRelay()
                && Network.PhotonSync.Instance.RequestMasterSpawnItem(
                    Network.MasterItemRelay.SpawnModePiton, prefab.itemID, clipComp.hammeredVersionPrefab.name, null,
                    deployPos, rot, Vector3.zero, Vector3.zero))
            {
                _log?.LogInfo($"[Bag:Piton] 已请求房主钉入房间岩钉 @ {deployPos}");
                message = Loc.F("{0}已在目标岩壁钉好一枚攀爬岩钉！", "{0} hammered a climbable piton into the cliff!", Loc.Name);
                return true;
            }
            GameObject? spawnedNetPiton = Photon.Pun.PhotonNetwork.InstantiateItemRoom(
                clipComp.hammeredVersionPrefab.name, deployPos, rot, false);

            // If the room-item spawn gives null, an online non-master client retries with a
            // player-owned Instantiate in group 0. Exceptions there leave the result null.
            if (spawnedNetPiton == null)
            {
                // Fallback: nonhost client without mod RPCs — vanilla Instantiate (non-room-object)
                if (PeakCompanion.Network.PhotonSync.Instance != null
                    && PeakCompanion.Network.PhotonSync.Instance.IsInOnlineRoom
                    && !Photon.Pun.PhotonNetwork.IsMasterClient)
                {
                    try
                    {
                        spawnedNetPiton = Photon.Pun.PhotonNetwork.Instantiate(
                            clipComp.hammeredVersionPrefab.name, deployPos, rot,
                            (byte)0, null);
                    }
                    catch { }
                }
            }
            if (spawnedNetPiton == null)
            {
                message = Loc.T("联网生成岩钉失败。", "Failed to spawn networked piton.");
                return false;
            }

            // The placed-items counter is invoked by reflection only when the method handle and
            // GameUtils.instance exist. Any failure is ignored.
            PlayItemUsedSfx(prefab, deployPos);
            try
            {
                if (GameUtils.instance != null)
                    IncrementPermanentItemsPlacedMethod?.Invoke(GameUtils.instance, null);
            }
            catch { }
            _log?.LogInfo($"[Bag:Piton] 已钉入岩钉 @ {deployPos}");
            message = Loc.F("{0}已在目标岩壁钉好一枚攀爬岩钉！", "{0} hammered a climbable piton into the cliff!", Loc.Name);
            return true;
        }
        catch (Exception ex)
        {
            message = Loc.F("部署岩钉异常：{0}", "Piton deploy error: {0}", ex.Message);
            return false;
        }
    }

    private bool TryDeployNetworkedVine(Item prefab, ItemInstanceData? data, Character local, Vector3 endPos, out bool consumedAll, out string message)
    {
        // consumedAll starts true, so every failure path reports true. Only the two success paths
        // set it from ConsumeOneUseOrClear.
        consumedAll = true;
        try
        {
            VineShooter? shooter = prefab.GetComponentInChildren<VineShooter>(true);
            if (shooter == null || shooter.vinePrefab == null)
            {
                message = Loc.T("未在发射器上找到藤蔓/链条预制体。", "Vine/chain prefab not found.");
                return false;
            }
            JungleVine? jungleVine = shooter.vinePrefab.GetComponent<JungleVine>();
            if (jungleVine == null)
            {
                message = Loc.T("藤蔓/链条组件不可用。", "JungleVine component unavailable.");
                return false;
            }
            int groundMask = (int)HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
            // The default start is 0.2 above the head, or this component's position when there is
            // no character.
            Vector3 start = local != null ? local.Head + Vector3.up * 0.2f : transform.position;

            bool startGrounded = local != null && local.data != null && local.data.isGrounded;
            if (local != null)
            {
                // The first probe casts 4 m down from one unit ahead of the head along the flat
                // look direction, and the second from 0.2 above the center. A hit puts the near
                // anchor 1.5 above the ground and counts as grounded. If neither hits, grounding
                // falls back to the character's own isGrounded with the head-based start.
                Vector3 fwd = (local.data != null && local.data.lookDirection_Flat.sqrMagnitude > 0.001f)
                    ? local.data.lookDirection_Flat.normalized : Vector3.forward;
                if (Physics.Raycast(local.Head + fwd, Vector3.down, out RaycastHit downRay, 4f, groundMask, QueryTriggerInteraction.Ignore))
                {
                    start = downRay.point + Vector3.up * 1.5f;
                    startGrounded = true;
                }
                else if (Physics.Raycast(local.Center + Vector3.up * 0.2f, Vector3.down, out RaycastHit centerRay, 4f, groundMask, QueryTriggerInteraction.Ignore))
                {
                    start = centerRay.point + Vector3.up * 1.5f;
                    startGrounded = true;
                }
            }

            if (!startGrounded)
            {
                message = Loc.T("你当前悬空且脚下没有稳固地面，无法锚定藤蔓/链桥近端（请先站稳岩台或地面再发射）。", "No solid footing beneath you to anchor the near end of the vine/chain bridge — stand on solid ground first.");
                return false;
            }

            // Range is the shooter's maxLength when it exceeds 2, else 35. Accepted distances run
            // from 2.5 up to that range, inclusive.
            float maxRange = shooter.maxLength > 2f ? shooter.maxLength : 35f;
            float dist = Vector3.Distance(start, endPos);
            if (dist < 2.5f)
            {
                message = Loc.T("目标点距离你太近（< 2.5m），请瞄准或标记更远的对面岩壁再架设藤蔓/链桥。", "Target is too close (< 2.5m); aim at or ping a farther wall to build a vine/chain bridge.");
                return false;
            }
            if (dist > maxRange)
            {
                message = Loc.F("目标岩壁距离约 {0:0.#}m，超过藤蔓/链条发射器最大射程（{1:0.#}m），请靠近一些再架设。", "Target wall is ~{0:0.#}m away, beyond Vine/Chain Launcher range ({1:0.#}m). Move closer first.", dist, maxRange);
                return false;
            }

            // The dot with world up is the sine of elevation. Above 0.5 means steeper than 30
            // degrees upward, and below -0.7 means steeper than about 44.4 degrees downward.
            float angleToUp = Vector3.Dot(Vector3.up, (endPos - start).normalized);
            if (angleToUp > 0.5f || angleToUp < -0.7f)
            {
                message = Loc.T("目标角度过陡（超出原版藤蔓/链桥可架设倾角），请标记较平缓的对面岩壁再试。", "Target angle is too steep for a vine/chain bridge; ping a flatter wall across.");
                return false;
            }

            Vector2 limits = new Vector2(jungleVine.minDown, jungleVine.maxDown);
            // The sag search makes up to 10 tries, moving from the midpoint of minDown..maxDown
            // toward minCheckDown, and the first path CheckVinePath accepts wins. For example,
            // minDown 2 and maxDown 6 give minCheckDown 0.5 and tries from -4 up to -0.5 in steps
            // of about 0.39.
            float minCheckDown = Mathf.Max(0.35f, limits.x * 0.25f);
            bool pathValid = false;
            float bestDown = -Mathf.Lerp(limits.x, limits.y, 0.5f);
            Vector3 bestMid = Vector3.Lerp(start, endPos, 0.5f);
            Vector3 testMid = default;

            for (int k = 0; k < 10; k++)
            {
                float progress = k / 9f;
                float testDown = -Mathf.Lerp(Mathf.Lerp(limits.x, limits.y, 0.5f), minCheckDown, progress);
                if (JungleVine.CheckVinePath(start, endPos, testDown, ref testMid, 0f))
                {
                    bestDown = testDown;
                    bestMid = testMid;
                    pathValid = true;
                    break;
                }
            }

            if (!pathValid)
            {
                message = Loc.T("两点之间被地形阻挡，无法架设藤蔓/链桥（请换一个开阔角度再试）。", "Path blocked by terrain; cannot build vine/chain bridge here.");
                return false;
            }

            // The relay receives the start, end, chosen midpoint and sag, and one use is consumed
            // on success.
            if (ShouldUseMasterItemRelay()
                && Network.PhotonSync.Instance.RequestMasterSpawnItem(
                    Network.MasterItemRelay.SpawnModeVineBridge, prefab.itemID, shooter.vinePrefab.name, null,
                    start, Quaternion.identity, endPos, bestMid, 0, 0, bestDown))
            {
                consumedAll = ConsumeOneUseOrClear(prefab, data);
                _log?.LogInfo($"[Bag:Vine] 已请求房主架设房间藤蔓/链桥：{start} -> {endPos}");
                message = Loc.F("{0}已从你身边向标记点架起了一条可攀爬藤蔓/链桥！", "{0} built a climbable vine/chain bridge to the marked spot!", Loc.Name);
                return true;
            }
            // The master spawns a room object and other clients a player-owned one. The buffered
            // RPC then sends the same geometry to everyone, including players who join later.
            GameObject? vineObj = Photon.Pun.PhotonNetwork.IsMasterClient
                ? Photon.Pun.PhotonNetwork.InstantiateRoomObject(shooter.vinePrefab.name, start, Quaternion.identity, (byte)0, null)
                : Photon.Pun.PhotonNetwork.Instantiate(shooter.vinePrefab.name, start, Quaternion.identity, (byte)0, null);
            JungleVine? spawnedVine = vineObj != null ? vineObj.GetComponent<JungleVine>() : null;
            if (spawnedVine == null)
            {
                message = Loc.T("联网生成藤蔓/链桥失败。", "Failed to instantiate vine/chain bridge.");
                return false;
            }

            spawnedVine.photonView.RPC("ForceBuildVine_RPC", Photon.Pun.RpcTarget.AllBuffered, start, endPos, bestDown, bestMid);

            try
            {
                if (GameUtils.instance != null)
                    IncrementPermanentItemsPlacedMethod?.Invoke(GameUtils.instance, null);
            }
            catch { }
            // A use is consumed only after the vine exists and its build RPC has been sent.
            consumedAll = ConsumeOneUseOrClear(prefab, data);
            _log?.LogInfo($"[Bag:Vine] 已架设藤蔓/链桥：{start} -> {endPos}");
            message = Loc.F("{0}已从你身边向标记点架起了一条可攀爬藤蔓/链桥！", "{0} built a climbable vine/chain bridge to the marked spot!", Loc.Name);
            return true;
        }
        catch (Exception ex)
        {
            message = Loc.F("架设藤蔓/链桥异常：{0}", "Vine bridge error: {0}", ex.Message);
            return false;
        }
    }

    private bool TryDeployNetworkedMagicBean(Item prefab, ItemInstanceData? data, Vector3 targetPos, Vector3 normal, out string message)
    {
        try
        {
            // The surface normal defaults to world up and serves as the spawn and throw axis.
            Vector3 up = normal.sqrMagnitude > 0.001f ? normal.normalized : Vector3.up;
            string cleaned = prefab.name.Replace("(Clone)", "").Trim();

            int terrainMask = (int)HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);

            // Casts along up from 0.05 above the target for desired+0.16. If terrain is overhead,
            // the offset becomes the hit distance minus 0.12, clamped to [0.14, desired]. For
            // example, desired 0.55 with a hit at 0.4 gives 0.28.
            float SafeSpawnOffset(float desired)
            {
                if (Physics.Raycast(targetPos + up * 0.05f, up, out RaycastHit c0, desired + 0.16f, terrainMask, QueryTriggerInteraction.Ignore))
                    return Mathf.Clamp(c0.distance - 0.12f, 0.14f, desired);
                return desired;
            }

            if (ShouldUseMasterItemRelay()
                && Network.PhotonSync.Instance.RequestMasterSpawnItem(
                    Network.MasterItemRelay.SpawnModeMagicBean, prefab.itemID, cleaned, data,
                    targetPos + up * SafeSpawnOffset(0.55f), Quaternion.identity, up, Vector3.zero))
            {
                _log?.LogInfo($"[Bag:MagicBean] 已请求房主投下魔豆 @ {targetPos}");
                message = Loc.F("{0}已向目标位置种下魔豆！", "{0} planted the Magic Bean at the marked spot!", Loc.Name);
                return true;
            }

            // The local path copies the given data, or creates data with a fresh Guid. It then
            // marks the Used entry true, registering the entry when it is missing.
            ItemInstanceData freshData = data != null ? data.Copy() : new ItemInstanceData(Guid.NewGuid());

            if (!freshData.TryGetDataEntry(DataEntryKey.Used, out OptionableBoolItemData entry) || entry == null)
            {
                entry = freshData.RegisterNewEntry<OptionableBoolItemData>(DataEntryKey.Used);
            }
            if (entry != null)
            {
                entry.HasData = true;
                entry.Value = true;
            }

            // An online non-master client spawns higher (0.95 against 0.55) and throws slower (3.8
            // against 6.5) along the negative normal.
            bool isOnlineNonHost = PeakCompanion.Network.PhotonSync.Instance != null
                                                   && PeakCompanion.Network.PhotonSync.Instance.IsInOnlineRoom
                                                   && !Photon.Pun.PhotonNetwork.IsMasterClient;

            float spawnOffset = SafeSpawnOffset(isOnlineNonHost ? 0.95f : 0.55f);
            Vector3 spawnPos = targetPos + up * spawnOffset;

            // No scheduled handover is requested; ownership is transferred explicitly below, after
            // the physics are set.
            if (!TrySpawnWorldItemLocalDirect(prefab, freshData, spawnPos, out Item? newItem, out string spawnErr,
                 scheduleHandoverToMaster: false, handoverDelaySec: 0.08f))
            {
                message = Loc.F("联网生成魔豆失败：{0}", "Failed to spawn Magic Bean: {0}", spawnErr);
                return false;
            }

            if (newItem != null)
            {
                if (newItem.rig != null)
                {
                    newItem.rig.isKinematic = false;
                    newItem.rig.linearVelocity = -up * (isOnlineNonHost ? 3.8f : 6.5f);
                }
                // Physics are force-synced for 12 frames, and then the online non-master client
                // tries to hand ownership to the master, ignoring failures.
                Network.MasterItemRelay.ForceSyncItemPhysics(newItem, frames: 12);
                // Hand ownership to the master client
                if (isOnlineNonHost
                    && newItem.photonView != null
                    && Photon.Pun.PhotonNetwork.MasterClient != null)
                {
                    try { newItem.photonView.TransferOwnership(Photon.Pun.PhotonNetwork.MasterClient); }
                    catch { }
                }
            }
            _log?.LogInfo($"[Bag:MagicBean] 已向目标点投下魔豆 @ {targetPos} (unmoddedNonHost={isOnlineNonHost})");
            message = Loc.F("{0}已向目标位置种下魔豆！", "{0} planted the Magic Bean at the marked spot!", Loc.Name);
            return true;
        }
        catch (Exception ex)
        {
            message = Loc.F("种下魔豆异常：{0}", "Magic Bean error: {0}", ex.Message);
            return false;
        }
    }

    private bool TryDeployNetworkedFlare(Item prefab, ItemInstanceData? data, Vector3 pos, out string message)
    {
        try
        {
            // The color defaults to red and otherwise uses the player's customization color with
            // alpha forced to 1. The relay receives it packed as an RGB vector.
            Color playerColor = Color.red;
            Character? local = Character.localCharacter;
            if (local != null && local.refs != null && local.refs.customization != null)
            {
                playerColor = local.refs.customization.PlayerColor;
                playerColor.a = 1f;
            }

            string cleaned = prefab.name.Replace("(Clone)", "").Trim();

            if (ShouldUseMasterItemRelay()
                && Network.PhotonSync.Instance.RequestMasterSpawnItem(
                    Network.MasterItemRelay.SpawnModeFlare, prefab.itemID, cleaned, data, pos, Quaternion.identity, new Vector3(playerColor.r, playerColor.g, playerColor.b), Vector3.zero))
            {
                _log?.LogInfo($"[Bag:Flare] 已请求房主原生点燃并投放信号弹 @ {pos}");
                message = Loc.F("{0}已点燃信号弹并投放到目标位置！", "{0} lit and dropped the Flare!", Loc.Name);
                return true;
            }

            // The local spawn schedules a handover to the master after 0.2 s.
            if (!TrySpawnWorldItemLocalDirect(prefab, data, pos, out Item? newItem, out string spawnErr, scheduleHandoverToMaster: true, handoverDelaySec: 0.2f))
            {
                message = Loc.F("联网生成信号弹失败：{0}", "Failed to spawn Flare: {0}", spawnErr);
                return false;
            }

            if (newItem != null)
            {
                // Ignition runs one frame later in a coroutine rather than right after the spawn.
                StartCoroutine(IgniteLocalFlareNativeNextFrameRoutine(newItem, local, playerColor, pos));
            }

            _log?.LogInfo($"[Bag:Flare] 已原生点燃并投放信号弹 @ {pos}");
            message = Loc.F("{0}已点燃信号弹并投放到目标位置！", "{0} lit and dropped the Flare!", Loc.Name);
            return true;
        }
        catch (Exception ex)
        {
            message = Loc.F("点燃信号弹异常：{0}", "Flare error: {0}", ex.Message);
            return false;
        }
    }

    private IEnumerator IgniteLocalFlareNativeNextFrameRoutine(Item item, Character? local, Color fallbackColor, Vector3 pos)
    {
        // After one frame it stops if the item is gone. The holder is set to the local character
        // during ignition and then restored.
        yield return null;
        if (item == null) yield break;

        try
        {
            var originalHolder = item.holderCharacter;
            if (local != null)
                item.holderCharacter = local;

            Action_Flare? flareAction = item.GetComponentInChildren<Action_Flare>(true);
            Flare? flare = item.GetComponentInChildren<Flare>(true);
            // The flare action is preferred, and lighting the Flare directly is the fallback.
            if (flareAction != null)
                flareAction.RunAction();
            else if (flare != null)
                flare.LightFlare();

            if (flare != null)
            {
                // Without a local character, the fallback color is written to both the flare and
                // its Color data entry. The helicopter summon runs whenever a Flare component
                // exists.
                if (local == null)
                {
                    flare.flareColor = fallbackColor;
                    flare.GetData<ColorItemData>(DataEntryKey.Color).Value = fallbackColor;
                }

                PeakCompanion.Network.MasterItemRelay.TrySummonPeakHelicopterSafe(flare, pos);
            }

            PlayItemUsedSfx(item, item.transform.position);
            item.holderCharacter = originalHolder;
        }
        catch { }
    }
}

/*
 * Deploys rope items from the companion's one-slot bag and triggers other bag items through the
 * game's own item actions. TryDeployNetworkedRope tries a rope-shooter path, which depends on
 * ammo, and then a rope-spool path, which depends on fuel. Each path either asks the host to spawn
 * the rope through the item relay or instantiates the anchor and rope over Photon itself, then
 * starts a coroutine that attaches and spools out the rope, and destroys any half-built objects if
 * a step fails. TryTriggerNativeBagItem reads the slot state (_hasItem, _prefabRef, _cachedInfo,
 * _itemData, _itemId), classifies the item by the components on its prefab, and picks a target,
 * spawn pose, hold time and emotes. It then hands everything to ExecuteNativeItemActionRoutine and
 * returns a status message before the action plays out.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using PeakCompanion.Network;
using PeakCompanion.UI;
using Photon.Pun;
using System;
using System.Linq;
using UnityEngine;
using Zorro.Core;

namespace PeakCompanion.Core;

/// <summary>
/// Tracks the one-slot companion backpack.
/// </summary>
public sealed partial class CompanionInventory : MonoBehaviour
{
    /// <summary>
    /// Returns true once a rope has been spawned locally or the host has accepted the request, and
    /// always sets message. The shooter path runs first; if the prefab has a usable shooter but the
    /// local spawn fails, control falls through to the spool check, and then to the "no anchor
    /// prefab" failure.
    /// </summary>
    private bool TryDeployNetworkedRope(Item prefab, ItemInstanceData data, Character local, Vector3 anchorPos, Vector3 normal, out bool consumedAll, out string message)
    {
        // Starts as true, so every failure return and the catch report the item as used up unless
        // a consume helper has already replaced the value.
        consumedAll = true;
        try
        {
            // Passing true lets the search include inactive child objects of the prefab.
            var shooter = prefab.GetComponentInChildren<RopeShooter>(true);
            if (shooter != null && shooter.ropeAnchorWithRopePref != null)
            {
                // Empty ammo is detected only when an Ammo entry exists and holds zero or less;
                // null data or a missing entry lets the shot go ahead.
                if (data != null && data.TryGetDataEntry<IntItemData>(DataEntryKey.Ammo, out var ammo) && ammo != null && ammo.Value <= 0)
                {
                    try
                    {
                        if (shooter.emptySound != null)
                        {
                            // Every configured empty sound plays at the companion's position, and
                            // any exception is swallowed so audio problems never stop the
                            // out-of-ammo message.
                            for (int s = 0; s < shooter.emptySound.Length; s++)
                            {
                                shooter.emptySound[s]?.Play(transform.position);
                            }
                        }
                    }
                    catch { }
                    message = Loc.T("绳索发射器已经没有弹药啦。", "Rope Cannon is out of ammo.");
                    return false;
                }

                var rot = ComputeVanillaRopeAnchorRotation(local, anchorPos, normal, isShooter: true);
                // Segment count is shooter.length when it is above 1, otherwise 16, clamped to [4,
                // Rope.MaxSegments]; a length of 2 becomes 4 and a length of 0 becomes 16.
                float targetSegs = Mathf.Clamp(shooter.length > 1f ? shooter.length : 16f, 4f, Rope.MaxSegments);
                // Spool time is 0.06 s per segment, clamped to 1–3 s: 16 segments give 0.96 s,
                // raised to 1 s; 40 give 2.4 s; 60 or more give 3 s.
                float spoolTime = Mathf.Clamp(targetSegs * 0.06f, 1f, 3.0f);

                // Relay the deploy to the host when required; feedback and ammo use stay local.
                if (ShouldUseMasterItemRelay()
                    && PhotonSync.Instance.RequestMasterSpawnItem(
                        MasterItemRelay.SpawnModeRopeShooter, prefab.itemID,
                        shooter.ropeAnchorWithRopePref.name, null,
                        anchorPos, rot, Vector3.zero, Vector3.zero,
                        0, 0, targetSegs, spoolTime, false, false))
                {
                    // Feedback and ammo use happen only after the host accepts the request; if
                    // RequestMasterSpawnItem returns false, the code falls through and spawns
                    // locally instead.
                    PlayRopeShooterNativeFeedback(shooter, transform.position, targetSegs);
                    consumedAll = ConsumeRopeShooterAmmo(shooter, data);
                    _log?.LogInfo($"[Bag:Rope] 已请求房主部署房间绳索发射器：segs={targetSegs:0.#} @ {anchorPos}");
                    message = Loc.F("{0}已使用绳索发射器在目标位置打下锚点并放出绳索！", "{0} fired the Rope Cannon and anchored the rope!", Loc.Name);
                    return true;
                }

                // On the master client the anchor becomes a room object, which stays in the room
                // if its creator leaves; other clients own the object they instantiate.
                GameObject anchorGo = PhotonNetwork.IsMasterClient
                    ? PhotonNetwork.InstantiateRoomObject(shooter.ropeAnchorWithRopePref.name, anchorPos, rot)
                    : PhotonNetwork.Instantiate(shooter.ropeAnchorWithRopePref.name, anchorPos, rot);
                if (anchorGo != null)
                {
                    var anchorWithRope = anchorGo.GetComponent<RopeAnchorWithRope>();
                    // If the spawned anchor lacks this component or a rope prefab, the rope is
                    // skipped and the anchor is destroyed further down.
                    if (anchorWithRope != null && anchorWithRope.ropePrefab != null)
                    {
                        // Prefers the component's own anchor reference and falls back to a
                        // RopeAnchor on the spawned root.
                        var anchor = anchorWithRope.anchor != null ? anchorWithRope.anchor : anchorGo.GetComponent<RopeAnchor>();
                        if (anchor != null)
                        {
                            try
                            {
                                // Activates a disabled anchor point and clears Ghost on the
                                // spawned anchor; any exception here is ignored so the rope spawn
                                // can still proceed.
                                if (anchor.anchorPoint != null && !anchor.anchorPoint.gameObject.activeSelf)
                                    anchor.anchorPoint.gameObject.SetActive(true);
                                anchor.Ghost = false;
                            }
                            catch { }
                        }

                        // Falls back to the root transform and the root PhotonView when the anchor
                        // or its fields are missing, so the rope position and attachment target
                        // always have a value to use.
                        Transform anchorTf = anchor != null && anchor.anchorPoint != null ? anchor.anchorPoint : anchorGo.transform;
                        PhotonView anchorPv = anchor != null && anchor.photonView != null ? anchor.photonView : anchorGo.GetComponent<PhotonView>();
                        // The rope's spawn point is derived from the anchor point's position and
                        // the anchor object's up axis, not from anchorPos directly.
                        Vector3 ropeSpawn = MasterItemRelay.ResolveSafeRopeSpawnPos(anchorTf.position, anchorGo.transform.up);

                        GameObject ropeGo = PhotonNetwork.IsMasterClient
                            ? PhotonNetwork.InstantiateRoomObject(anchorWithRope.ropePrefab.name, ropeSpawn, Quaternion.identity)
                            : PhotonNetwork.Instantiate(anchorWithRope.ropePrefab.name, ropeSpawn, Quaternion.identity);
                        Rope rope = ropeGo != null ? ropeGo.GetComponent<Rope>() : null;
                        // Both the Rope component and the anchor's PhotonView are needed to attach
                        // the rope; without either, the rope object and then the anchor are
                        // destroyed.
                        if (rope != null && anchorPv != null)
                        {
                            // Fills in the anchor component's rope fields so it refers to the rope
                            // spawned here, with the same length and spool time passed to the
                            // coroutine.
                            anchorWithRope.ropeSegmentLength = targetSegs;
                            anchorWithRope.spoolOutTime = spoolTime;
                            anchorWithRope.ropeInstance = ropeGo;
                            anchorWithRope.rope = rope;

                            // The coroutine runs on this component, so it stops if the companion's
                            // GameObject is destroyed or deactivated before spooling ends.
                            base.StartCoroutine(MasterItemRelay.DeployAnchoredRopeRoutine(rope, anchorPv, targetSegs, spoolTime));
                            PlayRopeShooterNativeFeedback(shooter, transform.position, targetSegs);
                            // Ammo is consumed only after both objects exist, so a failed local
                            // spawn leaves the ammo count unchanged.
                            consumedAll = ConsumeRopeShooterAmmo(shooter, data);

                            try
                            {
                                if (GameUtils.instance != null)
                                {
                                    // Invokes a stored method on GameUtils.instance with no
                                    // arguments; the null-conditional skips the call when the
                                    // method was never resolved, and exceptions are ignored.
                                    IncrementPermanentItemsPlacedMethod?.Invoke(GameUtils.instance, null);
                                }
                            }
                            catch { }

                            _log?.LogInfo($"[Bag:Rope] RopeShooter 部署完成（对齐锚向+Tie）：segs={targetSegs:0.#} @ {anchorPos}");
                            message = Loc.F("{0}已使用绳索发射器在目标位置打下锚点并放出绳索！", "{0} fired the Rope Cannon and anchored the rope!", Loc.Name);
                            return true;
                        }

                        // Reached only when the rope or the anchor's PhotonView is missing; the
                        // rope object is removed here, and the anchor is removed just below.
                        if (ropeGo != null)
                        {
                            DestroyTempNetworkedObjectImmediate(ropeGo);
                        }
                    }

                    DestroyTempNetworkedObjectImmediate(anchorGo);
                }
            }

            // The spool path needs a RopeSpool with a rope prefab and a RopeTier with an anchor
            // prefab; a prefab lacking any of these ends in the failure message.
            var spool = prefab.GetComponentInChildren<RopeSpool>(true);
            var legacyTier = prefab.GetComponentInChildren<RopeTier>(true);
            if (spool != null && spool.ropePrefab != null && legacyTier != null && legacyTier.anchorPrefab != null)
            {
                // Start fuel defaults to 60 when ropeStartFuel is 1 or less, and the minimum is at
                // least 2 segments.
                float fuelStart = spool.ropeStartFuel > 1f ? spool.ropeStartFuel : 60f;
                float minSegs = Mathf.Max(2f, spool.minSegments > 0.1f ? spool.minSegments : 2f);

                float currFuel = fuelStart;
                // With no data or no Fuel entry, the spool is treated as full; a stored negative
                // value is clamped to 0.
                if (data != null && data.TryGetDataEntry<FloatItemData>(DataEntryKey.Fuel, out var fData) && fData != null)
                {
                    currFuel = Mathf.Max(0f, fData.Value);
                }

                // A spool holding no more than minSegs is refused: with minSegs 2, fuel 2 fails
                // and fuel 2.5 proceeds.
                if (currFuel <= minSegs)
                {
                    consumedAll = true;
                    message = Loc.T("这卷绳索已经用完了。", "This rope spool is out of rope.");
                    return false;
                }

                var rot = ComputeVanillaRopeAnchorRotation(local, anchorPos, normal, isShooter: false);
                // All remaining fuel is deployed at once, clamped to [max(4, minSegs),
                // Rope.MaxSegments]. With fuel 3 the rope gets 4 segments and fuel drops to max(0,
                // 3 − 4) = 0; with fuel 10 it gets 10 segments and a 1 s spool time.
                float targetSegs = Mathf.Clamp(currFuel, Mathf.Max(4f, minSegs), Rope.MaxSegments);
                float spoolTime = Mathf.Clamp(targetSegs * 0.06f, 1f, 3.0f);

                // Spool relay to the host, as for the rope shooter.
                if (ShouldUseMasterItemRelay()
                    && PhotonSync.Instance.RequestMasterSpawnItem(
                        MasterItemRelay.SpawnModeRopeSpool, prefab.itemID,
                        legacyTier.anchorPrefab.name + "|" + spool.ropePrefab.name, null,
                        anchorPos, rot, Vector3.zero, Vector3.zero,
                        0, 0, targetSegs, spoolTime, false, false))
                {
                    // As on the shooter path, the sound, fuel deduction and climb statistic apply
                    // only when the host accepted the request.
                    PlayItemUsedSfx(prefab, anchorPos);
                    consumedAll = ConsumeRopeSpoolFuel(spool, data, currFuel, targetSegs, out float remFuel);
                    try
                    {
                        (Singleton<AchievementManager>.Instance)?.AddToRunBasedFloat(RUNBASEDVALUETYPE.RopeDistanceClimbed, Rope.GetLengthInMeters(targetSegs));
                    }
                    catch { }
                    _log?.LogInfo($"[Bag:Rope] 已请求房主部署房间绳卷：targetSegs={targetSegs:0.#}, remFuel={remFuel:0.#}/{fuelStart:0.#} @ {anchorPos}");
                    // The message shows remaining fuel out of the start fuel only when the spool
                    // is not finished.
                    message = consumedAll
                        ? Loc.F("{0}已在目标位置钉好绳锚并放下绳索（约 {1:0.#} 节，绳卷已用完）！", "{0} anchored and spooled out a rope (~{1:0.#} segments, spool finished)!", Loc.Name, targetSegs)
                        : Loc.F("{0}已在目标位置钉好绳锚并放下绳索（约 {1:0.#} 节，绳卷还剩 {2:0.#}/{3:0.#}）！", "{0} anchored and spooled out a rope (~{1:0.#} segments, {2:0.#}/{3:0.#} left)!", Loc.Name, targetSegs, remFuel, fuelStart);
                    return true;
                }

                // Mirrors the shooter's local spawn, but uses the spool's anchor prefab directly,
                // so no anchor-with-rope component is filled in.
                GameObject anchorGo = PhotonNetwork.IsMasterClient
                    ? PhotonNetwork.InstantiateRoomObject(legacyTier.anchorPrefab.name, anchorPos, rot)
                    : PhotonNetwork.Instantiate(legacyTier.anchorPrefab.name, anchorPos, rot);
                if (anchorGo != null)
                {
                    RopeAnchor anchor = anchorGo.GetComponent<RopeAnchor>();
                    if (anchor != null)
                    {
                        try
                        {
                            if (anchor.anchorPoint != null && !anchor.anchorPoint.gameObject.activeSelf)
                                anchor.anchorPoint.gameObject.SetActive(true);
                            anchor.Ghost = false;
                        }
                        catch { }
                    }

                    Transform anchorTf = anchor != null && anchor.anchorPoint != null ? anchor.anchorPoint : anchorGo.transform;
                    PhotonView anchorPv = anchor != null && anchor.photonView != null ? anchor.photonView : anchorGo.GetComponent<PhotonView>();
                    Vector3 ropeSpawn = MasterItemRelay.ResolveSafeRopeSpawnPos(anchorTf.position, anchorGo.transform.up);

                    GameObject ropeGo = PhotonNetwork.IsMasterClient
                        ? PhotonNetwork.InstantiateRoomObject(spool.ropePrefab.name, ropeSpawn, Quaternion.identity)
                        : PhotonNetwork.Instantiate(spool.ropePrefab.name, ropeSpawn, Quaternion.identity);
                    // A missing rope object skips straight to destroying the anchor; a rope
                    // without a Rope component or anchor view is destroyed first.
                    if (ropeGo != null)
                    {
                        Rope spoolRope = ropeGo.GetComponent<Rope>();
                        if (spoolRope != null && anchorPv != null)
                        {
                            base.StartCoroutine(MasterItemRelay.DeployAnchoredRopeRoutine(spoolRope, anchorPv, targetSegs, spoolTime));
                            PlayItemUsedSfx(prefab, anchorPos);
                            // remFuel is scoped to this branch and is used only by the log and
                            // message below.
                            consumedAll = ConsumeRopeSpoolFuel(spool, data, currFuel, targetSegs, out float remFuel);

                            try
                            {
                                (Singleton<AchievementManager>.Instance)?.AddToRunBasedFloat(RUNBASEDVALUETYPE.RopeDistanceClimbed, Rope.GetLengthInMeters(targetSegs));
                                if (GameUtils.instance != null)
                                {
                                    IncrementPermanentItemsPlacedMethod?.Invoke(GameUtils.instance, null);
                                }
                            }
                            catch { }

                            _log?.LogInfo($"[Bag:Rope] RopeSpool 部署完成（对齐原版燃料扣减）：targetSegs={targetSegs:0.#}, remFuel={remFuel:0.#}/{fuelStart:0.#}, antigrav={spoolRope.antigrav} @ {ropeSpawn}");
                            message = consumedAll
                                ? Loc.F("{0}已在目标位置钉好绳锚并放下绳索（约 {1:0.#} 节，绳卷已用完）！", "{0} anchored and spooled out a rope (~{1:0.#} segments, spool finished)!", Loc.Name, targetSegs)
                                : Loc.F("{0}已在目标位置钉好绳锚并放下绳索（约 {1:0.#} 节，绳卷还剩 {2:0.#}/{3:0.#}）！", "{0} anchored and spooled out a rope (~{1:0.#} segments, {2:0.#}/{3:0.#} left)!", Loc.Name, targetSegs, remFuel, fuelStart);
                            return true;
                        }

                        DestroyTempNetworkedObjectImmediate(ropeGo);
                    }
                    // After cleanup, control falls through to the generic failure message rather
                    // than retrying.
                    DestroyTempNetworkedObjectImmediate(anchorGo);
                }
            }

            message = Loc.T("未在绳索道具上找到可用锚点预制体。", "No deployable rope anchor prefab found.");
            return false;
        }
        catch (Exception ex)
        {
            message = Loc.F("部署绳索失败：{0}", "Rope deploy failed: {0}", ex.Message);
            _log?.LogWarning("[Bag:Rope] " + message);
            return false;
        }
    }

    /// <summary>
    /// Writes the fuel left after deploying, creating the Fuel entry when it is missing, and
    /// updates the use percentage as a fraction of start fuel. It returns true when the remainder
    /// is at or below the minimum: with start 60, current 60 and 40 deployed, 20 remain, the
    /// percentage is 0.333 and the result is false; deploying 58 leaves 2 ≤ 2, so the result is
    /// true.
    /// </summary>
    private static bool ConsumeRopeSpoolFuel(RopeSpool spool, ItemInstanceData data, float currentFuel, float deployedSegs, out float remainingFuel)
    {
        float fuelStart = spool != null && spool.ropeStartFuel > 1f ? spool.ropeStartFuel : 60f;
        float minSegs = spool != null && spool.minSegments > 0.1f ? Mathf.Max(2f, spool.minSegments) : 2f;
        remainingFuel = Mathf.Max(0f, currentFuel - deployedSegs);

        // With null data nothing is stored, but the result is still computed from the passed-in
        // values.
        if (data != null)
        {
            if (!data.TryGetDataEntry<FloatItemData>(DataEntryKey.Fuel, out FloatItemData fuelData) || fuelData == null)
            {
                fuelData = data.RegisterNewEntry<FloatItemData>(DataEntryKey.Fuel);
            }

            fuelData.Value = remainingFuel;
            UpdateUsePercentage(data, remainingFuel / fuelStart);
        }

        return remainingFuel <= minSegs;
    }

    /// <summary>
    /// Reports whether the game GUI can show the friend-use progress ring for this character; any
    /// exception while checking counts as false.
    /// </summary>
    private static bool CanShowNativeFriendFeedRing(Character local)
    {
        try
        {
            return local != null &&
                local.photonView != null &&
                GUIManager.instance != null &&
                GUIManager.instance.friendUseItemProgressPrefab != null &&
                GUIManager.instance.friendProgressTF != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Validates the slot and target, classifies the item, works out a pose and timing, and starts
    /// ExecuteNativeItemActionRoutine. A true result means the action was started, not that it
    /// finished, and the message describes what is about to happen.
    /// </summary>
    private bool TryTriggerNativeBagItem(
        Character local,
        string targetSpecifier,
        Vector3? pingPoint,
        Vector3? pingNormal,
        bool confirmed,
        out Vector3? actionMoveSpot,
        out string message)
    {
        // Outputs are reset first so that each early return leaves no move spot.
        actionMoveSpot = null;
        message = string.Empty;
        if (local == null || local.data == null)
        {
            message = Loc.T("当前不在局内，无法使用道具。", "Not in-game; cannot use item.");
            return false;
        }
        // The slot counts as empty unless the item flag, the prefab reference and the cached info
        // are all present.
        if (!_hasItem || _prefabRef == null || _cachedInfo == null)
        {
            message = Loc.F("{0}背包是空的。", "{0}'s bag is empty.", Loc.Name);
            return false;
        }

        Item prefab = _prefabRef;
        ItemInstanceData data = _itemData;
        ItemInfoDto info = _cachedInfo;
        string cat = info.Category;
        string name = info.Name;

        // Raycast-placed items need a valid surface along the aim; refuse otherwise.
        var rayAct = prefab.GetComponentInChildren<Peak.Action_RaycastSpawnSomething>(true);
        // Only raycast-spawn items that base their shootable state on the raycast are checked: aim
        // comes from the main camera, or else from the head and look direction. Distance defaults
        // to 25 m when maxDistance is 0.5 or less, and a zero layer mask falls back to the
        // Terrain_Prop mask.
        if (rayAct != null && rayAct.setShootableBasedOnRaycast)
        {
            Camera rayCam = ScoutCamera.ResolveMainCamera();
            Vector3 rayOrigin = rayCam != null ? rayCam.transform.position : local.Head;
            Vector3 rayDir = rayCam != null && rayCam.transform.forward.sqrMagnitude > 0.001f
                ? rayCam.transform.forward.normalized
                : (local.data.lookDirection.sqrMagnitude > 0.001f ? local.data.lookDirection.normalized : Vector3.forward);
            float rayDist = rayAct.maxDistance > 0.5f ? rayAct.maxDistance : 25f;
            int rayMask = rayAct.hitLayerMask.value != 0
                ? rayAct.hitLayerMask.value
                : (int)HelperFunctions.GetMask(HelperFunctions.LayerType.Terrain_Prop);
            if (!Physics.Raycast(rayOrigin, rayDir, rayDist, rayMask, rayAct.queryTriggerInteraction))
            {
                message = Loc.F("准星方向 {0:0.#}m 内没有可供放置「{1}」的有效落点，请先对准目标表面再使用。",
                    "No valid target surface within {0:0.#}m along your aim to use '{1}'.", rayDist, name);
                return false;
            }
        }

        // Magic Bugle with too little magic fuel left for a toot: refuse and discard it.
        var bugleGuard = prefab.GetComponentInChildren<MagicBugle>(true);
        // The guard applies only when fuel can be read; the threshold is at least 0.05, so a toot
        // cost of 0.02 still needs 0.05 fuel. An empty bugle is cleared from the slot before
        // refusing.
        if (bugleGuard != null
            && TryReadFuel(data, out float currMagicFuel)
            && currMagicFuel < Mathf.Max(0.05f, bugleGuard.initialTootCost))
        {
            message = Loc.F("「{0}」已经吹空没有魔力啦。", "'{0}' has no magic left.", name);
            ClearSlot(true);
            return false;
        }

        // Only consumables, balloons and items flagged for friend use may target someone other
        // than the local player.
        bool isFriendlyTargetable = cat == "consumable" || cat == "balloon" || prefab.canUseOnFriend;

        Character target = local;
        string targetLabel = "player";
        // An unresolved specifier keeps the local player and the label "player", which later
        // selects "you" in the balloon message.
        if (isFriendlyTargetable && !string.IsNullOrWhiteSpace(targetSpecifier))
        {
            var tc = ItemInspector.ResolveTargetCharacter(targetSpecifier, out string tLabel);
            if (tc != null)
            {
                target = tc;
                targetLabel = tLabel;
            }
        }

        // A dead target is refused even when it is the local player.
        if (target == null || target.data == null || target.data.dead)
        {
            message = Loc.T("未找到可生效的存活目标角色。", "No eligible alive target character found.");
            return false;
        }

        bool isRemoteFriendAction = isFriendlyTargetable && !target.IsLocal;
        if (isRemoteFriendAction)
        {
            // For a remote friend the companion is sent to half a metre above the target's head.
            actionMoveSpot = target.Head + Vector3.up * 0.5f;
        }

        // A horn is recognised by category or by any bugle, bugle-sound or call-scoutmaster
        // component, so a Magic Bugle is always a horn.
        bool isMoraleHorn =
            cat == "bugle" ||
            cat == "scoutmaster_bugle" ||
            prefab.GetComponentInChildren<MagicBugle>(true) != null ||
            prefab.GetComponentInChildren<BugleSFX>(true) != null ||
            prefab.GetComponentInChildren<Action_CallScoutmaster>(true) != null;
        bool isScoutmasterCall = cat == "scoutmaster_bugle" || prefab.GetComponentInChildren<Action_CallScoutmaster>(true) != null;
        bool isBingBong = prefab.GetComponentInChildren<Action_AskBingBong>(true) != null;
        bool isLightPack = prefab.GetComponentInChildren<Peak.Action_LightRocketPack>(true) != null || prefab.GetComponentInChildren<Rocketpack>(true) != null;
        bool isRocketLauncher = prefab.GetComponentInChildren<Peak.Action_Antizooka>(true) != null;
        // Every flagged component routes the item to the routine's free-action handling instead of
        // the fallback spawn high above the target.
        bool isFreeNativeAction = isMoraleHorn || isBingBong || isLightPack || isRocketLauncher ||
                                  prefab.GetComponentInChildren<Action_MoraleBoost>(true) != null ||
                                  prefab.GetComponentInChildren<Action_ApplyMassAffliction>(true) != null ||
                                  prefab.GetComponentInChildren<Action_Spawn>(true) != null ||
                                  prefab.GetComponentInChildren<Peak.Action_RaycastSpawnSomething>(true) != null;

        // The rocket-pack flag is passed to the routine in three separate parameters, which all
        // carry the same value here.
        bool isPlayerDirectedItem = isBingBong || isLightPack;
        bool launchesRocketPack = isLightPack;
        bool isLightPackItem = isLightPack;

        Camera currentCam = ScoutCamera.ResolveMainCamera();
        Vector3 aimForward = currentCam != null ? currentCam.transform.forward : (local.data.lookDirection.sqrMagnitude > 0.001f ? local.data.lookDirection.normalized : Vector3.forward);
        Vector3 flatFwd = local.data.lookDirection_Flat.sqrMagnitude > 0.001f ? local.data.lookDirection_Flat.normalized : Vector3.forward;

        Vector3 spawnPosition;
        Quaternion fireRotation = Quaternion.identity;
        // Branch order decides the pose when an item matches several kinds: light pack first, then
        // Bing Bong, rocket launcher, free action, and everything else last.
        if (isLightPackItem)
        {
            // Rocket Pack: spawn at a nearby ping marker if there is one, otherwise just
            // ahead of the player; the nose points along the player's flat facing direction.
            const float RocketMarkerCommitRangeMeters = 8f;
            const float RocketSpawnClearanceMeters = 0.45f;
            // A ping marker is used only within 8 m of the player's center, with the spawn placed
            // 0.45 m off the surface along its normal (up if none). Otherwise the spawn is 1.35 m
            // ahead of the player and 0.45 m up, and the companion moves 0.6 m above that point.
            bool hasRecentPingMarker = pingPoint.HasValue && Vector3.Distance(local.Center, pingPoint.Value) <= RocketMarkerCommitRangeMeters;
            spawnPosition = hasRecentPingMarker
                ? pingPoint.Value + (pingNormal ?? Vector3.up) * RocketSpawnClearanceMeters
                : local.Center + flatFwd * 1.35f + Vector3.up * 0.45f;
            fireRotation = Quaternion.LookRotation(flatFwd, Vector3.up);
            actionMoveSpot = spawnPosition + Vector3.up * 0.6f;
        }
        else if (isBingBong)
        {
            float sideSign = ResolveBingBongSideSign(currentCam);
            ComputeBingBongDisplayPose(currentCam, sideSign, out spawnPosition, out fireRotation);
        }
        else if (isRocketLauncher)
        {
            spawnPosition = local.Head + aimForward * 0.65f;
            fireRotation = Quaternion.LookRotation(aimForward, Vector3.up);
        }
        else if (isFreeNativeAction)
        {
            // A free action spawns at the companion when it is within 5.5 m of the player's
            // center, otherwise 0.35 m above the player's head.
            spawnPosition = Vector3.Distance(transform.position, local.Center) <= 5.5f ? transform.position : local.Head + Vector3.up * 0.35f;
            fireRotation = Quaternion.LookRotation(aimForward, Vector3.up);
        }
        else
        {
            // Any other item spawns 220 m above the target's head, with an identity rotation.
            spawnPosition = target.Head + Vector3.up * 220f;
        }

        float existingBugleSeconds = 0f;
        if (bugleGuard != null)
        {
            // Bugle play time is the fuel left after the first toot, clamped to 0.55–2.4 s; fuel
            // defaults to totalTootTime (or 10) when unreadable. Fuel 10 with cost 1 gives 9,
            // clamped to 2.4; fuel 1.2 with cost 1 gives max(0.45, 0.2) = 0.45, raised to 0.55.
            float entryFuel = TryReadFuel(data, out float ef) ? ef : (bugleGuard.totalTootTime > 0.5f ? bugleGuard.totalTootTime : 10f);
            existingBugleSeconds = Mathf.Clamp(Mathf.Max(0.45f, entryFuel - bugleGuard.initialTootCost), 0.55f, 2.4f);
        }
        else if (isMoraleHorn)
        {
            // Other horns play for the item's primary use time plus 0.25 s, and never less than
            // 1.35 s.
            existingBugleSeconds = Mathf.Max(1.35f, prefab.usingTimePrimary + 0.25f);
        }

        // Hold-time precedence: consume-and-spawn or guidebook-page items 0.55 s, Bing Bong 3.8 s,
        // horn 0.65 s, rocket launcher 1.8 s, the "high_cost_confirm" category 2.2 s, and 1.35 s
        // for everything else.
        float holdSeconds = (prefab.GetComponentInChildren<Action_ConsumeAndSpawn>(true) != null ||
                             prefab.GetComponentInChildren<Action_SpawnGuidebookPage>(true) != null)
            ? 0.55f
            : (isBingBong ? 3.8f : (isMoraleHorn ? 0.65f : (isRocketLauncher ? 1.8f : (cat == "high_cost_confirm" ? 2.2f : 1.35f))));

        // The ring needs a target PhotonView; remote friend actions skip the GUI check, while
        // consumables and balloons used on the local player need the GUI ring parts present.
        bool showRing = target.photonView != null
            && (isRemoteFriendAction || ((cat == "consumable" || cat == "balloon") && CanShowNativeFriendFeedRing(target)));

        // The scoutmaster call takes precedence over other horns for the companion's emote; every
        // horn makes the target cheer, and everything else makes it hop.
        string sourceEmote = isScoutmasterCall ? "surprised" : (isMoraleHorn ? "excited" : "happy");
        string targetReaction = isMoraleHorn ? "cheer" : "hop";

        // All values computed above are handed to one coroutine; the message below is set before
        // the action has played out.
        StartCoroutine(ExecuteNativeItemActionRoutine(
            local, target, targetLabel, _itemId, prefab, data, info,
            spawnPosition, fireRotation, isPlayerDirectedItem, launchesRocketPack, isLightPackItem,
            isFreeNativeAction, isRemoteFriendAction, existingBugleSeconds, holdSeconds, showRing,
            sourceEmote, targetReaction));

        // Message precedence follows the same ordering as the flags: scoutmaster call, horn,
        // balloon, Bing Bong, light pack, remote friend, then a generic message.
        if (isScoutmasterCall)
        {
            message = Loc.T("已按你的确认原版吹响侦察长号角…小心身后！", "Blowing the Scoutmaster Bugle natively as confirmed... watch your back!");
        }
        else if (isMoraleHorn)
        {
            message = Loc.F("呜——{0}正在吹响「{1}」！", "Toot! {0} is playing '{1}'!", Loc.Name, name);
        }
        else if (cat == "balloon")
        {
            string tString = targetLabel == "player" ? Loc.T("你", "you") : target.characterName;
            message = Loc.F("{0}正在给{1}系上「{2}」…", "{0} is tying '{2}' onto {1}...", Loc.Name, tString, name);
        }
        else if (isBingBong)
        {
            message = Loc.F("{0}摇了摇「{1}」向它提问！", "{0} shook '{1}' to ask it a question!", Loc.Name, name);
        }
        else if (isLightPack)
        {
            message = Loc.F("{0}点燃了「{1}」的引信，快散开！", "{0} lit '{1}' — stand back!", Loc.Name, name);
        }
        else if (isRemoteFriendAction)
        {
            message = Loc.F("{0}正在飞往队友「{1}」身边为其使用「{2}」…", "{0} is flying to teammate '{1}' to use '{2}'...", Loc.Name, target.characterName, name);
        }
        else
        {
            message = Loc.F("{0}正在为你原生触发「{1}」…", "{0} is natively activating '{1}' for you...", Loc.Name, name);
        }

        return true;
    }

    /// <summary>
    /// Returns −1 when the companion sits to the camera's right and +1 otherwise, so the display
    /// pose is offset back toward the other side. It defaults to +1 without a camera or when the
    /// camera's flattened right axis is shorter than 0.02, as when the camera is rolled onto its
    /// side.
    /// </summary>
    private float ResolveBingBongSideSign(Camera cam)
    {
        if (cam == null) return +1f;
        Vector3 flatRight = Vector3.ProjectOnPlane(cam.transform.right, Vector3.up);
        if (flatRight.sqrMagnitude < 0.0004f) return +1f;
        flatRight.Normalize();
        Vector3 toCompanion = transform.position - cam.transform.position;
        float rightSign = Vector3.Dot(toCompanion, flatRight);
        return rightSign > 0f ? -1f : +1f;
    }

    private void ComputeBingBongDisplayPose(Camera cam, float sideSign, out Vector3 pos, out Quaternion rot)
    {
        Vector3 ourPos = transform.position;
        Vector3 flatRight = Vector3.right;
        Vector3 flatFwd = Vector3.forward;
        if (cam != null)
        {
            flatRight = Vector3.ProjectOnPlane(cam.transform.right, Vector3.up);
            if (flatRight.sqrMagnitude < 0.0004f) flatRight = Vector3.right;
            flatRight.Normalize();
            flatFwd = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up);
            if (flatFwd.sqrMagnitude < 0.0004f) flatFwd = Vector3.forward;
            flatFwd.Normalize();
        }

        // The pose sits 0.46 m sideways by sign, 0.14 m forward and 0.04 m below the companion,
        // all along the camera's horizontal axes; with no camera, world right and forward are
        // used.
        pos = ourPos + flatRight * (sideSign * 0.46f) + flatFwd * 0.14f + Vector3.up * (-0.04f);

        Vector3 toPlayer = cam != null ? (cam.transform.position - pos) : (-flatFwd);
        // Removing the vertical part keeps the item upright, so it only turns around the vertical
        // axis; the forward axis points along the horizontal line from the camera through the
        // pose, and identity is used when that line has almost no length.
        toPlayer.y = 0f;
        rot = toPlayer.sqrMagnitude > 0.001f
            ? Quaternion.LookRotation(-toPlayer.normalized, Vector3.up)
            : Quaternion.identity;
    }
}

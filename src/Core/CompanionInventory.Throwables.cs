/*
 * Turns the item stored in the companion's bag into an action in the world. Hazard throws land at
 * a ping or along the camera aim. General throws place the item on the ground, stick it to a
 * surface, smash it on the ground or lob it at a character. Confirmed high-cost items are thrown,
 * passed to the native bag trigger or dropped. Each path first works out a spawn point and
 * velocity, then asks the master relay to spawn the item. If that request is skipped or returns
 * false, it spawns the item locally and applies velocity and physics sync itself.
 * ConsumeOneUseOrClear and UpdateUsePercentage track remaining uses in the item's instance data.
 */
using System.Linq;
using BepInEx.Logging;
using Newtonsoft.Json;
using Peak.Afflictions;
using Photon.Pun;
using PeakCompanion.UI;
using UnityEngine;

namespace PeakCompanion.Core;

/// <summary>
/// Companion backpack/item system.
/// The companion owns one real Item stored in the standard backpack and can use, throw or place it.
/// Throw/use actions may first use the player's middle-click world ping; without one they fall back to
/// the camera aim or a nearby solid point. Unknown high-cost items are dropped for the player to use.
/// </summary>
public sealed partial class CompanionInventory : MonoBehaviour
{
    /// <summary>
    /// Hazard throws (Dynamite / BeeSwarm) land at the ping, which must be at least 4.5m away unless confirmed.
    /// Without a ping the target is taken along the camera aim (terrain hit or a point straight ahead).
    /// The throw starts between the player and the target and arcs onto it; a locally spawned Dynamite is lit.
    /// </summary>
    private bool TryUseHazardThrow(
        Item prefab,
        ItemInstanceData data,
        Character local,
        Vector3? pingPoint,
        Vector3? pingNormal,
        bool confirmed, bool requireExplicitPing,
        out Vector3? throwSpot, out string message)
    {
        // throwSpot stays null on every refusal path, so callers get a move spot only when the
        // method returns true.
        throwSpot = null;
        if (local == null) { message = Loc.T("当前不在局内。", "Not in-game."); return false; }
        // When the caller demands an explicit ping, the camera-aim fallback below is never
        // reached.
        if (requireExplicitPing && pingPoint == null)
        {
            message = Loc.T("你还没有标记投掷落点（或上次标点已过期），请先用鼠标中键标记远处目标再投掷。", "No active ping found (or your last ping expired) — middle-click to ping a distant spot before throwing.");
            return false;
        }

        Vector3 target;
        if (pingPoint != null)
        {
            // The ping is lifted 0.45m along the surface normal, or straight up when no normal was
            // given, so the item lands just off the surface. The 4.5m safety check measures from
            // the player's centre to this lifted point. For example, a ping 3m away is refused
            // unless confirmed is true.
            target = pingPoint.Value + (pingNormal ?? Vector3.up) * 0.45f;
            if (!confirmed && Vector3.Distance(local.Center, target) < 4.5f)
            {
                message = Loc.T("标记点离你太近了（< 4.5m），扔炸药/蜂巢会炸伤自己！请标记更远处再丢，或二次确认强制投放。", "Marked spot is too close (< 4.5m)! Ping somewhere farther away or confirm explicitly.");
                return false;
            }
        }
        else
        {
            // No ping: aim along the camera at terrain, or at a point straight ahead.
            var cam = ScoutCamera.ResolveMainCamera();
            // Falls back to the character's head and look direction when no camera resolves, and
            // to world forward when the character has no data.
            var eye = cam != null ? cam.transform.position : local.Head;
            var forward = cam != null ? cam.transform.forward : (local.data != null ? local.data.lookDirection.normalized : Vector3.forward);
            var mask = HelperFunctions.GetMask(HelperFunctions.LayerType.Terrain);
            // Only terrain is tested, up to 22m. A hit closer than 4.5m is ignored rather than
            // refused. For example, a wall 3m ahead sends the target to 22m straight ahead, raised
            // 1.2m.
            if (Physics.Raycast(eye, forward, out var forwardHit, 22f, mask, QueryTriggerInteraction.Ignore) && forwardHit.distance >= 4.5f)
                target = forwardHit.point + forwardHit.normal * 0.4f;
            else
                target = eye + forward * 22f + Vector3.up * 1.2f;
        }

        try
        {
            // Spawn between the player and the target and launch towards it.
            var spawnPos = Vector3.Lerp(local.Head + Vector3.up * 0.6f, target + Vector3.up * 1.2f, 0.72f);
            // This is a fixed 11.5 m/s along the line to the target plus 2.2 m/s of lift, not a
            // solved ballistic arc.
            var neededVelocity = (target - spawnPos).normalized * 11.5f + Vector3.up * 2.2f;

            // Dynamite is detected on the prefab including inactive children. This flag both asks
            // the relay to light the item and switches the local path to lighting it itself.
            var isDynamiteHazard = prefab.GetComponentInChildren<Dynamite>(true) != null;
            var itemName = prefab.name.Replace("(Clone)", "").Trim();
            // -1 is sent when the local character has no PhotonView.
            int localViewId = local.photonView != null ? local.photonView.ViewID : -1;
            // For Dynamite the master also lights it (boolParam1 of the hazard mode); the
            // local-spawn path below lights it itself.
            if (ShouldUseMasterItemRelay() && PeakCompanion.Network.PhotonSync.Instance.RequestMasterSpawnItem(
                    PeakCompanion.Network.MasterItemRelay.SpawnModeHazardThrow, prefab.itemID, itemName, data, spawnPos, Quaternion.identity,
                    neededVelocity, Vector3.zero, localViewId,
                    0, 0f, 0f,
                    boolParam1: isDynamiteHazard, boolParam2: false))
            {
                // On the relay path the companion's move spot is the spawn point, the same as on
                // the local path.
                throwSpot = spawnPos;
                GetComponent<CompanionController>()?.SetExpressionTimed("surprised", 4f, forceVfx: true);
                message = isDynamiteHazard
                    ? Loc.F("{0}已飞去远处点燃炸药并远远丢出，快躲好！", "{0} flew out, lit the Dynamite, and tossed it safely away!", Loc.Name)
                    : Loc.F("{0}已把「{1}」飞往远处目标点丢了出去！", "{0} flew out and threw '{1}' at the distant target!", Loc.Name, _cachedInfo?.Name ?? Loc.T("投掷物", "item"));
                return true;
            }

            // Handover to the master is scheduled for non-Dynamite hazards only. A locally spawned
            // Dynamite stays with this client and is lit here.
            if (!TrySpawnWorldItemLocalDirect(prefab, data, spawnPos, out var spawned, out var spawnErr,
                    scheduleHandoverToMaster: !isDynamiteHazard, handoverDelaySec: 0.45f))
            {
                message = Loc.F("联网投放投掷物失败：{0}", "Failed to instantiate throwable: {0}", spawnErr);
                return false;
            }
            if (spawned != null)
            {
                // The prank controller is given the spawned item with a 3.5-second value. Calls on
                // components missing from this GameObject are skipped through the
                // null-conditional.
                GetComponent<CompanionPrankController>()?.RegisterCompanionIgnoredItem(spawned, 3.5f);
                if (spawned.rig != null)
                {
                    spawned.rig.isKinematic = false;
                    // The rigidbody is made non-kinematic before its velocity is set, so the
                    // launch takes effect.
                    spawned.rig.linearVelocity = neededVelocity;
                }
                PeakCompanion.Network.MasterItemRelay.ForceSyncItemPhysics(spawned, 14);
                CompanionPrankController.ApplyThrownDataForCompanion(spawned, local, aimedAtLocalPlayer: false);
                // Lighting is deferred to a coroutine rather than done in the same frame as the
                // spawn.
                if (isDynamiteHazard)
                    StartCoroutine(LightDynamiteNextFrameRoutine(spawned));
            }
            throwSpot = spawnPos;
            GetComponent<CompanionController>()?.SetExpressionTimed("surprised", 4f, forceVfx: true);
            message = isDynamiteHazard
                ? Loc.F("{0}已飞去远处点燃炸药并远远丢出，快躲好！", "{0} flew out, lit the Dynamite, and tossed it safely away!", Loc.Name)
                : Loc.F("{0}已把「{1}」飞往远处目标点丢了出去！", "{0} flew out and threw '{1}' at the distant target!", Loc.Name, _cachedInfo?.Name ?? Loc.T("投掷物", "item"));
            return true;
        }
        catch (System.Exception ex)
        {
            // Any exception from the relay request or the local spawn becomes a false return with
            // the exception text in the message.
            message = Loc.F("投掷道具异常：{0}", "Hazard throw error: {0}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// General bag throw: pick a target (ping → tool surface → target character), then spawn the item physically
    /// so breakables shatter and shelf shrooms stick; peels/jellies are only placed on solid ground.
    /// </summary>
    private bool TryUseThrowableItem(Item prefab, ItemInstanceData data, Character local, string targetSpecifier, Vector3? pingPoint, Vector3? pingNormal, bool requireExplicitPing, out Vector3? throwSpot, out string message)
    {
        throwSpot = null;
        message = string.Empty;
        if (local == null) { message = Loc.T("当前不在局内。", "Not in-game."); return false; }

        // The cached bag info name is preferred for messages; otherwise a safe name is derived
        // from the prefab.
        var itemLabel = _cachedInfo != null ? _cachedInfo.Name : GetSafeItemName(prefab, null);
        // Banana peels and slippery jellyfish switch to place mode, which never throws at a
        // character and needs solid ground.
        bool placeMode = prefab != null && (prefab.GetComponentInChildren<BananaPeel>(true) != null || prefab.GetComponentInChildren<SlipperyJellyfish>(true) != null);
        // Breakable items without a ping are dropped onto the ground ahead of the local player
        // instead of being thrown at them.
        bool surfaceSmash = prefab != null && prefab.GetComponentInChildren<Breakable>(true) != null;

        // A character target is resolved only when there is no ping. An unresolved specifier falls
        // back to the local player, so target is non-null in every no-ping branch below.
        Character? target = null;
        var reported = "player";
        if (pingPoint == null)
        {
            target = ItemInspector.ResolveTargetCharacter(targetSpecifier, out reported);
            if (target == null) { target = local; reported = "player"; }
        }

        var mask = HelperFunctions.GetMask(HelperFunctions.LayerType.Terrain);
        if (placeMode)
        {
            // Soft consumables (banana peel, jellyfish): always placed on a terrain point.
            if (requireExplicitPing && pingPoint == null)
            {
                message = Loc.F("你还没有标记放置位置（或上次标点已过期），请先用鼠标中键标记地面后再放「{0}」。", "No active ping found — middle-click to ping solid ground before placing '{0}'.", itemLabel);
                return false;
            }
            Vector3 plantPos;
            Vector3 toss;
            string surfaceLabel;
            if (pingPoint != null)
            {
                // A missing or near-zero ping normal becomes world up before snapping.
                var normal = pingNormal.HasValue && pingNormal.Value.sqrMagnitude > 0.001f ? pingNormal.Value.normalized : Vector3.up;
                // Snap to the real terrain under the ping and require a reasonably flat surface.
                if (!ValidateAndSnapTerrainAnchor(pingPoint.Value, normal, out var snapped, out var snappedNormal) || snappedNormal.y < 0.25f)
                {
                    message = Loc.F("标记位置不是可供摆放「{0}」的实体地面，请重新标记平缓地面。", "The pinged spot is not flat solid ground for '{0}' — ping a ground surface instead.", itemLabel);
                    return false;
                }
                // The plant point sits 0.24m off the snapped surface and is given a 1.2 m/s
                // downward toss, so the item settles onto the ping.
                plantPos = snapped + snappedNormal * 0.24f;
                toss = Vector3.down * 1.2f;
                surfaceLabel = Loc.T("标记点地面", "the pinged ground");
            }
            else
            {
                // target is non-null here because the no-ping branch above always assigns it. The
                // flat look direction is used when it has length, otherwise the transform's
                // forward.
                var aim = target!.data != null && target.data.lookDirection_Flat.sqrMagnitude > 0.001f
                    ? target.data.lookDirection_Flat.normalized
                    : target.transform.forward;
                // The first probe drops 4m from a point 1.45m ahead and 0.65m up. If that misses,
                // a second probe drops from just above the target's centre. If both miss, the item
                // is refused instead of being dropped over an edge.
                if (Physics.Raycast(target.Center + aim * 1.45f + Vector3.up * 0.65f, Vector3.down, out var under, 4.0f, mask, QueryTriggerInteraction.Ignore))
                    plantPos = under.point + under.normal * 0.16f;
                else if (Physics.Raycast(target.Center + Vector3.up * 0.35f, Vector3.down, out var center, 4.0f, mask, QueryTriggerInteraction.Ignore))
                    plantPos = center.point + center.normal * 0.16f;
                else
                {
                    message = Loc.F("脚下与前方均没有实体地面，无法摆放「{0}」（已防止空丢进悬崖）。", "No solid ground ahead or underfoot to place '{0}' — refused to avoid dropping it off a cliff.", itemLabel);
                    return false;
                }
                // The item is tossed gently forward at 1.4 m/s with 0.45 m/s of lift.
                toss = aim * 1.4f + Vector3.up * 0.45f;
                var atLabel = target.IsLocal ? (!string.IsNullOrWhiteSpace(target.characterName) ? Loc.F("玩家「{0}」", "'{0}'", target.characterName) : Loc.T("玩家", "you")) : Loc.F("队友「{0}」", "teammate '{0}'", target.characterName);
                surfaceLabel = Loc.F("{0}脚前地面", "the ground ahead of {0}", atLabel);
            }

            var placeName = prefab.name.Replace("(Clone)", "").Trim();
            // The relay request is tried first. Only when it is skipped or returns false does the
            // local spawn run, with a 0.25-second handover to the master.
            if (!(ShouldUseMasterItemRelay() && PeakCompanion.Network.PhotonSync.Instance.RequestMasterSpawnItem(PeakCompanion.Network.MasterItemRelay.SpawnModeWorldItem, prefab.itemID, placeName, data, plantPos, Quaternion.identity, toss,
                    Vector3.zero, local.photonView != null ? local.photonView.ViewID : -1,
                    0, 0f, 0f, boolParam1: true, boolParam2: false)))
            {
                if (!TrySpawnWorldItemLocalDirect(prefab, data, plantPos, out var placedDirect, out var placedErr, scheduleHandoverToMaster: true, handoverDelaySec: 0.25f))
                {
                    message = Loc.F("投放「{0}」失败：{1}", "Failed to place '{0}': {1}", itemLabel, placedErr);
                    return false;
                }
                if (placedDirect != null && placedDirect.rig != null)
                {
                    // Release the placed item so it drops onto the ground right away.
                    try
                    {
                        placedDirect.rig.isKinematic = false;
                        placedDirect.rig.linearVelocity = toss;
                        // Errors while releasing the placed item are swallowed, and the placement
                        // still reports success.
                        PeakCompanion.Network.MasterItemRelay.ForceSyncItemPhysics(placedDirect, 12);
                    }
                    catch { }
                }
            }

            // The reported move spot is 0.35m above the plant point.
            throwSpot = plantPos + Vector3.up * 0.35f;
            GetComponent<CompanionController>()?.TriggerEmote("wiggle", 0.7f, 0.75f);
            message = Loc.F("{0}已把「{1}」悄悄丢在{2}。", "{0} tossed '{1}' onto {2}.", Loc.Name, itemLabel, surfaceLabel);
            return true;
        }

        var shroom = prefab != null ? prefab.GetComponentInChildren<ShelfShroom>(true) : null;
        // Items with a ShelfShroom component use the tool-surface resolver rather than a ping
        // point or character target.
        bool stickTool = shroom != null;
        // actAsPick becomes true only when the character-target branch aims at the local player.
        // It is sent to the relay as boolParam2 and passed locally as aimedAtLocalPlayer.
        bool actAsPick = false;
        Vector3 hitPoint;
        Vector3 throwFrom;
        string destination;
        if (stickTool)
        {
            // Shrooms that stick along their normal prefer walls, allow climbing-wall fallback and
            // accept normals down to -0.6. The others allow cliff-lip and under-feet fallbacks
            // with a -0.25 floor. Front-wall fallback and fresh auto-pings are allowed for both.
            var surfaceOpts = new DeploySurfaceOptions
            {
                MaxRange = 24f,
                CrosshairSearchRange = 18f,
                MaxPingRange = 24f,
                MaxPingAgeSec = 30f,
                PreferWall = shroom!.stickToNormal,
                RequireExplicitPing = requireExplicitPing,
                AllowFreshAutoPing = true,
                AllowCliffLipFallback = !shroom.stickToNormal,
                RequireCliffDropOffForLip = false,
                AllowUnderFeetFallback = !shroom.stickToNormal,
                AllowFrontWallFallback = true,
                AllowClimbingWallFallback = shroom.stickToNormal,
                // Wall-sticking shrooms accept steeper faces than upward-sticking ones.
                MinNormalY = shroom.stickToNormal ? -0.6f : -0.25f,
                MaxNormalYForFallback = 1.0f,
                MaxSlopeAngleFromUp = 0f,
                IsCoopHandLimited = false,
                ToolLabelZh = itemLabel,
                ToolLabelEn = itemLabel,
                ExtraHintZh = string.Empty,
                ExtraHintEn = string.Empty
            };
            // On failure the resolver's own message is returned unchanged.
            if (!TryResolveToolDeployPoint(local, pingPoint, pingNormal, surfaceOpts, out var hitRaw, out var normalDir, out var toolFail))
            {
                message = toolFail;
                return false;
            }
            // The aim point is pushed 0.12m into the surface along the negative normal, so the
            // shroom arrives at speed and impacts rather than stopping short.
            hitPoint = hitRaw - normalDir * 0.12f;

            // Throw from the companion's body; when it is too close to the surface, start off the surface instead.
            var bodyFrom = base.transform.position + Vector3.up * 0.2f;
            // When the companion is within 1.8m of the surface, the throw starts 1.9m out along
            // the normal and 0.35m up. If terrain blocks that line, the start is pulled back to
            // 80% of the way to the blocking point.
            if (Vector3.Distance(bodyFrom, hitPoint) < 1.8f)
            {
                throwFrom = hitRaw + normalDir * 1.9f + Vector3.up * 0.35f;
                if (Physics.Linecast(hitRaw + normalDir * 0.12f, throwFrom, out var farBlock, mask, QueryTriggerInteraction.Ignore))
                    throwFrom = Vector3.Lerp(hitRaw + normalDir * 0.12f, farBlock.point, 0.8f);
            }
            else
            {
                throwFrom = bodyFrom;
            }

            // Without a ping, a normal whose vertical part is under 0.65 is described as a wall;
            // anything flatter counts as ground.
            destination = pingPoint != null
                ? Loc.T("标记岩壁/地面", "the pinged surface")
                : Mathf.Abs(normalDir.y) < 0.65f
                    ? Loc.T("前方岩壁", "the wall ahead")
                    : Loc.T("前方地面", "the ground ahead");
        }
        else
        {
            if (requireExplicitPing && pingPoint == null)
            {
                message = Loc.F("你还没有标记投掷落点（或上次标点已过期），请先用鼠标中键标记目标位置后再投出「{0}」。", "No active ping found — middle-click to ping a target spot before throwing '{0}'.", itemLabel);
                return false;
            }
            if (pingPoint != null)
            {
                var normal = pingNormal.HasValue && pingNormal.Value.sqrMagnitude > 0.001f ? pingNormal.Value.normalized : Vector3.up;
                hitPoint = pingPoint.Value + normal * 0.25f;
                var bodyFrom = base.transform.position + Vector3.up * 0.2f;
                // If the companion is within 1.2m of the ping, the throw starts 1.1m above the
                // landing point so it still travels a short arc.
                throwFrom = Vector3.Distance(bodyFrom, hitPoint) < 1.2f ? hitPoint + Vector3.up * 1.1f : bodyFrom;
                destination = Loc.T("标记点", "the pinged spot");
            }
            else if (surfaceSmash && target != null && target.IsLocal)
            {
                // Breakables are thrown onto the ground in front of the player so they crack open there.
                var aimFlat = target.data != null && target.data.lookDirection_Flat.sqrMagnitude > 0.001f ? target.data.lookDirection_Flat.normalized : target.transform.forward;
                // The main probe drops 6m from 2.4m ahead and 1.2m up. The fallback is a 4m probe
                // under the player. Each hit point is lifted 0.08m off the surface.
                if (Physics.Raycast(target.Center + aimFlat * 2.4f + Vector3.up * 1.2f, Vector3.down, out var frontHit, 6f, mask, QueryTriggerInteraction.Ignore))
                    hitPoint = frontHit.point + frontHit.normal * 0.08f;
                else if (Physics.Raycast(target.Center + Vector3.up * 0.35f, Vector3.down, out var underFoot, 4f, mask, QueryTriggerInteraction.Ignore))
                    hitPoint = underFoot.point + underFoot.normal * 0.08f;
                else
                {
                    message = Loc.F("前方与脚下没有可供摔开「{0}」的实体地面，请站稳地面后再试。", "No solid ground ahead or underfoot to crack open '{0}' — stand on solid ground first.", itemLabel);
                    return false;
                }
                // Start above and slightly behind the landing point so the item falls onto the ground.
                throwFrom = hitPoint + Vector3.up * 2.2f - aimFlat * 0.9f;
                destination = Loc.T("玩家面前地面（尝试摔开）", "the ground ahead to crack it open");
            }
            else
            {
                // target is non-null here from the resolution step. Only the local player as
                // target sets actAsPick.
                actAsPick = target!.IsLocal;
                // The item aims 45% of the way from the body centre to the head, roughly chest
                // height.
                hitPoint = Vector3.Lerp(target.Center, target.Head, 0.45f);
                var throwFromBody = base.transform.position - hitPoint;
                throwFromBody.y = 0f;
                // When the companion is within 0.2m horizontally of the aim point (squared length
                // under 0.04), the direction from target to companion is unusable. The target's
                // flat look direction is used instead.
                if (throwFromBody.sqrMagnitude < 0.04f)
                {
                    throwFromBody = target.data != null && target.data.lookDirection_Flat.sqrMagnitude > 0.001f
                        ? target.data.lookDirection_Flat.normalized
                        : target.transform.forward;
                }
                else
                {
                    throwFromBody.Normalize();
                }
                // A companion closer than 1.9m throws from a point 2.15m out on its own side and
                // 0.55m up, so the item still travels. Otherwise it throws from 0.25m above its
                // own position.
                throwFrom = Vector3.Distance(base.transform.position, hitPoint) < 1.9f
                    ? hitPoint + throwFromBody * 2.15f + Vector3.up * 0.55f
                    : base.transform.position + Vector3.up * 0.25f;
                destination = target.IsLocal
                    ? (!string.IsNullOrWhiteSpace(target.characterName) ? Loc.F("玩家「{0}」", "'{0}'", target.characterName) : Loc.T("你", "you"))
                    : Loc.F("队友「{0}」", "teammate '{0}'", target.characterName);
            }
        }

        var gravity = Physics.gravity;
        // Flight time is distance over 14 m/s for shrooms or 11.5 m/s otherwise, clamped to
        // 0.16–0.85s. For example, 5.75m gives 0.5s, and 20m hits the 0.85s cap.
        var timeToArrive = Mathf.Clamp(Vector3.Distance(throwFrom, hitPoint) / (stickTool ? 14f : 11.5f), 0.16f, 0.85f);
        // The launch velocity is solved from the displacement formula d = v·t + ½·g·t². With 5.75m
        // level and gravity -9.81, t = 0.5 gives about 11.5 m/s forward and about 2.45 m/s upward.
        var worldVel = (hitPoint - throwFrom - 0.5f * gravity * (timeToArrive * timeToArrive)) / timeToArrive;
        // Shrooms must arrive at least 3.5 m/s above their native break velocity, and never below
        // 11.5 m/s. Other items need 5.5 m/s.
        float minImpactSpeed = stickTool ? Mathf.Max(11.5f, shroom!.minBreakVelocity + 3.5f) : 5.5f;
        var speed = worldVel.magnitude;
        // Speed is capped at 20 m/s. A solved speed below the minimum is replaced by a straight
        // shot at the larger of 7.5 m/s and that minimum, plus 0.8 m/s of lift for shrooms or 1.4
        // m/s otherwise.
        if (speed > 20f)
            worldVel = worldVel.normalized * 20f;
        else if (speed < minImpactSpeed)
            worldVel = (hitPoint - throwFrom).normalized * Mathf.Max(7.5f, minImpactSpeed) + Vector3.up * (stickTool ? 0.8f : 1.4f);

        // The random spin is under 8.5 rad/s in magnitude. The same value goes to the relay and to
        // the local rigidbody.
        var spinVel = Random.insideUnitSphere * 8.5f;
        // prefab is dereferenced unconditionally here, although earlier checks allowed null.
        var throwName = prefab!.name.Replace("(Clone)", "").Trim();
        int throwViewId = local.photonView != null ? local.photonView.ViewID : -1;
        if (!(ShouldUseMasterItemRelay() && PeakCompanion.Network.PhotonSync.Instance.RequestMasterSpawnItem(PeakCompanion.Network.MasterItemRelay.SpawnModeWorldItem, prefab.itemID, throwName, data, throwFrom, Quaternion.identity, worldVel, spinVel, throwViewId,
                0, 0f, 0f, boolParam1: true, boolParam2: actAsPick)))
        {
            // The local fallback hands the item to the master after 0.75 seconds.
            if (!TrySpawnWorldItemLocalDirect(prefab, data, throwFrom, out var spawned, out var spawnErr, scheduleHandoverToMaster: true, handoverDelaySec: 0.75f))
            {
                message = Loc.F("投掷「{0}」失败：{1}", "Failed to throw '{0}': {1}", itemLabel, spawnErr);
                return false;
            }

            try
            {
                if (spawned != null)
                {
                    if (spawned.rig != null)
                    {
                        spawned.rig.isKinematic = false;
                        spawned.rig.linearVelocity = worldVel;
                        spawned.rig.angularVelocity = spinVel;
                    }
                    PeakCompanion.Network.MasterItemRelay.ForceSyncItemPhysics(spawned, 14);
                    CompanionPrankController.ApplyThrownDataForCompanion(spawned, local, aimedAtLocalPlayer: actAsPick);
                }
            }
            catch (System.Exception trajEx) { _log?.LogWarning("[Bag:Throw] 施加抛物线初速度异常: " + trajEx.Message); }
        }

        throwSpot = throwFrom;
        GetComponent<CompanionController>()?.TriggerEmote("cheer", 0.7f, 0.75f);
        message = Loc.F("{0}已将背包里的「{1}」抛向{2}。", "{0} threw '{1}' from bag toward {2}.", Loc.Name, itemLabel, destination);
        if (_log != null) _log.LogInfo("[Bag:Throw] " + message);
        return true;
    }

    /// <summary>
    /// High-cost items after explicit confirmation. Warp-on-throw items are thrown physically at the ping or along
    /// the aim so their native warp fires on impact. Warp-to-teammate needs an eligible teammate and, like biome
    /// warps and item actions, runs through the native bag trigger. Anything else is dropped for the player to use.
    /// </summary>
    private bool TryUseHighCostConfirmed(Item prefab, ItemInstanceData data, Character local, Vector3? pingPoint, Vector3? pingNormal, bool confirmed, out Vector3? actionMoveSpot, out string message)
    {
        actionMoveSpot = null;
        // Here the fallback label is the raw prefab name rather than a safe name.
        var itemLabel = _cachedInfo != null ? _cachedInfo.Name : prefab.name;
        // Confirmation is checked before being in-game, so an unconfirmed request is always
        // refused with the confirmation prompt.
        if (!confirmed)
        {
            message = Loc.F("【高代价确认】「{0}」会触发不可逆传送效果！绝不自动执行，请明确二次确认（或传 confirm=true）。", "[High-Cost Confirm] '{0}' triggers an irreversible warp! Please confirm explicitly (confirm=true).", itemLabel);
            return false;
        }
        if (local == null) { message = Loc.T("当前不在局内。", "Not in-game."); return false; }

        try
        {
            // Items that warp when thrown are launched physically so their own impact handling
            // does the warp.
            var spawnWarp = prefab.GetComponentInChildren<Peak.WarpOnThrow>(true);
            if (spawnWarp != null)
            {
                // Throw the warp item from the player's head along the aim, or at the ping if there is one.
                var aimCam = ScoutCamera.ResolveMainCamera();
                var aimDir = aimCam != null ? aimCam.transform.forward : (local.data != null && local.data.lookDirection.sqrMagnitude > 0.001f
                    ? local.data.lookDirection.normalized : Vector3.forward);
                // The spawn point is 0.75m ahead of the head along the aim and 0.15m up.
                var spawnPos = local.Head + aimDir * 0.75f + Vector3.up * 0.15f;
                Vector3 launchVelocity;
                if (pingPoint != null)
                {
                    var pp = pingPoint.Value + (pingNormal ?? Vector3.up) * 0.15f;
                    // Flight time is distance over 15 m/s, clamped to 0.22–1.05s. For example, a
                    // ping 30m away gives 2s, clamped to 1.05s.
                    var flight = Mathf.Clamp(Vector3.Distance(spawnPos, pp) / 15f, 0.22f, 1.05f);
                    launchVelocity = (pp - spawnPos - 0.5f * Physics.gravity * (flight * flight)) / flight;
                    // The floor is 2.5 m/s above the item's own minimum warp velocity, and never
                    // below 8.5 m/s. A solved speed below it is replaced by a straight shot plus
                    // 1.6 m/s of lift.
                    var minSpeed = Mathf.Max(8.5f, spawnWarp.minVelocity + 2.5f);
                    // Keep the launch speed between the native minimum and a fixed cap.
                    if (launchVelocity.magnitude < minSpeed)
                        launchVelocity = (pp - spawnPos).normalized * minSpeed + Vector3.up * 1.6f;
                    else if (launchVelocity.magnitude > 24f)
                        launchVelocity = launchVelocity.normalized * 24f;
                }
                else
                {
                    // Without a ping the item is fired along the aim at 4 m/s above its minimum,
                    // at least 14.5 m/s, plus 2.4 m/s of lift.
                    var aimSpeed = Mathf.Max(14.5f, spawnWarp.minVelocity + 4f);
                    launchVelocity = aimDir * aimSpeed + Vector3.up * 2.4f;
                }
                var cleanName = prefab.name.Replace("(Clone)", "").Trim();
                var localViewId = local.photonView != null ? local.photonView.ViewID : -1;
                if (ShouldUseMasterItemRelay() && PeakCompanion.Network.PhotonSync.Instance.RequestMasterSpawnItem(PeakCompanion.Network.MasterItemRelay.SpawnModeWorldItem, prefab.itemID, cleanName, data, spawnPos, Quaternion.identity, launchVelocity,
                        Vector3.zero, localViewId,
                        0, 0f, 0f,
                        boolParam1: true, boolParam2: false))
                {
                    // The bag slot is cleared only after the relay accepted the spawn or the local
                    // spawn succeeded, so a failed throw leaves the item in the bag.
                    ClearSlot(true);
                    actionMoveSpot = spawnPos;
                    message = Loc.F("{0}已按确认为你抛出「{1}」，落点碰撞后将原版传送过去！", "{0} threw '{1}' as confirmed — you'll warp natively on impact!", Loc.Name, itemLabel);
                    return true;
                }

                // This path uses a short 0.08-second handover delay.
                if (!TrySpawnWorldItemLocalDirect(prefab, data, spawnPos, out var spawned, out var spawnErr, scheduleHandoverToMaster: true, handoverDelaySec: 0.08f))
                {
                    message = Loc.F("抛出「{0}」失败：{1}", "Failed to throw '{0}': {1}", itemLabel, spawnErr);
                    return false;
                }
                if (spawned != null)
                {
                    if (spawned.rig != null)
                    {
                        spawned.rig.isKinematic = false;
                        spawned.rig.linearVelocity = launchVelocity;
                    }
                    PeakCompanion.Network.MasterItemRelay.ForceSyncItemPhysics(spawned, 14);
                    CompanionPrankController.ApplyThrownDataForCompanion(spawned, local, aimedAtLocalPlayer: false);
                }
                ClearSlot(true);
                actionMoveSpot = spawnPos;
                message = Loc.F("{0}已按确认为你抛出「{1}」，落点碰撞后将原版传送过去！", "{0} threw '{1}' as confirmed — you'll warp natively on impact!", Loc.Name, itemLabel);
                return true;
            }

            var warpToPlayer = prefab.GetComponentInChildren<Action_WarpToRandomPlayer>(true);
            if (warpToPlayer != null)
            {
                // The picked teammate is used only as a precondition. The actual warp is left to
                // the native trigger with the "player" specifier.
                var nextTeammate = PickEligibleWarpTeammate(local, warpToPlayer.minimumDistance);
                if (nextTeammate == null)
                {
                    message = Loc.T("当前没有符合距离条件的存活队友可以传送。", "No eligible alive teammates to warp to.");
                    return false;
                }
                // The trigger is called with confirmed forced to true, since confirmation was
                // already checked above.
                return TryTriggerNativeBagItem(local, targetSpecifier: "player", pingPoint, pingNormal, confirmed: true, out actionMoveSpot, out message);
            }

            // Biome warps and item actions run through the native bag trigger.
            bool arrivalItem = prefab.GetComponentInChildren<Action_WarpToBiome>(true) != null
                            || prefab.GetComponentInChildren<ItemAction>(true) != null;
            if (arrivalItem)
            {
                // Biome-warp and item-action items are routed to the native trigger in the same
                // way.
                return TryTriggerNativeBagItem(local, targetSpecifier: "player", pingPoint, pingNormal, confirmed: true, out actionMoveSpot, out message);
            }
            // An unknown high-cost item falls back to being dropped for the player to use.
            return TryDropForPlayerToUse(local, prefab, data, _cachedInfo, out actionMoveSpot, out message);
        }
        catch (System.Exception ex)
        {
            // Any exception in these branches, including from the delegated calls, becomes a false
            // return with the exception text.
            message = Loc.F("触发高代价道具异常：{0}", "High-cost item error: {0}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Removes one use from an item. Returns true when the item is used up and should be cleared.
    /// If the item has uses left, it only decrements the uses and refreshes the use-percentage bar and returns false.
    /// </summary>
    private static bool ConsumeOneUseOrClear(Item prefab, ItemInstanceData data)
    {
        // A prefab total of zero or less, or a null prefab, counts as unknown and is treated as 0.
        int maxUses = prefab != null && prefab.totalUses > 0 ? prefab.totalUses : 0;
        if (data != null)
        {
            // The uses entry counts the remaining uses; it is created from the prefab's total uses when missing.
            if (data.TryGetDataEntry<OptionableIntItemData>(DataEntryKey.ItemUses, out var uses) && uses != null)
            {
                // An existing entry without data is filled only for items with more than one use.
                // Single-use items fall through to the used-up return.
                if (!uses.HasData && maxUses > 1)
                {
                    uses.HasData = true;
                    uses.Value = maxUses;
                }
            }
            else if (maxUses > 1)
            {
                // For example, with totalUses 3 and no entry, the entry is created at 3. Calls
                // then go 3→2 (67%, false), 2→1 (33%, false), and the third call sees 1 and
                // returns true.
                uses = data.RegisterNewEntry<OptionableIntItemData>(DataEntryKey.ItemUses);
                uses.HasData = true;
                uses.Value = maxUses;
            }

            // A value of 1 or less is never decremented. It means the current use is the last one.
            if (uses != null && uses.HasData && uses.Value > 1)
            {
                uses.Value--;
                // With an unknown maximum, the fraction is worked out against the value before
                // decrementing. For example, 4 becomes 3 and shows 75%.
                float pctLeft = maxUses > 0
                    ? Mathf.Clamp01(uses.Value / (float)maxUses)
                    : Mathf.Clamp01(uses.Value / (float)(uses.Value + 1));
                UpdateUsePercentage(data, pctLeft);
                return false;
            }
        }

        // Single-use or exhausted items are used up.
        return true;
    }

    private static void UpdateUsePercentage(ItemInstanceData data, float percentage)
    {
        if (data == null) return;
        try
        {
            // The percentage entry is created when it is missing, so the use bar appears even on
            // data that never had one.
            if (!data.TryGetDataEntry<FloatItemData>(DataEntryKey.UsePercentage, out var pctEntry) || pctEntry == null)
                pctEntry = data.RegisterNewEntry<FloatItemData>(DataEntryKey.UsePercentage);
            if (pctEntry != null)
                pctEntry.Value = Mathf.Clamp01(percentage);
        }
        catch { /* best effort */ }
    }

    private static float SafeStatus(CharacterAfflictions aff, CharacterAfflictions.STATUSTYPE type)
    {
        // Negative readings are clamped to 0, and any exception reading the status is treated as
        // 0.
        try { return Mathf.Max(0f, aff.GetCurrentStatus(type)); } catch { return 0f; }
    }
}

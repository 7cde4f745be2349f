/*
 * Handles the stored items the companion uses on the player over time or at a distance: the
 * parasol, the blowdart and the rescue hook. Each frame, Update runs the run-persistence tick and
 * then the parasol tick. The parasol tick can open an emergency parasol during a lethal fall,
 * close it on landing, and damp the player's fall while the glide applies to them. Starting and
 * stopping the parasol work through shared fields (_parasolGliding, _liveParasolGo and the flags
 * beside them), which SyncLiveParasolPose reads to keep the spawned copy in place. The blowdart
 * and hook methods check the target and range, pick an aim point, and hand the shot to a
 * coroutine.
 */
using System;
using PeakCompanion.UI;
using PeakCompanion.Visual;
using Photon.Pun;
using UnityEngine;

namespace PeakCompanion.Core
{
    // Parasol glide, hug-share reset, blowdart and rescue-hook launch, per-frame run persistence.
    public sealed partial class CompanionInventory : MonoBehaviour
    {
        /// <summary>
        /// Measured from the player's head to the ping, or between the player's and the target's
        /// centres.
        /// </summary>
        private const float BlowdartMaxRangeMeters = 30f;
        /// <summary>
        /// The hook's reach to a teammate; wall raycasts use one metre more.
        /// </summary>
        private const float RescueHookMaxRangeMeters = 40f;
        /// <summary>
        /// The pause after an emergency glide lands or fails to open, before another auto-open is
        /// considered.
        /// </summary>
        private const float AutoGliderCooldownSec = 2.5f;
        /// <summary>
        /// The player must have been off the ground at least this long, so short hops never reach
        /// the lethality check.
        /// </summary>
        private const float AutoGliderMinAirborneSec = 0.35f;
        /// <summary>
        /// Limits the lethality check to at most once per 0.1 s of unscaled time.
        /// </summary>
        private float _nextAutoGliderCheckAt;

        private void Update()
        {
            Character local = StateSampler.TryGetLocalCharacter();
            TickRunPersistence(local);
            // Delta time is clamped so one long frame cannot over-damp the fall: a 0.5 s hitch
            // counts as 0.1 s, which is five 50 Hz damping steps.
            TickParasolGlide(local, Mathf.Clamp(Time.deltaTime, 0.0001f, 0.1f));
        }

        /// <summary>
        /// Drops every hug share: the hug flag and regen bonus as well as the item-driven shares
        /// that <see cref="ClearItemHugShares"/> resets.
        /// </summary>
        private void ClearHugAbilityShare(Character local)
        {
            IsLocalHuggingActive = false;
            ActiveHugGroundedRegenBonusRatio = 0f;
            ClearItemHugShares(local);
        }

        /// <summary>
        /// Ends the glide and removes the live parasol. The player's airborne timer at this moment
        /// is kept, so a hug share that stops mid-air hands it back. destroying is true only from
        /// OnDestroy, where the parasol copy is removed locally at once.
        /// </summary>
        private void StopParasolGlide(Character local, bool destroying)
        {
            // With no active glide and no live copy there is nothing to stop, so repeated calls
            // return at once and log nothing.
            if (!_parasolGliding && _liveParasolGo == null)
            {
                return;
            }

            Character ch = local != null ? local : StateSampler.TryGetLocalCharacter();
            if (ch != null && ch.data != null)
            {
                _parasolSinceGroundedOnClose = ch.data.sinceGrounded;
            }

            if (_liveParasolItem != null)
            {
                // Clearing the holder means the parasol copy no longer treats any character as the
                // one holding it.
                try { _liveParasolItem.holderCharacter = null; } catch { }
            }

            // Read before the flags are reset, so the log line can still tell an emergency glide
            // from a manual one.
            bool wasEmergency = _parasolAutoEmergency;
            _parasolGliding = false;
            _parasolAutoEmergency = false;
            _parasolGlideStartTime = 0f;
            IsLocalSharingOpenParasol = false;

            if (_liveParasolGo != null)
            {
                // Local copies, and any copy during teardown, are removed with Unity's Destroy;
                // room-spawned copies go through networked removal so teammates lose them too.
                if (destroying || !_liveParasolIsNetworked)
                {
                    try { UnityEngine.Object.Destroy(_liveParasolGo); } catch { }
                }
                else
                {
                    DestroyTempNetworkedObjectImmediate(_liveParasolGo);
                }
            }
            // The references are cleared even if destruction threw, so a later start never reuses
            // a stale object.
            _liveParasolGo = null;
            _liveParasolItem = null;
            _liveParasolComp = null;
            _liveParasolIsNetworked = false;

            _log?.LogInfo(wasEmergency ? "[Bag:Parasol] 紧急撑伞已收起。" : "[Bag:Parasol] 阳伞已收起。");
        }

        private bool TryUseGlider(Item prefab, Character local, out string message)
        {
            message = string.Empty;
            if (local == null || local.data == null)
            {
                message = Loc.T("当前不在局内。", "Not in-game.");
                return false;
            }

            string itemName = GetSafeItemName(prefab, _itemData);
            // Using the glider while already gliding closes it, so the same command toggles the
            // parasol.
            if (_parasolGliding)
            {
                StopParasolGlide(local, false);
                message = Loc.F("已收起「{0}」。", "Closed '{0}'.", itemName);
                return true;
            }

            if (!StartParasolGlide(prefab, local, false, out string error))
            {
                message = Loc.F("撑开「{0}」失败：{1}", "Could not open '{0}': {1}", itemName, error);
                return false;
            }

            message = Loc.F("已撑开「{0}」：按 C 与{1}贴贴即可共享滑翔与防晒！", "Opened '{0}': hug {1} (C) to share the glide & shade!", itemName, Loc.Name);
            return true;
        }

        /// <summary>
        /// Spawns a visible copy of the stored parasol that the companion holds open. The copy goes
        /// through the room when possible, so teammates see it, and is made locally otherwise.
        /// </summary>
        private bool StartParasolGlide(Item prefab, Character local, bool emergency, out string error)
        {
            error = string.Empty;
            if (prefab == null)
            {
                error = Loc.T("背包里没有阳伞。", "No parasol in the bag.");
                return false;
            }

            // The copy appears half a metre above the companion; SyncLiveParasolPose then moves it
            // to its held pose.
            Vector3 pos = transform.position + Vector3.up * 0.5f;
            Quaternion rot = Quaternion.identity;
            GameObject go = null;
            Item liveItem = null;
            bool networked = false;
            try
            {
                if (PhotonNetwork.InRoom)
                {
                    go = SpawnHiddenTempNetworkedItem(prefab, pos, rot, out liveItem, true, false);
                    // networked becomes true only when the room spawn returned an object; a null
                    // result or an exception falls through to a local copy below.
                    networked = go != null;
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[Bag:Parasol] 联网阳伞实例化异常，改为本地显示: " + ex.Message);
                go = null;
            }

            if (go == null)
            {
                try
                {
                    // The local copy is made kinematic and gravity-free so it stays where it is
                    // placed, and its colliders are removed so it cannot push or block the player.
                    go = UnityEngine.Object.Instantiate(prefab.gameObject, pos, rot);
                    liveItem = go.GetComponent<Item>();
                    if (liveItem != null && liveItem.rig != null)
                    {
                        liveItem.rig.isKinematic = true;
                        liveItem.rig.useGravity = false;
                    }
                    ShaderHelper.StripAllColliders(go);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return false;
                }
            }

            _liveParasolGo = go;
            _liveParasolItem = liveItem;
            // Inactive children are searched too, so the Parasol component is found even on a
            // hidden copy.
            _liveParasolComp = go.GetComponentInChildren<Parasol>(true);
            _liveParasolIsNetworked = networked;
            _parasolGliding = true;
            _parasolAutoEmergency = emergency;
            _parasolGlideStartTime = Time.unscaledTime;
            // The emergency glide is not shared through holderCharacter; it shades and slows the
            // player directly.
            if (emergency)
            {
                IsLocalSharingOpenParasol = true;
            }
            _log?.LogInfo(emergency
                ? $"[Bag:Parasol] 检测到致死坠落，已自动撑开「{GetSafeItemName(prefab, _itemData)}」。"
                : $"[Bag:Parasol] 已撑开「{GetSafeItemName(prefab, _itemData)}」（联网={networked}）。");
            return true;
        }

        /// <summary>
        /// Holds the live parasol open: over the player's head while attached or in the emergency
        /// hover, otherwise over the companion, leaning to its preferred side.
        /// </summary>
        public void SyncLiveParasolPose(Character local, Camera cam, bool firstPersonAttached, int preferredSide)
        {
            if (!_parasolGliding || _liveParasolGo == null)
            {
                return;
            }

            // Any negative side means left; anything else means right.
            float sideSign = preferredSide < 0 ? -1f : 1f;
            Vector3 forward = local != null && local.data != null && local.data.lookDirection_Flat.sqrMagnitude > 0.001f
                ? local.data.lookDirection_Flat.normalized
                : transform.forward;
            forward.y = 0f;
            // Falls back to world forward when both the look direction and the companion's forward
            // point straight up or down.
            if (forward.sqrMagnitude < 0.001f)
            {
                forward = Vector3.forward;
            }
            forward.Normalize();
            // For forward along +Z this gives +X, Unity's right, so a sideSign of 1 shifts the
            // parasol to the right.
            Vector3 right = Vector3.Cross(Vector3.up, forward);

            Vector3 pos;
            // The parasol sits over the player whenever the glide is theirs (first-person
            // attachment, emergency hover or hug share), and over the companion otherwise.
            if (local != null && (firstPersonAttached || _parasolAutoEmergency || _isHugSharingParasol))
            {
                pos = local.Head + Vector3.up * 0.95f + right * (0.12f * sideSign);
            }
            else
            {
                pos = transform.position + Vector3.up * 0.48f + right * (0.08f * sideSign);
            }
            // Tilted slightly towards the side the companion holds it from.
            Quaternion rot = Quaternion.LookRotation(forward, Vector3.up) * Quaternion.Euler(0f, 0f, -8f * sideSign);

            _liveParasolGo.transform.SetPositionAndRotation(pos, rot);
            // A kinematic body's pose is written as well, so the physics pose matches the
            // transform that was just set.
            if (_liveParasolItem != null && _liveParasolItem.rig != null && _liveParasolItem.rig.isKinematic)
            {
                _liveParasolItem.rig.position = pos;
                _liveParasolItem.rig.rotation = rot;
            }
        }

        /// <summary>
        /// Opens the parasol on its own when a stored one may auto-deploy and the player is in a
        /// lethal fall, closes it on landing, and slows the player while the glide reaches them
        /// (emergency hover or hug share).
        /// </summary>
        private void TickParasolGlide(Character local, float dt)
        {
            // An invalid player state or a master-disabled companion closes any open glide and
            // skips all other work this frame.
            if (local == null || local.data == null || local.data.dead || _masterDisabled)
            {
                if (_parasolGliding)
                {
                    StopParasolGlide(local, false);
                }
                return;
            }

            // Climbing counts as not airborne, so grabbing a wall also ends an emergency glide.
            bool airborne = !local.data.isGrounded && !local.data.isClimbingAnything;

            if (_parasolGliding && _parasolAutoEmergency && !airborne)
            {
                StopParasolGlide(local, false);
                _autoParachuteDeployed = false;
                // Clearing the deployed flag on landing lets a later fall open the parasol again,
                // but only after the cooldown.
                _autoGliderCooldownUntil = Time.unscaledTime + AutoGliderCooldownSec;
                return;
            }

            if (!_parasolGliding && !_autoParachuteDeployed && airborne && HasAutoGliderProtection
                && !local.inAirport
                && local.data.sinceGrounded >= AutoGliderMinAirborneSec
                && Time.unscaledTime >= _autoGliderCooldownUntil
                && Time.unscaledTime >= _nextAutoGliderCheckAt)
            {
                _nextAutoGliderCheckAt = Time.unscaledTime + 0.1f;
                CompanionController controller = GetComponent<CompanionController>();
                // No auto-open happens while the companion is merged with the player or busy with
                // a grip rescue.
                bool companionBusy = controller != null
                    && (controller.MergedWithPlayer || controller.InteractionState == CompanionInteractionState.GripRescue);
                if (!companionBusy && FallLethalityEstimator.Evaluate(local, false).IsLethal)
                {
                    if (StartParasolGlide(_prefabRef, local, true, out string error))
                    {
                        _autoParachuteDeployed = true;
                        RaiseFeedback(Loc.F("抓紧！我撑开「{0}」了！", "Hold on! Opening '{0}'!", GetSafeItemName(_prefabRef, _itemData)), "surprised");
                    }
                    else
                    {
                        // A failed open also starts the cooldown, so a missing parasol is not
                        // retried every 0.1 s.
                        _autoGliderCooldownUntil = Time.unscaledTime + AutoGliderCooldownSec;
                        _log?.LogWarning("[Bag:Parasol] 自动撑伞失败: " + error);
                    }
                }
            }

            // Damping applies only while gliding in the air, and only when the glide reaches the
            // player as the emergency hover or through a hug share; a glide held by the companion
            // alone leaves the player's motion untouched.
            if (!_parasolGliding || !airborne || !(_parasolAutoEmergency || _isHugSharingParasol))
            {
                return;
            }

            // The glide holds the airborne timer at zero so no fall damage builds up, and damps
            // the player's bodies: per 50 Hz step the fall speed keeps _parasolFallbackYDrag of
            // itself and the horizontal speed drifts towards _parasolFallbackXZDrag.
            local.data.sinceGrounded = 0f;
            // At 60 fps dt is about 0.0167, so steps is about 0.83. With a drag of 0.9 the fall
            // speed keeps 0.9^0.83, about 0.916, of itself this frame, so the loss per second does
            // not depend on frame rate.
            float steps = dt * 50f;
            float yKeep = Mathf.Pow(_parasolFallbackYDrag, steps);
            // Only a tenth of the way to the XZ drag is applied: a drag of 0.9 keeps 0.99 of the
            // horizontal speed per 50 Hz step.
            float xzKeep = Mathf.Pow(Mathf.Lerp(1f, _parasolFallbackXZDrag, 0.1f), steps);
            Rigidbody[] bodies = local.GetComponentsInChildren<Rigidbody>(false);
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody rb = bodies[i];
                // Kinematic bodies are not moved by velocity, so they are skipped.
                if (rb == null || rb.isKinematic)
                {
                    continue;
                }
                Vector3 v = rb.linearVelocity;
                // Only downward speed is damped; upward motion keeps its full velocity.
                if (v.y < 0f)
                {
                    v.y *= yKeep;
                }
                v.x *= xzKeep;
                v.z *= xzKeep;
                rb.linearVelocity = v;
            }
        }

        /// <summary>
        /// Fires the stored blowdart at a character (the target specifier) or towards the ping.
        /// The companion flies to a spot beside the line of fire; the shot itself is the existing
        /// networked routine.
        /// </summary>
        private bool TryUseBlowdart(Item prefab, ItemInstanceData data, Character local, string targetSpecifier, Vector3? pingPoint, out Vector3? blowSpot, out string message)
        {
            blowSpot = null;
            message = string.Empty;
            if (local == null || local.data == null)
            {
                message = Loc.T("当前不在局内。", "Not in-game.");
                return false;
            }

            string itemName = _cachedInfo != null ? _cachedInfo.Name : GetSafeItemName(prefab, data);
            Character target = null;
            string role = "player";
            // The ping is used when it exists and no specifier was given; a specifier that does
            // not resolve also falls back to the ping when one exists.
            bool aimAtPing = pingPoint.HasValue && string.IsNullOrWhiteSpace(targetSpecifier);
            if (!aimAtPing)
            {
                target = ItemInspector.ResolveTargetCharacter(targetSpecifier, out role);
                if (target == null)
                {
                    if (!pingPoint.HasValue)
                    {
                        message = Loc.F("找不到吹箭目标「{0}」。", "Blowdart target '{0}' not found.", targetSpecifier ?? string.Empty);
                        return false;
                    }
                    aimAtPing = true;
                }
            }

            // Line-of-sight raycasts test terrain only, so characters and props never block the
            // shot.
            int mask = (int)HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
            Vector3 origin;
            Vector3 endpoint;
            string targetLabel;
            if (aimAtPing)
            {
                Vector3 ping = pingPoint.Value;
                Vector3 toPing = ping - local.Head;
                if (toPing.magnitude > BlowdartMaxRangeMeters)
                {
                    message = Loc.F("标记点太远了（{0:F0}m），吹箭最远 {1:F0}m。", "The ping is too far ({0:F0}m); darts reach {1:F0}m.", toPing.magnitude, BlowdartMaxRangeMeters);
                    return false;
                }
                // A ping at the head itself falls back to the look direction, which avoids
                // normalising a zero vector.
                Vector3 dir = toPing.sqrMagnitude > 0.001f ? toPing.normalized : local.data.lookDirection;
                // The firing spot is 0.8 m along the aim and 0.2 m above the player's head.
                origin = local.Head + dir * 0.8f + Vector3.up * 0.2f;
                endpoint = ping;
                targetLabel = Loc.T("标记点", "the ping");
            }
            else
            {
                if (Vector3.Distance(local.Center, target.Center) > BlowdartMaxRangeMeters)
                {
                    message = Loc.F("「{0}」太远了，吹箭最远 {1:F0}m。", "'{0}' is too far; darts reach {1:F0}m.", target.characterName, BlowdartMaxRangeMeters);
                    return false;
                }
                // The companion fires from the target's side that faces the player; when the
                // target is the player, it fires from in front of them along their flat look
                // direction.
                Vector3 away = target == local
                    ? (local.data.lookDirection_Flat.sqrMagnitude > 0.001f ? local.data.lookDirection_Flat.normalized : Vector3.forward)
                    : local.Center - target.Center;
                away.y = 0f;
                if (away.sqrMagnitude < 0.001f)
                {
                    away = Vector3.forward;
                }
                // With the player 10 m east of a teammate, away points east, so the spot is 2.2 m
                // east of the teammate and 0.6 m up.
                origin = target.Center + away.normalized * 2.2f + Vector3.up * 0.6f;
                endpoint = target.Center;
                targetLabel = target.IsLocal ? Loc.T("你", "you") : Loc.F("队友「{0}」", "teammate '{0}'", target.characterName);
            }

            // The shot stops at the first rock between the companion and the target.
            Vector3 line = endpoint - origin;
            if (line.sqrMagnitude > 0.01f
                && Physics.Raycast(origin, line.normalized, out RaycastHit block, line.magnitude, mask, QueryTriggerInteraction.Ignore))
            {
                // A blocked line fails a character shot, while a ping shot is shortened to land on
                // the blocking rock.
                if (!aimAtPing)
                {
                    message = Loc.F("岩壁挡住了射向{0}的吹箭线路。", "Rock blocks the dart's line to {0}.", targetLabel);
                    return false;
                }
                endpoint = block.point;
            }

            StartCoroutine(FireNetworkedBlowdartRoutine(prefab, data, local, origin, endpoint, target));
            // Returned so the caller can fly the companion to the firing spot.
            blowSpot = origin;
            _log?.LogInfo($"[Bag:Blowdart] 发射「{itemName}」→ {(aimAtPing ? "ping" : role)}");
            message = Loc.F("{0}飞过去朝{1}发射了「{2}」！", "{0} fires '{2}' at {1}!", Loc.Name, targetLabel, itemName);
            return true;
        }

        /// <summary>
        /// Fires the stored rescue hook from the player: at a teammate named by the specifier, or
        /// at the wall under the ping, or (unless a ping is required) at the wall under the
        /// crosshair. The pull is the existing networked routine.
        /// </summary>
        private bool TryUseRescueHookNative(Item prefab, ItemInstanceData data, Character local, string targetSpecifier, Vector3? pingPoint, bool requireExplicitPing, out string message)
        {
            message = string.Empty;
            if (local == null || local.data == null)
            {
                message = Loc.T("当前不在局内。", "Not in-game.");
                return false;
            }

            string itemName = _cachedInfo != null ? _cachedInfo.Name : GetSafeItemName(prefab, data);
            int mask = (int)HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);

            Character ally = null;
            if (!string.IsNullOrWhiteSpace(targetSpecifier))
            {
                Character resolved = ItemInspector.ResolveTargetCharacter(targetSpecifier, out string role);
                // Only a resolved character that is not the player and whose role is not "player"
                // counts as a teammate; anything else leaves ally null and the hook aims at a
                // wall.
                if (resolved != null && resolved != local && role != "player")
                {
                    if (resolved.data == null || resolved.data.dead)
                    {
                        message = Loc.F("队友「{0}」已无法被抓钩拉近。", "Teammate '{0}' can't be hooked.", resolved.characterName);
                        return false;
                    }
                    if (Vector3.Distance(local.Center, resolved.Center) > RescueHookMaxRangeMeters)
                    {
                        message = Loc.F("队友「{0}」超出抓钩射程（{1:F0}m）。", "Teammate '{0}' is beyond hook range ({1:F0}m).", resolved.characterName, RescueHookMaxRangeMeters);
                        return false;
                    }
                    ally = resolved;
                }
            }

            // Stays zero when pulling to a teammate, since the pull routine then gets the ally
            // instead.
            Vector3 wallPoint = Vector3.zero;
            if (ally == null)
            {
                Vector3 from = local.Center;
                Vector3 aimDir;
                if (pingPoint.HasValue)
                {
                    // Aims from the player's centre towards the ping. The ping's own distance is
                    // not checked, only whether the ray finds rock.
                    aimDir = pingPoint.Value - from;
                }
                else if (requireExplicitPing)
                {
                    message = Loc.F("你还没有标记抓钩落点（或上次标点已过期），请先用鼠标中键标记岩壁后再发射「{0}」。", "No active ping — middle-click a rock wall before firing '{0}'.", itemName);
                    return false;
                }
                else
                {
                    Camera cam = ScoutCamera.ResolveMainCamera();
                    // Without a ping, the ray starts at the camera and follows its forward, or
                    // starts at the head and follows the look direction when no camera resolves.
                    aimDir = cam != null ? cam.transform.forward : local.data.lookDirection;
                    from = cam != null ? cam.transform.position : local.Head;
                }

                // The ray reaches 41 m. A wall 40.5 m away is accepted, while a ping 50 m away
                // with no nearer rock on the line fails here.
                if (aimDir.sqrMagnitude < 0.001f
                    || !Physics.Raycast(from, aimDir.normalized, out RaycastHit hit, RescueHookMaxRangeMeters + 1f, mask, QueryTriggerInteraction.Ignore))
                {
                    message = Loc.F("抓钩射程（{0:F0}m）内没有可抓的岩壁。", "No wall to hook within {0:F0}m.", RescueHookMaxRangeMeters);
                    return false;
                }
                wallPoint = hit.point;
            }

            StartCoroutine(RescueHookNativePullRoutine(prefab, data, local, ally, wallPoint));
            _log?.LogInfo(ally != null
                ? $"[Bag:RescueHook] 发射「{itemName}」→ 队友 {ally.characterName}"
                : $"[Bag:RescueHook] 发射「{itemName}」→ 岩壁 {wallPoint}");
            message = ally != null
                ? Loc.F("已用「{0}」把你拉向队友「{1}」！", "Fired '{0}' to pull you to '{1}'!", itemName, ally.characterName)
                : Loc.F("已用「{0}」钩住岩壁把你拉过去！", "Fired '{0}' into the wall to pull you over!", itemName);
            return true;
        }
    }
}

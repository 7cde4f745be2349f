/*
 * Builds and drives two attachments on the companion bag: a small icon badge with a durability
 * bar, and a light rig whose on/off state goes out over the network only when it changes.
 * BuildSideBadge and BuildCompanionLight create the objects once under _visualAnchor.
 * RefreshAttachmentVisuals then sets light state, badge texture and tint, and calls
 * UpdateBadgeDurabilityVisual, which shares _lastBadgeBarRatio with it as a change cache. The rest
 * are item helpers: spawning world items (master relay first, then the room spawner with optional
 * handover), spawning hidden temporary networked items, preparing and reading instance data, rope
 * anchor rotation, ammo consumption and rope-shooter feedback.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using HarmonyLib;
using PeakCompanion.Network;
using PeakCompanion.UI;
using PeakCompanion.Visual;

namespace PeakCompanion.Core
{
    public sealed partial class CompanionInventory : MonoBehaviour
    {
        // ----------------------------------------------------------
        // 背包侧面角标小面板
        // ----------------------------------------------------------
        private void BuildSideBadge()
        {
            // Without an anchor nothing is built and every badge field stays null; the later badge
            // methods then return early on their own null checks.
            if (_visualAnchor == null) return;
            _badgeQuad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            _badgeQuad.name = "CompanionBagBadge";
            _badgeQuad.transform.SetParent(_visualAnchor, false);
            // 贴在背包右侧
            _badgeQuad.transform.localPosition = new Vector3(0.32f, -0.06f, 0.05f);
            // The badge is a quarter-size quad, so its local units are scaled by 0.24 relative to
            // the anchor.
            _badgeQuad.transform.localScale = Vector3.one * 0.24f;
            ShaderHelper.StripAllColliders(_badgeQuad);
            // Shadows are turned off on the icon quad, as they are on both bar quads below.
            var rAnchor = _badgeQuad.GetComponent<Renderer>();
            if (rAnchor != null)
            {
                rAnchor.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rAnchor.receiveShadows = false;
            }

            // 耐久条：在物品方块正下方的子物体
            _badgeBarRoot = new GameObject("DurabilityBar");
            _badgeBarRoot.transform.SetParent(_badgeQuad.transform, false);
            // A primitive quad spans -0.5..0.5 locally, so y -0.58 places the bar just under the
            // icon's bottom edge, and the small z offset keeps it off the icon plane.
            _badgeBarRoot.transform.localPosition = new Vector3(0f, -0.58f, -0.008f);
            _badgeBarRoot.transform.localRotation = Quaternion.identity;
            _badgeBarRoot.transform.localScale = Vector3.one;

            // If neither shader is found, no bar quads or materials exist and _badgeBarFillTf
            // stays null; UpdateBadgeDurabilityVisual then only toggles the empty root.
            Shader barShader = Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit");
            if (barShader != null)
            {
                _badgeBarBgMat = new Material(barShader);
                // Queues 3000 (icon), 3001 (background) and 3002 (fill) make the fill draw last,
                // on top of the other two.
                _badgeBarBgMat.renderQueue = 3001;
                ShaderHelper.ApplyColor(_badgeBarBgMat, GetVanillaDurabilityBgColor());

                _badgeBarFillMat = new Material(barShader);
                _badgeBarFillMat.renderQueue = 3002;
                ShaderHelper.ApplyColor(_badgeBarFillMat, GetVanillaDurabilityFillColor(1f));

                GameObject bgQuad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                bgQuad.name = "BarBg";
                bgQuad.transform.SetParent(_badgeBarRoot.transform, false);
                bgQuad.transform.localPosition = Vector3.zero;
                // The background, 0.9 x 0.145, frames the 0.82 x 0.085 fill with a 0.04 margin on
                // each side horizontally and 0.03 vertically.
                bgQuad.transform.localScale = new Vector3(0.9f, 0.145f, 1f);
                ShaderHelper.StripAllColliders(bgQuad);
                var bgR = bgQuad.GetComponent<Renderer>();
                if (bgR != null)
                {
                    bgR.sharedMaterial = _badgeBarBgMat;
                    bgR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    bgR.receiveShadows = false;
                }

                GameObject fillQuad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                fillQuad.name = "BarFill";
                fillQuad.transform.SetParent(_badgeBarRoot.transform, false);
                // The fill sits at z -0.012, further off the plane than the background at z 0, so
                // the two quads don't overlap in depth.
                fillQuad.transform.localPosition = new Vector3(0f, 0f, -0.012f);
                fillQuad.transform.localScale = new Vector3(0.82f, 0.085f, 1f);
                ShaderHelper.StripAllColliders(fillQuad);
                var fillR = fillQuad.GetComponent<Renderer>();
                if (fillR != null)
                {
                    fillR.sharedMaterial = _badgeBarFillMat;
                    fillR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    fillR.receiveShadows = false;
                }
                // Only the fill's transform is kept, because its width and offset are the only
                // parts that change with durability.
                _badgeBarFillTf = fillQuad.transform;
            }

            // Both start hidden; RefreshAttachmentVisuals decides when the badge shows, and
            // UpdateBadgeDurabilityVisual decides when the bar shows.
            _badgeBarRoot.SetActive(false);
            _badgeQuad.SetActive(false);
        }

        private void UpdateBadgeDurabilityVisual(bool force)
        {
            if (_badgeBarRoot == null) return;

            // With no item, no prefab or no durability ratio, the bar hides and the cache resets
            // to -1, so the next valid ratio always differs by at least 1 and passes the threshold
            // below.
            if (!_hasItem || _prefabRef == null || !TryGetItemDurabilityRatio(_prefabRef, _itemData, out float ratio))
            {
                if (_badgeBarRoot.activeSelf) _badgeBarRoot.SetActive(false);
                _lastBadgeBarRatio = -1f;
                return;
            }

            if (!_badgeBarRoot.activeSelf) _badgeBarRoot.SetActive(true);
            // Unless forced, changes under 0.004 (0.4%) are skipped, which avoids touching
            // transforms and materials every frame.
            if (!force && Mathf.Abs(ratio - _lastBadgeBarRatio) < 0.004f) return;
            _lastBadgeBarRatio = ratio;

            // 填充条：先固定缩放，再用 localPosition 偏移到「从左往右」展开的锚点，保证 left→right 方向
            if (_badgeBarFillTf != null)
            {
                const float fullW = 0.82f;
                // Worked example: ratio 0.5 gives w = 0.41 and centre x = -0.41 + 0.205 = -0.205,
                // so the fill spans -0.41..0 with its left edge pinned. The 0.001 floor avoids a
                // zero scale at ratio 0.
                float w = Mathf.Max(0.001f, fullW * ratio);
                _badgeBarFillTf.localScale = new Vector3(w, 0.085f, 1f);
                // 满宽填充条的左端 = -0.41
                _badgeBarFillTf.localPosition = new Vector3(-0.41f + w * 0.5f, 0f, -0.012f);
                // Below 0.2% the sliver is hidden rather than drawn.
                _badgeBarFillTf.gameObject.SetActive(ratio > 0.002f);
            }

            if (_badgeBarBgMat != null)
            {
                // The queue and colours are reapplied each time the ratio passes the threshold.
                // The fill colour comes from the current ratio, the background colour does not.
                _badgeBarBgMat.renderQueue = 3001;
                ShaderHelper.ApplyColor(_badgeBarBgMat, GetVanillaDurabilityBgColor());
            }
            if (_badgeBarFillMat != null)
            {
                _badgeBarFillMat.renderQueue = 3002;
                ShaderHelper.ApplyColor(_badgeBarFillMat, GetVanillaDurabilityFillColor(ratio));
            }
        }

        // ----------------------------------------------------------
        // 同行者光源（手电筒 / 照明弹）
        // ----------------------------------------------------------
        private void BuildCompanionLight()
        {
            if (_visualAnchor == null) return;
            // Any previous rig is disposed first, so calling this again replaces the light instead
            // of leaving two rigs under the anchor.
            _lightRig?.Dispose();
            _lightRig = new CompanionLightRig(_visualAnchor, "Local", _log);
        }

        // 状态变化时才广播；避免每帧刷 RPC
        private void SyncNetworkLightStateIfChanged(bool lit, ushort itemId)
        {
            // The cache fields are updated before the broadcast and its exceptions are swallowed,
            // so a failed broadcast is not retried until lit or itemId changes again.
            if (_lastBroadcastLightLit == lit && _lastBroadcastLightItemId == itemId) return;

            _lastBroadcastLightLit = lit;
            _lastBroadcastLightItemId = itemId;
            // 关灯时 itemId 传 0，对端按「该玩家灯应当熄灭」处理
            try { PhotonSync.Instance?.BroadcastLightState(lit, itemId); } catch { }
        }

        // ----------------------------------------------------------
        // 背包 + 光源（须在 _hasItem / _itemId / _prefabRef / _itemData 已更新之后调用）
        // ----------------------------------------------------------
        private void RefreshAttachmentVisuals()
        {
            // ---- 灯：物品为空 / 物品禁灯 / 总开关关闭 都灭 ----
            bool lit = !_masterDisabled && IsLightCurrentlyLit;
            // The rig receives the prefab even when lit is false, and a missing rig is skipped by
            // the null-conditional call.
            _lightRig?.SetState(lit, _prefabRef);

            // 背包上的灯光状态变化时，广播给其他玩家
            SyncNetworkLightStateIfChanged(lit, lit ? _itemId : (ushort)0);

            // ---- 背包角标（与灯独立工作，物品禁灯时角标仍然显示）----
            if (_badgeQuad == null) return;

            // If the icon and tint can't be resolved, the badge and bar hide and the ratio cache
            // resets, the same as for an empty slot.
            if (!_hasItem || _prefabRef == null || !ResolveItemIconAndTint(_prefabRef, _itemData, out Texture2D icon, out Color tint))
            {
                _badgeQuad.SetActive(false);
                if (_badgeBarRoot != null) _badgeBarRoot.SetActive(false);
                _lastBadgeBarRatio = -1f;
                return;
            }

            // The material is created on the first resolved icon. Later calls only swap the
            // texture, writing whichever of _BaseMap and _MainTex the shader exposes.
            if (_badgeMat == null)
            {
                _badgeMat = ShaderHelper.CreateTransparentTextureMaterial(icon, _log);
                if (_badgeMat != null)
                    _badgeMat.renderQueue = 3000;
                var r = _badgeQuad.GetComponent<Renderer>();
                if (r != null) r.sharedMaterial = _badgeMat;
            }
            else
            {
                if (_badgeMat.HasProperty("_BaseMap")) _badgeMat.SetTexture("_BaseMap", icon);
                if (_badgeMat.HasProperty("_MainTex")) _badgeMat.SetTexture("_MainTex", icon);
            }
            ShaderHelper.ApplyColor(_badgeMat, tint);
            
            // The texture and tint are still updated when the badge is held hidden by the master
            // switch, world-badge suppression, or an active _activeBingBongTempGo.
            _badgeQuad.SetActive(!_masterDisabled && !_worldBadgeSuppressed && _activeBingBongTempGo == null);
            // Passing force = true redraws the bar even when its ratio matches the cached value,
            // since the item or icon may have changed.
            UpdateBadgeDurabilityVisual(true);
        }

        // ----------------------------------------------------------
        // 丢弃/使用物品 + 绳索射击对齐原版
        // ----------------------------------------------------------
        private static bool TryReadHeldSlot(Character local, out byte slotIdx, out ItemInstanceData slotData)
        {
            // Outputs are reset first. If an exception is thrown after slotIdx is set, the method
            // returns false with slotIdx filled in, so callers should use the outputs only on
            // true.
            slotIdx = 0;
            slotData = null;
            try
            {
                if (local.refs.items.currentSelectedSlot.IsSome)
                {
                    slotIdx = local.refs.items.currentSelectedSlot.Value;
                    var slot = local.player.GetItemSlot(slotIdx);
                    if (slot != null && !slot.IsEmpty())
                    {
                        slotData = slot.data;  // 原引用
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private bool TrySpawnWorldItem(Item prefab, ItemInstanceData data, Vector3 pos, out string error)
        {
            error = null;
            // Both spawn paths reject a null prefab with the same localized message.
            if (prefab == null)
            {
                error = Loc.T("物品预制体为空。", "Item prefab is null.");
                return false;
            }

            // 需要时先请求主机通道生成；失败再由本机直接生成。
            if (ShouldUseMasterItemRelay())
            {
                // "(Clone)" is stripped so an instantiated item's name maps back to its prefab
                // name, e.g. "Lantern(Clone)" becomes "Lantern".
                string prefabName = prefab.name.Replace("(Clone)", "").Trim();
                // A successful relay request returns at once with no local spawn. A false result,
                // or a relay that isn't needed, falls through to the local path.
                if (PhotonSync.Instance.RequestMasterSpawnItem(
                    MasterItemRelay.SpawnModeWorldItem,
                    prefab.itemID,
                    prefabName,
                    data,
                    pos,
                    Quaternion.identity,
                    Vector3.zero,
                    Vector3.zero))
                {
                    return true;
                }
            }

            // The fallback asks for a handover to the master after 0.08 s, and discards the
            // spawned item reference.
            return TrySpawnWorldItemLocalDirect(prefab, data, pos, out _, out error, scheduleHandoverToMaster: true, handoverDelaySec: 0.08f);
        }

        // 由本机直接生成世界物品，可选地随后移交给主机。
        private bool TrySpawnWorldItemLocalDirect(
            Item prefab,
            ItemInstanceData data,
            Vector3 pos,
            out Item spawnedItem,
            out string error,
            bool scheduleHandoverToMaster = true,
            float handoverDelaySec = 0.08f)
        {
            spawnedItem = null;
            error = null;
            if (prefab == null)
            {
                error = Loc.T("物品预制体为空。", "Item prefab is null.");
                return false;
            }

            try
            {
                // 统一走房间 0_Items 单一来源生成器，避免 client 端 PhotonNetwork.Instantiate 触发
                // “could not find a PhotonView for prefab(s)” 报错。
                string prefabName = prefab.name.Replace("(Clone)", "").Trim();
                // The room spawner fills error itself on failure; the next block supplies a
                // message only if it left error empty.
                var liveItem = MasterItemRelay.SpawnRoomWorldItem(prefabName, data, pos, Quaternion.identity, out error);
                if (liveItem == null)
                {
                    if (string.IsNullOrEmpty(error))
                        error = Loc.F("SpawnRoomWorldItem({0}) 返回 null。", "SpawnRoomWorldItem({0}) returned null.", prefabName);
                    return false;
                }

                spawnedItem = liveItem;

                // A newly spawned item is registered as ignored by CompanionPrankController for
                // 3.2 s when that component is on this object.
                var prank = GetComponent<CompanionPrankController>();
                if (prank != null)
                    prank.RegisterCompanionIgnoredItem(liveItem, 3.2f);

                // A handover is scheduled only when requested, online in a room, and not the
                // master client; the master or an offline player keeps the item.
                if (scheduleHandoverToMaster &&
                    PhotonSync.Instance != null &&
                    PhotonSync.Instance.IsInOnlineRoom &&
                    !Photon.Pun.PhotonNetwork.IsMasterClient)
                {
                    PhotonSync.Instance.ScheduleHandoverItemToMaster(liveItem, handoverDelaySec);
                }

                return true;
            }
            catch (Exception ns) { error = ns.Message; return false; }
        }

        private GameObject SpawnHiddenTempNetworkedItem(Item prefab, Vector3 pos, Quaternion rot, out Item liveItem, bool keepVisibleInWorld = false, bool keepPhysics = false)
        {
            liveItem = null;
            if (prefab == null) return null;

            // 必须走 0_Items 房间单一来源。
            GameObject tempGo = Photon.Pun.PhotonNetwork.Instantiate(
                "0_Items/" + prefab.name.Replace("(Clone)", "").Trim(), pos, rot, 0);
            if (tempGo == null)
                return null;

            liveItem = tempGo.GetComponent<Item>();

            // Without physics, the body is made kinematic and gravity-free, and pinned to pos and
            // rot. Every client is then told by RPC to go kinematic at that pose.
            if (!keepPhysics)
            {
                // 照明弹一类道具需要静态隐藏运载，不需要物理。
                if (liveItem != null && liveItem.rig != null)
                {
                    liveItem.rig.isKinematic = true;
                    liveItem.rig.useGravity = false;
                    liveItem.rig.interpolation = RigidbodyInterpolation.None;
                    liveItem.rig.position = pos;
                    liveItem.rig.rotation = rot;
                }

                ShaderHelper.StripAllColliders(tempGo);

                if (liveItem != null && liveItem.photonView != null)
                {
                    try { liveItem.photonView.RPC("SetKinematicAndResetSyncData", Photon.Pun.RpcTarget.All, true, pos, rot); }
                    catch { }
                }
            }
            else
            {
                if (liveItem != null && liveItem.photonView != null)
                {
                    // With physics kept, the same RPC goes out with false, so all clients reset
                    // sync data at the spawn pose with the body left dynamic.
                    try { liveItem.photonView.RPC("SetKinematicAndResetSyncData", Photon.Pun.RpcTarget.All, false, pos, rot); }
                    catch { }
                }
            }

            if (!keepVisibleInWorld)
            {
                try
                {
                    // Inactive children are included, and particle, line and trail renderers are
                    // skipped, so effects stay visible while meshes are hidden.
                    var rends = tempGo.GetComponentsInChildren<Renderer>(true);
                    foreach (var r in rends)
                    {
                        if (r == null || r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer)
                            continue;
                        r.enabled = false;
                    }
                }
                catch { }
            }

            return tempGo;
        }

        private static ItemInstanceData PrepareSyncedInstanceData(Item prefab, ItemInstanceData sourceData)
        {
            // The source is copied rather than shared, and a missing source yields fresh data with
            // a new guid.
            var syncData = sourceData != null ? sourceData.Copy() : new ItemInstanceData(System.Guid.NewGuid());
            // The guid is replaced when it is empty or already registered, so the copy never
            // shares an id with its source or any other known instance.
            if (syncData.guid == System.Guid.Empty || ItemInstanceDataHandler.TryGetInstanceData(syncData.guid, out _))
                syncData.guid = System.Guid.NewGuid();

            // Use counts apply only to prefabs with Action_ReduceUses and more than one total use.
            // A missing or empty entry is filled with totalUses, and an existing count is kept.
            if (prefab != null && prefab.GetComponentInChildren<Action_ReduceUses>(true) != null && prefab.totalUses > 1)
            {
                if (!syncData.TryGetDataEntry<OptionableIntItemData>(DataEntryKey.ItemUses, out var usesData) || usesData == null)
                {
                    usesData = syncData.RegisterNewEntry<OptionableIntItemData>(DataEntryKey.ItemUses);
                    usesData.HasData = true;
                    usesData.Value = prefab.totalUses;
                }
                else if (!usesData.HasData)
                {
                    usesData.HasData = true;
                    usesData.Value = prefab.totalUses;
                }
            }

            // Registration failures are swallowed, and the prepared data is returned either way.
            try { ItemInstanceDataHandler.AddInstanceData(syncData); } catch { }
            return syncData;
        }

        private static bool TryReadRemainingUses(ItemInstanceData data, out int uses)
        {
            // -1 is the result when no use count is stored, including when the entry exists but
            // HasData is false.
            uses = -1;
            if (data != null &&
                data.TryGetDataEntry<OptionableIntItemData>(DataEntryKey.ItemUses, out var usesData) &&
                usesData != null && usesData.HasData)
            {
                uses = usesData.Value;
                return true;
            }
            return false;
        }

        private static bool TryReadFuel(ItemInstanceData data, out float fuel)
        {
            // Unlike uses, fuel has no HasData flag, so any present entry's value is returned as
            // is.
            fuel = -1f;
            if (data != null &&
                data.TryGetDataEntry<FloatItemData>(DataEntryKey.Fuel, out var fuelData)
                && fuelData != null)
            {
                fuel = fuelData.Value;
                return true;
            }
            return false;
        }

        // 锚点旋转：up = 表面法线。
        // 射击者：把 头部 -> 锚点 的方向投影到法线切面作为前方，再 LookRotation；
        // 非射击者：用相机右方与法线叉乘求前方。
        private static Quaternion ComputeVanillaRopeAnchorRotation(Character local, Vector3 anchorPos, Vector3 normal, bool isShooter)
        {
            // A near-zero normal falls back to world up, so LookRotation always gets a valid up
            // axis.
            Vector3 up = normal.sqrMagnitude > 0.001f ? normal.normalized : Vector3.up;
            var cam = ScoutCamera.ResolveMainCamera();

            Vector3 toTarget = Vector3.zero;
            if (local != null)
            {
                Vector3 headToAnchor = (anchorPos - local.Head);
                // 0.04 squared is 0.2 m. Closer anchors use the look direction instead, because
                // the head-to-anchor direction is unreliable at that range.
                if (headToAnchor.sqrMagnitude > 0.04f)
                    toTarget = headToAnchor.normalized;      // 锚点相对头部
                else if (local.data != null && local.data.lookDirection.sqrMagnitude > 0.001f)
                    toTarget = local.data.lookDirection.normalized;
            }
            if (toTarget.sqrMagnitude < 0.001f)      // 命中点就是头部（贴脸等边界）
                toTarget = cam != null ? cam.transform.forward : Vector3.forward;

            Quaternion rot;
            if (isShooter)
            {
                // The shooter faces along the aim direction flattened onto the surface. If that
                // vanishes (aiming straight into it), down, forward and then right are tried in
                // turn.
                Vector3 facing = Vector3.ProjectOnPlane(toTarget, up);
                if (facing.sqrMagnitude < 0.001f)
                    facing = Vector3.ProjectOnPlane(Vector3.down, up);
                if (facing.sqrMagnitude < 0.001f)
                    facing = Vector3.ProjectOnPlane(Vector3.forward, up);
                if (facing.sqrMagnitude < 0.001f)
                    facing = Vector3.ProjectOnPlane(Vector3.right, up);
                rot = Quaternion.LookRotation(facing.normalized, up);
                // A dot below 0.5 means the surface tilts more than 60° from upright (walls,
                // ceilings), and the anchor is then turned 180° about its own up.
                if (Vector3.Dot(up, Vector3.up) < 0.5f)
                    rot = rot * Quaternion.Euler(0f, 180f, 0f);
                return rot;
            }

            Vector3 localRight = cam != null ? cam.transform.right : Vector3.Cross(Vector3.up, toTarget);
            if (localRight.sqrMagnitude < 0.001f)
                localRight = Vector3.right;

            // Worked example: right (1,0,0) crossed with up (0,1,0) gives forward (0,0,1). If
            // right is parallel to the normal, the aim and world-axis fallbacks follow.
            Vector3 forward = Vector3.Cross(localRight.normalized, up);
            if (forward.sqrMagnitude < 0.001f)
                forward = Vector3.ProjectOnPlane(toTarget, up);
            if (forward.sqrMagnitude < 0.001f)
                forward = Vector3.ProjectOnPlane(Vector3.forward, up);
            if (forward.sqrMagnitude < 0.001f)
                forward = Vector3.ProjectOnPlane(Vector3.right, up);

            rot = Quaternion.LookRotation(forward.normalized, up);

            return rot;
        }
        private static bool ConsumeRopeShooterAmmo(RopeShooter shooter, ItemInstanceData data)
        {
            // A null shooter counts as depleted (returns true), as does null data whenever
            // startAmmo is at most 1.
            if (shooter == null)
                return true;

            int startAmmo = Mathf.Max(1, shooter.startAmmo);
            if (data == null)
                return startAmmo <= 1;

            // A missing ammo entry is created at startAmmo, then decremented. Example with
            // startAmmo 3: 3→2, use percentage 0.667, returns false; the third shot reaches 0 and
            // returns true.
            if (!data.TryGetDataEntry<IntItemData>(DataEntryKey.Ammo, out IntItemData ammoData) || ammoData == null)
            {
                ammoData = data.RegisterNewEntry<IntItemData>(DataEntryKey.Ammo);
                ammoData.Value = startAmmo;
            }

            // The count is clamped at 0, so repeated calls on an empty item stay at 0 and keep
            // returning true.
            ammoData.Value = Mathf.Max(0, ammoData.Value - 1);
            UpdateUsePercentage(data, ammoData.Value / (float)startAmmo);
            return ammoData.Value <= 0;
        }

        private static void PlayRopeShooterNativeFeedback(RopeShooter shooter, Vector3 pos, float segs)
        {
            if (shooter == null)
                return;
            try
            {
                if (shooter.shotSound != null)
                {
                    // Each configured shot sound plays at pos, and null entries are skipped.
                    for (int j = 0; j < shooter.shotSound.Length; j++)
                        shooter.shotSound[j]?.Play(pos);
                }

                // Screen shake is added only when the shooter's intensity is above 0.01, with the
                // other shake parameters fixed here.
                if (GamefeelHandler.instance != null && shooter.screenshakeIntensity > 0.01f)
                    GamefeelHandler.instance.AddPerlinShakeProximity(pos, shooter.screenshakeIntensity, 0.3f, 15f, 10f);

                // The run-based rope statistic grows by the length converted from segs. Any
                // exception in this feedback is swallowed, so it never interrupts the caller.
                if (Singleton<AchievementManager>.Instance != null)
                    Singleton<AchievementManager>.Instance.AddToRunBasedFloat(RUNBASEDVALUETYPE.ItemsRopeSpooled, Rope.GetLengthInMeters(segs));
            }
            catch { }
        }
    }
}

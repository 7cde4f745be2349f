/*
 * Carries out actions on the single item the companion holds in its bag. TryUseStoredItem checks
 * that the slot is filled and no item action is running. It refuses terrain and tool categories
 * when the balance tier forbids them, then branches on the cached category string. The lantern
 * toggle is handled inline. Deployable tools build a DeploySurfaceOptions, resolve a surface
 * through TryResolveToolDeployPoint, then call a networked deploy helper. Other categories go to
 * their own helpers, and any category without a branch falls through to TryDropForPlayerToUse. The
 * drop paths write the lantern flag, spawn the item in the world near a character, and only then
 * clear the slot, sharing _hasItem, _prefabRef, _itemData, _cachedInfo and _lightOn.
 */
using System;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using PeakCompanion.UI;
using PeakCompanion.Visual;

namespace PeakCompanion.Core
{
    public sealed partial class CompanionInventory : MonoBehaviour
    {
        /// <summary>
        /// Returns true when the item was used, deployed, toggled or handed back. Whether the slot
        /// is emptied depends on the branch: some clear it here, some commit a partial use, and
        /// some leave it to the helper they call. actionMoveSpot is a point the companion may move
        /// to, or null. confirmed and requireExplicitPing are passed on only to the branches that
        /// take them.
        /// </summary>
        public bool TryUseStoredItem(
            Character local,
            string targetSpecifier,
            Vector3? pingPoint,
            Vector3? pingNormal,
            out Vector3? actionMoveSpot,
            out string message,
            bool confirmed = false,
            bool requireExplicitPing = false)
        {
            // Both out values are set before any early return, so every refusal path returns null
            // and a message.
            actionMoveSpot = null;
            message = string.Empty;

            // _cachedInfo must be present as well as the prefab, because the category that drives
            // every branch below is read from it.
            if (!_hasItem || _prefabRef == null || _cachedInfo == null)
            {
                message = Loc.F("{0}背包是空的，没有可使用的物品。", "{0}'s bag is empty.", Loc.Name);
                return false;
            }

            // A running feed or an active rescue hook blocks any new use. TryDropStoredItem checks
            // only the feeding flag.
            if (_isFeedingInProgress || _isRescueHookActive)
            {
                message = Loc.F("{0}正在使用当前物品，请稍候片刻。", "{0} is currently busy with an item action, please wait.", Loc.Name);
                return false;
            }

            string cat = _cachedInfo.Category;
            // The tier rules are read once, and the same snapshot supplies both the terrain-tool
            // gate and the hand-placed range limits used below.
            CompanionBalanceRules tierRules = CurrentBalanceRules;

            // [自由度/挑战度分档] 当当前难度档位禁用 AllowTerrainTools（如“损友”档）时，
            // 禁止主动部署地形/工具类物品（绳索/岩钉/信号弹/便携装置/吊钩等）。
            if (!tierRules.AllowTerrainTools)
            {
                // This check runs before the category dispatch, so none of these eleven categories
                // reaches its handler under such a tier. Light, bugle, throwable and consumable
                // items are not in the list and stay usable.
                if (cat == "rope" || cat == "piton" || cat == "vine" || cat == "magic_bean" || cat == "flare" || cat == "constructable" || cat == "rescue_hook" || cat == "blowdart" || cat == "glider" || cat == "balloon" || cat == "hazard_throw")
                {
                    message = Loc.F("当前处于「纯伴游 / 损友档」，{0}力气太小干不了地形/工具重活啦！自己动手或在 Alt+C 切换平衡档位吧。", "Pure Companion / Banter mode active: {0} is too tiny for terrain/tool actions! Switch Balance Mode in Alt+C if needed.", Loc.Name);
                    return false;
                }
            }

            if (cat == "light")
            {
                // 照明类物品：手动开关。手动点亮时 _autoLanternLitByUs 置为 false。
                // 燃料已耗尽则拒绝点亮，避免假亮。
                if (!_lightOn && !HasUsableLanternFuel())
                {
                    // The fuel check runs only when switching on; switching off is always allowed,
                    // even with no fuel.
                    message = Loc.F("「{0}」的燃料已经耗尽，无法再点亮。", "'{0}' is out of fuel.", _cachedInfo.Name);
                    return false;
                }
                // The toggle flips the current state, so repeated calls alternate on and off.
                _lightOn = !_lightOn;
                _autoLanternLitByUs = false; // 手动操作：取消自动夜亮归属标记
                // Item data is created lazily with a fresh Guid so the lit flag below always has
                // an instance to be written into.
                if (_itemData == null) _itemData = new ItemInstanceData(Guid.NewGuid());
                // The flag is written into the item data first, so the lit state travels with the
                // item. Visuals, the toggle sound at the visual anchor (or the companion's own
                // position), and session persistence then follow.
                WriteLanternLitFlag(_itemData, _prefabRef, _lightOn);
                RefreshAttachmentVisuals();
                PeakCompanion.Visual.CompanionLightRig.PlayToggleSfx(_prefabRef, _lightOn, _visualAnchor != null ? _visualAnchor.position : transform.position);
                SyncSessionPersistence();
                message = _lightOn ? Loc.F("已点亮背包里的「{0}」，{1}正在照亮并温暖周围。", "Lit '{0}' in {1}'s bag.", _cachedInfo.Name, Loc.Name) : Loc.F("已暂时熄灭背包里的「{0}」。", "Turned off '{0}' in {1}'s bag.", _cachedInfo.Name, Loc.Name);
                // The second string is the bag-change note, written from the companion's side, and
                // is separate from the message returned to the caller.
                NotifyBagChanged("light_toggle", _lightOn ? ("你点亮了背包里的「" + _cachedInfo.Name + "」。") : ("你熄灭了背包里的「" + _cachedInfo.Name + "」。"));
                return true;
            }

            if (cat == "rope")
            {
                // Both components are searched including inactive children. A shooter marks a rope
                // cannon; a spool with isAntiRope marks the anti-gravity spool.
                RopeShooter shooter = _prefabRef.GetComponentInChildren<RopeShooter>(true);
                RopeSpool spool = _prefabRef.GetComponentInChildren<RopeSpool>(true);
                bool hasShooter = shooter != null;
                bool isAntiRope = spool != null && spool.isAntiRope;
                // The hand limit applies only to spools, and only when the tier range lies
                // strictly between 0 and 500. A value of 0 or 500 and above means no limit.
                bool isCoopHandRopeLimited = !hasShooter && tierRules.HandPlacedToolMaxRange > 0f && tierRules.HandPlacedToolMaxRange < 500f;
                float shooterRange = (shooter != null && shooter.maxLength > 2f) ? shooter.maxLength : 35f;
                // With a cannon whose maxLength is 40 the range is 40. A maxLength of 2 or less
                // falls back to 35. A spool uses the tier range, for example 8, when limited, and
                // 25 otherwise.
                float requestedRange = hasShooter ? shooterRange : (isCoopHandRopeLimited ? tierRules.HandPlacedToolMaxRange : 25f);

                // Only a cannon prefers walls. The cliff-lip fallback, which requires a drop-off,
                // is open only to the plain spool. Front and climbing wall fallbacks are open to
                // either spool but never to the cannon. The spool labels carry a hint that the
                // cannon is not restricted.
                DeploySurfaceOptions ropeOpts = new DeploySurfaceOptions
                {
                    MaxRange = requestedRange,
                    CrosshairSearchRange = hasShooter ? shooterRange : (isCoopHandRopeLimited ? tierRules.HandPlacedToolMaxRange : 18f),
                    MaxPingRange = requestedRange,
                    MaxPingAgeSec = 30f,
                    PreferWall = hasShooter,
                    RequireExplicitPing = requireExplicitPing,
                    AllowFreshAutoPing = true,
                    AllowCliffLipFallback = !hasShooter && !isAntiRope,
                    RequireCliffDropOffForLip = !hasShooter && !isAntiRope,
                    AllowUnderFeetFallback = false,
                    AllowFrontWallFallback = !hasShooter,
                    AllowClimbingWallFallback = !hasShooter,
                    MinNormalY = -0.35f,
                    MaxNormalYForFallback = 1f,
                    MaxSlopeAngleFromUp = 0f,
                    IsCoopHandLimited = isCoopHandRopeLimited,
                    ToolLabelZh = hasShooter ? "绳索发射器" : (isAntiRope ? "反重力绳卷" : "普通绳卷"),
                    ToolLabelEn = hasShooter ? "Rope Cannon" : (isAntiRope ? "Anti-Rope Spool" : "Rope Spool"),
                    ExtraHintZh = hasShooter ? string.Empty : "（绳索发射器不受限）",
                    ExtraHintEn = hasShooter ? string.Empty : " (Rope Cannon is unrestricted)"
                };

                Vector3 ropeTarget;
                Vector3 ropeNormal;
                string ropeSurfaceError;
                // When no surface is found, the resolver's text becomes the message and nothing is
                // deployed or consumed.
                if (!TryResolveToolDeployPoint(local, pingPoint, pingNormal, ropeOpts, out ropeTarget, out ropeNormal, out ropeSurfaceError))
                {
                    message = ropeSurfaceError;
                    return false;
                }

                // Item data is created before the deploy because the rope helper receives it and
                // reports whether the whole item was used up.
                if (_itemData == null) _itemData = new ItemInstanceData(Guid.NewGuid());
                if (TryDeployNetworkedRope(_prefabRef, _itemData, local, ropeTarget, ropeNormal, out bool ropeConsumedAll, out string ropeMessage))
                {
                    // The move spot stands off the surface. For a target of (0,10,0) with normal
                    // (1,0,0), it is 0.6 out along the normal and 0.4 up, giving (0.6,10.4,0).
                    actionMoveSpot = ropeTarget + ropeNormal * 0.6f + Vector3.up * 0.4f;
                    // A deploy that did not use up the item used only part of it. The
                    // change is committed and the item stays in the bag.
                    if (ropeConsumedAll) ClearSlot(true);
                    else CommitPartialUseChange();
                    message = ropeMessage;
                    return true;
                }

                message = ropeMessage;
                return false;
            }

            if (cat == "piton")
            {
                // The same strict (0, 500) test as for the spool decides whether the tier range
                // replaces the 22 m and 18 m defaults.
                bool isCoopHandPitonLimited = tierRules.HandPlacedToolMaxRange > 0f && tierRules.HandPlacedToolMaxRange < 500f;

                // Pitons prefer walls and allow only the front and climbing wall fallbacks.
                // MinNormalY of -0.45 admits slightly overhanging faces, and fallback surfaces may
                // face up by at most 0.85.
                DeploySurfaceOptions pitonOpts = new DeploySurfaceOptions
                {
                    MaxRange = isCoopHandPitonLimited ? tierRules.HandPlacedToolMaxRange : 22f,
                    CrosshairSearchRange = isCoopHandPitonLimited ? tierRules.HandPlacedToolMaxRange : 18f,
                    MaxPingRange = isCoopHandPitonLimited ? tierRules.HandPlacedToolMaxRange : 22f,
                    MaxPingAgeSec = 30f,
                    PreferWall = true,
                    RequireExplicitPing = requireExplicitPing,
                    AllowFreshAutoPing = true,
                    AllowCliffLipFallback = false,
                    RequireCliffDropOffForLip = false,
                    AllowUnderFeetFallback = false,
                    AllowFrontWallFallback = true,
                    AllowClimbingWallFallback = true,
                    MinNormalY = -0.45f,
                    MaxNormalYForFallback = 0.85f,
                    MaxSlopeAngleFromUp = 0f,
                    IsCoopHandLimited = isCoopHandPitonLimited,
                    ToolLabelZh = "岩钉",
                    ToolLabelEn = "Piton",
                    ExtraHintZh = string.Empty,
                    ExtraHintEn = string.Empty
                };

                Vector3 pitonTarget;
                Vector3 pitonNormal;
                string pitonSurfaceError;
                if (!TryResolveToolDeployPoint(local, pingPoint, pingNormal, pitonOpts, out pitonTarget, out pitonNormal, out pitonSurfaceError))
                {
                    message = pitonSurfaceError;
                    return false;
                }

                // A successful piton deploy always empties the slot; unlike rope and vine, there
                // is no partial-use path.
                if (TryDeployNetworkedPiton(_prefabRef, local, pitonTarget, pitonNormal, out string pitonMessage))
                {
                    actionMoveSpot = pitonTarget + pitonNormal * 0.65f + Vector3.up * 0.25f;
                    ClearSlot(true);
                    message = pitonMessage;
                    return true;
                }

                message = pitonMessage;
                return false;
            }

            if (cat == "vine")
            {
                VineShooter shooter = _prefabRef.GetComponentInChildren<VineShooter>(true);
                // The range follows the launcher's maxLength when it exceeds 2, otherwise 35. This
                // branch has no tier limit.
                float range = (shooter != null && shooter.maxLength > 2f) ? shooter.maxLength : 35f;

                // Every fallback is off, so a vine target must come from a ping or the crosshair
                // search within range. MinNormalY of -0.6 allows steeper overhangs than the other
                // tools.
                DeploySurfaceOptions vineOpts = new DeploySurfaceOptions
                {
                    MaxRange = range,
                    CrosshairSearchRange = range,
                    MaxPingRange = range,
                    MaxPingAgeSec = 30f,
                    PreferWall = true,
                    RequireExplicitPing = requireExplicitPing,
                    AllowFreshAutoPing = true,
                    AllowCliffLipFallback = false,
                    RequireCliffDropOffForLip = false,
                    AllowUnderFeetFallback = false,
                    AllowFrontWallFallback = false,
                    AllowClimbingWallFallback = false,
                    MinNormalY = -0.6f,
                    MaxNormalYForFallback = 1f,
                    MaxSlopeAngleFromUp = 0f,
                    IsCoopHandLimited = false,
                    ToolLabelZh = "藤蔓/链条发射器",
                    ToolLabelEn = "Vine/Chain Launcher",
                    ExtraHintZh = string.Empty,
                    ExtraHintEn = string.Empty
                };

                Vector3 vineTarget;
                Vector3 vineNormal;
                string vineSurfaceError;
                if (!TryResolveToolDeployPoint(local, pingPoint, pingNormal, vineOpts, out vineTarget, out vineNormal, out vineSurfaceError))
                {
                    message = vineSurfaceError;
                    return false;
                }

                // The vine helper, like the rope one, reports whether the whole item was used. A
                // partial use is committed and the item stays in the bag.
                if (TryDeployNetworkedVine(_prefabRef, _itemData, local, vineTarget, out bool vineConsumedAll, out string vineMessage))
                {
                    // The vine move spot is only lifted 0.5 above the target, with no offset along
                    // the normal.
                    actionMoveSpot = vineTarget + Vector3.up * 0.5f;
                    if (vineConsumedAll) ClearSlot(true);
                    else CommitPartialUseChange();
                    message = vineMessage;
                    return true;
                }

                message = vineMessage;
                return false;
            }

            if (cat == "magic_bean")
            {
                // Bean ranges are fixed at 24 and 20 and do not follow the tier. Any surface near
                // the cliff lip, under the player's feet or on a front wall is accepted as a
                // fallback.
                DeploySurfaceOptions beanOpts = new DeploySurfaceOptions
                {
                    MaxRange = 24f,
                    CrosshairSearchRange = 20f,
                    MaxPingRange = 24f,
                    MaxPingAgeSec = 30f,
                    PreferWall = false,
                    RequireExplicitPing = requireExplicitPing,
                    AllowFreshAutoPing = true,
                    AllowCliffLipFallback = true,
                    RequireCliffDropOffForLip = false,
                    AllowUnderFeetFallback = true,
                    AllowFrontWallFallback = true,
                    AllowClimbingWallFallback = false,
                    MinNormalY = -0.25f,
                    MaxNormalYForFallback = 1f,
                    MaxSlopeAngleFromUp = 0f,
                    IsCoopHandLimited = false,
                    ToolLabelZh = "魔豆",
                    ToolLabelEn = "Magic Bean",
                    ExtraHintZh = string.Empty,
                    ExtraHintEn = string.Empty
                };

                Vector3 beanTarget;
                Vector3 beanNormal;
                string beanSurfaceError;
                if (!TryResolveToolDeployPoint(local, pingPoint, pingNormal, beanOpts, out beanTarget, out beanNormal, out beanSurfaceError))
                {
                    message = beanSurfaceError;
                    return false;
                }

                if (TryDeployNetworkedMagicBean(_prefabRef, _itemData, beanTarget, beanNormal, out string beanMessage))
                {
                    actionMoveSpot = beanTarget + beanNormal * 0.8f + Vector3.up * 0.5f;
                    ClearSlot(true);
                    message = beanMessage;
                    return true;
                }

                message = beanMessage;
                return false;
            }

            if (cat == "flare")
            {
                // Flares use the same tier-limited ranges as pitons, but with ground-oriented
                // options like the bean.
                bool isCoopHandFlareLimited = tierRules.HandPlacedToolMaxRange > 0f && tierRules.HandPlacedToolMaxRange < 500f;

                DeploySurfaceOptions flareOpts = new DeploySurfaceOptions
                {
                    MaxRange = isCoopHandFlareLimited ? tierRules.HandPlacedToolMaxRange : 22f,
                    CrosshairSearchRange = isCoopHandFlareLimited ? tierRules.HandPlacedToolMaxRange : 18f,
                    MaxPingRange = isCoopHandFlareLimited ? tierRules.HandPlacedToolMaxRange : 22f,
                    MaxPingAgeSec = 30f,
                    PreferWall = false,
                    RequireExplicitPing = requireExplicitPing,
                    AllowFreshAutoPing = true,
                    AllowCliffLipFallback = true,
                    RequireCliffDropOffForLip = false,
                    AllowUnderFeetFallback = true,
                    AllowFrontWallFallback = true,
                    AllowClimbingWallFallback = false,
                    MinNormalY = -0.25f,
                    MaxNormalYForFallback = 1f,
                    MaxSlopeAngleFromUp = 0f,
                    IsCoopHandLimited = isCoopHandFlareLimited,
                    ToolLabelZh = "信号弹",
                    ToolLabelEn = "Flare",
                    ExtraHintZh = string.Empty,
                    ExtraHintEn = string.Empty
                };

                Vector3 flareTarget;
                Vector3 flareNormal;
                string flareSurfaceError;
                if (!TryResolveToolDeployPoint(local, pingPoint, pingNormal, flareOpts, out flareTarget, out flareNormal, out flareSurfaceError))
                {
                    message = flareSurfaceError;
                    return false;
                }

                // The flare is spawned 0.3 along the surface normal so it starts just clear of the
                // surface.
                if (TryDeployNetworkedFlare(_prefabRef, _itemData, flareTarget + flareNormal * 0.3f, out string flareMessage))
                {
                    actionMoveSpot = flareTarget + Vector3.up * 0.6f;
                    ClearSlot(true);
                    message = flareMessage;
                    return true;
                }

                message = flareMessage;
                return false;
            }

            if (cat == "constructable")
            {
                ScoutEffigy effigy = _prefabRef.GetComponentInChildren<ScoutEffigy>(true);
                // The effigy is refused before any surface search when no teammate can be revived,
                // so it is not consumed.
                if (effigy != null && !HasAnyRevivableTeammate())
                {
                    message = Loc.T("当前没有阵亡或彻底昏迷的队友需要复活，未消耗童子军雕像。", "No dead or fully passed-out teammate to revive; Scout Effigy was not consumed.");
                    return false;
                }

                Constructable construct = _prefabRef.GetComponentInChildren<Constructable>(true);
                // The slope limit is 60 degrees for an effigy. Otherwise it is the constructable's
                // maxConstructVerticalAngle when above 0.1, and 0 when there is no limit.
                float constructMaxSlopeAngle = (effigy != null) ? 60f : (construct != null && construct.maxConstructVerticalAngle > 0.1f ? construct.maxConstructVerticalAngle : 0f);

                bool isCoopHandConstructLimited = tierRules.HandPlacedToolMaxRange > 0f && tierRules.HandPlacedToolMaxRange < 500f;

                // Labels use the item's own name when it is not blank, with a generic wording as
                // the fallback.
                string ctorLabelZh = _cachedInfo != null && !string.IsNullOrWhiteSpace(_cachedInfo.Name) ? _cachedInfo.Name : "便携装置";
                string ctorLabelEn = _cachedInfo != null && !string.IsNullOrWhiteSpace(_cachedInfo.Name) ? _cachedInfo.Name : "Constructables";

                // The front-wall fallback is allowed only with no slope limit or with a limit of
                // 75 degrees or more, so an effigy at 60 never gets it. An effigy also needs
                // MinNormalY 0.4, which means a surface facing mostly upward.
                DeploySurfaceOptions constructOpts = new DeploySurfaceOptions
                {
                    MaxRange = isCoopHandConstructLimited ? tierRules.HandPlacedToolMaxRange : 22f,
                    CrosshairSearchRange = isCoopHandConstructLimited ? tierRules.HandPlacedToolMaxRange : 16f,
                    MaxPingRange = isCoopHandConstructLimited ? tierRules.HandPlacedToolMaxRange : 22f,
                    MaxPingAgeSec = 30f,
                    PreferWall = false,
                    RequireExplicitPing = requireExplicitPing,
                    AllowFreshAutoPing = true,
                    AllowCliffLipFallback = true,
                    RequireCliffDropOffForLip = false,
                    AllowUnderFeetFallback = true,
                    AllowFrontWallFallback = (constructMaxSlopeAngle <= 0.1f || constructMaxSlopeAngle >= 75f),
                    AllowClimbingWallFallback = false,
                    MinNormalY = (effigy != null) ? 0.4f : -0.25f,
                    MaxNormalYForFallback = 1f,
                    MaxSlopeAngleFromUp = constructMaxSlopeAngle,
                    IsCoopHandLimited = isCoopHandConstructLimited,
                    ToolLabelZh = ctorLabelZh,
                    ToolLabelEn = ctorLabelEn,
                    ExtraHintZh = string.Empty,
                    ExtraHintEn = string.Empty
                };

                Vector3 constructTarget;
                Vector3 constructNormal;
                string constructSurfaceError;
                if (!TryResolveToolDeployPoint(local, pingPoint, pingNormal, constructOpts, out constructTarget, out constructNormal, out constructSurfaceError))
                {
                    message = constructSurfaceError;
                    return false;
                }

                // The target specifier is passed on here so the constructable helper can act on a
                // chosen teammate.
                if (TryDeployNetworkedConstructable(_prefabRef, local, targetSpecifier, constructTarget, constructNormal, out string constructMessage))
                {
                    actionMoveSpot = constructTarget + constructNormal * 0.6f + Vector3.up * 0.45f;
                    ClearSlot(true);
                    message = constructMessage;
                    return true;
                }

                message = constructMessage;
                return false;
            }

            if (cat == "rescue_hook")
            {
                // The rescue hook resolves its own target and ping. This branch does not clear the
                // slot itself.
                if (TryUseRescueHookNative(_prefabRef, _itemData, local, targetSpecifier, pingPoint, requireExplicitPing, out string hookMsg))
                {
                    message = hookMsg;
                    return true;
                }
                message = hookMsg;
                return false;
            }

            if (cat == "bugle")
            {
                // Bugles pass true as the confirmation, so the caller's confirmed value is not
                // needed.
                return TryTriggerNativeBagItem(local, targetSpecifier, pingPoint, pingNormal, true, out actionMoveSpot, out message);
            }

            if (cat == "scoutmaster_bugle")
            {
                // The Scoutmaster bugle is refused unless the caller confirmed, and then goes
                // through the same native trigger as the ordinary bugle.
                if (!confirmed)
                {
                    message = Loc.T("【高危警告】吹响侦察长号角会立刻召来敌对侦察长追击玩家！绝不自动触发，若你确认要吹，请二次确认（或传 confirm=true）。", "[Warning] Blowing the Scoutmaster Bugle immediately summons the hostile Scoutmaster! Never auto-used; please confirm explicitly (confirm=true).");
                    return false;
                }
                return TryTriggerNativeBagItem(local, targetSpecifier, pingPoint, pingNormal, true, out actionMoveSpot, out message);
            }

            if (cat == "blowdart")
            {
                // The blowdart helper supplies its own move spot and decides about the slot.
                if (TryUseBlowdart(_prefabRef, _itemData, local, targetSpecifier, pingPoint, out Vector3? blowSpot, out string blowMsg))
                {
                    actionMoveSpot = blowSpot;
                    message = blowMsg;
                    return true;
                }
                message = blowMsg;
                return false;
            }

            if (cat == "glider")
            {
                // Glider and hug-share uses return no move spot, and the slot is left to their
                // helpers.
                if (TryUseGlider(_prefabRef, local, out string gliderMsg))
                {
                    message = gliderMsg;
                    return true;
                }
                message = gliderMsg;
                return false;
            }

            if (cat == "hug_share")
            {
                if (TryUseHugShareItem(_prefabRef, local, out string hugMsg))
                {
                    message = hugMsg;
                    return true;
                }
                message = hugMsg;
                return false;
            }

            if (cat == "balloon")
            {
                // Balloons reuse the native trigger with confirmation forced on, like the ordinary
                // bugle.
                return TryTriggerNativeBagItem(local, targetSpecifier, pingPoint, pingNormal, true, out actionMoveSpot, out message);
            }

            if (cat == "hazard_throw")
            {
                // The caller's confirmation and explicit-ping requirement are forwarded. A
                // successful hazard throw always empties the slot here.
                if (TryUseHazardThrow(_prefabRef, _itemData, local, pingPoint, pingNormal, confirmed, requireExplicitPing, out Vector3? hazardMove, out string hazardMsg))
                {
                    actionMoveSpot = hazardMove;
                    ClearSlot(true);
                    message = hazardMsg;
                    return true;
                }
                message = hazardMsg;
                return false;
            }

            if (cat == "throwable")
            {
                // A successful throw always empties the slot after the helper has placed the item.
                if (TryUseThrowableItem(_prefabRef, _itemData, local, targetSpecifier, pingPoint, pingNormal, requireExplicitPing, out Vector3? thrownSpot, out string thrownMsg))
                {
                    actionMoveSpot = thrownSpot;
                    ClearSlot(true);
                    message = thrownMsg;
                    return true;
                }
                message = thrownMsg;
                return false;
            }

            if (cat == "high_cost_confirm")
            {
                // The high-cost helper receives the caller's confirmation and does not clear the
                // slot in this branch.
                if (TryUseHighCostConfirmed(_prefabRef, _itemData, local, pingPoint, pingNormal, confirmed, out Vector3? highCostMove, out string highCostMsg))
                {
                    actionMoveSpot = highCostMove;
                    message = highCostMsg;
                    return true;
                }
                message = highCostMsg;
                return false;
            }

            if (cat == "consumable" || cat == "native_action")
            {
                // Unlike the bugles, these categories forward the caller's confirmed value to the
                // native trigger.
                return TryTriggerNativeBagItem(local, targetSpecifier, pingPoint, pingNormal, confirmed, out actionMoveSpot, out message);
            }

            // Any category without a branch above, including an unknown one, is handed back to the
            // player instead of being used.
            return TryDropForPlayerToUse(local, _prefabRef, _itemData, _cachedInfo, out actionMoveSpot, out message);
        }

        /// <summary>
        /// Hands the stored item back unused, in front of the local player or a named teammate. The
        /// lantern flag is written first, and the slot is cleared only after the spawn succeeds.
        /// </summary>
        public bool TryDropStoredItem(Character local, string targetSpecifier, out Vector3? actionMoveSpot, out string message)
        {
            actionMoveSpot = null;
            message = string.Empty;

            // Unlike the use path, a missing _cachedInfo does not block a drop; the item name is
            // then read from the prefab.
            if (!_hasItem || _prefabRef == null)
            {
                message = Loc.F("{0}的背包当前是空的，没有可以放下的物品。", "{0}'s bag is empty — nothing to drop.", Loc.Name);
                return false;
            }

            if (_isFeedingInProgress)
            {
                message = Loc.F("{0}正在喂食中，请稍等片刻再操作。", "{0} is busy feeding right now; please wait.", Loc.Name);
                return false;
            }

            // A specifier that resolves to no one falls back to the local player.
            Character target = ItemInspector.ResolveTargetCharacter(targetSpecifier, out _);
            if (target == null) target = local;

            // Only a remote teammate is range-checked. At 16.2 m, for example, the drop is
            // refused, because 16.2 is greater than 14.
            if (target != null && !target.IsLocal && local != null)
            {
                float d = Vector3.Distance(local.Center, target.Center);
                if (d > 14f)
                {
                    message = Loc.F("队友「{0}」距离过远（{1:0.0}m > 14m），请走近后再让{2}把物品放给对方。", "Teammate '{0}' is too far ({1:0.0}m > 14m) for {2} to drop the item there.", target.characterName, d, Loc.Name);
                    return false;
                }
            }

            string itemName = _cachedInfo != null ? _cachedInfo.Name : GetSafeItemName(_prefabRef, null);

            // 丢出前先把点亮状态写进物品数据（set 或 clear）。
            WriteLanternLitFlag(_itemData, _prefabRef, _lightOn);

            // The direction is the target's flat look direction when it is not near zero,
            // otherwise the target's transform forward, and world forward when there is no target.
            Vector3 throwDir = target != null && target.data != null && target.data.lookDirection_Flat.sqrMagnitude > 0.001f
                ? target.data.lookDirection_Flat.normalized
                : (target != null ? target.transform.forward : Vector3.forward);
            // For a head at (0,1.7,0) facing +z, the item appears at (0,1.82,0.85), that is 0.85
            // ahead and 0.12 above the head.
            Vector3 dropPos = target != null
                ? target.Head + throwDir * 0.85f + Vector3.up * 0.12f
                : transform.position + Vector3.up * 0.2f;

            // A failed spawn returns before the slot is cleared, so the item stays in the bag.
            if (!TrySpawnWorldItem(_prefabRef, _itemData, dropPos, out string spawnError))
            {
                message = Loc.F("将「{0}」放回地面失败：{1}", "Failed to drop '{0}': {1}", itemName, spawnError);
                return false;
            }

            // The clear is silent because the single drop notification is sent below with its own
            // text.
            ClearSlotSilent(true);

            var controller = GetComponent<CompanionController>();

            // When dropping for the local player the companion does not move and only does a short
            // hop emote.
            if (target == null || target.IsLocal)
            {
                actionMoveSpot = null;
                controller?.TriggerEmote("hop", 0.55f, 0.55f);
                message = Loc.F("已将背包里的「{0}」原样放在你面前（未部署/未使用）。", "Dropped '{0}' right in front of you (not deployed/used).", itemName);
            }
            else
            {
                // For a teammate, the companion walks over when the drop point is more than 1.8 m
                // away, and otherwise just hops.
                if (Vector3.Distance(transform.position, dropPos) > 1.8f)
                {
                    actionMoveSpot = dropPos + Vector3.up * 0.35f;
                }
                else
                {
                    actionMoveSpot = null;
                    controller?.TriggerEmote("hop", 0.55f, 0.55f);
                }
                message = Loc.F("已将背包里的「{0}」原样放在队友「{1}」面前（未部署/未使用）。", "Dropped '{0}' right in front of teammate '{1}' (not deployed/used).", itemName, target.characterName);
            }

            _log?.LogInfo($"[Bag:Drop] {message}");
            // The bag-change note is written from the companion's side and states that the bag is
            // now empty.
            NotifyBagChanged("drop", "你已将背包里的「" + itemName + "」放回地面，你的背包现已清空。");
            return true;
        }

        /// <summary>
        /// Ends the effects of the bag that outlive a single use: the menu, the shared hug ability,
        /// the parasol glide and the active display. It also resets the auto-parachute flag.
        /// </summary>
        public void ClearTransientAbilitiesOnMerge(Character local)
        {
            CloseBagMenu();
            ClearHugAbilityShare(local);
            StopParasolGlide(local, false);
            CleanupActiveBingBongDisplay();
            _autoParachuteDeployed = false;
        }

        /// <summary>
        /// Called when the companion is sacrificed. Transient abilities are cleared first, even
        /// when the bag is empty. It returns false for an empty bag or a failed spawn, and gives
        /// the dropped item's name only on success.
        /// </summary>
        public bool DropStoredItemOnSacrifice(Character local, Vector3? preferredDropPos, out string droppedItemName)
        {
            droppedItemName = string.Empty;

            ClearTransientAbilitiesOnMerge(local);

            if (!_hasItem || _prefabRef == null) return false;

            // Here the item data is passed to the name lookup, unlike the manual drop, which
            // passes null.
            string itemName = _cachedInfo != null ? _cachedInfo.Name : GetSafeItemName(_prefabRef, _itemData);

            // 牺牲掉落前写/清点亮标记（理由同 TryDropStoredItem），让重生的物品带着正确的点亮状态。
            WriteLanternLitFlag(_itemData, _prefabRef, _lightOn);

            Vector3 throwDir = local != null && local.data != null && local.data.lookDirection_Flat.sqrMagnitude > 0.001f
                ? local.data.lookDirection_Flat.normalized
                : (local != null ? local.transform.forward : Vector3.forward);
            Vector3 dropPos;
            // A caller-supplied drop position wins. Otherwise the item goes 0.65 ahead of and 0.35
            // above the player's center, or 0.25 above the companion when there is no player.
            if (preferredDropPos.HasValue)
            {
                dropPos = preferredDropPos.Value;
            }
            else if (local != null)
            {
                dropPos = local.Center + throwDir * 0.65f + Vector3.up * 0.35f;
            }
            else
            {
                dropPos = transform.position + Vector3.up * 0.25f;
            }

            // Both corrections use only terrain-layer geometry and ignore triggers. Any exception
            // is swallowed and the position computed so far is kept.
            try
            {
                int mask = (int)HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
                // A preferred position is pulled back in front of terrain between the player and
                // the point, placed 0.28 off the hit surface. Points within 0.15 m are not tested.
                if (local != null && preferredDropPos.HasValue)
                {
                    Vector3 origin = local.Center + Vector3.up * 0.35f;
                    if (Vector3.Distance(origin, dropPos) > 0.15f && Physics.Linecast(origin, dropPos, out RaycastHit blockHit, mask, QueryTriggerInteraction.Ignore))
                    {
                        dropPos = blockHit.point + blockHit.normal * 0.28f;
                    }
                }

                // The ray starts 0.15 up and reaches 1.2 down. Max only lifts the point: with y at
                // 3.0 and ground at 2.9, y becomes 3.15, and a point already high enough is kept.
                if (Physics.Raycast(dropPos + Vector3.up * 0.15f, Vector3.down, out RaycastHit groundHit, 1.2f, mask, QueryTriggerInteraction.Ignore))
                {
                    dropPos.y = Mathf.Max(dropPos.y, groundHit.point.y + 0.25f);
                }
            }
            catch
            {
            }

            // On a failed spawn only a warning is logged, and the item stays in the bag.
            if (!TrySpawnWorldItem(_prefabRef, _itemData, dropPos, out string spawnError))
            {
                _log?.LogWarning($"[Bag:SacrificeDrop] 伴侣牺牲掉落「{itemName}」失败: {spawnError}");
                return false;
            }

            // The name is reported only after a successful spawn, and before the slot is cleared.
            droppedItemName = itemName;
            ClearSlotSilent(true);
            _log?.LogInfo($"[Bag:SacrificeDrop] 伴侣牺牲化光时已将背包里的「{itemName}」掉落到地面（{dropPos}），伴侣背包已清空。");
            NotifyBagChanged("sacrifice_drop", "你牺牲化光时，原本背负的「" + itemName + "」已掉落到玩家身旁，你的背包现已清空。");
            return true;
        }

        /// <summary>
        /// The fallback for items the companion cannot use itself. The item is spawned before the
        /// player's head and the slot cleared, and true is returned even though nothing was used.
        /// False is returned only when the spawn fails.
        /// </summary>
        private bool TryDropForPlayerToUse(
            Character local,
            Item prefab,
            ItemInstanceData data,
            ItemInfoDto info,
            out Vector3? actionMoveSpot,
            out string message)
        {
            actionMoveSpot = null;
            // The name falls back from the info to the prefab, and then to a generic word when
            // both are missing.
            string itemName = info != null ? info.Name : (prefab != null ? GetSafeItemName(prefab, null) : Loc.T("物品", "item"));

            // Unlike the other drop paths, this one falls back straight to world forward, not to
            // the player's transform forward.
            Vector3 throwDir = local != null && local.data != null && local.data.lookDirection_Flat.sqrMagnitude > 0.001f
                ? local.data.lookDirection_Flat.normalized
                : Vector3.forward;
            Vector3 dropPos = local != null
                ? local.Head + throwDir * 0.85f + Vector3.up * 0.12f
                : transform.position + Vector3.up * 0.2f;

            // When the spawn fails the slot is untouched, and the message says the item needs the
            // player.
            if (!TrySpawnWorldItem(prefab, data, dropPos, out string spawnError))
            {
                message = Loc.F("「{0}」需要玩家亲自使用，但丢回地面失败：{1}", "'{0}' must be used by the player, but dropping it failed: {1}", itemName, spawnError);
                return false;
            }

            ClearSlotSilent(true);
            NotifyBagChanged("drop", "你已将需要玩家亲自使用的「" + itemName + "」放到玩家面前，你的背包现已清空。");
            actionMoveSpot = null;
            // The hop emote is skipped silently when the controller component is missing.
            GetComponent<CompanionController>()?.TriggerEmote("hop", 0.55f, 0.55f);

            _log?.LogInfo($"[Bag:DropPlayerOnly] 已将需玩家亲自使用的「{itemName}」放回玩家面前 @ {dropPos}。");

            // These component checks only choose the wording of the message. Each path still
            // returns true.
            bool isSacrificeOrCursedPropa =
                prefab != null && (
                    prefab.GetComponentInChildren<Peak.Action_SacrificeFriend>(true) != null ||
                    prefab.GetComponentInChildren<Peak.RitualDaggerFeedBehavior>(true) != null ||
                    prefab.GetComponentInChildren<Action_Die>(true) != null ||
                    prefab.GetComponentInChildren<CursedSkullVFX>(true) != null ||
                    prefab.GetComponentInChildren<Action_BecomeSkeleton>(true) != null ||
                    prefab.GetComponentInChildren<Action_BookOfBonesAnim>(true) != null ||
                    prefab.GetComponentInChildren<Peak.Action_WarpToShadowRealm>(true) != null
                );

            // A breakable item gets a message saying it must first be broken open by the player.
            bool isBreakable = prefab != null && prefab.GetComponentInChildren<Breakable>(true) != null;

            if (isSacrificeOrCursedPropa)
            {
                message = Loc.F("「{0}」属于献祭/仪式类特殊道具，{1}无法也不能替你使用，已经原样丢在你面前，由你自己决定吧！", "'{0}' is a sacrificial/ritual item that {1} cannot use for you — dropped it right in front of you!", itemName, Loc.Name);
            }
            else if (isBreakable)
            {
                message = Loc.F("「{0}」得先由你亲自摔开/敲开才能吃，{1}直接用不了，已经丢在你面前啦！", "'{0}' must be cracked open first and cannot be used directly by {1} — dropped it in front of you!", itemName, Loc.Name);
            }
            else
            {
                message = Loc.F("「{0}」需要你亲自操作，{1}用不了这东西，已经帮你丢在面前啦！", "'{0}' needs to be operated directly by you — {1} can't use it and dropped it right in front of you!", itemName, Loc.Name);
            }

            return true;
        }

    }
}

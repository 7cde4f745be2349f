/*
 * Drives the companion once per frame and handles its single action key, and also offers a one-off
 * 3D terrain scan around a chosen focus point. LateUpdate works through a fixed order of early
 * exits: mod disabled, no local character, end screen, cutscene follow, merged with player,
 * sacrifice sequence, and death. Each exit tears down transient state such as the throw bar, bag
 * menu, physics body and overlays before returning. Past those gates, helpers tick and
 * ProcessDedicatedActionKey may change _interactionState. That state then picks one movement
 * routine, and prank offsets are layered onto _visualAnchor. A velocity taken from the transform
 * delta feeds the visual manager and the overlay/bubble tick. The action key shares
 * _actionKeyDown, _actionKeyConsumedByHold, _isChargingThrow and _throwCharge with
 * AttachToScreenCorner and DetachToFloating, and every release clears them.
 */
using BepInEx.Logging;
using System;
using PeakCompanion.Audio;
using PeakCompanion.Bridge;
using PeakCompanion.Config;
using PeakCompanion.Visual;
using PeakCompanion.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakCompanion.Core
{
    public sealed partial class CompanionController : MonoBehaviour
    {
        /// <summary>
        /// 扫描焦点（玩家 / 标记点 / 伴侣 / 摄像机）附近的 3D 地形数据。
        /// </summary>
        public bool CaptureTerrainScan(string focus, float gridStepMeters, out TerrainScanResultDto result, out string error)
        {
            // C# requires both out values to be assigned on every path, so they start as null and
            // only one of them is filled before returning.
            result = null;
            error = null;

            Character local = StateSampler.TryGetLocalCharacter();
            Camera cam = ScoutCamera.ResolveMainCamera();
            // The flat look direction defaults to world forward. It prefers the player's flat look
            // and falls back to the camera forward with its height removed.
            Vector3 flatLook = Vector3.forward;
            if (local != null && local.data != null && local.data.lookDirection_Flat.sqrMagnitude > 0.001f)
            {
                flatLook = local.data.lookDirection_Flat.normalized;
            }
            else if (cam != null)
            {
                Vector3 fwd = cam.transform.forward;
                fwd.y = 0f;
                // Looking straight up or down leaves a near-zero flattened vector; the 0.001 check
                // keeps world forward instead of normalizing it.
                if (fwd.sqrMagnitude > 0.001f) flatLook = fwd.normalized;
            }

            // Null or whitespace means "player"; otherwise the value is trimmed and lower-cased,
            // so " Ping " becomes "ping".
            string actualFocus = string.IsNullOrWhiteSpace(focus)
                ? "player"
                : focus.Trim().ToLowerInvariant();
            Vector3 focusPos;
            // "ping" only counts when a ping point is stored; otherwise the request falls through
            // to the player or camera branch, which overwrite actualFocus so the label always
            // matches the point really used.
            if (actualFocus == "ping" && RecentPingPoint.HasValue)
            {
                focusPos = RecentPingPoint.Value;
                if (local != null)
                {
                    Vector3 pingFlatLook = focusPos - local.Center;
                    pingFlatLook.y = 0f;
                    // 0.25 is a squared length, i.e. 0.5 m horizontally; a ping closer than that
                    // keeps the player's own look direction instead of a jittery one.
                    if (pingFlatLook.sqrMagnitude > 0.25f)
                    {
                        flatLook = pingFlatLook.normalized;
                    }
                }
            }
            else if (actualFocus == "companion" && !MergedWithPlayer && IsVisible)
            {
                focusPos = transform.position;
            }
            else if (local != null)
            {
                actualFocus = "player";
                focusPos = local.Center;
            }
            else if (cam != null)
            {
                actualFocus = "camera";
                focusPos = cam.transform.position;
            }
            else
            {
                error = "当前不在局内，无法扫描 3D 地形数据。";
                return false;
            }

            try
            {
                // Steps of 0.5 or less, including zero and negative values, become 2.5. For
                // example 0.4 gives 2.5, while 1.0 stays 1.0.
                float actualGrid = gridStepMeters > 0.5f ? gridStepMeters : 2.5f;
                // local may still be null here, since the ping and camera branches do not require
                // a character.
                result = TerrainScanner.Scan(local, focusPos, flatLook, actualFocus, actualGrid);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the scanner becomes a false result with its message, so
                // callers only need to check the return value.
                error = "地形扫描异常: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Unity calls LateUpdate after every Update, so positions written here build on the
        /// character and camera state already updated for this frame.
        /// </summary>
        private void LateUpdate()
        {
            // Disabled or master-off: everything is shut down, including the screen overlay and
            // depth pass, and Spout is not ticked at all.
            if (_config == null || !_config.Enabled.Value || _masterDisabled)
            {
                DeactivateStunPhysicsBody();
                StopGuidingBeacon();
                _isFirstPersonAttached = false;
                _attachedMainCam = null;
                HideNativeThrowBar();
                _inventory?.CloseBagMenu();
                // A null character with false and zero time switches off any hug ability share
                // still running.
                _inventory?.TickHugAbilityShare(null, false, 0f);
                // The hug screen effect still gets a tick with zero inputs and unscaled time
                // rather than being skipped.
                _hugScreenVfx.Tick(0f, 0f, Time.unscaledDeltaTime);
                SetVisible(false);
                _flatDepthPass?.ClearPending();
                _screenOverlay?.Hide();
                _bubbleUI?.HideImmediately();
                _voiceOutput?.StopAndReleaseClip("disabled");
                return;
            }

            Character local = StateSampler.TryGetLocalCharacter();
            if (local == null || local.data == null)
            {
                DeactivateStunPhysicsBody();
                StopGuidingBeacon();
                _isFirstPersonAttached = false;
                _attachedMainCam = null;
                HideNativeThrowBar();
                SetVisible(false);
                _bubbleUI?.HideImmediately();
                _voiceOutput?.StopAndReleaseClip("no_local_char");
                // The snap, head filter and cheek pose flags are cleared so follow logic starts
                // fresh once a local character exists again.
                _hasSnappedToPlayer = false;
                _hasFilteredHead = false;
                _hasCheekYaw = false;
                _hasCachedCheekPose = false;
                _currentMoveSpeed = 0f;
                _interactionState = CompanionInteractionState.Hovering;
                _inventory?.CloseBagMenu();
                _inventory?.TickHugAbilityShare(null, false, 0f);
                _hugScreenVfx.Tick(0f, 0f, Time.unscaledDeltaTime);

                if (_visualManager != null)
                {
                    _visualManager.SyncSpoutConfig(_config);
                    // Without a character, Spout output is kept only while a settings panel is
                    // open and Spout is wanted.
                    bool needSpout = CompanionSettingsUI.IsAnyPanelOpen && _visualManager.IsSpoutWanted;
                    _visualManager.TickSpout(needSpout, needSpout, false);
                }

                return;
            }

            // 局终/结算阶段：立即隐藏伴侣并释放语音。
            if (StateSampler.IsEndScreenOrRunEnded(local, out string endMode))
            {
                // The end screen teardown matches the disabled case, but it passes the real
                // character to the hug share and turns ghost mode off.
                DeactivateStunPhysicsBody();
                StopGuidingBeacon();
                _isFirstPersonAttached = false;
                _attachedMainCam = null;
                HideNativeThrowBar();
                _inventory?.CloseBagMenu();
                _inventory?.TickHugAbilityShare(local, false, 0f);
                _hugScreenVfx.Tick(0f, 0f, Time.unscaledDeltaTime);
                _visualManager?.SetGhostMode(false);
                SetVisible(false);
                _flatDepthPass?.ClearPending();
                _screenOverlay?.Hide();
                _bubbleUI?.HideImmediately();
                _voiceOutput?.StopAndReleaseClip("end_screen");
                return;
            }

            try
            {
                // The lower bound keeps the later divisions by deltaTime finite. The upper bound
                // means a 0.5 s hitch is treated as 0.1 s, so smoothing and velocities do not
                // overshoot.
                float deltaTime = Mathf.Clamp(Time.deltaTime, 0.0001f, 0.1f);
                // _bobTime only ever grows and feeds the sine bobbing used in several poses below.
                _bobTime += deltaTime;

                Camera mainCam = ScoutCamera.ResolveMainCamera();
                // A missing delegate counts as disconnected, which sends the prank, aid and hug
                // logic below down their offline paths.
                bool bridgeConnected = _isBridgeConnectedFn != null && _isBridgeConnectedFn();

                // ── Live2D 立绘（独立泡泡 / 伴侣内嵌按设置）──
                if (_visualManager != null)
                {
                    _visualManager.SyncSpoutConfig(_config);
                    bool needSpout = CompanionSettingsUI.IsAnyPanelOpen;
                    // The companion and the bubble each want Live2D for their own reason, and both
                    // also want it while a settings panel is open with Spout wanted.
                    bool companionLive2DWanted =
                        _visualManager.IsLive2DModeRequested
                        || (needSpout && _visualManager.IsSpoutWanted);
                    bool bubbleLive2DWanted =
                        (_bubbleUI != null && _bubbleUI.IsShowing)
                        || (needSpout && _visualManager.IsSpoutWanted);

                    _visualManager.TickSpout(companionLive2DWanted, bubbleLive2DWanted, false);

                    Texture liveTex = _visualManager.LivePortraitTexture;
                    // The second argument tells the bubble whether a live portrait texture
                    // actually exists this frame.
                    _bubbleUI?.SetPortraitTexture(liveTex, liveTex != null);
                    _bubbleUI?.SetPlacementMode(_config.Live2DBubblePlacement.Value);
                }

                // 过场剧情：伴侣跟随剧情中本地角色的锚点。
                if (CutsceneCompanionDirector.Instance != null
                    && CutsceneCompanionDirector.Instance.IsCutsceneActive
                    && CutsceneCompanionDirector.Instance.TryResolveLocalScoutAnchor(
                        local,
                        MergedWithPlayer,
                        out bool cutsceneFollowVisible,
                        out CutsceneScoutAnchor cutsceneAnchor))
                {
                    // _isInCutsceneFollow still holds last frame's value here, so cutsceneEnter is
                    // true only on the first cutscene frame.
                    bool cutsceneEnter = !_isInCutsceneFollow;
                    _isInCutsceneFollow = true;
                    DeactivateStunPhysicsBody();
                    _isFirstPersonAttached = false;
                    _attachedMainCam = null;
                    // The physics body and first-person attach were just switched off, so the two
                    // states that depend on them are demoted to Hovering.
                    if (_interactionState == CompanionInteractionState.Attached
                        || _interactionState == CompanionInteractionState.StunnedPhysics)
                    {
                        _interactionState = CompanionInteractionState.Hovering;
                    }

                    HideNativeThrowBar();
                    _inventory?.CloseBagMenu();
                    _inventory?.TickHugAbilityShare(local, false, deltaTime);
                    _hugScreenVfx.Tick(0f, 0f, deltaTime);
                    _visualManager?.SetGhostMode(false);
                    SetVisible(cutsceneFollowVisible);

                    if (cutsceneFollowVisible)
                    {
                        if (cutsceneEnter)
                        {
                            // The hover side is fixed once on entry: a negative _preferredSide
                            // gives -1, anything else +1. Any flip lock is also released.
                            _cutsceneSideSign = _preferredSide < 0 ? -1f : 1f;
                            _cutsceneSideFlipLockUntil = 0f;
                        }

                        UpdateCutsceneNaturalHover(
                            cutsceneAnchor,
                            mainCam,
                            deltaTime,
                            out Vector3 cutsceneFollowVelocity,
                            out Camera cutsceneCam);

                        // _expressionExpiresAt of zero means no timer. Once a timed expression
                        // runs out, the face returns to neutral a single time and the timer is
                        // cleared.
                        if (_expressionExpiresAt > 0f && Time.unscaledTime >= _expressionExpiresAt
                            && _visualManager != null
                            && !string.Equals(_visualManager.CurrentExpression, "neutral", StringComparison.OrdinalIgnoreCase))
                        {
                            _expressionExpiresAt = 0f;
                            _visualManager.SetExpression("neutral");
                        }

                        if (_visualAnchor != null)
                        {
                            // Runs before the visual tick, so the anchor is adjusted for the
                            // cutscene camera before it is drawn.
                            CutsceneCompanionDirector.EnsureVisibleToCutsceneCamera(
                                _visualAnchor, cutsceneCam, _log);
                        }

                        _visualManager?.Tick(deltaTime, cutsceneFollowVelocity, cutsceneCam);
                        TickFlatOverlayAndBubble(
                            cutsceneCam,
                            cutsceneFollowVelocity,
                            false,
                            false,
                            true,
                            false,
                            deltaTime);
                    }
                    else
                    {
                        // An anchor resolved but marked invisible still needs the overlay, depth
                        // pass and bubble cleared, or they would linger from the last frame.
                        _flatDepthPass?.ClearPending();
                        _screenOverlay?.Hide();
                        _bubbleUI?.HideImmediately();
                    }

                    // Returning here keeps the rescue director, state machine and action key idle
                    // for the whole cutscene.
                    return;
                }

                if (_isInCutsceneFollow)
                {
                    // On the first frame after a cutscene, the follow state and anchor scale are
                    // reset, and the snap flag is cleared so normal following starts clean.
                    _isInCutsceneFollow = false;
                    _cutsceneLastScoutRef = null;
                    _cutsceneSmoothVel = Vector3.zero;
                    if (_visualAnchor != null)
                    {
                        _visualAnchor.localScale = Vector3.one;
                    }

                    _hasSnappedToPlayer = false;
                }

                // The rescue director ticks before the merge check, so it can keep running a
                // sacrifice sequence while the companion is merged.
                _rescueDirector?.Tick(local, mainCam, bridgeConnected, deltaTime);
 
                if (MergedWithPlayer)
                {
                    // 合体：隐藏伴侣本体；牺牲演出进行中时仍驱动泡泡。
                    HideNativeThrowBar();
                    _inventory?.CloseBagMenu();
                    _inventory?.TickHugAbilityShare(local, false, deltaTime);
                    _hugScreenVfx.Tick(0f, 0f, deltaTime);
                    _visualManager?.SetGhostMode(false);
                    SetVisible(false);
                    _interactionState = CompanionInteractionState.Merged;
                    if (_rescueDirector != null && _rescueDirector.IsSacrificeSequenceRunning)
                    {
                        // While merged, only the sacrifice sequence keeps the bubble alive; it is
                        // ticked with a fixed 0.016 step and mostly empty arguments.
                        _bubbleUI?.Tick(mainCam, null, null, false, null, null, false, 0, 0.016f);
                    }
                    else
                    {
                        _bubbleUI?.HideImmediately();
                    }
                    return;
                }

                // The body stays visible unless the rescue director asks to hide it.
                bool bodyVisible = _rescueDirector == null || !_rescueDirector.ShouldHideCompanionBody;
                SetVisible(bodyVisible);
                // During a sacrifice sequence the state machine is skipped, and visuals get zero
                // velocity so nothing drifts or leans.
                if (_rescueDirector != null && _rescueDirector.IsSacrificeSequenceRunning)
                {
                    _visualManager?.SetGhostMode(false);
                    _visualManager?.Tick(deltaTime, Vector3.zero, mainCam);
                    TickFlatOverlayAndBubble(mainCam, Vector3.zero, false, false, false, true, deltaTime);
                    return;
                }

                // 基础颜色：节流轮询（0.55s）。
                if (Time.unscaledTime >= _nextColorPollTime)
                {
                    // Scheduling from the current time means the base colour refreshes at most
                    // about twice per second whatever the frame rate.
                    _nextColorPollTime = Time.unscaledTime + 0.55f;
                    RefreshBaseColor(false);
                }

                bool isDead = local.data.dead;
                // The debug preview shows ghost visuals without taking the death branch, which
                // checks only real death.
                bool ghostMode = isDead || _debugGhostPreview;

                _visualManager?.SetGhostMode(ghostMode);

                // 死亡逻辑
                if (isDead)
                {
                    DeactivateStunPhysicsBody();
                    _isFirstPersonAttached = false;
                    _attachedMainCam = null;
                    HideNativeThrowBar();
                    _inventory?.CloseBagMenu();
                    _inventory?.TickHugAbilityShare(local, false, deltaTime);
                    _hugScreenVfx.Tick(0f, 0f, deltaTime);
                    _interactionState = CompanionInteractionState.Hovering;
                    UpdateDeadGhostFollowing(local, mainCam, deltaTime);

                    // Body transform velocity, damped for the ghost visuals.
                    Vector3 ghostVel = (transform.position - _lastPosition) / deltaTime;
                    // This branch returns early, so it must update _lastPosition itself, or the
                    // next living frame would see a large jump.
                    _lastPosition = transform.position;
                    _visualManager?.Tick(deltaTime, ghostVel * 0.45f, mainCam);
                    TickFlatOverlayAndBubble(mainCam, ghostVel * 0.45f, true, false, false, false, deltaTime);
                    return;
                }

                // ── 互动策略与捣乱处理 ──────────────────────────────────────────────
                _prankController?.Tick(deltaTime);
                _prankController?.TickPrankWatch(local, bridgeConnected);
                _prankController?.TickOfflineMischief(local, bridgeConnected, deltaTime);
                _helpingHand?.Tick(local, mainCam, bridgeConnected, deltaTime);
                // The action key runs before the state is read below, so a press that attaches,
                // detaches or throws takes effect in this same frame.
                ProcessDedicatedActionKey(local, mainCam);
                _inventory?.TickOfflineAutoAid(
                    local,
                    bridgeConnected,
                    _config.EnableOfflineAutoAid.Value,
                    _config.EnableOfflineBubbles.Value);
                // 玩家不再倒地：复位“倒地抱抱”判定，下次失去意识时还能再自动贴贴一次（仅离线）。
                if (!local.data.passedOut && !local.data.fullyPassedOut)
                {
                    // Clearing the flag once the player is conscious allows one automatic hug per
                    // collapse.
                    _offlineCollapseHugAttempted = false;
                }
                else if (!bridgeConnected
                    && _config.EnableOfflineAutoAid.Value
                    && !local.inAirport
                    && !local.data.dead
                    && !_offlineCollapseHugAttempted
                    && _interactionState == CompanionInteractionState.Hovering
                    && CanHugRelieveCollapsedPlayer(local, out string collapsedStatName))
                {
                    _offlineCollapseHugAttempted = true;
                    // The attempt flag is set even if the hug fails to start, so a failed attempt
                    // is not retried every frame of the same collapse.
                    if (TryStartHug(false, true, out _)
                        && _config.EnableOfflineBubbles.Value)
                    {
                        _bubbleUI?.ShowMessage(
                            Loc.F(
                                "别睡过去呀，我贴着你把{0}缓一缓！",
                                "Hang on! Hugging you to ease the {0}!",
                                collapsedStatName),
                            4.5f,
                            "worried");
                    }
                }
                // Sampled after the action key and the auto-aid hug, so an attach started this
                // frame already counts for the hug share and hug effects.
                bool isAttached = _interactionState == CompanionInteractionState.Attached;
                _inventory?.TickHugAbilityShare(local, isAttached, deltaTime);

                TickThermalComfort(local, deltaTime);
                TickHugScreenVfx(local, isAttached, deltaTime);

                // These flags are reset every frame; they stay true only if something later in
                // this frame sets them again, before the rendering and parasol sync read them.
                _isFirstPersonAttached = false;
                _attachedMainCam = null;

                // Priority order: stun physics first, then the parasol emergency hover, then a
                // running prank, and only then the normal state switch.
                if (_interactionState == CompanionInteractionState.StunnedPhysics)
                {
                    UpdateStunnedPhysicsState(local, deltaTime);
                }
                else if (_inventory != null && _inventory.IsParasolEmergencyHover)
                {
                    // 紧急撑伞悬停：稳定停在玩家头顶上方
                    Vector3 parasolHeadTarget = local.Head + Vector3.up * 0.92f;
                    // 1 - exp(-14·dt) gives frame-rate independent smoothing. At dt = 0.016 it
                    // closes about 20% of the remaining distance per frame.
                    transform.position = Vector3.Lerp(transform.position, parasolHeadTarget, 1f - Mathf.Exp(-14f * deltaTime));
                    Vector3 pFlat = local.data.lookDirection_Flat.sqrMagnitude > 0.001f
                        ? local.data.lookDirection_Flat.normalized
                        : Vector3.forward;
                    transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(pFlat, Vector3.up), Mathf.Clamp01(deltaTime * 8f));
                    // A small 0.03 m bob keeps the hovering parasol carrier from looking frozen
                    // above the head.
                    _visualAnchor.localPosition = new Vector3(0f, Mathf.Sin(_bobTime * 3.5f) * 0.03f, 0f);
                    _visualAnchor.localRotation = Quaternion.identity;
                }
                else if (_prankController != null && _prankController.IsExecutingPrank)
                {
                    // 捣乱特效接管姿态飞行
                    Vector3 prankTarget = _prankController.PrankFlyTargetPos;
                    MoveDistanceProportional(prankTarget, deltaTime, 2.2f, 2.0f, 11.5f);
                    
                    if (_prankController.HasPrankLookTarget)
                    {
                        Vector3 toLook = _prankController.PrankLookTargetPos - transform.position;
                        // Scaling the height difference by 0.35 keeps the companion mostly level
                        // when the prank look target is far above or below it.
                        toLook.y *= 0.35f;
                        if (toLook.sqrMagnitude > 0.001f)
                        {
                            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(toLook.normalized, Vector3.up), Mathf.Clamp01(deltaTime * 10f));
                        }
                    }
                    
                    _visualAnchor.localPosition = new Vector3(0f, Mathf.Sin(_bobTime * 8.5f) * 0.035f, 0f);
                    _visualAnchor.localRotation = Quaternion.identity;
                }
                else
                {
                    switch (_interactionState)
                    {
                        // GripRescue has no movement step in this switch; this loop leaves its
                        // position unchanged.
                        case CompanionInteractionState.GripRescue:
                            break;
                        case CompanionInteractionState.Attached:
                            UpdateAttachedState(local, mainCam, deltaTime);
                            break;
                        case CompanionInteractionState.Thrown:
                            UpdateThrownState(local, deltaTime);
                            break;
                        case CompanionInteractionState.Returning:
                            UpdateReturningState(local, mainCam, deltaTime);
                            break;
                        case CompanionInteractionState.PingInspecting:
                            UpdatePingInspectingState(local, deltaTime);
                            break;
                        case CompanionInteractionState.Guiding:
                            UpdateGuidingState(local, deltaTime);
                            break;
                        case CompanionInteractionState.HelpingHand:
                            UpdateHelpingHandState(local, deltaTime);
                            break;
                        default:
                            UpdateHoveringState(local, mainCam, deltaTime);
                            break;
                    }
                }

                // Prank offsets are not applied while attached, grip-rescuing or stunned, because
                // those poses are positioned exactly.
                if (_prankController != null
                    && _interactionState != CompanionInteractionState.Attached
                    && _interactionState != CompanionInteractionState.GripRescue
                    && _interactionState != CompanionInteractionState.StunnedPhysics)
                {
                    _prankController.EvaluateVisualModifiers(
                        out Vector3 prankGlobalPosOffset,
                        out Vector3 prankLocalPosOffset,
                        out float prankRotZOffset,
                        out Color prankTintColor);

                    if (prankGlobalPosOffset.sqrMagnitude > 0.00001f || prankLocalPosOffset.sqrMagnitude > 0.00001f)
                    {
                        // The world-space offset is turned into the body's local space so it can
                        // be added to the anchor's local position alongside the local offset.
                        Vector3 prankLocalOffset = transform.InverseTransformVector(prankGlobalPosOffset);
                        _visualAnchor.localPosition += prankLocalOffset + prankLocalPosOffset;
                    }
                    // Rolls under 0.1 degrees are ignored, so an idle prank controller adds no
                    // rotation.
                    if (Mathf.Abs(prankRotZOffset) > 0.1f)
                    {
                        _visualAnchor.localRotation = _visualAnchor.localRotation * Quaternion.Euler(0f, 0f, prankRotZOffset);
                    }
                }

                // Any state other than Guiding hides a beacon still shown from a finished guide.
                if (_interactionState != CompanionInteractionState.Guiding
                    && _guideBeaconVfx != null
                    && _guideBeaconVfx.IsActive)
                {
                    _guideBeaconVfx.Hide();
                }

                // Velocity of the body transform; visuals get zero while attached.
                Vector3 bodyDelta = transform.position - _lastPosition;
                _lastPosition = transform.position;
                // For example, a 0.1 m move in a 0.02 s frame gives 5 m/s. This divide is only
                // safe because deltaTime was clamped above zero.
                Vector3 bodyMoveVelocity = bodyDelta / deltaTime;
                Vector3 visualVelocity = _interactionState == CompanionInteractionState.Attached
                    ? Vector3.zero
                    : bodyMoveVelocity;

                // Unlike the cutscene check, this one waits while in GripRescue, so that state
                // keeps its expression past the timer.
                if (_expressionExpiresAt > 0f && Time.unscaledTime >= _expressionExpiresAt
                    && _interactionState != CompanionInteractionState.GripRescue
                    && _visualManager != null
                    && !string.Equals(_visualManager.CurrentExpression, "neutral", StringComparison.OrdinalIgnoreCase))
                {
                    _expressionExpiresAt = 0f;
                    _visualManager.SetExpression("neutral");
                }

                // World rendering follows the inverse of the first-person attach flag set earlier
                // this frame.
                _visualManager?.SyncPeakWorldRendering(local, !_isFirstPersonAttached);
                _visualManager?.Tick(deltaTime, visualVelocity, mainCam);
                _inventory?.SyncLiveParasolPose(local, mainCam, _isFirstPersonAttached, _preferredSide);
                TickFlatOverlayAndBubble(
                    mainCam,
                    visualVelocity,
                    ghostMode,
                    _interactionState == CompanionInteractionState.Attached,
                    false,
                    _interactionState == CompanionInteractionState.GripRescue
                    || (_inventory != null && _inventory.IsParasolEmergencyHover),
                    deltaTime);
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed so one bad frame cannot stop the loop, and they are
                // logged only with verbose logging on. Note that _lastPosition may then be stale.
                if (_config.VerboseLogging.Value)
                {
                    _log?.LogWarning("[CompanionController] LateUpdate 异常（已捕获保护主循环）: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Turns one key into several actions by timing. A press starts a timer. Holding past a
        /// threshold charges a throw when attached, or opens the bag menu when the player aims at
        /// the companion. Releasing recalls from stun, throws, detaches or attaches. Every release
        /// clears the hold state.
        /// </summary>
        private void ProcessDedicatedActionKey(Character local, Camera mainCam)
        {
            // 设置面板打开或玩家死亡/倒地时，不触发伴侣动作
            if (CompanionSettingsUI.IsAnyPanelOpen
                || local.data.dead
                || local.data.passedOut
                || local.data.fullyPassedOut)
            {
                // Only _actionKeyDown is cleared, so a key released after the panel closes or the
                // player recovers is never read as a tap.
                _actionKeyDown = false;
                HideNativeThrowBar();
                return;
            }

            // The configured key falls back to C, and the panel toggle falls back to Alt+C.
            KeyCode key = InputKeyHelper.ParseKey(_config.CompanionActionKey.Value, KeyCode.C);
            HotkeyBinding panelToggle = InputKeyHelper.ParseHotkey(_config.PanelToggleHotkey.Value, new HotkeyBinding { Alt = true, Key = KeyCode.C });
            // When the panel hotkey's modifier is what makes this press count, the press is left
            // entirely to the panel toggle and no key state changes.
            if (InputKeyHelper.IsHotkeyModifierSuppressingPlainKey(key, panelToggle))
            {
                return;
            }

            // Bag menu open: ignore action key
            if (_inventory != null && _inventory.IsBagMenuOpen)
            {
                // Both flags are cleared so the release that follows opening the bag menu does not
                // also attach or detach.
                _actionKeyDown = false;
                _actionKeyConsumedByHold = false;
                return;
            }

            if (InputKeyHelper.GetKeyDown(key))
            {
                // Each new press starts from a clean slate, so leftover charge from an interrupted
                // hold cannot carry into the next throw.
                _actionKeyDown = true;
                _actionKeyPressTime = Time.unscaledTime;
                _actionKeyConsumedByHold = false;
                _isChargingThrow = false;
                _throwCharge = 0f;
            }

            if (_actionKeyDown && InputKeyHelper.GetKey(key))
            {
                float held = Time.unscaledTime - _actionKeyPressTime;

                // Trigger ranged throw charge immediately once hold threshold is passed while Attached
                if (_interactionState == CompanionInteractionState.Attached)
                {
                    // The user threshold is clamped to 0.15–0.8 s; shorter holds stay taps that
                    // detach on release.
                    float holdThreshold = Mathf.Clamp(_config.ThrowHoldThresholdSec.Value, 0.15f, 0.8f);
                    if (held >= holdThreshold)
                    {
                        _actionKeyConsumedByHold = true;
                        _isChargingThrow = true;
                        // 0.95 s is the default charge time. The game's value is clamped to
                        // 0.4–2.2 s, and any failure reading it keeps the default.
                        float chargeUpTime = 0.95f;
                        try
                        {
                            if (local.refs != null && local.refs.items != null)
                            {
                                chargeUpTime = Mathf.Clamp(local.refs.items.throwChargeTime, 0.4f, 2.2f);
                            }
                        }
                        catch {}
                        // For example, with a 0.3 s threshold and 0.95 s charge time, holding for
                        // 0.775 s gives (0.475)/0.95 = 0.5. Full charge is reached at 1.25 s.
                        _throwCharge = Mathf.Clamp01((held - holdThreshold) / chargeUpTime);
                        ShowNativeThrowBar(_throwCharge);
                    }
                }
                else if (_interactionState != CompanionInteractionState.Thrown
                    && _interactionState != CompanionInteractionState.GripRescue
                    && _interactionState != CompanionInteractionState.StunnedPhysics
                    && !_actionKeyConsumedByHold)
                {
                    // The bag hold is clamped to 0.22–1.0 s and only fires while aiming at the
                    // companion, with 4.2 as the range argument. Setting the consumed flag stops
                    // it from reopening on the same hold.
                    float bagHold = Mathf.Clamp(_config.BagHoldThresholdSec.Value, 0.22f, 1.0f);
                    if (held >= bagHold && IsPlayerAimingCompanionForBag(mainCam, 4.2f))
                    {
                        _actionKeyConsumedByHold = true;
                        HandleBagLongPress(local, key);
                    }
                }
            }

            // The second condition also catches a release whose key-up frame was never seen, so
            // the press cannot stay latched.
            if (_actionKeyDown && (InputKeyHelper.GetKeyUp(key) || !InputKeyHelper.GetKey(key)))
            {
                _actionKeyDown = false;
                if (_interactionState == CompanionInteractionState.StunnedPhysics)
                {
                    // From a stunned state, any release recalls the companion, whether it was a
                    // tap or a hold.
                    RecallFromStun(local);
                }
                else if (_interactionState == CompanionInteractionState.Attached)
                {
                    if (_isChargingThrow)
                    {
                        // The throw uses the charge reached on the last held frame, which may be
                        // below 1 on an early release.
                        LaunchThrow(local, mainCam, _throwCharge);
                    }
                    else if (!_actionKeyConsumedByHold)
                    {
                        DetachToFloating(local);
                    }
                }
                else
                {
                    // A short press from Hovering, Returning, Thrown and other non-attached states
                    // attaches the companion. A hold that opened the bag or a grip rescue blocks
                    // it.
                    if (!_actionKeyConsumedByHold && _interactionState != CompanionInteractionState.GripRescue)
                    {
                        AttachToScreenCorner(local, mainCam);
                    }
                }

                // The shared hold state is always cleared on release, whichever branch ran.
                _actionKeyConsumedByHold = false;
                _isChargingThrow = false;
                _throwCharge = 0f;
                HideNativeThrowBar();
            }
        }

        private void HandleBagLongPress(Character local, KeyCode holdKey)
        {
            if (_inventory == null)
            {
                return;
            }

            // The held key is handed to the bag menu; with no inventory, a long press does nothing
            // beyond marking the hold consumed.
            _inventory.OpenBagMenu(holdKey);
        }

        // ── 一键贴贴 / 短按解除 / 长按投掷 ─────────────────────────────────────────

        private void AttachToScreenCorner(
            Character local,
            Camera mainCam,
            bool emitProactive = true)
        {
            // An active helping-hand task is aborted and guiding stops before attaching, since
            // Attached replaces whatever state was running.
            _helpingHand?.AbortForHigherPriority("玩家按交互键贴贴召回");
            StopGuidingBeacon();
            HideNativeThrowBar();
            // The screen side is forced from the companion's current position first; the corner
            // chosen below and the log text depend on it.
            UpdatePreferredSideFromPosition(local, mainCam, force: true);

            _interactionState = CompanionInteractionState.Attached;
            _attachedByAi = false;
            _attachedForCollapseRescue = false;
            _moveMode = "follow";
            _moveModeUntil = 0f;
            _isChargingThrow = false;
            _throwCharge = 0f;
            _attachStartTime = Time.unscaledTime;
            _hasCheekYaw = false;
            _hasCachedCheekPose = false;
            _prankController?.ClearAilment();

            // The attach transition starts from where the companion is in camera space. Its length
            // is capped at 1.6, and it is pushed in front if its depth is under 0.36. For example,
            // a point behind the camera at (0.5, 0, -1) becomes (0.5, 0, 0.45).
            if (mainCam != null)
            {
                Vector3 localPos = mainCam.transform.InverseTransformPoint(transform.position);
                if (localPos.magnitude > 1.6f)
                {
                    localPos = localPos.normalized * 1.6f;
                }
                if (localPos.z < 0.36f)
                {
                    localPos.z = 0.45f;
                }

                _attachStartLocalPos = localPos;
            }
            else
            {
                // With no camera, the transition starts straight from the first-person corner
                // pose.
                _attachStartLocalPos = GetFirstPersonCornerLocalPos();
            }
            SetExpressionTimed("happy", 3.5f, true, false);
            TriggerEmote("hop", 0.32f, 0.2f);
            _log?.LogInfo("[CompanionController] 伴侣已贴附到屏幕" + (_preferredSide < 0 ? "左下" : "右下") + "角（短按解除，长按蓄力丢出）。");

            // A proactive event is sent only when requested and outside the airport, and only if
            // the afflictions component can be read.
            if (emitProactive && local != null
                && !local.inAirport
                && local.refs != null
                && local.refs.afflictions != null)
            {
                // 贴贴时按寒冷、炎热、困倦的顺序，上报第一个达到阈值的状态。
                try
                {
                    float currentCold = local.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold);
                    float currentHot = local.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot);
                    float currentDrowse = local.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy);

                    // At most one event is sent: cold is checked first, then heat, then
                    // drowsiness, each at 0.22 or more. {1:P0} prints the value as a whole
                    // percent, so 0.35 shows as 35%.
                    if (currentCold >= 0.22f)
                    {
                        EmitProactiveEvent(
                            "companion_interacted",
                            "normal",
                            string.Format(
                                "玩家在寒冷中把{0}抱进了怀里取暖（当前寒冷 {1:P0}）",
                                Loc.Name,
                                currentCold));
                    }
                    else if (currentHot >= 0.22f)
                    {
                        EmitProactiveEvent(
                            "companion_interacted",
                            "normal",
                            string.Format(
                                "玩家在炎热中抱住{0}乘凉（当前灼热 {1:P0}）",
                                Loc.Name,
                                currentHot));
                    }
                    else if (currentDrowse >= 0.22f)
                    {
                        EmitProactiveEvent(
                            "companion_interacted",
                            "normal",
                            string.Format(
                                "玩家犯困时把{0}抱在怀里提神（当前昏睡 {1:P0}）",
                                Loc.Name,
                                currentDrowse));
                    }
                }
                catch { }
            }
        }

        private void DetachToFloating(Character local)
        {
            // Clears all attach, throw, AI-attach, collapse-rescue and gaze-lock state, so
            // Hovering starts without leftovers from the attached pose.
            HideNativeThrowBar();
            _isFirstPersonAttached = false;
            _attachedMainCam = null;
            _attachedByAi = false;
            _attachedForCollapseRescue = false;
            _hasCheekYaw = false;
            _hasCachedCheekPose = false;
            _interactionState = CompanionInteractionState.Hovering;
            _isChargingThrow = false;
            _throwCharge = 0f;
            _currentMoveSpeed = 0f;
            _isGazeLocked = false;
            _gazeInDuration = 0f;
            _gazeOutDuration = 0f;

            if (local != null)
            {
                Camera cam = ScoutCamera.ResolveMainCamera();
                // The hover anchor yaw is seeded from the player's current flat facing, with its
                // velocity zeroed so it does not swing on the first frame.
                _anchorYaw = GetPlayerFlatYaw(local, cam);
                _anchorYawVel = 0f;

                // Snap immediately to the screen-corner so transition isn't jumpy
                if (_visualManager != null && _visualManager.UsesScreenSideAttach && cam != null)
                {
                    float side = _preferredSide < 0 ? -1f : 1f;
                    // The camera-space point (±0.62, -0.04, 1.15) sits slightly below centre to
                    // the chosen side. It is clamped against terrain from the head, so the
                    // companion cannot end up inside a wall.
                    Vector3 cornerVp = cam.transform.TransformPoint(new Vector3(side * 0.62f, -0.04f, 1.15f));
                    cornerVp = ClampAgainstTerrain(local.Head, cornerVp, isFlatVisual: true);
                    transform.position = cornerVp;
                    // Setting _lastPosition along with the position makes the next frame's body
                    // delta zero, so the snap causes no velocity spike in the visuals.
                    _lastPosition = cornerVp;
                }
            }

            // A duration of zero sets the face to neutral without starting an expiry timer.
            SetExpressionTimed("neutral", 0f, false, false);
            _log?.LogInfo("[CompanionController] 伴侣已温柔解除附着，返回玩家" + (_preferredSide < 0 ? "左" : "右") + "侧待命。");
        }
    }
}

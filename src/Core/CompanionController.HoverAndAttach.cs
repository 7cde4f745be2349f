/*
 * Positions the companion's root transform each frame for several situations: hovering beside a
 * scout during cutscenes, lazily following the local player, trailing a dead player's ghost, and
 * riding at the player's cheek or in the first-person view corner while attached. Each update
 * computes a target position and heading, then moves toward it by exponential smoothing,
 * SmoothDamp, or a hard snap after a large jump. Bob, breath and emote offsets go onto
 * _visualAnchor, so cosmetic motion never changes the root pose. Shared fields such as _moveMode,
 * _preferredSide, _cutsceneSideSign, _anchorYaw and the cached cheek pose carry state between
 * frames and between these methods.
 */
using System;
using UnityEngine;
using PeakCompanion.Config;
using PeakCompanion.Visual;
using PeakCompanion.UI;

namespace PeakCompanion.Core
{
    public sealed partial class CompanionController : MonoBehaviour
    {
        // ---------- Cutscene natural hover: perpendicular sibling of the player's scout ----------
        private void UpdateCutsceneNaturalHover(CutsceneScoutAnchor anchor, Camera fallbackCam, float dt, out Vector3 relativeVelocity, out Camera activeCam)
        {
            // The anchor's cutscene camera is used first; the passed camera is used only when that
            // is null.
            activeCam = anchor.CutsceneCam ?? fallbackCam;

            // Commands are brief; revert to natural follow when they elapse.
            if (_moveMode != "follow" && _moveModeUntil > 0f && Time.unscaledTime >= _moveModeUntil) {
                _moveMode = "follow";
                _moveModeUntil = 0f;
            }

            // A jump means the first frame with no remembered scout, a switch to a different
            // scout, or a body centre that moved more than 3.5 units since last frame. Such a
            // frame snaps the companion instead of gliding it.
            bool targetJump = _cutsceneLastScoutRef == null
                || _cutsceneLastScoutRef != anchor.ActiveRef
                || Vector3.Distance(anchor.BodyCenter, _cutsceneLastRawAnchor) > 3.5f;

            Vector3 carried = Vector3.zero;
            if (!targetJump)
            {
                // When the same scout moves normally, the companion is first shifted by the same
                // delta. For example, a scout moving 0.1 along x carries the companion 0.1 along
                // x, so SmoothDamp below only corrects the local offset and never lags behind the
                // moving body.
                carried = anchor.BodyCenter - _cutsceneLastRawAnchor;
                transform.position += carried;
            }

            // Stored only after the jump test and carry use the old values; next frame compares
            // against these.
            _cutsceneLastScoutRef = anchor.ActiveRef;
            _cutsceneLastRawAnchor = anchor.BodyCenter;

            // Fallback offset when no config exists; the mode cases below derive side, height and
            // forward spacing from it.
            Vector3 offset = _config != null ? _config.FollowOffset : new Vector3(0.85f, 0.25f, 0.35f);
            // Cabin seats get a tighter side offset. With x = 0.85 the side is 0.85 * 0.88 = 0.748
            // in the open and 0.578 in a cabin, both inside the 0.5 to 1.05 clamp.
            float sideMul = anchor.IsCabinSeat ? 0.68f : 0.88f;
            float side = Mathf.Clamp(Mathf.Abs(offset.x) * sideMul, 0.5f, 1.05f);
            float yMin = anchor.IsCabinSeat ? 0.12f : 0.18f;
            float yMax = anchor.IsCabinSeat ? 0.30f : 0.48f;
            // Cabin height scales y by 0.65, so 0.25 gives 0.1625 inside 0.12 to 0.30. Otherwise
            // 0.08 is added, so 0.25 gives 0.33 inside 0.18 to 0.48.
            float height = anchor.IsCabinSeat
                ? Mathf.Clamp(offset.y * 0.65f, yMin, yMax)
                : Mathf.Clamp(offset.y + 0.08f, yMin, yMax);
            float fwdMin = anchor.IsCabinSeat ? 0.14f : 0.15f;
            float fwdMax = anchor.IsCabinSeat ? 0.34f : 0.45f;
            // With z = 0.35, a cabin gives 0.2275 (clamped 0.14 to 0.34) and the open case gives
            // 0.28 (clamped 0.15 to 0.45).
            float fwd = anchor.IsCabinSeat
                ? Mathf.Clamp(offset.z * 0.65f, fwdMin, fwdMax)
                : Mathf.Clamp(offset.z * 0.8f, fwdMin, fwdMax);
            // A wider obstacle probe is used when the visual manager composes on the screen side.
            float probeR = _visualManager != null && _visualManager.UsesScreenSideAttach ? 0.28f : 0.21f;

            Vector3 desired;
            Vector3 look;
            // Any _moveMode string that is not ahead, high or orbit falls to the default
            // perpendicular hover.
            switch (_moveMode) {
                case "ahead": {
                    float baseFwd = anchor.IsCabinSeat ? 0.45f : 0.72f;
                    // The forward reach scales with the command offset. An offset of 2 in the open
                    // gives 2 * 0.72 = 1.44, inside 0.75 to 2.2.
                    float fwdBoost = Mathf.Clamp(_moveModeOffset * baseFwd, 0.75f, 2.2f);
                    desired = anchor.BodyCenter + anchor.WorldForward * fwdBoost
                                                + anchor.WorldRight * (0.28f * _cutsceneSideSign)
                                                + Vector3.up * (height + 0.14f);
                    desired = ClampCutsceneTargetObstacles(anchor, desired, activeCam, probeR, out _);
                    look = anchor.BodyCenter + Vector3.up * 0.25f - desired;
                    // Only a quarter of the vertical component is kept, so the body tilts slightly
                    // rather than pitching fully toward the scout.
                    look.y *= 0.25f;
                    break;
                }
                case "high": {
                    // The rise above the normal height scales with the offset; 3 gives 1.35,
                    // inside 0.7 to 1.8.
                    float rise = Mathf.Clamp(_moveModeOffset * 0.45f, 0.7f, 1.8f);
                    desired = anchor.BodyCenter + Vector3.up * (height + rise)
                                                + anchor.WorldRight * (side * 0.65f * _cutsceneSideSign)
                                                + anchor.WorldForward * 0.3f;
                    desired = ClampCutsceneTargetObstacles(anchor, desired, activeCam, probeR, out _);
                    look = anchor.WorldForward;
                    break;
                }
                case "orbit": {
                    // The angle advances 1.65 radians per second and is not reset here, so
                    // orbiting resumes from wherever it last stopped.
                    _orbitAngle += dt * 1.65f;
                    // Cabin seats use a fixed 0.68 radius. In the open, an offset of 3 gives 1.44,
                    // inside 0.85 to 1.75.
                    float orbit = anchor.IsCabinSeat
                        ? 0.68f
                        : Mathf.Clamp(_moveModeOffset * 0.48f, 0.85f, 1.75f);
                    Vector3 ring = (anchor.WorldRight * Mathf.Cos(_orbitAngle) + anchor.WorldForward * Mathf.Sin(_orbitAngle)) * orbit;
                    desired = anchor.BodyCenter + ring + Vector3.up * (height + 0.15f);
                    desired = ClampCutsceneTargetObstacles(anchor, desired, activeCam, probeR, out _);
                    look = anchor.BodyCenter + Vector3.up * 0.2f - desired;
                    // Zeroing y makes the orbit heading a pure yaw toward the scout.
                    look.y = 0f;
                    break;
                }
                default: {
                    // The default spot sits on the side given by _cutsceneSideSign, slightly
                    // forward and above the body.
                    Vector3 primary = anchor.BodyCenter
                                    + anchor.WorldRight * (side * _cutsceneSideSign)
                                    + anchor.WorldForward * fwd
                                    + Vector3.up * height;
                    desired = ClampCutsceneTargetObstacles(anchor, primary, activeCam, probeR, out float primaryClear);
                    // The side flips only when the primary spot is less than 62% clear and the
                    // flip lock has expired. The other side must also be clearer by more than
                    // 0.22; for example primary 0.4 and alternative 0.7 flips. The 1.6 s lock
                    // stops rapid back-and-forth flipping.
                    if (primaryClear < 0.62f && Time.unscaledTime >= _cutsceneSideFlipLockUntil)
                    {
                        Vector3 alt = anchor.BodyCenter
                                    + anchor.WorldRight * (-side * _cutsceneSideSign)
                                    + anchor.WorldForward * fwd
                                    + Vector3.up * height;
                        Vector3 altDesired = ClampCutsceneTargetObstacles(anchor, alt, activeCam, probeR, out float altClear);
                        if (altClear > primaryClear + 0.22f)
                        {
                            _cutsceneSideSign = -_cutsceneSideSign;
                            _cutsceneSideFlipLockUntil = Time.unscaledTime + 1.6f;
                            desired = altDesired;
                        }
                    }

                    // The body faces the scout's forward. While the scout is visible in the
                    // camera, it turns part way toward the camera: 28% normally and 60% while the
                    // speech bubble shows.
                    look = anchor.WorldForward;
                    if (activeCam != null && anchor.ScoutVisibleInCam)
                    {
                        Vector3 towardCam = Vector3.ProjectOnPlane(activeCam.transform.position - desired, Vector3.up);
                        if (towardCam.sqrMagnitude > 0.001f)
                        {
                            float blend = _bubbleUI != null && _bubbleUI.IsShowing ? 0.6f : 0.28f;
                            look = Vector3.Slerp(anchor.WorldForward, towardCam.normalized, blend);
                        }
                    }
                    break;
                }
            }

            // A near-zero heading, for example when an orbit point lands on the look target, falls
            // back to the scout's forward so LookRotation gets a valid vector.
            if (look.sqrMagnitude < 0.001f) look = anchor.WorldForward;
            Quaternion yawRot = Quaternion.LookRotation(look.normalized, Vector3.up);

            // Captured after the carry shift, so the reported velocity is motion relative to the
            // scout, not the scout's own movement.
            Vector3 beforeMove = transform.position;

            if (targetJump)
            {
                transform.position = desired;  // snap hard on target switch / teleport
                transform.rotation = yawRot;
                _cutsceneSmoothVel = Vector3.zero;
                // On a snap frame the relative velocity comes out zero instead of a huge spike.
                beforeMove = desired;
            }
            else
            {
                // SmoothDamp feels like a living follower, not a rails-locked dot.
                transform.position = Vector3.SmoothDamp(transform.position, desired, ref _cutsceneSmoothVel, 0.22f, 12f, dt);
                // Position uses SmoothDamp with a 0.22 s smoothing time and a 12 unit/s cap.
                // Rotation blends by 1 - exp(-5.5 dt), which is frame-rate independent: about 8.8%
                // per frame at 60 fps.
                transform.rotation = Quaternion.Slerp(transform.rotation, yawRot, 1f - Mathf.Exp(-5.5f * dt));
            }

            // Defaults stand in for bob settings when there is no config; _bobTime is read here
            // but not advanced.
            float bobFrequency = _config != null ? _config.BobFrequency.Value : 2.1f;
            float bobAmplitude = _config != null ? _config.BobAmplitude.Value : 0.055f;
            float dy = Mathf.Sin(_bobTime * bobFrequency) * bobAmplitude;

            EvaluateEmote(out Vector3 emotePos, out Quaternion emoteRot);
            // Bob and emote go on the child anchor, so they never affect transform.position or the
            // velocity computed below.
            _visualAnchor.localPosition = new Vector3(0f, dy, 0f) + emotePos;
            _visualAnchor.localRotation = emoteRot;
            _visualAnchor.localScale = Vector3.one;

            // dt is floored at 0.0001 so a zero-length frame cannot divide by zero.
            relativeVelocity = (transform.position - beforeMove) / Mathf.Max(0.0001f, dt);
            _lastPosition = transform.position;
        }

        /// <summary>
        /// Pulls the sibling away from terrain/props near the BODY target point only (SphereCast).
        /// </summary>
        private Vector3 ClampCutsceneTargetObstacles(CutsceneScoutAnchor anchor, Vector3 desired, Camera cam, float probeRadius, out float clearRatio)
        {
            // Stays 1 when nothing blocks the reach or the target is within 0.2 of the origin.
            clearRatio = 1f;
            Vector3 check = desired;
            // Casts start a little above the scout's body centre.
            Vector3 origin = anchor.BodyCenter + Vector3.up * 0.14f;
            // Excludes layer 2, Unity's built-in Ignore Raycast layer.
            const int mask = ~(1 << 2);

            // Avoid hitting the scout's own colliders.
            var visual = anchor.ActiveRef != null ? anchor.ActiveRef.transform : null;
            // Any exception inside the physics queries leaves check at its last value, and the
            // camera adjustments below still run.
            try
            {
                var toDesired = desired - origin;
                float reachDist = toDesired.magnitude;
                // Targets closer than 0.2 skip the sphere cast and only get the ceiling and floor
                // checks.
                if (reachDist >= 0.2f)
                {
                    Vector3 reachDir = toDesired / reachDist;
                    // SphereCastAll returns hits in no guaranteed order, so the loop finds the
                    // nearest one while skipping the companion's own colliders and the scout's.
                    var reaches = Physics.SphereCastAll(origin, probeRadius, reachDir, reachDist, mask, QueryTriggerInteraction.Ignore);
                    float nearest = float.PositiveInfinity;
                    Vector3 nearestNormal = Vector3.zero;
                    for (int ri = 0; ri < reaches.Length; ri++)
                    {
                        var c = reaches[ri].collider;
                        if (c == null || c.transform.IsChildOf(transform)) continue;
                        if (visual != null && c.transform.IsChildOf(visual)) continue;
                        if (reaches[ri].distance < nearest) { nearest = reaches[ri].distance; nearestNormal = reaches[ri].normal; }
                    }
                    if (!float.IsPositiveInfinity(nearest))
                    {
                        // The target is pulled back to 0.1 short of the nearest hit, but never
                        // nearer than 0.36 from the origin. With a reach of 1.0 and a hit at 0.5,
                        // allowed is 0.4 and clearRatio is 0.4; a hit at 0.2 gives 0.36.
                        float allowed = Mathf.Max(0.36f, nearest - 0.1f);
                        clearRatio = Mathf.Clamp01(allowed / reachDist);
                        check = origin + reachDir * allowed;
                        // A small 0.06 push along the surface normal keeps the point off the hit
                        // face.
                        if (nearestNormal.sqrMagnitude > 0.01f) check += nearestNormal.normalized * 0.06f;
                    }
                }

                // Keep vertical clearance at the (possibly clamped) position:
                if (Physics.Raycast(check, Vector3.up, out var up, 0.36f, mask, QueryTriggerInteraction.Ignore) && up.collider != null && !up.collider.transform.IsChildOf(transform))
                {
                    // A ceiling within 0.36 above the point keeps it at least 0.24 below the hit.
                    if (visual == null || !up.collider.transform.IsChildOf(visual))
                    {
                        // For example, a ceiling hit at y = 2.3 caps check.y at 2.06.
                        float ceilY = up.point.y - 0.24f;
                        if (check.y > ceilY) check.y = ceilY;
                    }
                }
                // The downward ray starts 0.18 above the point and reaches 0.26 below it; ground
                // found there keeps the point 0.24 above. This runs after the ceiling cap, so the
                // floor wins when the two conflict.
                if (Physics.Raycast(check + Vector3.up * 0.18f, Vector3.down, out var dn, 0.44f, mask, QueryTriggerInteraction.Ignore) && dn.collider != null && !dn.collider.transform.IsChildOf(transform))
                {
                    if (visual == null || !dn.collider.transform.IsChildOf(visual))
                    {
                        float floorY = dn.point.y + 0.24f;
                        if (check.y < floorY) check.y = floorY;
                    }
                }
            }
            catch { }

            // Keep the body a comfortable distance in front of the cutscene camera (so the lens
            // stays mostly clear) and roughly clear of the straight camera→scout sight line.
            if (cam != null)
            {
                // Both camera steps run after the physics clamps and are not re-checked against
                // geometry.
                Vector3 camPos = cam.transform.position;

                // (1) Standoff from the camera, pushed along the camera's own right/forward axes.
                Vector3 toBody = check - camPos;
                float camDist = toBody.magnitude;
                // A point closer than 0.85 to the lens is pushed by the shortfall, along the
                // flattened camera right (toward the active side) plus some forward. At 0.5 away
                // it moves 0.35.
                if (camDist < 0.85f && camDist > 0.01f)
                {
                    Vector3 awayDir = Vector3.ProjectOnPlane(cam.transform.right * _cutsceneSideSign + cam.transform.forward * 0.45f, Vector3.up);
                    // Falls back to the camera-to-body direction when the flattened push direction
                    // vanishes.
                    if (awayDir.sqrMagnitude < 0.001f) awayDir = toBody;
                    check += awayDir.normalized * (0.85f - camDist);
                }

                // (2) Thin perpendicular pull off the cam→player line (not toward the ground).
                if (anchor.ScoutVisibleInCam)
                {
                    // The sight line targets 0.36 above the body centre and is tested only when it
                    // is longer than 0.8.
                    Vector3 toPlayer = anchor.BodyCenter + Vector3.up * 0.36f - camPos;
                    float plen = toPlayer.magnitude;
                    if (plen > 0.8f)
                    {
                        Vector3 sight = toPlayer / plen;
                        float along = Vector3.Dot(check - camPos, sight);
                        // Only the stretch between 0.25 past the camera and 0.15 short of the
                        // scout counts as blocking the view.
                        if (along > 0.25f && along < plen - 0.15f)
                        {
                            Vector3 onLine = camPos + sight * along;
                            Vector3 perp = check - onLine;
                            float d = perp.magnitude;
                            // Points within 0.38 of the sight line are pushed outward horizontally
                            // by 0.4 - d; for example d = 0.1 moves 0.3. Points exactly on the
                            // line use the camera right, then the scout right, as the outward
                            // direction.
                            if (d < 0.38f)
                            {
                                Vector3 outward = d > 0.01f
                                    ? Vector3.ProjectOnPlane(perp, Vector3.up)
                                    : Vector3.ProjectOnPlane(cam.transform.right * _cutsceneSideSign, Vector3.up);
                                if (outward.sqrMagnitude < 0.001f) outward = anchor.WorldRight * _cutsceneSideSign;
                                check += outward.normalized * (0.4f - d);
                            }
                        }
                    }
                }
            }

            return check;
        }

        // ---------- Hover follow (non-cutscene) ----------
        private void UpdateHoveringState(Character local, Camera mainCam, float dt)
        {
            // Same timed-command expiry as the cutscene hover.
            if (_moveMode != "follow" && _moveModeUntil > 0f && Time.unscaledTime >= _moveModeUntil) {
                _moveMode = "follow";
                _moveModeUntil = 0f;
            }
            // The MoveMode state lasts as long as a mode other than follow.
            if (_moveMode == "follow" && _interactionState == CompanionInteractionState.MoveMode) _interactionState = CompanionInteractionState.Hovering;

            // Horizontal speed above 0.45, or any climbing, counts as moving and selects the
            // faster yaw and head filtering below.
            Vector3 playerVelocity = local.data.avarageVelocity;
            playerVelocity.y = 0f;
            bool playerMoving = playerVelocity.magnitude > 0.45f || local.data.isClimbingAnything;

            Vector3 headPos = UpdateFilteredHeadPosition(local, playerMoving, dt);
            float playerYawNow = GetPlayerFlatYaw(local, mainCam);
            // Until the first snap, the anchor yaw copies the player so the first placement is not
            // rotated from a stale value.
            if (!_hasSnappedToPlayer)
            {
                _anchorYaw = playerYawNow;
                _anchorYawVel = 0f;
            }

            UpdatePreferredSideFromPosition(local, mainCam, false);
            bool gazeLocked = UpdateGazeLockState(mainCam, dt);
            // The anchor yaw can only freeze while the player stands still, either while gaze lock
            // holds or until _gazeAnchorFreezeUntil.
            bool anchorFrozen = !playerMoving && (gazeLocked || Time.unscaledTime < _gazeAnchorFreezeUntil);

            float yawError = Mathf.Abs(Mathf.DeltaAngle(_anchorYaw, playerYawNow));
            // Config values are clamped to these ranges before use.
            float deadzone = Mathf.Clamp(_config.LazyYawDeadzoneDeg.Value, 15f, 130f);
            float yawSmooth = Mathf.Clamp(_config.LazyYawSmoothSec.Value, 0.5f, 6f);
            float yawMaxSpeed = Mathf.Clamp(_config.LazyYawMaxDegPerSec.Value, 15f, 160f);

            // Gaze-lock freezes the body yaw while the player stands still.
            if (anchorFrozen)
            {
                // Frozen frames only decay the yaw velocity toward zero; _anchorYaw itself does
                // not change.
                _anchorYawVel = Mathf.Lerp(_anchorYawVel, 0f, 1f - Mathf.Exp(-6f * dt));
            }
            else if (playerMoving)
            {
                // While moving, tracking is quicker: a 2 s smoothing setting becomes 1.7 s, and a
                // 90 degree/s cap becomes 126.
                _anchorYaw = Mathf.SmoothDampAngle(_anchorYaw, playerYawNow, ref _anchorYawVel,
                    yawSmooth * 0.85f, yawMaxSpeed * 1.4f, dt);
            }
            else if (yawError > deadzone || _moveMode != "follow")
            {
                // Outside the deadzone, or during a command mode, tracking uses the configured
                // smoothing unchanged.
                _anchorYaw = Mathf.SmoothDampAngle(_anchorYaw, playerYawNow, ref _anchorYawVel,
                    yawSmooth, yawMaxSpeed, dt);
            }
            else
            {
                // Inside the deadzone the yaw drifts very lazily, with four times the smoothing
                // time and a 9 degree/s cap.
                _anchorYaw = Mathf.SmoothDampAngle(_anchorYaw, playerYawNow, ref _anchorYawVel,
                    yawSmooth * 4f, 9f, dt);
            }

            Vector3 currentTarget = ComputeHoverTargetPosition(local, headPos, dt, out Vector3 desiredForward, gazeLocked);
            // The first frame, or a gap over 24 units such as a teleport, snaps to the target and
            // resets speed and _lastPosition.
            if (!_hasSnappedToPlayer || Vector3.Distance(transform.position, currentTarget) > 24f)
            {
                transform.position = currentTarget;
                _currentMoveSpeed = 0f;
                _lastPosition = currentTarget;
                _hasSnappedToPlayer = true;
            }
            else
            {
                // A prank speed multiplier scales base speed, distance factor and cap together
                // after clamping.
                float baseSpeed = Mathf.Clamp(_config.LazyPosBaseSpeed.Value, 0.15f, 3f);
                float factor = Mathf.Clamp(_config.LazyPosDistanceFactor.Value, 0.2f, 2.5f);
                float maxSpeed = Mathf.Clamp(_config.LazyPosMaxSpeed.Value, 4f, 30f);
                float prankMul = _prankController != null ? _prankController.SpeedMultiplier : 1f;
                MoveDistanceProportional(currentTarget, dt, baseSpeed * prankMul, factor * prankMul, maxSpeed * prankMul);
            }

            float dy = Mathf.Sin(_bobTime * _config.BobFrequency.Value) * _config.BobAmplitude.Value;
            EvaluateEmote(out Vector3 emotePos, out Quaternion emoteRot);
            _visualAnchor.localPosition = new Vector3(0f, dy, 0f) + emotePos;
            _visualAnchor.localRotation = emoteRot;

            // Body turns toward the heading chosen for the hover target.
            if (desiredForward.sqrMagnitude > 0.001f)
            {
                // The root turns toward the hover heading at 1 - exp(-4.2 dt) per frame.
                Quaternion wanted = Quaternion.LookRotation(desiredForward.normalized, Vector3.up);
                transform.rotation = Quaternion.Slerp(transform.rotation, wanted,
                    1f - Mathf.Exp(-4.2f * dt));
            }
        }

        // ---------- Dead ghost following (main cam only) ----------
        private void UpdateDeadGhostFollowing(Character local, Camera mainCam, float dt)
        {
            Vector3 wantPos;
            Vector3 wantFwd;
            PlayerGhost ghost = null;
            // Any exception while reading the ghost leaves it null, so the camera fallback is
            // used.
            try { ghost = local != null ? local.Ghost : null; } catch { }
            if (ghost != null && ghost.gameObject != null && ghost.gameObject.activeInHierarchy)
            {
                Transform gt = ghost.transform;
                Vector3 gr = gt.right;
                // Flattening the ghost's right keeps the offset horizontal. A vertical right
                // vector falls back to world right.
                gr.y = 0f;
                if (gr.sqrMagnitude < 0.001f) gr = Vector3.right;
                gr.Normalize();
                // A negative _preferredSide places the companion on the left; zero or positive
                // places it on the right.
                float sideSign = _preferredSide < 0 ? -1f : 1f;
                // Hovers 0.58 to the side of the ghost and 0.22 above it.
                wantPos = gt.position + gr * (0.58f * sideSign) + Vector3.up * 0.22f;
                Vector3 gf = gt.forward;
                gf.y = 0f;
                // A degenerate ghost forward tries the camera forward. If that also fails, world
                // forward is used.
                if (gf.sqrMagnitude < 0.001f && mainCam != null) gf = mainCam.transform.forward;
                wantFwd = gf.sqrMagnitude > 0.001f ? gf.normalized : Vector3.forward;
            }
            else if (mainCam != null)
            {
                // Ghost not spawned yet (just died) — trail the camera instead.
                Transform ct = mainCam.transform;
                float sideSign = _preferredSide < 0 ? -1f : 1f;
                // Sits 1.4 ahead of the camera, 0.56 to the side and 0.12 up, and faces back
                // toward the lens.
                wantPos = ct.position + ct.forward * 1.4f + ct.right * (0.56f * sideSign) + Vector3.up * 0.12f;
                wantFwd = ct.position - wantPos;
                wantFwd.y = 0f;
                if (wantFwd.sqrMagnitude < 0.001f) wantFwd = -ct.forward;
            }
            else
            {
                // With neither a ghost nor a camera, the companion holds its current pose.
                wantPos = transform.position;
                wantFwd = transform.forward;
            }

            // Gaps over 16 snap; otherwise the position closes about 9% per frame at 60 fps.
            if (Vector3.Distance(transform.position, wantPos) > 16f)
            {
                transform.position = wantPos;
            }
            else
            {
                transform.position = Vector3.Lerp(transform.position, wantPos, 1f - Mathf.Exp(-5.5f * dt));
            }
            if (wantFwd.sqrMagnitude > 0.001f)
            {
                Quaternion wanted = Quaternion.LookRotation(wantFwd.normalized, Vector3.up);
                transform.rotation = Quaternion.Slerp(transform.rotation, wanted, 1f - Mathf.Exp(-4.5f * dt));
            }

            // Soft ethereal bob while tailing the ghost / "looking around".
            float ghostY = Mathf.Sin(_bobTime * 1.45f) * 0.065f;
            // Vertical and sideways sines run at different rates, so the drift traces a wandering
            // loop rather than a line; the roll swings up to 4.5 degrees. No emote offset is
            // applied in this state.
            float ghostX = Mathf.Cos(_bobTime * 0.95f) * 0.035f;
            _visualAnchor.localPosition = new Vector3(ghostX, ghostY, 0f);
            _visualAnchor.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(_bobTime * 1.1f) * 4.5f);
        }

        // ---------- Cheek-rubbing state ----------
        private void UpdateAttachedState(Character local, Camera mainCam, float dt)
        {
            // Death ends the attachment immediately; nothing else runs this frame.
            if (local.data.dead)
            {
                DetachToFloating(local);
                return;
            }

            // Returns early when the collapse hug was released for an awake player.
            if (ReleaseCollapseHugIfPlayerAwake(local)) return;

            // A passed-out player drops the first-person corner pose. The companion hovers 0.34
            // beside the head and 0.16 above it, facing the head with pitch damped to 35%.
            if (local.data.passedOut || local.data.fullyPassedOut)
            {
                _isFirstPersonAttached = false;
                _attachedMainCam = null;
                Vector3 hp = local.Head;
                Vector3 pSide = mainCam != null ? Vector3.ProjectOnPlane(mainCam.transform.right, Vector3.up) : Vector3.right;
                if (pSide.sqrMagnitude < 0.001f) pSide = Vector3.right;
                pSide.Normalize();

                float sideSign = _preferredSide < 0 ? -1f : 1f;
                Vector3 besideHeadPos = hp + pSide * (sideSign * 0.34f) + Vector3.up * 0.16f;
                transform.position = Vector3.Lerp(transform.position, besideHeadPos, 1f - Mathf.Exp(-10f * dt));
                Vector3 toHead = hp - transform.position;
                toHead.y *= 0.35f;
                if (toHead.sqrMagnitude > 0.001f)
                {
                    transform.rotation = Quaternion.Slerp(transform.rotation,
                        Quaternion.LookRotation(toHead.normalized, Vector3.up), 1f - Mathf.Exp(-8f * dt));
                }
                // A tiny bob stands in for breath; emotes are not evaluated while the player is
                // collapsed.
                float collapseBob = Mathf.Sin(_bobTime * 2.1f) * 0.014f;
                _visualAnchor.localPosition = new Vector3(0f, collapseBob, 0f);
                _visualAnchor.localRotation = Quaternion.identity;
                return;
            }

            // Always keep a smooth cheek pose cached — this is what gets broadcast over the network.
            UpdateCheekSidePose(local, mainCam, dt);

            // A camera within 0.78 of the head is treated as first-person, which allows the corner
            // takeover.
            bool takeoverReady = mainCam != null && Vector3.Distance(mainCam.transform.position, local.Head) < 0.78f;

            // Screen-side compositions hold on beside the lens via the cached cheek pose,
            // never using the first-person corner takeover.
            if (_visualManager != null && _visualManager.UsesScreenSideAttach)
            {
                // Clearing these flags keeps SyncFirstPersonAttachmentAfterCamera from applying
                // the corner pose over the cheek pose.
                _isFirstPersonAttached = false;
                _attachedMainCam = null;
                transform.position = Vector3.Lerp(transform.position, _cachedCheekWorldPos, 1f - Mathf.Exp(-14f * dt));
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.Euler(0f, _cachedCheekYaw, 0f), 1f - Mathf.Exp(-12f * dt));
            }
            else if (takeoverReady)
            {
                // Glide into the first-person corner pose.
                _isFirstPersonAttached = true;
                // The camera is remembered so the static sync reapplies the corner pose against
                // the same camera.
                _attachedMainCam = mainCam;
                ApplyFirstPersonAttachTransform(mainCam);
            }
            else
            {
                // Third-person attach eases toward the cached cheek pose: about 21% of position
                // and 18% of rotation per frame at 60 fps.
                _isFirstPersonAttached = false;
                _attachedMainCam = null;
                transform.position = Vector3.Lerp(transform.position, _cachedCheekWorldPos, 1f - Mathf.Exp(-14f * dt));
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.Euler(0f, _cachedCheekYaw, 0f), 1f - Mathf.Exp(-12f * dt));
            }

            // Charging a throw adds a fast shake whose amplitude grows with charge; full charge
            // gives 0.018.
            Vector3 throwOffset = Vector3.zero;
            if (_isChargingThrow && _throwCharge > 0.02f)
            {
                float jitter = _throwCharge * 0.018f;
                throwOffset = new Vector3(Mathf.Sin(_bobTime * 46f) * jitter, Mathf.Cos(_bobTime * 52f) * jitter, 0f);
            }
            float breathY = Mathf.Sin(_bobTime * 1.85f) * 0.0055f;
            EvaluateEmote(out Vector3 emotePos, out Quaternion emoteRot);
            _visualAnchor.localPosition = new Vector3(0f, breathY, 0f) + throwOffset + emotePos;
            _visualAnchor.localRotation = emoteRot;

            // Anchor yaw follows the player with zero velocity, so hover yaw smoothing starts
            // aligned when the attachment ends.
            _anchorYaw = GetPlayerFlatYaw(local, mainCam);
            _anchorYawVel = 0f;
        }

        /// <summary>
        /// Run even when CompanionController.Update/LateUpdate are disabled (collapse visuals,
        /// remote dead ride) so first-person camera assist matches the attached body.
        /// </summary>
        internal static void SyncFirstPersonAttachmentAfterCamera()
        {
            // Works on the static active instance, not on any particular component.
            var inst = _activeInstance;
            if (inst == null || !inst.IsVisible) return;
            // Uses the camera remembered at takeover, or resolves the main camera when none is
            // remembered.
            Camera cam = inst._attachedMainCam != null ? inst._attachedMainCam : ScoutCamera.ResolveMainCamera();
            if (cam == null) return;
            bool attached = inst._interactionState == CompanionInteractionState.Attached;
            // The corner pose is reapplied only while the state is Attached and first-person
            // takeover is active.
            if (inst._isFirstPersonAttached && attached)
                inst.ApplyFirstPersonAttachTransform(cam);
            // The parasol pose syncs whenever gliding, with the first-person flag OR'd with the
            // attached state.
            if (inst._inventory != null && inst._inventory.IsParasolGliding)
            {
                Character local = StateSampler.TryGetLocalCharacter();
                inst._inventory.SyncLiveParasolPose(local, cam, inst._isFirstPersonAttached || attached, inst._preferredSide);
            }
        }

        /// <summary>Companion position relative to the main camera (screen-space corner anchor).</summary>
        private Vector3 GetFirstPersonCornerLocalPos()
        {
            float sideSign = _preferredSide < 0 ? -1f : 1f;
            // Scale defaults to 0.34 without config and is clamped to 0.2 to 0.9.
            float scale = _config != null
                ? Mathf.Clamp(_config.CompanionScale.Value, 0.2f, 0.9f)
                : 0.34f;
            // Closer/wider at larger scales.
            float sizeBoost = Mathf.Max(0f, (scale - 0.36f) * 0.52f);
            // Charging pulls the companion closer to the lens (smaller z) and raises it (smaller
            // downward offset).
            float charge = _isChargingThrow ? _throwCharge * 0.12f : 0f;
            float chargeSide = _isChargingThrow ? _throwCharge * 0.07f : 0f;
            // Below scale 0.36 sizeBoost is 0, giving (±0.31, -0.21, 0.58). At scale 0.9 sizeBoost
            // is 0.2808, giving about (±0.436, -0.280, 0.861).
            return new Vector3(
                sideSign * (0.31f + sizeBoost * 0.45f),
                -(0.21f + sizeBoost * 0.25f - chargeSide),
                0.58f + sizeBoost - charge);
        }

        private void ApplyFirstPersonAttachTransform(Camera cam)
        {
            // A null camera leaves the transform untouched.
            if (cam == null) return;
            var camT = cam.transform;
            float sideSign = _preferredSide < 0 ? -1f : 1f;
            Vector3 cornerLocal = GetFirstPersonCornerLocalPos();

            // Launch transition tween — companion glides outward to the corner pose
            // before holding steady.
            const float tweenDur = 0.15f;
            // Progress runs over 0.15 s from _attachStartTime and is eased by smoothstep 3r² -
            // 2r³. At 0.0375 s, raw 0.25 eases to about 0.156.
            float raw = Mathf.Clamp01((Time.unscaledTime - _attachStartTime) / tweenDur);
            float cubic = raw * raw * (3 - 2 * raw);
            // Interpolation happens in camera-local space from _attachStartLocalPos, so the glide
            // follows the camera as it turns.
            Vector3 cornerLocalNow = cubic >= 0.999f ? cornerLocal : Vector3.Lerp(_attachStartLocalPos, cornerLocal, cubic);

            // Companion faces back toward the camera, turned slightly inward
            // — they are "riding in the corner of your view."
            Vector3 faceDir = new Vector3(-sideSign * 0.34f, 0.05f, -0.94f).normalized;
            // The direction points mostly along -z, back at the lens, and slightly toward screen
            // centre.
            Quaternion faceLocal = Quaternion.LookRotation(faceDir, Vector3.up);

            // The camera-local corner is converted to world space, and the camera rotation is
            // composed with the local facing.
            transform.position = camT.TransformPoint(cornerLocalNow);
            transform.rotation = camT.rotation * faceLocal;
        }

        /// <summary>
        /// Normalized screen-space anchor for the speech bubble.
        /// Bubble sits just above the first-person corner pose, next to the lens.
        /// </summary>
        private Vector2 ComputeAttachedBubbleNormalizedPos(Camera cam)
        {
            float sideSign = _preferredSide < 0 ? -1f : 1f;
            // Without a camera, a fixed point is used: 24% or 76% across and 40% up.
            if (cam == null)
                return new Vector2(sideSign < 0 ? 0.24f : 0.76f, 0.4f);

            Vector3 cornerLocal = GetFirstPersonCornerLocalPos();
            float scale = _config != null
                ? Mathf.Clamp(_config.CompanionScale.Value, 0.2f, 0.9f)
                : 0.34f;
            // Project the companion's visual center above the pose pivot.
            float headRise = Mathf.Clamp(scale * 0.52f, 0.14f, 0.28f) + 0.03f;
            // With scale 0.34 the rise is 0.1768, inside 0.14 to 0.28, plus 0.03, so 0.2068 above
            // the pose pivot.
            Vector3 compVisual = cornerLocal + new Vector3(0f, headRise, 0f);

            // Camera space (Unity: +x right, +y up, +z forward).
            float localX = compVisual.x;
            float localY = compVisual.y;
            // Depth is floored at 0.32 so the division below cannot blow up near the lens.
            float localZ = Mathf.Max(0.32f, compVisual.z);

            // A manual perspective projection: normalized coordinate = local offset / (depth *
            // tan(half FOV)).
            float fovV = Mathf.Clamp(cam.fieldOfView, 35f, 120f);
            float tanHalfFovY = Mathf.Tan(fovV * 0.5f * Mathf.Deg2Rad);
            // Horizontal half-extent is the vertical one times the aspect, with the aspect floored
            // at 0.5.
            float tanHalfFovX = tanHalfFovY * Mathf.Max(0.5f, cam.aspect);

            float ndcX = localX / (localZ * tanHalfFovX);
            float ndcY = localY / (localZ * tanHalfFovY);

            // Maps -1..1 to 0..1. At 60 degree FOV, 16:9 and scale 0.34: ndcX = 0.31 / (0.58 *
            // 1.026) ≈ 0.521, so nx ≈ 0.76, and ny ≈ 0.495.
            float nx = 0.5f + ndcX * 0.5f;
            float ny = 0.5f + ndcY * 0.5f;
            // The clamps keep the bubble away from the screen edges.
            return new Vector2(Mathf.Clamp(nx, 0.14f, 0.86f), Mathf.Clamp(ny, 0.24f, 0.68f));
        }

        private void UpdateCheekSidePose(Character local, Camera mainCam, float dt)
        {
            Vector3 playerVelocity = local.data.avarageVelocity;
            playerVelocity.y = 0f;
            // Same moving test as the hover follow, so head filtering behaves the same while
            // attached.
            bool playerMoving = playerVelocity.magnitude > 0.45f || local.data.isClimbingAnything;
            Vector3 headPos = UpdateFilteredHeadPosition(local, playerMoving, dt);
            float yawTarget = GetPlayerFlatYaw(local, mainCam);
            // The first call seeds the smoothed yaw directly, avoiding a spin from zero.
            if (!_hasCheekYaw)
            {
                _cheekYawSmooth = yawTarget;
                _cheekYawVel = 0f;
                _hasCheekYaw = true;
            }
            else
            {
                // Tracks quickly: 0.14 s smoothing and up to 360 degrees per second.
                _cheekYawSmooth = Mathf.SmoothDampAngle(
                    _cheekYawSmooth, yawTarget, ref _cheekYawVel, 0.14f, 360f, dt);
            }
            Quaternion yawRot = Quaternion.Euler(0f, _cheekYawSmooth, 0f);
            Vector3 fwd = yawRot * Vector3.forward;
            Vector3 side = (yawRot * Vector3.right);
            float sideSign = _preferredSide < 0 ? -1f : 1f;
            // Larger companion scales sit further out from the cheek.
            float companionScale = _config != null ? Mathf.Clamp(_config.CompanionScale.Value, 0.2f, 0.9f) : 0.34f;
            // Growth starts above scale 0.34; scale 0.6 gives (0.26 * 0.55) = 0.143 extra.
            float sizeBoost = Mathf.Max(0f, (companionScale - 0.34f) * 0.55f);
            float charge = _isChargingThrow ? _throwCharge * 0.12f : 0f;
            float chargeSide = _isChargingThrow ? _throwCharge * 0.08f : 0f;
            // The pose sits 0.44 plus sizeBoost to the side and 0.24 forward. Full throw charge
            // shifts it 0.12 back and 0.08 up.
            _cachedCheekWorldPos = headPos + side * (sideSign * (0.44f + sizeBoost))
                                       + fwd * (0.24f + sizeBoost * 0.35f - charge) + Vector3.up * (0.02f + chargeSide);
            // Yaw turns 16 degrees inward, toward the player's centre line, from the side the
            // companion sits on.
            _cachedCheekYaw = _cheekYawSmooth - sideSign * 16f;
            _hasCachedCheekPose = true;
        }

        /// <summary>
        /// The companion's own pose for network broadcast. While attached, the cached cheek
        /// pose is reported instead of the current transform.
        /// </summary>
        public Vector3 GetNetworkBroadcastPose(out Quaternion worldRotation, out bool isStunnedPhysics)
        {
            // Reports whether the companion is currently in the stunned physics state.
            isStunnedPhysics = _interactionState == CompanionInteractionState.StunnedPhysics;
            // The cached cheek pose is reported only once one has been computed; otherwise the
            // live transform is sent.
            if (_interactionState == CompanionInteractionState.Attached && _hasCachedCheekPose)
            {
                worldRotation = Quaternion.Euler(0f, _cachedCheekYaw, 0f);
                return _cachedCheekWorldPos;
            }
            worldRotation = transform.rotation;
            return transform.position;
        }

        // Light state for the network sync: lightItemId != 0 only while the companion's
        // inventory reports a lit light.
        public void GetNetworkLightSyncState(out bool lightLit, out ushort lightItemId)
        {
            // Any of these conditions reports unlit with item id 0.
            if (_masterDisabled || MergedWithPlayer || !IsVisible || _inventory == null || !_inventory.IsLightCurrentlyLit)
            {
                lightLit = false;
                lightItemId = 0;
                return;
            }
            lightLit = true;
            lightItemId = _inventory.ActiveLightItemId;
        }
    }
}

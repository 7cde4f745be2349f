/*
 * Drives the companion's per-frame behaviour in several interaction states: flying to and
 * inspecting a pinged point, following a helping-hand body target, and leading the player through
 * a queue of waypoints. It also covers the support routines these states share. Every state
 * handler moves the transform through MoveDistanceProportional and slerps its rotation. It then
 * writes bob and emote offsets onto _visualAnchor, so decorative motion never feeds back into the
 * movement maths. Leaving a state means setting _interactionState to Returning and stamping
 * _returnStartTime, usually with a forced side update. Other routines handle gaze detection, a
 * smoothed head position, hover targets clamped against terrain, and driving the game's throw bar.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;
using PeakCompanion.Audio;
using PeakCompanion.Config;
using PeakCompanion.Visual;


namespace PeakCompanion.Core
{
    public sealed partial class CompanionController : MonoBehaviour
    {
        /// <summary>
        /// Runs in two phases keyed on _pingArrived: a fast flight toward the hover point, then a
        /// slow hold while facing the target. A brief spot visit uses its own hover point, look cue
        /// and hold time instead of the ping's.
        /// </summary>
        private void UpdatePingInspectingState(Character local, float dt)
        {
            bool briefSpot = _isBriefSpotVisit;
            Vector3 hoverTarget = briefSpot ? _briefSpotHoverPoint : _pingHoverPoint;
            float distToHover = Vector3.Distance(transform.position, hoverTarget);
            float distToPlayer = Vector3.Distance(transform.position, local.Head);

            if (!_pingArrived)
            {
                // Lifts the flight target above the hover point in proportion to distance, for no
                // lift within 2 m and a full 1.35 m beyond 12 m. For example, 7 m away gives
                // (7-2)/10 = 0.5, so the target is 0.675 m higher.
                float liftT = Mathf.Clamp01((distToHover - 2f) / 10f);
                Vector3 liftTarget = hoverTarget + Vector3.up * (liftT * 1.35f);
                Vector3 moveTarget = local != null
                    ? TerrainClearanceHelper.ComputeObstacleAvoidanceTarget(transform.position, liftTarget, local.Head, 0.24f)
                    : liftTarget;

                // Scales the configured return speeds up for this flight and clamps them. For
                // example, a base speed of 2 gives 2.3.
                MoveDistanceProportional(
                    moveTarget,
                    dt,
                    Mathf.Clamp(_config.ReturnBaseSpeed.Value * 1.15f, 0.4f, 3.0f),
                    Mathf.Clamp(_config.ReturnDistanceFactor.Value * 1.35f, 0.25f, 2.0f),
                    Mathf.Clamp(_config.ReturnMaxSpeed.Value * 1.25f, 5f, 28f));

                if (TryComputeClampedLookRotation(hoverTarget - transform.position, 24f, out Quaternion look))
                    transform.rotation = Quaternion.Slerp(transform.rotation, look, Mathf.Clamp01(dt * 5.5f));

                // Arrival is forced after 4.5 s (brief spot) or 12 s (ping) even if the point was
                // never reached, so a blocked path cannot stall the state.
                float flightCap = briefSpot ? 4.5f : 12f;
                if (distToHover < 0.45f || (Time.unscaledTime - _pingStartTime) > flightCap)
                {
                    _pingArrived = true;
                    _pingArrivedTime = Time.unscaledTime;
                    // A brief spot only nods when no other emote is playing, so it never cuts off
                    // an emote already in progress.
                    if (!briefSpot)
                        TriggerEmote("nod", 0.9f, 1.0f);
                    else if (string.IsNullOrEmpty(_activeEmote))
                        TriggerEmote("nod", 0.65f, 0.72f);
                }
            }
            else
            {
                // Low speed parameters keep the companion drifting gently onto the hover point
                // while it holds.
                MoveDistanceProportional(hoverTarget, dt, 0.35f, 0.5f, 4f);

                // Picks the look direction in priority order: the explicit cue or surface point
                // first, then the player's head. The identity assignments only satisfy definite
                // assignment; because aimed stays false, the head fallback runs.
                Quaternion look;
                bool aimed = false;
                if (briefSpot)
                {
                    if (_briefSpotHasExplicitLookTarget)
                    {
                        Vector3 toCue = _briefSpotLookTarget - transform.position;
                        // Skips cue directions shorter than about 0.35 m (0.12 squared), where the
                        // aim direction would swing wildly.
                        if (toCue.sqrMagnitude >= 0.12f)
                            aimed = TryComputeClampedLookRotation(toCue, 26f, out look);
                        else
                            look = Quaternion.identity;
                    }
                    else
                    {
                        look = Quaternion.identity;
                    }
                    if (!aimed)
                        aimed = TryComputeClampedLookRotation(local.Head - transform.position, 26f, out look);
                }
                else
                {
                    Vector3 toSurface = _pingSurfacePoint - transform.position;
                    if (toSurface.sqrMagnitude >= 0.09f)
                        aimed = TryComputeClampedLookRotation(toSurface, 32f, out look);
                    else
                        look = Quaternion.identity;
                    if (!aimed)
                        aimed = TryComputeClampedLookRotation(local.Head - transform.position, 26f, out look);
                }

                if (aimed)
                    transform.rotation = Quaternion.Slerp(transform.rotation, look, Mathf.Clamp01(dt * 4.5f));

                // Hold time is clamped to 0.45–3 s for a brief spot and 2–30 s for a ping.
                float hold = briefSpot
                    ? Mathf.Clamp(_briefSpotHoldSec, 0.45f, 3.0f)
                    : Mathf.Clamp(_config.PingHoldDurationSec.Value, 2f, 30f);
                // Leash distance from companion to player: the ping range clamped to 8–45 m plus 7
                // m. For example, 20 gives 27 m.
                float inspectMaxDist = Mathf.Clamp(_config.PingMaxDistance.Value, 8f, 45f) + 7f;

                bool holdDone = (Time.unscaledTime - _pingArrivedTime) >= hold;
                bool tooFar = distToPlayer > inspectMaxDist;
                if (holdDone || tooFar)
                {
                    // Clears the brief-spot flags so the next ping does not inherit them. The
                    // forced side update uses a tight 0.05 m band, so the follow side matches
                    // where the companion already is.
                    _isBriefSpotVisit = false;
                    _briefSpotHasExplicitLookTarget = false;
                    _interactionState = CompanionInteractionState.Returning;
                    _returnStartTime = Time.unscaledTime;
                    UpdatePreferredSideFromPosition(local, ScoutCamera.ResolveMainCamera(), force: true);
                    SetExpressionTimed("neutral", durationSec: 0f);
                }
            }

            // Bob and emote offsets go on the child anchor, not the transform, so distances
            // measured above are unaffected by them.
            float bobY = Mathf.Sin(_bobTime * _config.BobFrequency.Value) * _config.BobAmplitude.Value;
            EvaluateEmote(out Vector3 posOffset, out Quaternion rotOffset);
            _visualAnchor.localPosition = new Vector3(0f, bobY, 0f) + posOffset;
            _visualAnchor.localRotation = rotOffset;
        }

        /// <summary>
        /// Falls back to Hovering as soon as the helping hand is missing or no longer controls the
        /// body. Otherwise it chases BodyTargetPos, moving faster and more directly while actively
        /// pulling.
        /// </summary>
        private void UpdateHelpingHandState(Character local, float dt)
        {
            if (_helpingHand == null || !_helpingHand.IsControllingBody)
            {
                _interactionState = CompanionInteractionState.Hovering;
                return;
            }

            Vector3 targetPos = _helpingHand.BodyTargetPos;
            bool activelyPulling = _helpingHand.IsActivelyPulling;

            // Obstacle avoidance is skipped while pulling, so the companion tracks the pull target
            // directly.
            Vector3 moveTarget = !activelyPulling && local != null
                ? TerrainClearanceHelper.ComputeObstacleAvoidanceTarget(transform.position, targetPos, local.Head, 0.24f)
                : targetPos;

            MoveDistanceProportional(
                moveTarget,
                dt,
                activelyPulling ? 3.2f : 2.8f,
                activelyPulling ? 2.4f : 2.0f,
                15.0f);

            Vector3 toLook = _helpingHand.BodyLookTargetPos - transform.position;
            if (toLook.sqrMagnitude > 0.001f)
            {
                Vector3 lookDir = toLook.normalized;
                // Shrinks the vertical part of the unit direction before renormalizing, which
                // tilts steep aims toward level. For example, (0.6, -0.8, 0) becomes (0.6, -0.62,
                // 0), about 46° down instead of 53°.
                lookDir.y = Mathf.Clamp(lookDir.y, -0.62f, 0.35f);
                if (lookDir.sqrMagnitude > 0.001f)
                {
                    Quaternion rotation = Quaternion.LookRotation(lookDir.normalized, Vector3.up);
                    transform.rotation = Quaternion.Slerp(transform.rotation, rotation, Mathf.Clamp01(dt * 9.5f));
                }
            }

            EvaluateEmote(out Vector3 posOffset, out Quaternion rotOffset);

            // Leans forward while helping: 12° ± 4.5° at a fast rate when pulling, 8° ± 3° more
            // slowly otherwise. The +0.04 bob offset raises the companion while it pulls.
            float tiltX = activelyPulling
                ? 12f + Mathf.Sin(_bobTime * 16f) * 4.5f
                : 8f + Mathf.Sin(_bobTime * 4.5f) * 3f;

            float bobY = activelyPulling
                ? Mathf.Sin(_bobTime * 11f) * 0.045f + 0.04f
                : Mathf.Sin(_bobTime * 4.2f) * 0.035f;

            _visualAnchor.localPosition = new Vector3(0f, bobY, 0f) + posOffset;
            _visualAnchor.localRotation = Quaternion.Euler(tiltX, 0f, 0f) * rotOffset;
        }

        /// <summary>
        /// Walks _guideQueue from _guideIndex. Each step is a flight to the waypoint's hover point,
        /// then a hold facing the player. The step advances when the player reaches the waypoint or
        /// the companion, and guiding ends after the last step, on timeout, or when the player
        /// strays too far.
        /// </summary>
        private void UpdateGuidingState(Character local, float dt)
        {
            // An empty queue or out-of-range index ends guiding at once, stopping the beacon
            // before returning.
            if (_guideQueue.Count == 0 || _guideIndex < 0 || _guideIndex >= _guideQueue.Count)
            {
                StopGuidingBeacon();
                _interactionState = CompanionInteractionState.Returning;
                _returnStartTime = Time.unscaledTime;
                return;
            }

            var step = _guideQueue[_guideIndex];
            float now = Time.unscaledTime;
            float distToHover = Vector3.Distance(transform.position, step.HoverPos);
            float distPlayerToSurface = Vector3.Distance(local.Center, step.SurfacePos);
            float distToPlayer = Vector3.Distance(local.Head, transform.position);

            // The beacon is ticked every frame with the arrival flag, in both phases.
            _guideBeaconVfx?.Tick(dt, _guideArrived);

            if (!_guideArrived)
            {
                // Same lift scheme as the ping flight, with tighter numbers. For example, 5.5 m
                // away gives (5.5-1.5)/8 = 0.5, so the target is 0.575 m higher.
                float liftT = Mathf.Clamp01((distToHover - 1.5f) / 8f);
                Vector3 liftTarget = step.HoverPos + Vector3.up * (liftT * 1.15f);
                Vector3 moveTarget = local != null
                    ? TerrainClearanceHelper.ComputeObstacleAvoidanceTarget(transform.position, liftTarget, local.Head, 0.26f)
                    : liftTarget;

                MoveDistanceProportional(
                    moveTarget,
                    dt,
                    1.4f,
                    1.35f,
                    13.5f);

                Vector3 cueDir = step.HoverPos - transform.position;
                // Damping the vertical part keeps the companion mostly yawing toward the waypoint
                // rather than pitching.
                cueDir.y *= 0.35f;
                if (cueDir.sqrMagnitude > 0.001f)
                    transform.rotation = Quaternion.Slerp(
                        transform.rotation,
                        Quaternion.LookRotation(cueDir.normalized, Vector3.up),
                        Mathf.Clamp01(dt * 6.5f));

                // Emits a flight trail about every 0.048 s. _guideNextTrailAt is reset to now when
                // a step starts, so the first trail appears immediately.
                if (now >= _guideNextTrailAt)
                {
                    _guideNextTrailAt = now + 0.048f;
                    _guideBeaconVfx?.EmitFlightTrail(transform.position, 2);
                }

                // Arrival is forced after 7.5 s of flight even if the hover point was not reached.
                if (distToHover < 0.52f || (now - _guideStartTime) > 7.5f)
                {
                    _guideArrived = true;
                    _guideArrivedTime = now;
                    // The first reminder nod comes 3.2 s after arrival, then every 3.2 s.
                    _guideNextPulseAt = now + 3.2f;
                    _guideBeaconVfx?.EmitArrivalBurst(step.SurfacePos);
                    TriggerEmote("hop", 0.85f, 0.85f);
                    SetExpressionTimed("happy", durationSec: 6f);
                }
            }
            else
            {
                MoveDistanceProportional(step.HoverPos, dt, 0.4f, 0.6f, 4.5f);
                Vector3 face = local.Head - transform.position;
                face.y *= 0.45f;
                if (face.sqrMagnitude > 0.001f)
                    transform.rotation = Quaternion.Slerp(
                        transform.rotation,
                        Quaternion.LookRotation(face.normalized, Vector3.up),
                        Mathf.Clamp01(dt * 5f));

                if (now >= _guideNextPulseAt)
                {
                    _guideNextPulseAt = now + 3.2f;
                    TriggerEmote("nod", 0.72f, 0.75f);
                }

                // While the player is within 6.5 m of the waypoint, the hold clock is pinned at
                // hold minus 4.5 s. For example, with a 10 s hold, elapsed time stops at 5.5 s
                // until the player moves away, and the last 4.5 s only run after that.
                if (distPlayerToSurface <= 6.5f && (now - _guideArrivedTime) > (_guideHoldSec - 4.5f))
                    _guideArrivedTime = Mathf.Max(_guideArrivedTime, now - (_guideHoldSec - 4.5f));

                // Leash measured from player to waypoint: PingMaxDistance + 4 clamped to 16–42,
                // plus 12. Without config, this is 26 + 12 = 38 m.
                float guideCap = Mathf.Clamp(_config != null ? _config.PingMaxDistance.Value + 4f : 26f, 16f, 42f) + 12f;
                bool holdDone = (now - _guideArrivedTime) >= _guideHoldSec;
                bool tooFar = Vector3.Distance(local.Head, step.HoverPos) > guideCap;
                if (holdDone || tooFar)
                {
                    StopGuidingBeacon();
                    _interactionState = CompanionInteractionState.Returning;
                    _returnStartTime = now;
                    UpdatePreferredSideFromPosition(local, ScoutCamera.ResolveMainCamera(), force: true);
                    SetExpressionTimed("neutral", durationSec: 0f);
                    return;
                }
            }

            // The player counts as having reached the waypoint within 2.65 m of its surface, or
            // within 2.15 m of the companion. Before arrival this only applies 0.9 s after the
            // step started.
            bool leftWaypoint = distPlayerToSurface <= 2.65f || (distToPlayer <= 2.15f);
            if (leftWaypoint && (_guideArrived || (now - _guideStartTime) >= 0.9f))
            {
                // Advancing resets the per-step flags and moves the beacon. The early return skips
                // this frame's bob/emote write, so the anchor keeps last frame's offsets.
                if (_guideIndex + 1 < _guideQueue.Count)
                {
                    _guideIndex++;
                    var next = _guideQueue[_guideIndex];
                    _guideArrived = false;
                    _guideStartTime = now;
                    _guideNextTrailAt = now;
                    _guideBeaconVfx?.ShowAt(next.SurfacePos, next.SurfaceNormal);
                    _sfxSynth?.PlayBubblePop();
                    SetExpressionTimed("excited", durationSec: 5.5f);
                    TriggerEmote("hop", 0.75f, 0.65f);
                    _log?.LogInfo($"[Guide] 玩家已抵达上一站，接力领往下一路点 {next.Id}({next.Label}·{next.Direction})。");
                    return;
                }

                // The last waypoint has been reached: stop the beacon and go back to following
                // with a celebratory expression and emote.
                StopGuidingBeacon();
                _interactionState = CompanionInteractionState.Returning;
                _returnStartTime = now;
                UpdatePreferredSideFromPosition(local, ScoutCamera.ResolveMainCamera(), force: true);
                SetExpressionTimed("happy", durationSec: 4f);
                TriggerEmote("cheer", 0.75f, 0.9f);
                _log?.LogInfo($"[Guide] 玩家已抵达终点路点 {step.Id}，带路完成并回归跟随。");
                return;
            }

            // After arrival the bob runs at 1.25× frequency; amplitude is 1.15× in both phases.
            float bobY = Mathf.Sin(_bobTime * (_guideArrived ? _config.BobFrequency.Value * 1.25f : _config.BobFrequency.Value)) * (_config.BobAmplitude.Value * 1.15f);
            EvaluateEmote(out Vector3 posOffset, out Quaternion rotOffset);
            _visualAnchor.localPosition = new Vector3(0f, bobY, 0f) + posOffset;
            _visualAnchor.localRotation = rotOffset;
        }

        /// <summary>
        /// Sets _preferredSide to +1 or -1 according to which side of the player's view-right axis
        /// the companion sits on. A dead band stops it flipping near the middle. It does nothing
        /// until the companion has snapped to the player, and it forces +1 when dynamic sides are
        /// off.
        /// </summary>
        private void UpdatePreferredSideFromPosition(Character local, Camera mainCam, bool force)
        {
            if (!_config.DynamicSide.Value)
            {
                _preferredSide = 1;
                return;
            }

            if (local == null)
                return;

            if (!_hasSnappedToPlayer)
                return;

            float yaw = GetPlayerFlatYaw(local, mainCam);
            // Right axis from the player's flat yaw only, so camera pitch does not affect the side
            // test.
            Vector3 right = Quaternion.Euler(0f, yaw, 0f) * Vector3.right;

            Vector3 toCompanion = transform.position - local.Head;
            toCompanion.y = 0f;
            float rightProj = Vector3.Dot(toCompanion, right);

            // With a band of 0.5 m, a companion 0.3 m left of centre keeps the right side, but one
            // at 0.6 m left flips to -1.
            float hysteresis = force ? 0.05f : Mathf.Clamp(_config.SideSwitchHysteresis.Value, 0.1f, 2f);

            if (_preferredSide >= 0 && rightProj < -hysteresis)
            {
                _preferredSide = -1;
            }
            else if (_preferredSide < 0 && rightProj > hysteresis)
            {
                _preferredSide = 1;
            }
        }

        /// <summary>
        /// Returns whether the companion counts as looked at, with separate enter and exit
        /// thresholds plus timers. Push-to-talk listening forces the lock on and clears both
        /// timers.
        /// </summary>
        private bool UpdateGazeLockState(Camera mainCam, float dt)
        {
            if (_isPttListening)
            {
                if (!_isGazeLocked) { _isGazeLocked = true; _gazeStateChangedAt = Time.unscaledTime; }
                _gazeInDuration = 0f;
                _gazeOutDuration = 0f;
                return true;
            }

            if (!_hasSnappedToPlayer || mainCam == null)
            {
                _isGazeLocked = false;
                _gazeInDuration = 0f;
                _gazeOutDuration = 0f;
                return false;
            }

            // The exit angle is 9° wider than the enter angle. For example, a 15° enter angle
            // gives 24° to leave, so small aim jitter does not toggle the lock.
            float enterAngle = Mathf.Clamp(_config.GazePauseAngleDeg.Value, 10f, 30f);
            float exitAngle = Mathf.Clamp(enterAngle + 9f, 19f, 40f);
            float now = Time.unscaledTime;
            float stateAge = now - _gazeStateChangedAt;

            Vector3 toTarget = transform.position - mainCam.transform.position;
            float distToTarget = toTarget.magnitude;
            // Closer than 0.15 m the angle is treated as 180°, so a camera inside the companion
            // counts as not looking.
            float angle = distToTarget >= 0.15f
                ? Vector3.Angle(mainCam.transform.forward, toTarget)
                : 180f;

            if (!_isGazeLocked)
            {
                if (distToTarget >= 0.15f && distToTarget <= 5.5f && angle <= enterAngle)
                {
                    _gazeInDuration += dt;
                    // Locking needs 0.1 s of accumulated looking and at least 0.35 s since the
                    // last state change.
                    if (_gazeInDuration >= 0.1f && stateAge >= 0.35f)
                    {
                        _isGazeLocked = true;
                        _gazeStateChangedAt = now;
                        _gazeInDuration = 0f;
                        _gazeOutDuration = 0f;
                    }
                }
                else
                {
                    _gazeInDuration = 0f;
                }
            }
            else
            {
                if (distToTarget < 0.15f || distToTarget > 6.2f || angle > exitAngle)
                {
                    _gazeOutDuration += dt;
                    // Unlocking needs 0.22 s out of the wider cone or 0.4–6.2 m range, and 0.45 s
                    // since the last change. It then sets a 0.65 s anchor-freeze deadline.
                    if (_gazeOutDuration >= 0.22f && stateAge >= 0.45f)
                    {
                        _isGazeLocked = false;
                        _gazeStateChangedAt = now;
                        _gazeAnchorFreezeUntil = now + 0.65f;
                        _gazeInDuration = 0f;
                        _gazeOutDuration = 0f;
                    }
                }
                else
                {
                    _gazeOutDuration = 0f;
                }
            }

            return _isGazeLocked;
        }

        /// <summary>
        /// Aim assist for a bag interaction: the cone half-angle is the angle the companion's
        /// visual radius subtends, clamped to 11.5–22.5°. At scale 0.34 without side attach, the
        /// radius is 0.393; at 2 m this gives 11.3°, raised to 11.5°, and at 1 m it gives 23.1°,
        /// capped to 22.5°.
        /// </summary>
        private bool IsPlayerAimingCompanionForBag(Camera mainCam, float maxDist)
        {
            if (mainCam == null)
                return false;

            Vector3 toTarget = transform.position - mainCam.transform.position;
            float dist = toTarget.magnitude;
            if (dist < 0.18f || dist > maxDist)
                return false;

            float companionScale = _config != null
                ? Mathf.Clamp(_config.CompanionScale.Value, 0.2f, 0.9f)
                : 0.34f;
            float visualRadius = _visualManager != null && _visualManager.UsesScreenSideAttach
                ? Mathf.Clamp(companionScale * 1.15f + 0.10f, 0.36f, 0.72f)
                : Mathf.Clamp(companionScale * 0.92f + 0.08f, 0.28f, 0.62f);
            // Clamp01 keeps Asin defined when the radius exceeds the distance.
            float assistRad = Mathf.Asin(Mathf.Clamp01(visualRadius / dist));
            float assistDeg = Mathf.Clamp(assistRad * Mathf.Rad2Deg, 11.5f, 22.5f);

            return Vector3.Angle(mainCam.transform.forward, toTarget) <= assistDeg;
        }

        private void HandleInventoryFeedback(string text, string expression)
        {
            ShowLocalFeedbackBubble(text, expression);
        }

        private void HandleInventoryNarrativeEvent(string edgeType, string severity, string summary)
        {
            // Blank summaries are dropped before the proactive event is raised.
            if (string.IsNullOrWhiteSpace(summary)) return;
            OnProactiveEvent?.Invoke(edgeType, severity, summary);
        }

        /// <summary>
        /// Shows a local speech bubble only when there is text, the bridge is not connected, and
        /// offline bubbles are enabled (or there is no config).
        /// </summary>
        private void ShowLocalFeedbackBubble(string text, string expression)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;

            if (_isBridgeConnectedFn != null && _isBridgeConnectedFn())
                return;

            if (_config != null && !_config.EnableOfflineBubbles.Value)
                return;

            Say(text, expression, null, null, null, out _, false);
        }

        /// <summary>
        /// Smooths the head position used for following. It snaps on first use or after a jump of
        /// more than 6 m. While the player moves, falls or climbs, it tracks at rate 14, a lerp
        /// factor of about 0.21 at 60 fps. At rest it uses rate 6 (about 0.095) with dead zones of
        /// 0.08 m horizontally and 0.09 m vertically, so small idle sway does not move the
        /// companion.
        /// </summary>
        private Vector3 UpdateFilteredHeadPosition(Character local, bool isPlayerMoving, float dt)
        {
            Vector3 rawHead = local.Head;

            if (!_hasFilteredHead || Vector3.Distance(_filteredHeadPos, rawHead) > 6f)
            {
                _filteredHeadPos = rawHead;
                _hasFilteredHead = true;
                return _filteredHeadPos;
            }

            bool isClimbingOrMovingFast = isPlayerMoving || !local.data.isGrounded || local.data.isClimbingAnything;

            if (isClimbingOrMovingFast)
            {
                // The 1 - exp(-k·dt) form keeps the smoothing speed the same at any frame rate.
                float snapLerpFactor = 1f - Mathf.Exp(-14f * dt);
                _filteredHeadPos = Vector3.Lerp(_filteredHeadPos, rawHead, snapLerpFactor);
            }
            else
            {
                Vector2 horizTarget = new Vector2(rawHead.x, rawHead.z);
                Vector2 horizFilt = new Vector2(_filteredHeadPos.x, _filteredHeadPos.z);

                if (Vector2.Distance(horizFilt, horizTarget) > 0.08f)
                {
                    float horizLerpFactor = 1f - Mathf.Exp(-6f * dt);
                    Vector2 newHoriz = Vector2.Lerp(horizFilt, horizTarget, horizLerpFactor);
                    _filteredHeadPos.x = newHoriz.x;
                    _filteredHeadPos.z = newHoriz.y;
                }

                if (Mathf.Abs(rawHead.y - _filteredHeadPos.y) > 0.09f)
                {
                    float vertLerpFactor = 1f - Mathf.Exp(-6f * dt);
                    _filteredHeadPos.y = Mathf.Lerp(_filteredHeadPos.y, rawHead.y, vertLerpFactor);
                }
            }

            return _filteredHeadPos;
        }

        /// <summary>
        /// Desired speed is base + distance·factor, clamped to 0.05–maxSpeed, then scaled from 0.16
        /// to 1 by a smoothstep over the last 0.55 m. The current speed eases toward it, and the
        /// step is capped at the remaining distance, so it never overshoots. For example, with base
        /// 1.4, factor 1.35 and 4 m left, the speed is 6.8; at 0.275 m left it is 1.77 × 0.58 ≈
        /// 1.03.
        /// </summary>
        private void MoveDistanceProportional(Vector3 targetPos, float dt, float baseSpeed, float distanceFactor, float maxSpeed)
        {
            Vector3 diff = targetPos - transform.position;
            float dist = diff.magnitude;

            if (dist < 0.0005f)
            {
                // At the target, the stored speed decays toward zero, so the next move starts
                // slowly instead of jumping.
                _currentMoveSpeed = Mathf.Lerp(_currentMoveSpeed, 0f, 1f - Mathf.Exp(-8f * dt));
                return;
            }

            float baselineDesiredSpeed = Mathf.Clamp(baseSpeed + (dist * distanceFactor), 0.05f, maxSpeed);
            float distRatio = Mathf.Clamp01(dist / 0.55f);
            float easeInFactor = distRatio * distRatio * (3f - 2f * distRatio);
            float finalDesiredSpeed = baselineDesiredSpeed * Mathf.Lerp(0.16f, 1.0f, easeInFactor);

            _currentMoveSpeed = Mathf.Lerp(_currentMoveSpeed, finalDesiredSpeed, 1f - Mathf.Exp(-6f * dt));

            float moveStep = Mathf.Min(dist, _currentMoveSpeed * dt);
            transform.position += (diff / dist) * moveStep;
        }

        /// <summary>
        /// Builds a yaw frame from _anchorYaw and places the target by _moveMode: offset follow by
        /// default, "ahead" along the player's flat look, "high" overhead, or "orbit" circling.
        /// Every branch passes through ClampAgainstTerrain, measured from the head.
        /// </summary>
        private Vector3 ComputeHoverTargetPosition(Character local, Vector3 headPos, float dt, out Vector3 lookDir, bool facePlayer)
        {
            Quaternion yawRot = Quaternion.Euler(0f, _anchorYaw, 0f);
            Vector3 forward = yawRot * Vector3.forward;
            Vector3 right = yawRot * Vector3.right;
            float sideSign = (_preferredSide < 0) ? -1f : 1f;
            Vector3 ofs = _config.FollowOffset;

            // The absolute x offset means the follow side comes only from _preferredSide.
            Vector3 defaultTarget = headPos + (right * (Mathf.Abs(ofs.x) * sideSign)) + (Vector3.up * ofs.y) + (forward * ofs.z);

            if (facePlayer)
            {
                lookDir = headPos - transform.position;
                lookDir.y *= 0.35f;
                lookDir = lookDir.sqrMagnitude > 0.001f ? lookDir.normalized : forward;
            }
            else
            {
                lookDir = forward;
            }

            bool isFlatVisual = _visualManager != null && _visualManager.UsesScreenSideAttach;

            switch (_moveMode)
            {
                case "ahead":
                    Vector3 flatLookDir = local.data.lookDirection_Flat.sqrMagnitude > 0.001f ? local.data.lookDirection_Flat.normalized : forward;
                    // Placed _moveModeOffset ahead along the player's flat look direction, 0.35 m
                    // above the follow height, and nudged 0.25 m to the preferred side, looking
                    // back at the player.
                    Vector3 aheadTarget = headPos + (flatLookDir * _moveModeOffset) + (Vector3.up * (ofs.y + 0.35f)) + (right * (0.25f * sideSign));
                    lookDir = headPos - aheadTarget;
                    lookDir.y *= 0.30f;
                    return ClampAgainstTerrain(headPos, aheadTarget, isFlatVisual);

                case "high":
                    Vector3 highTarget = headPos + (Vector3.up * (ofs.y + _moveModeOffset)) + (forward * 0.65f) + (right * (0.35f * sideSign));
                    return ClampAgainstTerrain(headPos, highTarget, isFlatVisual);

                case "orbit":
                    // The orbit angle advances 1.7 rad/s, about 3.7 s per lap. The radius is 0.65
                    // × offset, clamped to 1–3 m.
                    _orbitAngle += dt * 1.7f;
                    float orbitRadiusMul = Mathf.Clamp(_moveModeOffset * 0.65f, 1f, 3f);
                    Vector3 orbitOfs = (right * Mathf.Cos(_orbitAngle) + forward * Mathf.Sin(_orbitAngle)) * orbitRadiusMul;
                    Vector3 orbitTarget = headPos + orbitOfs + (Vector3.up * (ofs.y + 0.35f));
                    lookDir = headPos - orbitTarget;
                    lookDir.y = 0f;
                    return ClampAgainstTerrain(headPos, orbitTarget, isFlatVisual);

                default:
                    return ClampAgainstTerrain(headPos, defaultTarget, isFlatVisual);
            }
        }

        /// <summary>
        /// Pulls a desired point back toward origin in three passes. A sphere cast stops it short
        /// of geometry, a push-out escapes any overlap, and a downward probe lifts it to a minimum
        /// height above the ground. Any exception is swallowed, and the point as adjusted so far is
        /// returned.
        /// </summary>
        private static Vector3 ClampAgainstTerrain(Vector3 origin, Vector3 desired, bool isFlatVisual = false)
        {
            Vector3 clamped = desired;
            Vector3 diff = desired - origin;
            float dist = diff.magnitude;

            int mask = GetTerrainMask();
            try
            {
                float radius = isFlatVisual ? 0.30f : 0.22f;

                if (dist >= 0.25f)
                {
                    Vector3 dir = diff / dist;
                    if (Physics.SphereCast(origin, radius, dir, out RaycastHit hit, dist, mask, QueryTriggerInteraction.Ignore))
                    {
                        // Stops 0.08 m before the hit but never closer than 0.32 m to origin, then
                        // steps 0.06 m off the surface.
                        float safeDist = Mathf.Max(0.32f, hit.distance - 0.08f);
                        clamped = origin + dir * safeDist;
                        if (hit.normal.sqrMagnitude > 0.01f)
                            clamped += hit.normal.normalized * 0.06f;
                    }
                }

                // The escape direction points back toward origin, or up when the point has not
                // moved.
                Vector3 escapeNormal = (origin - clamped).sqrMagnitude > 0.001f
                    ? (origin - clamped).normalized
                    : Vector3.up;
                clamped = TerrainClearanceHelper.PushOutOfTerrain(clamped, origin, escapeNormal, radius, mask);

                // 地面吸附只沿世界竖直向下取地面点，避免斜向探针在坡上会把位置拉向原位。
                float groundNudge = isFlatVisual ? 0.34f : 0.22f;
                // Probes from 0.24 m above down to groundNudge below. With the non-flat 0.22 m,
                // ground 0.1 m below gives floorY 0.12 m above, so the point lifts 0.12 m. Lift is
                // capped at 0.45 m and skipped if a ceiling is within lift + 0.15 m.
                if (Physics.Raycast(clamped + Vector3.up * 0.24f, Vector3.down, out RaycastHit groundHit,
                    groundNudge + 0.24f, mask, QueryTriggerInteraction.Ignore))
                {
                    float floorY = groundHit.point.y + groundNudge;
                    if (floorY > clamped.y)
                    {
                        float lift = Mathf.Min(floorY - clamped.y, 0.45f);
                        if (!Physics.Raycast(clamped, Vector3.up, lift + 0.15f, mask, QueryTriggerInteraction.Ignore))
                            clamped.y += lift;
                    }
                }
            }
            catch { }

            return clamped;
        }

        /// <summary>
        /// Exposes the same terrain mask to other classes.
        /// </summary>
        internal static int ResolveTerrainMask()
        {
            return GetTerrainMask();
        }

        private static int GetTerrainMask()
        {
            // If the game helper throws, a fixed mask value is used instead.
            try { return (int)HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap); }
            catch { return -5; }
        }

        /// <summary>优先使用屏幕视线方向 yaw。</summary>
        private static float GetPlayerFlatYaw(Character local, Camera mainCam)
        {
            // The camera is tried first; this falls back to the character's flat look when the
            // camera is missing or points straight up or down. The result is in degrees from +Z
            // toward +X, and 0 when neither source has a horizontal part.
            Vector3 flat = Vector3.zero;

            if (mainCam != null)
            {
                flat = mainCam.transform.forward;
                flat.y = 0f;
            }

            if (flat.sqrMagnitude < 0.001f && local != null && local.data != null)
            {
                flat = local.data.lookDirection_Flat;
                flat.y = 0f;
            }

            if (flat.sqrMagnitude < 0.001f)
                return 0f;

            return Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Maps charge 0–1 onto the native bar's fill range 0.692–0.808 (charge 0.5 gives 0.75) and
        /// colours it from the game's gradient. The flag records that this code drove the bar, so
        /// HideNativeThrowBar hides only what it showed.
        /// </summary>
        private void ShowNativeThrowBar(float charge)
        {
            try
            {
                if (GUIManager.instance == null)
                    return;
                float t = Mathf.Clamp01(charge);
                if (GUIManager.instance.throwGO != null)
                    GUIManager.instance.throwGO.SetActive(true);
                if (GUIManager.instance.throwBar != null)
                {
                    GUIManager.instance.throwBar.fillAmount = Mathf.Lerp(0.692f, 0.808f, t);
                    if (GUIManager.instance.throwGradient != null)
                        GUIManager.instance.throwBar.color = GUIManager.instance.throwGradient.Evaluate(t);
                }
                _droveNativeThrowBar = true;
            }
            catch { }
        }

        /// <summary>
        /// Hides the throw bar only when the local character is not charging a throw itself, so the
        /// player's own bar is not cut off.
        /// </summary>
        private void HideNativeThrowBar()
        {
            if (!_droveNativeThrowBar)
                return;
            _droveNativeThrowBar = false;
            try
            {
                if (GUIManager.instance != null && GUIManager.instance.throwGO != null)
                {
                    var local = StateSampler.TryGetLocalCharacter();
                    if (local == null || local.refs == null || local.refs.items == null || local.refs.items.throwChargeLevel <= 0f)
                        GUIManager.instance.throwGO.SetActive(false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Produces position and rotation offsets for the active emote from normalized time t.
        /// sinMask rises and falls over the emote, so most motions start and end at rest. The emote
        /// is cleared once its duration has passed.
        /// </summary>
        private void EvaluateEmote(out Vector3 posOffset, out Quaternion rotOffset)
        {
            posOffset = Vector3.zero;
            rotOffset = Quaternion.identity;

            if (string.IsNullOrEmpty(_activeEmote))
                return;

            float elapsed = Time.unscaledTime - _emoteStartTime;
            if (elapsed >= _emoteDuration)
            {
                _activeEmote = null;
                return;
            }

            // The 0.05 s floor avoids dividing by a zero or tiny duration.
            float t = Mathf.Clamp01(elapsed / Mathf.Max(0.05f, _emoteDuration));
            float sinMask = Mathf.Sin(t * Mathf.PI);

            switch (_activeEmote)
            {
                case "spin":
                    // Spin count is the intensity rounded, with at least one full turn.
                    float spins = Mathf.Round(Mathf.Max(1f, _emoteIntensity));
                    rotOffset = Quaternion.Euler(0f, t * 360f * spins, 0f);
                    posOffset = new Vector3(0f, sinMask * 0.14f, 0f);
                    break;
                case "hop":
                    // Three bounces over the emote; the height scales with intensity.
                    float hopPhase = Mathf.Abs(Mathf.Sin(t * Mathf.PI * 3));
                    posOffset = new Vector3(0f, hopPhase * 0.24f * _emoteIntensity, 0f);
                    break;
                case "wiggle":
                    float wiggleAngle = Mathf.Sin(t * Mathf.PI * 6) * 22.0f * sinMask * _emoteIntensity;
                    rotOffset = Quaternion.Euler(0f, 0f, wiggleAngle);
                    break;
                case "nod":
                    // Two pitch cycles of up to 24° × intensity, faded in and out by sinMask.
                    float nodPitch = Mathf.Sin(t * Mathf.PI * 4) * 24.0f * sinMask * _emoteIntensity;
                    rotOffset = Quaternion.Euler(nodPitch, 0f, 0f);
                    break;
                case "cheer":
                    // Four hops, one full yaw turn and a quick roll wobble together.
                    float cheerHop = Mathf.Abs(Mathf.Sin(t * Mathf.PI * 4)) * 0.26f * _emoteIntensity;
                    posOffset = new Vector3(0f, cheerHop, 0f);
                    rotOffset = Quaternion.Euler(0f, t * 360f, Mathf.Sin(t * Mathf.PI * 8) * 14f * sinMask);
                    break;
            }
        }

    }
}

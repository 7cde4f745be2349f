/*
 * Each frame, decides how the companion is drawn and where its speech bubble is anchored.
 * TickFlatOverlayAndBubble checks for an active flat feed. If there is none, it hides the overlays
 * and ticks the bubble directly. If there is one, the feed is drawn one of three ways: docked to
 * the screen side when attached, as a world quad through the depth pass, or as a screen-projected
 * overlay when the depth pass asks for fallback. Roll comes from stun, throw spin, pranks or
 * ComputeFlatEmoteRollDeg. SetVisible and OnDestroy clear pending depth-pass work, and OnDestroy
 * also unsubscribes events and releases owned objects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using BepInEx.Logging;
using PeakCompanion.Config;
using PeakCompanion.Patches;
using PeakCompanion.UI;
using PeakCompanion.Visual;

namespace PeakCompanion.Core
{
    public sealed partial class CompanionController : MonoBehaviour
    {
        /// <summary>
        /// Side value handed to RenderSideDocked while attached; it starts at 1.
        /// </summary>
        private int _preferredSide = 1;

        private float _stunRollSign = 1f;
        /// <summary>
        /// While stunned or thrown, these rotations replace the standee orientation in
        /// PrepareWorldQuad; the rest normal, with _stunRestGroundPoint, defines the plane a lying
        /// standee is lifted off.
        /// </summary>
        private Quaternion _stunStandeeRot = Quaternion.identity;
        private Vector3 _stunRestGroundNormal = Vector3.up;
        private Quaternion _thrownStandeeRot = Quaternion.identity;
        private Vector3 _thrownTumbleAxis = Vector3.right;

        private Vector3 _pingNormal = Vector3.up;
        /// <summary>
        /// The -999 start values put these timestamps far in the past compared with Unity time
        /// values.
        /// </summary>
        private float _pingConfirmTapAt = -999f;
        private float _briefSpotHoldSec = 1.25f;
        private string _moveMode = "follow";
        private float _moveModeOffset = 2.6f;
        /// <summary>
        /// Readonly list; entries are GuideWaypointEntry values holding surface and hover points
        /// per waypoint.
        /// </summary>
        private readonly List<GuideWaypointEntry> _guideQueue = new List<GuideWaypointEntry>();
        private float _guideHoldSec = 20f;
        private float _emoteIntensity = 1f;
        private string _thermalComfortMode = "none";
        private float _lastCollapseHugReleasedAt = -999f;
        /// <summary>
        /// Built eagerly rather than lazily, so OnDestroy can dispose it without a null check.
        /// </summary>
        private readonly CompanionHugScreenVfx _hugScreenVfx = new CompanionHugScreenVfx();
        private float _gazeStateChangedAt = -999f;
        private float _gazeAnchorFreezeUntil = -999f;
        private float _cutsceneSideSign = 1f;

        /// <summary>
        /// skipFallbackOcclusion is only forwarded to the screen-projected fallback; velocity goes
        /// to whichever renderer draws the standee.
        /// </summary>
        private void TickFlatOverlayAndBubble(
            Camera activeCam,
            Vector3 velocity,
            bool ghostMode,
            bool isAttachedMode,
            bool isCutscene,
            bool skipFallbackOcclusion,
            float dt)
        {
            // These defaults are needed because the && chain can skip TryGetActiveFlatFeed,
            // leaving the out arguments unassigned.
            Texture feedTexture = null;
            float feedAspect = 1.0f;
            float feedQuadHeight = 0.5f;
            bool wantsFlatFeed = IsVisible && _visualManager != null
                && _visualManager.TryGetActiveFlatFeed(out feedTexture, out feedAspect, out feedQuadHeight);

            Vector3 anchorPos = _visualAnchor != null ? _visualAnchor.position : transform.position;
            int terrainMask = GetTerrainMask();
            // With no config, the bubble defaults to world-depth mode.
            bool worldDepthBubble = _config == null || _config.BubbleWorldDepthMode.Value;
            // The lighting tint falls back to white with no depth pass, so multiplying by it
            // changes nothing.
            Color occlusionMul = _flatDepthPass != null
                ? _flatDepthPass.LightingSampler.SampleLightingTint(anchorPos, terrainMask, isCutscene, dt)
                : Color.white;

            // No flat feed: the suppressed world quad is restored, pending quads and the overlay
            // are cleared, and the bubble is ticked on its own.
            if (!wantsFlatFeed)
            {
                _visualManager?.SetFlatWorldQuadSuppressed(false, false);
                _flatDepthPass?.ClearCompanionPending();
                _screenOverlay?.Hide();
                _inventory?.TickVisuals(activeCam, isAttachedMode || isCutscene);
                Vector2? bubbleNorm = _isFirstPersonAttached ? (Vector2?)ComputeAttachedBubbleNormalizedPos(activeCam) : null;
                // World depth is forced only when there is no screen anchor from the first-person
                // attach and the companion is visible.
                bool forceWorldDepth = worldDepthBubble && !bubbleNorm.HasValue && IsVisible;
                Vector3 fallbackWorld = anchorPos + Vector3.up * ComputeBubbleHeightOffset();
                _bubbleUI?.Tick(
                    activeCam,
                    bubbleNorm,
                    _flatDepthPass,
                    forceWorldDepth,
                    fallbackWorld,
                    occlusionMul,
                    isCutscene,
                    terrainMask,
                    dt);
                return;
            }

            // The manager's own world quad is hidden while the feed is drawn here; the no-feed
            // branch above lifts that suppression again.
            _visualManager.SetFlatWorldQuadSuppressed(true, true);
            Vector2? overlayBubbleNorm = null;
            bool useWorldDepthBubble = false;
            // Bubble fallback sits at 0.54 of the quad height, e.g. a 0.5 quad puts it 0.27 above
            // the anchor.
            Vector3 bubbleFallbackWorld = anchorPos + Vector3.up * (feedQuadHeight * 0.54f);

            if (isAttachedMode)
            {
                _flatDepthPass?.ClearCompanionPending();
                // Full-size head mount needs a live portrait texture and the "hud_corner"
                // placement, matched ignoring case.
                bool fullSizeHeadMount = _visualManager.LivePortraitTexture != null
                    && _config != null
                    && string.Equals(_config.Live2DBubblePlacement.Value, "hud_corner", StringComparison.OrdinalIgnoreCase);
                // Scale defaults to 0.34 without config; the time argument is unscaled seconds
                // since attaching.
                _screenOverlay?.RenderSideDocked(
                    feedTexture,
                    feedAspect,
                    _preferredSide,
                    _config != null ? _config.CompanionScale.Value : 0.34f,
                    Time.unscaledTime - _attachStartTime,
                    _isChargingThrow,
                    _throwCharge,
                    fullSizeHeadMount,
                    ghostMode,
                    _visualManager.CurrentBaseColor,
                    occlusionMul,
                    dt);
                _inventory?.TickVisuals(activeCam, true);
                // If the overlay gives no anchor, overlayBubbleNorm stays null and the bubble uses
                // the fallback world point without world depth.
                if (_screenOverlay != null && _screenOverlay.HasBubbleAnchor)
                {
                    overlayBubbleNorm = _screenOverlay.BubbleAnchorNormalizedPos;
                }
            }
            else
            {
                float visualScale = _visualAnchor != null ? _visualAnchor.localScale.y : 1.0f;
                // Height follows the anchor's Y scale, e.g. a 0.5 quad at scale 1.2 gives 0.6.
                float standeeHeight = feedQuadHeight * visualScale;
                float flatRoll = 0f;
                // Roll priority: stun roll, then 0.65 of the throw spin (100° becomes 65°), then
                // emote roll.
                if (_interactionState == CompanionInteractionState.StunnedPhysics)
                {
                    flatRoll = _stunFlatRollDeg;
                }
                else if (_interactionState == CompanionInteractionState.Thrown)
                {
                    flatRoll = _throwSpinAngle * 0.65f;
                }
                else
                {
                    flatRoll = ComputeFlatEmoteRollDeg();
                }
                Color prankTint = Color.white;
                if (_prankController != null)
                {
                    // Only roll and tint are used from the prank modifiers. The tint is always
                    // applied, but prank roll is skipped while stunned so it does not disturb the
                    // physics pose.
                    _prankController.EvaluateVisualModifiers(
                        out Vector3 _,
                        out Vector3 __,
                        out float prankRoll,
                        out prankTint);
                    if (_interactionState != CompanionInteractionState.StunnedPhysics)
                    {
                        flatRoll += prankRoll;
                    }
                }

                bool live2DFeedActive = _visualManager != null && _visualManager.IsLive2DFeedActive;

                Vector3 standeePos = anchorPos;
                Quaternion? standeeRot = null;
                bool standeeResting = false;
                // Rotation is overridden only while stunned or thrown; otherwise null leaves
                // orientation to PrepareWorldQuad.
                if (_interactionState == CompanionInteractionState.StunnedPhysics)
                {
                    standeeRot = _stunStandeeRot;
                    if (_stunIsLyingOnGround)
                    {
                        standeeResting = true;
                        // Keep the plane lifted off the rest surface.
                        float heightAboveRest = Vector3.Dot(standeePos - _stunRestGroundPoint, _stunRestGroundNormal);
                        // heightAboveRest is the signed height above the rest plane. At 0.02 the plane
                        // moves 0.045 along the normal, so it sits at 0.065; a negative value
                        // (below the surface) is pushed out the same way.
                        if (heightAboveRest < 0.065f)
                        {
                            standeePos += _stunRestGroundNormal * (0.065f - heightAboveRest);
                        }
                    }
                }
                else if (_interactionState == CompanionInteractionState.Thrown)
                {
                    standeeRot = _thrownStandeeRot;
                }

                // Here the fallback scales with the standee plus 0.04, e.g. height 0.6 gives 0.364
                // above the anchor.
                bubbleFallbackWorld = anchorPos + Vector3.up * (standeeHeight * 0.54f + 0.04f);

                _flatDepthPass?.PrepareWorldQuad(
                    feedTexture,
                    feedAspect,
                    standeePos,
                    standeeHeight,
                    activeCam,
                    velocity,
                    flatRoll,
                    ghostMode,
                    _visualManager.CurrentBaseColor,
                    isCutscene,
                    terrainMask,
                    dt,
                    prankTint,
                    live2DFeedActive,
                    standeeRot,
                    standeeResting);

                // The depth pass handles the quad itself, so the screen overlay is hidden to avoid
                // drawing the feed twice.
                if (_flatDepthPass != null && !_flatDepthPass.ShouldUseOverlayFallback)
                {
                    _screenOverlay?.Hide();
                    useWorldDepthBubble = worldDepthBubble;

                    // Without a world-depth bubble, the fallback point is projected to the screen.
                    // It is accepted only between 0.14 and 28 units in front of the camera and
                    // within 20 pixels of the screen. The result is clamped, so x = -10 on a
                    // 1920-wide screen becomes 0.
                    if (!useWorldDepthBubble && activeCam != null
                        && Screen.width > 0 && Screen.height > 0)
                    {
                        Vector3 screenPoint = activeCam.WorldToScreenPoint(bubbleFallbackWorld);
                        if (screenPoint.z > 0.14f && screenPoint.z <= 28.0f
                            && screenPoint.x >= -20.0f && screenPoint.x <= Screen.width + 20.0f
                            && screenPoint.y >= -20.0f && screenPoint.y <= Screen.height + 20.0f)
                        {
                            overlayBubbleNorm = new Vector2(
                                Mathf.Clamp01(screenPoint.x / Screen.width),
                                Mathf.Clamp01(screenPoint.y / Screen.height));
                        }
                    }
                }
                else
                {
                    int fallbackOwnerId = -5;
                    Character localCharacter = StateSampler.TryGetLocalCharacter();
                    // The character transform is passed only when the camera is within 0.78 units
                    // of the local character's head; otherwise null.
                    Transform headTransform = localCharacter != null && activeCam != null
                        && Vector3.Distance(activeCam.transform.position, localCharacter.Head) < 0.78f
                        ? localCharacter.transform
                        : null;
                    Transform currentItemTransform = localCharacter != null && localCharacter.data != null && localCharacter.data.currentItem != null
                        ? localCharacter.data.currentItem.transform
                        : null;

                    // Here the prank tint is folded into the lighting tint, whereas
                    // PrepareWorldQuad takes it as a separate argument.
                    _screenOverlay?.RenderWorldProjected(
                        feedTexture,
                        feedAspect,
                        anchorPos,
                        standeeHeight,
                        activeCam,
                        velocity,
                        flatRoll,
                        ghostMode,
                        _visualManager.CurrentBaseColor,
                        occlusionMul * prankTint,
                        skipFallbackOcclusion,
                        fallbackOwnerId,
                        dt,
                        headTransform,
                        currentItemTransform,
                        transform);

                    if (_screenOverlay != null && _screenOverlay.HasBubbleAnchor)
                    {
                        overlayBubbleNorm = _screenOverlay.BubbleAnchorNormalizedPos;
                    }
                }

                _inventory?.TickVisuals(activeCam, false);
            }

            // One bubble tick serves every flat-feed path, using whichever anchor, depth flag and
            // fallback point were chosen above.
            _bubbleUI?.Tick(
                activeCam,
                overlayBubbleNorm,
                _flatDepthPass,
                useWorldDepthBubble,
                bubbleFallbackWorld,
                occlusionMul,
                isCutscene,
                terrainMask,
                dt);
        }

        /// <summary>
        /// Returns roll in degrees. A sin(progress·π) envelope fades the swing in and out, so roll
        /// is zero at start and end. Wiggle does three cycles at 14°, cheer four at 10°, nod two at
        /// 6°, each scaled by _emoteIntensity. Example: wiggle at progress 0.25 gives
        /// sin(1.5π)·14·0.707 ≈ -9.9°.
        /// </summary>
        private float ComputeFlatEmoteRollDeg()
        {
            if (string.IsNullOrEmpty(_activeEmote)) return 0f;
            float elapsed = Time.unscaledTime - _emoteStartTime;
            if (elapsed >= _emoteDuration) return 0f;

            // Zero or negative durations already return above; the Max only keeps the divisor
            // positive.
            float progress = Mathf.Clamp01(elapsed / Mathf.Max(0.05f, _emoteDuration));
            float envelope = Mathf.Sin(progress * Mathf.PI);

            switch (_activeEmote)
            {
                case "wiggle":
                    return Mathf.Sin(progress * Mathf.PI * 6f) * 14f * envelope * _emoteIntensity;
                case "cheer":
                    return Mathf.Sin(progress * Mathf.PI * 8f) * 10f * envelope * _emoteIntensity;
                case "nod":
                    return Mathf.Sin(progress * Mathf.PI * 4f) * 6f * envelope * _emoteIntensity;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// SetActive is called only on an actual change. Hiding clears all pending depth-pass work,
        /// not just the companion's, and hides the overlay.
        /// </summary>
        private void SetVisible(bool visible)
        {
            if (_visualAnchor != null && _visualAnchor.gameObject.activeSelf != visible)
            {
                _visualAnchor.gameObject.SetActive(visible);
            }

            if (!visible)
            {
                _flatDepthPass?.ClearPending();
                _screenOverlay?.Hide();
            }
        }

        private void OnDestroy()
        {
            // The static instance is cleared only if it still points here, so a newer controller
            // is not dropped.
            if (ReferenceEquals(_activeInstance, this)) _activeInstance = null;
            StopGuidingBeacon();
            _isFirstPersonAttached = false;
            _attachedMainCam = null;
            HideNativeThrowBar();

            // Handlers are unsubscribed before the owned objects are disposed.
            if (_inventory != null)
            {
                _inventory.OnCompanionFeedback -= HandleInventoryFeedback;
                _inventory.OnNarrativeEvent -= HandleInventoryNarrativeEvent;
            }
            if (_prankController != null)
            {
                _prankController.OnPrankNarrativeEdge -= HandlePrankNarrativeEdge;
            }

            // Renderers are disposed and nulled. _visualManager is disposed but its reference is
            // kept.
            _flatDepthPass?.Dispose();
            _flatDepthPass = null;
            _screenOverlay?.Dispose();
            _screenOverlay = null;
            _hugScreenVfx.Dispose();
            _visualManager?.Dispose();

            // The stun physics body and its material are destroyed explicitly, and their cached
            // component references are cleared with them.
            if (_stunBodyGo != null)
            {
                Destroy(_stunBodyGo);
                _stunBodyGo = null;
                _stunRb = null;
                _stunCollider = null;
            }
            if (_stunPhysMat != null)
            {
                Destroy(_stunPhysMat);
                _stunPhysMat = null;
            }
        }

        /// <summary>
        /// Added to the stun body so its collisions reach the owning controller; a null Owner
        /// ignores them.
        /// </summary>
        private sealed class StunCollisionForwarder : MonoBehaviour
        {
            public CompanionController Owner;

            private void OnCollisionEnter(Collision collision)
            {
                Owner?.HandleStunCollision(collision);
            }
        }

        /// <summary>
        /// SurfacePos and SurfaceNormal describe the hit point, HoverPos the point above it, and
        /// ClampedToLeash marks an entry whose position was limited.
        /// </summary>
        private struct GuideWaypointEntry
        {
            public string Id;
            public string Label;
            public string Direction;
            public Vector3 SurfacePos;
            public Vector3 SurfaceNormal;
            public Vector3 HoverPos;
            public bool ClampedToLeash;
        }
    }
}

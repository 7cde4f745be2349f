/*
 * Runs the companion's interaction state machine and wires up every subsystem it drives.
 * Initialize builds a child visual anchor and attaches the visual manager, sound, speech bubble,
 * voice, effects, inventory, camera, rescue, prank and helping-hand components, then registers
 * itself as the static active instance. Each public entry point (master switch, helping hand, grip
 * rescue, merge, campfire reunion, brief spot visits, pings) first cancels conflicting work such
 * as throw charging, the guide beacon, the bag menu or the stun body, and only then writes
 * _interactionState. Expressions are timed through _expressionExpiresAt, and speech is reported
 * through OnSpoken alongside the bubble.
 */
using System;
using BepInEx.Logging;
using PeakCompanion.Audio;
using PeakCompanion.Config;
using PeakCompanion.Visual;
using PeakCompanion.UI;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace PeakCompanion.Core
{
    [DefaultExecutionOrder(31000)]
    public sealed partial class CompanionController : MonoBehaviour
    {
        /// <summary>
        /// _config, _log and _visualManager are only real after Initialize; the null! initialisers
        /// silence nullable warnings, so members reached before Initialize can still see null.
        /// </summary>
        private CompanionConfig _config = null!;
        private ManualLogSource _log = null!;
        private CompanionVisualManager _visualManager = null!;
        /// <summary>
        /// Each subsystem reference is nullable and most call sites reach it through ?., so a
        /// missing one turns that call into a no-op.
        /// </summary>
        private CompanionScreenOverlay? _screenOverlay;
        private FlatCompanionDepthRenderPass? _flatDepthPass;
        private WorldBubbleUI? _bubbleUI;
        private CompanionVoiceOutput? _voiceOutput;
        private CompanionSfxSynth? _sfxSynth;
        private ScoutCamera? _scoutCamera;
        private CompanionInventory? _inventory;
        private CompanionRescueDirector? _rescueDirector;
        private CompanionPrankController? _prankController;
        private CompanionHelpingHandController? _helpingHand;
        private ExpressionVfx? _expressionVfx;
        private GuideBeaconVfx? _guideBeaconVfx;

        /// <summary>
        /// Child object holding the rendered model; its activeSelf defines IsVisible, and its
        /// localScale is rewritten by grip rescue (1.38), merge and reunion (1), and
        /// SetVisualScaleMultiplier.
        /// </summary>
        private Transform? _visualAnchor;
        /// <summary>
        /// Unscaled-time deadline of the current timed expression; SetExpressionTimed stores 0 for
        /// neutral.
        /// </summary>
        private float _expressionExpiresAt;

        private float _currentMoveSpeed;
        private Vector3 _filteredHeadPos;
        private bool _hasFilteredHead;
        private Vector3 _lastPosition;
        private bool _hasSnappedToPlayer;
        private float _bobTime;
        private float _anchorYaw;
        private float _anchorYawVel;
        /// <summary>
        /// Most public entry points read this before acting and overwrite it last, so only one
        /// interaction mode is active at a time.
        /// </summary>
        private CompanionInteractionState _interactionState = CompanionInteractionState.Hovering;
        private bool _actionKeyDown;
        private float _actionKeyPressTime;
        private bool _actionKeyConsumedByHold;
        private bool _isChargingThrow;
        /// <summary>
        /// Reset to 0 together with _isChargingThrow and HideNativeThrowBar whenever another action
        /// interrupts a charge.
        /// </summary>
        private float _throwCharge;
        private bool _droveNativeThrowBar;
        private Vector3 _throwVelocity;
        private float _throwStartTime;
        private bool _throwHasBounced;
        private float _throwSpinAngle;
        private float _returnStartTime;
        /// <summary>
        /// Stun physics body parts; entry points that move the companion away call
        /// DeactivateStunPhysicsBody first.
        /// </summary>
        private GameObject? _stunBodyGo;
        private Rigidbody? _stunRb;
        private SphereCollider? _stunCollider;
        private PhysicsMaterial? _stunPhysMat;
        private float _stunEndsAt;
        private float _stunFlatRollDeg;
        private float _nextStunBounceSfxAt;
        private Vector3 _stunRestGroundPoint;
        private bool _stunIsLyingOnGround;
        /// <summary>
        /// _pingSurfacePoint is where the player pinged; _pingHoverPoint is where the companion
        /// floats while inspecting it.
        /// </summary>
        private Vector3 _pingSurfacePoint;
        private Vector3 _pingHoverPoint;
        private float _pingStartTime;
        private float _pingArrivedTime;
        private bool _pingArrived;
        /// <summary>
        /// Together with _recentPingTime these feed RecentPingPoint, RecentPingNormal and
        /// RecentPingAgeSec.
        /// </summary>
        private bool _hasRecentPing;
        private float _recentPingTime;
        /// <summary>
        /// Location of the first tap of an offline double-ping; the second tap must land within 3.2
        /// m of it.
        /// </summary>
        private Vector3 _pingConfirmPoint;
        /// <summary>
        /// True when PingInspecting was entered through FlyToSpotBriefly rather than a player ping;
        /// the offline double-ping path requires it to be false.
        /// </summary>
        private bool _isBriefSpotVisit;
        private Vector3 _briefSpotHoverPoint;
        private Vector3 _briefSpotLookTarget;
        private bool _briefSpotHasExplicitLookTarget;
        private bool _masterDisabled;
        private float _moveModeUntil;
        private float _orbitAngle;
        private int _guideIndex;
        private float _guideStartTime;
        private float _guideArrivedTime;
        private bool _guideArrived;
        private float _guideNextPulseAt;
        private float _guideNextTrailAt;
        private string? _activeEmote;
        private float _emoteStartTime;
        private float _emoteDuration;
        private float _thermalAccumDt;
        private float _nextThermalVfxTime;
        private float _nextRegenVfxTime;
        private bool _thermalComfortActive;
        private bool _attachedByAi;
        private bool _attachedForCollapseRescue;
        private bool _offlineCollapseHugAttempted;
        private bool _isFirstPersonAttached;
        private Camera? _attachedMainCam;
        private float _attachStartTime;
        private Vector3 _attachStartLocalPos;
        /// <summary>
        /// Supplied by Initialize; while it is null IsBridgeOnline reports false.
        /// </summary>
        private Func<bool>? _isBridgeConnectedFn;
        private float _nextColorPollTime;
        private float _nextProactiveInteractAt;
        private Vector3 _cachedCheekWorldPos;
        private float _cachedCheekYaw;
        private bool _hasCachedCheekPose;
        private float _cheekYawSmooth;
        private float _cheekYawVel;
        private bool _hasCheekYaw;
        private bool _isGazeLocked;
        private float _gazeInDuration;
        private float _gazeOutDuration;
        private bool _isInCutsceneFollow;
        private bool _isPttListening;
        private CustomizationRefs? _cutsceneLastScoutRef;
        private Vector3 _cutsceneLastRawAnchor;
        private Vector3 _cutsceneSmoothVel;
        private float _cutsceneSideFlipLockUntil;
        /// <summary>
        /// Set at the end of Initialize, so the most recently initialised controller is the one
        /// ActiveInstance returns.
        /// </summary>
        private static CompanionController? _activeInstance;
        internal static CompanionController? ActiveInstance => _activeInstance;
        public string MoveMode => _moveMode;
        public event Action<string, string, float?>? OnSpoken;
        public event Action<string, float>? OnEmoteTriggered;
        public event Action<string, string, string>? OnProactiveEvent;
        public event Action<Vector3, Vector3, Vector3, float, string>? OnStunnedPhysicsTriggered;
        public bool IsMasterDisabled => _masterDisabled;
        public bool DebugGhostPreview => _debugGhostPreview;
        public bool IsGhostMode => _visualManager != null && _visualManager.IsGhostMode;
        /// <summary>
        /// Acts only on a change of value; starting to listen plays a short hop when the companion
        /// is enabled, not merged, and Hovering or Attached.
        /// </summary>
        public void SetPttListening(bool listening)
        {
            if (_isPttListening == listening) return;
            _isPttListening = listening;
            if (listening && !_masterDisabled && !MergedWithPlayer &&
                (_interactionState == CompanionInteractionState.Hovering || _interactionState == CompanionInteractionState.Attached))
            {
                TriggerEmote("hop", 0.34f, 0.22f);
            }
        }

        /// <summary>
        /// Disabling tears down every active behaviour and hides the companion; enabling only
        /// restores the inventory and prank hit trigger, clears _hasSnappedToPlayer and reapplies
        /// the base colour.
        /// </summary>
        public void SetMasterDisabled(bool disabled)
        {
            _masterDisabled = disabled;
            if (disabled)
            {
                _inventory?.CloseBagMenu();
                _inventory?.SetMasterDisabled(true);
                DeactivateStunPhysicsBody();
                _isFirstPersonAttached = false;
                _attachedMainCam = null;
                HideNativeThrowBar();
                _isChargingThrow = false;
                _throwCharge = 0f;
                // -999 disarms any pending offline double-ping confirmation.
                _pingConfirmTapAt = -999f;
                StopGuidingBeacon();
                _helpingHand?.AbortForHigherPriority("伴侣总开关已关闭");
                // Forced back to Hovering regardless of the previous state, after the helping hand
                // has been aborted.
                _interactionState = CompanionInteractionState.Hovering;
                _visualManager?.SetGhostMode(false);
                SetVisible(false);
                _flatDepthPass?.ClearPending();
                _screenOverlay?.Hide();
                _bubbleUI?.HideImmediately();
                _voiceOutput?.StopAndReleaseClip("master_disabled");
                _prankController?.SetHitTriggerEnabled(false);
                _prankController?.ClearAilment();
            }
            else
            {
                _inventory?.SetMasterDisabled(false);
                _prankController?.SetHitTriggerEnabled(true);
                _hasSnappedToPlayer = false;
                // force: true reapplies the colour immediately instead of waiting for
                // _nextColorPollTime.
                RefreshBaseColor(force: true);
            }
        }

        private bool _debugGhostPreview;
        /// <summary>
        /// Turning the preview off clears ghost mode only when the local player is alive (or
        /// absent) or merged; a dead, unmerged player keeps the ghost look.
        /// </summary>
        public void SetDebugGhostPreview(bool enabled)
        {
            _debugGhostPreview = enabled;
            if (!enabled)
            {
                var localChar = StateSampler.TryGetLocalCharacter();
                // A missing character or missing data counts as not dead.
                bool isPlayerDead = localChar != null && localChar.data != null && localChar.data.dead;
                if (!isPlayerDead || MergedWithPlayer)
                {
                    _visualManager?.SetGhostMode(false);
                }
            }
        }

        public string ActiveVisualMode => _visualManager?.ActiveMode ?? "none";
        public string RequestedVisualMode => _visualManager?.RequestedMode ?? "placeholder";
        public string CurrentExpression => _visualManager?.CurrentExpression ?? "neutral";
        public Color CurrentBaseColor => _visualManager?.CurrentBaseColor ?? new Color(0.55f, 0.84f, 0.98f, 1f);

        public CompanionVisualManager VisualManager => _visualManager;
        public CompanionSfxSynth? SfxSynth => _sfxSynth;
        public bool IsVisible => _visualAnchor != null && _visualAnchor.gameObject.activeSelf;
        public CompanionInteractionState InteractionState => _interactionState;
        /// <summary>
        /// Two states get snake_case names; the rest use the lowercased enum name, e.g. Hovering
        /// gives "hovering" and GripRescue gives "griprescue".
        /// </summary>
        public string InteractionStateName =>
            _interactionState == CompanionInteractionState.StunnedPhysics ? "stunned_physics" :
            _interactionState == CompanionInteractionState.HelpingHand ? "helping_hand" :
            _interactionState.ToString().ToLowerInvariant();
        /// <summary>
        /// Zero counts as right; only negative values report left.
        /// </summary>
        public string PreferredSideName => _preferredSide >= 0 ? "right" : "left";
        public bool IsBridgeOnline => _isBridgeConnectedFn != null && _isBridgeConnectedFn();
        public bool GripRescueArmed => _rescueDirector != null && _rescueDirector.GripRescueArmed;
        public bool MergedWithPlayer => _rescueDirector != null && _rescueDirector.MergedWithPlayer;
        public CompanionRescueDirector? RescueDirector => _rescueDirector;
        public CompanionPrankController? PrankController => _prankController;
        public CompanionHelpingHandController? HelpingHand => _helpingHand;
        public CompanionInventory? Inventory => _inventory;
        internal Transform? StunPhysicsBodyTransform => _stunBodyGo != null ? _stunBodyGo.transform : null;

        /// <summary>
        /// Returns true at most once per release: released at t=100 with the default window, a call
        /// at 103.9 returns true and resets to -999, and the next call returns false. The &gt; 0
        /// test keeps the -999 sentinel from ever matching.
        /// </summary>
        public bool ConsumeRecentCollapseHugRelease(float windowSec = 4.5f)
        {
            if (_lastCollapseHugReleasedAt > 0f && Time.unscaledTime - _lastCollapseHugReleasedAt <= windowSec)
            {
                _lastCollapseHugReleasedAt = -999f;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Releases only a hug made for collapse rescue, only while Attached, and only when the
        /// player is alive and neither passed out nor fully passed out; the stored time is what
        /// ConsumeRecentCollapseHugRelease later checks.
        /// </summary>
        public bool ReleaseCollapseHugIfPlayerAwake(Character local)
        {
            if (local == null || local.data == null || local.data.dead) return false;
            if (local.data.passedOut || local.data.fullyPassedOut ||
                _interactionState != CompanionInteractionState.Attached || !_attachedForCollapseRescue)
            {
                return false;
            }
            _lastCollapseHugReleasedAt = Time.unscaledTime;
            DetachToFloating(local);
            SetExpressionTimed("happy", 3.5f, true, false);
            return true;
        }

        /// <summary>
        /// Valid for 90 s of unscaled time: a ping at t=10 is returned at t=99 and is null at
        /// t=101.
        /// </summary>
        public Vector3? RecentPingPoint =>
            _hasRecentPing && Time.unscaledTime - _recentPingTime <= 90f ? _pingSurfacePoint : (Vector3?)null;

        public Vector3? RecentPingNormal =>
            _hasRecentPing && Time.unscaledTime - _recentPingTime <= 90f ? _pingNormal : (Vector3?)null;

        /// <summary>
        /// Not capped at 90 s; infinity means no ping has been recorded since load.
        /// </summary>
        public float RecentPingAgeSec =>
            _hasRecentPing ? Mathf.Max(0f, Time.unscaledTime - _recentPingTime) : float.PositiveInfinity;

        /// <summary>
        /// Must run once before the controller is used. The anchor is created first because the
        /// visual manager, effects and inventory attach to it; the companion stays hidden until
        /// another call shows it.
        /// </summary>
        public void Initialize(CompanionConfig config, string pluginDir, System.Func<bool> isBridgeConnectedFn, ManualLogSource log)
        {
            _config = config;
            _isBridgeConnectedFn = isBridgeConnectedFn;
            _log = log;

            var anchorGo = new GameObject("VisualAnchor");
            anchorGo.transform.SetParent(transform, false);
            _visualAnchor = anchorGo.transform;

            _visualManager = new CompanionVisualManager(pluginDir, _log);
            _visualManager.EnsureDirectories();
            // Builds the model under the anchor from the configured mode, model file name and
            // scale.
            _visualManager.Rebuild(_visualAnchor, _config.VisualMode.Value, _config.GlbFileName.Value, _config.CompanionScale.Value);
            _visualManager.SyncSpoutConfig(_config);

            _screenOverlay = new CompanionScreenOverlay();
            _flatDepthPass = new FlatCompanionDepthRenderPass(_log);

            _sfxSynth = gameObject.AddComponent<CompanionSfxSynth>();
            _sfxSynth.Initialize(pluginDir, _config.EnableVoiceOutput.Value, _config.VoiceOutputVolume.Value, _log);

            var bubbleGo = new GameObject("BubbleAnchor");
            bubbleGo.transform.SetParent(transform, false);
            _bubbleUI = bubbleGo.AddComponent<WorldBubbleUI>();
            // Bubble size is max(0.38, scale × 1.25): scale 0.2 gives 0.25, raised to 0.38; scale
            // 0.5 gives 0.625.
            _bubbleUI.Initialize(Loc.Name, Mathf.Max(0.38f, _config.CompanionScale.Value * 1.25f), _log, _sfxSynth);
            _bubbleUI.SetPlacementMode(_config.Live2DBubblePlacement.Value);
            
            _voiceOutput = gameObject.AddComponent<CompanionVoiceOutput>();
            _voiceOutput.Initialize(_config.EnableVoiceOutput.Value, _config.VoiceOutputVolume.Value, _log);
            // The lambda reads _voiceOutput on each call, so it returns false rather than failing
            // if the voice component is gone.
            _bubbleUI.BindVoiceBlipSuppressor(() => _voiceOutput != null && _voiceOutput.ShouldSuppressBubbleBlips);

            // Both effect components live on the anchor object, so they move, scale and hide with
            // the model.
            _expressionVfx = anchorGo.AddComponent<ExpressionVfx>();
            _expressionVfx.Initialize();
            _guideBeaconVfx = anchorGo.AddComponent<GuideBeaconVfx>();
            _guideBeaconVfx.Initialize();

            _inventory = gameObject.AddComponent<CompanionInventory>();
            _inventory.Initialize(_visualAnchor, _config, _log);
            // Inventory feedback and narrative events are routed back into this controller's
            // handlers.
            _inventory.OnCompanionFeedback += HandleInventoryFeedback;
            _inventory.OnNarrativeEvent += HandleInventoryNarrativeEvent;

            _scoutCamera = gameObject.AddComponent<ScoutCamera>();
            _scoutCamera.Initialize(_log);

            _rescueDirector = gameObject.AddComponent<CompanionRescueDirector>();
            _rescueDirector.Initialize(_config, this, pluginDir, _log);

            _prankController = gameObject.AddComponent<CompanionPrankController>();
            _prankController.Initialize(_config, this, _log);
            _prankController.OnPrankNarrativeEdge += HandlePrankNarrativeEdge;

            _helpingHand = gameObject.AddComponent<CompanionHelpingHandController>();
            _helpingHand.Initialize(_config, this, _log);

            // Registered before SetVisible(false) so ActiveInstance is available even while the
            // companion is hidden.
            _activeInstance = this;
            SetVisible(false);
        }
        /// <summary>
        /// Detaches first if Attached, then cancels guiding, throw charge and bag menu and forces
        /// follow mode, so the helping-hand controller starts from a clean state.
        /// </summary>
        public void EnterHelpingHandState()
        {
            if (_interactionState == CompanionInteractionState.Attached)
            {
                var ch = StateSampler.TryGetLocalCharacter();
                DetachToFloating(ch);
            }

            StopGuidingBeacon();
            HideNativeThrowBar();
            _isChargingThrow = false;
            _throwCharge = 0f;
            _inventory?.CloseBagMenu();
            _moveMode = "follow";
            _moveModeUntil = 0f;
            _interactionState = CompanionInteractionState.HelpingHand;
        }
        /// <summary>
        /// Only leaves HelpingHand if still in it, so a state entered meanwhile, such as
        /// GripRescue, is not overwritten.
        /// </summary>
        public void OnHelpingHandFinished()
        {
            if (_interactionState == CompanionInteractionState.HelpingHand)
            {
                _interactionState = CompanionInteractionState.Hovering;
            }
        }
        /// <summary>
        /// Highest-priority entry: aborts the helping hand and stun body, shows a forced worried
        /// face for 15 s, and recentres the anchor at 1.38× scale.
        /// </summary>
        public void EnterGripRescueState()
        {
            _helpingHand?.AbortForHigherPriority("进入绝境抓手");
            DeactivateStunPhysicsBody();
            StopGuidingBeacon();
            HideNativeThrowBar();
            _isChargingThrow = false;
            _throwCharge = 0f;
            _inventory?.CloseBagMenu();
            _moveMode = "follow";
            _moveModeUntil = 0f;
            _interactionState = CompanionInteractionState.GripRescue;
            SetExpressionTimed("worried", 15f, true, true);
            if (_visualAnchor != null)
            {
                _visualAnchor.localPosition = Vector3.zero;
                _visualAnchor.localRotation = Quaternion.identity;
                _visualAnchor.localScale = Vector3.one * 1.38f;
            }
        }

        /// <summary>
        /// The scale is restored unconditionally, but the switch to Returning (with speed zeroed
        /// and the return timer started) happens only if still in GripRescue; a blank expression
        /// falls back to happy.
        /// </summary>
        public void ExitGripRescueToReturning(string expression)
        {
            if (_visualAnchor != null) _visualAnchor.localScale = Vector3.one;
            if (_interactionState == CompanionInteractionState.GripRescue)
            {
                _interactionState = CompanionInteractionState.Returning;
                _returnStartTime = Time.unscaledTime;
                _currentMoveSpeed = 0f;
            }
            SetExpressionTimed(string.IsNullOrWhiteSpace(expression) ? "happy" : expression, 5.5f, true, false);
        }

        public void EnterMergedWithPlayerState()
        {
            EnterMergedWithPlayerState(null, true, out _);
        }

        /// <summary>
        /// With dropBagNow the stored item is dropped at bagDropPos and its name reported;
        /// otherwise only transient abilities are cleared. droppedBagItemName stays empty unless
        /// the drop sets it.
        /// </summary>
        public void EnterMergedWithPlayerState(Vector3? bagDropPos, bool dropBagNow, out string droppedBagItemName)
        {
            // Assigned up front so the out parameter has a value on every path.
            droppedBagItemName = string.Empty;
            DeactivateStunPhysicsBody();
            StopGuidingBeacon();
            HideNativeThrowBar();
            _isChargingThrow = false;
            _throwCharge = 0f;
            _inventory?.CloseBagMenu();
            if (dropBagNow && _inventory != null)
            {
                _inventory.DropStoredItemOnSacrifice(StateSampler.TryGetLocalCharacter(), bagDropPos, out droppedBagItemName);
            }
            else
            {
                _inventory?.ClearTransientAbilitiesOnMerge(StateSampler.TryGetLocalCharacter());
            }
            _moveMode = "follow";
            _moveModeUntil = 0f;
            _interactionState = CompanionInteractionState.Merged;
            if (_visualAnchor != null)
            {
                _visualAnchor.localScale = Vector3.one;
            }
            // Hidden while merged; SetVisible(true) is called again only from paths such as
            // OnReunitedAtCampfire.
            SetVisible(false);
        }
    
        /// <summary>
        /// Clamped to 0.25–2.5, so 3 becomes 2.5 and 0.1 becomes 0.25.
        /// </summary>
        public void SetVisualScaleMultiplier(float multiplier)
        {
            if (_visualAnchor != null)
            {
                _visualAnchor.localScale = Vector3.one * Mathf.Clamp(multiplier, 0.25f, 2.5f);
            }
        }

        /// <summary>
        /// Teleports to spawnPos, keeps _lastPosition in step with the jump and marks
        /// _hasSnappedToPlayer, then shows the companion cheering; the bubble appears only when
        /// allowOfflineBubble is true.
        /// </summary>
        public void OnReunitedAtCampfire(Vector3 spawnPos, bool allowOfflineBubble)
        {
            DeactivateStunPhysicsBody();
            transform.position = spawnPos;
            _lastPosition = spawnPos;
            _hasSnappedToPlayer = true;
            _currentMoveSpeed = 0f;
            _interactionState = CompanionInteractionState.Hovering;
            if (_visualAnchor != null)
            {
                _visualAnchor.localScale = Vector3.one;
            }
            SetVisible(true);
            _visualManager?.SetExpression("happy");
            TriggerEmote("cheer", 1.15f, 1.8f);
            if (allowOfflineBubble)
            {
                ShowRescueBubble(Loc.T("火光暖起来了…我回来了！", "The campfire's warm... I'm back!"), "happy");
            }
        }
        /// <summary>
        /// Blank text is ignored. The bubble and OnSpoken both use CurrentExpression read after the
        /// optional expression change, each for 4.5 s.
        /// </summary>
        public void ShowRescueBubble(string text, string expression)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            if (!string.IsNullOrWhiteSpace(expression))
            {
                SetExpressionTimed(expression, 4.5f, true);
            }
            _bubbleUI?.ShowMessage(text, 4.5f, CurrentExpression);
            OnSpoken?.Invoke(text, CurrentExpression, 4.5f);
        }

        /// <summary>
        /// Any stage other than the two named ones falls through to the summit line with a happy
        /// face and a spin.
        /// </summary>
        public void TriggerCutsceneLiveTest(CutsceneStageKind stageKind)
        {
            string text;
            string exp;
            string emote;
            if (stageKind == CutsceneStageKind.HiddenScoutmasterChase)
            {
                text = Loc.T("哇啊啊队长真的追上来了！快跑快跑！", "Whoa! The Scoutmaster actually caught up! Run!");
                exp = "surprised";
                emote = "hop";
            }
            else if (stageKind == CutsceneStageKind.WithScoutmasterBoarding)
            {
                text = Loc.T("居然连队长都一起拉上直升机了，太酷啦！", "We actually brought the Scoutmaster onto the chopper too!");
                exp = "excited";
                emote = "cheer";
            }
            else
            {
                text = Loc.T("登顶成功啦！直升机起飞，回家咯！", "We made it to the Peak! Chopper's taking off!");
                exp = "happy";
                emote = "spin";
            }

            SetExpressionTimed(exp, 4.8f, true, true);
            TriggerEmote(emote, 1.05f, 1.55f);
            _bubbleUI?.ShowMessage(text, 4.5f, exp);
            OnSpoken?.Invoke(text, exp, 4.5f);
        }

        /// <summary>
        /// Refused during grip rescue, stun or merge. If the companion is already within 0.85 m of
        /// the spot and the player within 2 m while Hovering or Returning, it only reacts in place:
        /// at 0.5 m and 1.5 m it smiles and nods instead of flying.
        /// </summary>
        public void FlyToSpotBriefly(Vector3 worldPos, Vector3? lookTarget = null, float holdDurationSec = 1.25f)
        {
            if (_interactionState == CompanionInteractionState.GripRescue) return;
            if (_interactionState == CompanionInteractionState.StunnedPhysics) return;
            if (MergedWithPlayer) return;

            var localPlayer = StateSampler.TryGetLocalCharacter();
            float distSelf = Vector3.Distance(transform.position, worldPos);
            // float.MaxValue without a player, so the in-place shortcut can never apply.
            float distPlayer = localPlayer != null ? Vector3.Distance(localPlayer.Head, worldPos) : float.MaxValue;
            if (distSelf < 0.85f && distPlayer < 2.0f &&
                (_interactionState == CompanionInteractionState.Hovering || _interactionState == CompanionInteractionState.Returning))
            {
                SetExpressionTimed("happy", 3.0f, true);
                // The nod is skipped when another emote is already playing.
                if (string.IsNullOrEmpty(_activeEmote)) TriggerEmote("nod", 0.65f, 0.7f);
                return;
            }

            if (_interactionState == CompanionInteractionState.Attached)
            {
                HideNativeThrowBar();
                _isChargingThrow = false;
                _throwCharge = 0f;
            }

            StopGuidingBeacon();
            _isBriefSpotVisit = true;
            _briefSpotHoverPoint = worldPos;
            // A look target closer than 0.35 m to the spot is ignored and no explicit look target
            // is used.
            if (lookTarget.HasValue && Vector3.Distance(lookTarget.Value, worldPos) >= 0.35f)
            {
                _briefSpotLookTarget = lookTarget.Value;
                _briefSpotHasExplicitLookTarget = true;
            }
            else
            {
                _briefSpotHasExplicitLookTarget = false;
            }
            // Hold time is clamped to 0.45–3 s, so 5 becomes 3.
            _briefSpotHoldSec = Mathf.Clamp(holdDurationSec, 0.45f, 3.0f);
            _pingStartTime = Time.unscaledTime;
            _pingArrivedTime = 0f;
            _pingArrived = false;
            // Brief visits reuse PingInspecting, told apart from player pings by
            // _isBriefSpotVisit.
            _interactionState = CompanionInteractionState.PingInspecting;
            SetExpressionTimed("happy", 3.5f, true);
        }

        /// <summary>
        /// Normalises the name (trimmed, lowercase, blank becomes neutral). Neutral clears the
        /// deadline; durations of 0.5 s or less are replaced with 6.5 s for worried and 4.8 s
        /// otherwise, so ("Happy", 0) becomes "happy" for 4.8 s.
        /// </summary>
        public void SetExpressionTimed(string expression, float durationSec = 5.0f, bool playVfx = true, bool forceVfx = false)
        {
            string expr = string.IsNullOrWhiteSpace(expression) ? "neutral" : expression.Trim().ToLowerInvariant();
            // Read before SetExpression so the change test compares against the previous face.
            string oldExpr = _visualManager != null ? _visualManager.CurrentExpression : "neutral";
            
            _visualManager?.SetExpression(expr);
            
            if (expr == "neutral")
            {
                _expressionExpiresAt = 0f;
            }
            else
            {
                if (durationSec <= 0.5f)
                {
                    if (expr == "worried") durationSec = 6.5f;
                    else durationSec = 4.8f;
                }
                _expressionExpiresAt = Time.unscaledTime + durationSec;
                
                if (playVfx)
                {
                    bool changed = !string.Equals(oldExpr, expr, StringComparison.OrdinalIgnoreCase);
                    // Effects play only when the expression actually changes unless forceVfx is
                    // set, so repeated calls with the same face stay quiet.
                    if (forceVfx || changed)
                    {
                        _expressionVfx?.PlayForExpression(expr, forceVfx);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the face for 8 s with forced effects; excited adds a cheer, other non-neutral
        /// faces a hop, and neutral adds no emote.
        /// </summary>
        public void PreviewExpression(string expression)
        {
            SetExpressionTimed(expression, 8.0f, true, forceVfx: true);
            if (!string.Equals(expression, "neutral", StringComparison.OrdinalIgnoreCase))
            {
                TriggerEmote(expression == "excited" ? "cheer" : "hop", 0.55f, 0.55f);
            }
        }

        /// <summary>
        /// Rejected when disabled, when ping flight is off, when hidden or without a local player.
        /// Range: the setting is clamped to 8–45 m and the hard limit is max(2.4 × range, 55), so
        /// 30 gives 30 and 72 while 10 gives 10 and 55.
        /// </summary>
        public void FlyToPing(Vector3 point, Vector3 hitNormal)
        {
            if (_config == null || !_config.Enabled.Value || _masterDisabled) return;
            if (!_config.EnablePingFly.Value || !IsVisible) return;

            var localCharacter = StateSampler.TryGetLocalCharacter();
            if (localCharacter == null) return;
            float maxRange = Mathf.Clamp(_config.PingMaxDistance.Value, 8.0f, 45.0f);
            float absoluteMaxRange = Mathf.Max(maxRange * 2.4f, 55f);
            Vector3 toTarget = point - localCharacter.Head;
            float distance = toTarget.magnitude;
            // Pings within 0.8 m of the head are dropped before anything, including the
            // recent-ping record, is stored.
            if (distance < 0.8f) return;

            // A near-zero normal falls back to straight up.
            Vector3 normal = hitNormal.sqrMagnitude > 0.001f ? hitNormal.normalized : Vector3.up;

            // Offline double-ping confirmation for eligible Quest Gun / Recall.
            // Does not change normal companion Ping fly spots.
            if (!IsBridgeOnline &&
                _config.OfflineDoublePingUse.Value &&
                _inventory != null &&
                _inventory.HasItem &&
                _inventory.IsEligibleForOfflineDoublePing() &&
                !_isBriefSpotVisit &&
                _interactionState == CompanionInteractionState.PingInspecting &&
                (_pingArrived || Vector3.Distance(transform.position, _pingHoverPoint) <= 1.45f) &&
                Vector3.Distance(point, _pingSurfacePoint) <= 3.2f)
            {
                // The double-ping branch needs offline mode, an eligible stored item, a real ping
                // inspection (not a brief visit), the companion at or within 1.45 m of its hover
                // point, and the new ping within 3.2 m of the current one.
                float now = Time.unscaledTime;
                _pingSurfacePoint = point;
                _pingNormal = normal;
                _hasRecentPing = true;
                _recentPingTime = now;
                _pingArrivedTime = now;

                // Second tap must come within 2.6 s and 3.2 m of the first: first tap at t=50,
                // second at t=52 nearby confirms; at t=53 it only re-arms.
                bool confirmed = now - _pingConfirmTapAt <= 2.6f &&
                                 Vector3.Distance(point, _pingConfirmPoint) <= 3.2f;
                if (confirmed)
                {
                    _pingConfirmTapAt = -999f;
                    // On success the companion may briefly fly to the spot the item returns; on
                    // failure only a non-blank message produces a worried reaction.
                    if (_inventory.TryUseStoredItem(localCharacter, "player", point, normal, out Vector3? offlineSpot, out string offlineMsg))
                    {
                        if (offlineSpot.HasValue)
                        {
                            FlyToSpotBriefly(offlineSpot.Value);
                        }
                        _sfxSynth?.PlayBubblePop();
                        TriggerEmote("cheer", 0.75f, 0.85f);
                        SetExpressionTimed("happy", 3.5f, true);
                        if (_config.EnableOfflineBubbles.Value && !string.IsNullOrWhiteSpace(offlineMsg))
                        {
                            ShowRescueBubble(offlineMsg, "happy");
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(offlineMsg))
                    {
                        SetExpressionTimed("worried", 3.0f, playVfx: false);
                        if (_config.EnableOfflineBubbles.Value)
                        {
                            ShowRescueBubble(offlineMsg, "worried");
                        }
                    }
                }
                else
                {
                    // First tap arms the confirmation and prompts with the current item's name,
                    // falling back to a generic word.
                    _pingConfirmTapAt = now;
                    _pingConfirmPoint = point;
                    _sfxSynth?.PlayBubblePop();
                    TriggerEmote("hop", 0.55f, 0.7f);
                    SetExpressionTimed("excited", 2.8f, true);
                    if (_config.EnableOfflineBubbles.Value)
                    {
                        string itemName = _inventory.CurrentItemInfo?.Name ?? Loc.T("道具", "item");
                        ShowRescueBubble(Loc.F("再标一次就用「{0}」！", "Ping once more to use '{0}'!", itemName), "excited");
                    }
                }
                return;
            }
            else
            {
                // Any ping that misses the double-ping conditions disarms a pending confirmation.
                _pingConfirmTapAt = -999f;
            }

            // Recorded before the range and state checks, so RecentPingPoint reflects the ping
            // even when the companion does not fly.
            _pingSurfacePoint = point;
            _pingNormal = normal;
            _hasRecentPing = true;
            _recentPingTime = Time.unscaledTime;

            if (distance > absoluteMaxRange) return;

            if (_interactionState == CompanionInteractionState.GripRescue) return;
            if (_interactionState == CompanionInteractionState.StunnedPhysics) return;
            if (_interactionState == CompanionInteractionState.HelpingHand) return;
            if (MergedWithPlayer) return;
            if (_interactionState == CompanionInteractionState.Attached)
            {
                HideNativeThrowBar();
                _isChargingThrow = false;
                _throwCharge = 0f;
            }

            // Beyond maxRange the hover point is pulled back to maxRange along the head-to-ping
            // direction plus 0.45 m up (a level ping 30 m away with range 20 gives a point 20 m
            // out); otherwise it is 0.62 m off the surface along the normal and 0.42 m up.
            Vector3 hoverPoint = distance > maxRange
                ? localCharacter.Head + toTarget.normalized * maxRange + Vector3.up * 0.45f
                : point + normal * 0.62f + Vector3.up * 0.42f;

            StopGuidingBeacon();
            _isBriefSpotVisit = false;
            _briefSpotHasExplicitLookTarget = false;
            _pingHoverPoint = hoverPoint;
            _pingStartTime = Time.unscaledTime;
            _pingArrivedTime = 0f;
            _pingArrived = false;
            // Follow mode with no timeout replaces any timed move mode while inspecting.
            _moveMode = "follow";
            _moveModeUntil = 0f;
            _interactionState = CompanionInteractionState.PingInspecting;
            SetExpressionTimed("thinking", 4.5f, true);
        }
    }
}

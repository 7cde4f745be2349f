/*
 * Watches the local player every frame and runs three rescues: a temporary handhold when a
 * climbing fall would be lethal, a held death countdown while an outside app decides on a
 * sacrifice, and the companion's sacrifice revive followed by a merge that lasts until a campfire
 * is lit. The owner calls Initialize once and then Tick every frame. Game patches call the public
 * hooks from physics steps and prefixes, so those hooks read the bridge state that Tick cached.
 * All of these paths share the per-run flags, the grip fields and the _decision state. Every
 * outcome is sent through OnRescueEvent, but only while the bridge is connected; offline, banners,
 * bubbles and config switches stand in for the app.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using PeakCompanion.Config;
using PeakCompanion.UI;
using PeakCompanion.Visual;
using Photon.Pun;
using UnityEngine;

namespace PeakCompanion.Core
{
    /// <summary>
    /// 绝境兜底导演：高空致死攀爬预警与临时抓手（预备 / 出手 / 风化打滑 / 脱手），
    /// 真性死亡倒计时的决策缓冲与伴侣牺牲复活（合体），以及篝火重逢。
    /// 由 CompanionController.Initialize 挂载并在其 LateUpdate 中每帧 Tick。
    /// </summary>
    public sealed class CompanionRescueDirector : MonoBehaviour
    {
        /// <summary>
        /// The fall estimator runs at most once per 0.2 s of unscaled time. Between runs, _lastRisk
        /// is reused, so the lethal verdict can be up to one interval old.
        /// </summary>
        private const float RiskEvalIntervalSec = 0.2f;
        /// <summary>
        /// A collapse is diagnosed at most every 0.25 s until an episode opens.
        /// NotifyLocalPlayerPassedOut skips this wait for a fresh collapse.
        /// </summary>
        private const float CollapseEvalIntervalSec = 0.25f;
        /// <summary>
        /// TotalStamina at or below this counts as exhausted. Both the slide test and the payload's
        /// IsOutOfStamina use it.
        /// </summary>
        private const float OutOfStaminaEpsilon = 0.01f;
        /// <summary>
        /// After the last frame spent climbing, an airborne player still counts as having just come
        /// off the wall for 1.5 s, so a sudden let-go counts as sliding.
        /// </summary>
        private const float RecentClimbWindowSec = 1.5f;
        /// <summary>
        /// A grounded player who is not climbing and has TotalStamina of at least 0.9 counts as out
        /// of danger, whatever the ground clearance.
        /// </summary>
        private const float SafeStaminaRatio = 0.9f;
        /// <summary>
        /// Force passed to EnviroGrab on every physics step, pulling the hanging player toward the
        /// anchor.
        /// </summary>
        private const float GripHoldForce = 140f;
        /// <summary>
        /// Each crack lowers both the handle and the anchor by this amount. For example, three
        /// cracks lower them by 0.36 m in total.
        /// </summary>
        private const float GripSinkPerCrackMeters = 0.12f;
        /// <summary>
        /// The death timer is held here while the app decides. At a 10 s fatal countdown this is
        /// the last 0.3 s.
        /// </summary>
        private const float GraceHoldDeathTimer = 0.97f;
        /// <summary>
        /// Offline, the sacrifice starts in the last 3 s of a 10 s fatal countdown.
        /// </summary>
        private const float OfflineAutoSacrificeDeathTimer = 0.7f;
        /// <summary>
        /// The companion flies to the player's chest for this long, then dissolves for
        /// SacrificeDissolveSec. The revive therefore lands 2.6 s after the sequence starts.
        /// </summary>
        private const float SacrificeFlySec = 1.2f;
        private const float SacrificeDissolveSec = 1.4f;

        /// <summary>
        /// None means no episode is open. Awaiting means the app has been asked and the death timer
        /// may be held. Accepted means the sacrifice has started. Declined and TimedOut let the
        /// death through and block petrify interception until the collapse ends and
        /// TickFatalCollapse resets to None.
        /// </summary>
        private enum SacrificeDecision
        {
            None,
            Awaiting,
            Accepted,
            Declined,
            TimedOut
        }

        /// <summary>
        /// These four are only assigned in Initialize, so Initialize must run before Tick or any
        /// hook.
        /// </summary>
        private CompanionConfig _config = null!;
        private CompanionController _owner = null!;
        private ManualLogSource _log = null!;
        private string _pluginDir = string.Empty;
        private NativeBannerUI? _banner;
        private SacrificeMarkVisual? _markVisual;
        /// <summary>
        /// Cached from the last Tick. Physics and patch hooks run outside Tick and use this to tell
        /// online from offline.
        /// </summary>
        private bool _lastBridgeConnected;
        /// <summary>
        /// Empty while in the airport or before any run id has been seen. The first id seen after
        /// that is only recorded and does not cause a reset.
        /// </summary>
        private string _trackedRunId = string.Empty;

        // 抓手预备与致死预警
        private bool _armed;
        /// <summary>
        /// Unscaled time at which the fall estimator may run again.
        /// </summary>
        private float _nextRiskEvalAt;
        /// <summary>
        /// Null when the player was grounded at the last evaluation, so lethal is then false.
        /// </summary>
        private FallRiskAssessment? _lastRisk;
        /// <summary>
        /// Latch that sends the risk alert once. It is cleared only after the player has stayed out
        /// of danger for GripSafeDisarmHoldSec.
        /// </summary>
        private bool _riskAlertActive;
        /// <summary>
        /// Unscaled time at which the current out-of-danger stretch began. A value of -1 means the
        /// player is not out of danger now.
        /// </summary>
        private float _safeSince = -1f;
        /// <summary>
        /// Seconds the sliding condition has held without a break. Any frame that breaks it resets
        /// the count to zero.
        /// </summary>
        private float _slideTime;
        /// <summary>
        /// Starts far in the past so recentlyClimbing is false before the first climb.
        /// </summary>
        private float _lastClimbingAt = -99f;

        // 临时抓手
        private bool _gripActive;
        /// <summary>
        /// True while the player hangs from the handle. After release it turns false while the
        /// handle lingers until _gripDespawnAt.
        /// </summary>
        private bool _gripHeld;
        /// <summary>
        /// Set by BreakGrip so that its own CancelHandle call is not refused by
        /// ShouldBlockAccidentalGripCancel.
        /// </summary>
        private bool _allowGripCancel;
        private Character? _gripChar;
        /// <summary>
        /// Holds the ClimbHandle and the CompanionGripTag. It is moved down on each crack and is
        /// the parent of the visual root.
        /// </summary>
        private GameObject? _gripGo;
        private ClimbHandle? _gripHandle;
        private CompanionGripTag? _gripTag;
        /// <summary>
        /// A separate object 0.85 m below the handle. FixedUpdate pulls the player toward it.
        /// </summary>
        private GameObject? _gripAnchorGo;
        /// <summary>
        /// Anchor position, lowered on each crack by GripSinkPerCrackMeters and copied to
        /// _gripAnchorGo.
        /// </summary>
        private Vector3 _gripBasePos;
        private float _gripStartedAt;
        /// <summary>
        /// The first crack falls GripStableSec after the grab, and each later one falls
        /// GripCrackIntervalSec after the previous.
        /// </summary>
        private float _nextCrackAt;
        private int _cracks;
        /// <summary>
        /// A value of -1 means no despawn is pending. Otherwise TickGrip calls CleanupGrip once
        /// unscaled time reaches it.
        /// </summary>
        private float _gripDespawnAt = -1f;
        private GameObject? _gripVisualRoot;
        private NativeGoldenGripVisual? _goldenVisual;
        private GlbVisualLoader? _customGlbVisual;
        private Material? _gripMaterial;
        private Texture2D? _gripTexture;
        /// <summary>
        /// Set only for the image quad, which TickGripVisual turns each frame to line up with the
        /// camera.
        /// </summary>
        private Transform? _gripBillboard;

        // 真性死亡决策与牺牲复活
        private SacrificeDecision _decision = SacrificeDecision.None;
        private bool _fatalEpisodeOpen;
        private float _nextCollapseEvalAt;
        /// <summary>
        /// Start of the grace hold, measured with Time.time rather than unscaled time. A value of
        /// -1 means the hold has not started.
        /// </summary>
        private float _graceStartedAt = -1f;
        private bool _sacrificeRunning;
        private float _sacrificeStartedAt;
        private Character? _sacrificeTarget;
        private string _sacrificeTrigger = string.Empty;
        /// <summary>
        /// Unscaled time at which the invincibility set by CompleteSacrifice is cleared. A value of
        /// -1 means none is pending.
        /// </summary>
        private float _invincibleUntil = -1f;
        /// <summary>
        /// Last debug preview mode pushed to the mark visual. SetMark resets it to 0, so a non-zero
        /// preview is applied again once a real mark ends.
        /// </summary>
        private int _appliedPreviewMode;
        /// <summary>
        /// Throttle that refreshes the mark colour from the owner every 0.5 s.
        /// </summary>
        private float _nextMarkColorAt;

        /// <summary>Payloads for the app: (edgeType, severity, summary, data).</summary>
        public event Action<string, string, string, object>? OnRescueEvent;
        /// <summary>
        /// Raised once the merge completes, after the companion body has been hidden.
        /// </summary>
        public event Action? OnCompanionVanishedInWorld;
        /// <summary>
        /// Raised when a merged companion comes back, at a campfire or on a run reset.
        /// </summary>
        public event Action? OnCompanionRevealedInWorld;
        /// <summary>
        /// The arguments are (active, mergedPhase, colour), the same values passed to the mark
        /// visual.
        /// </summary>
        public event Action<bool, bool, Color>? OnSacrificeMarkChanged;

        public bool GripRescueArmed => _armed;
        public bool GripRescueUsedThisRun { get; private set; }
        public bool SacrificeReviveUsedThisRun { get; private set; }
        public bool MergedWithPlayer { get; private set; }
        /// <summary>
        /// True only while the app's answer is pending. ApplySacrificeDecisionGrace pins the death
        /// timer only in this state.
        /// </summary>
        public bool IsPendingFatalCollapse => _decision == SacrificeDecision.Awaiting;
        public bool IsSacrificeSequenceRunning => _sacrificeRunning;
        /// <summary>
        /// Set when the merge completes and cleared at reunion or reset. It stays false during the
        /// fly and dissolve sequence so the shrinking body stays visible.
        /// </summary>
        public bool ShouldHideCompanionBody { get; private set; }
        public bool HasActiveSacrificeMark { get; private set; }
        public bool SacrificeMarkIsMergedPhase { get; private set; }
        /// <summary>
        /// Debug preview of the local sacrifice mark: 0 off, 1 merged phase, 2 sequence phase.
        /// </summary>
        public int DebugMarkPreviewMode { get; set; }

        /// <summary>
        /// One grab per run. No grab while merged, while a grip exists (including one lingering
        /// before despawn), or during the sacrifice sequence.
        /// </summary>
        public bool CanUseGripRescue =>
            !GripRescueUsedThisRun && !MergedWithPlayer && !_gripActive && !_sacrificeRunning;

        /// <summary>
        /// One sacrifice per run, and none while merged or while a sacrifice is already running.
        /// </summary>
        public bool CanSacrificeRevive =>
            !SacrificeReviveUsedThisRun && !MergedWithPlayer && !_sacrificeRunning;

        /// <summary>
        /// Stores the shared services and builds the banner and mark visual. It must run before
        /// Tick or any public hook.
        /// </summary>
        public void Initialize(CompanionConfig config, CompanionController owner, string pluginDir, ManualLogSource log)
        {
            _config = config;
            _owner = owner;
            // A null plugin directory becomes empty, so the asset paths for the custom visual
            // resolve relative to the working directory.
            _pluginDir = pluginDir ?? string.Empty;
            _log = log;
            _banner = new NativeBannerUI(log);
            _markVisual = new SacrificeMarkVisual(true);
        }

        /// <summary>
        /// Removes the grip objects (and the player's reference to the handle, if it is still this
        /// grip) before disposing the banner and mark visual.
        /// </summary>
        private void OnDestroy()
        {
            CleanupGrip();
            _markVisual?.Dispose();
            _markVisual = null;
            _banner?.Dispose();
            _banner = null;
        }

        /// <summary>
        /// Shows the text for 3.2 s. When there is no banner, or Show returns false, the text goes
        /// to the log instead. Blank text is dropped.
        /// </summary>
        public void ShowSubtleBanner(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            if (_banner == null || !_banner.Show(text, 3.2f))
            {
                _log?.LogInfo($"[Rescue] {text}");
            }
        }

        // ═══════════════════════════════════════════════════════════════════
        //  每帧驱动
        // ═══════════════════════════════════════════════════════════════════

        public void Tick(Character local, Camera mainCam, bool bridgeConnected, float dt)
        {
            // Per-frame driver. Banner timing and the bridge flag update even when there is no
            // local player, so hooks always see the latest connection state.
            _banner?.Tick();
            _lastBridgeConnected = bridgeConnected;
            if (local == null || local.data == null)
            {
                return;
            }

            // Run tracking goes first, so a reset takes effect before any grip, risk or collapse
            // logic reads the per-run flags.
            TrackRun(local);
            // Invincibility expiry and the mark are ticked before the early returns, so they keep
            // running during the sacrifice and while merged.
            TickInvincibility(local);
            TickSacrificeMark(local, mainCam, dt);

            // While the sacrifice runs, it owns the companion's body. Grip, risk and collapse
            // logic are skipped entirely.
            if (_sacrificeRunning)
            {
                TickSacrificeSequence(dt);
                return;
            }

            TickGrip(local, mainCam, dt);
            // While merged, no risk alert and no collapse episode is opened. The sacrifice cannot
            // be used again this run anyway.
            if (MergedWithPlayer)
            {
                return;
            }

            // The risk check runs before the collapse check. A collapse turns the risk logic off
            // through its passedOut early return.
            TickLethalRisk(local, bridgeConnected, dt);
            TickFatalCollapse(local, bridgeConnected);
        }

        /// <summary>
        /// A new run id, or the airport, resets the once-per-run rules and brings a merged
        /// companion back.
        /// </summary>
        private void TrackRun(Character local)
        {
            // In the airport, everything is reset only if there is something to reset. The run id
            // is then cleared, so the next run id is recorded as a first sighting without a second
            // reset.
            if (local.inAirport)
            {
                if (_armed || GripRescueUsedThisRun || SacrificeReviveUsedThisRun || MergedWithPlayer || _gripActive)
                {
                    ResetForNewRun(local, "airport");
                }
                _trackedRunId = string.Empty;
                return;
            }

            // A blank id, or the same id ignoring case, changes nothing. For example, tracked "A"
            // followed by "a" is no change, while "A" followed by "B" resets.
            string runId = CompanionBagPersistence.ResolveCurrentRunId();
            if (string.IsNullOrWhiteSpace(runId) || string.Equals(runId, _trackedRunId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // Coming from an empty tracked id (first run, or after the airport) only records the
            // id. Only a switch from one real id to another resets.
            bool hadRun = !string.IsNullOrEmpty(_trackedRunId);
            _trackedRunId = runId;
            if (hadRun)
            {
                ResetForNewRun(local, "new_run");
            }
        }

        /// <summary>
        /// Removes the grip, sends the companion back to Returning if it was in its grip state, and
        /// clears every arm, alert, decision and per-run flag. A merged or hidden companion is
        /// brought back in front of the player without a bubble.
        /// </summary>
        private void ResetForNewRun(Character local, string reason)
        {
            CleanupGrip();
            // Leaves the grip-rescue interaction state before flags are cleared, so the owner is
            // not left posed at a handle that no longer exists.
            if (_owner != null && _owner.InteractionState == CompanionInteractionState.GripRescue)
            {
                _owner.ExitGripRescueToReturning("neutral");
            }
            _armed = false;
            _riskAlertActive = false;
            _slideTime = 0f;
            _safeSince = -1f;
            _decision = SacrificeDecision.None;
            _fatalEpisodeOpen = false;
            _graceStartedAt = -1f;
            _sacrificeRunning = false;
            _sacrificeTarget = null;
            GripRescueUsedThisRun = false;
            SacrificeReviveUsedThisRun = false;
            if (MergedWithPlayer || ShouldHideCompanionBody)
            {
                MergedWithPlayer = false;
                ShouldHideCompanionBody = false;
                SetMark(local, false, false);
                OnCompanionRevealedInWorld?.Invoke();
                // Uses the flat look direction, or world forward when it is near zero. The
                // companion reappears 0.9 m ahead of the head and 0.35 m up.
                Vector3 look = local.data.lookDirection_Flat.sqrMagnitude > 0.001f ? local.data.lookDirection_Flat.normalized : Vector3.forward;
                _owner?.OnReunitedAtCampfire(local.Head + look * 0.9f + Vector3.up * 0.35f, false);
            }
            _log?.LogInfo($"[Rescue] 新一局/回到机场（{reason}），已重置抓手与牺牲复活的每局次数。");
        }

        // ═══════════════════════════════════════════════════════════════════
        //  高空致死攀爬预警与抓手触发
        // ═══════════════════════════════════════════════════════════════════

        private void TickLethalRisk(Character local, bool bridgeConnected, float dt)
        {
            // Runs three steps each frame: a one-time alert, the slide trigger that spawns the
            // grip, and the automatic disarm once the player is out of danger. The airport, death,
            // passing out or an active grip skips all three and zeroes the slide timer.
            CharacterData data = local.data;
            if (local.inAirport || data.dead || data.passedOut || data.fullyPassedOut || _gripActive)
            {
                _slideTime = 0f;
                return;
            }

            // Unscaled time keeps the throttle and the time windows in real seconds when
            // Time.timeScale changes.
            float now = Time.unscaledTime;
            bool climbing = data.isClimbingAnything;
            bool airborne = !data.isGrounded;
            if (climbing)
            {
                _lastClimbingAt = now;
            }

            // Risk is evaluated only while not grounded. On the ground the cached value becomes
            // null, so lethal is false on the next frames too.
            if (now >= _nextRiskEvalAt)
            {
                _nextRiskEvalAt = now + RiskEvalIntervalSec;
                // The estimator is told whether the companion's inventory gives auto-glider
                // protection.
                bool companionGlider = _owner != null && _owner.Inventory != null && _owner.Inventory.HasAutoGliderProtection;
                _lastRisk = airborne ? FallLethalityEstimator.Evaluate(local, companionGlider) : null;
            }
            // Lethal requires being airborne now as well as the cached verdict, so landing turns
            // it off at once even if the cache is up to 0.2 s old.
            bool lethal = airborne && _lastRisk != null && _lastRisk.IsLethal;
            float stamina = data.TotalStamina;

            // 预警：真实物理判定此刻摔落必死、且体力低于阈值时推送一次（直到安全后重置）。
            if (climbing && lethal && stamina <= _config.GripAlertStaminaThreshold.Value && !_riskAlertActive)
            {
                // The latch is set even offline, where nothing is sent. Offline, the alert
                // therefore stays quiet until the player has been out of danger for the hold time.
                _riskAlertActive = true;
                if (bridgeConnected)
                {
                    // Auto-arming needs the config switch, an unused grip, and arming not already
                    // done.
                    if (_config.GripAutoArmOnLethalRisk.Value && CanUseGripRescue && !_armed)
                    {
                        _armed = true;
                        _log?.LogInfo("[Rescue] 检测到高空致死攀爬风险，已自动开启抓手预备。");
                    }
                    // Built after any auto-arm, so the payload's GripRescueArmed and the summary
                    // reflect the new state.
                    ClimbLethalRiskPayload payload = BuildRiskPayload(local, _lastRisk!);
                    string summary =
                        $"玩家正在高空攀爬且体力仅剩 {stamina:P0}，此刻摔落预计致死（离地 {_lastRisk!.GroundClearanceMeters:F0}m）。" +
                        (_armed ? "临时抓手已自动预备，可用 peak_rescue 的 disarm 撤回或 grab 立即出手。" : "临时抓手未预备，可用 peak_rescue 的 arm 预备或 grab 立即出手。");
                    Emit("climb_lethal_risk", "high", summary, payload);
                }
            }

            // 出手：已预备（或离线自动兜底）时，力竭打叉后持续下滑 / 脱手坠落达到设定时长。
            bool recentlyClimbing = now - _lastClimbingAt <= RecentClimbWindowSec;
            // Sliding has two forms. One: still on the wall with stamina at or below 0.01. Two:
            // off the wall in the air, either within 1.5 s of climbing or falling faster than 1
            // m/s. Both need a lethal verdict.
            bool sliding = lethal && (
                (climbing && stamina <= OutOfStaminaEpsilon)
                || (!climbing && airborne && (recentlyClimbing || data.avarageVelocity.y < -1f)));
            // Offline with OfflineAutoGripRescue on, the grip fires without being armed.
            bool offlineAuto = !bridgeConnected && _config.OfflineAutoGripRescue.Value;
            // The slide must last without a break. For example, with a 0.3 s delay at 60 fps it
            // takes about 18 frames in a row; one frame without sliding starts the count again.
            if (sliding && (_armed || offlineAuto) && CanUseGripRescue)
            {
                _slideTime += dt;
                if (_slideTime >= Mathf.Max(0f, _config.GripTriggerSlideDelaySec.Value))
                {
                    // The trigger label records whether the player armed it or the offline auto
                    // mode fired it. Returning here skips the disarm step in the same frame.
                    StartGrip(local, _armed ? "armed" : "offline_auto");
                    return;
                }
            }
            else
            {
                _slideTime = 0f;
            }

            // 解除：持续稳站（脚下净空小且不再致死，或体力已恢复到 90% 以上）达到设定时长。
            bool safeNow = data.isGrounded && !climbing
                && (stamina >= SafeStaminaRatio
                    || ((_lastRisk == null || !_lastRisk.IsLethal)
                        && FallLethalityEstimator.MeasureGroundClearance(local, out _) <= _config.GripSafeClearanceKeepMeters.Value));
            // Out of danger means grounded, not climbing, and either at least 0.9 stamina, or no
            // lethal verdict with ground clearance within GripSafeClearanceKeepMeters. The
            // clearance raycast only runs when stamina is below 0.9.
            if (!safeNow)
            {
                _safeSince = -1f;
                return;
            }
            // The first frame out of danger stamps the start of the stretch. Any frame that is not
            // out of danger clears it above.
            if (_safeSince < 0f)
            {
                _safeSince = now;
            }
            // Only after a full unbroken stretch (for example, a 2 s hold) are arming and the
            // alert latch cleared, and only if one of them is set.
            if (now - _safeSince >= Mathf.Max(0f, _config.GripSafeDisarmHoldSec.Value) && (_armed || _riskAlertActive))
            {
                if (_armed)
                {
                    _armed = false;
                    _log?.LogInfo("[Rescue] 玩家已持续安全，自动关闭抓手预备。");
                }
                _riskAlertActive = false;
            }
        }

        /// <summary>
        /// Snapshot for the app's climb_lethal_risk event. Values are rounded to one or two
        /// decimals, and altitude comes from ReadAltitude rather than the estimator.
        /// </summary>
        private ClimbLethalRiskPayload BuildRiskPayload(Character local, FallRiskAssessment risk)
        {
            CharacterData data = local.data;
            return new ClimbLethalRiskPayload
            {
                Ascent = risk.Ascent,
                FallDamageMultiplier = Round2(risk.FallDamageMultiplier),
                AltitudeMeters = Round1(ReadAltitude(local)),
                GroundClearanceMeters = Round1(risk.GroundClearanceMeters),
                HitGround = risk.HitGround,
                Stamina = Round2(data.currentStamina),
                ExtraStamina = Round2(data.extraStamina),
                TotalStamina = Round2(data.TotalStamina),
                IsOutOfStamina = data.TotalStamina <= OutOfStaminaEpsilon,
                PermanentStatusSum = Round2(risk.PermanentStatusSum),
                PredictedFallInjury = Round2(risk.PredictedFallInjury),
                ProjectedPermanentSum = Round2(risk.ProjectedPermanentSum),
                EstimatedFallSeconds = Round2(risk.EstimatedFallSeconds),
                EstimatedImpactSpeed = Round2(risk.EstimatedImpactSpeed),
                GripRescueArmed = _armed,
                CanUseGripRescue = CanUseGripRescue,
                PlayerName = SafeName(local),
                Biome = StateSampler.ResolveBiomeName(),
                Segment = StateSampler.ResolveSegmentName(),
            };
        }

        // ═══════════════════════════════════════════════════════════════════
        //  临时抓手
        // ═══════════════════════════════════════════════════════════════════

        private void StartGrip(Character local, string trigger)
        {
            // Any older grip is removed first. The per-run use is spent here, before anything is
            // built, so a grab counts even if the player lets go at once.
            CleanupGrip();
            _armed = false;
            _slideTime = 0f;
            GripRescueUsedThisRun = true;

            // The wall normal is flattened and used only to turn the visual toward the wall.
            Vector3 wallOut = local.data.climbNormal;
            wallOut.y = 0f;
            // The handle sits 0.3 m above the head. With the anchor 0.85 m below the handle, the
            // player's centre is pulled to about 0.55 m below the head's starting height.
            Vector3 handlePos = local.Head + Vector3.up * 0.3f;

            _gripGo = new GameObject("PeakCompanion_GripHandle");
            _gripGo.transform.position = handlePos;
            _gripHandle = _gripGo.AddComponent<ClimbHandle>();
            // The tag's label stays blank, so the name patch shows "{0}'s Hand" in the current language.
            _gripTag = _gripGo.AddComponent<CompanionGripTag>();
            _gripAnchorGo = new GameObject("PeakCompanion_GripAnchor");
            // The player's centre hangs 0.85 m under the grip.
            _gripBasePos = handlePos - Vector3.up * 0.85f;
            _gripAnchorGo.transform.position = _gripBasePos;

            // Assigning the handle directly makes the player hang from it. Zeroing sinceGrounded
            // resets the time-since-ground counter in the same way FixedUpdate keeps doing.
            local.data.currentClimbHandle = _gripHandle;
            local.data.sinceGrounded = 0f;
            _gripChar = local;
            _gripActive = true;
            _gripHeld = true;
            _allowGripCancel = false;
            _gripStartedAt = Time.unscaledTime;
            // The first crack falls after GripStableSec, floored at zero, so a negative setting
            // cracks on the next tick.
            _nextCrackAt = _gripStartedAt + Mathf.Max(0f, _config.GripStableSec.Value);
            _cracks = 0;
            _gripDespawnAt = -1f;

            BuildGripVisual(local, wallOut);
            _owner?.EnterGripRescueState();
            // With dt of 1, the smoothing factor 1-exp(-18) is practically 1, so the companion
            // snaps to the handle instead of gliding there.
            PlaceCompanionAtGrip(local, 1f);

            string summary = Loc.F("{0}出手抓住了你的双手！", "{0} caught your hands!", Loc.Name);
            ShowSubtleBanner(summary);
            if (!_lastBridgeConnected && _config.EnableOfflineBubbles.Value)
            {
                _owner?.ShowRescueBubble(Loc.T("抓住了！别松手！", "Got you! Don't let go!"), "worried");
            }
            _log?.LogInfo($"[Rescue] 抓手出手（{trigger}）：挂点 {handlePos}，稳住 {_config.GripStableSec.Value:F1}s 后分 {CracksToBreak} 段风化。");
            // The time to crumble is stable time plus cracks times interval. For example, 2 s + 3
            // × 1.5 s gives 6.5 s.
            if (_lastBridgeConnected)
            {
                Emit("grip_rescue_outcome", "high",
                    $"伴侣已用临时抓手抓住坠落中的玩家（触发：{trigger}），约 {_config.GripStableSec.Value + CracksToBreak * _config.GripCrackIntervalSec.Value:F1} 秒后风化脱手。",
                    new Dictionary<string, object> { ["outcome"] = "grabbed", ["trigger"] = trigger, ["altitudeMeters"] = Round1(ReadAltitude(local)) });
            }
        }

        /// <summary>
        /// At least one crack, so a config value of zero or below still lets the grip break.
        /// </summary>
        private int CracksToBreak => Mathf.Max(1, _config.GripCracksToBreak.Value);

        /// <summary>
        /// While held, it checks whether the hang has ended, advances the cracks and keeps the
        /// companion at the handle. After release, it waits for _gripDespawnAt and then removes
        /// everything. The visual ticks in both phases.
        /// </summary>
        private void TickGrip(Character local, Camera mainCam, float dt)
        {
            if (!_gripActive)
            {
                return;
            }
            float now = Time.unscaledTime;

            if (_gripHeld)
            {
                Character? ch = _gripChar;
                // Invalid means the character is gone or dead. leftGrip means the player's handle
                // is no longer this one, for example after a jump or a wall grab that the cancel
                // hook let through.
                bool invalid = ch == null || ch.data == null || ch.data.dead;
                bool leftGrip = !invalid && ch!.data.currentClimbHandle != _gripHandle;
                bool landed = !invalid && ch!.data.isGrounded;
                if (invalid || leftGrip || landed || ch!.data.fullyPassedOut)
                {
                    // 玩家主动离开 / 落地 / 失去意识：挂点保留一段时间后消散。
                    ReleaseGripHold(expire: invalid || ch!.data.fullyPassedOut, "happy");
                    _log?.LogInfo(invalid ? "[Rescue] 抓手目标失效，已收手。" : "[Rescue] 玩家已离开临时抓手。");
                    EmitGripOutcome(invalid ? "target_lost" : (landed ? "landed" : "player_left"));
                    return;
                }

                // The interval is floored at 0.1 s. For example, stable 2 s, interval 1.5 s and 3
                // cracks give cracks at 2 s, 3.5 s and 5 s, and the third one breaks the grip.
                if (now >= _nextCrackAt)
                {
                    _cracks++;
                    _nextCrackAt = now + Mathf.Max(0.1f, _config.GripCrackIntervalSec.Value);
                    // The handle and the anchor sink together, so the hanging player drops with
                    // the crumbling grip.
                    _gripBasePos += Vector3.down * GripSinkPerCrackMeters;
                    if (_gripGo != null)
                    {
                        _gripGo.transform.position += Vector3.down * GripSinkPerCrackMeters;
                    }
                    if (_gripAnchorGo != null)
                    {
                        _gripAnchorGo.transform.position = _gripBasePos;
                    }
                    // The shake grows with each crack: 0.5, 0.65, 0.8 and so on. Any exception
                    // from the shake is swallowed so it cannot stop the grip.
                    try
                    {
                        if (GamefeelHandler.instance != null && _gripGo != null)
                        {
                            GamefeelHandler.instance.AddPerlinShakeProximity(_gripGo.transform.position, 0.35f + 0.15f * _cracks, 0.3f, 15f, 10f);
                        }
                    }
                    catch
                    {
                    }
                    _log?.LogInfo($"[Rescue] 抓手风化裂解 {_cracks}/{CracksToBreak}。");
                    if (_cracks >= CracksToBreak)
                    {
                        // 最后一段脱手，保留原生岩壁重抓。
                        BreakGrip(ch);
                        // BreakGrip releases the hold, so placing the companion is skipped this
                        // frame.
                        return;
                    }
                }

                // Done after the crack step, so the companion follows the handle's new, lower
                // position in the same frame.
                PlaceCompanionAtGrip(ch, dt);
            }
            else if (_gripDespawnAt > 0f && now >= _gripDespawnAt)
            {
                CleanupGrip();
                return;
            }

            // Runs during the linger too, where stress and flicker are both 1.
            TickGripVisual(mainCam, now, dt);
        }

        /// <summary>
        /// On every physics step while the player still hangs from this handle, pulls the player
        /// toward the anchor with GripHoldForce and keeps sinceGrounded at zero. It stops as soon
        /// as the player's handle changes or the grip is released.
        /// </summary>
        private void FixedUpdate()
        {
            if (!_gripActive || !_gripHeld || _gripAnchorGo == null || _gripChar == null || _gripChar.data == null)
            {
                return;
            }
            if (_gripChar.data.currentClimbHandle != _gripHandle || _gripChar.refs == null || _gripChar.refs.grabbing == null)
            {
                return;
            }
            _gripChar.refs.grabbing.EnviroGrab(_gripAnchorGo, GripHoldForce);
            _gripChar.data.sinceGrounded = 0f;
        }

        /// <summary>
        /// Marks the tag expired, lets the cancel through the hook, drops the player from the
        /// handle, then releases with expire set. CleanupGrip then runs on the next TickGrip.
        /// </summary>
        private void BreakGrip(Character ch)
        {
            if (_gripTag != null)
            {
                _gripTag.IsExpired = true;
            }
            // Must be set before CancelHandle, because the prefix hook reads it and would
            // otherwise keep the player hanging.
            _allowGripCancel = true;
            try
            {
                if (ch.refs != null && ch.refs.climbing != null && ch.data.currentClimbHandle == _gripHandle)
                {
                    // Goes through the climbing component, which also runs the game's own release.
                    // An exception is only logged, and the direct clear below still runs.
                    ch.refs.climbing.CancelHandle(true);
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning($"[Rescue] 抓手脱手异常: {ex.Message}");
            }
            if (ch.data != null && ch.data.currentClimbHandle == _gripHandle)
            {
                ch.data.currentClimbHandle = null;
            }
            ReleaseGripHold(expire: true, "worried");
            ShowSubtleBanner(Loc.T("临时抓手已风化脱手，快抓住岩壁！", "The grip has crumbled, grab the wall!"));
            _log?.LogInfo("[Rescue] 抓手风化完毕，已脱手（保留原生岩壁重抓）。");
            EmitGripOutcome("crumbled");
        }

        /// <summary>
        /// Ends the hold and sends the companion back. An expired grip vanishes at once; a grip
        /// the player left stays grabbable for GripDespawnAfterReleaseSec.
        /// </summary>
        private void ReleaseGripHold(bool expire, string expression)
        {
            // Hanging ends here. From now on TickGrip only waits for the despawn time.
            _gripHeld = false;
            if (_gripTag != null && expire)
            {
                _gripTag.IsExpired = true;
            }
            // An expired grip despawns on the next tick. A grip the player left stays grabbable
            // for the delay, for example 3 s, floored at zero.
            _gripDespawnAt = expire ? Time.unscaledTime : Time.unscaledTime + Mathf.Max(0f, _config.GripDespawnAfterReleaseSec.Value);
            _owner?.ExitGripRescueToReturning(expression);
        }

        /// <summary>
        /// Sent only while online. The summary is chosen by outcome; any outcome not listed, such
        /// as target_lost, uses the default text.
        /// </summary>
        private void EmitGripOutcome(string outcome)
        {
            if (!_lastBridgeConnected)
            {
                return;
            }
            Emit("grip_rescue_outcome", "normal", outcome switch
            {
                "crumbled" => "临时抓手已风化脱手，玩家需自行抓住岩壁。",
                "landed" => "玩家已安全落脚，临时抓手收回。",
                "player_left" => "玩家已主动离开临时抓手。",
                _ => "临时抓手目标失效，已收回。",
            }, new Dictionary<string, object> { ["outcome"] = outcome, ["cracks"] = _cracks, ["cracksToBreak"] = CracksToBreak });
        }

        /// <summary>
        /// The companion is placed 0.45 m above the handle and 0.25 m out from the wall. The away
        /// direction falls back from the flattened climb normal to the reversed look direction to
        /// world back.
        /// </summary>
        private void PlaceCompanionAtGrip(Character? ch, float dt)
        {
            if (_owner == null || _gripGo == null)
            {
                return;
            }
            Vector3 handle = _gripGo.transform.position;
            Vector3 away = ch != null && ch.data != null ? ch.data.climbNormal : Vector3.zero;
            away.y = 0f;
            if (away.sqrMagnitude < 0.001f && ch != null && ch.data != null)
            {
                away = -ch.data.lookDirection_Flat;
            }
            if (away.sqrMagnitude < 0.001f)
            {
                away = Vector3.back;
            }
            away.Normalize();
            Vector3 target = handle + Vector3.up * 0.45f + away * 0.25f;
            Transform body = _owner.transform;
            // Smoothing is frame-rate independent. At 60 fps, 1-exp(-18/60) moves about 26% of the
            // remaining distance each frame.
            body.position = Vector3.Lerp(body.position, target, 1f - Mathf.Exp(-18f * Mathf.Max(0.0001f, dt)));
            // With no character, the companion faces the wall (-away) instead of the player's
            // head.
            Vector3 look = ch != null ? ch.Head - body.position : -away;
            look.y = 0f;
            if (look.sqrMagnitude > 0.001f)
            {
                body.rotation = Quaternion.LookRotation(look.normalized, Vector3.up);
            }
        }

        /// <summary>
        /// GripVisualMode: native_golden (the game's hand, golden), custom (models/TrueFormGripGlb,
        /// else assets/TrueFormGripImage) or light_wings (two light wings).
        /// </summary>
        private void BuildGripVisual(Character local, Vector3 wallOut)
        {
            // The visual root is parented to the handle, so it sinks with each crack. Custom falls
            // back to the golden hand when it fails, the golden hand falls back to light wings,
            // and an unknown mode gets the golden hand.
            if (_gripGo == null)
            {
                return;
            }
            _gripVisualRoot = new GameObject("PeakCompanion_GripVisual");
            _gripVisualRoot.transform.SetParent(_gripGo.transform, false);
            // Faces into the wall when the normal is usable, otherwise along the player's flat
            // look.
            Vector3 face = wallOut.sqrMagnitude > 0.001f ? -wallOut.normalized : local.data.lookDirection_Flat;
            if (face.sqrMagnitude > 0.001f)
            {
                _gripVisualRoot.transform.rotation = Quaternion.LookRotation(face.normalized, Vector3.up);
            }

            // Mode matching ignores case and surrounding spaces. A null setting matches no mode
            // and gets the golden hand.
            string mode = (_config.GripVisualMode.Value ?? string.Empty).Trim().ToLowerInvariant();
            if (mode == "custom" && TryBuildCustomGripVisual())
            {
                return;
            }
            if (mode == "light_wings")
            {
                BuildLightWings();
                return;
            }
            _goldenVisual = new NativeGoldenGripVisual(_log);
            if (!_goldenVisual.Build(_gripVisualRoot.transform, local))
            {
                _goldenVisual.Dispose();
                _goldenVisual = null;
                BuildLightWings();
            }
        }

        /// <summary>
        /// Tries a GLB from the plugin's models folder at scale 0.45 first, then a PNG from assets
        /// on a quad. Returns false, so the caller uses the golden hand, when neither loads or
        /// anything throws.
        /// </summary>
        private bool TryBuildCustomGripVisual()
        {
            try
            {
                string glbName = _config.TrueFormGripGlb.Value;
                string modelsDir = Path.Combine(_pluginDir, "models");
                if (!string.IsNullOrWhiteSpace(glbName) && File.Exists(Path.Combine(modelsDir, glbName)))
                {
                    _customGlbVisual = new GlbVisualLoader(modelsDir, glbName, _log);
                    if (_customGlbVisual.Build(_gripVisualRoot!.transform, 0.45f))
                    {
                        return true;
                    }
                    _customGlbVisual.Dispose();
                    _customGlbVisual = null;
                }

                string pngName = _config.TrueFormGripImage.Value;
                string pngPath = Path.Combine(Path.Combine(_pluginDir, "assets"), pngName ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(pngName) && File.Exists(pngPath))
                {
                    // The 2×2 texture is only a placeholder. LoadImage resizes it to the file's
                    // size.
                    _gripTexture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    if (ImageConversion.LoadImage(_gripTexture, File.ReadAllBytes(pngPath), false))
                    {
                        GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                        quad.name = "TrueFormGrip";
                        // Colliders are removed so the quad cannot block or catch the player.
                        ShaderHelper.StripAllColliders(quad);
                        quad.transform.SetParent(_gripVisualRoot!.transform, false);
                        // The quad is 0.6 m high, and its width follows the image. For example, a
                        // 512×256 image gives 1.2 × 0.6 m.
                        float aspect = _gripTexture.height > 0 ? (float)_gripTexture.width / _gripTexture.height : 1f;
                        quad.transform.localScale = new Vector3(0.6f * aspect, 0.6f, 1f);
                        _gripMaterial = ShaderHelper.CreateTransparentTextureMaterial(_gripTexture, _log);
                        Renderer r = quad.GetComponent<Renderer>();
                        if (r != null && _gripMaterial != null)
                        {
                            r.sharedMaterial = _gripMaterial;
                        }
                        _gripBillboard = quad.transform;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning($"[Rescue] 自定义抓手外观加载失败，改用原版金色手: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Two gold quads mirrored at x ±0.32, tilted ±24°, sharing one material. CleanupGrip
        /// destroys that material.
        /// </summary>
        private void BuildLightWings()
        {
            if (_gripVisualRoot == null)
            {
                return;
            }
            Color gold = new Color(1f, 0.82f, 0.36f, 1f);
            _gripMaterial = ShaderHelper.CreateOpaqueMaterial(gold, gold, _log);
            for (int side = -1; side <= 1; side += 2)
            {
                GameObject wing = GameObject.CreatePrimitive(PrimitiveType.Quad);
                wing.name = side < 0 ? "LightWingL" : "LightWingR";
                ShaderHelper.StripAllColliders(wing);
                wing.transform.SetParent(_gripVisualRoot.transform, false);
                wing.transform.localPosition = new Vector3(0.32f * side, 0.05f, 0f);
                wing.transform.localRotation = Quaternion.Euler(0f, 0f, 24f * side);
                wing.transform.localScale = new Vector3(0.55f, 0.16f, 1f);
                Renderer r = wing.GetComponent<Renderer>();
                if (r != null && _gripMaterial != null)
                {
                    r.sharedMaterial = _gripMaterial;
                }
            }
        }

        private void TickGripVisual(Camera mainCam, float now, float dt)
        {
            // Stress rises crack by crack; the last crack's interval flickers.
            float stress = _gripHeld ? Mathf.Clamp01((float)_cracks / CracksToBreak) : 1f;
            // With 3 cracks to break, stress runs 0, 0.33, 0.67 and flicker turns to 0.6 from the
            // second crack. With 1 crack, flicker is 0.6 from the start. After release, both are
            // 1.
            float flicker = _gripHeld && _cracks >= CracksToBreak - 1 ? 0.6f : (_gripHeld ? 0f : 1f);
            _goldenVisual?.UpdateVisual(stress, flicker, now, dt);
            _customGlbVisual?.Tick(dt, Vector3.zero, mainCam);
            if (_gripBillboard != null && mainCam != null)
            {
                // Keeps the image quad lined up with the line from the camera as both move.
                _gripBillboard.rotation = Quaternion.LookRotation(_gripBillboard.position - mainCam.transform.position, Vector3.up);
            }
        }

        /// <summary>
        /// Can be called at any time and repeatedly, since every object is checked for null and
        /// every field is reset. The player's handle is cleared only if it is still this grip's
        /// handle.
        /// </summary>
        private void CleanupGrip()
        {
            if (_gripChar != null && _gripChar.data != null && _gripHandle != null && _gripChar.data.currentClimbHandle == _gripHandle)
            {
                _gripChar.data.currentClimbHandle = null;
            }
            _goldenVisual?.Dispose();
            _goldenVisual = null;
            _customGlbVisual?.Dispose();
            _customGlbVisual = null;
            if (_gripMaterial != null)
            {
                Destroy(_gripMaterial);
                _gripMaterial = null;
            }
            if (_gripTexture != null)
            {
                Destroy(_gripTexture);
                _gripTexture = null;
            }
            _gripBillboard = null;
            if (_gripVisualRoot != null)
            {
                Destroy(_gripVisualRoot);
                _gripVisualRoot = null;
            }
            if (_gripGo != null)
            {
                Destroy(_gripGo);
                _gripGo = null;
            }
            if (_gripAnchorGo != null)
            {
                Destroy(_gripAnchorGo);
                _gripAnchorGo = null;
            }
            _gripHandle = null;
            _gripTag = null;
            _gripChar = null;
            _gripActive = false;
            _gripHeld = false;
            _allowGripCancel = false;
            _gripDespawnAt = -1f;
        }

        /// <summary>
        /// Plugin hook (CharacterClimbing.CancelHandle prefix on a companion grip): true keeps the
        /// player hanging. A jump, or a wall grab with stamina to climb, lets go.
        /// </summary>
        public bool ShouldBlockAccidentalGripCancel(Character character, bool grabWall)
        {
            // Lets the cancel through unless this character is hanging from a live, unbroken grip,
            // or BreakGrip is doing the cancelling.
            if (!_gripActive || !_gripHeld || _allowGripCancel || character == null || character != _gripChar)
            {
                return false;
            }
            if (_gripTag == null || _gripTag.IsExpired || character.data == null)
            {
                return false;
            }
            // A jump always releases the grip.
            if (character.input != null && character.input.jumpWasPressed)
            {
                return false;
            }
            // A wall grab releases only with more than 0.05 stamina. For example, grabbing the
            // wall at 0.02 keeps the player hanging.
            bool canClimbWall = grabWall && character.data.TotalStamina > 0.05f;
            return !canClimbWall;
        }

        // ═══════════════════════════════════════════════════════════════════
        //  peak_rescue：arm / disarm / grab / 牺牲决策
        // ═══════════════════════════════════════════════════════════════════

        public bool TryArmGripRescue(out string feedback)
        {
            // Arming needs a player in a run and an unused grip. The feedback text is returned to
            // the app.
            Character local = StateSampler.TryGetLocalCharacter();
            if (local == null || local.data == null || local.inAirport)
            {
                feedback = "当前不在局内，无法开启抓手预备。";
                return false;
            }
            if (!CanUseGripRescue)
            {
                feedback = GripRescueUsedThisRun ? "本局的临时抓手已经用过了。" : "伴侣当前无法预备抓手（已合体或正在救援）。";
                return false;
            }
            _armed = true;
            // Restarting the out-of-danger stretch means a player who is already out of danger is
            // disarmed only after a full new hold.
            _safeSince = -1f;
            _log?.LogInfo("[Rescue] 桌宠开启抓手预备。");
            feedback = "已开启抓手预备：玩家力竭下滑时会自动出手。";
            return true;
        }

        public bool TryDisarmGripRescue(out string feedback)
        {
            // Always succeeds. It also drops any slide progress, so an offline auto trigger starts
            // counting again from zero.
            bool was = _armed;
            _armed = false;
            _slideTime = 0f;
            _log?.LogInfo("[Rescue] 桌宠撤回抓手预备。");
            feedback = was ? "已撤回抓手预备。" : "抓手预备本来就未开启。";
            return true;
        }

        public bool TryGrabNow(out string feedback)
        {
            // A grab on demand skips the lethal check and arming, but refuses a grounded, dead or
            // fully passed-out player.
            Character local = StateSampler.TryGetLocalCharacter();
            if (local == null || local.data == null || local.inAirport)
            {
                feedback = "当前不在局内，无法出手。";
                return false;
            }
            if (local.data.dead || local.data.fullyPassedOut)
            {
                feedback = "玩家已倒下，抓手无法生效。";
                return false;
            }
            if (!CanUseGripRescue)
            {
                feedback = GripRescueUsedThisRun ? "本局的临时抓手已经用过了。" : "伴侣当前无法出手（已合体或正在救援）。";
                return false;
            }
            if (local.data.isGrounded)
            {
                feedback = "玩家正站在地面上，不需要抓手。";
                return false;
            }
            StartGrip(local, "ai_grab");
            feedback = "已出手抓住玩家。";
            return true;
        }

        /// <summary>
        /// The app's answer to a fatal collapse: true runs the sacrifice revive, false lets the
        /// death through at once.
        /// </summary>
        public bool TryResolveSacrificeDecision(bool sacrifice, out string feedback)
        {
            // A refusal needs no player and always succeeds. It also marks Declined when nothing
            // was pending, which stops petrify interception until the collapse ends.
            Character local = StateSampler.TryGetLocalCharacter();
            if (!sacrifice)
            {
                bool wasPending = _decision == SacrificeDecision.Awaiting;
                _decision = SacrificeDecision.Declined;
                _graceStartedAt = -1f;
                _log?.LogInfo("[Rescue] 桌宠决定不牺牲，死亡缓冲已放行。");
                feedback = wasPending ? "已放弃牺牲复活，死亡倒计时不再缓冲。" : "当前没有等待中的牺牲决策。";
                return true;
            }
            if (local == null || local.data == null)
            {
                feedback = "当前不在局内。";
                return false;
            }
            if (!CanSacrificeRevive)
            {
                feedback = SacrificeReviveUsedThisRun ? "本局的牺牲复活已经用过了（篝火重逢前不可再用）。" : "伴侣当前无法牺牲复活。";
                return false;
            }
            if (local.data.dead)
            {
                feedback = "玩家已经死亡，来不及牺牲复活了。";
                return false;
            }
            // An acceptance needs the player to be collapsed now, or a decision to be pending.
            bool collapsed = local.data.passedOut || local.data.fullyPassedOut || local.data.shouldPetrify;
            if (!collapsed && _decision != SacrificeDecision.Awaiting)
            {
                feedback = "玩家没有处于致命倒地状态，无需牺牲。";
                return false;
            }
            StartSacrificeSequence(local, "ai_decision");
            feedback = "伴侣开始牺牲复活，与玩家合为一体。";
            return true;
        }

        // ═══════════════════════════════════════════════════════════════════
        //  真性死亡决策缓冲
        // ═══════════════════════════════════════════════════════════════════

        private void TickFatalCollapse(Character local, bool bridgeConnected)
        {
            // Closes the episode and resets the decision to None once the player is no longer
            // collapsed or is in the airport. While collapsed, at most one episode opens per
            // collapse, and only for a permanent_fatal diagnosis.
            CharacterData data = local.data;
            bool collapsed = (data.passedOut || data.fullyPassedOut || data.shouldPetrify) && !data.dead;
            if (!collapsed || local.inAirport)
            {
                if (_fatalEpisodeOpen || _decision != SacrificeDecision.None)
                {
                    if (_decision == SacrificeDecision.Awaiting)
                    {
                        _log?.LogInfo("[Rescue] 玩家已脱离致命倒地，取消等待中的牺牲决策。");
                    }
                    _fatalEpisodeOpen = false;
                    _decision = SacrificeDecision.None;
                    _graceStartedAt = -1f;
                }
                return;
            }
            // Once an episode is open, no further diagnosis runs until it closes.
            if (_fatalEpisodeOpen || Time.unscaledTime < _nextCollapseEvalAt)
            {
                return;
            }
            _nextCollapseEvalAt = Time.unscaledTime + CollapseEvalIntervalSec;

            CollapseDiagnosisDto diag = Diagnose(local, out AfflictionSnapshot aff);
            if (diag.Kind != "permanent_fatal")
            {
                return;
            }

            _fatalEpisodeOpen = true;
            bool canSacrifice = CanSacrificeRevive;
            if (bridgeConnected)
            {
                // The decision waits for an answer only when the sacrifice is still available. The
                // event is sent either way, with a reason text that says whether the sacrifice can
                // be used.
                if (canSacrifice)
                {
                    _decision = SacrificeDecision.Awaiting;
                    _graceStartedAt = -1f;
                }
                FatalCollapsePayload payload = BuildFatalPayload(local, diag, aff, "permanent_fatal");
                Emit("fatal_collapse", "high", payload.Reason, payload);
                _log?.LogInfo($"[Rescue] 玩家真性致命倒地，已推送牺牲决策（可牺牲={canSacrifice}，缓冲 {_config.SacrificeDecisionGraceSec.Value:F0}s）。");
            }
            else
            {
                // Offline, this only logs. The automatic sacrifice starts in
                // ApplySacrificeDecisionGrace once the death timer is late enough.
                _log?.LogInfo($"[Rescue] 离线：玩家真性致命倒地（自动牺牲={_config.OfflineAutoSacrificeRevive.Value && canSacrifice}）。");
            }
        }

        /// <summary>
        /// Temporary status is the total minus the permanent part, floored at zero. For example,
        /// 1.4 total and 0.9 permanent gives 0.5. Missing afflictions give an empty snapshot.
        /// </summary>
        private CollapseDiagnosisDto Diagnose(Character local, out AfflictionSnapshot aff)
        {
            CharacterAfflictions? afflictions = local.refs != null ? local.refs.afflictions : null;
            aff = afflictions != null ? StateSampler.ReadAfflictions(afflictions) : new AfflictionSnapshot();
            float permanentSum = FallLethalityEstimator.ComputePermanentStatusSum(local);
            float tempSum = Mathf.Max(0f, aff.StatusSum - permanentSum);
            return StatusTrendAnalyzer.Shared.BuildCollapseDiagnosis(local, aff, permanentSum, tempSum);
        }

        /// <summary>
        /// Builds the event data from the diagnosis and afflictions, plus checkpoint and teammate
        /// context. Reason is written last so it can use the final RemainingSeconds and grace
        /// values.
        /// </summary>
        private FatalCollapsePayload BuildFatalPayload(Character local, CollapseDiagnosisDto diag, AfflictionSnapshot aff, string triggerKind)
        {
            var payload = new FatalCollapsePayload
            {
                AltitudeMeters = Round1(ReadAltitude(local)),
                IsTrueDeath = diag.Kind == "permanent_fatal",
                RemainingSeconds = diag.RemainingSeconds,
                DecisionGraceSeconds = Mathf.Max(0f, _config.SacrificeDecisionGraceSec.Value),
                DeathTimer = diag.DeathTimer,
                HasMeaningfulTempStatuses = diag.HasMeaningfulTempStatuses,
                PermanentStatusSum = diag.PermanentStatusSum,
                TempStatusSum = diag.TempStatusSum,
                StatusSumDeltaPerSec = diag.StatusSumDeltaPerSec,
                TempStatusDeltaPerSec = diag.TempStatusDeltaPerSec,
                EstimatedRecoverSeconds = diag.EstimatedRecoverSeconds,
                WillZombify = local.refs != null && local.refs.afflictions != null && local.refs.afflictions.willZombify,
                ShouldPetrify = local.data.shouldPetrify,
                CanSacrificeRevive = CanSacrificeRevive,
                SacrificeAlreadyUsedThisRun = SacrificeReviveUsedThisRun,
                PlayerName = SafeName(local),
                Biome = StateSampler.ResolveBiomeName(),
                Segment = StateSampler.ResolveSegmentName(),
                TriggerKind = triggerKind,
                StatusTrend = diag.StatusTrend,
                TempStatusTrend = diag.TempStatusTrend,
                Afflictions = aff,
            };

            try
            {
                // Any exception leaves HasCheckpointFlag at its default.
                payload.HasCheckpointFlag = UnityEngine.Object.FindObjectsByType<CheckpointFlag>(FindObjectsSortMode.None).Length > 0;
            }
            catch
            {
            }

            float? nearest = null;
            foreach (Character ch in Character.AllCharacters)
            {
                // Skips empty slots, the local player, dead characters and bots.
                if (ch == null || ch == local || ch.data == null || ch.data.dead || ch.isBot)
                {
                    continue;
                }
                float dist = Vector3.Distance(local.Center, ch.Center);
                payload.AliveTeammates.Add(new AliveTeammateHintDto
                {
                    DistanceMeters = Round1(dist),
                    AltitudeMeters = Round1(ReadAltitude(ch)),
                    Name = SafeName(ch),
                    ActorNumber = ch.photonView != null ? ch.photonView.OwnerActorNr : -1,
                });
                if (!nearest.HasValue || dist < nearest.Value)
                {
                    nearest = dist;
                }
            }
            // Null when there is no living teammate, rather than zero.
            payload.NearestAliveTeammateMeters = nearest.HasValue ? Round1(nearest.Value) : (float?)null;

            payload.Reason = payload.CanSacrificeRevive
                ? $"玩家已进入真性死亡倒计时（剩余约 {payload.RemainingSeconds:F0} 秒），普通救治无效。可通过 peak_rescue 决策是否让伴侣牺牲复活（每局 1 次，直至下一篝火重逢）；倒计时将尽时最多再等待 {payload.DecisionGraceSeconds:F0} 秒，超时或拒绝即放行死亡。"
                : $"玩家已进入真性死亡倒计时（剩余约 {payload.RemainingSeconds:F0} 秒），本局牺牲复活已不可用。";
            return payload;
        }

        /// <summary>
        /// Plugin hook, every physics step of the local player: near the end of a fatal countdown
        /// the death timer is held for up to SacrificeDecisionGraceSec while the app decides;
        /// offline, the sacrifice starts on its own in the last seconds.
        /// </summary>
        public void ApplySacrificeDecisionGrace(Character character)
        {
            // The death timer rises toward 1 at death. Holding means clamping it below 1. For
            // example, on a 10 s countdown with a 5 s grace, it reaches 0.97 at 9.7 s, is pinned
            // for 5 s, and then death follows about 0.3 s later.
            if (character == null || character.data == null || character.data.dead)
            {
                return;
            }
            CharacterData data = character.data;
            if (_sacrificeRunning)
            {
                // During the sacrifice, the timer is capped so the player cannot die mid-sequence.
                data.deathTimer = Mathf.Min(data.deathTimer, GraceHoldDeathTimer);
                return;
            }
            if (!(data.passedOut || data.fullyPassedOut || data.shouldPetrify))
            {
                return;
            }

            if (!_lastBridgeConnected)
            {
                // Offline, this needs an open episode, the switch, an available sacrifice and a
                // late enough timer. The start happens on the first physics step that meets all
                // four.
                if (_fatalEpisodeOpen && _config.OfflineAutoSacrificeRevive.Value && CanSacrificeRevive
                    && data.deathTimer >= OfflineAutoSacrificeDeathTimer)
                {
                    StartSacrificeSequence(character, "offline_auto");
                    data.deathTimer = Mathf.Min(data.deathTimer, GraceHoldDeathTimer);
                }
                return;
            }

            // Online, it acts only on a pending decision whose timer has reached the hold point.
            // Below that point the countdown runs normally.
            if (_decision != SacrificeDecision.Awaiting || data.deathTimer < GraceHoldDeathTimer)
            {
                return;
            }
            if (HoldForDecision())
            {
                data.deathTimer = GraceHoldDeathTimer;
            }
        }

        /// <summary>
        /// Starts the grace wait on first use; false once the wait has run out (the decision is
        /// then marked timed out).
        /// </summary>
        private bool HoldForDecision()
        {
            // A grace of zero or less times out on the first call, so the hold never pins the
            // timer.
            if (_decision != SacrificeDecision.Awaiting)
            {
                return false;
            }
            float now = Time.time;
            if (_graceStartedAt < 0f)
            {
                _graceStartedAt = now;
                _log?.LogInfo($"[Rescue] 死亡倒计时将尽，最多缓冲 {_config.SacrificeDecisionGraceSec.Value:F0}s 等待桌宠决策。");
            }
            if (now - _graceStartedAt < Mathf.Max(0f, _config.SacrificeDecisionGraceSec.Value))
            {
                return true;
            }
            _decision = SacrificeDecision.TimedOut;
            _log?.LogInfo("[Rescue] 牺牲决策缓冲超时，放行死亡。");
            return false;
        }

        /// <summary>
        /// Plugin hook (Character.DieInstantly prefix, local, not a kill plane): true skips the
        /// death while the sacrifice runs or a decision is pending inside its grace. A petrify
        /// death with no decision yet opens one (online) or starts the sacrifice (offline).
        /// </summary>
        public bool ShouldInterceptPetrifyDeath(Character character)
        {
            // Checked in this order: a running sacrifice always blocks death, and a pending
            // decision blocks it only within its grace. Otherwise a petrify death may be
            // intercepted only if the sacrifice is available and no refusal or timeout ended this
            // collapse.
            if (character == null || character.data == null || !character.IsLocal)
            {
                return false;
            }
            if (_sacrificeRunning)
            {
                return true;
            }
            if (_decision == SacrificeDecision.Awaiting)
            {
                return HoldForDecision();
            }
            if (!character.data.shouldPetrify || !CanSacrificeRevive || character.inAirport
                || _decision == SacrificeDecision.Declined || _decision == SacrificeDecision.TimedOut)
            {
                return false;
            }

            if (!_lastBridgeConnected)
            {
                if (!_config.OfflineAutoSacrificeRevive.Value)
                {
                    return false;
                }
                // Offline, the sacrifice starts here with no episode or event.
                StartSacrificeSequence(character, "offline_petrify");
                return true;
            }

            // Opening the episode here stops TickFatalCollapse from opening a second one for the
            // same collapse.
            _fatalEpisodeOpen = true;
            _decision = SacrificeDecision.Awaiting;
            _graceStartedAt = -1f;
            CollapseDiagnosisDto diag = Diagnose(character, out AfflictionSnapshot aff);
            FatalCollapsePayload payload = BuildFatalPayload(character, diag, aff, "petrify");
            payload.IsTrueDeath = true;
            payload.RemainingSeconds = 0f;
            Emit("fatal_collapse", "high", payload.Reason, payload);
            _log?.LogInfo("[Rescue] 拦截石化死亡，等待桌宠牺牲决策。");
            // Returns true because this first call starts the grace, unless the grace is zero or
            // less.
            return HoldForDecision();
        }

        /// <summary>
        /// Plugin hook (Character.RPCA_PassOut postfix, local): a new collapse is diagnosed on the
        /// next tick without waiting for the throttle.
        /// </summary>
        public void NotifyLocalPlayerPassedOut(Character character)
        {
            // Setting the next evaluation to zero makes the next Tick diagnose at once. Arming is
            // also dropped.
            if (character == null || !character.IsLocal)
            {
                return;
            }
            _nextCollapseEvalAt = 0f;
            _armed = false;
            _log?.LogInfo("[Rescue] 本地玩家昏迷。");
        }

        // ═══════════════════════════════════════════════════════════════════
        //  牺牲复活与合体
        // ═══════════════════════════════════════════════════════════════════

        private void StartSacrificeSequence(Character local, string trigger)
        {
            // Ignored when a sacrifice is already running or has been used. Any grip is removed so
            // it cannot hold the player during the sequence.
            if (_sacrificeRunning || !CanSacrificeRevive)
            {
                return;
            }
            if (_gripActive)
            {
                CleanupGrip();
            }
            _sacrificeRunning = true;
            _sacrificeStartedAt = Time.unscaledTime;
            _sacrificeTarget = local;
            _sacrificeTrigger = trigger;
            // Accepted stops the grace hold and petrify interception. The running flag now makes
            // both hooks block death.
            _decision = SacrificeDecision.Accepted;
            _graceStartedAt = -1f;
            _armed = false;
            // The per-run use is spent at the start, so an aborted sequence still uses it up.
            SacrificeReviveUsedThisRun = true;
            ShouldHideCompanionBody = false;
            SetMark(local, true, false);
            if (!_lastBridgeConnected && _config.EnableOfflineBubbles.Value)
            {
                _owner?.ShowRescueBubble(Loc.T("换我来守护你……", "Let me protect you this time..."), "worried");
            }
            _log?.LogInfo($"[Rescue] 牺牲复活开始（{trigger}）。");
        }

        /// <summary>
        /// Three phases, timed from the start: fly to a point 0.3 m above the centre, dissolve
        /// toward the centre while shrinking, then complete. If the target or owner is lost, the
        /// sequence stops without reviving.
        /// </summary>
        private void TickSacrificeSequence(float dt)
        {
            Character? local = _sacrificeTarget;
            if (local == null || local.data == null || _owner == null)
            {
                _sacrificeRunning = false;
                return;
            }
            float t = Time.unscaledTime - _sacrificeStartedAt;
            Transform body = _owner.transform;
            Vector3 chest = local.Center + Vector3.up * 0.3f;
            if (t < SacrificeFlySec)
            {
                // At 60 fps, 1-exp(-6/60) covers about 9.5% of the remaining distance per frame.
                body.position = Vector3.Lerp(body.position, chest, 1f - Mathf.Exp(-6f * Mathf.Max(0.0001f, dt)));
                return;
            }
            if (t < SacrificeFlySec + SacrificeDissolveSec)
            {
                // k runs 0 to 1 over the dissolve. For example, at t = 1.9 s, k is 0.5 and the
                // scale is 0.625.
                float k = Mathf.Clamp01((t - SacrificeFlySec) / SacrificeDissolveSec);
                body.position = Vector3.Lerp(body.position, local.Center, 1f - Mathf.Exp(-10f * Mathf.Max(0.0001f, dt)));
                _owner.SetVisualScaleMultiplier(Mathf.Lerp(1f, 0.25f, k));
                return;
            }
            CompleteSacrifice(local);
        }

        /// <summary>
        /// Revives the player where they lie, grants timed invincibility, moves the owner into its
        /// merged state, hides the body and switches the mark to its merged phase.
        /// </summary>
        private void CompleteSacrifice(Character local)
        {
            _sacrificeRunning = false;
            _sacrificeTarget = null;
            ShouldHideCompanionBody = true;

            Vector3 revivePos = local.transform.position;
            try
            {
                if (local.photonView != null)
                {
                    // With a photon view, the revive goes to all clients. Without one, it is
                    // called locally. Either exception is only logged.
                    local.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, revivePos, false, -1);
                }
                else
                {
                    local.RPCA_ReviveAtPosition(revivePos, false, -1);
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning($"[Rescue] 牺牲复活 RPC 异常: {ex.Message}");
            }

            float invincibleSec = CompanionBalancePolicy.Resolve(_config).SacrificeInvincibilitySec;
            // Invincibility is set through the estimator's reflected field, when one exists.
            // TickInvincibility clears it once _invincibleUntil passes.
            if (invincibleSec > 0f && FallLethalityEstimator.IsInvincibleField != null)
            {
                try
                {
                    FallLethalityEstimator.IsInvincibleField.SetValue(local.data, true);
                    _invincibleUntil = Time.unscaledTime + invincibleSec;
                }
                catch
                {
                }
            }

            Vector3 look = local.data.lookDirection_Flat.sqrMagnitude > 0.001f ? local.data.lookDirection_Flat.normalized : Vector3.forward;
            string droppedName = string.Empty;
            // droppedName is whatever bag item the owner reports as dropped, or stays empty.
            _owner?.EnterMergedWithPlayerState(local.Center + look * 0.65f + Vector3.up * 0.35f, true, out droppedName);
            MergedWithPlayer = true;
            SetMark(local, true, true);
            OnCompanionVanishedInWorld?.Invoke();

            ShowSubtleBanner(Loc.F("{0}与你合为一体，直到下一处篝火重逢", "{0} has merged with you until the next campfire", Loc.Name));
            _log?.LogInfo($"[Rescue] 牺牲复活完成（{_sacrificeTrigger}），伴侣已与玩家合体{(string.IsNullOrEmpty(droppedName) ? string.Empty : $"，背包物品「{droppedName}」已掉落")}。");
            if (_lastBridgeConnected)
            {
                Emit("sacrifice_revived", "high",
                    "伴侣已牺牲自己复活玩家并与其合为一体，下一处篝火点燃时重逢。" + (string.IsNullOrEmpty(droppedName) ? string.Empty : $"背包里的「{droppedName}」已掉落在玩家身旁。"),
                    new Dictionary<string, object> { ["trigger"] = _sacrificeTrigger, ["droppedBagItem"] = droppedName, ["invincibleSec"] = invincibleSec });
            }
        }

        /// <summary>
        /// Runs every Tick, including while merged, and clears the invincibility field once the
        /// time is up. It does nothing while none is pending.
        /// </summary>
        private void TickInvincibility(Character local)
        {
            if (_invincibleUntil < 0f || Time.unscaledTime < _invincibleUntil)
            {
                return;
            }
            _invincibleUntil = -1f;
            try
            {
                FallLethalityEstimator.IsInvincibleField?.SetValue(local.data, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Updates the public mark flags, pushes state and colour to the visual, and notifies
        /// listeners. The merged phase is only reported while the mark is active.
        /// </summary>
        private void SetMark(Character? local, bool active, bool mergedPhase)
        {
            HasActiveSacrificeMark = active;
            SacrificeMarkIsMergedPhase = active && mergedPhase;
            // Without an owner, a fixed pale blue is used, the same fallback the preview uses.
            Color color = _owner != null ? _owner.CurrentBaseColor : new Color(0.55f, 0.84f, 0.98f, 1f);
            _markVisual?.SetState(local, active, SacrificeMarkIsMergedPhase, color);
            _appliedPreviewMode = 0;
            OnSacrificeMarkChanged?.Invoke(active, SacrificeMarkIsMergedPhase, color);
        }

        /// <summary>
        /// The debug preview is applied only when there is no real mark, and only when its mode has
        /// changed. Real or preview marks refresh their colour every 0.5 s and tick every frame.
        /// </summary>
        private void TickSacrificeMark(Character local, Camera mainCam, float dt)
        {
            if (_markVisual == null)
            {
                return;
            }
            if (!HasActiveSacrificeMark && DebugMarkPreviewMode != _appliedPreviewMode)
            {
                _appliedPreviewMode = DebugMarkPreviewMode;
                Color previewColor = _owner != null ? _owner.CurrentBaseColor : new Color(0.55f, 0.84f, 0.98f, 1f);
                _markVisual.SetState(local, DebugMarkPreviewMode != 0, DebugMarkPreviewMode == 1, previewColor);
            }
            if (!HasActiveSacrificeMark && DebugMarkPreviewMode == 0)
            {
                return;
            }
            if (_owner != null && Time.unscaledTime >= _nextMarkColorAt)
            {
                _nextMarkColorAt = Time.unscaledTime + 0.5f;
                _markVisual.UpdateColor(_owner.CurrentBaseColor);
            }
            _markVisual.Tick(local, mainCam, dt);
        }

        /// <summary>
        /// Plugin hook (Campfire.Light_Rpc postfix): a lit campfire brings a merged companion back
        /// beside it.
        /// </summary>
        public void OnCampfireLit(Campfire campfire)
        {
            // Campfires lit with forceLit are ignored, and only a merged companion comes back. The
            // per-run flags are left as they are.
            if (campfire == null || campfire.forceLit || !MergedWithPlayer)
            {
                return;
            }
            Character local = StateSampler.TryGetLocalCharacter();
            if (local == null || local.data == null || local.data.dead)
            {
                return;
            }

            Vector3 fire = campfire.transform.position;
            Vector3 toPlayer = local.Center - fire;
            toPlayer.y = 0f;
            if (toPlayer.sqrMagnitude < 0.001f)
            {
                toPlayer = Vector3.forward;
            }
            // The companion appears 1.2 m from the fire toward the player and 1.3 m up. If the
            // player stands on the fire's position, it uses world forward instead.
            Vector3 spawn = fire + toPlayer.normalized * 1.2f + Vector3.up * 1.3f;

            MergedWithPlayer = false;
            ShouldHideCompanionBody = false;
            SetMark(local, false, false);
            OnCompanionRevealedInWorld?.Invoke();
            _owner?.OnReunitedAtCampfire(spawn, !_lastBridgeConnected && _config.EnableOfflineBubbles.Value);
            ShowSubtleBanner(Loc.F("{0}在篝火旁重新现身了", "{0} is back by the campfire", Loc.Name));
            _log?.LogInfo($"[Rescue] 篝火「{campfire.name}」点燃，伴侣已重逢现身。");

            if (_lastBridgeConnected)
            {
                var payload = new CompanionReunitedPayload
                {
                    AltitudeMeters = Round1(ReadAltitude(local)),
                    Biome = StateSampler.ResolveBiomeName(),
                    Segment = StateSampler.ResolveSegmentName(),
                    CampfireName = campfire.name ?? string.Empty,
                    Summary = "营地篝火点燃，伴侣结束合体，在篝火旁重新现身与玩家重逢。",
                };
                Emit("companion_reunited", "normal", payload.Summary, payload);
            }
        }

        // ═══════════════════════════════════════════════════════════════════
        //  工具
        // ═══════════════════════════════════════════════════════════════════

        private void Emit(string edgeType, string severity, string summary, object data)
        {
            // Listener exceptions are caught and logged, so a failing subscriber cannot break Tick
            // or a patch hook.
            try
            {
                OnRescueEvent?.Invoke(edgeType, severity, summary, data);
            }
            catch (Exception ex)
            {
                _log?.LogWarning($"[Rescue] 事件 {edgeType} 推送异常: {ex.Message}");
            }
        }

        /// <summary>
        /// Uses the stats' heightInMeters once initialized. Otherwise, or on an exception, it falls
        /// back to the world y of the character's centre.
        /// </summary>
        private static float ReadAltitude(Character ch)
        {
            try
            {
                if (ch.refs != null && ch.refs.stats != null && ch.refs.stats.IsInitialized)
                {
                    return ch.refs.stats.heightInMeters;
                }
            }
            catch
            {
            }
            return ch.Center.y;
        }

        /// <summary>
        /// Blank names become "Player" in payloads.
        /// </summary>
        private static string SafeName(Character ch) =>
            !string.IsNullOrWhiteSpace(ch.characterName) ? ch.characterName : "Player";

        /// <summary>
        /// Rounds to one or two decimals for payloads, using Math.Round's default midpoint rule.
        /// </summary>
        private static float Round1(float v) => (float)Math.Round(v, 1);
        private static float Round2(float v) => (float)Math.Round(v, 2);
    }
}

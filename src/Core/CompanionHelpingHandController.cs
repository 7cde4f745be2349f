/*
 * Drives the companion's helping hand, which either flies to a ledge above a climbing player and
 * physically pulls them up, or hovers at a trapped player and yanks them free. Callers start
 * sessions through the public Try methods; the external per-frame Tick checks gates, resets
 * quotas, fires automatic triggers and moves through the phases and visuals. Unity's FixedUpdate
 * applies the grab force using the character that Tick last cached, so Initialize and at least one
 * Tick must come first. Shared state includes the phase, the active ledge, unscaled-time
 * cooldowns, a per-segment ledge quota and a timed escort window with a use count. Alerts and
 * outcomes go out through OnHelpingHandEvent only while the controller's bridge is online.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using PeakCompanion.Config;
using PeakCompanion.Visual;
using PeakCompanion.UI;
using UnityEngine;

namespace PeakCompanion.Core
{
    /// <summary>
    /// Being a MonoBehaviour lets Unity call FixedUpdate and OnDestroy, while Tick is called by its
    /// owner. All timestamps below use Time.unscaledTime, so cooldowns and waits keep running when
    /// the game's time scale changes.
    /// </summary>
    public sealed class CompanionHelpingHandController : MonoBehaviour
    {
        /// <summary>
        /// Used only until the first ledge session, which replaces it with the rule value clamped
        /// to 2.6–4.0 m.
        /// </summary>
        private const float DefaultPullRangeMeters = 3.6f;
        /// <summary>
        /// A pull counts as arrived once the player's center is this close to the grab point.
        /// </summary>
        private const float PullArrivalDistanceMeters = 0.55f;
        /// <summary>
        /// Used only until the first ledge session, which replaces it with the rule value clamped
        /// to 1.4–3.0 s.
        /// </summary>
        private const float DefaultMaxSinglePullDurationSec = 2.4f;
        /// <summary>
        /// Measured from the moment the unstick effect is applied, not from when the companion
        /// starts flying in.
        /// </summary>
        private const float UnstickPullDurationSec = 0.48f;
        /// <summary>
        /// A jump during a pull ends the session and blocks both a re-grab and automatic ledge
        /// scans for this long.
        /// </summary>
        private const float PlayerEscapeRegrabBlockSec = 1.8f;
        /// <summary>
        /// Stamina-fraction thresholds used by ShouldOfferAssistForLedge. The escort threshold is
        /// higher, so an active escort steps in while the player still has more stamina left.
        /// </summary>
        private const float OpportunityStaminaRatioThreshold = 0.5f;
        private const float EscortAutoStaminaRatioThreshold = 0.60f;
        /// <summary>
        /// Minimum gaps between repeated opportunity and trapped alerts. A trapped alert also fires
        /// at once whenever a new trap begins.
        /// </summary>
        private const float OpportunityDebounceSec = 18f;
        private const float TrappedAlertDebounceSec = 10f;
        /// <summary>
        /// Ledge scans are costly terrain queries, so the automatic path runs them at most four
        /// times per second.
        /// </summary>
        private const float ScanIntervalSec = 0.25f;

        private CompanionConfig? _config;
        private CompanionController? _controller;
        private ManualLogSource? _log;

        /// <summary>
        /// Resolved once by reflection, including non-public overloads. It may be null, so the call
        /// site invokes it with ?. inside a try.
        /// </summary>
        private static readonly MethodInfo? UnStickMethod =
            typeof(Character).GetMethod("UnStick",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Run-tracking state read and written only by SyncRunReset and RefreshSegmentQuota. A
        /// segment index of -1 means no segment is known yet.
        /// </summary>
        private Guid _trackedRunId = Guid.Empty;
        private bool _wasInAirport = true;
        private int _trackedSegmentIndex = -1;
        /// <summary>
        /// Instance ID of the last campfire that refreshed the quota, so repeated lit events from
        /// the same fire refresh only once.
        /// </summary>
        private int _lastCampfireRefreshedId;
        /// <summary>
        /// Makes the climb-physics calibration log appear once per component lifetime, not once per
        /// run.
        /// </summary>
        private bool _loggedLiveClimbPhysicsOnce;

        /// <summary>
        /// Ledge sessions go Idle → FlyingToLedge → WaitingAtLedge → PullingPlayer → Idle, and trap
        /// sessions go Idle → UnstickRescue → Idle. Any non-Idle phase means the companion's body
        /// is being steered here.
        /// </summary>
        private HelpingHandPhase _phase = HelpingHandPhase.Idle;
        /// <summary>
        /// Recorded per session. _currentSessionConsumesEscort decides whether a successful ledge
        /// pull decrements the escort use count.
        /// </summary>
        private bool _currentSessionByAi;
        private bool _currentSessionConsumesEscort;
        /// <summary>
        /// Holds the scanned ledge during ledge sessions. For unstick sessions BeginUnstickRescue
        /// fills in a synthetic one around the player.
        /// </summary>
        private TerrainScanner.HelpingLedgeCandidate _activeLedge;
        private float _phaseStartedAt;
        /// <summary>
        /// Deadline checked only in the Flying and Waiting phases. Unstick sessions never set it.
        /// </summary>
        private float _waitExpiresAt;
        private float _pullStartedAt;
        /// <summary>
        /// Every Begin method overwrites this default before any grab is applied.
        /// </summary>
        private float _activePullForce = 65f;
        private float _activePullRangeMeters = DefaultPullRangeMeters;
        private float _activeMaxPullDurationSec = DefaultMaxSinglePullDurationSec;
        private bool _unstickApplied;
        /// <summary>
        /// World-space point the player is dragged toward during an unstick. It is fixed when the
        /// rescue starts and does not follow the player afterward.
        /// </summary>
        private Vector3 _unstickPullAnchor;
        private string _activeTrapKind = string.Empty;

        /// <summary>
        /// Incremented only by successful ledge pulls. Unstick rescues never count against it. It
        /// is zeroed by a segment refresh or a run reset.
        /// </summary>
        private int _ledgeUsesInSegment;
        private bool _escortActive;
        private int _escortRemainingUses;
        private float _escortExpiresAt;
        private float _ledgeCooldownUntil;
        private float _unstickCooldownUntil;
        private float _playerEscapeBlockUntil;
        /// <summary>
        /// Starting far in the past means the first scan and the first alerts are never held back
        /// by their intervals.
        /// </summary>
        private float _lastScanAt = -99f;
        private float _lastOpportunityAlertAt = -99f;
        private float _lastTrappedAlertAt = -99f;
        /// <summary>
        /// Previous frame's trapped state, used to detect the frame a trap begins so an alert can
        /// go out at once.
        /// </summary>
        private bool _wasPlayerTrapped;

        /// <summary>
        /// Refreshed on every Tick. FixedUpdate and the body-target properties read it between
        /// Ticks.
        /// </summary>
        private Character? _cachedLocal;
        private GameObject? _grabPointGo;
        private GameObject? _handRootGo;
        private NativeGoldenGripVisual? _handVisual;

        /// <summary>
        /// The arguments are the event type, a priority label, a human-readable summary and a
        /// structured payload.
        /// </summary>
        public event Action<string, string, string, Dictionary<string, object?>>? OnHelpingHandEvent;

        public HelpingHandPhase Phase => _phase;
        public bool IsControllingBody => _phase != HelpingHandPhase.Idle;
        public bool IsActivelyPulling =>
            _phase == HelpingHandPhase.PullingPlayer || _phase == HelpingHandPhase.UnstickRescue;
        /// <summary>
        /// All three conditions are rechecked on every read, so the escort already reads as
        /// inactive between its expiry and the Tick that clears the flag.
        /// </summary>
        public bool IsEscortActive => _escortActive && _escortRemainingUses > 0 && Time.unscaledTime < _escortExpiresAt;
        public int EscortRemainingUses => IsEscortActive ? _escortRemainingUses : 0;
        public float EscortRemainingSec =>
            IsEscortActive ? Mathf.Max(0f, _escortExpiresAt - Time.unscaledTime) : 0f;
        /// <summary>
        /// Non-zero only while travelling to or waiting at a ledge, because unstick sessions have
        /// no wait deadline.
        /// </summary>
        public float WaitRemainingSec =>
            _phase == HelpingHandPhase.FlyingToLedge || _phase == HelpingHandPhase.WaitingAtLedge
                ? Mathf.Max(0f, _waitExpiresAt - Time.unscaledTime)
                : 0f;
        public float CooldownRemainingSec => Mathf.Max(0f, _ledgeCooldownUntil - Time.unscaledTime);
        public float UnstickCooldownRemainingSec => Mathf.Max(0f, _unstickCooldownUntil - Time.unscaledTime);

        /// <summary>
        /// Returns 0 when the feature or ledge help is disabled. A negative per-segment quota is
        /// returned as-is, and callers treat it as unlimited.
        /// </summary>
        public int LedgeQuotaMax
        {
            get
            {
                if (_config is null || !_config.EnableHelpingHand.Value)
                    return 0;
                CompanionBalanceRules r = CompanionBalancePolicy.Resolve(_config);
                if (!r.AllowHelpingHandLedge)
                    return 0;
                return r.HelpingHandLedgeQuotaPerSegment;
            }
        }

        /// <summary>
        /// Returns -1 for an unlimited quota. Otherwise it is the rule's quota minus the uses so
        /// far, never below 0.
        /// </summary>
        public int LedgeQuotaRemaining
        {
            get
            {
                if (_config is null || !_config.EnableHelpingHand.Value)
                    return 0;
                CompanionBalanceRules r = CompanionBalancePolicy.Resolve(_config);
                return GetRemainingLedgeQuota(r);
            }
        }

        public string PhaseName =>
            _phase switch
            {
                HelpingHandPhase.FlyingToLedge => "flying",
                HelpingHandPhase.WaitingAtLedge => "waiting",
                HelpingHandPhase.PullingPlayer => "pulling",
                HelpingHandPhase.UnstickRescue => "unsticking",
                _ => "idle",
            };

        /// <summary>
        /// During an unstick the target is recomputed from the live head on every read, so the
        /// companion follows a moving player. Example: looking due north with the head at y=2 gives
        /// a point 0.95 m north of the head at y=2.25. If the look direction is near zero, world
        /// forward is used.
        /// </summary>
        public Vector3 BodyTargetPos
        {
            get
            {
                if (_phase == HelpingHandPhase.UnstickRescue && _cachedLocal != null)
                {
                    Vector3 backFwd =
                        _cachedLocal.data != null && _cachedLocal.data.lookDirection_Flat.sqrMagnitude > 0.001f
                        ? _cachedLocal.data.lookDirection_Flat.normalized
                        : Vector3.forward;
                    return _cachedLocal.Head + backFwd * 0.95f + Vector3.up * 0.25f;
                }
                return _activeLedge.CompanionHoverPos;
            }
        }

        /// <summary>
        /// Faces the player's head when one is cached; otherwise it looks at a point 1.2 m below
        /// the ledge surface.
        /// </summary>
        public Vector3 BodyLookTargetPos
        {
            get
            {
                if (_cachedLocal == null)
                    return _activeLedge.SurfacePos + Vector3.down * 1.2f;
                return _cachedLocal.Head;
            }
        }

        /// <summary>
        /// Must run before Tick. Until then _config is null, and Tick aborts every frame.
        /// </summary>
        public void Initialize(
            CompanionConfig config,
            CompanionController controller,
            ManualLogSource log)
        {
            _config = config;
            _controller = controller;
            _log = log;
        }

        /// <summary>
        /// The grab point and hand root are created with DontDestroyOnLoad, so they must be
        /// destroyed explicitly or they outlive this component.
        /// </summary>
        private void OnDestroy()
        {
            CleanupVisualsAndAnchor();
        }

        /// <summary>
        /// Unlike cancel, this neither notifies the controller through OnHelpingHandFinished nor
        /// touches the escort window. An escort therefore survives being preempted.
        /// </summary>
        public void AbortForHigherPriority(string reason)
        {
            if (_phase != HelpingHandPhase.Idle)
            {
                _phase = HelpingHandPhase.Idle;
                CleanupVisualsAndAnchor();
                _log?.LogInfo($"[HelpingHand] 已中止当前拉手状态（原因：{reason}）。");
            }
        }

        /// <summary>
        /// Campfires with forceLit set are ignored, so only fires lit in play refresh the quota.
        /// Each fire instance refreshes at most once in a row.
        /// </summary>
        public void OnCampfireLit(Campfire campfire)
        {
            if (campfire is null || campfire.forceLit)
                return;
            int id = campfire.GetInstanceID();
            if (id == _lastCampfireRefreshedId)
                return;
            _lastCampfireRefreshedId = id;
            RefreshSegmentQuota(true);
        }

        /// <summary>
        /// Always clears uses and the ledge cooldown, and updates the tracked segment when the map
        /// reports one. The banner, event and log appear only if at least one ledge pull had been
        /// used. Example: with quota 3 and 2 used, lighting a fire resets uses to 0 and shows
        /// "3/3".
        /// </summary>
        private void RefreshSegmentQuota(bool fromCampfire)
        {
            bool hadUsage = _ledgeUsesInSegment > 0;
            _ledgeUsesInSegment = 0;
            _ledgeCooldownUntil = 0f;
            int seg = TryReadCurrentSegmentIndex();
            if (seg >= 0)
                _trackedSegmentIndex = seg;
            if (!hadUsage || _config is null || !_config.EnableHelpingHand.Value)
                return;
            CompanionBalanceRules r = CompanionBalancePolicy.Resolve(_config);
            if (!r.AllowHelpingHandLedge || r.HelpingHandLedgeQuotaPerSegment <= 0)
                return;
            int max = r.HelpingHandLedgeQuotaPerSegment;
            if (fromCampfire)
                _controller?.RescueDirector?.ShowSubtleBanner(Loc.F("拉一把次数已恢复 ({0}/{0})", "Helping Hand restored ({0}/{0})", max));
            string summary = fromCampfire
                ? $"营地篝火已点亮，拉一把配额已刷新（{max}/{max}）。"
                : $"已进入新区域，拉一把配额已刷新（{max}/{max}）。";
            EmitOutcome("quota_refreshed", summary);
            _log?.LogInfo($"[HelpingHand] {summary}");
        }

        /// <summary>
        /// A negative per-segment quota returns the sentinel -1 (unlimited). Example: quota 3 with
        /// 1 use gives 2, and quota 3 with 5 uses gives 0.
        /// </summary>
        private int GetRemainingLedgeQuota(CompanionBalanceRules rules)
        {
            if (!rules.AllowHelpingHandLedge)
                return 0;
            if (rules.HelpingHandLedgeQuotaPerSegment < 0)
                return -1;
            return Mathf.Max(
                0,
                rules.HelpingHandLedgeQuotaPerSegment - _ledgeUsesInSegment);
        }

        /// <summary>
        /// An unlimited (negative) quota always has room. Otherwise uses must be strictly below the
        /// quota, so a quota of 0 never allows a ledge pull.
        /// </summary>
        private bool HasLedgeQuotaAvailable(CompanionBalanceRules rules)
        {
            if (!rules.AllowHelpingHandLedge)
                return false;
            return rules.HelpingHandLedgeQuotaPerSegment < 0
                || _ledgeUsesInSegment < rules.HelpingHandLedgeQuotaPerSegment;
        }

        /// <summary>
        /// Returns empty for unlimited or zero quotas, so callers append nothing.
        /// </summary>
        private string FormatQuotaSuffix(CompanionBalanceRules rules)
        {
            if (!rules.AllowHelpingHandLedge || rules.HelpingHandLedgeQuotaPerSegment <= 0)
                return string.Empty;
            int left = GetRemainingLedgeQuota(rules);
            return $"本段余 {left}/{rules.HelpingHandLedgeQuotaPerSegment} 次";
        }

        /// <summary>
        /// Handles a one-off request. After the common checks, a trapped player always gets the
        /// unstick path, which ignores the ledge quota and ledge cooldown. Only untrapped players
        /// go through the ledge checks and a terrain scan. Returns false with a reason in feedback
        /// when it refuses.
        /// </summary>
        public bool TryStartSingleLendHand(
            Character local,
            Vector3? preferredLedgePos,
            float durationSec,
            bool byAi,
            out string feedback)
        {
            if (!ValidateCommonEntry(local, out CompanionBalanceRules rules, out feedback))
                return false;

            // Checked before the quota so an exhausted ledge quota never blocks freeing a trapped
            // player.
            if (IsPlayerTrapped(local, out string trapKind))
            {
                if (!rules.AllowHelpingHandUnstick)
                {
                    feedback = "当前模式已关闭陷阱脱困。";
                    return false;
                }
                if (UnstickCooldownRemainingSec > 0.1f)
                {
                    feedback = $"脱困冷却中（余 {UnstickCooldownRemainingSec:F0}s）。";
                    return false;
                }
                if (ShouldYieldToNearbyTeammate(local, rules, forUnstick: true, out string tmName, out float tmDist))
                {
                    feedback = $"多人平衡档已礼让：存活队友「{tmName}」距玩家 {tmDist:F1}m（脱困礼让半径 {rules.HelpingHandUnstickTeammateYieldMeters:F0}m）。";
                    return false;
                }
                BeginUnstickRescue(local, rules, trapKind, byAi, consumesEscort: false);
                feedback = $"玩家被{trapKind}束缚，已飞近执行脱困拉拽（冷却 {rules.HelpingHandUnstickCooldownSec:F0}s）。";
                return true;
            }

            if (!rules.AllowHelpingHandLedge)
            {
                feedback = "多人拉一把模式为「仅陷阱脱困」，当前不可执行岩台翻坎。";
                return false;
            }
            if (!HasLedgeQuotaAvailable(rules))
            {
                feedback =
                    $"本段岩台拉一把配额已用尽（0/{rules.HelpingHandLedgeQuotaPerSegment}），需点亮下一处营地篝火刷新（被蛛网或捕蝇草困住仍可执行脱困）。";
                return false;
            }
            // The 0.1 s tolerance lets a cooldown that is about to end count as already over.
            if (CooldownRemainingSec > 0.1f)
            {
                feedback = $"拉一把冷却中（余 {CooldownRemainingSec:F0}s）。";
                return false;
            }
            if (ShouldYieldToNearbyTeammate(local, rules, forUnstick: false, out string teamName, out float teamDist))
            {
                feedback = $"多人平衡档已礼让：存活队友「{teamName}」距玩家 {teamDist:F1}m（落单礼让半径 {rules.HelpingHandTeammateYieldMeters:F0}m）。";
                return false;
            }

            // Non-strict scan (strictAntiWaste false) because this is an explicit request. The
            // automatic paths pass true.
            ClimbReachAssessment reach = EvaluateReachWithCalibLog(local, rules);
            if (!TerrainScanner.TryFindNearbyHelpingLedge(
                    local,
                    preferredLedgePos,
                    reach,
                    strictAntiWaste: false,
                    out TerrainScanner.HelpingLedgeCandidate ledge,
                    out string reason))
            {
                feedback = string.IsNullOrWhiteSpace(reason)
                    ? $"单次守台上限内未探测到可见可站立岩台（玩家当前常规可爬约 {reach.RegularSoloClimbHeightMeters:F1}m、总可爬约 {reach.SoloClimbHeightMeters:F1}m，含拉一把可达约 {reach.MaxAssistedHeightMeters:F1}m，单次守台上限 {reach.EffectiveLedgeCapMeters:F1}m）。"
                    : reason;
                return false;
            }

            // A non-positive duration falls back to 22 s, then the value is clamped to 8–35 s.
            // Example: 0 gives 22, 5 gives 8 and 60 gives 35. BeginLedgeHelpingHand clamps again
            // to 6–35, which changes nothing here.
            float wait = Mathf.Clamp(durationSec <= 0.1f ? 22f : durationSec, 8f, 35f);
            BeginLedgeHelpingHand(local, rules, ledge, wait, byAi, consumesEscort: false);
            string quotaSuffix = FormatQuotaSuffix(rules);
            string quotaTail = string.IsNullOrEmpty(quotaSuffix) ? string.Empty : $"；{quotaSuffix}";
            feedback =
                $"已飞往玩家{ledge.Direction}上方岩台（高出约 {ledge.HeightAboveCenter:F1}m，坡度 {ledge.SlopeDeg:F0}°；玩家当前常规可爬约 {reach.RegularSoloClimbHeightMeters:F1}m、总可爬约 {reach.SoloClimbHeightMeters:F1}m，含拉一把可达约 {reach.MaxAssistedHeightMeters:F1}m，单次守台上限 {reach.EffectiveLedgeCapMeters:F1}m{quotaTail}），" +
                $"伸手守台 {wait:F0}s（触发半径 {rules.HelpingHandPullRangeMeters:F1}m）。";
            return true;
        }

        /// <summary>
        /// Opens a timed escort window in which Tick helps automatically. The escort is armed even
        /// when no help can be given immediately. A ledge session started here consumes an escort
        /// use; an unstick does not.
        /// </summary>
        public bool TryStartEscortClimb(
            Character local,
            float? requestedDurationSec,
            bool byAi,
            out string feedback)
        {
            if (!ValidateCommonEntry(local, out CompanionBalanceRules rules, out feedback))
                return false;
            if (!rules.AllowHelpingHandLedge || rules.HelpingHandEscortMaxUses <= 0)
            {
                feedback = "当前模式不可开启岩台攀爬护航（多人模式为仅陷阱脱困或已关闭）。";
                return false;
            }

            // With a positive quota, escort uses are capped by what is left. Example: max uses 3,
            // quota 4 with 2 used gives quotaLeft 2 and uses 2. A zero or negative quota skips the
            // cap.
            int quotaLeft = GetRemainingLedgeQuota(rules);
            if (rules.HelpingHandLedgeQuotaPerSegment > 0 && quotaLeft <= 0)
            {
                feedback =
                    $"本段岩台拉一把配额已用尽（0/{rules.HelpingHandLedgeQuotaPerSegment}），需点亮下一处营地篝火刷新。";
                return false;
            }

            float maxDur = rules.HelpingHandEscortMaxSec;
            int uses = rules.HelpingHandLedgeQuotaPerSegment > 0
                ? Mathf.Min(rules.HelpingHandEscortMaxUses, quotaLeft)
                : rules.HelpingHandEscortMaxUses;
            // Requests above 0.5 s are clamped to 15 s minimum and the rule maximum, and anything
            // else uses the maximum. Example: a request of 10 becomes 15 s.
            float useDur = requestedDurationSec.HasValue && requestedDurationSec.Value > 0.5f
                ? Mathf.Clamp(requestedDurationSec.Value, 15f, maxDur)
                : maxDur;
            _escortActive = true;
            _escortRemainingUses = uses;
            _escortExpiresAt = Time.unscaledTime + useDur;

            bool appliedNow = false;
            // An immediate attempt is made only when idle. The trap branch runs first and uses the
            // same gates as the automatic trap path. The ledge branch needs the player climbing in
            // the air.
            if (_phase == HelpingHandPhase.Idle)
            {
                if (IsPlayerTrapped(local, out string trap) && rules.AllowHelpingHandUnstick
                    && UnstickCooldownRemainingSec <= 0.1f
                    && !ShouldYieldToNearbyTeammate(local, rules, forUnstick: true, out _, out _))
                {
                    BeginUnstickRescue(local, rules, trap, byAi, consumesEscort: false);
                    appliedNow = true;
                }
                else if (local.data.isClimbing
                    && !local.data.isGrounded
                    && CooldownRemainingSec <= 0.1f
                    && HasLedgeQuotaAvailable(rules)
                    && !ShouldYieldToNearbyTeammate(local, rules, forUnstick: false, out _, out _))
                {
                    ClimbReachAssessment reach = EvaluateReachWithCalibLog(local, rules);
                    if (TerrainScanner.TryFindNearbyHelpingLedge(
                            local,
                            preferredPos: null,
                            reach,
                            strictAntiWaste: true,
                            out TerrainScanner.HelpingLedgeCandidate ledge,
                            out _)
                        && ShouldOfferAssistForLedge(local, reach, ledge, isAutoEscort: true))
                    {
                        BeginLedgeHelpingHand(local, rules, ledge, 20f, byAi, consumesEscort: true);
                        appliedNow = true;
                    }
                }
            }

            string quotaSuffix = FormatQuotaSuffix(rules);
            string quotaTail = string.IsNullOrEmpty(quotaSuffix) ? string.Empty : $"，{quotaSuffix}";
            feedback = appliedNow
                ? $"已开启攀爬护航（限时 {useDur:F0}s，本轮上限 {uses} 次，冷却 {rules.HelpingHandCooldownSec:F0}s/次{quotaTail}），已就位。"
                : $"已开启攀爬护航（限时 {useDur:F0}s，本轮上限 {uses} 次，冷却 {rules.HelpingHandCooldownSec:F0}s/次{quotaTail}）。";
            return true;
        }

        /// <summary>
        /// Always returns true, and feedback reports whether there was anything to stop. The escort
        /// is cleared unconditionally, and the controller is notified only if a session was
        /// running.
        /// </summary>
        public bool TryCancelHelpingHand(bool byAi, out string feedback)
        {
            bool hadState = _phase != HelpingHandPhase.Idle || IsEscortActive;
            _escortActive = false;
            _escortRemainingUses = 0;
            _escortExpiresAt = 0f;
            if (_phase != HelpingHandPhase.Idle)
            {
                _phase = HelpingHandPhase.Idle;
                CleanupVisualsAndAnchor();
                _controller?.OnHelpingHandFinished();
            }
            if (hadState)
            {
                EmitOutcome("cancelled", "已收手并关闭攀爬护航。");
                feedback = "已收手并关闭攀爬护航。";
                return true;
            }
            feedback = "当前未处于伸手或护航状态。";
            return true;
        }

        /// <summary>
        /// The order matters. It caches the character, handles run and segment resets, applies the
        /// disable gates, yields to higher-priority interaction states, expires the escort, applies
        /// the balance rules, runs the automatic triggers and finally advances the active phase.
        /// </summary>
        public void Tick(Character local, Camera? mainCam, bool bridgeOnline, float dt)
        {
            _cachedLocal = local;
            if (_config is null || local == null || local.data == null)
            {
                AbortForHigherPriority("角色不可用");
                return;
            }

            // Runs before any gate, so quotas and cooldowns reset on a new run or segment before
            // they are checked.
            SyncRunReset(local);

            if (!_config.EnableHelpingHand.Value
                || local.inAirport
                || local.data.dead
                || local.data.passedOut
                || local.data.fullyPassedOut
                || (_controller != null && (_controller.MergedWithPlayer || _controller.IsMasterDisabled)))
            {
                if (_phase != HelpingHandPhase.Idle)
                {
                    _phase = HelpingHandPhase.Idle;
                    CleanupVisualsAndAnchor();
                    _controller?.OnHelpingHandFinished();
                }
                // Passing out ends the session but keeps the escort. Only the airport or death
                // clears its uses; here the expiry time is left in place.
                if (local.inAirport || local.data.dead)
                {
                    _escortActive = false;
                    _escortRemainingUses = 0;
                }
                return;
            }

            if (_controller != null
                && (_controller.InteractionState == CompanionInteractionState.GripRescue
                    || _controller.InteractionState == CompanionInteractionState.StunnedPhysics))
            {
                AbortForHigherPriority("更高优先级状态接管");
                return;
            }

            float now = Time.unscaledTime;

            // Clears an escort that has run out of time or uses, and emits one expiry outcome.
            if (_escortActive && (now >= _escortExpiresAt || _escortRemainingUses <= 0))
            {
                _escortActive = false;
                _escortRemainingUses = 0;
                _escortExpiresAt = 0f;
                EmitOutcome("escort_expired", "攀爬护航已到期关闭。");
            }

            CompanionBalanceRules rules = CompanionBalancePolicy.Resolve(_config);
            if (!rules.AllowHelpingHand)
            {
                _escortActive = false;
                _escortRemainingUses = 0;
                if (_phase != HelpingHandPhase.Idle)
                {
                    _phase = HelpingHandPhase.Idle;
                    CleanupVisualsAndAnchor();
                    _controller?.OnHelpingHandFinished();
                }
                return;
            }

            // With ledge help disabled, only ledge phases are cancelled. A running unstick rescue
            // continues.
            if (!rules.AllowHelpingHandLedge)
            {
                if (_escortActive)
                {
                    _escortActive = false;
                    _escortRemainingUses = 0;
                }
                if (_phase == HelpingHandPhase.FlyingToLedge || _phase == HelpingHandPhase.WaitingAtLedge)
                {
                    _phase = HelpingHandPhase.Idle;
                    CleanupVisualsAndAnchor();
                    _controller?.OnHelpingHandFinished();
                }
            }
            else if (_escortActive && rules.HelpingHandLedgeQuotaPerSegment > 0)
            {
                int quotaCap = GetRemainingLedgeQuota(rules);
                if (quotaCap <= 0)
                {
                    _escortActive = false;
                    _escortRemainingUses = 0;
                    _escortExpiresAt = 0f;
                    EmitOutcome("escort_expired", "本段拉一把配额已耗尽，攀爬护航已关闭。");
                }
                else if (_escortRemainingUses > quotaCap)
                {
                    _escortRemainingUses = quotaCap;
                }
            }

            TickOpportunityAndAutoTriggers(local, rules, bridgeOnline, now);

            if (_phase != HelpingHandPhase.Idle)
                TickActivePhaseVisuals(local, mainCam, now, dt);
        }

        // ── Physics tick (grab force + positions driven by FixedUpdate) ──
        private void FixedUpdate()
        {
            if (_phase == HelpingHandPhase.Idle) return;
            Character? local = _cachedLocal;
            if (local == null || local.data == null || local.inAirport || local.data.dead
                || local.data.passedOut || local.data.fullyPassedOut)
                return;
            if (_controller == null || _controller.MergedWithPlayer || _controller.IsMasterDisabled)
                return;

            float now = Time.unscaledTime;
            if (_phase == HelpingHandPhase.UnstickRescue)
            {
                FixedTickUnstickRescue(local, now);
                return;
            }
            if (_phase == HelpingHandPhase.WaitingAtLedge || _phase == HelpingHandPhase.PullingPlayer)
            {
                FixedTickLedgeGrab(local, now);
            }
        }

        /// <summary>
        /// The trap branch runs first and may start an unstick and return. The ledge branch then
        /// runs only when idle and within quota, throttled to one scan per ScanIntervalSec, and
        /// either starts a session or sends a debounced alert.
        /// </summary>
        private void TickOpportunityAndAutoTriggers(
            Character local,
            CompanionBalanceRules rules,
            bool bridgeOnline,
            float now)
        {
            bool trapped = IsPlayerTrapped(local, out string trapKind);
            bool trapJustBegan = trapped && !_wasPlayerTrapped;
            _wasPlayerTrapped = trapped;

            // With the bridge online, automatic help happens only under an active escort. Offline,
            // the OfflineAutoHelpingHand setting decides instead.
            bool autoDueEscort = bridgeOnline
                ? IsEscortActive
                : (_config.OfflineAutoHelpingHand.Value && rules.AllowHelpingHand);

            // Without automatic help, a trap produces at most an alert and never a rescue.
            if (trapped && rules.AllowHelpingHandUnstick
                && _phase == HelpingHandPhase.Idle
                && UnstickCooldownRemainingSec <= 0.1f
                && !ShouldYieldToNearbyTeammate(local, rules, forUnstick: true, out _, out _))
            {
                if (autoDueEscort)
                {
                    BeginUnstickRescue(local, rules, trapKind, byAi: false, consumesEscort: false);
                    return;
                }
                // Alerts fire on the frame a trap begins, then at most once every
                // TrappedAlertDebounceSec while the player stays trapped.
                if (bridgeOnline && (trapJustBegan || now - _lastTrappedAlertAt >= TrappedAlertDebounceSec))
                {
                    _lastTrappedAlertAt = now;
                    string alert =
                        $"玩家被{trapKind}束缚（海拔 {local.Center.y:F1}m；未开启护航，当前未出手）。";
                    OnHelpingHandEvent?.Invoke(
                        "player_trapped",
                        "high",
                        alert,
                        new Dictionary<string, object?>
                        {
                            ["trapKind"] = trapKind,
                            ["altitudeMeters"] = Math.Round(local.Center.y, 1),
                            ["canLendHand"] = true,
                        });
                }
            }

            // Anything started above, or a session already running, ends the ledge logic for this
            // frame.
            if (_phase != HelpingHandPhase.Idle)
                return;
            if (!rules.AllowHelpingHandLedge || !HasLedgeQuotaAvailable(rules))
                return;
            // The scan timestamp is stamped before the cooldown and climbing checks, so the
            // throttle applies even on frames those checks reject.
            if (now - _lastScanAt < ScanIntervalSec)
                return;
            _lastScanAt = now;

            if (CooldownRemainingSec > 0.1f || now < _playerEscapeBlockUntil)
                return;
            // Only free climbing counts: the player must be climbing, off the ground and not
            // holding a climb handle.
            if (!(local.data.isClimbing && !local.data.isGrounded && local.data.currentClimbHandle == null))
                return;
            if (ShouldYieldToNearbyTeammate(local, rules, forUnstick: false, out _, out _))
                return;

            ClimbReachAssessment reach = EvaluateReachWithCalibLog(local, rules);
            if (!TerrainScanner.TryFindNearbyHelpingLedge(
                    local,
                    preferredPos: null,
                    reach,
                    strictAntiWaste: true,
                    out TerrainScanner.HelpingLedgeCandidate ledge,
                    out _))
                return;

            // Returns when the ledge is too low for the player's remaining reach and stamina, so
            // help is not wasted on easy climbs.
            if (!ShouldOfferAssistForLedge(local, reach, ledge, isAutoEscort: autoDueEscort))
                return;

            if (autoDueEscort)
            {
                // An escort use is consumed only when the escort drove this session. Offline
                // automatic help never consumes one.
                BeginLedgeHelpingHand(
                    local,
                    rules,
                    ledge,
                    18f,
                    byAi: false,
                    consumesEscort: bridgeOnline && IsEscortActive);
            }
            else if (bridgeOnline && now - _lastOpportunityAlertAt >= OpportunityDebounceSec)
            {
                _lastOpportunityAlertAt = now;
                // Treats TotalStamina as a 0–1 fraction. Example: 0.437 gives 44%.
                int ratio =
                    UnityEngine.Mathf.RoundToInt(UnityEngine.Mathf.Clamp01(local.data.TotalStamina) * 100f);
                string quotaSuffix = FormatQuotaSuffix(rules);
                string quotaTail = string.IsNullOrEmpty(quotaSuffix) ? string.Empty : $"；{quotaSuffix}";
                string alert =
                    $"玩家攀爬中余体 {ratio}%（常规可爬约 {reach.RegularSoloClimbHeightMeters:F1}m、总可爬约 {reach.SoloClimbHeightMeters:F1}m，含拉一把可达约 {reach.MaxAssistedHeightMeters:F1}m），{ledge.Direction}上方 {ledge.HeightAboveCenter:F1}m 有可见可站立岩台（坡度 {ledge.SlopeDeg:F0}°{quotaTail}；未开启护航，当前未出手）。";
                Dictionary<string, object?> payload = new()
                {
                    ["staminaPct"] = ratio,
                    ["regularSoloClimbHeightMeters"] = reach.RegularSoloClimbHeightMeters,
                    ["soloClimbHeightMeters"] = reach.SoloClimbHeightMeters,
                    ["maxAssistedHeightMeters"] = reach.MaxAssistedHeightMeters,
                    ["heightGainMeters"] = ledge.HeightAboveCenter,
                    ["horizontalMeters"] = ledge.HorizontalMeters,
                    ["slopeDeg"] = ledge.SlopeDeg,
                    ["direction"] = ledge.Direction,
                };
                if (rules.HelpingHandLedgeQuotaPerSegment > 0)
                {
                    payload["quotaRemaining"] = GetRemainingLedgeQuota(rules);
                    payload["quotaMax"] = rules.HelpingHandLedgeQuotaPerSegment;
                }
                OnHelpingHandEvent?.Invoke("ledge_hand_opportunity", "normal", alert, payload);
            }
        }

        /// <summary>
        /// Computes the reach assessment each time. The calibration values are logged the first
        /// time the character's climbing reference is present.
        /// </summary>
        private ClimbReachAssessment EvaluateReachWithCalibLog(Character local, CompanionBalanceRules rules)
        {
            ClimbReachAssessment reach =
                ClimbReachEstimator.Evaluate(local, rules.HelpingHandAssistGainMeters);
            if (!_loggedLiveClimbPhysicsOnce
                && local != null
                && local.refs is not null
                && local.refs.climbing != null)
            {
                _loggedLiveClimbPhysicsOnce = true;
                _log?.LogInfo(
                    $"[ClimbReach] 活体原生攀爬参数已校准：climbSpeed={reach.ClimbSpeed:F2}, speedMod={reach.ClimbSpeedMod:F2}, maxStamUsage={reach.MaxStaminaUsage:F3}, ascentMul={reach.AscentClimbStaminaMultiplier:F2}x -> metersPerFullStam={reach.MetersPerFullStamina:F2}m, assistGain={reach.PullAssistHeightGainMeters:F2}m, regSolo={reach.RegularSoloClimbHeightMeters:F1}m, totalSolo={reach.SoloClimbHeightMeters:F1}m, maxAssisted={reach.MaxAssistedHeightMeters:F1}m, scoutCap={reach.EffectiveLedgeCapMeters:F1}m");
            }
            return reach;
        }

        /// <summary>
        /// Offers help if the ledge is high relative to the player's regular climb height, or the
        /// player is tired and the ledge is not trivially low. Example: a regular climb height of 4
        /// m gives a bar of 3 m for manual offers (×0.75) or 2.6 m for escort (×0.65), so a 3.2 m
        /// ledge qualifies either way.
        /// </summary>
        private static bool ShouldOfferAssistForLedge(
            Character local,
            ClimbReachAssessment reach,
            TerrainScanner.HelpingLedgeCandidate ledge,
            bool isAutoEscort)
        {
            // Falls back to the total solo climb height when the regular figure is near zero.
            float needGain =
                reach.RegularSoloClimbHeightMeters > 0.1f
                    ? reach.RegularSoloClimbHeightMeters
                    : reach.SoloClimbHeightMeters;
            bool needsHeightHelp = ledge.HeightAboveCenter >= needGain * (isAutoEscort ? 0.65f : 0.75f);

            // The stamina cap is floored at 0.22 so a tiny cap cannot inflate the ratio. Example:
            // 0.3 stamina against a cap of 1.0 gives 0.3, which is under both thresholds.
            float maxStam = Mathf.Max(0.22f, reach.MaxStaminaCap);
            float stamRatio = local.data.TotalStamina / maxStam;
            float ratioThreshold = isAutoEscort ? EscortAutoStaminaRatioThreshold : OpportunityStaminaRatioThreshold;
            bool exhaustedAndReachable =
                stamRatio <= ratioThreshold
                && ledge.HeightAboveCenter >= reach.PreferredMinHeightMeters * 0.75f;

            return needsHeightHelp || exhaustedAndReachable;
        }

        /// <summary>
        /// Starts a ledge session in FlyingToLedge and copies pull parameters from the rules.
        /// Example: a rule range of 5 m becomes 4.0 m, and a maximum pull of 1.0 s becomes 1.4 s.
        /// The wait is clamped to 6–35 s.
        /// </summary>
        private void BeginLedgeHelpingHand(
            Character local,
            CompanionBalanceRules rules,
            TerrainScanner.HelpingLedgeCandidate ledge,
            float waitDurationSec,
            bool byAi,
            bool consumesEscort)
        {
            _activeLedge = ledge;
            _activePullForce = rules.HelpingHandPullForce;
            _activePullRangeMeters = Mathf.Clamp(rules.HelpingHandPullRangeMeters, 2.6f, 4.0f);
            _activeMaxPullDurationSec = Mathf.Clamp(rules.HelpingHandMaxPullDurationSec, 1.4f, 3.0f);
            _currentSessionByAi = byAi;
            _currentSessionConsumesEscort = consumesEscort;
            _phaseStartedAt = Time.unscaledTime;
            _waitExpiresAt = Time.unscaledTime + Mathf.Clamp(waitDurationSec, 6f, 35f);
            _pullStartedAt = 0f;
            _phase = HelpingHandPhase.FlyingToLedge;

            // The grab point has to exist at the ledge's grab position before any FixedUpdate grab
            // uses it.
            EnsureGrabPointAndVisual(local);
            _controller?.EnterHelpingHandState();
            _controller?.SetExpressionTimed("happy", Mathf.Min(6f, waitDurationSec));

            if (!byAi && _controller != null && !_controller.IsBridgeOnline && _config.EnableOfflineBubbles.Value)
                _controller.ShowRescueBubble(Loc.T("我上台拉你一把！", "I've got you from up here!"), "happy");

            _log?.LogInfo(
                $"[HelpingHand] 飞往真实岩台伸手：dir={ledge.Direction}, dy={ledge.HeightAboveCenter:F2}m, slope={ledge.SlopeDeg:F0}°, force={_activePullForce:F0}, range={_activePullRangeMeters:F1}m, escort={consumesEscort}");
        }

        /// <summary>
        /// Starts an unstick session. The force is 90% of the ledge force but at least 55: a rule
        /// force of 65 gives 58.5, and 50 gives 55. No wait deadline is set, and the session ends
        /// through FixedTickUnstickRescue.
        /// </summary>
        private void BeginUnstickRescue(
            Character local,
            CompanionBalanceRules rules,
            string trapKind,
            bool byAi,
            bool consumesEscort)
        {
            _activeTrapKind = trapKind;
            _activePullForce = Mathf.Max(55f, rules.HelpingHandPullForce * 0.9f);
            _currentSessionByAi = byAi;
            _currentSessionConsumesEscort = consumesEscort;
            _phaseStartedAt = Time.unscaledTime;
            _pullStartedAt = 0f;
            _unstickApplied = false;

            Vector3 backFwd =
                local.data != null && local.data.lookDirection_Flat.sqrMagnitude > 0.001f
                    ? local.data.lookDirection_Flat.normalized
                    : Vector3.forward;
            // Example: a player centered at (0,1,0) looking along +z gives an anchor at
            // (0,1.85,0.65), up and slightly ahead of the player.
            _unstickPullAnchor = local.Center + Vector3.up * 0.85f + backFwd * 0.65f;

            // A synthetic ledge, so BodyTargetPos, the visuals and EnsureGrabPointAndVisual can
            // use the same fields as a ledge session.
            _activeLedge = new TerrainScanner.HelpingLedgeCandidate
            {
                SurfacePos = local.Center,
                SurfaceNormal = Vector3.up,
                CompanionHoverPos = local.Head + backFwd * 0.95f + Vector3.up * 0.25f,
                GrabPointPos = _unstickPullAnchor,
                HandVisualPos = local.Head + backFwd * 0.65f,
            };

            _phase = HelpingHandPhase.UnstickRescue;
            EnsureGrabPointAndVisual(local);
            _controller?.EnterHelpingHandState();
            _controller?.SetExpressionTimed("worried", 3.5f);

            if (!byAi && _controller != null && !_controller.IsBridgeOnline && _config.EnableOfflineBubbles.Value)
                _controller.ShowRescueBubble(Loc.F("别慌，我把你从{0}里拽出来！", "Hold on, pulling you out of the {0}!", LocalizeTrapKind(trapKind)),
                    "worried");

            _log?.LogInfo($"[HelpingHand] 启动脱困救援：trap={trapKind}, escort={consumesEscort}");
        }

        /// <summary>
        /// Per-frame phase logic. It moves from flying to waiting, ends ledge sessions on timeout,
        /// on self-topping or on distance, and positions the hand visual. Pull completion and
        /// unstick completion happen in the FixedUpdate paths instead.
        /// </summary>
        private void TickActivePhaseVisuals(Character local, Camera? mainCam, float now, float dt)
        {
            if (_phase == HelpingHandPhase.FlyingToLedge)
            {
                float dist = _controller != null
                    ? Vector3.Distance(_controller.transform.position, _activeLedge.CompanionHoverPos)
                    : 0f;
                // Switches to waiting on arrival within 0.72 m or after 1.35 s, whichever comes
                // first. With no controller the distance reads 0 and the switch is immediate.
                if (dist <= 0.72f || now - _phaseStartedAt >= 1.35f)
                    _phase = HelpingHandPhase.WaitingAtLedge;
            }

            if (_phase == HelpingHandPhase.FlyingToLedge || _phase == HelpingHandPhase.WaitingAtLedge)
            {
                if (now >= _waitExpiresAt)
                {
                    FinishWithoutPull("timeout", "岩台守台超时，已收手。");
                    return;
                }
            }

            // A player counts as having climbed up alone when grounded, at least 0.55 m above the
            // ledge surface and within 2.4 m of the grab point. Farther than 16 m away counts as
            // leaving.
            if (_phase == HelpingHandPhase.FlyingToLedge || _phase == HelpingHandPhase.WaitingAtLedge)
            {
                float selfTopDist = Vector3.Distance(local.Center, _activeLedge.GrabPointPos);
                if (local.data.isGrounded
                    && local.Center.y >= _activeLedge.SurfacePos.y + 0.55f
                    && selfTopDist <= 2.4f)
                {
                    FinishWithoutPull("player_self_topped", "玩家已自行上台，已收手。");
                    return;
                }
                if (selfTopDist > 16f)
                {
                    FinishWithoutPull("player_moved_away", "玩家离开岩台区域，已收手。");
                    return;
                }
            }

            // The hand stays hidden for the first 0.25 s of flight so it does not appear before
            // the companion has moved.
            if (_handRootGo != null)
            {
                bool showHand = _phase != HelpingHandPhase.FlyingToLedge
                    || now - _phaseStartedAt >= 0.25f;
                if (_handRootGo.activeSelf != showHand)
                    _handRootGo.SetActive(showHand);
                if (showHand)
                {
                    // For an unstick, the hand sits 45% of the way from the companion to the
                    // player's head. For a ledge it uses the scanned hand position. Its yaw faces
                    // away from the player's center.
                    Vector3 visualPos = _phase == HelpingHandPhase.UnstickRescue
                        ? Vector3.Lerp(_controller.transform.position, local.Head, 0.45f)
                        : _activeLedge.HandVisualPos;
                    _handRootGo.transform.position = visualPos;
                    Vector3 toPlayer = visualPos - local.Center;
                    toPlayer.y = 0f;
                    if (toPlayer.sqrMagnitude < 0.001f)
                        toPlayer = Vector3.forward;
                    _handRootGo.transform.rotation = Quaternion.LookRotation(toPlayer.normalized, Vector3.up);
                    Color bodyColor = _controller != null ? _controller.CurrentBaseColor : new Color(0.55f, 0.84f, 0.98f, 1f);
                    _handVisual?.UpdateFriendlyVisual(bodyColor, IsActivelyPulling, now, dt);
                }
            }
        }

        /// <summary>
        /// Runs in the Waiting and Pulling phases. Without the grab point or the character's
        /// grabbing reference it does nothing, and the session continues until the wait timeout.
        /// </summary>
        private void FixedTickLedgeGrab(Character local, float now)
        {
            if (_grabPointGo == null || local.refs is null || local.refs.grabbing == null)
                return;

            _grabPointGo.transform.position = _activeLedge.GrabPointPos;
            bool playerJumping = local.input != null && local.input.jumpWasPressed;

            // During a pull the grab is reapplied every physics step. A jump, landing, arrival or
            // the time limit ends it.
            if (_phase == HelpingHandPhase.PullingPlayer)
            {
                if (playerJumping)
                {
                    _playerEscapeBlockUntil = now + PlayerEscapeRegrabBlockSec;
                    FinishWithoutPull("player_escaped", "玩家起跳脱离，已松手。");
                    return;
                }

                // Reaching the time limit also counts as success. Example: with a 2.4 s limit, a
                // pull that has not arrived after 2.4 s still uses up quota and starts the
                // cooldown.
                float elapsed = now - _pullStartedAt;
                float dist = Vector3.Distance(local.Center, _activeLedge.GrabPointPos);
                if (local.data.isGrounded || dist <= PullArrivalDistanceMeters || elapsed >= _activeMaxPullDurationSec)
                {
                    CompleteSuccessfulPull(local, isUnstick: false);
                    return;
                }

                local.refs.grabbing.EnviroGrab(_grabPointGo, _activePullForce);
                return;
            }

            // A grab starts only if the re-grab block has passed, the player is not jumping, is
            // climbing in the air, is within pull range and passes the game's own can-be-helped
            // test.
            if (now < _playerEscapeBlockUntil || playerJumping)
                return;
            if (!local.data.isClimbing || local.data.isGrounded)
                return;
            float dist3d = Vector3.Distance(local.Center, _activeLedge.GrabPointPos);
            if (dist3d > _activePullRangeMeters)
                return;
            // The can-be-helped test is given a point 1.1 m below the grab point.
            Vector3 handleTop = _activeLedge.GrabPointPos - Vector3.up * 1.1f;
            if (!CharacterGrabbing.TargetCanBeHelped(local, handleTop))
                return;

            // Beyond 2.1 m the player must not be facing away from the ledge. A dot product below
            // -0.15 means more than about 98.6° away, and no grab starts.
            if (dist3d > 2.1f)
            {
                Vector3 toLedge = _activeLedge.SurfacePos - local.Center;
                toLedge.y = 0f;
                Vector3 lookFlat = local.data.lookDirection_Flat;
                lookFlat.y = 0f;
                if (toLedge.sqrMagnitude > 0.01f && lookFlat.sqrMagnitude > 0.01f
                    && Vector3.Dot(toLedge.normalized, lookFlat.normalized) < -0.15f)
                    return;
            }

            // The first grab is applied in the same step as the phase change, so the pull begins
            // without a one-step delay.
            _phase = HelpingHandPhase.PullingPlayer;
            _pullStartedAt = now;
            _controller?.TriggerEmote("hop", 0.55f, 0.5f);
            local.refs.grabbing.EnviroGrab(_grabPointGo, _activePullForce);
        }

        /// <summary>
        /// Waits until the companion is within 2 m of the head or 0.85 s have passed. Then, once
        /// only, it releases the stuck state and clears the Spores and Fire statuses. After that it
        /// grabs toward the fixed anchor every step until UnstickPullDurationSec has elapsed.
        /// </summary>
        private void FixedTickUnstickRescue(Character local, float now)
        {
            if (_grabPointGo == null || local.refs is null || local.refs.grabbing == null)
            {
                FinishWithoutPull("missing_refs", "脱困救援引用不可用，已中止。");
                return;
            }

            float dist = _controller != null
                ? Vector3.Distance(_controller.transform.position, local.Head)
                : 0f;
            if (!_unstickApplied)
            {
                if (dist > 2.0f && now - _phaseStartedAt < 0.85f)
                    return;
                _unstickApplied = true;
                _pullStartedAt = now;

                // Each effect is wrapped in its own try so a failure in one still lets the other
                // run and the pull continue.
                try
                {
                    if (local.IsStuck())
                        UnStickMethod?.Invoke(local, null);
                }
                catch { }
                try
                {
                    if (local.refs.afflictions != null)
                    {
                        local.refs.afflictions.SubtractStatus(
                            CharacterAfflictions.STATUSTYPE.Spores, 1f, false, false);
                        local.refs.afflictions.SubtractStatus(
                            CharacterAfflictions.STATUSTYPE.Fire, 1f, false, false);
                    }
                }
                catch { }
                _controller?.TriggerEmote("cheer", 0.65f, 0.6f);
            }

            _grabPointGo.transform.position = _unstickPullAnchor;
            local.refs.grabbing.EnviroGrab(_grabPointGo, _activePullForce);
            if (now - _pullStartedAt >= UnstickPullDurationSec)
                CompleteSuccessfulPull(local, isUnstick: true);
        }

        /// <summary>
        /// Ends the session first, then applies the outcome. Unstick success starts only the
        /// unstick cooldown. Ledge success adds a quota use, starts the ledge cooldown and updates
        /// the escort.
        /// </summary>
        private void CompleteSuccessfulPull(Character local, bool isUnstick)
        {
            CompanionBalanceRules rules = CompanionBalancePolicy.Resolve(_config);
            _phase = HelpingHandPhase.Idle;
            CleanupVisualsAndAnchor();
            _controller?.OnHelpingHandFinished();
            _controller?.SetExpressionTimed("happy", 3.2f);

            if (isUnstick)
            {
                _unstickCooldownUntil = Time.unscaledTime + rules.HelpingHandUnstickCooldownSec;
                string summary = $"已将玩家从{_activeTrapKind}拉出（脱困冷却 {rules.HelpingHandUnstickCooldownSec:F0}s）。";
                EmitOutcome("unstick_success", summary);
                _log?.LogInfo($"[HelpingHand] {summary}");
            }
            else
            {
                // Incremented before the escort cap below, so GetRemainingLedgeQuota already
                // counts this pull.
                _ledgeUsesInSegment++;
                _ledgeCooldownUntil = Time.unscaledTime + rules.HelpingHandCooldownSec;
                string escortSuffix = string.Empty;
                if (_escortActive)
                {
                    // Example: escort 2 uses, quota 3 with 1 used before. After this pull the
                    // escort drops to 1 if consuming, and the cap min(1, 3−2=1) keeps it at 1. If
                    // the quota is now used up, the cap drops the escort to 0 and closes it.
                    if (_currentSessionConsumesEscort)
                        _escortRemainingUses = Mathf.Max(0, _escortRemainingUses - 1);
                    if (rules.HelpingHandLedgeQuotaPerSegment > 0)
                        _escortRemainingUses = Mathf.Min(
                            _escortRemainingUses,
                            GetRemainingLedgeQuota(rules));
                    if (_escortRemainingUses <= 0)
                    {
                        _escortActive = false;
                        _escortExpiresAt = 0f;
                        escortSuffix = "，护航次数已用尽并关闭";
                    }
                    else
                    {
                        escortSuffix = $"，护航余 {_escortRemainingUses} 次";
                    }
                }
                string quotaSuffix = FormatQuotaSuffix(rules);
                string quotaTail = string.IsNullOrEmpty(quotaSuffix) ? string.Empty : $"，{quotaSuffix}";
                string summary2 =
                    $"已将玩家拉上{_activeLedge.Direction}岩台（海拔 {local.Center.y:F1}m{quotaTail}，冷却 {rules.HelpingHandCooldownSec:F0}s{escortSuffix}）。";
                EmitOutcome("ledge_pull_success", summary2);
                _log?.LogInfo($"[HelpingHand] {summary2}");
            }
        }

        /// <summary>
        /// The shared path for every non-success ending. It resets the phase, removes visuals,
        /// notifies the controller and reports the reason code.
        /// </summary>
        private void FinishWithoutPull(string reasonCode, string summary)
        {
            _phase = HelpingHandPhase.Idle;
            CleanupVisualsAndAnchor();
            _controller?.OnHelpingHandFinished();
            EmitOutcome(reasonCode, summary);
            _log?.LogInfo($"[HelpingHand] {reasonCode}: {summary}");
        }

        /// <summary>
        /// Does nothing unless the bridge is online. The payload reads the properties after the
        /// caller has updated state, so it reflects the new escort, cooldown and quota.
        /// </summary>
        private void EmitOutcome(string outcome, string summary)
        {
            if (_controller == null || !_controller.IsBridgeOnline)
                return;
            Dictionary<string, object?> payload = new()
            {
                ["outcome"] = outcome,
                ["escortActive"] = IsEscortActive,
                ["escortRemainingUses"] = EscortRemainingUses,
                ["cooldownRemainingSec"] = Math.Round(CooldownRemainingSec, 1),
            };
            int quotaMax = LedgeQuotaMax;
            if (quotaMax > 0)
            {
                payload["quotaRemaining"] = LedgeQuotaRemaining;
                payload["quotaMax"] = quotaMax;
            }
            OnHelpingHandEvent?.Invoke("helping_hand_outcome", "normal", summary, payload);
        }

        /// <summary>
        /// Checks common preconditions in order and returns the first failure's message. rules is
        /// resolved first because out parameters must be assigned on every return path.
        /// </summary>
        private bool ValidateCommonEntry(Character local, out CompanionBalanceRules rules, out string feedback)
        {
            rules = CompanionBalancePolicy.Resolve(_config);
            if (_config is null || !_config.EnableHelpingHand.Value)
            {
                feedback = "游戏内伴侣设置已关闭「拉一把」。";
                return false;
            }
            if (!rules.AllowHelpingHand)
            {
                feedback = "当前处于「" + CompanionBalancePolicy.FormatProfileDisplayName(rules.Profile) + "」，拉一把不可用。";
                return false;
            }
            if (local == null || local.data == null || local.inAirport)
            {
                feedback = "当前在机场或未在局内，不可执行拉一把。";
                return false;
            }
            if (local.data.dead || local.data.passedOut || local.data.fullyPassedOut)
            {
                feedback = "玩家当前处于昏迷或阵亡状态，不可执行拉一把。";
                return false;
            }
            if (_controller != null && (_controller.MergedWithPlayer || _controller.IsMasterDisabled))
            {
                feedback = "当前处于融合隐身或禁用状态，不可执行拉一把。";
                return false;
            }
            if (_controller != null
                && (_controller.InteractionState == CompanionInteractionState.GripRescue
                    || _controller.InteractionState == CompanionInteractionState.StunnedPhysics))
            {
                feedback = "当前正在执行绝境抓手或处于眩晕状态，不可执行拉一把。";
                return false;
            }
            feedback = string.Empty;
            return true;
        }

        /// <summary>
        /// Checks run in priority order. Fire status above 0.05 gives the first trap kind; web or
        /// Spores above 0.05 gives the second; struggling gives the third; the character's stuck
        /// state gives the last. Any exception counts as not trapped.
        /// </summary>
        private static bool IsPlayerTrapped(Character local, out string trapKind)
        {
            trapKind = string.Empty;
            if (local == null || local.refs is null)
                return false;
            try
            {
                CharacterAfflictions? aff = local.refs.afflictions;
                if (aff != null)
                {
                    float plant = aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Fire);
                    if (plant > 0.05f)
                    {
                        trapKind = "捕蝇草";
                        return true;
                    }
                    if (aff.isWebbed || aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Spores) > 0.05f)
                    {
                        trapKind = "蛛网";
                        return true;
                    }
                    if (aff.isStruggling)
                    {
                        trapKind = "束缚陷阱";
                        return true;
                    }
                }
                if (local.IsStuck())
                {
                    trapKind = "黏附束缚";
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Maps the exact trap-kind strings produced by IsPlayerTrapped to localized text. Unknown
        /// non-blank values pass through unchanged.
        /// </summary>
        private static string LocalizeTrapKind(string trapKind)
        {
            return trapKind switch
            {
                "捕蝇草" => Loc.T("捕蝇草", "Fly Trap"),
                "蛛网" => Loc.T("蛛网", "Web"),
                "束缚陷阱" => Loc.T("束缚陷阱", "trap"),
                "黏附束缚" => Loc.T("黏附束缚", "sticky trap"),
                _ => !string.IsNullOrWhiteSpace(trapKind) ? trapKind : Loc.T("陷阱", "trap"),
            };
        }

        /// <summary>
        /// Reports whether a living human teammate is close enough to help instead, and returns the
        /// nearest one. A teammate who is reaching counts up to an extra bonus distance. Example:
        /// yield 6 m and bonus 2 m, so a reaching teammate at 7 m counts and an idle one at 7 m
        /// does not. A yield radius of 0.1 m or less disables this.
        /// </summary>
        private static bool ShouldYieldToNearbyTeammate(
            Character local,
            CompanionBalanceRules rules,
            bool forUnstick,
            out string nearestName,
            out float nearestDist)
        {
            nearestName = string.Empty;
            nearestDist = float.MaxValue;
            float yield = forUnstick
                ? rules.HelpingHandUnstickTeammateYieldMeters
                : rules.HelpingHandTeammateYieldMeters;
            if (local == null || yield <= 0.1f)
                return false;
            // The unstick path uses a fixed 2 m bonus, and ledge help uses the rule's bonus.
            float reachBonus = forUnstick ? 2.0f : rules.HelpingHandReachingYieldBonusMeters;
            try
            {
                List<Character>? chars = PlayerHandler.GetAllPlayerCharacters();
                if (chars == null || chars.Count <= 1)
                    return false;
                for (int i = 0; i < chars.Count; i++)
                {
                    Character c = chars[i];
                    if (c == null || c == local || c.isBot || c.isScoutmaster || c.data == null)
                        continue;
                    if (c.data.dead || c.data.passedOut || c.data.fullyPassedOut)
                        continue;
                    float d = Vector3.Distance(local.Center, c.Center);
                    bool reaching = c.data.isReaching && d <= yield + reachBonus;
                    if ((d <= yield || reaching) && d < nearestDist)
                    {
                        nearestDist = d;
                        nearestName = !string.IsNullOrWhiteSpace(c.characterName) ? c.characterName : "队友";
                    }
                }
            }
            catch { }
            // True exactly when some teammate qualified. A teammate with a blank name is still
            // reported under the generic fallback name.
            return !string.IsNullOrEmpty(nearestName);
        }

        /// <summary>
        /// Creates the grab point and hand root lazily, then moves both to the active ledge's
        /// positions. Since cleanup destroys them, each session builds a fresh hand visual.
        /// </summary>
        private void EnsureGrabPointAndVisual(Character local)
        {
            if (_grabPointGo == null)
            {
                _grabPointGo = new GameObject("PeakCompanion_HelpingHandGrabPoint");
                DontDestroyOnLoad(_grabPointGo);
            }
            _grabPointGo.transform.position = _activeLedge.GrabPointPos;

            if (_handRootGo == null)
            {
                _handRootGo = new GameObject("PeakCompanion_HelpingHandVisualRoot");
                DontDestroyOnLoad(_handRootGo);
                _handVisual = new NativeGoldenGripVisual(_log);
                _handVisual.Build(_handRootGo.transform, local);
            }
            _handRootGo.transform.position = _activeLedge.HandVisualPos;
            _handRootGo.SetActive(true);
        }

        /// <summary>
        /// Disposes the visual before destroying its root, and nulls each reference so the next
        /// session recreates it.
        /// </summary>
        private void CleanupVisualsAndAnchor()
        {
            if (_handVisual != null)
            {
                _handVisual.Dispose();
                _handVisual = null;
            }
            if (_handRootGo != null)
            {
                Destroy(_handRootGo);
                _handRootGo = null;
            }
            if (_grabPointGo != null)
            {
                Destroy(_grabPointGo);
                _grabPointGo = null;
            }
        }

        /// <summary>
        /// Returns -1 when the map handler is absent or throws. Callers ignore negative values.
        /// </summary>
        private static int TryReadCurrentSegmentIndex()
        {
            try
            {
                if (MapHandler.Exists)
                    return (int)MapHandler.CurrentSegmentNumber;
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// A reset happens on entering the airport or on seeing a new non-empty run ID outside it,
        /// and clears every session, escort, quota and cooldown field. Otherwise a segment number
        /// higher than the tracked one refreshes the quota. Example: tracked 1 and read 2
        /// refreshes, and RefreshSegmentQuota stores 2. A lower number is ignored.
        /// </summary>
        private void SyncRunReset(Character local)
        {
            bool inAirport = local.inAirport;
            Guid currentRunId = Guid.Empty;
            try
            {
                if (RunManager.Instance != null)
                    currentRunId = RunManager.Instance.RunId;
            }
            catch { }

            bool runDidReset =
                (inAirport && !_wasInAirport)
                || (!inAirport && currentRunId != Guid.Empty && currentRunId != _trackedRunId);
            if (runDidReset)
            {
                _trackedRunId = inAirport ? Guid.Empty : currentRunId;
                _phase = HelpingHandPhase.Idle;
                _escortActive = false;
                _escortRemainingUses = 0;
                _escortExpiresAt = 0f;
                _ledgeUsesInSegment = 0;
                _ledgeCooldownUntil = 0f;
                _unstickCooldownUntil = 0f;
                _playerEscapeBlockUntil = 0f;
                _lastCampfireRefreshedId = 0;
                _trackedSegmentIndex = inAirport ? -1 : TryReadCurrentSegmentIndex();
                _wasPlayerTrapped = false;
                CleanupVisualsAndAnchor();
            }
            else if (!inAirport)
            {
                int seg = TryReadCurrentSegmentIndex();
                if (seg >= 0)
                {
                    if (_trackedSegmentIndex < 0)
                        _trackedSegmentIndex = seg;
                    else if (seg > _trackedSegmentIndex)
                        RefreshSegmentQuota(fromCampfire: false);
                }
            }
            // Stored last so the next call can detect the transition into the airport.
            _wasInAirport = inAirport;
        }
    }
}

/*
 * Tracks one character's negative status values over time and turns them into per-second trends,
 * hazard flags and recovery-time estimates. Each frame's reading is stored in a 24-slot ring
 * buffer, at most once every 0.16 s. Rates come from comparing the current reading with a stored
 * one roughly 0.95 s older. Those rates decide which hazards are still being applied, and the
 * channels left over supply auto-decay pools, decay rates and the shortest pending cooldown.
 * BuildCollapseDiagnosis calls Sample, sorts a collapsed character into one of five kinds, and
 * packs the result into a DTO.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PeakCompanion.Core;

/// <summary>单例：滑动窗口 + 斜率，为崩溃/回复/受击提供稳定的负面状态趋势与恢复时间。</summary>
public sealed class StatusTrendAnalyzer
{
    /// <summary>
    /// Every caller shares this one instance and its buffer, so sampling a different character
    /// clears the history gathered for the previous one.
    /// </summary>
    public static readonly StatusTrendAnalyzer Shared = new StatusTrendAnalyzer();

    /// <summary>
    /// At the 0.16 s minimum spacing, 24 slots hold about 3.84 s of history, which is more than the
    /// 1.65 s maximum anchor age.
    /// </summary>
    private const int BufferCapacity = 24;
    /// <summary>
    /// A reading that arrives sooner than this after the last stored one still serves as the
    /// current end of the slope, but it is not stored.
    /// </summary>
    private const float MinSampleIntervalSec = 0.16f;
    private const float TargetWindowSec = 0.95f;
    private const float MaxWindowSec = 1.65f;
    /// <summary>
    /// A status counts as being applied only if its last addition is at most this old.
    /// </summary>
    private const float ActiveHazardRecencySec = 0.85f;
    /// <summary>
    /// While collapsed, additions made no later than this long after the collapse start are ignored
    /// when judging whether a hazard is active.
    /// </summary>
    private const float PostCollapseGraceSec = 0.3f;

    /// <summary>
    /// The oldest entry sits at _ringHead and there are _ringCount valid entries. The next write
    /// goes to (_ringHead + _ringCount) % BufferCapacity.
    /// </summary>
    private readonly ContinuousSample[] _ring = new ContinuousSample[BufferCapacity];
    private int _ringCount;
    private int _ringHead;

    /// <summary>
    /// The character whose readings fill the buffer. Passing a different character to Sample clears
    /// the buffer.
    /// </summary>
    private Character? _trackedChar;
    /// <summary>
    /// The collapse state seen by the previous Sample call, used to detect entering or leaving
    /// collapse.
    /// </summary>
    private bool _wasCollapsed;
    private float _collapseStartedGameTime = -999f;
    /// <summary>
    /// The time of the last stored sample. It also detects time jumping back by more than 0.5 s.
    /// </summary>
    private float _lastSampleGameTime = -999f;
    /// <summary>
    /// Starts at -1 so the first call never matches the per-frame cache.
    /// </summary>
    private int _lastSampledFrame = -1;
    private SnapshotResult _lastResult;

    public SnapshotResult LastResult => _lastResult;

    /// <summary>当前这轮崩溃开始的 gameTime；未处于崩溃时为 -999。</summary>
    public float CollapseStartedGameTime => _collapseStartedGameTime;

    /// <summary>
    /// Reflected handle to a non-public array of pending decrements, indexed by status type. When
    /// the field is absent, decrement terms count as zero.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? DecrementalStatusesField =
        typeof(CharacterAfflictions).GetField("currentDecrementalStatuses",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

    /// <summary>
    /// Reflected handle to a thorn's pop-out time. If it cannot be read, the value becomes 0 and
    /// the thorn is left out of the cooldown timing.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? ThornPopOutTimeField =
        typeof(ThornOnMe).GetField("popOutTime",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

    private struct ContinuousSample
    {
        public float GameTime;
        public float NonWeightStatusSum;
        public float TempSum;
        public float Cold;
        public float Hot;
        public float Poison;
        public float Drowsy;
        public float Thorns;
        public float Spores;
    }

    /// <summary>
    /// Rate fields are the change per second between the current reading and the anchor sample.
    /// They stay 0 when no anchor qualifies.
    /// </summary>
    public struct SnapshotResult
    {
        public float StatusRatePerSec;
        public float TempRatePerSec;
        public float ColdRatePerSec;
        public float HotRatePerSec;
        public float PoisonRatePerSec;
        public float DrowsyRatePerSec;
        public float ThornsRatePerSec;
        public float SporesRatePerSec;
        public float WindowSpanSec;
        public bool AnyActiveHazard;
        public string? RisingHazardText;
        public bool HasPendingCooldown;
        /// <summary>
        /// Null when nothing is pending or the shortest wait is 90 s or more. Otherwise it is at
        /// least 0.1.
        /// </summary>
        public float? CooldownRemainingSec;
        /// <summary>
        /// The sum of the reduction rates of the channels expected to fall on their own.
        /// AutoDecayablePool is the sum of their current values.
        /// </summary>
        public float ExpectedAutoDecayRatePerSec;
        public float AutoDecayablePool;
    }

    /// <summary>
    /// Clears the buffer, the collapse bookkeeping and the tracked character, so the next Sample
    /// call starts a fresh timeline.
    /// </summary>
    public void Reset()
    {
        _ringCount = 0;
        _ringHead = 0;
        _trackedChar = null;
        _wasCollapsed = false;
        _collapseStartedGameTime = -999f;
        _lastSampleGameTime = -999f;
        _lastSampledFrame = -1;
        _lastResult = default;
    }

    /// <summary>
    /// 同帧只采样一次，同一帧内的重复调用复用同一结果。
    /// </summary>
    public SnapshotResult Sample(Character? local)
    {
        // Missing references wipe all state and return a default result, which has zero rates and
        // no hazard.
        if (local == null || local.data == null || local.refs == null || local.refs.afflictions == null)
        {
            Reset();
            return default;
        }

        // A repeat call in the same frame reuses the cached result only for the same character.
        int frame = Time.frameCount;
        if (frame == _lastSampledFrame && ReferenceEquals(_trackedChar, local))
        {
            return _lastResult;
        }

        _lastSampledFrame = frame;
        float now = Time.time;
        // A new character, time jumping back more than 0.5 s, the airport, or death each discard
        // the history, so unrelated readings never share one slope.
        if (!ReferenceEquals(_trackedChar, local) || now < _lastSampleGameTime - 0.5f || local.inAirport || local.data.dead)
        {
            _ringCount = 0;
            _ringHead = 0;
            _trackedChar = local;
            _lastSampleGameTime = now;
            _wasCollapsed = false;
            _collapseStartedGameTime = -999f;
        }

        // Collapse means passed out, fully passed out or petrifying, but not dead.
        bool collapsedNow = (local.data.passedOut || local.data.fullyPassedOut || local.data.shouldPetrify) && !local.data.dead;
        // Entering collapse clears the buffer so rates reflect only the collapsed period. For
        // example, lastPassedOut 10.2 at now 11.0 gives a start of 10.2, but at now 13.0 the start
        // becomes 13.0.
        if (collapsedNow && !_wasCollapsed)
        {
            _ringCount = 0;
            _ringHead = 0;
            // lastPassedOut 无效或过旧时，以当前时间作为这轮崩溃起点
            _collapseStartedGameTime = local.data.lastPassedOut > 0.01f && now - local.data.lastPassedOut <= 2f
                ? local.data.lastPassedOut
                : now;
        }
        else if (!collapsedNow && _wasCollapsed)
        {
            // Leaving collapse also clears the buffer and resets the start time to the sentinel.
            _ringCount = 0;
            _ringHead = 0;
            _collapseStartedGameTime = -999f;
        }

        _wasCollapsed = collapsedNow;

        CharacterAfflictions aff = local.refs.afflictions;
        // The decrement array is read once and shared by every channel reading below.
        float[]? decArr = ReadDecrementalArray(aff);
        // Each channel reading is the current value plus pending increments minus pending
        // decrements, floored at 0. This way, changes already queued count before they land.
        float contCold = SafeGetContinuous(aff, CharacterAfflictions.STATUSTYPE.Cold, decArr);
        float contHot = SafeGetContinuous(aff, CharacterAfflictions.STATUSTYPE.Hot, decArr);
        float contPoison = SafeGetContinuous(aff, CharacterAfflictions.STATUSTYPE.Poison, decArr);
        float contDrowsy = SafeGetContinuous(aff, CharacterAfflictions.STATUSTYPE.Drowsy, decArr);
        float contThorns = SafeGetContinuous(aff, CharacterAfflictions.STATUSTYPE.Thorns, decArr);
        float contSpores = SafeGetContinuous(aff, CharacterAfflictions.STATUSTYPE.Spores, decArr);
        float weightCur = SafeGetStatus(aff, CharacterAfflictions.STATUSTYPE.Weight);

        bool inFog = local.data.isInFog;
        bool willZ = false;
        try
        {
            willZ = aff.willZombify;
        }
        catch
        {
        }

        // Cold is left out while in fog and spores while the character will zombify. For example,
        // drowsy 0.1, poison 0.2 and cold 0.3 in fog give 0.3.
        float tempSum = contDrowsy + contHot + contPoison + contThorns + (inFog ? 0f : contCold) + (!willZ ? contSpores : 0f);
        float nonWeight = Mathf.Max(0f, ComputeContinuousNonWeightSum(aff, decArr, weightCur));

        ContinuousSample sample = new ContinuousSample
        {
            GameTime = now,
            NonWeightStatusSum = nonWeight,
            TempSum = tempSum,
            Cold = contCold,
            Hot = contHot,
            Poison = contPoison,
            Drowsy = contDrowsy,
            Thorns = contThorns,
            Spores = contSpores,
        };

        // An empty buffer always takes the reading, including right after a reset, because of the
        // _ringCount check.
        if (_ringCount == 0 || now - _lastSampleGameTime >= MinSampleIntervalSec)
        {
            PushSample(sample);
            _lastSampleGameTime = now;
        }

        float statusRate = 0f;
        float tempRate = 0f;
        float cRate = 0f;
        float hRate = 0f;
        float pRate = 0f;
        float dRate = 0f;
        float tRate = 0f;
        float sRate = 0f;
        float spanSec = 0f;

        // Each rate is the difference divided by the span. For example, a non-weight sum of 0.62
        // now against 0.50 at 0.95 s ago gives about 0.126/s. A successful anchor always has a
        // span of at least 0.25 s, so the division is never by zero.
        if (TryFindWindowAnchor(now, out ContinuousSample anchor, out spanSec))
        {
            statusRate = (sample.NonWeightStatusSum - anchor.NonWeightStatusSum) / spanSec;
            tempRate = (sample.TempSum - anchor.TempSum) / spanSec;
            cRate = (sample.Cold - anchor.Cold) / spanSec;
            hRate = (sample.Hot - anchor.Hot) / spanSec;
            pRate = (sample.Poison - anchor.Poison) / spanSec;
            dRate = (sample.Drowsy - anchor.Drowsy) / spanSec;
            tRate = (sample.Thorns - anchor.Thorns) / spanSec;
            sRate = (sample.Spores - anchor.Spores) / spanSec;
        }

        // Labels are appended in the order drowsy, cold, hot, poison, thorns, spores, and any
        // active channel sets anyActive.
        List<string> risingParts = new List<string>(3);
        bool anyActive = false;

        // The per-channel active flags gate the decay checks below, so a hazard that is still
        // being applied is never counted as decaying.
        EvaluateHazardChannel(aff, CharacterAfflictions.STATUSTYPE.Drowsy, "困倦", dRate, spanSec, now, collapsedNow, risingParts, ref anyActive, out bool dActive);
        EvaluateHazardChannel(aff, CharacterAfflictions.STATUSTYPE.Cold, "冻伤", cRate, spanSec, now, collapsedNow, risingParts, ref anyActive, out bool cActive);
        EvaluateHazardChannel(aff, CharacterAfflictions.STATUSTYPE.Hot, "过热", hRate, spanSec, now, collapsedNow, risingParts, ref anyActive, out bool hActive);
        EvaluateHazardChannel(aff, CharacterAfflictions.STATUSTYPE.Poison, "中毒", pRate, spanSec, now, collapsedNow, risingParts, ref anyActive, out bool pActive);
        EvaluateHazardChannel(aff, CharacterAfflictions.STATUSTYPE.Thorns, "荆棘", tRate, spanSec, now, collapsedNow, risingParts, ref anyActive, out bool tActive);
        EvaluateHazardChannel(aff, CharacterAfflictions.STATUSTYPE.Spores, "孢子", sRate, spanSec, now, collapsedNow, risingParts, ref anyActive, out bool sActive);

        // Starting at MaxValue lets the first pending wait become the minimum.
        float minCd = float.MaxValue;
        bool hasPending = false;
        float expectedDecay = 0f;
        float autoPool = 0f;

        InspectAutoDecayChannel(aff, CharacterAfflictions.STATUSTYPE.Hot, hActive, aff.hotReductionCooldown, aff.hotReductionPerSecond, now, ref hasPending, ref minCd, ref expectedDecay, ref autoPool);
        InspectAutoDecayChannel(aff, CharacterAfflictions.STATUSTYPE.Poison, pActive, aff.poisonReductionCooldown, aff.poisonReductionPerSecond, now, ref hasPending, ref minCd, ref expectedDecay, ref autoPool);
        InspectAutoDecayChannel(aff, CharacterAfflictions.STATUSTYPE.Drowsy, dActive, aff.drowsyReductionCooldown, aff.drowsyReductionPerSecond, now, ref hasPending, ref minCd, ref expectedDecay, ref autoPool);
        // Spores are skipped while the character will zombify, matching their exclusion from
        // TempSum.
        if (!willZ)
        {
            InspectAutoDecayChannel(aff, CharacterAfflictions.STATUSTYPE.Spores, sActive, aff.sporesReductionCooldown, aff.sporesReductionPerSecond, now, ref hasPending, ref minCd, ref expectedDecay, ref autoPool);
        }

        // Cold uses the raw current value. It only counts outside fog and when not actively
        // applied, and its decay rate comes from the character's heat emission.
        float coldStOnly = SafeGetStatus(aff, CharacterAfflictions.STATUSTYPE.Cold);
        if (!inFog && !cActive && coldStOnly > 0.004f)
        {
            float warmRate = ResolveSelfWarmRatePerSec(local);
            if (warmRate > 0.0001f)
            {
                autoPool += coldStOnly;
                expectedDecay += warmRate;
                // The cold wait is 3 s minus the time since cold was last added. For example, 1.2
                // s gives a 1.8 s wait, while 2.95 s leaves 0.05, which is below 0.08 and so is
                // not pending.
                float coldChill = Mathf.Max(0f, 3f - Mathf.Max(0f, local.data.sinceAddedCold));
                if (coldChill > 0.08f)
                {
                    hasPending = true;
                    if (coldChill < minCd)
                    {
                        minCd = coldChill;
                    }
                }
            }
        }

        // Thorns join the pool only when at least one stuck thorn pops out on its own. They add no
        // decay rate, only a pool and a wait.
        float thornsSt = SafeGetStatus(aff, CharacterAfflictions.STATUSTYPE.Thorns);
        if (!tActive && thornsSt > 0.004f && aff.physicalThorns != null && aff.physicalThorns.Count > 0)
        {
            float sumThornInjury = 0f;
            float nextThornPopIn = float.MaxValue;
            bool hasAutoThorn = false;
            for (int ti = 0; ti < aff.physicalThorns.Count; ti++)
            {
                ThornOnMe thorn = aff.physicalThorns[ti];
                if (thorn == null || !thorn.stuckIn || !thorn.popsOutAutomatically)
                {
                    continue;
                }

                hasAutoThorn = true;
                float popOutAt = ReadThornPopOutTime(thorn);
                if (popOutAt > 0f)
                {
                    float wait = Mathf.Max(0f, popOutAt - now);
                    if (wait < nextThornPopIn)
                    {
                        nextThornPopIn = wait;
                    }
                }
            }

            if (hasAutoThorn)
            {
                sumThornInjury += thornsSt;
                // Waits of 90 s or more, including MaxValue when no thorn reports a positive
                // pop-out time, are not treated as pending.
                if (nextThornPopIn > 0.08f && nextThornPopIn < 90f)
                {
                    hasPending = true;
                    if (nextThornPopIn < minCd)
                    {
                        minCd = nextThornPopIn;
                    }
                }

                autoPool += sumThornInjury;
            }
        }

        SnapshotResult result = default;
        result.StatusRatePerSec = statusRate;
        result.TempRatePerSec = tempRate;
        result.ColdRatePerSec = cRate;
        result.HotRatePerSec = hRate;
        result.PoisonRatePerSec = pRate;
        result.DrowsyRatePerSec = dRate;
        result.ThornsRatePerSec = tRate;
        result.SporesRatePerSec = sRate;
        result.WindowSpanSec = spanSec;
        result.AnyActiveHazard = anyActive;
        result.RisingHazardText = risingParts.Count > 0 ? string.Join("、", risingParts) : string.Empty;
        result.HasPendingCooldown = hasPending;
        // The wait is floored at 0.1, so a minimum of 0.09 is reported as 0.1.
        result.CooldownRemainingSec = hasPending && minCd < 90f ? Mathf.Max(0.1f, minCd) : null;
        result.ExpectedAutoDecayRatePerSec = expectedDecay;
        result.AutoDecayablePool = autoPool;

        // The result is cached so same-frame callers get identical values.
        _lastResult = result;
        return _lastResult;
    }

    /// <summary>
    /// Decides whether one status is being applied now. It uses the later of its two last-added
    /// timestamps. When neither exceeds 0.01, sinceAdd is 999 and the status is never recent.
    /// </summary>
    private void EvaluateHazardChannel(
        CharacterAfflictions aff,
        CharacterAfflictions.STATUSTYPE st,
        string labelZh,
        float rate,
        float span,
        float now,
        bool isCollapsed,
        List<string> risingParts,
        ref bool anyActiveHazard,
        out bool isChannelActive)
    {
        isChannelActive = false;
        float cur = SafeGetStatus(aff, st);
        float incRemaining = SafeGetIncremental(aff, st);
        float addMax = Mathf.Max(SafeLastAddedIncremental(aff, st), SafeLastAdded(aff, st));
        float sinceAdd = addMax > 0.01f ? Mathf.Max(0f, now - addMax) : 999f;
        // For example, with a collapse start of 50.0, an addition at 50.2 is inside the grace
        // period, so it is not recent even at now 50.5.
        bool addedAfterCollapseGrace = !isCollapsed || addMax > _collapseStartedGameTime + PostCollapseGraceSec;
        bool recentContinuous = addedAfterCollapseGrace && sinceAdd <= ActiveHazardRecencySec;

        // A clear fall over a window of at least 0.35 s makes the channel inactive, whatever the
        // other signals say.
        if (span >= 0.35f && rate <= -0.0025f)
        {
            return;
        }

        float maxC = SafeGetStatusCap(aff, st);
        // Saturated means above 0.05 and either within 0.025 of the cap, or with the total status
        // sum at 1.97 or more.
        bool saturatedContinuous = cur > 0.05f && (cur >= maxC - 0.025f || aff.statusSum >= 1.97f);

        bool active;
        if (st == CharacterAfflictions.STATUSTYPE.Thorns)
        {
            // Thorns are active when recently added and either rising or saturated. A steady rise
            // of 0.005/s over at least 0.35 s also counts, even without a recent timestamp, as
            // long as it follows the grace period.
            active = (recentContinuous && (rate >= 0.002f || saturatedContinuous)) || (addedAfterCollapseGrace && span >= 0.35f && rate >= 0.005f);
        }
        else
        {
            // Other channels need a recent addition plus a rise, a saturated value that is not
            // falling faster than 0.001/s, or a pending increment during a short or empty window.
            // That last case covers the first moments after a buffer reset.
            bool sustained = recentContinuous && (rate >= 0.002f || (saturatedContinuous && rate >= -0.001f) || (span < 0.45f && incRemaining >= 0.002f));
            active = sustained;
        }

        if (!active)
        {
            return;
        }

        isChannelActive = true;
        anyActiveHazard = true;
        // The rate is shown in percent per second with one decimal, so 0.0123 becomes +1.2%/s.
        // Otherwise the label notes saturation or ongoing application.
        if (rate >= 0.0025f)
        {
            risingParts.Add($"{labelZh}(+{rate * 100f:F1}%/s)");
        }
        else if (saturatedContinuous)
        {
            risingParts.Add(labelZh + "(持续受创/已满)");
        }
        else
        {
            risingParts.Add(labelZh + "(持续施加)");
        }
    }

    /// <summary>
    /// A channel adds its value to the pool and its rate to the expected decay only when inactive,
    /// decaying faster than 0.0001/s, and above 0.004. sinceAdd holds a game time, and the age is
    /// derived from it. For example, a 2.0 s cooldown and an addition 0.5 s ago give a 1.5 s wait.
    /// </summary>
    private static void InspectAutoDecayChannel(
        CharacterAfflictions aff,
        CharacterAfflictions.STATUSTYPE st,
        bool isActiveHazard,
        float reductionCooldown,
        float reductionPerSecond,
        float now,
        ref bool hasPendingCooldown,
        ref float minCooldownLeft,
        ref float expectedDecayRate,
        ref float autoDecayablePool)
    {
        if (isActiveHazard || reductionPerSecond <= 0.0001f)
        {
            return;
        }

        float cur = SafeGetStatus(aff, st);
        if (cur <= 0.004f)
        {
            return;
        }

        autoDecayablePool += cur;
        expectedDecayRate += reductionPerSecond;
        float sinceAdd = SafeLastAdded(aff, st);
        if (sinceAdd > 0.01f && reductionCooldown > 0.05f)
        {
            float age = Mathf.Max(0f, now - sinceAdd);
            float wait = reductionCooldown - age;
            if (wait > 0.08f)
            {
                hasPendingCooldown = true;
                if (wait < minCooldownLeft)
                {
                    minCooldownLeft = wait;
                }
            }
        }
    }

    /// <summary>
    /// Returns heatAmount divided by rate from the first CharacterHeatEmission in the children,
    /// inactive ones included. For example, 0.02 and 0.5 give 0.04/s. It returns 0 when the
    /// component is missing, either value is too small, or the access throws.
    /// </summary>
    private static float ResolveSelfWarmRatePerSec(Character? local)
    {
        if (local == null)
        {
            return 0f;
        }

        try
        {
            CharacterHeatEmission? heatSrc = local.GetComponentInChildren<CharacterHeatEmission>(true);
            if (heatSrc != null && heatSrc.rate > 0.01f && heatSrc.heatAmount > 0.0001f)
            {
                return heatSrc.heatAmount / heatSrc.rate;
            }
        }
        catch
        {
        }

        return 0f;
    }

    /// <summary>
    /// When full, the write lands on the oldest slot and the head advances. For example, head 5
    /// with count 24 writes slot 5 and moves head to 6.
    /// </summary>
    private void PushSample(ContinuousSample s)
    {
        int slot = (_ringHead + _ringCount) % BufferCapacity;
        if (_ringCount == BufferCapacity)
        {
            _ringHead = (_ringHead + 1) % BufferCapacity;
        }
        else
        {
            _ringCount++;
        }

        _ring[slot] = s;
    }

    /// <summary>
    /// Needs at least two stored samples. A sample pushed this frame has age 0 and is skipped. For
    /// example, ages 0.32, 0.8, 1.12 and 1.6 are 0.63, 0.15, 0.17 and 0.65 from the target, so 0.8
    /// is chosen.
    /// </summary>
    private bool TryFindWindowAnchor(float now, out ContinuousSample anchor, out float span)
    {
        anchor = default;
        span = 0f;
        if (_ringCount < 2)
        {
            return false;
        }

        int bestSlot = -1;
        float bestDist = float.MaxValue;
        float bestSpan = 0f;
        // Picks the stored sample whose age is closest to 0.95 s, within 0.3–1.65 s.
        for (int k = 0; k < _ringCount; k++)
        {
            int slot = (_ringHead + k) % BufferCapacity;
            float dt = now - _ring[slot].GameTime;
            if (dt < 0.3f || dt > MaxWindowSec)
            {
                continue;
            }

            float dist = Mathf.Abs(dt - TargetWindowSec);
            if (dist < bestDist)
            {
                bestDist = dist;
                bestSlot = slot;
                bestSpan = dt;
            }
        }

        if (bestSlot < 0)
        {
            // 窗口内没有合适锚点时退回最老样本
            int oldestSlot = _ringHead;
            // The oldest sample is accepted only if its age is between 0.25 and 2.15 s.
            float dtOldest = now - _ring[oldestSlot].GameTime;
            if (dtOldest >= 0.25f && dtOldest <= 2.15f)
            {
                anchor = _ring[oldestSlot];
                span = dtOldest;
                return true;
            }

            return false;
        }

        anchor = _ring[bestSlot];
        span = bestSpan;
        return span >= 0.25f;
    }

    /// <summary>
    /// Returns null when the field is missing, the value is not a float array, or reading throws.
    /// Callers then treat every decrement as zero.
    /// </summary>
    private static float[]? ReadDecrementalArray(CharacterAfflictions aff)
    {
        if (aff == null || DecrementalStatusesField == null)
        {
            return null;
        }

        try
        {
            return DecrementalStatusesField.GetValue(aff) as float[];
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns 0 on any failure or a non-float value. Callers treat 0 as no known pop-out time.
    /// </summary>
    private static float ReadThornPopOutTime(ThornOnMe thorn)
    {
        if (thorn == null || ThornPopOutTimeField == null)
        {
            return 0f;
        }

        try
        {
            object? v = ThornPopOutTimeField.GetValue(thorn);
            return v is float f ? f : 0f;
        }
        catch
        {
            return 0f;
        }
    }

    /// <summary>
    /// Takes the status sum minus weight, then adds pending increments minus pending decrements for
    /// indices 0 to 14, skipping weight. For example, a sum of 1.2 and weight 0.3 give 0.9, and
    /// with poison +0.1 and hot -0.05 pending the result is 0.95.
    /// </summary>
    private static float ComputeContinuousNonWeightSum(CharacterAfflictions aff, float[]? decArr, float weightCur)
    {
        float permAccum = Mathf.Max(0f, aff.statusSum - weightCur);
        float temp = 0f;
        for (int e = 0; e <= 14; e++)
        {
            if (e == (int)CharacterAfflictions.STATUSTYPE.Weight)
            {
                continue;
            }

            CharacterAfflictions.STATUSTYPE st = (CharacterAfflictions.STATUSTYPE)e;
            float inc = SafeGetIncremental(aff, st);
            float dec = decArr != null && e < decArr.Length ? Mathf.Max(0f, decArr[e]) : 0f;
            temp += inc - dec;
        }

        return Mathf.Max(0f, permAccum + temp);
    }

    private static float SafeGetContinuous(CharacterAfflictions aff, CharacterAfflictions.STATUSTYPE type, float[]? decArr)
    {
        float cur = SafeGetStatus(aff, type);
        float inc = SafeGetIncremental(aff, type);
        int idx = (int)type;
        float dec = decArr != null && idx >= 0 && idx < decArr.Length ? Mathf.Max(0f, decArr[idx]) : 0f;
        return Mathf.Max(0f, cur + inc - dec);
    }

    /// <summary>
    /// Exceptions become 0, and the value is floored at 0 so readings never go negative.
    /// </summary>
    private static float SafeGetStatus(CharacterAfflictions aff, CharacterAfflictions.STATUSTYPE type)
    {
        try
        {
            return Mathf.Max(0f, aff.GetCurrentStatus(type));
        }
        catch
        {
            return 0f;
        }
    }

    private static float SafeGetIncremental(CharacterAfflictions aff, CharacterAfflictions.STATUSTYPE type)
    {
        try
        {
            return Mathf.Max(0f, aff.GetIncrementalStatus(type));
        }
        catch
        {
            return 0f;
        }
    }

    /// <summary>
    /// Returns the game time of the last addition, unclamped, or 0 on an exception. Callers treat
    /// values at or below 0.01 as never added.
    /// </summary>
    private static float SafeLastAdded(CharacterAfflictions aff, CharacterAfflictions.STATUSTYPE type)
    {
        try
        {
            return aff.LastAddedStatus(type);
        }
        catch
        {
            return 0f;
        }
    }

    private static float SafeLastAddedIncremental(CharacterAfflictions aff, CharacterAfflictions.STATUSTYPE type)
    {
        try
        {
            return aff.LastAddedIncrementalStatus(type);
        }
        catch
        {
            return 0f;
        }
    }

    /// <summary>
    /// The cap is floored at 0.1 and becomes 2 on an exception, which keeps the saturation test
    /// usable.
    /// </summary>
    private static float SafeGetStatusCap(CharacterAfflictions aff, CharacterAfflictions.STATUSTYPE type)
    {
        try
        {
            return Mathf.Max(0.1f, aff.GetStatusCap(type));
        }
        catch
        {
            return 2f;
        }
    }

    /// <summary>
    /// Calls Sample, so it shares that frame's cached trend. It then picks the first matching kind
    /// in the order permanent_fatal, hazard_worsening, recovering, cooldown_pending, stalled.
    /// </summary>
    public CollapseDiagnosisDto BuildCollapseDiagnosis(
        Character? local,
        AfflictionSnapshot affSnap,
        float permanentSum,
        float tempSum)
    {
        SnapshotResult trend = Sample(local);
        bool meaningfulTemp = FallLethalityEstimator.HasMeaningfulTempStatuses(local, true);
        bool lethal = FallLethalityEstimator.NobodyIsAlive(local, true);
        bool willZombify = local != null && local.refs != null && local.refs.afflictions != null && local.refs.afflictions.willZombify;
        bool shouldPetrify = local != null && local.data != null && local.data.shouldPetrify;
        bool fullyPassed = local != null && local.data != null && local.data.fullyPassedOut;
        float deathTimer = local != null && local.data != null ? Mathf.Clamp01(local.data.deathTimer) : 0f;
        // A provided snapshot takes priority over live affliction values.
        float totalStatus = affSnap != null ? affSnap.StatusSum : (local != null && local.refs != null && local.refs.afflictions != null ? local.refs.afflictions.statusSum : 0f);
        float weight = affSnap != null
            ? affSnap.Weight
            : (local != null && local.refs != null && local.refs.afflictions != null
                ? SafeGetStatus(local.refs.afflictions, CharacterAfflictions.STATUSTYPE.Weight)
                : 0f);
        float permSum = Mathf.Max(0f, permanentSum - weight);

        // Petrifying or zombifying is always fatal. Otherwise it is fatal only without meaningful
        // temporary statuses and with either full pass-out or a non-weight permanent sum of at
        // least 1.
        bool permanentFatal = shouldPetrify || willZombify || (
            !meaningfulTemp &&
            (fullyPassed || permSum >= 1f));
        // The 10 s base applies only when permanently fatal and lethal. For example, deathTimer
        // 0.4 with the 60 s base gives 36 s.
        float baseSec = permanentFatal && lethal ? 10f : 60f;
        float remaining = Mathf.Max(0f, (1f - deathTimer) * baseSec);

        bool hazardWorsening = !permanentFatal && trend.AnyActiveHazard;
        // && binds tighter than ||, so the last clause needs both the status and temp rates to be
        // falling.
        bool recovering = !permanentFatal && !hazardWorsening &&
                          (totalStatus < 1f ||
                           trend.TempRatePerSec <= -0.002f ||
                           trend.StatusRatePerSec <= -0.0025f && trend.TempRatePerSec <= -0.0008f);
        // Pending means removing the auto-decayable pool would leave the total below 0.999. For
        // example, a total of 1.3 with a pool of 0.4 leaves 0.9.
        bool cooldownPending =
            !permanentFatal && !hazardWorsening && !recovering && trend.HasPendingCooldown &&
            totalStatus - trend.AutoDecayablePool < 0.999f;

        string kind;
        string tempTrend;
        string statusTrend;
        if (permanentFatal)
        {
            kind = "permanent_fatal";
            // Permanent cases still report real directions from the rates rather than fixed
            // values.
            tempTrend = trend.TempRatePerSec <= -0.0025f ? "falling" : (trend.AnyActiveHazard ? "rising" : "stable");
            statusTrend = trend.StatusRatePerSec <= -0.0025f ? "falling" : (trend.AnyActiveHazard ? "rising" : "stable");
        }
        else if (hazardWorsening)
        {
            kind = "hazard_worsening";
            tempTrend = "rising";
            statusTrend = "rising";
        }
        else if (recovering)
        {
            kind = "recovering";
            tempTrend = "falling";
            statusTrend = "falling";
        }
        else if (cooldownPending)
        {
            kind = "cooldown_pending";
            tempTrend = "stable";
            statusTrend = "stable";
        }
        else
        {
            kind = "stalled";
            tempTrend = "stable";
            statusTrend = "stable";
        }

        // 3 s minus the time since passing out, so 1.2 s ago gives 1.8.
        float passedOutRemaining = 0f;
        if (local != null && local.data != null && local.data.lastPassedOut > 0.01f)
        {
            passedOutRemaining = Mathf.Max(0f, 3f - Mathf.Max(0f, Time.time - local.data.lastPassedOut));
        }

        float? estimatedRecover = null;
        if (kind == "recovering")
        {
            if (totalStatus < 1f)
            {
                estimatedRecover = Round1(passedOutRemaining);
            }
            else
            {
                // Uses the faster of the temp and status falling rates, falling back to the
                // expected decay rate when both are slow. For example, a total of 1.2 at 0.05/s
                // gives about 4.1 s. The estimate is at least the pass-out remainder and is kept
                // only within 0–180 s.
                float releaseRate = Mathf.Max(-trend.TempRatePerSec, -trend.StatusRatePerSec);
                float decayHint = trend.ExpectedAutoDecayRatePerSec;
                if (releaseRate < 0.002f && decayHint > 0.002f)
                {
                    releaseRate = decayHint;
                }

                if (releaseRate >= 0.002f)
                {
                    float toOnePass = (totalStatus - 0.995f) / releaseRate;
                    float eta = Mathf.Max(passedOutRemaining, toOnePass);
                    if (eta >= 0f && eta <= 180f)
                    {
                        estimatedRecover = Round1(eta);
                    }
                }
            }
        }
        else if (kind == "cooldown_pending" && trend.CooldownRemainingSec.HasValue &&
                 trend.ExpectedAutoDecayRatePerSec >= 0.002f)
        {
            // For example, a 1.5 s cooldown plus (1.1 - 0.995) / 0.05 gives about 3.6 s.
            float remainingToOne = Mathf.Max(0f, totalStatus - 0.995f);
            float eta = trend.CooldownRemainingSec.Value + remainingToOne / trend.ExpectedAutoDecayRatePerSec;
            float etaClamped = Mathf.Max(passedOutRemaining, eta);
            if (etaClamped >= 0f && etaClamped <= 180f)
            {
                estimatedRecover = Round1(etaClamped);
            }
        }

        string hugRescuableLabels = string.Empty;
        // Hug labels are requested only for non-fatal kinds and only when an active controller
        // exists.
        if (kind != "permanent_fatal" && CompanionController.ActiveInstance != null &&
            CompanionController.ActiveInstance.CanHugRelieveCollapsedPlayer(local, out string hugLabel))
        {
            hugRescuableLabels = hugLabel;
        }

        // Positive deltas are zeroed for every kind except hazard_worsening, so the other kinds
        // never report a rising number.
        float statusSumDelta = !hazardWorsening && trend.StatusRatePerSec > 0f ? 0f : trend.StatusRatePerSec;
        float tempStatusSumDelta = !hazardWorsening && trend.TempRatePerSec > 0f ? 0f : trend.TempRatePerSec;

        // Times are rounded to 0.1, sums and the timer to 0.001, and deltas to 0.0001.
        // RisingHazard is filled only when worsening.
        var dto = new CollapseDiagnosisDto
        {
            Kind = kind,
            DeathTimer = Round3(deathTimer),
            RemainingSeconds = Round1(remaining),
            CooldownRemainingSeconds = kind == "cooldown_pending" && trend.CooldownRemainingSec.HasValue
                ? Round1(trend.CooldownRemainingSec.Value)
                : null,
            HasMeaningfulTempStatuses = meaningfulTemp,
            PermanentStatusSum = Round3(permanentSum),
            TempStatusSum = Round3(tempSum),
            StatusSumDeltaPerSec = (float)Math.Round(statusSumDelta, 4),
            StatusTrend = statusTrend,
            TempStatusDeltaPerSec = (float)Math.Round(tempStatusSumDelta, 4),
            TempStatusTrend = tempTrend,
            RisingHazard = hazardWorsening ? (trend.RisingHazardText ?? string.Empty) : string.Empty,
            EstimatedRecoverSeconds = estimatedRecover,
            HugRescuableLabels = hugRescuableLabels,
        };

        return dto;
    }

    /// <summary>
    /// Math.Round with digits rounds midpoints to even by default, so results can differ from
    /// half-up rounding.
    /// </summary>
    private static float Round1(float v)
    {
        return (float)Math.Round(v, 1);
    }

    private static float Round3(float v)
    {
        return (float)Math.Round(v, 3);
    }
}

/*
 * Decides when and how the companion may throw a real ground item at a player, both for a direct
 * tool request and for an armed "watch" that is re-evaluated over time. TryHandlePrankTool is the
 * entry point. It normalizes the action, answers cancel, watch and scan itself, and for a throw
 * runs its gates, scans and filters candidates, checks each candidate for a clear arc, then starts
 * PrankPickupAndThrowRoutine. EvaluatePrankWatch uses the same target safety test and arc probing,
 * stores its results in the _prankWatch fields, and raises OnPrankWatchChanged when readiness or
 * safety flips and OnPrankNarrativeEdge on a rising edge of readiness. Safety is a chain of
 * character-state, terrain raycast and nearby-hazard checks, each giving a reason string, while
 * the mask and radius helpers size physics queries.
 */
using PeakCompanion.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PeakCompanion.Core
{
    public sealed partial class CompanionPrankController : MonoBehaviour
    {
        /// <summary>
        /// Recomputes watch state for one tick: target safety and its reason, up to four distinct
        /// ready items, and the overall opportunity flag, then fires the change and edge events. It
        /// does nothing unless a watch is armed and a local character exists. Passing
        /// emitOpportunityEdge false lets the arming call evaluate without announcing, and
        /// isBridgeOnline also gates the narrative event.
        /// </summary>
        private void EvaluatePrankWatch(Character local, bool isBridgeOnline, bool emitOpportunityEdge)
        {
            if (!_prankWatchActive || local == null)
            {
                return;
            }
            bool allowChaotic = ResolveNormalizedMischiefMode() == "chaotic";
            // The stored spec is resolved again on every tick, so the target follows whoever it
            // names now. The label is overwritten only when resolution yields a non-blank one, so
            // the last known label is kept otherwise.
            Character target = ResolvePrankTarget(local, _prankWatchTargetSpec, out string resolvedLabel);
            if (!string.IsNullOrWhiteSpace(resolvedLabel))
            {
                _prankWatchTargetLabel = resolvedLabel;
            }
            IReadOnlyList<Item> allItems = Item.ALL_ITEMS;

            // The previous values are captured before they are overwritten, so the change event
            // below fires only on a transition.
            bool priorReady = _prankWatchOpportunityReady;
            bool priorSafe = _prankWatchTargetSafe;

            bool safe = EvaluateTargetAbsoluteSafety(target, allItems, allowChaotic, out string unsafeReason);
            _prankWatchTargetSafe = safe;
            _prankWatchUnsafeReason = safe ? string.Empty : unsafeReason;

            // The ready list is rebuilt from scratch on every tick and stays empty whenever the
            // target is unsafe.
            _prankWatchReadyItems.Clear();

            // Readiness also needs an idle companion. A cooldown of up to 0.5 s still counts as
            // ready, so an almost expired cooldown does not hide an opportunity. Item probing
            // below does not depend on this flag and runs whenever the target is safe.
            bool stateSafeToThrow = safe
                && !_isExecutingPrank
                && PrankCooldownRemainingSec <= 0.5f
                && _controller != null
                && _controller.InteractionState != CompanionInteractionState.GripRescue
                && _controller.InteractionState != CompanionInteractionState.StunnedPhysics;

            if (safe && target != null)
            {
                // Candidates pass through the same preference filter as a direct throw, and then
                // up to 10 diverse ones are probed for an arc.
                List<PrankItemCandidate> rawCandidates = ScanNearbyGroundCandidates(allowChaotic, allItems);
                List<PrankItemCandidate> filtered = FilterCandidatesByPreference(rawCandidates, _prankWatchItemPref);
                List<PrankItemCandidate> itemsToProbe = BuildDiverseProbeList(filtered, 10);

                HashSet<string> seenKinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The loop stops once four items are ready or when the probe list runs out.
                for (int i = 0; i < itemsToProbe.Count && _prankWatchReadyItems.Count < 4; i++)
                {
                    PrankItemCandidate c = itemsToProbe[i];
                    if (c == null || !c.IsStillAvailable())
                    {
                        continue;
                    }
                    // The dedup key joins kind and source-pile flag, so "banana|0" and "banana|1"
                    // can both be listed but two loose bananas cannot. The key is added only after
                    // a successful arc, so a blocked item does not hide a later one of the same
                    // kind.
                    string ck = c.Kind + "|" + (c.IsSourcePile ? 1 : 0);
                    if (seenKinds.Contains(ck))
                    {
                        continue;
                    }
                    // The probe starts 0.34 m above the item's position.
                    Vector3 itemVantage = c.SourcePosition + (Vector3.up * 0.34f);
                    // The candidate's source fake item transform is held in _ignoredSourceFakeTf
                    // for this single probe only. It is reset right after, so it never carries
                    // over to the next candidate.
                    _ignoredSourceFakeTf = c.SourceFakeItem != null ? c.SourceFakeItem.transform : null;
                    bool hit = TryFindClearVantageAndArc(itemVantage, target, c.PrototypeItem, c.Kind, out _, out _, out _, out _, out _);
                    _ignoredSourceFakeTf = null;
                    if (hit)
                    {
                        seenKinds.Add(ck);
                        // The distance is rounded to one decimal, so 3.46 becomes 3.5.
                        // IsSourcePile is either true or null, never false.
                        _prankWatchReadyItems.Add(new NearbyPrankItemDto
                        {
                            Name = c.DisplayName,
                            Kind = c.Kind,
                            Tier = c.Tier,
                            DistanceMeters = (float)Math.Round(c.Distance, 1),
                            IsSourcePile = c.IsSourcePile ? true : (bool?)null
                        });
                    }
                }
            }

            // An opportunity needs both the idle-state flag and at least one item with a clear
            // arc.
            bool opportunityReady = stateSafeToThrow && _prankWatchReadyItems.Count > 0;
            _prankWatchOpportunityReady = opportunityReady;

            // The change event fires on a flip of readiness or safety, not when only the item list
            // changes.
            if (opportunityReady != priorReady || safe != priorSafe)
            {
                OnPrankWatchChanged?.Invoke();
            }

            float now = Time.unscaledTime;
            // The narrative edge fires only on a false-to-true transition of readiness, with the
            // bridge online, and after the dedup window. For example, if the window resolved to 30
            // s and readiness drops and returns 10 s later, no second event is sent until the
            // window ends.
            if (emitOpportunityEdge && isBridgeOnline && opportunityReady && !_wasOpportunityReadyLastTick && now >= _prankOpportunityCooldownUntil)
            {
                // The window is the longer of the minimum debounce and the online cooldown.
                float dedupWindow = Mathf.Max(PrankOpportunityMinDebounceSec, ResolveOnlinePrankCooldownSec());
                _prankOpportunityCooldownUntil = now + dedupWindow;

                List<string> itemLabels = new List<string>(_prankWatchReadyItems.Count);
                for (int i = 0; i < _prankWatchReadyItems.Count; i++)
                {
                    NearbyPrankItemDto nd = _prankWatchReadyItems[i];
                    // Each label looks like "Name(3.5m)", with an extra marker appended for
                    // chaotic-tier items.
                    itemLabels.Add(string.Format("{0}({1:F1}m{2})", nd.Name, nd.DistanceMeters, nd.Tier == "chaotic" ? ",高危" : string.Empty));
                }
                string prefTag = string.IsNullOrWhiteSpace(_prankWatchItemPref) ? string.Empty : "｜偏好:" + _prankWatchItemPref;
                string summary = "使坏时机已就绪（备忘 " + _prankWatchArmedClock + "记｜目标:" + _prankWatchTargetLabel + prefTag + "）：目标当前处于安全平地且周围无临崖与危险源，附近可用整蛊道具：" + string.Join("、", itemLabels) + "。";
                _log?.LogInfo("[Prank:Watch] " + summary);
                OnPrankNarrativeEdge?.Invoke("prank_opportunity", "normal", summary);
            }

            // This is recorded on every call, even when nothing is emitted, so edge detection
            // always compares consecutive evaluations.
            _wasOpportunityReadyLastTick = opportunityReady;
        }

        /// <summary>
        /// The checks run in a fixed order, and the first one that fails sets unsafeReason and
        /// returns false. A true result means every check passed and unsafeReason is empty. In the
        /// airport the stamina, slope and cliff checks are skipped, but the hazard scan still runs.
        /// Negative status fails here at 0.45, compared with 0.7 in the throw path's playful gate.
        /// </summary>
        private bool EvaluateTargetAbsoluteSafety(Character target, IReadOnlyList<Item> allItems, bool allowChaotic, out string unsafeReason)
        {
            unsafeReason = string.Empty;
            if (target == null || target.data == null)
            {
                unsafeReason = "目标不在范围内";
                return false;
            }
            if (target.data.dead)
            {
                unsafeReason = "目标已阵亡";
                return false;
            }
            if (target.data.passedOut || target.data.fullyPassedOut)
            {
                unsafeReason = "目标已晕倒";
                return false;
            }
            if (target.data.isClimbing || target.data.isRopeClimbing || target.data.isVineClimbing)
            {
                unsafeReason = "目标正在攀爬";
                return false;
            }
            if (!target.data.isGrounded)
            {
                unsafeReason = "目标未稳站地面";
                return false;
            }
            // More than 0.1 s of fall time counts as having fallen.
            if (target.data.fallSeconds > 0.1f)
            {
                unsafeReason = "目标正处于倒地状态";
                return false;
            }
            // Distance is measured from the companion's own transform to the target's center.
            if (Vector3.Distance(transform.position, target.Center) > MaxTargetRangeMeters)
            {
                unsafeReason = "目标距离过远";
                return false;
            }

            // Missing affliction references count as a status of 0.
            float afflictionSum = (target.refs != null && target.refs.afflictions != null) ? target.refs.afflictions.statusSum : 0f;
            if (afflictionSum >= 0.45f)
            {
                unsafeReason = "目标负面状态偏高";
                return false;
            }

            // Base and extra stamina are added together, so 0.15 + 0.05 = 0.2 fails the 0.25 bar.
            float stamina = target.data.currentStamina + target.data.extraStamina;
            if (!target.inAirport && stamina < 0.25f)
            {
                unsafeReason = "目标体力偏低";
                return false;
            }

            if (!target.inAirport)
            {
                // A near-zero ground normal skips this check. Otherwise a normal tilted 40° from
                // up fails and one tilted 30° passes.
                if (target.data.groundNormal.sqrMagnitude > 0.01f && Vector3.Angle(target.data.groundNormal, Vector3.up) > 36.0f)
                {
                    unsafeReason = "脚下坡度过陡";
                    return false;
                }
                if (HasNearbyCliffDropOff(target))
                {
                    unsafeReason = "周围临近悬崖";
                    return false;
                }
            }

            if (HasNearbyActiveHazard(target, allItems, allowChaotic, out string hazardReason))
            {
                unsafeReason = hazardReason;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Probes eight horizontal directions, 45° apart, around the target's ground point. In each
        /// direction, a 3.8 m ray at chest height that hits a non-character collider means a wall
        /// blocks that side, and the direction is skipped. Otherwise a downward ray cast from 1.15
        /// m above the point 3.8 m out must hit within 4.8 m and no more than 2.6 m below the
        /// ground point. A miss or a deeper hit reports a cliff, and any exception yields false.
        /// </summary>
        private bool HasNearbyCliffDropOff(Character target)
        {
            try
            {
                // With no item, the mask is built from layer 0's collision settings plus the
                // physical layers.
                int obstacleMask = GetPrankObstacleMask(null);
                // A ground position near the origin is treated as unset, and the point 0.72 m
                // below the character's center is used instead.
                Vector3 groundCenter = target.data.groundPos.sqrMagnitude > 0.01f ? target.data.groundPos : target.Center - Vector3.up * 0.72f;
                const int directionCount = 8;
                const float probeDistance = 3.8f;
                for (int i = 0; i < directionCount; i++)
                {
                    // For example, i = 2 gives an angle of π/2 and a direction of (0, 0, 1).
                    float angle = i * (Mathf.PI * 2f / directionCount);
                    Vector3 dir = new Vector3(Mathf.Cos(angle), 0.0f, Mathf.Sin(angle));
                    Vector3 start = groundCenter + Vector3.up * 0.85f;

                    // Hits on characters are not treated as walls, so a player standing beside the
                    // target does not hide a drop.
                    if (Physics.Raycast(start, dir, out RaycastHit wallHit, probeDistance, obstacleMask, QueryTriggerInteraction.Ignore) && wallHit.collider != null && wallHit.collider.GetComponentInParent<Character>() == null)
                    {
                        continue;
                    }

                    if (!Physics.Raycast(groundCenter + dir * probeDistance + Vector3.up * 1.15f, Vector3.down, out RaycastHit downHit, 4.8f, obstacleMask, QueryTriggerInteraction.Ignore))
                    {
                        return true;
                    }
                    // With a ground point at y = 10, a hit at y = 7.0 lies below 7.4 and counts as
                    // a cliff, while a hit at 8.0 does not.
                    if (downHit.point.y < groundCenter.y - 2.6f)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Reads Dynamite state through cached reflection fields, any of which may be null.
        /// Exploded counts as not lit and playing sparks count as lit. Otherwise a fuse that has
        /// dropped more than 0.05 below a positive start value counts as lit: with a start of 5.0,
        /// 4.9 is lit and 4.97 is not. Missing fields read as 0, and exceptions yield false.
        /// </summary>
        private static bool IsDynamiteLit(Dynamite dyn)
        {
            if (dyn == null)
            {
                return false;
            }
            try
            {
                if (DynamiteHasExplodedField != null && DynamiteHasExplodedField.GetValue(dyn) is bool exploded && exploded)
                {
                    return false;
                }
                if (DynamiteSparksField != null && DynamiteSparksField.GetValue(dyn) is ParticleSystem sparks && sparks != null && sparks.isPlaying)
                {
                    return true;
                }
                float liveFuse = DynamiteFuseTimeField != null && DynamiteFuseTimeField.GetValue(dyn) is float f1 ? f1 : 0f;
                float startFuse = DynamiteStartFuseField != null && DynamiteStartFuseField.GetValue(dyn) is float f2 ? f2 : 0f;
                if (liveFuse > 0.01f && startFuse > 0.01f && liveFuse < startFuse - 0.05f)
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Works in two passes. The first checks items in allItems within 8.5 m of the target
        /// center against per-hazard radii. The second, outside the airport only, searches the
        /// whole scene for tornadoes, mushroom zombies and antlions. The first hit returns true
        /// with its reason, and each lookup sits in its own try/catch, so a failure counts as no
        /// hazard for that check.
        /// </summary>
        private bool HasNearbyActiveHazard(Character target, IReadOnlyList<Item> allItems, bool allowChaotic, out string reason)
        {
            reason = string.Empty;
            if (target == null)
            {
                return false;
            }
            Vector3 center = target.Center;

            if (allItems != null)
            {
                for (int i = 0; i < allItems.Count; i++)
                {
                    Item it = allItems[i];
                    if (it == null || !it.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    float dist = Vector3.Distance(center, it.transform.position);
                    // 8.5 m is the widest item radius, so every tighter check below lies inside
                    // it.
                    if (dist > 8.5f)
                    {
                        continue;
                    }

                    try
                    {
                        // Inactive children are included in the search.
                        Dynamite dyn = it.GetComponentInChildren<Dynamite>(true);
                        if (dyn != null && IsDynamiteLit(dyn))
                        {
                            reason = "附近有已点燃炸药";
                            return true;
                        }
                    }
                    catch
                    {
                    }

                    if (dist <= 7.5f)
                    {
                        try
                        {
                            Beehive hive = it.GetComponentInChildren<Beehive>(true);
                            // A hive counts as active only when the reflected current-bees field
                            // holds a non-null value.
                            if (hive != null && BeehiveCurrentBeesField != null && BeehiveCurrentBeesField.GetValue(hive) != null)
                            {
                                reason = "附近有活跃蜂群";
                                return true;
                            }
                        }
                        catch
                        {
                        }
                    }

                    if (dist <= 5.0f)
                    {
                        try
                        {
                            if (it.GetComponentInChildren<Scorpion>(true) != null)
                            {
                                reason = "附近有毒蝎";
                                return true;
                            }
                        }
                        catch
                        {
                        }
                    }

                    // A cactus at the feet blocks only in non-chaotic modes, within 2.1 m, and
                    // only when the item is not stuck to a body.
                    if (!allowChaotic && dist <= 2.1f && !IsItemStuckToBody(it))
                    {
                        try
                        {
                            if (it.GetComponentInChildren<StickyCactus>(true) != null || it.GetComponentInChildren<CactusBall>(true) != null)
                            {
                                reason = "脚边紧贴仙人球";
                                return true;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            if (!target.inAirport)
            {
                try
                {
                    // Each evaluation searches the whole scene, and only active instances within
                    // range count.
                    Tornado[] tornadoes = UnityEngine.Object.FindObjectsByType<Tornado>(FindObjectsSortMode.None);
                    for (int i = 0; i < tornadoes.Length; i++)
                    {
                        if (tornadoes[i] != null && tornadoes[i].gameObject.activeInHierarchy && Vector3.Distance(center, tornadoes[i].transform.position) <= 16f)
                        {
                            reason = "附近有龙卷风";
                            return true;
                        }
                    }
                }
                catch
                {
                }

                try
                {
                    MushroomZombie[] zombies = UnityEngine.Object.FindObjectsByType<MushroomZombie>(FindObjectsSortMode.None);
                    for (int i = 0; i < zombies.Length; i++)
                    {
                        if (zombies[i] != null && zombies[i].gameObject.activeInHierarchy && Vector3.Distance(center, zombies[i].transform.position) <= 10f)
                        {
                            reason = "附近有危险生物";
                            return true;
                        }
                    }
                }
                catch
                {
                }

                try
                {
                    Antlion[] antlions = UnityEngine.Object.FindObjectsByType<Antlion>(FindObjectsSortMode.None);
                    for (int i = 0; i < antlions.Length; i++)
                    {
                        if (antlions[i] != null && antlions[i].gameObject.activeInHierarchy && Vector3.Distance(center, antlions[i].transform.position) <= 9f)
                        {
                            reason = "附近有蚁狮陷阱";
                            return true;
                        }
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Handles one tool request and returns either true with an anonymous result object or
        /// false with a user-facing error. Cancel aliases are handled before any scene check, so a
        /// watch can be cleared even outside a game scene. Watch, scan and throw all need a local
        /// character, an unmerged controller and a mode other than off. Any unmatched action
        /// proceeds as a throw, and a successful throw only means the pickup coroutine was started.
        /// </summary>
        public bool TryHandlePrankTool(string action, string targetSpecifier, string itemPreference, out object resultData, out string error)
        {
            resultData = null;
            error = null;

            // Blank input becomes "throw", and " Watch " becomes "watch".
            string normalizedAction = string.IsNullOrWhiteSpace(action) ? "throw" : action.Trim().ToLowerInvariant();
            string mischiefMode = ResolveNormalizedMischiefMode();
            Character local = StateSampler.TryGetLocalCharacter();

            if (normalizedAction == "cancel_watch" || normalizedAction == "cancel" || normalizedAction == "disarm" || normalizedAction == "unwatch" || normalizedAction == "clear_watch")
            {
                // The armed state is captured before clearing, so the reply can say whether a
                // watch was active.
                bool wasArmed = _prankWatchActive;
                ClearPrankWatch(notify: true);
                resultData = new
                {
                    action = "cancel_watch",
                    cancelled = true,
                    wasActive = wasArmed,
                    prankWatch = (PrankWatchDto)null,
                    message = wasArmed ? "已取消使坏备忘，后续状态推送将不再附带该状态。" : "当前本来就没有挂起使坏备忘。"
                };
                return true;
            }

            if (local == null || local.data == null)
            {
                error = "当前不在游戏场景内，无法执行整活互动。";
                return false;
            }

            // A null controller is also rejected here, and the later throw checks rely on this
            // when they read _controller.InteractionState.
            if (_controller == null || _controller.MergedWithPlayer)
            {
                error = "你当前已处于融合状态，点燃下一处篝火前无法触碰实体道具。";
                return false;
            }

            if (mischiefMode == "off")
            {
                error = "当前损友整活模式已关闭（MischiefMode=off），可在 Alt+C 面板切换至「轻度整活」或「混乱损友」档位。";
                return false;
            }

            if (normalizedAction == "watch" || normalizedAction == "arm" || normalizedAction == "set_watch")
            {
                // A blank specifier defaults to "player".
                string desiredSpec = string.IsNullOrWhiteSpace(targetSpecifier) ? "player" : targetSpecifier.Trim();
                Character desiredTarget = ResolvePrankTarget(local, desiredSpec, out string desiredLabel);
                if (desiredTarget == null)
                {
                    error = "未找到目标「" + desiredSpec + "」，无法挂起使坏备忘。";
                    return false;
                }

                _prankWatchActive = true;
                // A local target is stored as "player", so later re-resolution always maps back to
                // the local character.
                _prankWatchTargetSpec = desiredTarget.IsLocal ? "player" : desiredSpec;
                _prankWatchTargetLabel = desiredLabel;
                _prankWatchItemPref = string.IsNullOrWhiteSpace(itemPreference) ? string.Empty : itemPreference.Trim();
                _prankWatchArmedClock = DateTime.Now.ToString("HH:mm:ss");
                _prankWatchArmedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                _prankWatchThrowsSinceArmed = 0;
                // Arming evaluates at once with edges suppressed, then records the current
                // readiness as the last tick. As a result the next periodic evaluation announces
                // only a fresh transition, not a state that already held at arming.
                _wasOpportunityReadyLastTick = false;
                // The first periodic evaluation is scheduled one interval from now.
                _nextPrankWatchEvalAt = Time.unscaledTime + WatchEvalIntervalSec;
                EvaluatePrankWatch(local, true, false);
                _wasOpportunityReadyLastTick = _prankWatchOpportunityReady;
                // The change event fires here unconditionally, even if EvaluatePrankWatch has
                // already fired one.
                OnPrankWatchChanged?.Invoke();

                PrankWatchDto watchDto = BuildPrankWatchDto();
                string readinessHint;
                // Hints are chosen in priority order: ready items first, then the unsafe reason,
                // then a cooldown above 0.5 s, and otherwise "no items".
                if (watchDto != null && watchDto.OpportunityReady && watchDto.ReadyItems != null && watchDto.ReadyItems.Count > 0)
                {
                    List<string> labels = new List<string>(watchDto.ReadyItems.Count);
                    for (int i = 0; i < watchDto.ReadyItems.Count; i++)
                    {
                        labels.Add(string.Format("{0}({1:F1}m)", watchDto.ReadyItems[i].Name, watchDto.ReadyItems[i].DistanceMeters));
                    }
                    readinessHint = "当前目标处于安全环境，附近已有可用整蛊道具：" + string.Join("、", labels) + "。";
                }
                else if (watchDto != null && !watchDto.TargetSafe)
                {
                    readinessHint = "当前暂不满足安全环境（" + watchDto.UnsafeReason + "），游戏端会持续监听并在进入安全平地且有有效整蛊道具时提醒。";
                }
                else if (PrankCooldownRemainingSec > 0.5f)
                {
                    readinessHint = string.Format("当前目标安全，但整活仍在冷却（余 {0:F0}s），冷却结束后如条件满足会自动提醒。", PrankCooldownRemainingSec);
                }
                else
                {
                    readinessHint = "当前目标安全，附近暂无有效整蛊道具，游戏端会持续监听。";
                }

                // The extra note is added only when throwing does not clear the watch
                // automatically.
                string autoClearHint = ShouldAutoClearPrankWatchOnThrow() ? string.Empty : "该备忘保留记录时间且默认出手后不自动清除，不想使坏时请显式调 cancel_watch 取消。";
                resultData = new
                {
                    action = "watch",
                    mischiefMode = mischiefMode,
                    prankWatch = watchDto,
                    message = "已于 " + _prankWatchArmedClock + " 挂起使坏备忘（目标:" + _prankWatchTargetLabel + "）。" + readinessHint + autoClearHint
                };
                return true;
            }

            if (normalizedAction == "scan")
            {
                List<NearbyPrankItemDto> scannedItems = GetNearbyPrankItemsSnapshot();
                int totalCount = 0;
                for (int i = 0; i < scannedItems.Count; i++)
                {
                    // A null Count counts as one item, so counts of 3, null and 2 give a total of
                    // 6.
                    totalCount += scannedItems[i].Count ?? 1;
                }
                resultData = new
                {
                    action = "scan",
                    mischiefMode = mischiefMode,
                    cooldownRemainingSec = (float)Math.Round(PrankCooldownRemainingSec, 1),
                    inAirport = local.inAirport,
                    totalItems = totalCount,
                    items = scannedItems,
                    message = scannedItems.Count > 0
                        ? string.Format("周围 {0:F0}m 内找到 {1} 类共 {2} 件真实可拾取整活道具（含地面散落与雪堆/野生源）。", ScanRadiusMeters, scannedItems.Count, totalCount)
                        : string.Format("周围 {0:F0}m 内暂时没有可直接拾取的地面整活道具或雪堆。", ScanRadiusMeters)
                };
                return true;
            }

            // The throw gates run in order: busy, grip rescue, stunned, then cooldown.
            if (_isExecutingPrank)
            {
                error = "你正在飞去捡整活道具的路上，请稍等这一轮丢完。";
                return false;
            }
            if (_controller.InteractionState == CompanionInteractionState.GripRescue)
            {
                error = "你正在绝境拉手救援中，不能分心去整活。";
                return false;
            }
            if (_controller.InteractionState == CompanionInteractionState.StunnedPhysics)
            {
                error = "你正处于被砸晕的物理倒地状态，暂时没法起身捡道具整活（等眩晕结束或玩家按互动键召回）。";
                return false;
            }

            float remainingCooldown = PrankCooldownRemainingSec;
            // The throw path allows only 0.1 s of remaining cooldown, tighter than the 0.5 s that
            // watch readiness tolerates.
            if (remainingCooldown > 0.1f)
            {
                error = string.Format("整活冷却中，还需等待 {0:F1} 秒后再调皮。", remainingCooldown);
                return false;
            }

            // The specifier is passed as given, possibly blank, and resolving it is left to
            // ResolvePrankTarget.
            Character target = ResolvePrankTarget(local, targetSpecifier, out string targetLabel);
            if (target == null || target.data == null)
            {
                error = string.IsNullOrWhiteSpace(targetSpecifier)
                    ? "未找到可瞄准的目标玩家。"
                    : string.Format("未找到可瞄准的目标「{0}」（请确认名字正确且在 {1:F0}m 范围内）。", targetSpecifier, MaxTargetRangeMeters);
                return false;
            }

            // Range is checked again after resolution, because a name can resolve to a distant
            // player.
            float distance = Vector3.Distance(transform.position, target.Center);
            if (distance > MaxTargetRangeMeters)
            {
                error = string.Format("目标「{0}」距离过远（{1:F1}m，超出 {2:F0}m 投掷范围）。", targetLabel, distance, MaxTargetRangeMeters);
                return false;
            }

            float afflictionSum = (target.refs != null && target.refs.afflictions != null) ? target.refs.afflictions.statusSum : 0f;
            // This instability test uses a 0.7 status bar and blocks only in playful mode. Chaotic
            // mode continues and adds a danger note, and any other mode continues without one.
            bool unstableTarget = target.data.dead || target.data.passedOut || target.data.fullyPassedOut || target.data.isClimbing || !target.data.isGrounded || afflictionSum >= 0.7f;
            if (mischiefMode == "playful" && unstableTarget)
            {
                // The reason reported is the first group that matches: down or dead, then climbing
                // or off the ground, then status.
                string whyUnstable = target.data.dead || target.data.passedOut || target.data.fullyPassedOut
                    ? "目标当前已晕倒或阵亡"
                    : (target.data.isClimbing || !target.data.isGrounded ? "目标当前正在攀爬或未稳站地面" : string.Format("目标当前累计负面状态已达 {0:P0}", afflictionSum));
                error = "轻度整活档（playful）安全保护：" + whyUnstable + "，此时砸人风险过高，暂不允许出手（如需解禁可在 Alt+C 切至混乱损友档）。";
                return false;
            }

            bool allowChaoticWeighting = mischiefMode == "chaotic";
            // Chaotic weighting is used only in chaotic mode, and the preference filter runs
            // before the emptiness check.
            List<PrankItemCandidate> candidates = FilterCandidatesByPreference(ScanNearbyGroundCandidates(allowChaoticWeighting, null), itemPreference);

            if (candidates.Count == 0)
            {
                if (!allowChaoticWeighting)
                {
                    // This scan allows chaotic items so it can name the first high-tier one found.
                    // It ignores the preference.
                    List<PrankItemCandidate> chaoticHint = ScanNearbyGroundCandidates(true, null);
                    if (chaoticHint.Count > 0)
                    {
                        error = string.Format("周围 {0:F0}m 内没有适合轻度整活档（playful）的低危道具（仅发现高危物：{1}，可在 Alt+C 切换至混乱损友档解禁）。", ScanRadiusMeters, chaoticHint[0].DisplayName);
                        return false;
                    }
                }
                error = string.IsNullOrWhiteSpace(itemPreference)
                    ? string.Format("周围 {0:F0}m 地面上没有找到可拾取的真实整活道具（绝不凭空刷物）。", ScanRadiusMeters)
                    : string.Format("周围 {0:F0}m 地面上没找到匹配「{1}」的真实可拾取道具。", ScanRadiusMeters, itemPreference);
                return false;
            }

            // === 投前弹道预判 ===
            PrankItemCandidate chosen = null;
            string lastObstacleHint = "障碍物";
            // Up to 12 diverse candidates are tried, and the first with a clear arc wins.
            List<PrankItemCandidate> attemptOrder = BuildDiverseProbeList(candidates, 12);

            for (int k = 0; k < attemptOrder.Count; k++)
            {
                PrankItemCandidate raw = attemptOrder[k];
                if (raw == null || !raw.IsStillAvailable())
                {
                    continue;
                }

                Vector3 preferredReturnVantage = raw.SourcePosition + (Vector3.up * 0.34f);
                _ignoredSourceFakeTf = raw.SourceFakeItem != null ? raw.SourceFakeItem.transform : null;

                bool clear = TryFindClearVantageAndArc(preferredReturnVantage, target, raw.PrototypeItem, raw.Kind, out _, out _, out _, out _, out string hintUsed);
                _ignoredSourceFakeTf = null;
                if (clear)
                {
                    chosen = raw;
                    break;
                }
                // The last non-empty obstacle hint is kept for the error message.
                if (!string.IsNullOrEmpty(hintUsed))
                {
                    lastObstacleHint = hintUsed;
                }
            }

            // No coroutine is started here, so the cooldown is left untouched.
            if (chosen == null)
            {
                error = "弹道预判失败：周围候选道具与「" + targetLabel + "」之间被障碍物（" + lastObstacleHint + "）挡住了所有直射与高抛角度，为避免白扔已取消本次投掷（未消耗整活冷却）。";
                _log?.LogInfo("[Prank:Predict] 投前弹道预判受阻（" + lastObstacleHint + "），取消投掷并保留冷却。");
                return false;
            }

            // The cooldown is resolved before starting, then passed to the routine and also
            // reported in the result.
            float onlineCooldownSec = ResolveOnlinePrankCooldownSec();

            // An attached companion is detached first so it can fly to the item.
            if (_controller.InteractionState == CompanionInteractionState.Attached)
            {
                _controller.DetachForPrankFlight();
            }

            // The result returns immediately, and the pickup, flight and outcome are left to the
            // coroutine.
            StartCoroutine(PrankPickupAndThrowRoutine(local, target, targetLabel, chosen, allowChaoticWeighting, onlineCooldownSec, isOnlineToolCall: true));

            string dangerNote = (allowChaoticWeighting && unstableTarget) ? string.Format("（注意：目标当前处境危险——攀爬={0}、离地={1}、状态={2:P0}）", target.data.isClimbing, !target.data.isGrounded, afflictionSum) : string.Empty;
            string successSummary = string.Format("{0}锁定了 {1:F1}m 外地上的真实「{2}」（弹道预判可命中），正飞过去捡起来准备砸向{3}{4}！", Loc.Name, chosen.Distance, chosen.DisplayName, targetLabel, dangerNote);

            resultData = new
            {
                action = "throw",
                started = true,
                mischiefMode = mischiefMode,
                itemName = chosen.DisplayName,
                itemKind = chosen.Kind,
                itemTier = chosen.Tier,
                target = targetLabel,
                cooldownSec = onlineCooldownSec,
                trajectoryVerified = true,
                message = successSummary
            };

            return true;
        }

        private void EmitOnlineAbortOutcome(bool isOnlineToolCall, string summary)
        {
            // Only online tool calls with a non-blank summary produce a log line and a
            // high-priority outcome event.
            if (!isOnlineToolCall || string.IsNullOrWhiteSpace(summary))
            {
                return;
            }
            _log?.LogInfo("[Prank:Outcome] " + summary);
            OnPrankNarrativeEdge?.Invoke("prank_throw_outcome", "high", summary);
        }

        /// <summary>
        /// Builds a mask of every layer that the projectile's layer collides with in the physics
        /// collision matrix, skipping layers 2, 5 and 31, then adds the AllPhysical mask. With no
        /// item, or if reading the item's layer fails, layer 0's settings are used. If the mask is
        /// still zero, -5 is returned, which sets every bit except bit 2.
        /// </summary>
        private static int GetPrankObstacleMask(Item projectileItem = null)
        {
            int dynamicLayerMask = 0;
            int projectileLayer = 0;
            try
            {
                if (projectileItem != null)
                {
                    projectileLayer = projectileItem.gameObject.layer;
                }
            }
            catch
            {
            }

            for (int layer = 0; layer < 32; layer++)
            {
                if (layer == 2 || layer == 5 || layer == 31)
                {
                    continue;
                }

                try
                {
                    if (!Physics.GetIgnoreLayerCollision(projectileLayer, layer))
                    {
                        dynamicLayerMask |= (1 << layer);
                    }
                }
                catch
                {
                }
            }

            try
            {
                dynamicLayerMask |= (int)HelperFunctions.GetMask(HelperFunctions.LayerType.AllPhysical);
            }
            catch
            {
            }

            return dynamicLayerMask != 0 ? dynamicLayerMask : -5;
        }

        /// <summary>
        /// Estimates a sweep radius per item. A frisbee is fixed at 0.16. Other kinds start from a
        /// per-kind default and grow to the largest usable collider extent plus 0.05, with flat
        /// colliders reduced. The result is clamped between the default and 0.36.
        /// </summary>
        private static float MeasureProjectileSweepRadius(Item projectileItem, string itemKind)
        {
            if (itemKind == "frisbee")
            {
                return 0.16f;
            }

            float safeDefault = 0.19f;
            if (itemKind == "basketball") safeDefault = 0.28f;
            else if (itemKind == "beehive" || itemKind == "coconut") safeDefault = 0.24f;
            else if (itemKind == "banana") safeDefault = 0.15f;

            float measured = safeDefault;
            if (projectileItem != null)
            {
                try
                {
                    Collider[] colliders = projectileItem.GetComponentsInChildren<Collider>(false);
                    for (int c = 0; c < colliders.Length; c++)
                    {
                        Collider collider = colliders[c];
                        if (collider == null || !collider.enabled || collider.isTrigger)
                        {
                            continue;
                        }

                        Vector3 ext = collider.bounds.extents;
                        float maxExt = Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z));
                        float minExt = Mathf.Min(ext.x, Mathf.Min(ext.y, ext.z));
                        // A flat collider with extents (0.2, 0.03, 0.2) has a minimum of 0.03 and
                        // a maximum of 0.2, giving clamp(0.11, 0.1, 0.18) = 0.11.
                        float effectiveExt = (minExt < 0.06f && maxExt > 0.14f)
                            ? Mathf.Clamp(maxExt * 0.55f, 0.1f, 0.18f)
                            : maxExt;

                        // Extents outside the range 0.03 to 0.80 are ignored, so the default
                        // stands.
                        if (effectiveExt > 0.03f && effectiveExt < 0.80f)
                        {
                            measured = Mathf.Max(measured, effectiveExt + 0.05f);
                        }
                    }
                }
                catch
                {
                }
            }

            // A basketball with extents of 0.25 measures 0.30 and stays 0.30, while an extent of
            // 0.5 gives 0.55 and is capped at 0.36.
            return Mathf.Clamp(measured, safeDefault, 0.36f);
        }
    }
}

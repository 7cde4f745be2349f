/*
 * Runs the companion's offline help for the player from its single stored bag slot, and keeps that
 * slot's visuals and state in order. Each aid tick may switch a stored light item on or off from
 * sampled scene brightness, fog and cold, pluck body attachments once the player has stood safely
 * for a while, and use the stored item on the player for stamina, medical relief or food.
 * Consumable choices come from scanning the item prefab's ItemAction components into flags and
 * relief amounts, and any harmful effect vetoes the item. Item uses go through TryUseStoredItem
 * and share a 10-second cooldown in _lastAutoAidTime. The remaining methods open and close the bag
 * wheel, point the world badge at the camera, resolve a display name, and empty the slot, raising
 * OnBagChanged unless it is suppressed.
 */
using System;
using System.Collections.Generic;
using Peak.Afflictions;
using PeakCompanion.Visual;
using UnityEngine;

namespace PeakCompanion.Core
{
    public sealed partial class CompanionInventory : MonoBehaviour
    {
        /// <summary>
        /// 离线时驱动伙伴背包的自动援助：自动吃喝 / 体力 / 荆棘拔除 / 主动光源。已连接桥接时不执行。
        /// </summary>
        public void TickOfflineAutoAid(Character local, bool isBridgeConnected, bool enableAutoAid, bool enableBubbles)
        {
            // Any of these stops the whole tick, lantern and plucking included. When the bridge is
            // connected, offline aid does nothing.
            if (isBridgeConnected || !enableAutoAid || _masterDisabled || _config == null)
            {
                return;
            }

            // A dead player, a player in the airport, or a character without data gets no help at
            // all.
            if (local == null
                || local.data == null
                || local.data.dead
                || local.inAirport)
            {
                return;
            }

            // aff is null when refs is missing. The lantern then reads cold as 0, and the later
            // medical and food branches are skipped through aff2.
            var aff = local.refs != null ? local.refs.afflictions : null;
            var rules = CurrentBalanceRules;
            // The lantern runs before the balance-rule check, so it still works when
            // CurrentBalanceRules forbids offline aid.
            if (_config.OfflineAutoLantern.Value)
            {
                TickOfflineAutoLantern(local, aff, enableBubbles);
            }

            if (!rules.AllowOfflineAutoAid)
            {
                return;
            }

            // Plucking does not use the stored item, so it runs before the slot checks below.
            if (_config.OfflineAutoPluck.Value)
            {
                TickOfflineAutoPluck(local, enableBubbles);
            }

            // Every branch from here on uses the stored item and its cached inspection info, so
            // all three must be present.
            if (!_hasItem || _prefabRef == null || _cachedInfo == null)
            {
                return;
            }

            // No automatic use while a feed or a rescue hook is already in progress, so two uses
            // never overlap.
            if (_isFeedingInProgress || _isRescueHookActive)
            {
                return;
            }

            // Shared cooldown on unscaled time, so pausing or slowing timeScale does not shorten
            // it. For example, an aid at t=100 blocks every item use until t=110.
            if (Time.unscaledTime - _lastAutoAidTime < 10f)
            {
                return;
            }

            var category = _cachedInfo.Category;
            var name = _cachedInfo.Name;
            // Either passed-out flag counts. It lowers several thresholds below.
            var passedOut = local.data.passedOut || local.data.fullyPassedOut;

            // A bugle is only ever used for stamina. The branch returns whether or not it fires,
            // so a bugle never reaches the consumable scan.
            if (string.Equals(category, "bugle", StringComparison.Ordinal))
            {
                // Fires only while the player hangs off the ground on a climb with finite stamina
                // at or below 0.15, for example 0.12 on a wall. At 0.2, or when grounded, it does
                // not fire. The item must also carry a stamina or morale component.
                if (_config.OfflineAutoStamina.Value
                    && !local.infiniteStam
                    && local.data.isClimbingAnything
                    && !local.data.isGrounded
                    && local.data.TotalStamina <= 0.15f
                    && HasStaminaOrMoraleBenefit(_prefabRef)
                    && TryUseStoredItem(
                        local,
                        "player",
                        null,
                        null,
                        out _,
                        out var staminaMessage,
                        false,
                        false))
                {
                    _lastAutoAidTime = Time.unscaledTime;
                    _log?.LogInfo("[OfflineAutoStamina] " + staminaMessage);
                    if (enableBubbles)
                    {
                        OnCompanionFeedback?.Invoke(UI.Loc.F("撑住！吹响「{0}」给你提神！", "Hold on! Blowing '{0}' for stamina!", name), "excited");
                    }
                }

                return;
            }

            // Only consumables go on to the effect scan.
            if (!string.Equals(category, "consumable", StringComparison.Ordinal))
            {
                return;
            }

            // Items whose CookedAmount is 3 or more are never auto-used.
            if (_cachedInfo.CookedAmount >= 3)
            {
                return;
            }

            ItemAction[] actions;
            try
            {
                // Includes inactive children. If the lookup throws, the tick ends quietly.
                actions = _prefabRef.GetComponentsInChildren<ItemAction>(true);
            }
            catch
            {
                return;
            }

            if (actions == null || actions.Length == 0)
            {
                return;
            }

            // The scan below folds every action into these flags and totals. Any effect that
            // raises a status, adds thorns, poisons or kills sets hasPoison and ends the scan at
            // once.
            var hasPoison = false;
            var hasClearAll = false;
            var hasHealAll = false;
            var hasStaminaBoost = false;
            var hasThornBlock = false;
            var hasNumb = false;
            var totalHungerRestore = 0f;
            // A set, so statuses listed by several cure actions are counted once in the urgency
            // sum further down.
            var clearedStatuses = new HashSet<CharacterAfflictions.STATUSTYPE>();
            // Pairs each targeted status with how much the item lowers it, for the per-status
            // medical check.
            var badStatusRelief = new List<KeyValuePair<CharacterAfflictions.STATUSTYPE, float>>(4);

            for (var i = 0; i < actions.Length; i++)
            {
                var action = actions[i];
                if (action == null)
                {
                    continue;
                }

                // These action types veto the item outright, whatever else it does.
                if (action is Action_InflictPoison
                    || action is Action_RandomMushroomEffect
                    || action is Action_Die
                    || action is Action_BecomeSkeleton)
                {
                    hasPoison = true;
                    break;
                }

                // Values within ±0.001 of zero are ignored. A positive amount adds to the hunger
                // total, and a negative one makes the item harmful.
                if (action is Action_RestoreHunger restoreHunger)
                {
                    if (restoreHunger.restorationAmount > 0.001f)
                    {
                        totalHungerRestore += restoreHunger.restorationAmount;
                    }
                    else if (restoreHunger.restorationAmount < -0.001f)
                    {
                        hasPoison = true;
                        break;
                    }

                    continue;
                }

                // Actions flagged ifSkeleton are skipped. A positive change raises a status and
                // vetoes the item. A negative change is relief: hunger joins totalHungerRestore,
                // and any other status becomes a pair, so -0.3 on Cold gives (Cold, 0.3).
                if (action is Action_ModifyStatus modifyStatus)
                {
                    if (modifyStatus.ifSkeleton)
                    {
                        continue;
                    }

                    if (modifyStatus.changeAmount > 0.001f)
                    {
                        hasPoison = true;
                        break;
                    }
                    if (modifyStatus.changeAmount < -0.001f)
                    {
                        var relief = Mathf.Abs(modifyStatus.changeAmount);
                        if (modifyStatus.statusType == CharacterAfflictions.STATUSTYPE.Hunger)
                        {
                            totalHungerRestore += relief;
                        }
                        else
                        {
                            badStatusRelief.Add(new KeyValuePair<CharacterAfflictions.STATUSTYPE, float>(modifyStatus.statusType, relief));
                        }
                    }
                    continue;
                }

                // Only the cured list from ItemInspector feeds clearedStatuses.
                if (action is Action_ClearAllStatus clearAll)
                {
                    hasClearAll = true;
                    ItemInspector.GetClearAllStatusScope(clearAll, out var curedStatuses, out var excludedStatuses);
                    for (var si = 0; si < curedStatuses.Count; si++)
                    {
                        clearedStatuses.Add(curedStatuses[si]);
                    }

                    continue;
                }

                // A healing gem is handled like a heal-all and adds the statuses its affliction
                // heals.
                if (action is Peak.Action_HealingGem healingGem)
                {
                    hasHealAll = true;
                    var healed = ItemInspector.GetHealAllAfflictionStatuses(healingGem.healingAffliction);
                    for (var hi = 0; hi < healed.Count; hi++)
                    {
                        clearedStatuses.Add(healed[hi]);
                    }

                    continue;
                }

                // Gathers the primary affliction and the non-null extras so they are all judged
                // the same way.
                if (action is Action_ApplyAffliction applyAffliction)
                {
                    var afflictions = new List<Affliction>(3);
                    if (applyAffliction.affliction != null)
                    {
                        afflictions.Add(applyAffliction.affliction);
                    }

                    if (applyAffliction.extraAfflictions != null)
                    {
                        for (var extraIndex = 0; extraIndex < applyAffliction.extraAfflictions.Length; extraIndex++)
                        {
                            if (applyAffliction.extraAfflictions[extraIndex] != null)
                            {
                                afflictions.Add(applyAffliction.extraAfflictions[extraIndex]);
                            }
                        }
                    }

                    for (var affIndex = 0; affIndex < afflictions.Count; affIndex++)
                    {
                        var affliction = afflictions[affIndex];
                        // The break here only leaves the affliction loop. The hasPoison check
                        // after that loop is what ends the action scan.
                        if (affliction is Affliction_Chaos || affliction is Affliction_PoisonOverTime)
                        {
                            hasPoison = true;
                            break;
                        }

                        // Same sign rules as Action_ModifyStatus: raising a status vetoes,
                        // lowering one is relief.
                        if (affliction is Affliction_AdjustStatus adjustStatus)
                        {
                            if (adjustStatus.statusAmount > 0.001f)
                            {
                                hasPoison = true;
                                break;
                            }
                            if (adjustStatus.statusAmount < -0.001f)
                            {
                                var relief = Mathf.Abs(adjustStatus.statusAmount);
                                if (adjustStatus.statusType == CharacterAfflictions.STATUSTYPE.Hunger)
                                {
                                    totalHungerRestore += relief;
                                }
                                else
                                {
                                    badStatusRelief.Add(new KeyValuePair<CharacterAfflictions.STATUSTYPE, float>(adjustStatus.statusType, relief));
                                }
                            }
                            continue;
                        }

                        // Relief over time is the rate times the duration, with the duration at
                        // least 1. A rate of -0.05 over 10 s gives 0.5 of Cold relief, and over 0
                        // s it gives 0.05. A positive rate vetoes.
                        if (affliction is Affliction_AdjustColdOverTime cold)
                        {
                            if (cold.statusPerSecond < -0.001f)
                            {
                                badStatusRelief.Add(new KeyValuePair<CharacterAfflictions.STATUSTYPE, float>(
                                    CharacterAfflictions.STATUSTYPE.Cold,
                                    Mathf.Abs(cold.statusPerSecond) * Mathf.Max(1f, cold.totalTime)));
                            }
                            else if (cold.statusPerSecond > 0.001f)
                            {
                                hasPoison = true;
                                break;
                            }
                            continue;
                        }

                        // Drowsy over time follows the same rate-times-duration rule as cold.
                        if (affliction is Affliction_AdjustDrowsyOverTime drowsy)
                        {
                            if (drowsy.statusPerSecond < -0.001f)
                            {
                                badStatusRelief.Add(new KeyValuePair<CharacterAfflictions.STATUSTYPE, float>(
                                    CharacterAfflictions.STATUSTYPE.Drowsy,
                                    Mathf.Abs(drowsy.statusPerSecond) * Mathf.Max(1f, drowsy.totalTime)));
                            }
                            else if (drowsy.statusPerSecond > 0.001f)
                            {
                                hasPoison = true;
                                break;
                            }
                            continue;
                        }

                        // This affliction clears a fixed set of seven statuses, plus Cursed unless
                        // excludeCurse is set.
                        if (affliction is Affliction_ClearAllStatus clearAllAffliction)
                        {
                            hasClearAll = true;
                            clearedStatuses.Add(CharacterAfflictions.STATUSTYPE.Injury);
                            clearedStatuses.Add(CharacterAfflictions.STATUSTYPE.Hunger);
                            clearedStatuses.Add(CharacterAfflictions.STATUSTYPE.Cold);
                            clearedStatuses.Add(CharacterAfflictions.STATUSTYPE.Poison);
                            clearedStatuses.Add(CharacterAfflictions.STATUSTYPE.Hot);
                            clearedStatuses.Add(CharacterAfflictions.STATUSTYPE.Drowsy);
                            clearedStatuses.Add(CharacterAfflictions.STATUSTYPE.Spores);
                            if (!clearAllAffliction.excludeCurse)
                            {
                                clearedStatuses.Add(CharacterAfflictions.STATUSTYPE.Cursed);
                            }

                            continue;
                        }

                        if (affliction is Affliction_HealAll healAll)
                        {
                            hasHealAll = true;
                            var healed = ItemInspector.GetHealAllAfflictionStatuses(healAll);
                            for (var hi = 0; hi < healed.Count; hi++)
                            {
                                clearedStatuses.Add(healed[hi]);
                            }

                            continue;
                        }

                        // Bonus stamina counts only above 0.01.
                        if (affliction is Affliction_AddBonusStamina addBonusStamina && addBonusStamina.staminaAmount > 0.01f)
                        {
                            hasStaminaBoost = true;
                        }
                    }

                    if (hasPoison)
                    {
                        break;
                    }

                    continue;
                }

                if (action is Action_GiveExtraStamina giveExtraStamina)
                {
                    if (giveExtraStamina.amount > 0.01f)
                    {
                        hasStaminaBoost = true;
                    }
                    continue;
                }

                // Infinite stamina and morale boost always count as a stamina benefit, with no
                // amount check.
                if (action is Action_ApplyInfiniteStamina || action is Action_MoraleBoost)
                {
                    hasStaminaBoost = true;
                    continue;
                }

                // A negative thornCount removes thorns and marks the item as a thorn remedy. A
                // positive count adds thorns and vetoes the item. Zero changes nothing.
                if (action is Action_AddOrRemoveThorns addOrRemoveThorns)
                {
                    if (addOrRemoveThorns.thornCount < 0)
                    {
                        hasThornBlock = true;
                    }
                    else if (addOrRemoveThorns.thornCount > 0)
                    {
                        hasPoison = true;
                        break;
                    }

                    continue;
                }

                // Numb is used only in the medical fallback check.
                if (action is Action_Numb)
                {
                    hasNumb = true;
                }
            }

            // Any harmful effect found above stops every consumable use.
            if (hasPoison)
            {
                return;
            }

            // Stamina use comes first and ends the tick. Clear-all and heal-all items are never
            // spent here. The position and stamina conditions match the bugle branch.
            if (_config.OfflineAutoStamina.Value
                && !local.infiniteStam
                && hasStaminaBoost
                && !hasClearAll
                && !hasHealAll
                && local.data.isClimbingAnything
                && !local.data.isGrounded
                && local.data.TotalStamina <= 0.15f)
            {
                TriggerOfflineConsumable(
                    local,
                    "OfflineAutoStamina",
                    enableBubbles,
                    UI.Loc.F("抓紧岩壁！快用「{0}」补体力！", "Hold tight! Using '{0}' for stamina!", name),
                    "excited");
                return;
            }

            // The same afflictions reference as aff. Medical and food both need it.
            var aff2 = local.refs != null ? local.refs.afflictions : null;
            if (_config.OfflineAutoMedical.Value && aff2 != null)
            {
                var shouldTreat = false;

                // For cure-all items, urgency is judged across every status the item clears. The
                // strongest must be at least 0.15, plus one of: passed out, sum at least 0.65,
                // strongest at least 0.62, or two statuses at 0.15+ with the strongest at least
                // 0.45. Cold 0.5 with Injury 0.2 qualifies. Hunger 0.3 alone does not.
                if (hasClearAll || hasHealAll)
                {
                    var activeKeys = 0;
                    var strongestRaw = 0f;
                    var summed = 0f;
                    foreach (var statusType in clearedStatuses)
                    {
                        var raw = SafeStatus(aff2, statusType);
                        summed += raw;
                        if (raw >= 0.15f)
                        {
                            activeKeys++;
                        }

                        if (raw > strongestRaw)
                        {
                            strongestRaw = raw;
                        }
                    }

                    var urgentHealAll = strongestRaw >= 0.15f
                        && (passedOut
                            || summed >= 0.65f
                            || strongestRaw >= 0.62f
                            || (activeKeys >= 2 && strongestRaw >= 0.45f));
                    shouldTreat = urgentHealAll;
                }
                else
                {
                    for (var bi = 0; bi < badStatusRelief.Count; bi++)
                    {
                        var target = badStatusRelief[bi].Key;
                        var stored = badStatusRelief[bi].Value;
                        var raw = SafeStatus(aff2, target);
                        // The threshold is 85% of the item's relief, capped at 0.45 and floored at
                        // 0.15, so it lies in 0.15–0.45. Relief 0.3 gives 0.255, relief 0.1 gives
                        // 0.15, and relief 1.0 gives 0.45. Passed out, any targeted status at
                        // 0.15+ is enough.
                        var urgentSingle = Mathf.Clamp(Mathf.Min(stored * 0.85f, 0.45f), 0.15f, 0.55f);
                        if (raw >= urgentSingle || (passedOut && raw >= 0.15f))
                        {
                            shouldTreat = true;
                            break;
                        }
                    }

                    // A thorn remedy is used once the Thorns status reaches 0.15.
                    if (!shouldTreat && hasThornBlock)
                    {
                        var thornRaw = SafeStatus(aff2, CharacterAfflictions.STATUSTYPE.Thorns);
                        if (thornRaw >= 0.15f)
                        {
                            shouldTreat = true;
                        }
                    }

                    // A numbing item is used only when the player is passed out, has Injury at
                    // 0.55 or more, or has a total status sum at 0.72 or more.
                    if (!shouldTreat && hasNumb)
                    {
                        var injuryRaw = SafeStatus(aff2, CharacterAfflictions.STATUSTYPE.Injury);
                        if (passedOut || injuryRaw >= 0.55f || aff2.statusSum >= 0.72f)
                        {
                            shouldTreat = true;
                        }
                    }
                }

                // Returns after the attempt even if it fails, so food is not tried on the same
                // tick.
                if (shouldTreat)
                {
                    var urgentMessage = hasClearAll || hasHealAll
                        ? UI.Loc.F("情况危急！赶紧用「{0}」急救！", "Emergency! Using '{0}' now!", name)
                        : UI.Loc.F("撑住！我帮你用了「{0}」！", "Hang in there! Using '{0}' on you!", name);
                    TriggerOfflineConsumable(local, "OfflineAutoMedical", enableBubbles, urgentMessage, "worried");

                    return;
                }
            }

            // Food needs real hunger restoration and is never a cure-all item.
            if (_config.OfflineAutoFood.Value
                && aff2 != null
                && totalHungerRestore > 0.01f
                && !hasClearAll
                && !hasHealAll)
            {
                var hunger = SafeStatus(aff2, CharacterAfflictions.STATUSTYPE.Hunger);
                // Eats when current hunger can take the whole portion, within 0.005. With a
                // restore of 0.3, hunger at 0.32 eats and hunger at 0.2 waits. Hunger at 0.72, or
                // 0.35 while passed out, overrides the waste check.
                var noWaste = hunger >= totalHungerRestore - 0.005f;
                var shouldEatForHunger = hunger >= 0.72f || (passedOut && hunger >= 0.35f);
                if (noWaste || shouldEatForHunger)
                {
                    TriggerOfflineConsumable(
                        local,
                        "OfflineAutoFood",
                        enableBubbles,
                        UI.Loc.F("肚子饿啦，刚好吃完这份「{0}」不浪费！", "Hungry! Feeding you '{0}' with zero waste!", name),
                        "happy");
                }
            }
        }

        /// <summary>
        /// Shared use path for the consumable branches. The cooldown, log and bubble happen only
        /// when TryUseStoredItem succeeds, so a failed use leaves the cooldown untouched and can be
        /// retried on the next tick.
        /// </summary>
        private void TriggerOfflineConsumable(Character local, string logTag, bool enableBubbles, string bubbleText, string expression)
        {
            if (TryUseStoredItem(local, "player", null, null, out _, out var msg, false, false))
            {
                _lastAutoAidTime = Time.unscaledTime;
                _log?.LogInfo($"[{logTag}] {msg}");
                if (enableBubbles && !string.IsNullOrEmpty(bubbleText))
                {
                    OnCompanionFeedback?.Invoke(bubbleText, expression);
                }
            }
        }

        /// <summary>
        /// True if the prefab or any of its children, inactive ones included, carries an
        /// extra-stamina, infinite-stamina or morale-boost action. A null prefab or a lookup that
        /// throws gives false.
        /// </summary>
        private static bool HasStaminaOrMoraleBenefit(Item prefab)
        {
            if (prefab == null)
            {
                return false;
            }

            try
            {
                return prefab.GetComponentInChildren<Action_GiveExtraStamina>(true) != null
                    || prefab.GetComponentInChildren<Action_ApplyInfiniteStamina>(true) != null
                    || prefab.GetComponentInChildren<Action_MoraleBoost>(true) != null;
            }
            catch
            {
                return false;
            }
        }

        private void TickOfflineAutoPluck(Character local, bool enableBubbles)
        {
            var now = Time.unscaledTime;
            // Two gates: a 0.75 s sampling interval, and a 6 s cooldown after each plucking
            // attempt.
            if (now < _nextAutoPluckCheckAt || now < _nextAutoPluckAt)
            {
                return;
            }

            _nextAutoPluckCheckAt = now + 0.75f;
            var summary = BodyAttachmentHelper.Inspect(local);
            // With nothing attached, the safe-standing timer resets.
            if (summary.TotalCount <= 0)
            {
                _autoPluckSafeSince = 0f;
                return;
            }

            // The player must be grounded, not climbing and not passed out. Leaving that state
            // restarts the wait.
            var safeForAutoPluck = local.data.isGrounded && !local.data.isClimbingAnything && !local.data.passedOut;
            if (!safeForAutoPluck)
            {
                _autoPluckSafeSince = 0f;
                return;
            }

            // Zero means no safe streak is being timed. The first safe sample only starts the
            // clock.
            if (_autoPluckSafeSince <= 0f)
            {
                _autoPluckSafeSince = now;
                return;
            }

            // The safe streak must last 1.8 s. With 0.75 s sampling, a streak starting at t=10
            // plucks at the t=12.25 sample, since t=11.5 is only 1.5 s in.
            if (now - _autoPluckSafeSince < 1.8f)
            {
                return;
            }

            _autoPluckSafeSince = 0f;
            // The cooldown is set before the attempt, so a failed removal also waits 6 s.
            _nextAutoPluckAt = now + 6f;
            // The controller may be absent. The sound call is null-conditional, and the controller
            // is passed through as it is.
            var controller = GetComponent<CompanionController>();
            if (BodyAttachmentHelper.TryRemoveAll(local, "player", controller, CurrentBalanceRules, _log, out _, out var message))
            {
                _log?.LogInfo("[OfflineAutoPluck] " + message);
                controller?.SfxSynth?.PlayBubblePop();
                if (enableBubbles)
                {
                    OnCompanionFeedback?.Invoke(UI.Loc.T("站稳啦，帮你把身上的刺都拔掉咯！", "All clear — plucked those off you!"), "happy");
                }
            }
        }

        // ------------------------------------------------------------------
        //  离线自动打火 / 熄火（光线昏暗或寒冷时点亮；足够明亮时熄火省燃料）
        //  亮度代理：环境光 Y + 头顶无遮挡时的日光加成。
        // ------------------------------------------------------------------
        private void TickOfflineAutoLantern(Character local, CharacterAfflictions aff, bool enableBubbles)
        {
            // Anything other than a stored light item clears the timers and the lit-by-us mark, so
            // a later light item starts fresh.
            if (!_hasItem || _prefabRef == null || _cachedInfo == null || _cachedInfo.Category != "light")
            {
                _lanternDarkSince = 0f;
                _lanternBrightSince = 0f;
                _autoLanternLitByUs = false;
                return;
            }

            // Without usable fuel nothing changes, and the timers keep their values.
            if (!HasUsableLanternFuel())
            {
                return;
            }

            var now = Time.unscaledTime;
            if (now < _nextLanternSampleAt)
            {
                return;
            }

            // Samples the scene every 0.65 s.
            _nextLanternSampleAt = now + 0.65f;
            var ambient = RenderSettings.ambientLight;
            // Folds ambient RGB into one brightness with weights 0.299, 0.587 and 0.114.
            var ambientY = ambient.r * 0.299f + ambient.g * 0.587f + ambient.b * 0.114f;
            var sunLift = 0f;
            var sun = RenderSettings.sun;
            if (sun != null && sun.enabled && sun.gameObject.activeInHierarchy)
            {
                // Minus the sun's forward points toward the sun, so the dot with up is its height
                // above the horizon. Below 0.05 the sun adds nothing.
                var dot = Vector3.Dot(-sun.transform.forward, Vector3.up);
                if (dot > 0.05f)
                {
                    var skyBlocked = false;
                    try
                    {
                        var mask = (int)HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
                        // The ray starts 0.25 above the head and reaches up 18 units against
                        // terrain only. A hit means terrain lies overhead, and then no sun lift is
                        // added. If the mask lookup or raycast throws, skyBlocked stays false and
                        // the lift is still applied.
                        skyBlocked = Physics.Raycast(local.Head + Vector3.up * 0.25f, Vector3.up, 18f, mask, QueryTriggerInteraction.Ignore);
                    }
                    catch
                    {
                    }

                    if (!skyBlocked)
                    {
                        // The lift scales with intensity and sun height and saturates at dot 0.4.
                        // At intensity 1, a dot of 0.2 gives 0.21 and a dot of 0.4 or more gives
                        // 0.42. The result is clamped to 0–1.
                        sunLift = sun.intensity * 0.42f * Mathf.Clamp01(dot * 2.5f);
                        sunLift = Mathf.Clamp01(sunLift);
                    }
                }
            }

            var sceneLuma = ambientY + sunLift;
            // Fog counts as dense only when fog is on, its density is above 0.028, and the fog
            // colour's brightness is below 0.26.
            var denseFog = RenderSettings.fog
                && RenderSettings.fogDensity > 0.028f
                && (RenderSettings.fogColor.r * 0.299f + RenderSettings.fogColor.g * 0.587f + RenderSettings.fogColor.b * 0.114f) < 0.26f;
            var cold = aff != null ? SafeStatus(aff, CharacterAfflictions.STATUSTYPE.Cold) : 0f;
            var nearlyFrozen = cold >= 0.40f;
            // Light is wanted below 0.28 brightness or in dense fog. Cold at 0.40 or more also
            // lights the lamp.
            var needLight = sceneLuma < 0.28f || denseFog;

            var itemName = _cachedInfo.Name;
            // Lighting needs the need to hold for 1.4 s from the first qualifying sample. At 0.65
            // s sampling that is about the fourth sample, near 1.95 s. A sample without need
            // restarts the wait.
            if (!_lightOn)
            {
                _lanternBrightSince = 0f;
                if (needLight || nearlyFrozen)
                {
                    if (_lanternDarkSince <= 0f)
                    {
                        _lanternDarkSince = now;
                    }

                    if (now - _lanternDarkSince >= 1.4f)
                    {
                        _lanternDarkSince = 0f;
                        _lightOn = true;
                        _autoLanternLitByUs = true;
                        // Instance data is created on demand so the lit flag has somewhere to be
                        // written.
                        if (_itemData == null)
                        {
                            _itemData = new ItemInstanceData(Guid.NewGuid());
                        }

                        // The flag is written, then visuals and sound follow, then the session
                        // state is saved so the lit state persists.
                        WriteLanternLitFlag(_itemData, _prefabRef, true);
                        RefreshAttachmentVisuals();
                        var anchorPos = _visualAnchor != null ? _visualAnchor.position : transform.position;
                        CompanionLightRig.PlayToggleSfx(_prefabRef, true, anchorPos);
                        SyncSessionPersistence();
                        _log?.LogInfo($"[OfflineAutoLantern] 已自动点亮「{itemName}」(luma={sceneLuma:F2}, fog={denseFog}, cold={cold:F2})");
                        if (enableBubbles)
                        {
                            // The warmth message is shown only when cold alone triggered the
                            // light.
                            var why = nearlyFrozen && !needLight
                                ? UI.Loc.F("好冷呀，点亮「{0}」给你暖暖身！", "Getting chilly — lit '{0}' to keep you warm!", itemName)
                                : UI.Loc.F("这里好暗，我把「{0}」点亮照路啦！", "It's dark here — lit '{0}' for you!", itemName);
                            OnCompanionFeedback?.Invoke(why, "happy");
                        }
                    }
                }
                else
                {
                    _lanternDarkSince = 0f;
                }

                return;
            }

            // Only a light this code switched on is switched off automatically. A lamp lit some
            // other way stays on.
            if (!_autoLanternLitByUs)
            {
                return;
            }

            _lanternDarkSince = 0f;
            // Turning off needs brightness above 0.48, no dense fog and cold below 0.18, held for
            // 6 s. Brightness between 0.28 and 0.48 changes nothing, so the lamp does not flicker
            // at one threshold.
            if (sceneLuma > 0.48f && !denseFog && cold < 0.18f)
            {
                if (_lanternBrightSince <= 0f)
                {
                    _lanternBrightSince = now;
                }

                if (now - _lanternBrightSince >= 6f)
                {
                    _lanternBrightSince = 0f;
                    _lightOn = false;
                    _autoLanternLitByUs = false;
                    if (_itemData == null)
                    {
                        _itemData = new ItemInstanceData(Guid.NewGuid());
                    }

                    WriteLanternLitFlag(_itemData, _prefabRef, false);
                    RefreshAttachmentVisuals();
                    var anchorPos = _visualAnchor != null ? _visualAnchor.position : transform.position;
                    CompanionLightRig.PlayToggleSfx(_prefabRef, false, anchorPos);
                    SyncSessionPersistence();
                    _log?.LogInfo($"[OfflineAutoLantern] 回到明亮区，已自动熄灭「{itemName}」省燃料 (luma={sceneLuma:F2})");
                    if (enableBubbles)
                    {
                        OnCompanionFeedback?.Invoke(UI.Loc.F("外面挺亮的，先把「{0}」熄掉省燃料！", "Bright daylight now — turned off '{0}' to save fuel!", itemName), "neutral");
                    }
                }
            }
            else
            {
                _lanternBrightSince = 0f;
            }
        }

        public void OpenBagMenu(KeyCode holdKey = KeyCode.C)
        {
            // Does nothing if the menu is already open. Ownership is recorded only when the native
            // wheel actually opens.
            if (IsBagMenuOpen)
            {
                return;
            }

            if (_nativeWheel != null && _nativeWheel.TryOpen(holdKey))
            {
                _openMenuOwner = this;
            }
        }

        public void CloseBagMenu()
        {
            // Closes the wheel if it is open, but clears ownership only when this instance holds
            // it, so another owner is left alone.
            if (_nativeWheel != null && _nativeWheel.IsOpen)
            {
                _nativeWheel.Close();
            }

            if (_openMenuOwner == this)
            {
                _openMenuOwner = null;
            }
        }

        public void TickVisuals(Camera mainCam, bool suppressWorldBadge = false)
        {
            // The suppression flag is stored before the master-disabled check, so it is current
            // even while everything is hidden.
            _worldBadgeSuppressed = suppressWorldBadge;
            if (_masterDisabled)
            {
                // When master-disabled, the badge and its bar are hidden and a lit light rig is
                // switched off each tick.
                if (_badgeQuad != null && _badgeQuad.activeSelf)
                {
                    _badgeQuad.SetActive(false);
                }

                if (_badgeBarRoot != null && _badgeBarRoot.activeSelf)
                {
                    _badgeBarRoot.SetActive(false);
                }

                if (_lightRig != null && _lightRig.IsLit)
                {
                    _lightRig.SetState(false, _prefabRef);
                }

                return;
            }

            _lightRig?.Tick(Time.deltaTime, mainCam, suppressWorldBadge);
            if (_badgeQuad != null)
            {
                // The badge shows only while an item is stored, the badge is not suppressed, and
                // no temporary BingBong display object exists.
                var wantVisible = _hasItem && !suppressWorldBadge && _activeBingBongTempGo == null;
                if (_badgeQuad.activeSelf != wantVisible)
                {
                    _badgeQuad.SetActive(wantVisible);
                }
            }

            if (_badgeQuad != null && _badgeQuad.activeSelf)
            {
                if (mainCam != null)
                {
                    var toBadge = _badgeQuad.transform.position - mainCam.transform.position;
                    // Faces the badge away from the camera along the view line. This is skipped
                    // when the camera is almost at the badge, since a near-zero vector gives no
                    // usable direction.
                    if (toBadge.sqrMagnitude > 0.0001f)
                    {
                        _badgeQuad.transform.rotation = Quaternion.LookRotation(toBadge.normalized, Vector3.up);
                    }
                }

                // Only while the badge is visible.
                UpdateBadgeDurabilityVisual(false);
            }
        }

        private static string GetSafeItemName(Item item, ItemInstanceData data = null)
        {
            // Resolves a display name in order: the item's name method with the given or its own
            // data, then UIData.itemName, then the object name without "(Clone)". A step that
            // throws falls through to the next one.
            if (item == null)
            {
                return UI.Loc.T("空手", "Empty");
            }

            try
            {
                var viaMethod = item.GetItemName(data ?? item.data);
                if (!string.IsNullOrWhiteSpace(viaMethod))
                {
                    return viaMethod.Trim();
                }
            }
            catch
            {
                // ignore, fall back to UIData
            }

            try
            {
                if (item.UIData != null && !string.IsNullOrWhiteSpace(item.UIData.itemName))
                {
                    return item.UIData.itemName;
                }
            }
            catch
            {
                // ignore
            }

            return item.name.Replace("(Clone)", "").Trim();
        }

        /// <summary>
        /// 静默清空背包：不触发 OnBagChanged。
        /// </summary>
        private void ClearSlotSilent(bool persist = true)
        {
            // The previous flag is restored, not reset to false, so nested silent clears still
            // stay silent. The finally block restores it even if ClearSlot throws.
            var prevSuppress = _suppressBagChangedEvent;
            _suppressBagChangedEvent = true;
            try
            {
                ClearSlot(persist);
            }
            finally
            {
                _suppressBagChangedEvent = prevSuppress;
            }
        }

        private void CommitPartialUseChange()
        {
            if (!_hasItem || _prefabRef == null)
            {
                return;
            }

            // Inspects the item again so the cached info reflects the use, then persists it before
            // notifying listeners.
            _cachedInfo = ItemInspector.InspectItem(_prefabRef, _itemData);
            SyncSessionPersistence();

            var info = CurrentItemInfo;
            // The remainder text is the remaining use count if known, otherwise the durability
            // label, otherwise a generic remainder phrase.
            var remain = info != null && info.UsesRemaining.HasValue
                ? "剩余 " + info.UsesRemaining.Value + " 次"
                : !string.IsNullOrEmpty(info?.DurabilityLabel)
                    ? info.DurabilityLabel
                    : "仍有余量";
            NotifyBagChanged(
                "use_partial",
                "你使用了一次背包里的「" + (info?.Name ?? "物品") + "」（" + remain + "）。");
        }

        private void NotifyBagChanged(string changeKind, string summary)
        {
            // Set while ClearSlotSilent runs.
            if (_suppressBagChangedEvent)
            {
                return;
            }

            // A throwing listener is logged as a warning and swallowed, so the caller's state
            // change still completes.
            try
            {
                OnBagChanged?.Invoke(changeKind, summary, CurrentItemInfo);
            }
            catch (Exception e)
            {
                _log?.LogWarning("[Bag] OnBagChanged 回调异常: " + e.Message);
            }
        }

        private void ClearSlot(bool persist = true)
        {
            // The item state and the name are captured before the fields below are reset, for the
            // event text and the airport handling.
            var hadItem = _hasItem;
            var cleared = hadItem;
            var wasInAirport = _bagStoredInAirport;
            var name = _cachedInfo?.Name ?? "物品";

            // Held-item side effects end first: the hug ability share, parasol glide, BingBong
            // display and the parachute flag.
            ClearHugAbilityShare(StateSampler.TryGetLocalCharacter());
            StopParasolGlide(null, false);
            CleanupActiveBingBongDisplay();
            _autoParachuteDeployed = false;

            _hasItem = false;
            _itemId = 0;
            _itemData = null;
            _prefabRef = null;
            _cachedInfo = null;
            _lightOn = false;
            _bagStoredInAirport = false;
            // An item stored in the airport also drops its run owner and is not persisted here.
            if (wasInAirport)
            {
                _bagOwnerRunId = string.Empty;
            }
            RefreshAttachmentVisuals();
            if (persist && !wasInAirport)
            {
                SyncSessionPersistence();
            }

            // Clearing an empty slot raises no event.
            if (cleared)
            {
                NotifyBagChanged("cleared", "你背包里的「" + name + "」已消耗完毕或清空，当前背包为空。");
            }
        }
    }
}

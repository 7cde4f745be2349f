/*
 * Inspects a character for physical attachments (stuck thorns and arrows, attached ticks, stuck
 * sticky items, web and fly-trap status, cactus stickiness) and removes them. Inspect fills a
 * BodyAttachmentSummary from the character's afflictions and from the global registries
 * Bugfix.AllAttachedBugs and StickyItemComponent.ALL_STUCK_ITEMS. TryRemoveAll resolves a target,
 * checks death and range, pre-scans with Inspect, and then runs separate removal passes, each in
 * its own try block so a failing pass does not stop the later ones. The removed counts go into a
 * second summary, and its ToCompactLabels output forms the localized result message. Sticky items
 * are detached through DetachStickyItemSafely, which unsticks them by reflection and then rebuilds
 * or flings them depending on the network role.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;

namespace PeakCompanion.Core
{
    /// <summary>扫描与拔除角色身上的物理附着物（荆棘、箭、蜱虫、黏附物、仙人球、蛛网等）。</summary>
    public struct BodyAttachmentSummary
    {
        /// <summary>
        /// Inspect fills these counts with what is attached now, and TryRemoveAll reuses the same
        /// struct for what was actually removed.
        /// </summary>
        public int ThornCount;
        public int ArrowCount;
        public int TickCount;
        public int StickyItemCount;
        public bool IsWebbed;
        public bool IsStuckToCactus;
        /// <summary>腿部被捕蝇草束缚。</summary>
        public bool IsFlyTrapped;
        /// <summary>
        /// Holds one entry per stuck sticky item, in scan order, so duplicates are expected and
        /// ToCompactLabels merges them; it is null on a default summary, which makes
        /// ToCompactLabels fall back to a plain count label.
        /// </summary>
        public List<string> StickyItemNames;

        /// <summary>
        /// Each true flag adds one, so 2 thorns, 1 tick and a web give 4; TryRemoveAll only
        /// attempts removal when this is above zero.
        /// </summary>
        public int TotalCount =>
            ThornCount + ArrowCount + TickCount + StickyItemCount +
            (IsWebbed ? 1 : 0) + (IsStuckToCactus ? 1 : 0) + (IsFlyTrapped ? 1 : 0);

        /// <summary>
        /// Builds localized labels in a fixed order (thorns, arrows, ticks, sticky items, cactus
        /// stickiness, web, fly trap) and skips zero counts and false flags, so an empty summary
        /// yields an empty list.
        /// </summary>
        public List<string> ToCompactLabels()
        {
            var labels = new List<string>(6);
            if (ThornCount > 0)
            {
                labels.Add(UI.Loc.F("荆棘刺×{0}", "Thorn x{0}", ThornCount));
            }

            if (ArrowCount > 0)
            {
                labels.Add(UI.Loc.F("箭×{0}", "Arrow x{0}", ArrowCount));
            }

            if (TickCount > 0)
            {
                labels.Add(UI.Loc.F("蜱虫×{0}", "Tick x{0}", TickCount));
            }

            if (StickyItemCount > 0)
            {
                // When names are present they replace the single count label; without names the
                // count is shown under the generic cactus label.
                if (StickyItemNames != null && StickyItemNames.Count > 0)
                {
                    // 同名黏附物合并成 仙人球×2 等
                    var nameCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    foreach (string display in StickyItemNames)
                    {
                        // Blank names are grouped under the localized cactus ball name.
                        string key = string.IsNullOrWhiteSpace(display)
                            ? UI.Loc.T("仙人球", "Cactus Ball")
                            : display;
                        nameCounts[key] = nameCounts.TryGetValue(key, out int c) ? c + 1 : 1;
                    }

                    foreach (KeyValuePair<string, int> kv in nameCounts)
                    {
                        // A name seen only once is shown alone, without a "×1" suffix.
                        labels.Add(kv.Value > 1 ? $"{kv.Key}×{kv.Value}" : kv.Key);
                    }
                }
                else
                {
                    labels.Add(UI.Loc.F("仙人球×{0}", "Cactus x{0}", StickyItemCount));
                }
            }

            if (IsStuckToCactus)
            {
                labels.Add(UI.Loc.T("仙人掌粘滞", "Sticky Cactus"));
            }

            if (IsWebbed)
            {
                labels.Add(UI.Loc.T("蛛网", "Web"));
            }

            if (IsFlyTrapped)
            {
                labels.Add(UI.Loc.T("捕蝇草束缚", "Fly Trap"));
            }

            return labels;
        }
    }

    public static class BodyAttachmentHelper
    {
        /// <summary>
        /// Resolved once by reflection so that a non-public Unstick is also found; if no such
        /// method exists this stays null and InvokeUnstick does nothing.
        /// </summary>
        private static readonly MethodInfo StickyUnstickMethod = typeof(StickyItemComponent).GetMethod(
            "Unstick",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>仙人球等黏附物是否确实卡在角色身上。</summary>
        public static bool IsStickyStuck(StickyItemComponent sticky)
        {
            // Appearing in ALL_STUCK_ITEMS is not enough; an item only counts as stuck while
            // stuckToCharacter is set.
            return sticky != null && sticky.stuckToCharacter != null;
        }

        /// <summary>调用原版 StickyItemComponent.Unstick，解除黏附物的附着。</summary>
        public static void InvokeUnstick(StickyItemComponent sticky)
        {
            if (sticky == null)
            {
                return;
            }

            try
            {
                // Any exception thrown by the reflected call is swallowed, so callers cannot tell
                // whether the unstick took effect.
                StickyUnstickMethod?.Invoke(sticky, null);
            }
            catch
            {
                // 若原版 Unstick 调用失败，调用方会继续手动脱离逻辑。
            }
        }

        /// <summary>直接将本机蛛网/捕蝇草状态归零。</summary>
        public static bool ClearLocalWebAuthoritative(Character local, ManualLogSource log = null)
        {
            // Returns true only if at least one status was actually zeroed; a missing afflictions
            // component, nothing to clear, or an exception all return false.
            if (local == null || local.refs == null || local.refs.afflictions == null)
            {
                return false;
            }

            try
            {
                CharacterAfflictions local_aff = local.refs.afflictions;
                bool changed = false;

                float currWeb = 0f;
                // If this read throws, currWeb stays 0 and the web is then cleared only when
                // isWebbed is set.
                try { currWeb = local_aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Web); } catch { }
                // The 0.001 threshold treats tiny float residue as no web; Inspect and
                // TryRemoveAll use the same cutoff, so all three agree on what counts.
                if (local_aff.isWebbed || currWeb > 0.001f)
                {
                    local_aff.SetStatus(CharacterAfflictions.STATUSTYPE.Web, 0f, true);
                    changed = true;
                    log?.LogInfo($"[BodyAttachment] 已按原版 SetStatus(Web, 0) 权威清除本机蛛网 (prevWeb={currWeb:F2})。");
                }

                float currFly = 0f;
                // A failed fly-trap read leaves 0, so that status is then left untouched.
                try { currFly = local_aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.FlyTrap); } catch { }
                if (currFly > 0.001f)
                {
                    local_aff.SetStatus(CharacterAfflictions.STATUSTYPE.FlyTrap, 0f, true);
                    changed = true;
                    log?.LogInfo($"[BodyAttachment] 已按原版 SetStatus(FlyTrap, 0) 权威解除捕蝇草束缚 (prev={currFly:F2})。");
                }

                return changed;
            }
            catch (Exception ex)
            {
                log?.LogWarning($"[BodyAttachment] 权威清除蛛网/捕蝇草异常: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns null for a missing tick or for one without a PhotonView, which makes
        /// TryRemoveAll destroy the tick locally instead of sending an RPC.
        /// </summary>
        private static PhotonView GetBugfixPhotonView(Bugfix bug)
        {
            return bug != null ? bug.GetComponent<PhotonView>() : null;
        }

        /// <summary>
        /// A null or dead character gives an all-zero summary with an empty name list. Each source
        /// is read in its own try block, so a failure keeps the counts gathered so far and the
        /// later scans still run.
        /// </summary>
        public static BodyAttachmentSummary Inspect(Character target)
        {
            // The name list is created up front so the loop below can always add to it and
            // ToCompactLabels can show names.
            var summary = new BodyAttachmentSummary { StickyItemNames = new List<string>() };

            if (target == null || target.data == null || target.data.dead)
            {
                return summary;
            }

            try
            {
                CharacterAfflictions aff = target.refs?.afflictions;
                if (aff != null)
                {
                    if (aff.physicalThorns != null)
                    {
                        for (int i = 0; i < aff.physicalThorns.Count; i++)
                        {
                            ThornOnMe thorn = aff.physicalThorns[i];
                            // Only thorns flagged stuckIn count; arrows live in the same list and
                            // are split out by isArrow.
                            if (thorn == null || !thorn.stuckIn)
                            {
                                continue;
                            }

                            if (thorn.isArrow)
                            {
                                summary.ArrowCount++;
                            }
                            else
                            {
                                summary.ThornCount++;
                            }
                        }
                    }

                    if (aff.isWebbed || aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Web) > 0.001f)
                    {
                        summary.IsWebbed = true;
                    }

                    if (aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.FlyTrap) > 0.001f)
                    {
                        summary.IsFlyTrapped = true;
                    }
                }
            }
            catch
            {
                // 状态读取失败不影响其余统计。
            }

            try
            {
                // IsStuck is reported as cactus stickiness; TryRemoveAll clears it by sending
                // RPCA_Unstick.
                if (target.IsStuck())
                {
                    summary.IsStuckToCactus = true;
                }
            }
            catch
            {
                // 粘滞状态读取失败不影响其余统计。
            }

            try
            {
                if (Bugfix.AllAttachedBugs != null)
                {
                    // Ticks are found by scanning the global bug-to-character map for entries that
                    // point at this character, skipping destroyed bug keys.
                    foreach (KeyValuePair<Bugfix, Character> entry in Bugfix.AllAttachedBugs)
                    {
                        if (entry.Key != null && entry.Value == target)
                        {
                            summary.TickCount++;
                        }
                    }
                }
            }
            catch
            {
                // 蜱虫扫描失败不影响其余统计。
            }

            try
            {
                if (StickyItemComponent.ALL_STUCK_ITEMS != null)
                {
                    for (int i = 0; i < StickyItemComponent.ALL_STUCK_ITEMS.Count; i++)
                    {
                        StickyItemComponent sticky = StickyItemComponent.ALL_STUCK_ITEMS[i];
                        // Uses the same filter as TryRemoveAll's detach pass, so this count
                        // matches the items that removal will attempt.
                        if (sticky == null ||
                            !IsStickyStuck(sticky) ||
                            sticky.stuckToCharacter != target)
                        {
                            continue;
                        }

                        summary.StickyItemCount++;
                        string displayName = ResolveStickyDisplayName(sticky);
                        summary.StickyItemNames.Add(displayName);
                    }
                }
            }
            catch
            {
                // 仙人球组件扫描失败不影响荆棘/蜱虫统计。
            }

            return summary;
        }

        /// <summary>
        /// Resolves targetSpecifier to a character, checks death and range, pre-scans, and then
        /// removes thorns and arrows, ticks, sticky items, web and fly trap, and cactus stickiness
        /// in that order. Returns true with a localized message only if at least one action took
        /// effect. actionMoveSpot is set only for a remote target.
        /// </summary>
        public static bool TryRemoveAll(
            Character local,
            string targetSpecifier,
            CompanionController companion,
            CompanionBalanceRules rules,
            ManualLogSource log,
            out Vector3? actionMoveSpot,
            out string message)
        {
            // Both out values are set first so that every early return leaves them defined.
            actionMoveSpot = null;
            message = string.Empty;

            if (local == null || local.data == null)
            {
                message = UI.Loc.T("当前不在爬山局内，无法执行拔除附着物操作。", "Not in-game; cannot remove attachments.");
                return false;
            }

            // A specifier that resolves to nothing is not an error; the local character is used
            // instead and is labelled as the player.
            Character target = ItemInspector.ResolveTargetCharacter(targetSpecifier, out string who);
            if (target == null)
            {
                target = local;
                who = "player";
            }

            if (target.data == null || target.data.dead)
            {
                message = UI.Loc.T("目标角色已阵亡，无法执行拔除操作。", "Target character is dead.");
                return false;
            }

            // The reach is 22 m under the Solo Partner profile and 14 m otherwise. The local target
            // is never range checked.
            float maxRange = rules.Profile == CompanionBalanceProfile.SoloPartner ? 22f : 14f;
            // The distance is computed for any target but only compared for remote ones; for
            // example, a teammate 15 m away fails under the default 14 m but passes the 22 m Solo
            // Partner reach.
            float distance = Vector3.Distance(local.Center, target.Center);
            if (!target.IsLocal && distance > maxRange)
            {
                message = UI.Loc.F("队友「{0}」距离太远（{1:0.#}m，需在 {2:0}m 内），{3}飞不过去帮他拔除附着物。", "Teammate '{0}' is too far ({1:0.#}m, max {2:0}m) for {3} to reach.", target.characterName, distance, maxRange, UI.Loc.Name);
                return false;
            }

            // This pre-scan only decides whether to try; the reported result comes from the
            // counters below, not from this summary.
            BodyAttachmentSummary before = Inspect(target);
            string targetLabel = who == "player"
                ? UI.Loc.T("你", "you")
                : UI.Loc.F("队友「{0}」", "teammate '{0}'", target.characterName);
            if (before.TotalCount <= 0)
            {
                message = UI.Loc.F("{0}身上目前没有刺、箭、蜱虫、仙人球或蛛网等附着物。", "No thorns, arrows, ticks, cactus balls, or webs are attached to {0}.", targetLabel);
                return false;
            }

            int thornRemoved = 0;
            int arrowRemoved = 0;
            int tickRemoved = 0;
            int stickyRemoved = 0;
            bool cleanedWeb = false;
            bool unstuckCactus = false;
            bool cleanedFlyTrap = false;
            var removedStickyNames = new List<string>();

            try
            {
                CharacterAfflictions aff = target.refs?.afflictions;
                if (aff != null && aff.physicalThorns != null)
                {
                    // Stuck thorns are copied into toRemove first, so the removal loop does not
                    // depend on any change RemoveThorn makes to physicalThorns.
                    var toRemove = new List<ThornOnMe>();
                    for (int i = 0; i < aff.physicalThorns.Count; i++)
                    {
                        ThornOnMe thorn = aff.physicalThorns[i];
                        if (thorn != null && thorn.stuckIn)
                        {
                            toRemove.Add(thorn);
                        }
                    }

                    for (int i = 0; i < toRemove.Count; i++)
                    {
                        ThornOnMe thorn = toRemove[i];
                        // isArrow is read before RemoveThorn runs, so each removal is counted
                        // under its type as it was before removal.
                        bool isArrow = thorn.isArrow;
                        aff.RemoveThorn(thorn, true);
                        if (isArrow)
                        {
                            arrowRemoved++;
                        }
                        else
                        {
                            thornRemoved++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log?.LogWarning($"[BodyAttachment] 拔除荆棘刺/箭异常: {ex.Message}");
            }

            try
            {
                if (Bugfix.AllAttachedBugs != null)
                {
                    // Matching ticks are copied out before removal, so removing them cannot
                    // disturb the dictionary enumeration.
                    var ticks = new List<Bugfix>();
                    foreach (KeyValuePair<Bugfix, Character> entry in Bugfix.AllAttachedBugs)
                    {
                        if (entry.Key != null && entry.Value == target)
                        {
                            ticks.Add(entry.Key);
                        }
                    }

                    for (int i = 0; i < ticks.Count; i++)
                    {
                        Bugfix bug = ticks[i];
                        if (bug == null)
                        {
                            continue;
                        }

                        // Each tick has its own try block, so one failure does not stop the rest,
                        // and a failed tick is not counted.
                        try
                        {
                            PhotonView view = GetBugfixPhotonView(bug);
                            if (view != null)
                            {
                                // Networked ticks are removed on all clients through RPCA_Remove,
                                // and ticks without a view are destroyed locally; either way the
                                // tick is counted once the call returns, not on confirmed removal.
                                view.RPC("RPCA_Remove", RpcTarget.All);
                            }
                            else
                            {
                                UnityEngine.Object.Destroy(bug.gameObject);
                            }

                            tickRemoved++;
                        }
                        catch (Exception ex)
                        {
                            log?.LogWarning($"[BodyAttachment] 拔除蜱虫异常: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log?.LogWarning($"[BodyAttachment] 扫描蜱虫异常: {ex.Message}");
            }

            try
            {
                if (StickyItemComponent.ALL_STUCK_ITEMS != null)
                {
                    // Uses the same copy-first pattern as the thorn and tick passes.
                    var toDetach = new List<StickyItemComponent>();
                    for (int i = 0; i < StickyItemComponent.ALL_STUCK_ITEMS.Count; i++)
                    {
                        StickyItemComponent sticky = StickyItemComponent.ALL_STUCK_ITEMS[i];
                        if (sticky != null &&
                            IsStickyStuck(sticky) &&
                            sticky.stuckToCharacter == target)
                        {
                            toDetach.Add(sticky);
                        }
                    }

                    for (int i = 0; i < toDetach.Count; i++)
                    {
                        StickyItemComponent sticky = toDetach[i];
                        if (sticky == null)
                        {
                            continue;
                        }

                        // The name is resolved before detaching, because detaching may destroy the
                        // item and rebuild it.
                        string stickyName = ResolveStickyDisplayName(sticky);
                        // Only detaches that report success are counted and named in the result.
                        if (DetachStickyItemSafely(sticky, target, log))
                        {
                            stickyRemoved++;
                            removedStickyNames.Add(stickyName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log?.LogWarning($"[BodyAttachment] 拔除仙人球/黏附物异常: {ex.Message}");
            }

            try
            {
                CharacterAfflictions aff = target.refs?.afflictions;
                bool hadWeb = aff != null && (aff.isWebbed ||
                                              aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Web) > 0.001f);
                bool hadFlyTrap = aff != null &&
                                  aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.FlyTrap) > 0.001f;

                if (hadWeb || hadFlyTrap)
                {
                    // If this client owns the character, both statuses are set to zero directly;
                    // otherwise a clear request goes to the owner through PhotonSync, and the
                    // flags are set only when that request returns true.
                    if (target.IsLocal || (target.photonView != null && target.photonView.IsMine))
                    {
                        if (hadWeb)
                        {
                            // 直接 SetStatus 清除蛛网状态。
                            aff.SetStatus(CharacterAfflictions.STATUSTYPE.Web, 0f, true);
                            cleanedWeb = true;
                        }

                        if (hadFlyTrap)
                        {
                            aff.SetStatus(CharacterAfflictions.STATUSTYPE.FlyTrap, 0f, true);
                            cleanedFlyTrap = true;
                        }
                    }
                    else if (target.photonView != null && Network.PhotonSync.Instance != null &&
                             Network.PhotonSync.Instance.RequestClearTeammateWeb(target.photonView.OwnerActorNr))
                    {
                        // An accepted request is counted as clearing whichever of the two statuses
                        // was present.
                        cleanedWeb = hadWeb;
                        cleanedFlyTrap = hadFlyTrap;
                    }
                }
            }
            catch (Exception ex)
            {
                log?.LogWarning($"[BodyAttachment] 清理蛛网/捕蝇草异常: {ex.Message}");
            }

            try
            {
                if (target.IsStuck())
                {
                    // Prefers refs.view and falls back to photonView; with neither view,
                    // stickiness is left in place and not counted.
                    PhotonView targetView = target.refs?.view != null ? target.refs.view : target.photonView;
                    if (targetView != null)
                    {
                        targetView.RPC("RPCA_Unstick", RpcTarget.All);
                        unstuckCactus = true;
                    }
                }
            }
            catch (Exception ex)
            {
                log?.LogWarning($"[BodyAttachment] 解除仙人掌粘滞异常: {ex.Message}");
            }

            // Flags count as one each, the same rule that TotalCount uses.
            int totalActions = thornRemoved + arrowRemoved + tickRemoved + stickyRemoved +
                               (cleanedWeb ? 1 : 0) + (unstuckCactus ? 1 : 0) + (cleanedFlyTrap ? 1 : 0);

            if (totalActions <= 0)
            {
                message = UI.Loc.F("尝试为{0}拔除附着物未能生效，请重试。", "Failed to remove attachments from {0}.", targetLabel);
                return false;
            }

            if (!target.IsLocal)
            {
                // A point 0.45 m above the teammate's head is returned to the caller as the place
                // to move to; a local target leaves it null.
                actionMoveSpot = target.Head + (Vector3.up * 0.45f);
            }

            // The companion calls are null-conditional, so a null companion still gets the message
            // and the true result.
            companion?.SetExpressionTimed("happy", 3.5f);
            companion?.TriggerEmote("hop", 0.7f, 0.75f);
            companion?.SfxSynth?.PlayBubblePop();

            // The result labels come from what was actually removed, not from the pre-scan.
            var removed = new BodyAttachmentSummary
            {
                ThornCount = thornRemoved,
                ArrowCount = arrowRemoved,
                TickCount = tickRemoved,
                StickyItemCount = stickyRemoved,
                IsWebbed = cleanedWeb,
                IsStuckToCactus = unstuckCactus,
                IsFlyTrapped = cleanedFlyTrap,
                StickyItemNames = removedStickyNames
            };
            // Chinese output joins labels with the enumeration comma "、", and other languages use
            // ", ".
            string removedLabels = string.Join(UI.Loc.IsChinese ? "、" : ", ", removed.ToCompactLabels());
            message = UI.Loc.F("{0}已帮{1}拔除身上的附着物：{2}！", "{0} plucked attached hazards from {1}: {2}!", UI.Loc.Name, targetLabel, removedLabels);
            log?.LogInfo($"[BodyAttachment] 已拔除 {target.characterName} 身上附着物：{removedLabels}");
            return true;
        }

        /// <summary>
        /// Unsticks the item, then takes one of four routes: ask a modded master client to rebuild
        /// it; if this client owns it, destroy it and respawn it locally; otherwise broadcast an
        /// unstick and push it by RPC; or, outside a networked room, move its rigidbody directly.
        /// Returns true whenever a route finishes, even if its inner RPCs failed; it returns false
        /// only for a null component or an exception outside the inner handlers.
        /// </summary>
        private static bool DetachStickyItemSafely(
            StickyItemComponent sticky,
            Character target,
            ManualLogSource log)
        {
            if (sticky == null)
            {
                return false;
            }

            try
            {
                Item stickyItem = sticky.item;
                // The direction runs from the character's center to the item and is flattened to
                // the horizontal plane.
                Vector3 looseDir = (stickyItem != null
                    ? stickyItem.transform.position
                    : sticky.transform.position) - target.Center;
                looseDir.y = 0f;
                // When the item sits within about 0.045 m of the center horizontally, the
                // direction is unusable, so the sideways right of the look direction is used
                // instead, or world right if the look direction is also empty.
                if (looseDir.sqrMagnitude < 0.002f)
                {
                    looseDir = target.data != null && target.data.lookDirection_Flat.sqrMagnitude > 0.001f
                        ? Vector3.Cross(Vector3.up, target.data.lookDirection_Flat.normalized)
                        : Vector3.right;
                }
                else
                {
                    looseDir.Normalize();
                }

                // For a center at (0, 1, 0) and direction (1, 0, 0), the item lands at (1.15,
                // 1.35, 0) and flies off at 3.8 m/s outward and 2.2 m/s up.
                Vector3 looseSpawnPos = target.Center + looseDir * 1.15f + Vector3.up * 0.35f;
                Quaternion looseRot = stickyItem != null ? stickyItem.transform.rotation : Quaternion.identity;
                Vector3 looseVel = looseDir * 3.8f + Vector3.up * 2.2f;
                Vector3 looseAngVel = new Vector3(2.2f, 1.8f, -2f);
                // -1 means there is no network id, and the unstick broadcast below only runs for
                // ids above 0.
                int originalItemId = stickyItem != null && stickyItem.photonView != null
                    ? stickyItem.photonView.ViewID
                    : -1;
                // The instance name without "(Clone)" is used as the prefab path under "0_Items/"
                // for the Resources check and the respawn.
                string itemName = stickyItem != null ? stickyItem.name.Replace("(Clone)", "").Trim() : string.Empty;
                // Item data is captured before the original can be unstuck or destroyed, so it can
                // be passed to the respawn.
                ItemInstanceData instData = stickyItem != null && stickyItem.data != null
                    ? stickyItem.data.Copy()
                    : null;

                // 1) 先调用原版 Unstick 解除附着
                InvokeUnstick(sticky);

                // 2) 联网：请求主机生成新物体，或由所有者删除旧物后重新生成
                if (stickyItem != null && stickyItem.photonView != null && PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
                {
                    // Both rebuild routes need a prefab that loads; without one, only the
                    // broadcast-and-push route remains.
                    bool pickupSafe = !string.IsNullOrEmpty(itemName) &&
                                      Resources.Load("0_Items/" + itemName) != null;
                    // The relay route runs only on a non-master client whose master reports the
                    // item-relay capability; if the request returns false, control falls through
                    // to the next routes.
                    if (!PhotonNetwork.IsMasterClient && pickupSafe && Network.PhotonSync.Instance != null &&
                        Network.PhotonSync.Instance.IsMasterClientModded(Network.PhotonSync.CapItemRelay))
                    {
                        if (Network.PhotonSync.Instance.RequestMasterSpawnItem(
                                Network.MasterItemRelay.SpawnModeUnstickRebuildCactus,
                                stickyItem.itemID,
                                itemName,
                                instData,
                                looseSpawnPos,
                                looseRot,
                                looseVel,
                                looseAngVel,
                                originalItemId,
                                0,
                                0f,
                                0f,
                                false,
                                false))
                        {
                            return true;
                        }
                    }

                    // The owner route destroys the original, respawns it as a room item at the
                    // loose pose, applies both velocities, forces a physics sync, and, when this
                    // client is not the master, schedules a handover to the master after 0.12 s.
                    if (stickyItem.photonView.IsMine && pickupSafe)
                    {
                        try
                        {
                            PhotonNetwork.Destroy(stickyItem.gameObject);
                            Item newItem = Network.MasterItemRelay.SpawnRoomWorldItem(itemName, instData, looseSpawnPos, looseRot, out _);
                            if (newItem != null)
                            {
                                if (newItem.rig != null)
                                {
                                    newItem.rig.isKinematic = false;
                                    newItem.rig.linearVelocity = looseVel;
                                    newItem.rig.angularVelocity = looseAngVel;
                                }

                                Network.MasterItemRelay.ForceSyncItemPhysics(newItem, 12);
                                if (!PhotonNetwork.IsMasterClient)
                                {
                                    Network.PhotonSync.Instance?.ScheduleHandoverItemToMaster(newItem, 0.12f);
                                }
                            }

                            return true;
                        }
                        catch (Exception ex)
                        {
                            // On failure, control drops to the broadcast-and-push route below.
                            log?.LogDebug($"[BodyAttachment] 仙人球联网重建回退至 RPC 脱离: {ex.Message}");
                        }
                    }

                    if (originalItemId > 0)
                    {
                        Network.PhotonSync.Instance?.BroadcastUnstickItem(originalItemId);
                    }

                    try
                    {
                        // 速度按物理帧率换算为力
                        float ticksPerSec = 1f / Mathf.Max(Time.fixedDeltaTime, 0.01f);
                        // With a 0.02 s fixed step, ticksPerSec is 50, so the 3.8 outward and 2.2
                        // upward speeds become forces of 190 and 110; the 0.01 floor caps the
                        // factor at 100. The item is reset to a non-kinematic body at the loose
                        // pose before the push is sent.
                        stickyItem.photonView.RPC(
                            "SetKinematicAndResetSyncData",
                            RpcTarget.All,
                            false,
                            looseSpawnPos,
                            looseRot);
                        stickyItem.photonView.RPC(
                            "ApplyForceRPC",
                            RpcTarget.All,
                            looseVel * ticksPerSec,
                            looseAngVel);
                    }
                    catch
                    {
                        // RPC 调用失败时忽略。
                    }

                    // Reports success even if the RPCs above threw.
                    return true;
                }

                // 3) 离线/非联网：本地直接脱离
                if (stickyItem != null && stickyItem.rig != null)
                {
                    // Outside a networked room, the same loose position and velocities are written
                    // straight to the rigidbody.
                    stickyItem.rig.isKinematic = false;
                    stickyItem.rig.position = looseSpawnPos;
                    stickyItem.rig.linearVelocity = looseVel;
                    stickyItem.rig.angularVelocity = looseAngVel;
                }

                // Also returns true when there is no item or rigidbody to move.
                return true;
            }
            catch (Exception ex)
            {
                log?.LogWarning($"[BodyAttachment] 脱离黏附物失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Prefers the item's safe name. Otherwise it falls back to "Cactus Ball" for CactusBall
        /// components or a null component, and to a generic hazard label for anything else.
        /// </summary>
        private static string ResolveStickyDisplayName(StickyItemComponent sticky)
        {
            if (sticky == null)
            {
                return UI.Loc.T("仙人球", "Cactus Ball");
            }

            try
            {
                if (sticky.item != null)
                {
                    string itemName = CompanionInventory.GetSafeItemNameStatic(sticky.item, sticky.item.data);
                    if (!string.IsNullOrWhiteSpace(itemName))
                    {
                        return itemName;
                    }
                }
            }
            catch
            {
                // 黏附物物品读取失败时回退到组件名。
            }

            return sticky is CactusBall ? UI.Loc.T("仙人球", "Cactus Ball") : UI.Loc.T("黏附物", "Sticky Hazard");
        }
    }
}

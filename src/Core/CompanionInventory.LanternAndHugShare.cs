/*
 * Finds a surface near the local player on which to place the companion's item, and manages the
 * lantern's fuel. It reads the dispel effects the lantern's prefab gives off, and shares the
 * carried item's abilities with the player each frame while they hug. Surface search runs probes
 * in a fixed order and returns the first one that passes, so earlier probes take priority. Fuel,
 * amulet state and pocket binding are all kept in the shared `_itemData`, which is created on
 * first use. TickHugAbilityShare drives the per-frame sharing, and each of its early exits goes
 * through a clearing helper so that no parasol holder, shield, pocket slot or shared weight is
 * left behind. The shared weight lives in the static ActiveSharedCarryWeightUnits.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Newtonsoft.Json;
using Peak;
using PeakCompanion.Patches;
using PeakCompanion.UI;
using PeakCompanion.Visual;
using Peak.Afflictions;
using UnityEngine;


namespace PeakCompanion.Core
{
    public sealed partial class CompanionInventory : MonoBehaviour
    {
        /// <summary>在玩家附近寻找一个可以摆放物品的表面。
        /// 依次尝试：准星射线、身体中心射线、小半径球形扫描、近期标记点，
        /// 然后才是前方墙面、悬崖边缘、脚下与攀爬时周围墙面等兜底方案。
        /// 法线被拒绝时通过 <paramref name="rejectedSlopeDeg"/> / <paramref name="rejectedCeiling"/> 返回原因。</summary>
        private bool TryFindNearbyDeploySurface(
            Character local,
            CompanionController ctrl,
            in DeploySurfaceOptions opt,
            out Vector3 anchorPos,
            out Vector3 normal,
            out string sourceTag,
            out float rejectedSlopeDeg,
            out bool rejectedCeiling)
        {
            // Defaults for a failed search. The rejection reason stays at zero and false unless an
            // aim probe hits a surface and rejects its normal.
            anchorPos = Vector3.zero;
            normal = Vector3.up;
            sourceTag = "none";
            rejectedSlopeDeg = 0f;
            rejectedCeiling = false;

            // Every probe in this search tests only the terrain map layer.
            int mask = (int)HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
            UnityEngine.Camera sourceCamera = ScoutCamera.ResolveMainCamera();
            // With no main camera, aim rays start at the character's head and use the data look
            // direction, or world forward if that is empty.
            Vector3 rayOrigin = sourceCamera != null
                ? sourceCamera.transform.position
                : local.Head;
            Vector3 rawLookDir = sourceCamera != null && sourceCamera.transform.forward.sqrMagnitude > 0.001f
                ? sourceCamera.transform.forward.normalized
                : (local.data != null && local.data.lookDirection.sqrMagnitude > 0.001f
                    ? local.data.lookDirection.normalized
                    : Vector3.forward);
            // The fallback probes need a horizontal heading. Looking straight down, (0,-1,0)
            // flattens to zero, so the flat look direction is used, and failing that world
            // forward.
            Vector3 searchLookDir = new Vector3(rawLookDir.x, 0f, rawLookDir.z);
            if (searchLookDir.sqrMagnitude < 0.001f && local.data != null && local.data.lookDirection_Flat.sqrMagnitude > 0.001f)
            {
                searchLookDir = local.data.lookDirection_Flat;
            }
            if (searchLookDir.sqrMagnitude < 0.001f)
            {
                searchLookDir = Vector3.forward;
            }
            searchLookDir.Normalize();

            // The reach is at least 2. The crosshair range is clamped to [2, maxRange]: with
            // MaxRange 6 and CrosshairSearchRange 10 it is 6, and the ray length is 7.5. The ray
            // can go past maxRange, but a hit is kept only if its distance from the player's hand
            // is within maxRange.
            float maxRange = Mathf.Max(2f, opt.MaxRange);
            // 先准星/近景精确判断；最后才允许补水平 fallback。
            float crosshairRange = Mathf.Min(maxRange, Mathf.Max(2f, opt.CrosshairSearchRange));
            float maxRaycast = crosshairRange + 1.5f;
            if (Physics.Raycast(rayOrigin, rawLookDir, out RaycastHit hitCrosshair, maxRaycast, mask, QueryTriggerInteraction.Ignore)
                && ComputePlayerHandDistance(local, hitCrosshair.point) <= maxRange)
            {
                Vector3 surfNormal = hitCrosshair.normal.sqrMagnitude > 0.001f
                    ? hitCrosshair.normal.normalized
                    : Vector3.up;
                // The three aim probes pass false as the third argument and every fallback probe
                // passes true, so the two groups may accept different normals.
                if (CheckSurfaceNormalAcceptable(surfNormal, in opt, false, out float failDeg, out bool failCeil))
                {
                    anchorPos = hitCrosshair.point;
                    normal = surfNormal;
                    sourceTag = "crosshair";
                    return true;
                }
                // The first aim rejection is always recorded. Later aim probes overwrite it only
                // while the recorded slope is at most 0.1 degrees, so the first real slope reason
                // usually wins.
                rejectedSlopeDeg = failDeg;
                rejectedCeiling = failCeil;
            }

            // 从身体中心沿视线方向做一次较短距离的射线。
            if (Physics.Raycast(local.Center, rawLookDir, out RaycastHit hitCamAlt, Mathf.Min(crosshairRange, 4.5f), mask, QueryTriggerInteraction.Ignore)
                && ComputePlayerHandDistance(local, hitCamAlt.point) <= maxRange)
            {
                Vector3 n2 = hitCamAlt.normal.sqrMagnitude > 0.001f
                    ? hitCamAlt.normal.normalized
                    : Vector3.up;
                if (CheckSurfaceNormalAcceptable(n2, in opt, false, out float f2, out bool c2))
                {
                    anchorPos = hitCamAlt.point;
                    normal = n2;
                    sourceTag = "center_aim";
                    return true;
                }
                if (rejectedSlopeDeg <= 0.1f)
                {
                    rejectedSlopeDeg = f2;
                    rejectedCeiling = c2;
                }
            }

            // 小半径球形扫描补充准星命中
            if (Physics.SphereCast(
                    rayOrigin,
                    0.22f,
                    rawLookDir,
                    out RaycastHit aimSweep,
                    Mathf.Min(crosshairRange, 8f),
                    mask,
                    QueryTriggerInteraction.Ignore)
                && ComputePlayerHandDistance(local, aimSweep.point) <= maxRange)
            {
                Vector3 n3 = aimSweep.normal.sqrMagnitude > 0.001f
                    ? aimSweep.normal.normalized
                    : Vector3.up;
                if (CheckSurfaceNormalAcceptable(n3, in opt, false, out float f3, out bool c3))
                {
                    anchorPos = aimSweep.point;
                    normal = n3;
                    sourceTag = "aim_sphere";
                    return true;
                }
                if (rejectedSlopeDeg <= 0.1f)
                {
                    rejectedSlopeDeg = f3;
                    rejectedCeiling = c3;
                }
            }

            // A recent ping counts only while its age is within FreshAutoPingWindowSec. Because
            // the validator writes anchorPos and normal as out values, a failed check leaves its
            // values there unless a later fallback succeeds.
            if (opt.AllowFreshAutoPing && ctrl != null && ctrl.RecentPingPoint.HasValue && ctrl.RecentPingAgeSec <= FreshAutoPingWindowSec
                && TryValidatePingCandidate(local, ctrl.RecentPingPoint.Value, ctrl.RecentPingNormal, ctrl.RecentPingAgeSec, in opt, "fresh_ping",
                    out anchorPos, out normal, out string pingError, out _))
            {
                sourceTag = "fresh_ping";
                return true;
            }

            // 准星未命中可用表面时，按身体朝向在前方墙面、悬崖边缘、脚下与攀爬墙面中兜底。
            bool body_grounded = local.data != null && local.data.isGrounded;
            bool body_climbing = local.data != null && local.data.isClimbingAnything;
            // The fallback probes start 0.35 above the body center.
            Vector3 feetOrigin = local.Center + Vector3.up * 0.35f;
            bool hit_front_wall = Physics.Raycast(
                feetOrigin, searchLookDir, out RaycastHit front_wall_hit, 2f, mask, QueryTriggerInteraction.Ignore);
            // This free distance limits the cliff-lip bands. A wall hit at 1.2 gives 1.02, so the
            // 0.95 and 0.45 bands are tried and 1.55 is skipped. With no wall, all bands are
            // allowed.
            float front_wall_distance = hit_front_wall
                ? Mathf.Max(0f, front_wall_hit.distance - 0.18f)
                : 2f;

            // The front wall is used only when the view pitch is moderate: the look y must lie
            // strictly between -0.6 and 0.65.
            if (opt.AllowFrontWallFallback && rawLookDir.y > -0.6f && rawLookDir.y < 0.65f && hit_front_wall
                && ComputePlayerHandDistance(local, front_wall_hit.point) <= maxRange)
            {
                Vector3 wall_normal = front_wall_hit.normal.sqrMagnitude > 0.001f
                    ? front_wall_hit.normal.normalized
                    : Vector3.up;
                if (CheckSurfaceNormalAcceptable(wall_normal, in opt, true, out _, out _))
                {
                    anchorPos = front_wall_hit.point;
                    normal = wall_normal;
                    sourceTag = "front_wall";
                    return true;
                }
            }

            // The cliff-lip search runs only when the player is grounded and looking level or
            // downward (look y at most 0.15).
            if (opt.AllowCliffLipFallback && body_grounded && rawLookDir.y <= 0.15f)
            {
                float band_reach = Mathf.Min(maxRange, 3.8f);
                // Bands are tried in this order and the first accepted one returns, so the 0.95
                // offset is preferred over 1.55 and 0.45.
                float[] band_distances = { 0.95f, 1.55f, 0.45f };
                for (int bi = 0; bi < band_distances.Length; bi++)
                {
                    if (band_distances[bi] > front_wall_distance)
                    {
                        continue; // 近距离已被墙体/障碍遮挡时不要继续伸进障碍里向下探
                    }
                    Vector3 horiz = feetOrigin + searchLookDir * band_distances[bi];
                    if (!Physics.Raycast(horiz, Vector3.down, out RaycastHit band_hit, band_reach, mask, QueryTriggerInteraction.Ignore)
                        || ComputePlayerHandDistance(local, band_hit.point) > maxRange)
                    {
                        continue;
                    }
                    Vector3 band_normal = band_hit.normal.sqrMagnitude > 0.001f
                        ? band_hit.normal.normalized
                        : Vector3.up;
                    if (CheckSurfaceNormalAcceptable(band_normal, in opt, true, out _, out _))
                    {
                        // Unless the player is clearly looking down, a lip must have a drop: a ray
                        // 3.6 long is cast down from 1.65 past the hit and 0.65 up. If it finds
                        // terrain, the spot is flat ground and not an edge, so this band is
                        // skipped.
                        if (opt.RequireCliffDropOffForLip && rawLookDir.y > -0.12f)
                        {
                            Vector3 beyond_edge = band_hit.point + searchLookDir * 1.65f + Vector3.up * 0.65f;
                            if (Physics.Raycast(beyond_edge, Vector3.down, 3.6f, mask, QueryTriggerInteraction.Ignore))
                            {
                                continue;
                            }
                        }
                        anchorPos = band_hit.point;
                        normal = band_normal;
                        sourceTag = "cliff_lip";
                        return true;
                    }
                }
            }

            // For the tool labelled "Flare" the pitch limit is waived, so the spot under the feet
            // is tried even when looking up.
            if (opt.AllowUnderFeetFallback && body_grounded
                && (opt.ToolLabelEn == "Flare" || rawLookDir.y <= 0.15f)
                && Physics.Raycast(local.Center + Vector3.up * 0.25f, Vector3.down, out RaycastHit under_hit, Mathf.Min(maxRange, 3.2f), mask, QueryTriggerInteraction.Ignore)
                && ComputePlayerHandDistance(local, under_hit.point) <= maxRange)
            {
                Vector3 under_normal = under_hit.normal.sqrMagnitude > 0.001f
                    ? under_hit.normal.normalized
                    : Vector3.up;
                if (CheckSurfaceNormalAcceptable(under_normal, in opt, true, out _, out _))
                {
                    anchorPos = under_hit.point;
                    normal = under_normal;
                    sourceTag = "under_feet";
                    return true;
                }
            }

            // While climbing, four directions are cast from the body center: flat heading, raw
            // aim, right and left. The accepted hit closest to the hand wins, instead of the first
            // found.
            if (opt.AllowClimbingWallFallback && body_climbing)
            {
                Vector3 look_h = searchLookDir;
                Vector3 right_h = Vector3.Cross(Vector3.up, look_h);
                if (right_h.sqrMagnitude < 0.001f)
                {
                    right_h = Vector3.right;
                }
                else
                {
                    right_h.Normalize();
                }
                Vector3[] wall_dirs = { look_h, rawLookDir, right_h, -right_h };
                float wall_reach = Mathf.Min(maxRange, 2.3f);
                bool wall_ok = false;
                float wall_best_dist = float.MaxValue;
                Vector3 wall_best_point = default;
                Vector3 wall_best_normal = Vector3.up;
                for (int wi = 0; wi < wall_dirs.Length; wi++)
                {
                    if (Physics.Raycast(local.Center, wall_dirs[wi], out RaycastHit wall_hit, wall_reach, mask, QueryTriggerInteraction.Ignore))
                    {
                        float hand_wall = ComputePlayerHandDistance(local, wall_hit.point);
                        Vector3 wn = wall_hit.normal.sqrMagnitude > 0.001f
                            ? wall_hit.normal.normalized
                            : Vector3.up;
                        if (hand_wall <= maxRange && hand_wall < wall_best_dist
                            && CheckSurfaceNormalAcceptable(wn, in opt, true, out _, out _))
                        {
                            wall_best_dist = hand_wall;
                            wall_best_point = wall_hit.point;
                            wall_best_normal = wn;
                            wall_ok = true;
                        }
                    }
                }
                if (wall_ok)
                {
                    anchorPos = wall_best_point;
                    normal = wall_best_normal;
                    sourceTag = "climbing_wall";
                    return true;
                }
            }

            // Every probe failed. The rejection outputs hold the aim-probe reason if there was
            // one.
            return false;
        }

        /// <summary>伴侣提灯当前是否仍有可用燃料（不消耗燃料的物品视为始终可用）。</summary>
        public bool HasUsableLanternFuel()
        {
            // With no item or no prefab there is no lantern, so there is no fuel.
            if (!_hasItem || _prefabRef == null)
            {
                return false;
            }
            // Items without a fuel light configuration never burn fuel, so they always count as
            // usable.
            if (!TryGetFuelLightConfig(_prefabRef, out float max_fuel))
            {
                return true;
            }
            // The stored fuel counts only above 0.01, the same threshold at which
            // ConsumeLanternFuel puts the light out.
            if (_itemData != null && _itemData.TryGetDataEntry(DataEntryKey.Fuel, out FloatItemData fuel) && fuel != null)
            {
                return fuel.Value > 0.01f;
            }
            // With no fuel entry stored yet, the item is treated as full. The check is false only
            // when the capacity lies in (0, 0.01].
            return max_fuel <= 0f || max_fuel > 0.01f;
        }

        /// <summary>消耗伴侣提灯燃料。仅在提灯点亮时生效；燃料耗尽后自动熄灭、保存状态并发出提示。</summary>
        /// <param name="fuelSeconds">本次应消耗的燃料秒数；<= 0 时直接返回。</param>
        public void ConsumeLanternFuel(float fuelSeconds)
        {
            if (fuelSeconds <= 0f || !_hasItem || _prefabRef == null || !_lightOn)
            {
                return;
            }
            if (!TryGetFuelLightConfig(_prefabRef, out float fuel_capacity))
            {
                return;
            }
            // Item data is created on demand so that the first burn has somewhere to store the
            // remaining fuel.
            if (_itemData == null)
            {
                _itemData = new ItemInstanceData(Guid.NewGuid());
            }
            // A missing fuel entry starts at full capacity before this burn. With capacity 60 and
            // a 0.5 s burn, the first call stores 59.5.
            if (!_itemData.TryGetDataEntry(DataEntryKey.Fuel, out FloatItemData fuel) || fuel == null)
            {
                fuel = _itemData.RegisterNewEntry<FloatItemData>(DataEntryKey.Fuel);
                fuel.Value = fuel_capacity;
            }
            // Fuel is clamped at zero, and the use bar is set to remaining/capacity: 45 of 60
            // shows 0.75.
            fuel.Value = Mathf.Max(0f, fuel.Value - fuelSeconds);
            UpdateUsePercentage(_itemData, fuel.Value / fuel_capacity);
            if (_cachedInfo != null)
            {
                // The cached info shows the fuel rounded to two decimals.
                _cachedInfo.Fuel = (float)Math.Round(fuel.Value, 2);
            }

            // Burn-out order: clear the lit flag, write it into the item data, refresh the
            // visuals, play the off sound at the visual anchor, persist the session, then raise
            // the user feedback and narrative events.
            if (fuel.Value <= 0.01f)
            {
                _lightOn = false;
                WriteLanternLitFlag(_itemData, _prefabRef, false);
                RefreshAttachmentVisuals();
                CompanionLightRig.PlayToggleSfx(_prefabRef, false, (_visualAnchor != null ? _visualAnchor.position : transform.position));
                SyncSessionPersistence();
                string item_name = _cachedInfo?.Name ?? Loc.T("提灯", "Lantern");
                OnCompanionFeedback?.Invoke(Loc.F("「{0}」燃料燃尽熄灭了…", "'{0}' ran out of fuel...", item_name), "worried");
                OnNarrativeEvent?.Invoke(
                    "lantern_fuel_empty",
                    "normal",
                    "你背包里的「" + item_name + "」燃料已耗尽并自动熄灭。");
            }
        }

        /// <summary>采集伴侣提灯当前激活的所有驱散状态效果；提灯未点亮或无燃料时返回空列表。</summary>
        public List<LanternStatusEffect> CollectActiveLanternEffects(out float maxRadius, out bool isFaerie)
        {
            // The early exit reports the default radius of 5 with no effects.
            maxRadius = 5f;
            isFaerie = false;
            // Effects apply only to a carried item in the "light" category that is lit and still
            // has usable fuel.
            if (!_hasItem || _prefabRef == null || _cachedInfo == null || _cachedInfo.Category != "light" || !_lightOn || !HasUsableLanternFuel())
            {
                return new List<LanternStatusEffect>(0);
            }
            return CollectEffectsForPrefab(_prefabRef, out maxRadius, out isFaerie);
        }

        /// <summary>从提灯预制体上的 <see cref="StatusEmitter"/> 与状态场采集驱散状态效果；找不到时使用默认值。</summary>
        public static List<LanternStatusEffect> CollectEffectsForPrefab(Item prefab, out float maxRadius, out bool isFaerie)
        {
            // Results are merged by status type. Only the strongest reduction per type is kept,
            // and maxRadius grows to the largest radius seen.
            List<LanternStatusEffect> effects = new List<LanternStatusEffect>(6);
            maxRadius = 5f;
            isFaerie = false;
            if (prefab == null)
            {
                return effects;
            }
            // The faerie flag is set before the scan, so the defaults below can use it even if the
            // scan throws.
            isFaerie = ItemInspector.IsFaerieLanternPrefab(prefab);
            Dictionary<CharacterAfflictions.STATUSTYPE, LanternStatusEffect> merged = new Dictionary<CharacterAfflictions.STATUSTYPE, LanternStatusEffect>();
            try
            {
                StatusEmitter[] emitters = prefab.GetComponentsInChildren<StatusEmitter>(true);
                for (int i = 0; i < emitters.Length; i++)
                {
                    StatusEmitter se = emitters[i];
                    // Only emitters with a negative amount reduce a status. Positive or zero
                    // amounts are ignored.
                    if (se == null || se.amount >= -0.0001f)
                    {
                        continue;
                    }
                    float per_sec = Mathf.Abs(se.amount);
                    // The emitter radius includes its outer fade and is at least 3.5. A radius of
                    // 2 with fade 0.5 gives 3.5, and a radius of 4 with fade 1 gives 5.
                    float rad = Mathf.Max(3.5f, se.radius + se.outerFade);
                    if (rad > maxRadius)
                    {
                        maxRadius = rad;
                    }
                    // A later emitter replaces an entry only if it reduces faster, and its radius
                    // comes along with it.
                    if (!merged.TryGetValue(se.statusType, out LanternStatusEffect existing) || per_sec > existing.ReducePerSec)
                    {
                        merged[se.statusType] = new LanternStatusEffect { StatusType = se.statusType, ReducePerSec = per_sec, Radius = rad };
                    }
                }
                var fields = prefab.GetComponentsInChildren<Peak.StatusFieldBase>(true);
                for (int i = 0; i < fields.Length; i++)
                {
                    Peak.StatusFieldBase sf = fields[i];
                    if (sf == null)
                    {
                        continue;
                    }
                    // Status fields that are not StatusField, or whose radius is 0.5 or less, use
                    // a radius of 6.
                    float radius = 6f;
                    if (sf is StatusField f1 && f1.radius > 0.5f)
                    {
                        // With respectScale set, the radius follows the x of the world scale,
                        // floored at 0.25. A radius of 3 at scale 2 gives 6.
                        float scale = f1.respectScale ? Mathf.Max(0.25f, f1.transform.lossyScale.x) : 1f;
                        radius = f1.radius * scale;
                    }
                    // Extra statuses on the same field use that field's radius and follow the same
                    // merge rule.
                    MergeLanternStatusEffect(merged, sf.statusType, sf.statusAmountPerSecond, radius, ref maxRadius);
                    if (sf.additionalStatuses != null)
                    {
                        for (int j = 0; j < sf.additionalStatuses.Count; j++)
                        {
                            var extra = sf.additionalStatuses[j];
                            if (extra != null)
                            {
                                MergeLanternStatusEffect(merged, extra.statusType, extra.statusAmountPerSecond, radius, ref maxRadius);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // Scanned effects take precedence over all defaults. Their order follows the
            // dictionary's enumeration.
            if (merged.Count > 0)
            {
                foreach (KeyValuePair<CharacterAfflictions.STATUSTYPE, LanternStatusEffect> pair in merged)
                {
                    effects.Add(pair.Value);
                }
                return effects;
            }
            // A faerie lantern with no scannable reducers falls back to a fixed set of six
            // reductions, all at radius 6.
            if (isFaerie)
            {
                maxRadius = 6f;
                effects.Add(new LanternStatusEffect { StatusType = CharacterAfflictions.STATUSTYPE.Cold, ReducePerSec = 0.045f, Radius = 6f });
                effects.Add(new LanternStatusEffect { StatusType = CharacterAfflictions.STATUSTYPE.Hot, ReducePerSec = 0.045f, Radius = 6f });
                effects.Add(new LanternStatusEffect { StatusType = CharacterAfflictions.STATUSTYPE.Injury, ReducePerSec = 0.032f, Radius = 6f });
                effects.Add(new LanternStatusEffect { StatusType = CharacterAfflictions.STATUSTYPE.Poison, ReducePerSec = 0.04f, Radius = 6f });
                effects.Add(new LanternStatusEffect { StatusType = CharacterAfflictions.STATUSTYPE.Drowsy, ReducePerSec = 0.045f, Radius = 6f });
                effects.Add(new LanternStatusEffect { StatusType = CharacterAfflictions.STATUSTYPE.Spores, ReducePerSec = 0.04f, Radius = 6f });
                return effects;
            }
            // Any other prefab gets a single cold reduction at radius 5, except candles, which get
            // an empty list with maxRadius still 5.
            bool is_candle = prefab.GetComponentInChildren<Candle>(true) != null;
            if (!is_candle)
            {
                maxRadius = 5f;
                effects.Add(new LanternStatusEffect { StatusType = CharacterAfflictions.STATUSTYPE.Cold, ReducePerSec = 0.035f, Radius = 5f });
            }
            return effects;
        }

        /// <summary>
        /// Same merge rule as the emitter loop, but without the 3.5 minimum radius. Non-negative
        /// amounts return before maxRadius is touched.
        /// </summary>
        private static void MergeLanternStatusEffect(
            Dictionary<CharacterAfflictions.STATUSTYPE, LanternStatusEffect> merged,
            CharacterAfflictions.STATUSTYPE statusType,
            float statusAmountPerSecond,
            float rad,
            ref float maxRadius)
        {
            if (statusAmountPerSecond >= -0.0001f)
            {
                return;
            }
            float per_sec = Mathf.Abs(statusAmountPerSecond);
            if (rad > maxRadius)
            {
                maxRadius = rad;
            }
            if (!merged.TryGetValue(statusType, out LanternStatusEffect existing) || per_sec > existing.ReducePerSec)
            {
                merged[statusType] = new LanternStatusEffect { StatusType = statusType, ReducePerSec = per_sec, Radius = rad };
            }
        }

        // ------------------------------------------------------------------
        // 贴贴时的冷热 / 困倦缓解加成；伴侣张开降落伞滑翔时标记为增强。
        // ------------------------------------------------------------------
        public CompanionThermalCarryBonus EvaluateThermalCarryBonus()
        {
            // All relief rates come straight from the current hug rules. The enhanced state
            // changes only IsEnhanced and the label.
            HugAssistRules carried_item_rule = CurrentHugAssistRules;
            // Enhanced requires an open parasol glide that is not the automatic emergency one,
            // with a Parasol component on the carried prefab.
            bool enhanced = _hasItem
                && _prefabRef != null
                && _parasolGliding
                && !_parasolAutoEmergency
                && _prefabRef.GetComponentInChildren<Parasol>(true) != null;
            return new CompanionThermalCarryBonus
            {
                HeldColdReliefPerSec = carried_item_rule.ColdReliefPerSec,
                HeldHotReliefPerSec = carried_item_rule.HotReliefPerSec,
                HeldDrowsyReliefPerSec = carried_item_rule.DrowsyReliefPerSec,
                HeldDrowsyInMistReliefPerSec = carried_item_rule.DrowsyReliefInMistPerSec,
                IsEnhanced = enhanced,
                SourceLabel = enhanced ? "parasol" : "hug"
            };
        }

        // ------------------------------------------------------------------
        // 背包中护符的激活状态：优先读取物品数据，否则取护符的默认开启状态。
        // ------------------------------------------------------------------
        private bool IsStoredAmuletPowerEnabled()
        {
            if (!_hasItem || _prefabRef == null)
            {
                return false;
            }
            AmuletBase amulet = _prefabRef.GetComponentInChildren<AmuletBase>(true);
            if (amulet == null)
            {
                return false;
            }
            // A stored Active entry overrides the amulet's default; without one, startActive
            // decides.
            if (_itemData != null && _itemData.TryGetDataEntry(DataEntryKey.Active, out BoolItemData active))
            {
                return active.Value;
            }
            return amulet.startActive;
        }

        /// <summary>
        /// Returns false only when the prefab is null. Every other case succeeds, with a message
        /// describing the item.
        /// </summary>
        private bool TryUseHugShareItem(Item prefab, Character local, out string message)
        {
            if (prefab == null)
            {
                message = Loc.T("当前背包为空。", "Companion bag is empty.");
                return false;
            }

            // 护符：一次性护符直接开启，其余切换开关状态
            AmuletBase amulet = prefab.GetComponentInChildren<AmuletBase>(true);
            if (amulet != null)
            {
                // Item data is created on demand so that the Active toggle can be stored.
                if (_itemData == null)
                {
                    _itemData = new ItemInstanceData(Guid.NewGuid());
                }
                // A missing entry is seeded from startActive, so the first toggle flips the
                // default. With startActive false, the entry starts false and becomes true.
                if (!_itemData.TryGetDataEntry(DataEntryKey.Active, out BoolItemData active))
                {
                    active = _itemData.RegisterNewEntry<BoolItemData>(DataEntryKey.Active);
                    active.Value = amulet.startActive;
                }

                // One-way amulets are always forced on, so this path can never turn them off.
                if (amulet.oneWayUse)
                {
                    active.Value = true;
                    // Sound playback errors are swallowed so they cannot stop the state change
                    // from being persisted.
                    try
                    {
                        amulet.activateSFX?.Play(_visualAnchor != null ? _visualAnchor.position : transform.position);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    active.Value = !active.Value;
                    try
                    {
                        SFX_Instance sfx = active.Value ? amulet.activateSFX : amulet.deactivateSFX;
                        sfx?.Play(_visualAnchor != null ? _visualAnchor.position : transform.position);
                    }
                    catch
                    {
                    }
                }

                // The new Active value is persisted before the message is built.
                SyncSessionPersistence();
                message = active.Value
                    ? Loc.F("已开启护符「{0}」：按 C 与{1}贴贴即可共享其原版能力（同步承担原版负重与石化代价）！", "Enabled '{0}': hug {1} (C) to share its native effect & weight!", GetSafeItemName(prefab, _itemData), Loc.Name)
                    : Loc.F("已关闭护符「{0}」。", "Disabled amulet '{0}'.", GetSafeItemName(prefab, _itemData));
                return true;
            }

            // The shield item changes no state here. Its effect is applied per frame in
            // TickHugAbilityShare.
            BingBongShieldWhileHolding shield = prefab.GetComponentInChildren<BingBongShieldWhileHolding>(true);
            if (shield != null)
            {
                message = Loc.F("「{0}」已由{1}随身持有：按 C 与{1}贴贴即可共享原版无敌护盾并同步承担原版负重，松开 C 立即解除！", "'{0}' is carried by {1}: hug (C) to share its native shield & CarryWeight!", GetSafeItemName(prefab, _itemData), Loc.Name);
                return true;
            }

            message = Loc.F("按 C 与{0}贴贴即可共享该道具的持有能力。", "Hug {0} (C) to share this item's passive ability.", Loc.Name);
            return true;
        }

        /// <summary>每帧更新贴贴共享：降落伞滑翔、护盾、护符与提灯效果，以及按规则分摊的负重。</summary>
        public void TickHugAbilityShare(Character local, bool isHugging, float dt)
        {
            // A disabled feature or a missing or dead player clears every share and stops.
            if (_masterDisabled || local == null || local.data == null || local.data.dead)
            {
                ClearHugAbilityShare(local);
                return;
            }
            // A passed-out player gets no item effects but can still keep a lantern label.
            bool isWaitingToRise = local.data.passedOut || local.data.fullyPassedOut;

            HugAssistRules hugRule = CurrentHugAssistRules;
            // Hugging does not count in the airport or while passed out, and the grounded regen
            // bonus follows that flag.
            IsLocalHuggingActive = isHugging && !local.inAirport && !isWaitingToRise;
            ActiveHugGroundedRegenBonusRatio = IsLocalHuggingActive
                ? hugRule.GroundedRegenBonusRatio
                : 0f;

            // The waiting label must be set after ClearItemHugShares, because that call empties
            // ActiveHugShareLabel. With a multiplier above 1.005 the label reads like
            // "Name(1.5x)".
            if (isWaitingToRise)
            {
                string waitingLabel = isHugging && IsLightCurrentlyLit
                    ? (hugRule.LanternEffectMultiplier > 1.005f
                        ? string.Format("{0}({1:0.##}x)", GetSafeItemName(_prefabRef, _itemData), hugRule.LanternEffectMultiplier)
                        : GetSafeItemName(_prefabRef, _itemData))
                    : string.Empty;
                ClearItemHugShares(local);
                ActiveHugShareLabel = waitingLabel;
                return;
            }

            // With nothing carried there is nothing to share, so leftover shares are removed.
            if (!_hasItem || _prefabRef == null)
            {
                ClearItemHugShares(local);
                return;
            }

            bool share_active = false;
            string share_label = string.Empty;

            // --------- 降落伞共享 ---------
            bool should_share_parasol = _parasolGliding && !_parasolAutoEmergency
                && _prefabRef.GetComponentInChildren<Parasol>(true) != null && isHugging;
            // Holder changes run only on a transition, so the parasol's holder is not reassigned
            // every frame.
            if (should_share_parasol != _isHugSharingParasol)
            {
                bool prev = _isHugSharingParasol;
                _isHugSharingParasol = should_share_parasol;
                // During an automatic emergency glide the holder is left as it is.
                if (_liveParasolItem != null && !_parasolAutoEmergency)
                {
                    _liveParasolItem.holderCharacter = should_share_parasol ? local : null;
                }
                // When sharing stops in mid-air, sinceGrounded is set from
                // _parasolSinceGroundedOnClose.
                if (prev && !should_share_parasol && !local.data.isGrounded)
                {
                    local.data.sinceGrounded = _parasolSinceGroundedOnClose;
                }
            }
            // The open-parasol flag also stays true during an automatic emergency glide, even when
            // not hugging.
            IsLocalSharingOpenParasol = should_share_parasol || (_parasolGliding && _parasolAutoEmergency);
            // Each later section overwrites share_label. The label shown follows the priority
            // lantern, amulet, shield, parasol, from highest to lowest.
            if (should_share_parasol)
            {
                share_active = true;
                share_label = GetSafeItemName(_prefabRef, _itemData) + Loc.T("(滑翔防晒)", " (Glide/Shade)");
            }

            // --------- 持续护盾 ---------
            if (_prefabRef.GetComponentInChildren<BingBongShieldWhileHolding>(true) != null && isHugging)
            {
                share_active = true;
                share_label = GetSafeItemName(_prefabRef, _itemData) + Loc.T("(护盾)", " (Shield)");
                // 按固定间隔刷新一个短时护盾状态；afflictions 不存在时安静跳过。
                if (local.refs != null && local.refs.afflictions != null && Time.unscaledTime >= _nextHugShieldRefreshAt)
                {
                    _nextHugShieldRefreshAt = Time.unscaledTime + 1.4f;
                    try
                    {
                        Affliction_BingBongShield shield_affliction = new Affliction_BingBongShield
                        {
                            totalTime = 2f
                        };
                        local.refs.afflictions.AddAffliction(shield_affliction, false);
                        _hugShieldAppliedByUs = true;
                    }
                    catch
                    {
                    }
                }
            }
            else if (_hugShieldAppliedByUs)
            {
                RemoveOurSharedBingBongShield(local);
            }

            // --------- 护符共享 ---------
            if ((_prefabRef.GetComponentInChildren<IItemPocketBehavior>(true) != null && isHugging) && IsStoredAmuletPowerEnabled() && local.player != null)
            {
                share_active = true;
                share_label = GetSafeItemName(_prefabRef, _itemData) + Loc.T("(护符)", " (Amulet)");
                // The slot is bound once. After that only UpdatePocketBehaviors(false) runs each
                // frame, and its exceptions are swallowed.
                EnsureHugPocketSlotMounted(local);
                try
                {
                    _hugPocketSlot?.UpdatePocketBehaviors(false);
                }
                catch
                {
                }
            }
            else
            {
                // When the conditions fail, the slot is cleared every frame. This does nothing
                // when no slot exists.
                ClearHugPocketSlot();
            }

            // A lit lantern while hugging adds its effect multiplier to the label when it is above
            // 1.005.
            if (isHugging && IsLightCurrentlyLit)
            {
                share_active = true;
                string lanternName = GetSafeItemName(_prefabRef, _itemData);
                share_label = hugRule.LanternEffectMultiplier > 1.005f
                    ? string.Format("{0}({1:0.##}x)", lanternName, hugRule.LanternEffectMultiplier)
                    : lanternName;
            }

            ActiveHugShareLabel = share_label;

            // The shared weight is the item's CarryWeight times the rule multiplier, floored at
            // 0.5. A weight of 2 at 0.5 gives 1, and 1 at 0.3 gives 0.5. Without an active share
            // it is 0.
            float targetSharedWeight = (isHugging && share_active && _prefabRef.CarryWeight > 0)
                ? Mathf.Max(0.5f, _prefabRef.CarryWeight * hugRule.SharedWeightMultiplier)
                : 0f;
            ApplySharedCarryWeight(local, targetSharedWeight);
        }

        /// <summary>把伴侣背包里的道具挂到一个专用插槽 (251) 上，
        /// 以便原版 UpdatePocketBehaviors 启用该道具的 pocket behavior。</summary>
        private void EnsureHugPocketSlotMounted(Character local)
        {
            // The slot is rebuilt whenever the prefab, item data or character differs from the
            // bound ones.
            if (_hugPocketSlot != null && _hugPocketBoundPrefab == _prefabRef && _hugPocketBoundData == _itemData && _hugPocketBoundChar == local)
            {
                return; // 已就绪
            }

            // The old binding is cleared first so the previous item's slot is emptied before a new
            // one is made.
            ClearHugPocketSlot(); // 切包时先摘掉旧的

            try
            {
                if (_itemData == null)
                {
                    _itemData = new ItemInstanceData(Guid.NewGuid());
                }
                _hugPocketSlot = new ItemSlot((byte)251, local.player);
                _hugPocketSlot.SetItem(_prefabRef, _itemData);
                _hugPocketBoundPrefab = _prefabRef;
                _hugPocketBoundData = _itemData;
                _hugPocketBoundChar = local;
            }
            catch (Exception ex)
            {
                // On failure the slot is cleared, so the next frame's call tries again from
                // scratch.
                _log?.LogWarning("[Bag:HugShare] 挂载原版 ItemPocketBehavior 失败: " + ex.Message);
                ClearHugPocketSlot();
            }
        }

        private void ClearHugPocketSlot()
        {
            // Errors from EmptyOut are swallowed. The binding fields are reset either way, so the
            // next mount always rebuilds the slot.
            if (_hugPocketSlot != null)
            {
                try
                {
                    _hugPocketSlot.EmptyOut();
                }
                catch
                {
                }
                _hugPocketSlot = null;
            }
            _hugPocketBoundPrefab = null;
            _hugPocketBoundData = null;
            _hugPocketBoundChar = null;
        }

        private void RemoveOurSharedBingBongShield(Character local)
        {
            if (!_hugShieldAppliedByUs)
            {
                return;
            }
            // The flags are reset before removal, so a failing removal is not retried. The zeroed
            // timer lets the next share apply a shield at once.
            _hugShieldAppliedByUs = false;
            _nextHugShieldRefreshAt = 0f;
            try
            {
                if (local != null && local.refs != null && local.refs.afflictions != null)
                {
                    local.refs.afflictions.RemoveAffliction(Affliction.AfflictionType.BingBongShield);
                }
            }
            catch
            {
            }
        }

        private static void ApplySharedCarryWeight(Character local, float targetWeightUnits)
        {
            // Changes under 0.001 are ignored, so RefreshNow runs only when the shared weight
            // really changes, not every frame.
            if (Mathf.Abs(ActiveSharedCarryWeightUnits - targetWeightUnits) < 0.001f)
            {
                return;
            }
            ActiveSharedCarryWeightUnits = targetWeightUnits;
            try
            {
                if (local != null && local.refs != null && local.refs.afflictions != null)
                {
                    CompanionSharedWeightPatch.RefreshNow(local.refs.afflictions);
                }
            }
            catch
            {
            }
        }

        private void ClearItemHugShares(Character local)
        {
            // The previous state is read first: the parasol holder is released only if this code
            // had set it.
            bool was_sharing_parasol = _isHugSharingParasol;
            _isHugSharingParasol = false;
            // An automatic emergency glide still counts as an open parasol after the clear.
            IsLocalSharingOpenParasol = _parasolGliding && _parasolAutoEmergency;
            ActiveHugShareLabel = string.Empty;
            if (was_sharing_parasol && _liveParasolItem != null && !_parasolAutoEmergency)
            {
                _liveParasolItem.holderCharacter = null;
            }
            RemoveOurSharedBingBongShield(local);
            ClearHugPocketSlot();
            // The shared weight returns to zero last, after the shield and pocket slot are gone.
            ApplySharedCarryWeight(local, 0f);
        }
    }
}

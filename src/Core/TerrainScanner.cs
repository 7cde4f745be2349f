/*
 * Builds a raycast picture of the 3D terrain around an anchor point, either the player's feet or a
 * given position, and returns a scan DTO. The DTO holds a 7x7 grid of column codes, ranked ledge,
 * detour-path and landmark waypoints, and a compact text summary. Scan resolves the anchor and
 * samples the grid through SampleColumnToken. It then collects hazards once and hands them to the
 * ledge, detour and landmark scanners, which share line-of-sight, drop-gap and hazard-proximity
 * helpers. The assembled waypoints go into a static, lock-guarded cache keyed by upper-cased id,
 * which TryGetCachedWaypoint serves for 90 seconds, so a scan has to run before any lookup.
 * Separately, TryFindNearbyHelpingLedge feeds candidate columns through ProcessColumn and scores
 * them against a ClimbReachAssessment to pick one ledge for a single assisted climb.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace PeakCompanion.Core
{
    /// <summary>
    /// 在挂载者附近做基于射线 + 法线的 3D 地形拓扑（非XZ 2D 采样）。
    /// </summary>
    public static class TerrainScanner
    {
        /// <summary>
        /// Reflection handle for Luggage's "state" field. If it resolves to null,
        /// ScanNearbyLandmarks skips its closed-state filter and lists every active luggage in
        /// range.
        /// </summary>
        private static readonly FieldInfo LuggageStateField =
            typeof(Luggage).GetField("state", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

        /// <summary>
        /// Reflection handle for FakeItemManager's "allFakeItems" list. When it is null, or its
        /// value does not cast to IReadOnlyList&lt;FakeItem&gt;, CollectNearbyHazards adds no
        /// fake-item hazards.
        /// </summary>
        private static readonly FieldInfo FakeItemManagerAllItemsField =
            typeof(FakeItemManager).GetField("allFakeItems", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

        /// <summary>
        /// Angle in degrees between the hit normal and world up. At or below this value a surface
        /// counts as standable: grid code 'S', and it passes the ledge and detour filters. Between
        /// this value and OverhangMinSlopeDeg the grid reports 'C'.
        /// </summary>
        private const float StandableMaxSlopeDeg = 50.0f;
        /// <summary>
        /// Beyond 86 degrees the normal points sideways or downward, so SampleColumnToken marks the
        /// column 'O' however the ceiling checks turn out.
        /// </summary>
        private const float OverhangMinSlopeDeg = 86.0f;

        /// <summary>
        /// CharacterStats.unitsToMeters 不可用时使用的回退换算系数。
        /// </summary>
        private const float DefaultPeakUnitsToMeters = 1.6f;

        /// <summary>高于锚点不超过此高度（米）的命中仍视为同一落脚面。</summary>
        private const float SameDeckStepUpLimit = 2.8f;

        /// <summary>危险源影响半径（米）。</summary>
        private const float HazardInfluenceRadiusMeters = 5.2f;

        /// <summary>
        /// Label strings are matched literally in ScanNearbyLandmarks to turn hazards into
        /// landmarks, so the spellings used in CollectNearbyHazards and there must stay identical.
        /// </summary>
        private struct HazardSpot { public Vector3 Position; public string Label; }

        /// <summary>
        /// Output of TryFindNearbyHelpingLedge. SurfacePos is the ledge hit. CompanionHoverPos and
        /// HandVisualPos are points adjusted by TerrainClearanceHelper.PushOutOfTerrain.
        /// GrabPointPos sits 1.05 m above the surface. HeightAboveCenter and HorizontalMeters are
        /// measured from the player's Center and rounded to two decimals.
        /// </summary>
        public struct HelpingLedgeCandidate
        {
            public Vector3 SurfacePos;
            public Vector3 SurfaceNormal;
            public Vector3 CompanionHoverPos;
            public Vector3 GrabPointPos;
            public Vector3 HandVisualPos;
            public float HeightAboveCenter;
            public float HorizontalMeters;
            public float SlopeDeg;
            public string Direction;
        }

        /// <summary>
        /// Per-call search state that TryFindNearbyHelpingLedge builds and passes by ref into every
        /// ProcessColumn call. ProcessColumn reads hazards without a null check, so it must hold a
        /// list before any column is processed. maxSurfaceY is playerCenter.y plus maxHeightCap.
        /// </summary>
        private struct LedgeSearchContext
        {
            public Vector3 playerCenter;
            public float maxSurfaceY;
            public int terrainMask;
            public float maxHeightCap;
            /// <summary>
            /// Set only when at least two of the three head rays hit a downward-facing surface. It
            /// holds the lowest of those hit heights.
            /// </summary>
            public float? playerCeilingY;
            /// <summary>
            /// Maximum slope in degrees for a helping-ledge lip. It is set to 54, which is looser
            /// than StandableMaxSlopeDeg.
            /// </summary>
            public float lipMaxSlope;
            public List<HazardSpot> hazards;
            public Vector3 fwd;
            public Vector3 playerHead; // 角色眼部/头盔位置，用于视线判定
            public ClimbReachAssessment reach;
            public Vector3 right;
        }

        /// <summary>路点缓存有效期（秒），超过后需重新扫描。</summary>
        private const float WaypointCacheTtlSec = 90f;
        /// <summary>
        /// Guards both CachedWaypoints and LastWaypointScanTime. Every read and write of either
        /// happens inside this lock.
        /// </summary>
        private static readonly object CacheLock = new object();
        /// <summary>
        /// Keys are stored upper-cased by StoreWaypoints, and the comparer ignores case as well, so
        /// "l1" and "L1" address the same entry.
        /// </summary>
        private static readonly Dictionary<string, CachedWaypoint> CachedWaypoints = new Dictionary<string, CachedWaypoint>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at -999 so the age test in TryGetCachedWaypoint fails before the first store.
        /// ClearWaypointCache resets it to the same value.
        /// </summary>
        private static float LastWaypointScanTime = -999f;

        /// <summary>
        /// Snapshot of one waypoint taken at store time. Normal is unit length or world up, and
        /// CachedAt is Time.unscaledTime when the whole set was stored.
        /// </summary>
        public sealed class CachedWaypoint
        {
            public string Id = string.Empty;
            public string Kind = "ledge";
            public string Label = string.Empty;
            public string Direction = string.Empty;
            public string Safety = "safe";
            public Vector3 Position;
            public Vector3 Normal = Vector3.up;
            public float CachedAt;
        }

        /// <summary>按路点编号（Trim / 不区分大小写）读取缓存坐标。</summary>
        public static bool TryGetCachedWaypoint(string id, out CachedWaypoint waypoint, out string error)
        {
            // Both outs are set before any early return, so callers can rely on waypoint being
            // null and error being non-null whenever the method returns false.
            waypoint = null;
            error = null;
            if (string.IsNullOrWhiteSpace(id))
            {
                error = "缺少目标路点编号（如 L1 / P1 / M1）。";
                return false;
            }

            // Normalizes the lookup key the same way StoreWaypoints does; for example " l1 "
            // becomes "L1".
            string key = id.Trim().ToUpperInvariant();
            // Unscaled time keeps the 90-second lifetime in real seconds, even when Time.timeScale
            // is changed or zero.
            float now = Time.unscaledTime;
            lock (CacheLock)
            {
                // Expiry uses the scan timestamp of the whole set, not the per-entry CachedAt. A
                // scan stored at t=10 s makes every lookup fail from t=100 s onward. An empty
                // cache, for example after a scan that produced no waypoints, fails here too.
                if (CachedWaypoints.Count == 0 || (now - LastWaypointScanTime) > WaypointCacheTtlSec)
                {
                    error = "当前没有有效的地形路点缓存（或已超过 90 秒过期），请先调用 peak_terrain_scan 重新扫描再飞往带路。";
                    return false;
                }

                // A null value under a matching key falls through to the not-found message below
                // rather than returning success.
                if (CachedWaypoints.TryGetValue(key, out CachedWaypoint hit) && hit != null)
                {
                    waypoint = hit;
                    return true;
                }

                // The key list is copied inside the lock so the error text cannot observe a
                // concurrent Clear or overwrite.
                var keys = new List<string>(CachedWaypoints.Keys);
                error = "未找到路点编号「" + key + "」，当前可用路点：" + string.Join(", ", keys) + "。";
                return false;
            }
        }

        /// <summary>
        /// Empties the cache and rewinds the scan time, so lookups fail until the next
        /// StoreWaypoints.
        /// </summary>
        public static void ClearWaypointCache()
        {
            lock (CacheLock)
            {
                CachedWaypoints.Clear();
                LastWaypointScanTime = -999f;
            }
        }

        /// <summary>
        /// Replaces the entire cache with this list rather than merging. The timestamp is refreshed
        /// even for a null or empty list, but lookups still fail afterwards because Count is zero.
        /// </summary>
        private static void StoreWaypoints(List<TerrainWaypointDto> waypoints)
        {
            float now = Time.unscaledTime;
            lock (CacheLock)
            {
                CachedWaypoints.Clear();
                LastWaypointScanTime = now;
                if (waypoints == null)
                    return;

                for (int i = 0; i < waypoints.Count; i++)
                {
                    TerrainWaypointDto item = waypoints[i];
                    // Entries without a usable id or position are dropped silently, so a stored
                    // set can be smaller than the list passed in.
                    if (item == null || string.IsNullOrWhiteSpace(item.Id) || item.Position == null)
                        continue;

                    Vector3 wn = item.Normal != null
                        ? new Vector3(item.Normal.X, item.Normal.Y, item.Normal.Z)
                        : Vector3.up;
                    // Guards Normalize against a zero or near-zero vector. A stored normal of
                    // (0,0,0), or a missing normal, becomes world up.
                    if (wn.sqrMagnitude < 0.001f)
                        wn = Vector3.up;
                    else
                        wn.Normalize();

                    // Ids that collide after trimming and upper-casing overwrite each other, so
                    // the last one in list order wins. Label falls back to the raw, untrimmed id.
                    CachedWaypoints[item.Id.Trim().ToUpperInvariant()] = new CachedWaypoint
                    {
                        Id = item.Id.Trim().ToUpperInvariant(),
                        Kind = item.Kind ?? "ledge",
                        Label = item.Label ?? item.Id,
                        Direction = item.Direction ?? string.Empty,
                        Safety = item.Safety ?? "safe",
                        Position = new Vector3(item.Position.X, item.Position.Y, item.Position.Z),
                        Normal = wn,
                        CachedAt = now
                    };
                }
            }
        }

        public static TerrainScanResultDto Scan(
            Character local,
            Vector3 rawAnchorPos,
            Vector3 forwardFlat,
            string anchorMode,
            float gridStepMeters = 2.5f)
        {
            // Mask and mode are resolved first because anchor resolution and every later raycast
            // depend on them. A blank mode means "player", and any other value keeps the raw
            // anchor.
            int terrainMask = GetTerrainMask();
            string mode = string.IsNullOrWhiteSpace(anchorMode) ? "player" : anchorMode.Trim().ToLowerInvariant();
            Vector3 anchorPos = ResolveAnchorPos(local, rawAnchorPos, mode, terrainMask);
            // Altitude is reported in game meters from CharacterStats, while WorldY is the raw
            // Unity height of the resolved anchor, so the two can differ.
            float gameAltitude = ResolveGameAltitudeMeters(local, anchorPos);

            var result = new TerrainScanResultDto
            {
                AnchorMode = mode,
                AnchorPos = ToVec3(anchorPos, 2),
                AltitudeMeters = (float)Math.Round(gameAltitude, 1),
                WorldY = (float)Math.Round(anchorPos.y, 1)
            };

            // Flattens the facing to the XZ plane. A near-zero vector falls back to world forward
            // so the grid, headings and direction labels always have a valid basis.
            Vector3 fwd = forwardFlat;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.001f) fwd = Vector3.forward;
            else fwd.Normalize();
            // Cross(up, fwd) gives the rightward horizontal axis in Unity's left-handed frame. For
            // fwd = (0,0,1) it yields (1,0,0), so positive grid columns and positive yaw angles
            // mean right.
            Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
            // Yaw in whole degrees measured from world +Z. Facing +X reports 90.
            result.HeadingDeg = (float)Math.Round(Quaternion.LookRotation(fwd, Vector3.up).eulerAngles.y, 0);

            // 脚下离地
            if (Physics.Raycast(anchorPos + Vector3.up * 0.25f, Vector3.down, out RaycastHit groundHit, 120f, terrainMask,
                    QueryTriggerInteraction.Ignore))
            {
                // The ray starts 0.25 m above the anchor so a slightly buried anchor still hits,
                // and the 0.25 is subtracted back out. A hit distance of 1.45 reports a clearance
                // of 1.2, and the value is floored at 0.
                result.GroundClearanceMeters = (float)Math.Round(Mathf.Max(0f, groundHit.distance - 0.25f), 1);
            }
            else
            {
                // No ground within 120 m reports the ray length itself, which later reads as a
                // deep drop in the stance text.
                result.GroundClearanceMeters = 120f;
            }

            float? anchorCeilingY = null;
            // Only a downward-facing hit (normal.y < -0.25) counts as a ceiling, so a wall hit
            // leaves CeilingClearanceMeters null and the summary reports open sky. anchorCeilingY
            // also feeds the grid and the ledge and path filters.
            if (Physics.Raycast(anchorPos + Vector3.up * 0.45f, Vector3.up, out RaycastHit ceilHit, 22f, terrainMask,
                    QueryTriggerInteraction.Ignore)
                && ceilHit.normal.y < -0.25f)
            {
                anchorCeilingY = ceilHit.point.y;
                result.CeilingClearanceMeters = (float)Math.Round(Mathf.Max(0f, ceilHit.point.y - anchorPos.y), 1);
            }

            // Hazards are gathered once within 36 m and shared by the ledge, path and landmark
            // scans, so each scan classifies against the same snapshot.
            List<HazardSpot> hazards = CollectNearbyHazards(anchorPos, 36f);
            // Clamps the grid spacing so the requested default of 2.5 stays as is, while 0.5
            // becomes 1.5 and 10 becomes 5.
            float stepMeters = Mathf.Clamp(gridStepMeters, 1.5f, 5f);
            var grid = new StringBuilder();
            grid.AppendLine("[地形拓扑网格 7x7 | 列=左3..右3 行=前5..后1 | S=可站立 C=可攀爬 O=反斜面/顶棚 V=深谷 | 括号为高低差档位]");

            int computedStand = 0;
            int computedOverhang = 0;
            int computedVoid = 0;

            // Rows run from 5 ahead down to 1 behind, and columns run from 3 left to 3 right,
            // giving 49 samples. With a 2.5 m step the farthest row lies 12.5 m ahead and the back
            // row 2.5 m behind.
            for (int row = 5; row >= -1; row--)
            {
                float along = row * stepMeters;
                string rowTag = row > 0 ? $"前{row}" : (row == 0 ? "当前" : $"后{-row}");
                grid.Append(rowTag + ": ");
                for (int col = -3; col <= 3; col++)
                {
                    float lateral = col * stepMeters;
                    Vector3 colPos = anchorPos + fwd * along + right * lateral;
                    // Only S, O and V are tallied for the summary header; climbable 'C' cells
                    // appear in the grid but are not counted.
                    string token = SampleColumnToken(colPos, anchorPos, anchorCeilingY, terrainMask, out char code);
                    if (code == 'S') computedStand++;
                    else if (code == 'O') computedOverhang++;
                    else if (code == 'V') computedVoid++;
                    // The separator goes before every cell except the first, so each row reads
                    // "tag: a | b | ... | g".
                    if (col > -3) grid.Append(" | ");
                    grid.Append(token);
                }
                grid.AppendLine();
            }

            result.GridText = grid.ToString().TrimEnd();

            // Line-of-sight checks start from the character's head when there is one, otherwise
            // from 1.45 m above the anchor.
            Vector3 eyeFrom = local != null ? local.Head : anchorPos + Vector3.up * 1.45f;
            var ledges = ScanStandableLedgesAbove(anchorPos, eyeFrom, anchorCeilingY, fwd, right, terrainMask, hazards);
            result.LedgesAbove = ledges;

            // The detour scan receives the ledge list so it can drop ground points within 2.6 m of
            // an existing ledge.
            var paths = ScanSafeDetourPaths(anchorPos, eyeFrom, anchorCeilingY, fwd, right, terrainMask, hazards, result.LedgesAbove);
            result.Landmarks = ScanNearbyLandmarks(anchorPos, fwd, right, 35f, terrainMask, hazards);

            // 组装统一路点（供 peak_terrain_scan / peak_move(guide) 共用，并归一成 3D 地形表面点）
            var waypoints = new List<TerrainWaypointDto>();

            // Ids L1 to L6 follow the sorted ledge order. Each id is written back into the ledge
            // DTO so that LedgesAbove and Waypoints carry the same labels.
            for (int li = 0; li < result.LedgesAbove.Count && li < 6; li++)
            {
                TerrainLedgeDto ld = result.LedgesAbove[li];
                string wid = "L" + (li + 1);
                ld.Id = wid;
                waypoints.Add(new TerrainWaypointDto
                {
                    Id = wid,
                    Kind = "ledge",
                    Label = "高台",
                    Direction = ld.Direction,
                    RangeBand = ClassifyRangeBand(ld.HorizontalMeters),
                    ElevationTrend = ClassifyElevationTrend(ld.HeightGainMeters),
                    Safety = ld.Safety,
                    HorizontalMeters = ld.HorizontalMeters,
                    HeightGainMeters = ld.HeightGainMeters,
                    SlopeDeg = ld.SlopeDeg,
                    HasOverhangBelow = ld.HasOverhangBelow,
                    LineOfSight = ld.LineOfSight,
                    HasDropGap = ld.HasDropGap,
                    NearbyHazards = ld.NearbyHazards,
                    Position = ld.Position,
                    Normal = ld.Normal ?? new Vec3Dto { X = 0, Y = 1, Z = 0 }
                });
            }

            // Detour DTOs are added as the same objects, so assigning Id here also labels the
            // entries returned by ScanSafeDetourPaths.
            for (int pi = 0; pi < paths.Count && pi < 5; pi++)
            {
                string wid = "P" + (pi + 1);
                paths[pi].Id = wid;
                waypoints.Add(paths[pi]);
            }

            // mIdx advances only for non-hazard landmarks that have a position, so M ids stay
            // consecutive from M1 and stop at M5 even when entries are skipped.
            int mIdx = 0;
            for (int mi = 0; mi < result.Landmarks.Count && mIdx < 5; mi++)
            {
                TerrainLandmarkDto lm = result.Landmarks[mi];
                if (lm == null || string.Equals(lm.Kind, "hazard", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (lm.Position == null)
                    continue;
                mIdx++;
                string wid = "M" + mIdx;
                lm.Id = wid;

                Vector3 lp = new Vector3(lm.Position.X, lm.Position.Y, lm.Position.Z);
                Vector3 horizDelta = lp - anchorPos;
                // HorizontalMeters uses the flat distance from the anchor, while RangeBand uses
                // the landmark's 3D DistanceMeters. A landmark 6 m away horizontally and 8 m up
                // therefore reads 6.0 m but falls in the middle band, because its distance is 10.
                float hMeters = new Vector2(horizDelta.x, horizDelta.z).magnitude;
                // Aims 0.45 m above the snapped landmark surface so that the ground under it does
                // not block the sight line.
                bool los = CheckLineOfSight(eyeFrom, lp + Vector3.up * 0.45f, terrainMask);
                List<string> nearby = FindHazardsNear(lp, hazards);
                // Landmark waypoints are rated only "safe" or "caution", since slope, overhang and
                // gap do not enter their safety here.
                string lmSafety = nearby != null && nearby.Count > 0 ? "caution" : "safe";

                waypoints.Add(new TerrainWaypointDto
                {
                    Id = wid,
                    Kind = lm.Kind,
                    Label = FormatLandmarkShortLabel(lm),
                    Direction = lm.Direction,
                    RangeBand = ClassifyRangeBand(lm.DistanceMeters),
                    ElevationTrend = ClassifyElevationTrend(lm.DeltaY),
                    Safety = lmSafety,
                    HorizontalMeters = (float)Math.Round(hMeters, 1),
                    HeightGainMeters = lm.DeltaY,
                    SlopeDeg = 0f,
                    HasOverhangBelow = false,
                    LineOfSight = los,
                    HasDropGap = CheckMidpointDropGap(anchorPos, lp, terrainMask),
                    NearbyHazards = nearby,
                    Position = lm.Position,
                    Normal = lm.Normal ?? new Vec3Dto { X = 0, Y = 1, Z = 0 }
                });
            }

            result.Waypoints = waypoints;
            // Every scan replaces the whole waypoint cache, so ids from an earlier scan stop
            // resolving immediately, not only after the TTL.
            StoreWaypoints(waypoints);

            var outSb = new StringBuilder();
            // Footing bands come from ground clearance: up to 1.2 m counts as solid footing, up to
            // 6 m as a small drop, and anything above as a high drop.
            string stance = result.GroundClearanceMeters <= 1.2f ? "脚下踩实" : result.GroundClearanceMeters <= 6f ? "脚下有小落差" : "脚下高空深谷";
            string overhead = result.CeilingClearanceMeters.HasValue ? "头顶有岩棚/顶盖" : "头顶开阔";
            outSb.AppendLine($"[3D 地形与客观路点({result.AnchorMode}) | {stance},{overhead} | 可站立格={computedStand}, 反斜面={computedOverhang}, 深谷={computedVoid}]");
            // Text instruction for whoever consumes the summary: pick a waypoint id and request a
            // guided move to it, without quoting exact meters or angles to the player.
            outSb.AppendLine("指引：请由你自主判断哪条路最安全好走，选定编号后立刻调用 peak_move(mode=\"guide\", targetId=\"编号\" 或 waypoints=[\"P1\",\"L1\"]) 实地飞过去悬停带路，再 peak_say 自然提示玩家（严禁向玩家报具体米数或角度）。");

            // Groups are printed in the fixed order ledges, paths, landmarks. Within a group,
            // entries keep the order of the waypoints list, which is already ranked.
            AppendWaypointGroup(outSb, "高台落脚点(L)：", waypoints, w => w.Kind == "ledge");
            AppendWaypointGroup(outSb, "同层/缓坡绕行点(P)：", waypoints, w => w.Kind == "path");
            AppendWaypointGroup(outSb, "可利用地标(M)：", waypoints, w => w.Kind != "ledge" && w.Kind != "path");

            // 危险源单独提示（可选引导）
            var hazardHints = new List<string>();
            // Hazards never became waypoints, so they are listed here from Landmarks, already
            // distance-sorted, and capped at six lines.
            for (int i = 0; i < result.Landmarks.Count; i++)
            {
                TerrainLandmarkDto lm = result.Landmarks[i];
                if (lm != null && string.Equals(lm.Kind, "hazard", StringComparison.OrdinalIgnoreCase))
                {
                    hazardHints.Add($"  - {FormatLandmarkShortLabel(lm)} @ {lm.Direction}·{ClassifyRangeBand(lm.DistanceMeters)}·{ClassifyElevationTrend(lm.DeltaY)}");
                }
            }
            if (hazardHints.Count > 0)
            {
                outSb.AppendLine("周边危险源：");
                int hLen = Math.Min(6, hazardHints.Count);
                for (int hi = 0; hi < hLen; hi++)
                    outSb.AppendLine(hazardHints[hi]);
            }

            // Only when there are no L, P or M waypoints at all does the summary point the reader
            // back to the grid.
            if (waypoints.Count == 0)
            {
                outSb.AppendLine("候选路点：视野扇区内未扫到明显可站立平台，可结合下方 7×7 网格或调 peak_scout 观察。");
            }

            result.CompactSummary = outSb.ToString().TrimEnd();
            return result;
        }

        /// <summary>
        /// Writes the header only once at least one waypoint matches, so empty groups leave no
        /// trace. Slope tags apply only to ledges and paths: 20° reads flat, 30° gentle, 40° steep.
        /// Landmarks show their label before the safety word.
        /// </summary>
        private static void AppendWaypointGroup(StringBuilder sb, string header, List<TerrainWaypointDto> all, Func<TerrainWaypointDto, bool> match)
        {
            bool anyInGroup = false;
            for (int i = 0; i < all.Count; i++)
            {
                TerrainWaypointDto w = all[i];
                if (!match(w))
                    continue;
                if (!anyInGroup)
                {
                    sb.AppendLine(header);
                    anyInGroup = true;
                }

                List<string> tags = new List<string>();
                if (w.Kind == "ledge" || w.Kind == "path")
                    tags.Add(w.SlopeDeg <= 22f ? "平坦" : (w.SlopeDeg <= 36f ? "缓坡" : "较陡落脚"));
                if (w.HasOverhangBelow) tags.Add("下方有反斜面!");
                if (w.HasDropGap) tags.Add("中间跨深谷!");
                tags.Add(w.LineOfSight ? "直视可见" : "视线有遮挡");
                if (w.NearbyHazards != null && w.NearbyHazards.Count > 0)
                    tags.Add("附近危险:" + string.Join("/", w.NearbyHazards));

                // Any safety value other than "safe" or "caution", including null, is shown as
                // high risk.
                string safetyCn = w.Safety == "safe" ? "安全" : (w.Safety == "caution" ? "注意" : "高危");
                string tagStr = (w.Kind == "ledge" || w.Kind == "path")
                    ? safetyCn
                    : (w.Label + "|" + safetyCn);
                sb.AppendLine($"  - {w.Id} [{tagStr}] {w.Direction}·{w.ElevationTrend}·{w.RangeBand} | {string.Join(",", tags)}");
            }
        }

        /// <summary>
        /// player 模式下先从 Character.Center 向下射线，着地或离地不超过 1.25m 时把锚点钉到脚下地表；
        /// 否则退化为 Center 下方 0.78m。非玩家锚点直接使用原坐标。
        /// </summary>
        private static Vector3 ResolveAnchorPos(
            Character local,
            Vector3 rawAnchorPos,
            string mode,
            int terrainMask)
        {
            if (mode != "player" || local == null)
                return rawAnchorPos;

            Vector3 feetSource = rawAnchorPos;
            // Reading Center is wrapped in try so that a failure keeps the raw anchor as the ray
            // source instead of aborting the scan.
            try { feetSource = local.Center; } catch { }

            bool grounded = false;
            try { grounded = local.data != null && local.data.isGrounded; } catch { }

            // The ray starts 0.12 m above the source and reaches 2 m. A hit at distance 1.12 gives
            // feetDist 1.0, which is at most 1.25, so the anchor snaps to that ground point. A
            // grounded character snaps at any hit distance within the ray.
            if (Physics.Raycast(feetSource + Vector3.up * 0.12f, Vector3.down, out RaycastHit feetHit, 2.0f,
                    terrainMask, QueryTriggerInteraction.Ignore))
            {
                float feetDist = feetHit.distance - 0.12f;
                if (grounded || feetDist <= 1.25f)
                    return feetHit.point;
            }

            // When there is no hit, or the character is airborne and the ground lies more than
            // 1.25 m below, the anchor is a fixed 0.78 m under the source point.
            return feetSource - Vector3.up * 0.78f;
        }

        /// <summary>
        /// stats 已初始化时以 heightInMeters 为基准加上 (anchorY - Center.y) × unitsToMeters，否则直接用 anchorY × unitsToMeters。
        /// </summary>
        private static float ResolveGameAltitudeMeters(Character local, Vector3 anchorPos)
        {
            // unitsToMeters at or below 0.01 is treated as unset, and the fixed 1.6 factor is used
            // instead.
            float unitsToMeters = CharacterStats.unitsToMeters > 0.01f
                ? CharacterStats.unitsToMeters
                : DefaultPeakUnitsToMeters;

            try
            {
                if (local != null && local.refs != null && local.refs.stats != null && local.refs.stats.IsInitialized)
                {
                    float statsCenterY = local.Center.y;
                    // Offsets the stats height by the anchor's distance from Center. With
                    // heightInMeters 100, Center.y 50 and anchor y 49.2, the result is 100 + (-0.8
                    // × 1.6) = 98.72.
                    return local.refs.stats.heightInMeters + (anchorPos.y - statsCenterY) * unitsToMeters;
                }
            }
            catch { }

            // Without initialized stats, or if reading them throws, altitude is simply world Y
            // scaled, so the two paths can disagree for the same position.
            return anchorPos.y * unitsToMeters;
        }

        /// <summary>
        /// Classifies one grid column. 'V' means no usable surface or one more than 12 m below the
        /// anchor. 'O' means overhang or head blocked. 'S' means standable slope. 'C' means
        /// anything steeper that is not an overhang. The letter is followed by a height tag
        /// relative to the anchor.
        /// </summary>
        private static string SampleColumnToken(
            Vector3 colPos,
            Vector3 anchorPos,
            float? anchorCeilingY,
            int terrainMask,
            out char code)
        {
            float anchorY = anchorPos.y;
            float? ceilingY = null;

            // The column's own ceiling is probed from 0.55 m above the anchor height, and only a
            // downward-facing hit counts.
            if (Physics.Raycast(
                new Vector3(colPos.x, anchorY + 0.55f, colPos.z),
                Vector3.up,
                out RaycastHit ceilHit,
                22f,
                terrainMask,
                QueryTriggerInteraction.Ignore)
                && ceilHit.normal.y < -0.25f)
            {
                ceilingY = ceilHit.point.y;
            }

            // The downward ray spans from 22 m above to 24 m below the anchor height and collects
            // every surface in the column, not just the first.
            RaycastHit[] hits = Physics.RaycastAll(
                new Vector3(colPos.x, anchorY + 22f, colPos.z),
                Vector3.down,
                46f,
                terrainMask,
                QueryTriggerInteraction.Ignore);

            if (hits == null || hits.Length == 0)
            {
                code = 'V';
                return "V";
            }

            // Sorted by height, lowest first, because the loop below relies on order: RaycastAll
            // does not return hits sorted by height.
            Array.Sort(hits, (a, b) => a.point.y.CompareTo(b.point.y));

            bool foundAny = false;
            RaycastHit best = default;
            bool foundStand = false;
            RaycastHit bestStand = default;
            bool foundFallback = false;
            RaycastHit bestFallback = default;
            Vector3 bodyOrigin = anchorPos + Vector3.up * 0.9f;

            for (int hi = 0; hi < hits.Length; hi++)
            {
                RaycastHit h = hits[hi];

                // Surfaces at or above the column's own ceiling, less 0.08 m, belong to terrain
                // overhead and are ignored.
                if (ceilingY.HasValue && h.point.y > ceilingY.Value - 0.08f)
                    continue;

                // A surface above the anchor's ceiling is dropped only when a straight line from
                // the body to it is blocked by a downward-facing face, meaning it sits on top of
                // the roof. Surfaces within 0.6 m of the body are kept.
                if (anchorCeilingY.HasValue && h.point.y > anchorCeilingY.Value - 0.08f)
                {
                    Vector3 overCeil = h.point + Vector3.up * 0.3f - bodyOrigin;
                    if (overCeil.magnitude > 0.6f
                        && Physics.Raycast(bodyOrigin, overCeil.normalized, out RaycastHit ceilBlock, overCeil.magnitude - 0.25f,
                            terrainMask, QueryTriggerInteraction.Ignore)
                        && ceilBlock.normal.y < -0.25f)
                    {
                        continue;
                    }
                }

                // Because hits ascend, each qualifying hit replaces the previous one. The chosen
                // standing surface is therefore the highest one no more than 2.8 m above the
                // anchor.
                if (h.point.y <= anchorY + SameDeckStepUpLimit)
                {
                    bestStand = h;
                    foundStand = true;
                    continue;
                }

                // Only the first hit above the step-up limit is kept, which is the lowest surface
                // above it. It is used only if no same-deck surface exists.
                if (!foundFallback)
                {
                    bestFallback = h;
                    foundFallback = true;
                }
            }

            if (foundStand)
            {
                best = bestStand;
                foundAny = true;
            }
            else if (foundFallback)
            {
                best = bestFallback;
                foundAny = true;
            }

            if (!foundAny)
            {
                code = 'V';
                return "V";
            }

            float dy = best.point.y - anchorY;
            // A chosen surface more than 12 m below the anchor reads as void, even though the ray
            // found it.
            if (dy < -12f)
            {
                code = 'V';
                return "V";
            }

            float slope = Vector3.Angle(best.normal, Vector3.up);
            // Headroom is blocked if the column ceiling is within 1.45 m of the surface. It is
            // also blocked, for surfaces not more than 2 m below the anchor, if anything lies in
            // the 1.45 m above a point 0.25 m over the surface.
            bool headBlocked =
                (ceilingY.HasValue && (ceilingY.Value - best.point.y) < 1.45f)
                || (dy > -2f && Physics.Raycast(best.point + Vector3.up * 0.25f, Vector3.up, 1.45f, terrainMask,
                    QueryTriggerInteraction.Ignore));

            string tag = FormatGridElevationTag(dy);
            // Overhang and headroom are tested before slope, so a flat floor under a low roof is
            // reported as 'O', not 'S'. A surface 3 m up at 20° with clear headroom yields "S+".
            if (slope > OverhangMinSlopeDeg || headBlocked)
            {
                code = 'O';
                return "O" + tag;
            }

            if (slope <= StandableMaxSlopeDeg)
            {
                code = 'S';
                return "S" + tag;
            }

            code = 'C';
            return "C" + tag;
        }

        /// <summary>
        /// Height bands: dy 9 gives "++", 3 gives "+", -3 gives "-", -7 gives "--", and anything
        /// strictly between -1.8 and 1.8 gives "=".
        /// </summary>
        private static string FormatGridElevationTag(float dy)
        {
            if (dy >= 8.5f) return "++";
            if (dy >= 1.8f) return "+";
            if (dy <= -6f) return "--";
            if (dy <= -1.8f) return "-";
            return "=";
        }

        /// <summary>
        /// 在玩家视线前方扇区扫描可供挂载者立足的真实 3D 平台。
        /// 每个采样方位按若干水平半径向下投射射线，跳过顶棚之上、过陡或头顶净空不足的样本，收集所有可站立的落脚表面。
        /// 视线可见性定义为：从玩家眼部到落脚点上方无任何地形遮挡。
        /// 结果按安全等级、反斜面、视线与距离评分排序，最多保留 6 个。
        /// </summary>
        private static List<TerrainLedgeDto> ScanStandableLedgesAbove(
            Vector3 anchorPos,
            Vector3 eyeFrom,
            float? anchorCeilingY,
            Vector3 fwd,
            Vector3 right,
            int terrainMask,
            List<HazardSpot> hazards)
        {
            var results = new List<TerrainLedgeDto>();

            // Seven headings relative to facing times five radii gives 35 sample columns. Hits
            // nearer to 3 m than the sampled radius are never probed.
            float[] headings = { -85f, -55f, -28f, 0f, 28f, 55f, 85f };
            float[] radii = { 3.0f, 5.8f, 9.0f, 12.8f, 17.2f };

            for (int hx = 0; hx < headings.Length; hx++)
            {
                Vector3 dir = Quaternion.AngleAxis(headings[hx], Vector3.up) * fwd;
                for (int ri = 0; ri < radii.Length; ri++)
                {
                    float radius = radii[ri];
                    Vector3 sampleXZ = anchorPos + dir * radius;

                    float? colCeiling = null;
                    // The column ceiling threshold (normal.y < -0.35) is stricter than the grid's
                    // -0.25, so slightly sloped undersides are not treated as ceilings here.
                    if (Physics.Raycast(
                        new Vector3(sampleXZ.x, anchorPos.y + 0.55f, sampleXZ.z),
                        Vector3.up, out RaycastHit colCeil, 22f, terrainMask, QueryTriggerInteraction.Ignore)
                        && colCeil.normal.y < -0.35f)
                    {
                        colCeiling = colCeil.point.y;
                    }

                    // The ray runs from 23 m down to 0.5 m above the anchor, covering the 1.5 to
                    // 21.5 m rise window checked below.
                    RaycastHit[] cast = Physics.RaycastAll(
                        new Vector3(sampleXZ.x, anchorPos.y + 23f, sampleXZ.z),
                        Vector3.down,
                        22.5f,
                        terrainMask,
                        QueryTriggerInteraction.Ignore);

                    if (cast == null || cast.Length == 0) continue;

                    for (int i = 0; i < cast.Length; i++)
                    {
                        RaycastHit hit = cast[i];
                        float rise = hit.point.y - anchorPos.y;
                        if (rise < 1.5f || rise > 21.5f) continue;
                        if (colCeiling.HasValue && hit.point.y > colCeiling.Value - 0.1f) continue;

                        float slopeDeg = Vector3.Angle(hit.normal, Vector3.up);
                        if (slopeDeg > StandableMaxSlopeDeg) continue; // 过陡无法站立

                        // 头顶余裕（否则站不住）
                        if (Physics.Raycast(hit.point + Vector3.up * 0.2f, Vector3.up,
                                1.65f, terrainMask, QueryTriggerInteraction.Ignore))
                        {
                            // A surface with anything within 1.65 m above a point 0.2 m over it
                            // cannot hold a standing figure and is skipped.
                            continue;
                        }

                        // Duplicates are judged against ledges already accepted in
                        // heading-then-radius order, so the first sample found within 2.6 m of a
                        // spot wins, regardless of its later ranking.
                        bool duplicate = false;
                        for (int j = 0; j < results.Count; j++)
                        {
                            Vector3 prev = new Vector3(results[j].Position.X, results[j].Position.Y, results[j].Position.Z);
                            if (Vector3.Distance(prev, hit.point) < 2.6f)
                            {
                                duplicate = true;
                                break;
                            }
                        }
                        if (duplicate) continue;

                        // 从玩家身体射向岩台边缘下方，检测中间是否有朝下的反斜面
                        Vector3 bodyOrigin = anchorPos + Vector3.up * 1.1f;
                        // Aims 0.35 m below the ledge surface and stops 0.35 m short, so the
                        // ledge's own lip does not count as the obstruction.
                        Vector3 aboveLedge = hit.point - Vector3.up * 0.35f;
                        bool horizBlocked = false;
                        Vector3 ledgeDelta = aboveLedge - bodyOrigin;
                        if (ledgeDelta.magnitude > 1.2f
                            && Physics.Raycast(bodyOrigin, ledgeDelta.normalized, out RaycastHit horiz,
                                ledgeDelta.magnitude - 0.35f, terrainMask, QueryTriggerInteraction.Ignore))
                        {
                            // A downward-facing block on a ledge above the player's own ceiling
                            // means the ledge sits on top of that roof, so the sample is
                            // discarded. A milder downward face (normal.y < -0.15) keeps the ledge
                            // but flags an overhang.
                            if (anchorCeilingY.HasValue && hit.point.y > anchorCeilingY.Value + 0.2f && horiz.normal.y < -0.45f)
                            {
                                // 被玩家上方顶棚挡住，跳过该样本
                                continue;
                            }
                            else if (horiz.normal.y < -0.15f)
                            {
                                horizBlocked = true;
                            }
                        }

                        bool hasOverhang = horizBlocked;
                        
                        // The sight target sits 0.45 m out along the surface normal and 0.35 m up,
                        // so the rock face itself does not block it.
                        Vector3 rayTarget = hit.point + hit.normal * 0.45f + Vector3.up * 0.35f;
                        bool los = CheckLineOfSight(eyeFrom, rayTarget, terrainMask);
                        bool hasDropGap = CheckMidpointDropGap(anchorPos, hit.point, terrainMask);
                        List<string> nearHazards = FindHazardsNear(hit.point, hazards);
                        string safety = EvaluateWaypointSafety(slopeDeg, hasOverhang, hasDropGap, nearHazards);

                        // HorizontalMeters records the sampled radius rather than the hit's exact
                        // flat distance. Difficulty: a rise of 8 m with no overhang is "medium",
                        // while any overhang makes it "hard".
                        results.Add(new TerrainLedgeDto
                        {
                            Direction = FormatRelativeDirectionZh(hit.point - anchorPos, fwd, right),
                            HorizontalMeters = (float)Math.Round(radius, 1),
                            HeightGainMeters = (float)Math.Round(rise, 1),
                            SlopeDeg = (float)Math.Round(slopeDeg, 0),
                            HasOverhangBelow = hasOverhang,
                            LineOfSight = los,
                            HasDropGap = hasDropGap,
                            Difficulty = rise <= 6.5f && !horizBlocked ? "easy" : (rise <= 12.5f && !horizBlocked ? "medium" : "hard"),
                            Safety = safety,
                            NearbyHazards = nearHazards,
                            Position = ToVec3(hit.point, 2),
                            Normal = ToVec3(hit.normal.normalized, 3)
                        });
                    }
                }
            }

            // Ranking order is safety level first, then no overhang before overhang, then visible
            // before hidden, and finally a distance-and-height score.
            results.Sort((a, b) =>
            {
                int cmp = SafetyRank(a.Safety).CompareTo(SafetyRank(b.Safety));
                if (cmp != 0) return cmp;
                cmp = a.HasOverhangBelow.CompareTo(b.HasOverhangBelow); // 无反斜面优先
                if (cmp != 0) return cmp;
                cmp = b.LineOfSight.CompareTo(a.LineOfSight);          // 有视线优先
                if (cmp != 0) return cmp;
                // Lower scores win, favoring about 6 m of rise, short radius and low slope. A
                // ledge 6 m up at a 5.8 m radius and 10° scores 0 + 3.19 + 0.8 = 3.99.
                float scoreA = Mathf.Abs(a.HeightGainMeters - 6f) + a.HorizontalMeters * 0.55f + a.SlopeDeg * 0.08f;
                float scoreB = Mathf.Abs(b.HeightGainMeters - 6f) + b.HorizontalMeters * 0.55f + b.SlopeDeg * 0.08f;
                return scoreA.CompareTo(scoreB);
            });

            // Keeps the six best after sorting, which Scan then labels L1 to L6.
            if (results.Count > 6) results.RemoveRange(6, results.Count - 6);
            return results;
        }

        /// <summary>
        /// 同高/降坡偏移绕行点（无需跳台）：返回带「P」前缀编号的地面点。
        /// </summary>
        private static List<TerrainWaypointDto> ScanSafeDetourPaths(
            Vector3 anchorPos,
            Vector3 eyeFrom,
            float? anchorCeilingY,
            Vector3 fwd,
            Vector3 right,
            int terrainMask,
            List<HazardSpot> hazards,
            List<TerrainLedgeDto> existingLedges)
        {
            var results = new List<TerrainWaypointDto>();
            // A wider fan of headings (±95°) over four radii gives 28 columns of ground near the
            // player's own level.
            float[] headings = { -95f, -65f, -35f, 0f, 35f, 65f, 95f };
            float[] radii = { 3.6f, 6.8f, 10.5f, 14.5f };

            for (int hx = 0; hx < headings.Length; hx++)
            {
                Vector3 dir = Quaternion.AngleAxis(headings[hx], Vector3.up) * fwd;
                for (int ri = 0; ri < radii.Length; ri++)
                {
                    float radius = radii[ri];
                    Vector3 sampleXZ = anchorPos + dir * radius;

                    // The ray spans from 4.2 m above to 5 m below the anchor. The rise filter then
                    // keeps surfaces between 3.8 m below and 1.6 m above.
                    RaycastHit[] cast = Physics.RaycastAll(
                        new Vector3(sampleXZ.x, anchorPos.y + 4.2f, sampleXZ.z),
                        Vector3.down, 9.2f, terrainMask, QueryTriggerInteraction.Ignore);
                    if (cast == null || cast.Length == 0) continue;

                    for (int i = 0; i < cast.Length; i++)
                    {
                        RaycastHit hit = cast[i];
                        float rise = hit.point.y - anchorPos.y;
                        if (rise < -3.8f || rise > 1.6f) continue;
                        // Only the anchor's ceiling filters detour points here, without a
                        // per-column ceiling probe.
                        if (anchorCeilingY.HasValue && hit.point.y > anchorCeilingY.Value - 0.1f) continue;

                        float slopeDeg = Vector3.Angle(hit.normal, Vector3.up);
                        if (slopeDeg > StandableMaxSlopeDeg) continue;
                        if (Physics.Raycast(hit.point + Vector3.up * 0.2f, Vector3.up,
                                1.65f, terrainMask, QueryTriggerInteraction.Ignore))
                        {
                            continue;
                        }

                        // Points within 2.6 m of a ranked ledge are left to the ledge list so that
                        // the two lists do not offer the same spot.
                        bool nearLedge = false;
                        for (int j = 0; j < existingLedges.Count; j++)
                        {
                            Vector3 lp = new Vector3(existingLedges[j].Position.X, existingLedges[j].Position.Y, existingLedges[j].Position.Z);
                            if (Vector3.Distance(lp, hit.point) < 2.6f) { nearLedge = true; break; }
                        }
                        if (nearLedge) continue;

                        // Detour points are spaced at least 2.8 m apart, and the first one found
                        // in scan order claims the spot.
                        bool nearDetour = false;
                        for (int j = 0; j < results.Count; j++)
                        {
                            Vector3 prev = new Vector3(results[j].Position.X, results[j].Position.Y, results[j].Position.Z);
                            if (Vector3.Distance(prev, hit.point) < 2.8f) { nearDetour = true; break; }
                        }
                        if (nearDetour) continue;

                        bool los = CheckLineOfSight(eyeFrom, hit.point + hit.normal * 0.45f + Vector3.up * 0.35f, terrainMask);
                        bool hasDropGap = CheckMidpointDropGap(anchorPos, hit.point, terrainMask);
                        List<string> nearHaz = FindHazardsNear(hit.point, hazards);
                        // Overhang is passed as false, so a detour point becomes "risky" only when
                        // a drop gap and a nearby hazard coincide.
                        string pathSafety = EvaluateWaypointSafety(slopeDeg, false, hasDropGap, nearHaz);

                        string elevTrend = ClassifyElevationTrend(rise);
                        results.Add(new TerrainWaypointDto
                        {
                            Kind = "path",
                            Label = "绕行落脚点",
                            Direction = FormatRelativeDirectionZh(hit.point - anchorPos, fwd, right),
                            RangeBand = ClassifyRangeBand(radius),
                            ElevationTrend = elevTrend,
                            Safety = pathSafety,
                            HorizontalMeters = (float)Math.Round(radius, 1),
                            HeightGainMeters = (float)Math.Round(rise, 1),
                            SlopeDeg = (float)Math.Round(slopeDeg, 0),
                            HasOverhangBelow = false,
                            LineOfSight = los,
                            HasDropGap = hasDropGap,
                            NearbyHazards = nearHaz,
                            Position = ToVec3(hit.point, 2),
                            Normal = ToVec3(hit.normal.normalized, 3)
                        });
                    }
                }
            }

            // Ranking order is safety first, then no mid-route gap, then visible before hidden,
            // then the score below.
            results.Sort((a, b) =>
            {
                int cmp = SafetyRank(a.Safety).CompareTo(SafetyRank(b.Safety));
                if (cmp != 0) return cmp;
                cmp = a.HasDropGap.CompareTo(b.HasDropGap); // 无深谷中段优先
                if (cmp != 0) return cmp;
                cmp = b.LineOfSight.CompareTo(a.LineOfSight);
                if (cmp != 0) return cmp;
                // Lower scores win, favoring about a 6.8 m radius, gentle slope and small height
                // change. A point at 10.5 m, 20° and 2 m down scores 3.7 + 2.0 + 1.0 = 6.7.
                float scoreA = Mathf.Abs(a.HorizontalMeters - 6.8f) + a.SlopeDeg * 0.1f + Mathf.Abs(a.HeightGainMeters) * 0.5f;
                float scoreB = Mathf.Abs(b.HorizontalMeters - 6.8f) + b.SlopeDeg * 0.1f + Mathf.Abs(b.HeightGainMeters) * 0.5f;
                return scoreA.CompareTo(scoreB);
            });

            // Keeps five, which Scan labels P1 to P5.
            if (results.Count > 5) results.RemoveRange(5, results.Count - 5);
            return results;
        }

        /// <summary>
        /// Each hazard source sits in its own try block, so a failure reading one source still lets
        /// the others contribute. Only active objects within the radius are listed, and the result
        /// is never null.
        /// </summary>
        private static List<HazardSpot> CollectNearbyHazards(Vector3 anchorPos, float maxRadius)
        {
            var list = new List<HazardSpot>();
            float rSq = maxRadius * maxRadius;

            try
            {
                List<Beehive> hives = Beehive.ALL_BEEHIVES;
                if (hives != null)
                {
                    for (int i = 0; i < hives.Count; i++)
                    {
                        Beehive h = hives[i];
                        if (h == null || !h.gameObject.activeInHierarchy) continue;
                        if ((h.transform.position - anchorPos).sqrMagnitude <= rSq)
                            list.Add(new HazardSpot { Position = h.transform.position, Label = "蜂巢" });
                    }
                }
            }
            catch
            {
            }

            try
            {
                if (Scoutmaster.GetPrimaryScoutmaster(out Scoutmaster sm) && sm != null && sm.gameObject.activeInHierarchy)
                {
                    // Multiplying the squared radius by 2.25 widens the reach 1.5 times for this
                    // hazard alone, so a 36 m scan radius reaches 54 m.
                    if ((sm.transform.position - anchorPos).sqrMagnitude <= rSq * 2.25f)
                        list.Add(new HazardSpot { Position = sm.transform.position, Label = "侦察长" });
                }
            }
            catch
            {
            }

            try
            {
                List<Item> items = Item.ALL_ITEMS;
                if (items != null)
                {
                    for (int i = 0; i < items.Count; i++)
                    {
                        Item it = items[i];
                        if (it == null || !it.gameObject.activeInHierarchy) continue;
                        if ((it.transform.position - anchorPos).sqrMagnitude > rSq) continue;
                        // An item carrying both components is listed only once, with the first
                        // matching label.
                        if (it.TryGetComponent<Scorpion>(out _))
                            list.Add(new HazardSpot { Position = it.transform.position, Label = "毒蝎" });
                        else if (it.TryGetComponent<StickyCactus>(out _))
                            list.Add(new HazardSpot { Position = it.transform.position, Label = "仙人球" });
                    }
                }
            }
            catch
            {
            }

            try
            {
                FakeItemManager mgr = FakeItemManager.Instance;
                if (mgr != null && FakeItemManagerAllItemsField != null)
                {
                    var fakeItems = FakeItemManagerAllItemsField.GetValue(mgr) as System.Collections.Generic.IReadOnlyList<FakeItem>;
                    if (fakeItems != null)
                    {
                        for (int i = 0; i < fakeItems.Count; i++)
                        {
                            FakeItem fi = fakeItems[i];
                            if (fi == null || fi.pickedUp || !fi.gameObject.activeInHierarchy) continue;
                            if ((fi.transform.position - anchorPos).sqrMagnitude > rSq) continue;
                            // Fake items already picked up are skipped, and a sticky fake item is
                            // reported under the same label as a real sticky cactus.
                            if (fi is FakeItemSticky || fi.TryGetComponent<FakeItemSticky>(out _))
                                list.Add(new HazardSpot { Position = fi.transform.position, Label = "仙人球" });
                        }
                    }
                }
            }
            catch
            {
            }

            return list;
        }

        /// <summary>若目标点周边存在危险源，返回标签列表。</summary>
        private static List<string> FindHazardsNear(Vector3 point, List<HazardSpot> hazards)
        {
            // Returns null, not an empty list, when nothing is near, and callers test for null
            // before using Count.
            if (hazards == null || hazards.Count == 0) return null;
            var out_ = (List<string>)null;
            // A hazard within 5.2 m, compared as a squared distance of 27.04, marks the point.
            float rSq = HazardInfluenceRadiusMeters * HazardInfluenceRadiusMeters;
            for (int i = 0; i < hazards.Count; i++)
            {
                if ((hazards[i].Position - point).sqrMagnitude <= rSq)
                {
                    out_ ??= new List<string>();
                    // Labels are deduplicated, so two nearby hives add one entry.
                    if (!out_.Contains(hazards[i].Label)) out_.Add(hazards[i].Label);
                }
            }
            return out_;
        }

        /// <summary>视线射线检测：从起点到目标点是否无地形遮挡。</summary>
        private static bool CheckLineOfSight(Vector3 eyeFrom, Vector3 targetPos, int terrainMask)
        {
            Vector3 delta = targetPos - eyeFrom;
            float dist = delta.magnitude;
            // Targets within 0.6 m are treated as visible without casting.
            if (dist < 0.6f) return true;
            // The ray stops 0.35 m before the target so the target's own surface does not count as
            // an obstruction.
            return !Physics.Raycast(eyeFrom, delta / dist, dist - 0.35f, terrainMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>检测从玩家到目标的中段是否存在深谷（向下落差 > 6m）。</summary>
        private static bool CheckMidpointDropGap(Vector3 anchorPos, Vector3 targetPos, int terrainMask)
        {
            Vector2 horiz = new Vector2(targetPos.x - anchorPos.x, targetPos.z - anchorPos.z);
            // Targets less than 3.2 m away horizontally are never flagged, because only the
            // midpoint is sampled.
            if (horiz.magnitude < 3.2f) return false;
            Vector3 mid = Vector3.Lerp(anchorPos, targetPos, 0.5f);
            // With the anchor at y 10 and the target at y 14, the ray starts at 15.5, the floor is
            // at 4, and the ray length of 12.5 reaches y 3. No hit, or a hit below 4, means a gap.
            float rayStartY = Mathf.Max(anchorPos.y, targetPos.y) + 1.5f;
            float floorY = Mathf.Min(anchorPos.y, targetPos.y) - 6f;
            return !Physics.Raycast(
                new Vector3(mid.x, rayStartY, mid.z),
                Vector3.down, out RaycastHit gapHit, rayStartY - floorY + 1f,
                terrainMask, QueryTriggerInteraction.Ignore)
                || gapHit.point.y < floorY;
        }

        /// <summary>综合风险评估：根据坡度、反斜面、深谷、危险源判断落脚点安全等级。</summary>
        private static string EvaluateWaypointSafety(float slopeDeg, bool hasOverhang, bool hasGap, List<string> nearHazards)
        {
            // A hazard plus an overhang or gap is "risky". Any one of hazard, overhang, gap or a
            // slope over 38° alone is "caution". For example, a 40° slope with nothing else gives
            // "caution".
            bool hasDanger = nearHazards != null && nearHazards.Count > 0;
            if (hasDanger && (hasOverhang || hasGap)) return "risky";
            if (hasOverhang || hasDanger) return "caution";
            if (hasGap || slopeDeg > 38f) return "caution";
            return "safe";
        }

        /// <summary>
        /// Unknown or null safety strings rank with "risky", so they sort last.
        /// </summary>
        private static int SafetyRank(string safety) =>
            safety == "safe" ? 0 : (safety == "caution" ? 1 : 2);

        /// <summary>
        /// Gathers landmarks within maxRadius from several scene sources, each guarded by its own
        /// try, adds the precollected hazards, then keeps the 12 nearest by 3D distance.
        /// </summary>
        private static List<TerrainLandmarkDto> ScanNearbyLandmarks(
            Vector3 anchorPos,
            Vector3 fwd,
            Vector3 right,
            float maxRadius,
            int terrainMask,
            List<HazardSpot> precollectedHazards)
        {
            var list = new List<TerrainLandmarkDto>();
            float rSq = maxRadius * maxRadius;

            try
            {
                // The current and previous campfires from the map handler are used when either
                // exists. The scene-wide search runs only when neither exists.
                Campfire lastFire = MapHandler.Exists ? MapHandler.CurrentCampfire : null;
                Campfire prevFire = MapHandler.Exists ? MapHandler.PreviousCampfire : null;
                Campfire[] fires;
                if (lastFire != null || prevFire != null)
                    fires = new[] { lastFire, prevFire };
                else
                    fires = UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None);
                for (int i = 0; i < fires.Length; i++)
                {
                    Campfire cf = fires[i];
                    if (cf == null || !cf.gameObject.activeInHierarchy) continue;
                    // Deduplication compares only against the first entry, which covers the case
                    // where current and previous refer to the same campfire.
                    if (i > 0 && fires[0] == cf) continue; // 与第一个篝火相同则去重
                    Vector3 d = cf.transform.position - anchorPos;
                    if (d.sqrMagnitude > rSq) continue;
                    // Detail is the lowercased state name, which FormatLandmarkShortLabel compares
                    // with "lit".
                    string detail = cf.state.ToString().ToLowerInvariant();
                    AddLandmark(list, "campfire", "Campfire", detail, cf.transform.position, d, fwd, right, terrainMask);
                }
            }
            catch
            {
            }

            try
            {
                foreach (Rope rope in UnityEngine.Object.FindObjectsByType<Rope>(FindObjectsSortMode.None))
                {
                    if (rope == null || !rope.gameObject.activeInHierarchy) continue;
                    Vector3 d = rope.transform.position - anchorPos;
                    if (d.sqrMagnitude > rSq) continue;
                    // The rope detail is either "antigrav" or the segment count rounded to a whole
                    // number, such as "segs~12".
                    string detail = rope.antigrav ? "antigrav" : $"segs~{rope.Segments:0}";
                    AddLandmark(list, "rope", "Climbable Rope", detail, rope.transform.position, d, fwd, right, terrainMask);
                }
            }
            catch
            {
            }

            try
            {
                foreach (JungleVine vine in UnityEngine.Object.FindObjectsByType<JungleVine>(FindObjectsSortMode.None))
                {
                    if (vine == null || !vine.gameObject.activeInHierarchy) continue;
                    Vector3 d = vine.transform.position - anchorPos;
                    if (d.sqrMagnitude > rSq) continue;
                    AddLandmark(list, "vine", "Vine Bridge", "", vine.transform.position, d, fwd, right, terrainMask);
                }
            }
            catch
            {
            }

            try
            {
                foreach (ClimbHandle ch in UnityEngine.Object.FindObjectsByType<ClimbHandle>(FindObjectsSortMode.None))
                {
                    if (ch == null || !ch.gameObject.activeInHierarchy) continue;
                    // Handles tagged with CompanionGripTag are excluded from the landmark list.
                    if (ch.GetComponent<CompanionGripTag>() != null) continue;
                    Vector3 d = ch.transform.position - anchorPos;
                    if (d.sqrMagnitude > rSq) continue;
                    AddLandmark(list, "piton", "Piton / Handle", "", ch.transform.position, d, fwd, right, terrainMask);
                }
            }
            catch
            {
            }

            try
            {
                List<Luggage> luggages = Luggage.ALL_LUGGAGE;
                if (luggages != null)
                {
                    for (int i = 0; i < luggages.Count; i++)
                    {
                        Luggage lg = luggages[i];
                        if (lg == null || !lg.gameObject.activeInHierarchy) continue;

                        // Luggage whose state text is anything but "Closed" is skipped. If the
                        // field is unavailable, every active luggage in range is listed as closed.
                        if (LuggageStateField != null)
                        {
                            object stateVal = LuggageStateField.GetValue(lg);
                            if (stateVal != null && !string.Equals(stateVal.ToString(), "Closed", StringComparison.OrdinalIgnoreCase))
                                continue;
                        }

                        Vector3 d = lg.transform.position - anchorPos;
                        if (d.sqrMagnitude > rSq) continue;

                        string displayName = !string.IsNullOrWhiteSpace(lg.displayName) ? lg.displayName : "Supply Luggage";
                        AddLandmark(list, "luggage", displayName, "closed", lg.transform.position, d, fwd, right, terrainMask);
                    }
                }
            }
            catch
            {
            }

            // Only three hazard labels become landmarks. Sticky-cactus hazards affect safety tags
            // but are not listed here. The wider radius factor of 2.25 mirrors the collection
            // step.
            if (precollectedHazards != null)
            {
                for (int i = 0; i < precollectedHazards.Count; i++)
                {
                    HazardSpot hz = precollectedHazards[i];
                    Vector3 d = hz.Position - anchorPos;
                    if (hz.Label == "蜂巢" && d.sqrMagnitude <= rSq)
                        AddLandmark(list, "hazard", "Beehive", "bees", hz.Position, d, fwd, right, terrainMask);
                    else if (hz.Label == "毒蝎" && d.sqrMagnitude <= rSq)
                        AddLandmark(list, "hazard", "Scorpion", "venom", hz.Position, d, fwd, right, terrainMask);
                    else if (hz.Label == "侦察长" && d.sqrMagnitude <= rSq * 2.25f)
                        AddLandmark(list, "hazard", "Scoutmaster", "HOSTILE", hz.Position, d, fwd, right, terrainMask);
                }
            }

            // The cap of 12 applies after sorting by distance. Scan later takes at most five
            // non-hazard entries as M waypoints.
            list.Sort((a, b) => a.DistanceMeters.CompareTo(b.DistanceMeters));
            if (list.Count > 12) list.RemoveRange(12, list.Count - 12);
            return list;
        }

        private static void AddLandmark(
            List<TerrainLandmarkDto> list,
            string kind,
            string label,
            string detail,
            Vector3 worldPos,
            Vector3 delta,
            Vector3 fwd,
            Vector3 right,
            int terrainMask)
        {
            Vector3 surfacePos = worldPos;
            Vector3 surfaceNormal = Vector3.up;
            // Snaps the landmark onto terrain found within 1.7 m below the object. Otherwise the
            // object position and an up normal are kept.
            if (Physics.Raycast(worldPos + Vector3.up * 0.5f, Vector3.down, out RaycastHit surf, 2.2f,
                terrainMask, QueryTriggerInteraction.Ignore))
            {
                surfacePos = surf.point;
                surfaceNormal = surf.normal.sqrMagnitude > 0.001f ? surf.normal.normalized : Vector3.up;
            }

            // Direction, distance and DeltaY use the delta passed in from the object position, not
            // the snapped surface, so they describe the object itself.
            list.Add(new TerrainLandmarkDto
            {
                Kind = kind,
                Label = label,
                Detail = detail ?? string.Empty,
                Direction = FormatRelativeDirectionZh(delta, fwd, right),
                DistanceMeters = (float)Math.Round(delta.magnitude, 1),
                DeltaY = (float)Math.Round(delta.y, 1),
                Position = ToVec3(surfacePos, 2),
                Normal = ToVec3(surfaceNormal, 3)
            });
        }

        private static string FormatLandmarkShortLabel(TerrainLandmarkDto lm)
        {
            // Kind is matched case-insensitively. Hazard entries map their English Label back to
            // display text, and unknown hazards keep the Label unchanged.
            string kind = (lm.Kind ?? string.Empty).ToLowerInvariant();
            switch (kind)
            {
                case "campfire":
                    return string.Equals(lm.Detail, "lit", StringComparison.OrdinalIgnoreCase) ? "已点燃篝火" : "篝火";
                case "rope":
                    return lm.Detail == "antigrav" ? "反重力绳索" : "可爬绳索";
                case "vine":
                    return "藤蔓桥";
                case "piton":
                    return "攀爬岩钉";
                case "luggage":
                    return "未开行李箱";
                case "hazard":
                    if (lm.Label == "Beehive") return "蜂巢";
                    if (lm.Label == "Scorpion") return "毒蝎";
                    if (lm.Label == "Scoutmaster") return "侦察长(敌对)";
                    return lm.Label;
                default:
                    return lm.Label;
            }
        }

        /// <summary>水平距离档位：近 / 中 / 远 对应挂载者体感。</summary>
        private static string ClassifyRangeBand(float distMeters)
        {
            // Bands are inclusive at the upper edge: 6.0 is near, 6.1 is middle, 13.0 is middle,
            // 13.1 is far.
            if (distMeters <= 6f) return "近";
            if (distMeters <= 13f) return "中";
            return "远";
        }

        /// <summary>竖直高低差档位：远比米数更适合对话播报。</summary>
        private static string ClassifyElevationTrend(float dy)
        {
            // Bands checked from high to low: 12 gives the highest band, 6 high, 2 slightly high,
            // -2 slightly low, -5 low, and anything strictly between -1.3 and 1.3 level.
            if (dy >= 11f) return "很高";
            if (dy >= 5.2f) return "高处";
            if (dy >= 1.3f) return "略高";
            if (dy <= -4.5f) return "较低";
            if (dy <= -1.3f) return "略低";
            return "平齐";
        }

        public static string FormatRelativeDirectionZh(Vector3 delta, Vector3 fwd, Vector3 right)
        {
            Vector3 flat = new Vector3(delta.x, 0f, delta.z);
            // A squared length of 0.04 means less than 0.2 m of horizontal offset, so the answer
            // falls back to straight up or straight down by the sign of y.
            if (flat.sqrMagnitude < 0.04f)
            {
                // 纯垂直落差：用竖直分量回报方向，避免把上方岩台误报成「正下方」
                return delta.y >= 0f ? "正上方" : "正下方";
            }

            flat.Normalize();
            float fz = Vector3.Dot(flat, fwd);
            float fx = Vector3.Dot(flat, right);
            // Atan2(fx, fz) measures the signed angle from forward, positive to the right. A
            // target 45° right reads right-front, 90° right reads right side, and 170° either way
            // reads straight behind.
            float angle = Mathf.Atan2(fx, fz) * Mathf.Rad2Deg;
            float abs = Mathf.Abs(angle);

            if (abs <= 18f) return "正前方";
            if (abs >= 162f) return "正后方";

            string side = angle > 0f ? "右" : "左";
            // The bins are 18° or less for ahead, under 68° for front-side, 68 to 112° for side,
            // over 112° for rear-side, and 162° or more for behind.
            if (abs < 68f) return side + "前方";
            if (abs <= 112f) return side + "侧";
            return side + "后方";
        }

        /// <summary>
        /// Rounds each component independently. Positions use two decimals and normals three, so a
        /// stored normal can be slightly off unit length.
        /// </summary>
        private static Vec3Dto ToVec3(Vector3 v, int decimals)
        {
            return new Vec3Dto
            {
                X = (float)Math.Round(v.x, decimals),
                Y = (float)Math.Round(v.y, decimals),
                Z = (float)Math.Round(v.z, decimals)
            };
        }

        /// <summary>
        /// Falls back to a fixed mask when the game helper throws, so scans still cast against most
        /// layers instead of failing.
        /// </summary>
        private static int GetTerrainMask()
        {
            try
            {
                return (int)HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
            }
            catch
            {
                return -5;
            }
        }

        /// <summary>
        /// 岩台扫描（带单次可爬高度上限）
        /// - 先根据玩家攀爬能力算出单次高度上限 maxHeightCap（限制在 3.8m～9.8m）
        /// - 候选表面须高于（玩家中心 + 最小抬升），且不超过（玩家中心 + maxHeightCap）
        /// </summary>
        public static bool TryFindNearbyHelpingLedge(
            Character local,
            Vector3? preferredPos,
            ClimbReachAssessment reach,
            bool strictAntiWaste,
            out HelpingLedgeCandidate best,
            out string rejectReason)
        {
            best = default;
            rejectReason = string.Empty;
            // Both the character and its data are required, since facing comes from
            // data.lookDirection_Flat.
            if (local == null || local.data == null)
            {
                rejectReason = "角色状态不可用。";
                return false;
            }

            int terrainMask = GetTerrainMask();
            // reach is copied into the context, and every later threshold reads ctx.reach.
            var ctx = new LedgeSearchContext { reach = reach, terrainMask = terrainMask };
            ctx.playerCenter = local.Center;
            ctx.playerHead = local.Head;
            ctx.fwd = local.data.lookDirection_Flat;
            ctx.fwd.y = 0f;
            if (ctx.fwd.sqrMagnitude < 0.001f) ctx.fwd = Vector3.forward;
            else ctx.fwd.Normalize();

            ctx.right = Vector3.Cross(Vector3.up, ctx.fwd).normalized;

            // The minimum surface height for a free search is set here. In strict mode it is the
            // larger of 0.65 and the preferred minimum, so a preferred minimum of 1.2 gives Center
            // + 1.2. Otherwise it is Center + 0.48.
            float minRise = ctx.playerCenter.y + (strictAntiWaste ? Mathf.Max(0.65f, ctx.reach.PreferredMinHeightMeters) : 0.48f);

            // 单次自助上限：无论如何都不超过角色可达高度（上限约 9.8m，下限 3.8m）
            ctx.maxHeightCap = Mathf.Clamp(ctx.reach.EffectiveLedgeCapMeters > 0.1f ? ctx.reach.EffectiveLedgeCapMeters : ctx.reach.MaxAssistedHeightMeters, 3.8f, 9.8f);
            // Uses EffectiveLedgeCapMeters when it exceeds 0.1, otherwise MaxAssistedHeightMeters,
            // clamped to 3.8–9.8. An assisted height of 12 gives a cap of 9.8 and a surface limit
            // of Center.y + 9.8.
            ctx.maxSurfaceY = ctx.playerCenter.y + ctx.maxHeightCap;
            // Free-search columns must lie within 4 to 7.6 m. The preferred-position path allows
            // at least 8.2 m.
            float maxHoriz = Mathf.Clamp(ctx.reach.MaxHorizontalReachMeters, 4.0f, 7.6f);
            float searchRadius = Mathf.Max(maxHoriz, 8.2f);

            // Player ceiling
            ctx.playerCeilingY = null;
            // Three upward rays start just above the head, at the centre and 0.42 m to each side.
            // Requiring two hits avoids treating a single stray overhang as a ceiling.
            int headBlocked = 0;
            float blockedY = float.MaxValue;
            Vector3[] checkOffsets = new[]
            {
                Vector3.zero,
                ctx.right * 0.42f,
                -ctx.right * 0.42f
            };
            for (int ho = 0; ho < checkOffsets.Length; ho++)
            {
                if (Physics.Raycast(
                        ctx.playerHead + Vector3.up * 0.12f + checkOffsets[ho],
                        Vector3.up,
                        out RaycastHit headHit,
                        2.3f,
                        terrainMask,
                        QueryTriggerInteraction.Ignore)
                    && headHit.normal.y < -0.58f)
                {
                    headBlocked++;
                    if (headHit.point.y < blockedY) blockedY = headHit.point.y;
                }
            }

            if (headBlocked >= 2)
                ctx.playerCeilingY = blockedY;

            // Hazards are gathered within at least 14 m, or the reach plus 6 m. ProcessColumn then
            // rejects any surface within 2.4 m of one.
            ctx.hazards = CollectNearbyHazards(ctx.playerCenter, Mathf.Max(14f, maxHoriz + 6f));
            ctx.lipMaxSlope = 54f;
            bool foundAny = false;
            float bestScore = float.NegativeInfinity;
            var winner = default(HelpingLedgeCandidate);

            // A preferred position is checked first. When it is given, the yaw fan below never
            // runs, whatever the outcome.
            if (preferredPos.HasValue)
            {
                float surfaceH = preferredPos.Value.y - ctx.playerCenter.y;
                // Allows 0.35 m over the cap before rejecting. The message differs depending on
                // whether assisted reach itself goes beyond the cap.
                if (surfaceH > ctx.maxHeightCap + 0.35f)
                {
                    bool exceedsAssist = ctx.reach.MaxAssistedHeightMeters > ctx.maxHeightCap + 0.25f;
                    rejectReason = exceedsAssist
                        ? $"指定岩台高出约 {surfaceH:F1}m，超出单次守台上限 {ctx.maxHeightCap:F1}m（玩家当前常规可爬约 {ctx.reach.RegularSoloClimbHeightMeters:F1}m、总可爬约 {ctx.reach.SoloClimbHeightMeters:F1}m，含拉一把可达约 {ctx.reach.MaxAssistedHeightMeters:F1}m）。"
                        : $"指定岩台高出约 {surfaceH:F1}m，超出物理可达上限（玩家当前常规可爬约 {ctx.reach.RegularSoloClimbHeightMeters:F1}m、总可爬约 {ctx.reach.SoloClimbHeightMeters:F1}m，含拉一把可达约 {ctx.reach.MaxAssistedHeightMeters:F1}m）。";
                    return false;
                }

                // The preferred column accepts surfaces from Center + 0.45, ignoring minRise, and
                // gets an 8-point bonus. rejLast keeps only this first column's reason.
                ProcessColumn(preferredPos.Value, searchRadius, ctx.playerCenter.y + 0.45f, 8f, ref foundAny, ref bestScore, ref winner, out string rejLast, ref ctx);
                if (foundAny)
                {
                    best = winner;
                    return true;
                }

                // Four 0.9 m nudges along world axes, not facing axes, with a 6-point bonus. All
                // four are scored, and the best across them wins.
                Vector3[] nudgeOffsets = new[]
                {
                    Vector3.forward * 0.9f,
                    Vector3.back * 0.9f,
                    Vector3.left * 0.9f,
                    Vector3.right * 0.9f
                };
                for (int no = 0; no < nudgeOffsets.Length; no++)
                {
                    ProcessColumn(preferredPos.Value + nudgeOffsets[no], searchRadius, ctx.playerCenter.y + 0.45f, 6f, ref foundAny, ref bestScore, ref winner, out string _, ref ctx);
                }
                if (foundAny)
                {
                    best = winner;
                    return true;
                }

                // The fallback message is used only when the first column left no reason of its
                // own.
                rejectReason = string.IsNullOrEmpty(rejLast)
                    ? $"指定岩台不可见或不符合站立条件（单次守台上限 {ctx.maxHeightCap:F1}m）。"
                    : rejLast;
                return false;
            }

            // Nine yaws times eight radii. Radii beyond maxHoriz are skipped, so with maxHoriz at
            // 4.0 only the first six radii, up to 3.5 m, are sampled.
            float[] radialDist = { 0.65f, 1.25f, 1.9f, 2.65f, 3.5f, 4.45f, 5.5f, 6.65f };
            float[] yaws =
            {
                0f,
                -15f, 15f,
                -32f, 32f,
                -55f, 55f,
                -82f, 82f
            };

            for (int ai = 0; ai < yaws.Length; ai++)
            {
                Vector3 dir = Quaternion.AngleAxis(yaws[ai], Vector3.up) * ctx.fwd;
                for (int dIdx = 0; dIdx < radialDist.Length; dIdx++)
                {
                    float radius = radialDist[dIdx];
                    if (radius > maxHoriz) continue;
                    // Free-search columns use minRise and no bonus. The best score carries across
                    // every column through the ref arguments.
                    ProcessColumn(ctx.playerCenter + dir * radius, maxHoriz, minRise, 0f, ref foundAny, ref bestScore, ref winner, out string _, ref ctx);
                }
            }

            if (foundAny)
            {
                best = winner;
                return true;
            }

            rejectReason = $"单次守台上限内未探测到可见可站立岩台（玩家当前常规可爬约 {ctx.reach.RegularSoloClimbHeightMeters:F1}m、总可爬约 {ctx.reach.SoloClimbHeightMeters:F1}m，含拉一把可达约 {ctx.reach.MaxAssistedHeightMeters:F1}m，单次守台上限 {ctx.maxHeightCap:F1}m）。";
            return false;
        }

        /// <summary>
        /// 在单个采样列上自上而下查找可站立岩台，按朝向、高度甜点、视线等打分并更新最优候选。
        /// </summary>
        private static bool ProcessColumn(Vector3 sampleXZ, float columnHorizCap, float columnMinSurfaceY, float preferredBonus, ref bool foundAny, ref float bestScore, ref HelpingLedgeCandidate winner, out string colReject, ref LedgeSearchContext ctx)
        {
            // colReject stays empty on the early return when the ray length is too short, so the
            // caller's fallback message applies then.
            colReject = string.Empty;
            Vector3 delta = new Vector3(sampleXZ.x - ctx.playerCenter.x, 0f, sampleXZ.z - ctx.playerCenter.z);
            float horizDist = delta.magnitude;
            // Columns closer than 0.3 m are also rejected with this message, although it speaks
            // only of the upper limit.
            if (horizDist < 0.3f || horizDist > columnHorizCap)
            {
                colReject = $"水平距离 {horizDist:F1}m 超出当前可攀爬范围（上限 {columnHorizCap:F1}m）";
                return false;
            }

            // The ray starts 1.4 m above the highest allowed surface and ends 0.6 m below the
            // lowest. With Center.y 0, a cap of 6 and a minimum of 0.48, it spans from 7.4 down
            // 7.52 m.
            float startY = ctx.maxSurfaceY + 1.4f;
            float dist = startY - columnMinSurfaceY + 0.6f;
            if (dist <= 0.2f) return false;

            RaycastHit[] hits = Physics.RaycastAll(
                new Vector3(sampleXZ.x, startY, sampleXZ.z),
                Vector3.down,
                dist,
                ctx.terrainMask,
                QueryTriggerInteraction.Ignore);

            if (hits == null || hits.Length == 0)
            {
                colReject = "该位置未检测到可站立岩台表面";
                return false;
            }

            bool colFound = false;
            // Hits are scored one by one in whatever order RaycastAll returns them, so order does
            // not affect which one wins.
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit hit = hits[i];
                float riseAbove = hit.point.y - ctx.playerCenter.y;
                // Surfaces are kept only inside the height window, below the player's ceiling less
                // 0.15 m, at or under lipMaxSlope, with 1.55 m of clear headroom, and more than
                // 2.4 m from any hazard.
                if (hit.point.y < columnMinSurfaceY || riseAbove > ctx.maxHeightCap) continue;
                if (ctx.playerCeilingY.HasValue && hit.point.y > ctx.playerCeilingY.Value - 0.15f) continue;

                float slopeDeg = Vector3.Angle(hit.normal, Vector3.up);
                if (slopeDeg > ctx.lipMaxSlope) continue;

                if (Physics.Raycast(hit.point + Vector3.up * 0.18f, Vector3.up, 1.55f, ctx.terrainMask, QueryTriggerInteraction.Ignore))
                    continue;

                bool nearHazard = false;
                for (int j = 0; j < ctx.hazards.Count; j++)
                {
                    // 5.76 is 2.4 squared, so any hazard within 2.4 m of the surface rejects it.
                    if ((ctx.hazards[j].Position - hit.point).sqrMagnitude <= 5.76f)
                    {
                        nearHazard = true;
                        break;
                    }
                }
                if (nearHazard) continue;

                // Outward points horizontally from the ledge toward the player. If the two
                // coincide horizontally, it points opposite the facing.
                Vector3 outward = new Vector3(ctx.playerCenter.x - hit.point.x, 0f, ctx.playerCenter.z - hit.point.z);
                if (outward.sqrMagnitude > 0.001f) outward.Normalize();
                else outward = -ctx.fwd;

                // The hover point starts 0.34 m out and 0.64 m up from the edge and is passed
                // through PushOutOfTerrain. It is later checked for climb-side visibility and a
                // clear segment from the head.
                Vector3 hover = TerrainClearanceHelper.PushOutOfTerrain(
                    hit.point + outward * 0.34f + Vector3.up * 0.64f,
                    hit.point + Vector3.up * 1.15f,
                    (outward + Vector3.up * 0.45f).normalized,
                    0.26f,
                    ctx.terrainMask);

                // 攀爬侧可见性过滤：排除被山体遮住的伪落脚表面
                if (!TerrainClearanceHelper.HasClimbSideVisibility(ctx.playerHead, outward, hover, ctx.terrainMask))
                    continue;

                // A clear sight line only raises the score (2.0 versus 0.4). It does not
                // disqualify the candidate.
                bool clearSight = TerrainClearanceHelper.IsSegmentUnobstructed(ctx.playerHead + Vector3.up * 0.08f, hover, ctx.terrainMask);

                Vector3 grab = hit.point + Vector3.up * 1.05f;
                Vector3 hand = TerrainClearanceHelper.PushOutOfTerrain(
                    hit.point + outward * 0.42f + Vector3.up * 0.30f,
                    hover,
                    outward,
                    0.18f,
                    ctx.terrainMask);

                // Facing is the cosine between the column direction and forward, so a ledge
                // straight ahead adds 3.8 and one to the side adds about 0.
                float facing = Vector3.Dot(delta.normalized, ctx.fwd);
                float soloRef = ctx.reach.RegularSoloClimbHeightMeters > 0.1f ? ctx.reach.RegularSoloClimbHeightMeters : ctx.reach.SoloClimbHeightMeters;
                // The sweet band starts at the larger of the preferred minimum and 72% of the
                // regular solo climb height, falling back to the total solo height when the
                // regular value is not above 0.1. With a regular height of 5, that gives a start
                // of at least 3.6 m.
                bool nearSweet = riseAbove >= Mathf.Max(ctx.reach.PreferredMinHeightMeters, soloRef * 0.72f) && riseAbove <= ctx.maxHeightCap;

                bool risky = riseAbove < ctx.reach.PreferredMinHeightMeters;
                // Ledges below the preferred minimum lose 5.8 points, but only in free search.
                // Preferred and nudged columns carry a bonus above 0.1 and are exempt.
                float riskPenalty = risky && preferredBonus <= 0.1f ? -5.8f : 0f;
                // 接近体感甜点时加分，偏离越远扣分越多
                float sweetSpot = nearSweet
                    ? 3.4f - Mathf.Abs(riseAbove - ctx.reach.SweetSpotHeightMeters) * 0.42f
                    : -Mathf.Abs(riseAbove - ctx.reach.SweetSpotHeightMeters) * 0.50f;
                // Example: a ledge straight ahead, in the sweet band 1 m off the sweet spot, in
                // clear sight, 3 m away at 20°. It scores 0 + 3.8 + 2.98 + 0 + 2.0 − 1.08 − 0.5 =
                // 7.2.
                float score = preferredBonus
                              + facing * 3.8f
                              + sweetSpot
                              + riskPenalty
                              + (clearSight ? 2.0f : 0.4f)
                              - horizDist * 0.36f
                              - slopeDeg * 0.025f;

                // A strictly greater score is needed to replace the winner, so on a tie the
                // candidate scored first keeps the spot.
                if (!foundAny || score > bestScore)
                {
                    winner = new HelpingLedgeCandidate
                    {
                        SurfacePos = hit.point,
                        SurfaceNormal = hit.normal.sqrMagnitude > 0.001f ? hit.normal.normalized : Vector3.up,
                        CompanionHoverPos = hover,
                        GrabPointPos = grab,
                        HandVisualPos = hand,
                        HeightAboveCenter = (float)Math.Round(riseAbove, 2),
                        HorizontalMeters = (float)Math.Round(horizDist, 2),
                        SlopeDeg = (float)Math.Round(slopeDeg, 0),
                        Direction = FormatRelativeDirectionZh(hit.point - ctx.playerCenter, ctx.fwd, ctx.right)
                    };
                    foundAny = true;
                    bestScore = score;
                    colFound = true;
                }
            }

            // Columns that had hits but none passed the filters get this generic reason.
            if (!colFound && string.IsNullOrEmpty(colReject))
                colReject = "该位置在可见攀爬侧无符合坡度/净空条件的岩台（或被山体遮挡）。";
            return colFound;
        }
    }
}

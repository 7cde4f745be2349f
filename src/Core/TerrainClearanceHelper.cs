/*
 * Keeps a planned companion position out of terrain colliders and tests whether paths between
 * points are clear, using Unity physics queries against a terrain layer mask. PushOutOfTerrain
 * first sweeps a sphere from an optional known-clear origin and then runs up to three
 * overlap-and-penetration passes that nudge the position outward. ComputeObstacleAvoidanceTarget
 * detects embedding or a blocked sweep and hands a detour point to PushOutOfTerrain.
 * HasClimbSideVisibility builds on IsSegmentUnobstructed, trying a direct line and then two
 * dog-leg routes. An overlap buffer and one hidden probe collider are static, so all calls share
 * them.
 */
using System;
using UnityEngine;

namespace PeakCompanion.Core
{
    /// <summary>
    /// Prevents the companion from being embedded in thin walls / props / meshes when crawling,
    /// by checking the terrain layers
    /// and pushing the planned position out along the best local normal.
    /// </summary>
    public static class TerrainClearanceHelper
    {
        /// <summary>
        /// Shared result buffer for overlap queries; overlaps past its 24 slots are not reported,
        /// so a crowded spot resolves only against the first 24 colliders.
        /// </summary>
        private static readonly Collider[] OverlapBuf = new Collider[24];

        /// <summary>
        /// Created lazily on first use and reused by every later call.
        /// </summary>
        private static GameObject _probeGo;
        private static SphereCollider _probeCollider;

        /// <summary>Layer mask used for terrain clearance checks.</summary>
        public static int GetTerrainMask()
        {
            try
            {
                return HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
            }
            catch
            {
                // Fixed fallback mask, used only when the layer lookup throws.
                return -5;
            }
        }

        private static SphereCollider EnsureProbeCollider(float radius)
        {
            // Unity's overloaded null check is also true for a destroyed collider, so a probe lost
            // this way is rebuilt.
            if (_probeCollider == null)
            {
                _probeGo = new GameObject("PeakCompanion_TerrainClearanceProbe");
                // Kept across scene loads and hidden from the hierarchy and from saving.
                UnityEngine.Object.DontDestroyOnLoad(_probeGo);
                _probeGo.hideFlags = HideFlags.HideAndDontSave;
                // When the named layer does not exist the probe stays on the default layer.
                int ign = LayerMask.NameToLayer("Ignore Raycast");
                if (ign >= 0)
                {
                    _probeGo.layer = ign;
                }

                _probeCollider = _probeGo.AddComponent<SphereCollider>();
                _probeCollider.isTrigger = true;
            }

            // The radius is reapplied on every call, with a floor of 0.05.
            _probeCollider.radius = Mathf.Max(0.05f, radius);
            return _probeCollider;
        }

        /// <summary>
        /// Pushes candidate position out if its small sphere overlaps terrain (walls, ledges, props).
        /// </summary>
        public static Vector3 PushOutOfTerrain(
            Vector3 desiredPos,
            Vector3? safeAirOrigin,
            Vector3 preferredOutNormal,
            float clearanceRadius,
            int terrainMask = -1)
        {
            // A mask of -1 is a sentinel meaning "use the terrain mask", so callers cannot pass -1
            // to mean all layers.
            int mask = terrainMask == -1 ? GetTerrainMask() : terrainMask;
            // For example 0.05 becomes 0.08 and 1.0 becomes 0.85.
            float r = Mathf.Clamp(clearanceRadius, 0.08f, 0.85f);
            Vector3 pos = desiredPos;
            Vector3 preferred = preferredOutNormal.sqrMagnitude > 1e-3f
                ? preferredOutNormal.normalized
                : Vector3.up;

            // Line from a known-good point (e.g. player head) avoids pierce that passes sphere test for a tiny moment.
            if (safeAirOrigin.HasValue)
            {
                Vector3 origin = safeAirOrigin.Value;
                Vector3 path = pos - origin;
                float pathLen = path.magnitude;
                // Paths of 0.04 or less skip the sweep.
                if (pathLen > 0.04f)
                {
                    // For example r = 0.3 gives a sweep radius of 0.216.
                    float castR = Mathf.Max(0.05f, r * 0.72f);
                    RaycastHit h;
                    if (Physics.SphereCast(origin, castR, path / pathLen, out h, pathLen, mask,
                        QueryTriggerInteraction.Ignore))
                    {
                        Vector3 n = h.normal.sqrMagnitude > 1e-3f ? h.normal.normalized : preferred;
                        // On a hit the position jumps to the near side of the blocker, r + 0.03
                        // off the surface.
                        pos = h.point + n * (r + 0.03f);
                    }
                }
            }

            SphereCollider probe = EnsureProbeCollider(r);

            // At most three passes, so the returned position can still overlap terrain.
            for (int iter = 0; iter < 3; iter++)
            {
                int n = Physics.OverlapSphereNonAlloc(
                    pos,
                    r,
                    OverlapBuf,
                    mask,
                    QueryTriggerInteraction.Ignore);
                if (n <= 0)
                {
                    break;
                }

                Vector3 accum = Vector3.zero;
                bool any = false;
                if (probe != null)
                {
                    _probeGo.transform.position = pos;
                    for (int i = 0; i < n; i++)
                    {
                        Collider ol = OverlapBuf[i];
                        if (ol == null || ol == probe)
                        {
                            continue;
                        }

                        try
                        {
                            // The overlapping collider is posed at its own transform, while the
                            // probe is tested at pos.
                            if (Physics.ComputePenetration(
                                probe,
                                pos,
                                Quaternion.identity,
                                ol,
                                ol.transform.position,
                                ol.transform.rotation,
                                out Vector3 dir,
                                out float dist))
                            {
                                if (dist > 5e-4f && dir.sqrMagnitude > 1e-3f)
                                {
                                    // Each overlap contributes its separation plus a 0.015 margin;
                                    // the pushes are summed.
                                    accum += dir.normalized * (dist + 0.015f);
                                    any = true;
                                }
                            }
                        }
                        catch
                        {
                            // ignore
                        }
                    }
                }

                if (any && accum.sqrMagnitude > 1e-5f)
                {
                    // For example two overlaps pushing 0.8 the same way sum to 1.63 and are capped
                    // at 1.2.
                    Vector3 push = Vector3.ClampMagnitude(accum, 1.2f);
                    pos += push;
                }
                else
                {
                    // No resolvable direction from solver — fall back to outward hint.
                    pos += preferred * (r * 0.55f);
                }
            }

            return pos;
        }

        /// <summary>True if some segment from head to hover clears terrain (side-of-wall / bramble in hover-step path).</summary>
        public static bool HasClimbSideVisibility(Vector3 playerHead, Vector3 outFromWallHint, Vector3 targetHoverPos,
            int terrainMask = -1)
        {
            int mask = terrainMask == -1 ? GetTerrainMask() : terrainMask;
            // The start is lifted 0.08 above the head and the direct line is tried first.
            if (IsSegmentUnobstructed(playerHead + Vector3.up * 0.08f, targetHoverPos, mask))
            {
                return true;
            }

            // Only the horizontal part of the hint is used; a near-vertical hint gives zero, so
            // the detours rise straight up.
            Vector3 outH = new Vector3(outFromWallHint.x, 0f, outFromWallHint.z);
            if (outH.sqrMagnitude > 1e-3f)
            {
                outH.Normalize();
            }
            else
            {
                outH = Vector3.zero;
            }

            // Two midpoints above the head, each higher and further out from the wall than the one
            // before.
            Vector3[] mids =
            {
                Vector3.up * 0.85f + outH * 0.45f,
                Vector3.up * 1.55f + outH * 0.65f
            };

            for (int i = 0; i < mids.Length; i++)
            {
                Vector3 mid = playerHead + mids[i];
                // A route counts only if both of its halves are clear.
                if (IsSegmentUnobstructed(playerHead + Vector3.up * 0.08f, mid, mask) &&
                    IsSegmentUnobstructed(mid, targetHoverPos, mask))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>True if the segment does not hit terrain (short ends trimmed).</summary>
        public static bool IsSegmentUnobstructed(Vector3 from, Vector3 to, int terrainMask = -1)
        {
            int mask = terrainMask == -1 ? GetTerrainMask() : terrainMask;
            Vector3 delta = to - from;
            float len = delta.magnitude;
            // Segments of 0.12 or less count as clear, and the ray stops 0.12 short of the end
            // point, so a hit right at the target is ignored.
            if (len <= 0.12f)
            {
                return true;
            }

            return !Physics.Raycast(from, delta / len, len - 0.12f, mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Steers climb movement toward the player when the body would clip into walls (e.g. boring cross-through-sphere path).
        /// </summary>
        public static Vector3 ComputeObstacleAvoidanceTarget(
            Vector3 currentPos,
            Vector3 finalTargetPos,
            Vector3 playerHead,
            float bodyRadius = 0.24f,
            int terrainMask = -1)
        {
            int mask = terrainMask == -1 ? GetTerrainMask() : terrainMask;
            float sr = Mathf.Clamp(bodyRadius, 0.1f, 0.55f);
            // The embedding test uses 85% of the radius, so light surface contact does not count.
            if (Physics.CheckSphere(currentPos, sr * 0.85f, mask,
                    QueryTriggerInteraction.Ignore))
            {
                Vector3 awayHead = playerHead - currentPos;
                // Points toward the head, tilted up; a head level with the body gives about (0.91,
                // 0.41, 0) along that axis.
                Vector3 awayDir = awayHead.sqrMagnitude > 0.01f
                    ? (awayHead.normalized + Vector3.up * 0.45f).normalized
                    : Vector3.up;
                // Steps 0.45 toward the head and pushes out with the head as the clear origin and
                // 0.1 extra clearance.
                return PushOutOfTerrain(
                    currentPos + awayDir * 0.45f,
                    playerHead,
                    awayDir,
                    sr + 0.1f,
                    mask);
            }

            Vector3 delta = finalTargetPos - currentPos;
            float dist = delta.magnitude;
            // Targets within 0.45 are returned as they are, without a sweep.
            if (dist <= 0.45f)
            {
                return finalTargetPos;
            }

            // The sweep ends 0.2 short of the target, so contact right at the target end does not
            // trigger a detour.
            if (!Physics.SphereCast(
                    currentPos,
                    sr,
                    delta / dist,
                    out RaycastHit h,
                    dist - 0.2f,
                    mask,
                    QueryTriggerInteraction.Ignore))
            {
                return finalTargetPos;
            }

            Vector3 n = h.normal.sqrMagnitude > 1e-3f ? h.normal.normalized : Vector3.up;
            Vector3 awayPlayer = playerHead - h.point;
            awayPlayer.y = 0f;
            // A normal facing away from the player horizontally is bent toward the player so the
            // detour stays on the player's side.
            if (awayPlayer.sqrMagnitude > 0.01f && Vector3.Dot(n, awayPlayer.normalized) < 0f)
            {
                n = (n + awayPlayer.normalized * 0.8f).normalized;
            }

            // The detour point is 0.95 off the hit surface and 0.75 up, then pushed out with the
            // current position as the clear origin.
            return PushOutOfTerrain(h.point + n * 0.95f + Vector3.up * 0.75f, currentPos, n, sr + 0.08f, mask);
        }
    }
}

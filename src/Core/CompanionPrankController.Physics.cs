/*
 * Works out where a companion should stand and how fast it must throw a prank item so the arc
 * reaches a target character without hitting scenery. TryFindClearVantageAndArc first lifts the
 * anchor through ResolveSafeThrowBaseAnchor, then builds a list of candidate vantage points. For
 * each vantage it can reach, it asks TryPredictClearHitArc for a launch velocity; that method
 * tries seven flight-time profiles, samples the resulting parabola or drag-integrated path in
 * steps, and tests every step with IsArcSegmentObstructed. All the sweeps filter colliders through
 * IsIgnoredPrankCollider. TrySetItemKinematicNetworked switches an item's kinematic state over the
 * network when it can.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace PeakCompanion.Core
{
    public sealed partial class CompanionPrankController
    {
        /// <summary>
        /// Raises a throw anchor that sits too close to the ground. A ray starts 0.30 above rawPos
        /// and looks 1.45 down for the first valid surface. If rawPos is less than 0.98 above that
        /// surface, the anchor is lifted toward ground+1.05, capped by any ceiling 0.30 short.
        /// Example: ground at y=0 and rawPos y=0.2 give maxLift 0.85. A ceiling 0.6 away gives a
        /// lift of 0.3 and a new y of 0.5; with no ceiling, y becomes 1.05. Lifts of 0.05 or less,
        /// missing ground and exceptions all return rawPos unchanged.
        /// </summary>
        private Vector3 ResolveSafeThrowBaseAnchor(Vector3 rawPos, Item projectileItem, Character target)
        {
            try
            {
                int mask = GetPrankObstacleMask(projectileItem);
                // NaN means no ground was found, which skips the lift entirely.
                float groundY = float.NaN;
                RaycastHit[] downHits = Physics.RaycastAll(rawPos + Vector3.up * 0.30f, Vector3.down, 1.45f, mask, QueryTriggerInteraction.Ignore);
                if (downHits != null && downHits.Length > 0)
                {
                    // RaycastAll returns hits in no particular order, so they are sorted to take
                    // the nearest valid surface.
                    Array.Sort(downHits, (a, b) => a.distance.CompareTo(b.distance));
                    for (int i = 0; i < downHits.Length; i++)
                    {
                        Collider col = downHits[i].collider;
                        if (col == null || col.isTrigger || IsIgnoredPrankCollider(col, projectileItem, true)) continue;
                        // Character colliders are skipped so that a player standing underneath is
                        // not treated as ground.
                        if (col.GetComponentInParent<Character>() != null) continue;
                        groundY = downHits[i].point.y;
                        break;
                    }
                }

                if (!float.IsNaN(groundY) && rawPos.y < groundY + 0.98f)
                {
                    float maxLift = (groundY + 1.05f) - rawPos.y;
                    float actualLift = maxLift;
                    RaycastHit[] upHits = Physics.RaycastAll(rawPos + Vector3.up * 0.10f, Vector3.up, maxLift + 0.35f, mask, QueryTriggerInteraction.Ignore);
                    if (upHits != null && upHits.Length > 0)
                    {
                        Array.Sort(upHits, (a, b) => a.distance.CompareTo(b.distance));
                        for (int i = 0; i < upHits.Length; i++)
                        {
                            Collider col = upHits[i].collider;
                            if (col == null || col.isTrigger || IsIgnoredPrankCollider(col, projectileItem, true)) continue;
                            if (col.GetComponentInParent<Character>() != null) continue;
                            // The upward ray starts 0.10 above rawPos, and 0.30 is kept clear
                            // below the first blocker; a blocker closer than that yields no lift.
                            actualLift = Mathf.Max(0f, upHits[i].distance - 0.30f);
                            break;
                        }
                    }
                    if (actualLift > 0.05f) return new Vector3(rawPos.x, rawPos.y + Mathf.Min(maxLift, actualLift), rawPos.z);
                }
            }
            catch { }
            return rawPos;
        }

        /// <summary>
        /// Picks the first vantage point and launch velocity whose arc reaches the target. The out
        /// values hold defaults, with a generic obstacle reason, until a candidate succeeds.
        /// </summary>
        private bool TryFindClearVantageAndArc(
            Vector3 baseAnchorPos, Character target, Item projectileItem, string itemKind,
            out Vector3 chosenVantagePos, out Vector3 bestLaunchPos, out Vector3 bestVel, out float bestFlightTime, out string blockReason)
        {
            chosenVantagePos = baseAnchorPos;
            bestLaunchPos = baseAnchorPos;
            bestVel = Vector3.zero;
            bestFlightTime = 0.5f;
            blockReason = "障碍物";

            if (target == null || target.data == null)
            {
                blockReason = "目标失效";
                return false;
            }

            Vector3 safeBaseAnchor = ResolveSafeThrowBaseAnchor(baseAnchorPos, projectileItem, target);
            // The aim point sits between the target's center and head: 42% of the way up for
            // frisbees, 52% for everything else.
            Vector3 targetMidPos = Vector3.Lerp(target.Center, target.Head, itemKind == "frisbee" ? 0.42f : 0.52f);
            Vector3 toTargetFlat = targetMidPos - safeBaseAnchor;
            toTargetFlat.y = 0f;
            float dFlat = toTargetFlat.magnitude;
            // When the target is almost straight above or below (under 0.05 m apart horizontally),
            // world forward stands in for the throw direction.
            Vector3 forwardDir = dFlat > 0.05f ? toTargetFlat / dFlat : Vector3.forward;
            Vector3 sideDir = Vector3.Cross(Vector3.up, forwardDir).normalized;

            float minEffectiveDistance = ResolveMinEffectiveThrowDistance(projectileItem, itemKind);
            List<Vector3> vantageOffsets = new List<Vector3>(18);

            // When the target is closer than the item's minimum effective distance, seven back-off
            // and side positions go first so they are tried before the base ones. Example: a
            // minimum of 3 and dFlat 1 give backOffD 2.9 and backOffD2 4.2, both inside their
            // clamps.
            if (dFlat < minEffectiveDistance)
            {
                float backOffD = Mathf.Clamp((minEffectiveDistance + 0.9f) - dFlat, 1.4f, 5.2f);
                float backOffD2 = Mathf.Clamp((minEffectiveDistance + 2.2f) - dFlat, 2.4f, 6.4f);
                vantageOffsets.Add(safeBaseAnchor - forwardDir * backOffD + Vector3.up * 0.25f);
                vantageOffsets.Add(safeBaseAnchor - forwardDir * backOffD + sideDir * 1.65f + Vector3.up * 0.35f);
                vantageOffsets.Add(safeBaseAnchor - forwardDir * backOffD - sideDir * 1.65f + Vector3.up * 0.35f);
                vantageOffsets.Add(safeBaseAnchor - forwardDir * backOffD2 + Vector3.up * 0.45f);
                vantageOffsets.Add(safeBaseAnchor - forwardDir * backOffD + Vector3.up * 1.05f);
                vantageOffsets.Add(safeBaseAnchor + sideDir * (minEffectiveDistance * 0.85f) + Vector3.up * 0.35f);
                vantageOffsets.Add(safeBaseAnchor - sideDir * (minEffectiveDistance * 0.85f) + Vector3.up * 0.35f);
            }

            // These eight base positions are always added, so the list holds 8 or 15 entries.
            vantageOffsets.Add(safeBaseAnchor);
            vantageOffsets.Add(safeBaseAnchor + Vector3.up * 0.95f);
            vantageOffsets.Add(safeBaseAnchor + Vector3.up * 1.95f);
            vantageOffsets.Add(safeBaseAnchor + sideDir * 1.55f + Vector3.up * 0.55f);
            vantageOffsets.Add(safeBaseAnchor - sideDir * 1.55f + Vector3.up * 0.55f);
            vantageOffsets.Add(safeBaseAnchor + forwardDir * 1.65f + Vector3.up * 0.75f);
            vantageOffsets.Add(safeBaseAnchor + sideDir * 2.35f + Vector3.up * 1.15f);
            vantageOffsets.Add(safeBaseAnchor - sideDir * 2.35f + Vector3.up * 1.15f);

            // The reachability check uses 75% of the projectile's sweep radius, clamped to
            // 0.14–0.22.
            float baseCheckRadius = Mathf.Clamp(MeasureProjectileSweepRadius(projectileItem, itemKind) * 0.75f, 0.14f, 0.22f);

            // The first pass requires knockdown speed and the second relaxes it. A vantage that
            // reaches knockdown speed anywhere in the list therefore beats a relaxed success at an
            // earlier vantage.
            for (int pass = 0; pass < 2; pass++)
            {
                bool enforceKnockdownSpeed = pass == 0;
                for (int i = 0; i < vantageOffsets.Count; i++)
                {
                    Vector3 candVantage = vantageOffsets[i];
                    // Vantages more than 0.2 m from the anchor must be reachable from it by a
                    // sphere sweep, which keeps the thrower from picking a spot behind a wall.
                    if ((candVantage - safeBaseAnchor).sqrMagnitude > 0.04f &&
                        HasSolidObstacleBetween(safeBaseAnchor, candVantage, baseCheckRadius, projectileItem, target))
                    {
                        continue;
                    }

                    Vector3 toTarget = targetMidPos - candVantage;
                    Vector3 launchDir = toTarget.sqrMagnitude > 0.01f ? toTarget.normalized : forwardDir;
                    // The throw starts 0.44 toward the target and 0.14 up from the vantage,
                    // roughly where a hand would release it.
                    Vector3 launchPos = candVantage + launchDir * 0.44f + Vector3.up * 0.14f;
                    if (TryPredictClearHitArc(launchPos, target, projectileItem, itemKind, out Vector3 predVel, out float predFlightTime, out string subBlockReason, null, enforceKnockdownSpeed))
                    {
                        chosenVantagePos = candVantage;
                        bestLaunchPos = launchPos;
                        bestVel = predVel;
                        bestFlightTime = predFlightTime;
                        blockReason = string.Empty;
                        return true;
                    }
                    // The last non-empty sub-reason is kept, so a failure reports the most recent
                    // specific cause.
                    if (!string.IsNullOrEmpty(subBlockReason))
                    {
                        blockReason = subBlockReason;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Tests one sampled step of an arc. It returns true only when the first relevant collider
        /// belongs to something other than the target. When the target is met first, it sets
        /// hitTarget and returns false so the caller can accept the arc.
        /// </summary>
        private bool IsArcSegmentObstructed(
            Vector3 prevPos,
            Vector3 nextPos,
            float sweepRadius,
            int solidMask,
            Item projectileItem,
            Character target,
            out bool hitTarget,
            out string blockReason)
        {
            hitTarget = false;
            blockReason = string.Empty;

            Vector3 delta = nextPos - prevPos;
            float segDist = delta.magnitude;
            // Segments shorter than 0.001 skip both casts but still get the endpoint overlap check
            // below.
            if (segDist > 0.001f)
            {
                Vector3 dir = delta / segDist;
                RaycastHit[] sphereHits = Physics.SphereCastAll(prevPos, sweepRadius, dir, segDist, solidMask, QueryTriggerInteraction.Ignore);
                if (sphereHits != null && sphereHits.Length > 0)
                {
                    Array.Sort(sphereHits, (x, y) => x.distance.CompareTo(y.distance));
                    for (int i = 0; i < sphereHits.Length; i++)
                    {
                        Collider col = sphereHits[i].collider;
                        if (col == null || col.isTrigger || IsIgnoredPrankCollider(col, projectileItem, true)) continue;
                        if (col.GetComponentInParent<Character>() == target)
                        {
                            hitTarget = true;
                            return false;
                        }
                        // The block reason is the collider's name, or a terrain fallback label
                        // when the name is blank.
                        blockReason = string.IsNullOrWhiteSpace(col.name) ? "地形障碍" : col.name;
                        return true;
                    }
                }

                // A thin ray along the same centerline follows the sphere sweep as a second check
                // on the segment.
                RaycastHit[] rayHits = Physics.RaycastAll(prevPos, dir, segDist, solidMask, QueryTriggerInteraction.Ignore);
                if (rayHits != null && rayHits.Length > 0)
                {
                    Array.Sort(rayHits, (x, y) => x.distance.CompareTo(y.distance));
                    for (int i = 0; i < rayHits.Length; i++)
                    {
                        Collider col = rayHits[i].collider;
                        if (col == null || col.isTrigger || IsIgnoredPrankCollider(col, projectileItem, true)) continue;
                        if (col.GetComponentInParent<Character>() == target)
                        {
                            hitTarget = true;
                            return false;
                        }
                        blockReason = string.IsNullOrWhiteSpace(col.name) ? "地形障碍" : col.name;
                        return true;
                    }
                }
            }

            // The endpoint overlap uses 85% of the sweep radius. Because the loop keeps going
            // after recording a blocker, the target's collider anywhere in the overlap still
            // counts as a hit.
            Collider[] nearHits = Physics.OverlapSphere(nextPos, sweepRadius * 0.85f, solidMask, QueryTriggerInteraction.Ignore);
            if (nearHits != null && nearHits.Length > 0)
            {
                string nearBlock = null;
                for (int i = 0; i < nearHits.Length; i++)
                {
                    Collider col = nearHits[i];
                    if (col == null || col.isTrigger || IsIgnoredPrankCollider(col, projectileItem, true)) continue;
                    if (col.GetComponentInParent<Character>() == target)
                    {
                        hitTarget = true;
                        return false;
                    }
                    nearBlock ??= string.IsNullOrWhiteSpace(col.name) ? "地形障碍" : col.name;
                }

                if (nearBlock != null)
                {
                    blockReason = nearBlock;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Steps a projectile with semi-implicit Euler. Each step adds gravity, then scales
        /// velocity by 1−drag·dt clamped to 0–1, then moves the position. Example: ft 0.8 and 16
        /// steps give dt 0.05, and with drag 2 the velocity keeps 90% each step. A steps value of 0
        /// or less runs no iterations and returns launchPos. TryPredictClearHitArc integrates its
        /// drag path the same way, so the corrected velocity is checked along the path it was tuned
        /// on.
        /// </summary>
        private static Vector3 SimulateDragArcEndpoint(Vector3 launchPos, Vector3 v0, Vector3 g, float drag, float ft, int steps)
        {
            Vector3 p = launchPos;
            Vector3 v = v0;
            float dt = ft / Mathf.Max(1, steps);
            for (int step = 0; step < steps; step++)
            {
                v = v + g * dt;
                if (drag > 0.001f)
                {
                    v = v * Mathf.Clamp01(1f - drag * dt);
                }
                p = p + v * dt;
            }
            return p;
        }

        /// <summary>
        /// Solves for a launch velocity that hits the target within range 0.45–26 m and speed
        /// limits, trying seven flight-time profiles from fastest to slowest. The first profile
        /// whose sampled arc is not blocked is returned. When an aim override is given and strict
        /// knockdown speed fails, the search repeats once with the relaxed speed floor.
        /// </summary>
        private bool TryPredictClearHitArc(
            Vector3 launchPos,
            Character target,
            Item projectileItem,
            string itemKind,
            out Vector3 bestVel,
            out float bestFlightTime,
            out string blockReason,
            Vector3? aimPosOverride = null,
            bool enforceKnockdownSpeed = true)
        {
            bestVel = Vector3.zero;
            bestFlightTime = 0.5f;
            blockReason = "障碍物";

            if (target == null || target.data == null)
            {
                blockReason = "目标无效";
                return false;
            }

            int solidMask = GetPrankObstacleMask(projectileItem);
            float sweepRadius = MeasureProjectileSweepRadius(projectileItem, itemKind);
            if (IsLaunchOriginBlocked(launchPos, sweepRadius, solidMask, projectileItem, target, out string launchBlockReason))
            {
                blockReason = launchBlockReason;
                return false;
            }

            Vector3 aimPos = aimPosOverride ?? Vector3.Lerp(target.Center, target.Head, itemKind == "frisbee" ? 0.42f : 0.52f);
            Vector3 targetVel = target.data.avarageVelocity;
            // Target lead uses its average velocity, with the vertical part scaled to 18% and the
            // total capped at 6.5 m/s.
            Vector3 moveHint = new Vector3(targetVel.x, targetVel.y * 0.18f, targetVel.z);
            if (moveHint.magnitude > 6.5f)
            {
                moveHint = moveHint.normalized * 6.5f;
            }

            float distToTarget = Vector3.Distance(launchPos, aimPos);
            if (distToTarget < 0.45f || distToTarget > 26f)
            {
                blockReason = distToTarget < 0.45f ? "距离过近" : "超出射程";
                return false;
            }

            // The relaxed pass replaces the item-specific knockdown speed with a flat floor of
            // 5.0.
            float minKnockdown = enforceKnockdownSpeed ? ResolveMinKnockdownSpeed(projectileItem, itemKind) : 5.0f;

            // Drag comes from the rigidbody's linear damping clamped to 0–3, and compensation runs
            // only above 0.01.
            float projDrag = projectileItem != null && projectileItem.rig != null
                ? Mathf.Clamp(projectileItem.rig.linearDamping, 0f, 3f)
                : 0f;
            bool useDragCompensation = projDrag > 0.01f;

            // Flight time is distance divided by a profile's denominator, clamped to that
            // profile's min and max. Example at 10 m: profile 0 gives 10/26.5 = 0.377 s, inside
            // 0.07–0.65, and profile 6 gives 10/6.8 = 1.47 s, inside 0.48–1.95.
            float[] speedDenoms = new float[]
            {
                26.5f,
                23.0f,
                19.5f,
                16.0f,
                12.5f,
                9.2f,
                6.8f
            };

            float[] timeMinFactors = new float[]
            {
                0.07f,
                0.08f,
                0.11f,
                0.15f,
                0.22f,
                0.34f,
                0.48f
            };

            float[] timeMaxFactors = new float[]
            {
                0.65f,
                0.72f,
                0.90f,
                1.12f,
                1.38f,
                1.65f,
                1.95f
            };

            // Frisbees fall with 45% of normal gravity, which flattens their predicted arc.
            Vector3 effectiveGravity = itemKind == "frisbee" ? Physics.gravity * 0.45f : Physics.gravity;

            // Long throws over 8 m are sampled in 22 steps instead of 16.
            int steps = distToTarget > 8f ? 22 : 16;

            for (int i = 0; i < speedDenoms.Length; i++)
            {
                float flightTime = Mathf.Clamp(distToTarget / speedDenoms[i], timeMinFactors[i], timeMaxFactors[i]);

                // Lead is the motion hint times flightTime·0.18, capped at 0.20. Example: 0.6 s
                // gives a factor of 0.108, so a target moving at 5 m/s is led by 0.54 m. An aim
                // override disables lead.
                Vector3 fixedAimPos = aimPosOverride.HasValue ? aimPos : (aimPos + moveHint * Mathf.Clamp(flightTime * 0.18f, 0f, 0.20f));

                // This closed-form ballistic solve makes a drag-free parabola pass through the aim
                // point at exactly flightTime.
                Vector3 requiredVel = (fixedAimPos - launchPos - 0.5f * effectiveGravity * (flightTime * flightTime)) / flightTime;

                if (useDragCompensation)
                {
                    Vector3 simulatedEndpoint = SimulateDragArcEndpoint(launchPos, requiredVel, effectiveGravity, projDrag, flightTime, steps);
                    // One correction step adds the drag simulation's miss, divided by flight time
                    // (at least 0.08), to the velocity; it is a single adjustment and does not
                    // iterate.
                    requiredVel += (fixedAimPos - simulatedEndpoint) / Mathf.Max(0.08f, flightTime);
                }

                float requiredSpeed = requiredVel.magnitude;
                // Speeds above 28.5 are rejected too, but only a too-slow speed overwrites the
                // reason.
                if (requiredSpeed < minKnockdown || requiredSpeed > 28.5f)
                {
                    if (requiredSpeed < minKnockdown)
                    {
                        blockReason = "初速不足";
                    }
                    continue;
                }

                bool segmentBlocked = false;
                bool hitTarget = false;
                Vector3 segManualPrev = launchPos;
                Vector3 segManualVel = requiredVel;
                float segDt = flightTime / steps;

                for (int step = 1; step <= steps; step++)
                {
                    Vector3 nextPos;
                    if (useDragCompensation)
                    {
                        segManualVel = segManualVel + effectiveGravity * segDt;
                        segManualVel = segManualVel * Mathf.Clamp01(1f - projDrag * segDt);
                        nextPos = segManualPrev + segManualVel * segDt;
                    }
                    else
                    {
                        float t = flightTime * ((float)step / steps);
                        nextPos = launchPos + requiredVel * t + 0.5f * effectiveGravity * (t * t);
                    }

                    if (IsArcSegmentObstructed(segManualPrev, nextPos, sweepRadius, solidMask, projectileItem, target, out bool segHitTarget, out string segBlockReason))
                    {
                        blockReason = segBlockReason;
                        segmentBlocked = true;
                        break;
                    }

                    // Long non-frisbee throws get a second, thinner sweep 0.16 lower on the middle
                    // steps. A block there rejects the arc unless that lower sweep found the
                    // target.
                    if (!segHitTarget && itemKind != "frisbee" && distToTarget > 6f && step >= 2 && step <= steps - 2)
                    {
                        Vector3 extraDown = Vector3.down * 0.16f;
                        if (IsArcSegmentObstructed(segManualPrev + extraDown, nextPos + extraDown, sweepRadius * 0.78f, solidMask, projectileItem, target, out bool thickHitTarget, out string thickBlockReason))
                        {
                            if (!thickHitTarget)
                            {
                                blockReason = thickBlockReason;
                                segmentBlocked = true;
                                break;
                            }
                        }
                    }

                    // Reaching the target ends the sampling early and the arc is accepted.
                    if (segHitTarget)
                    {
                        hitTarget = true;
                        break;
                    }

                    segManualPrev = nextPos;
                }

                // An arc that finishes every step without a block is accepted even when no step
                // touched the target.
                if (!hitTarget && segmentBlocked)
                {
                    continue;
                }

                bestVel = requiredVel;
                bestFlightTime = flightTime;
                blockReason = string.Empty;
                return true;
            }

            if (enforceKnockdownSpeed && aimPosOverride.HasValue)
            {
                // Passing false stops this from recursing more than one level.
                return TryPredictClearHitArc(launchPos, target, projectileItem, itemKind, out bestVel, out bestFlightTime, out blockReason, aimPosOverride, false);
            }

            return false;
        }

        /// <summary>
        /// Reports whether anything solid overlaps the launch point within the sweep radius. The
        /// target's own colliders and ignored colliders do not count, and an exception counts as
        /// not blocked.
        /// </summary>
        private bool IsLaunchOriginBlocked(Vector3 launchPos, float radius, int solidMask, Item projectileItem, Character target, out string blockReason)
        {
            blockReason = string.Empty;
            try
            {
                Collider[] hits = Physics.OverlapSphere(launchPos, radius, solidMask, QueryTriggerInteraction.Ignore);
                if (hits == null) return false;
                for (int i = 0; i < hits.Length; i++)
                {
                    Collider col = hits[i];
                    if (col == null || col.isTrigger || IsIgnoredPrankCollider(col, projectileItem, true)) continue;
                    if (target != null && col.GetComponentInParent<Character>() == target) continue;
                    blockReason = string.IsNullOrWhiteSpace(col.name) ? "近身障碍" : col.name;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Sphere-sweeps between two points and returns true on the first solid collider that is
        /// neither ignored nor the target's. Hits need no sorting because any single blocker is
        /// enough. Gaps under 0.05 m and exceptions both count as clear.
        /// </summary>
        private bool HasSolidObstacleBetween(Vector3 from, Vector3 to, float radius, Item projectileItem, Character target)
        {
            Vector3 delta = to - from;
            float dist = delta.magnitude;
            if (dist < 0.05f) return false;
            try
            {
                int mask = GetPrankObstacleMask(projectileItem);
                RaycastHit[] hits = Physics.SphereCastAll(from, radius, delta / dist, dist, mask, QueryTriggerInteraction.Ignore);
                if (hits == null) return false;
                for (int i = 0; i < hits.Length; i++)
                {
                    Collider col = hits[i].collider;
                    if (col == null || col.isTrigger || IsIgnoredPrankCollider(col, projectileItem, true)) continue;
                    if (target != null && col.GetComponentInParent<Character>() == target) continue;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Decides which colliders the throw checks should look past. These are the projectile's
        /// hierarchy, the companion controller's hierarchy and its stun physics body, the hit
        /// trigger object and the ignored fake-item source. When requested, ground items other than
        /// backpacks are skipped as well. A null collider counts as ignored.
        /// </summary>
        private bool IsIgnoredPrankCollider(Collider col, Item projectileItem, bool ignoreLooseGroundItems = false)
        {
            if (col == null) return true;

            Transform colTf = col.transform;
            if (projectileItem != null)
            {
                if (colTf == projectileItem.transform || colTf.IsChildOf(projectileItem.transform))
                {
                    return true;
                }
            }

            if (_controller != null)
            {
                if (colTf == _controller.transform || colTf.IsChildOf(_controller.transform))
                {
                    return true;
                }
            }

            Transform bodyTf = _controller != null ? _controller.StunPhysicsBodyTransform : null;
            if (bodyTf != null)
            {
                if (colTf == bodyTf || colTf.IsChildOf(bodyTf))
                {
                    return true;
                }
            }

            if (_hitTriggerGo != null)
            {
                if (colTf == _hitTriggerGo.transform || colTf.IsChildOf(_hitTriggerGo.transform))
                {
                    return true;
                }
            }

            if (_ignoredSourceFakeTf != null)
            {
                if (colTf == _ignoredSourceFakeTf || colTf.IsChildOf(_ignoredSourceFakeTf))
                {
                    return true;
                }
            }

            if (ignoreLooseGroundItems)
            {
                try
                {
                    Item item = col.GetComponentInParent<Item>();
                    // A backpack lying on the ground still counts as an obstacle; a failed lookup
                    // leaves the collider counted.
                    if (item != null && item.itemState == ItemState.Ground && !(item is Backpack))
                    {
                        return true;
                    }
                }
                catch { }
            }

            return false;
        }

        /// <summary>
        /// With a photonView, an RPC sends the kinematic state, position and rotation to all
        /// clients, the sender included. The local fallback runs only when there is no photonView
        /// or the RPC call throws, and any exception in that fallback is swallowed.
        /// </summary>
        private static void TrySetItemKinematicNetworked(Item item, bool kinematic, Vector3 pos, Quaternion rot)
        {
            if (item == null) return;
            try
            {
                if (item.photonView != null)
                {
                    item.photonView.RPC("SetKinematicRPC", RpcTarget.All, kinematic, pos, rot);
                    return;
                }
            }
            catch { }

            try
            {
                item.SetKinematic(kinematic);
                item.transform.position = pos;
                item.transform.rotation = rot;
            }
            catch { }
        }
    }
}

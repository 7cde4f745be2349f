/*
 * Estimates whether a character's current fall will be lethal. Evaluate reads the ascent damage
 * multipliers, parachute or glider state and invincibility, sums the character's permanent status,
 * and raycasts down for ground clearance. It returns non-lethal early for protected states or
 * drops of 1.2 m or less; otherwise SimulateFallPhysics steps a velocity model over that clearance
 * to get fall time and impact speed, which become predicted injury. Game members are read through
 * cached reflection fields and Harmony-built delegates, each read guarded so that a missing member
 * or exception falls back to a default.
 */
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace PeakCompanion.Core;

/// <summary>
/// Predicts whether the current airborne segment will deal lethal accumulated fall damage (mirrors
/// <c>CharacterMovement.FallDamageUpdate</c> without reflecting into private methods on that type).
/// </summary>
public static class FallLethalityEstimator
{
    /// <summary>
    /// Used both as the raycast length and as the clearance reported when nothing is hit, so
    /// missing ground reads as a 150 m drop.
    /// </summary>
    private const float MaxRayDistance = 150f;
    /// <summary>
    /// Used when the fallDamageTime field is missing, unreadable or not above 0.1.
    /// </summary>
    private const float DefaultFallDamageTime = 1.5f;
    /// <summary>
    /// Subtracted from the simulated fall time before it is compared with fallDamageTime.
    /// </summary>
    private const float NonJumpFallTimeOffset = 0.125f;

    /// <summary>
    /// Resolved once when the type initialises. A field is null if its name is absent, and every
    /// reader checks for null before use.
    /// </summary>
    private static readonly System.Reflection.FieldInfo FallDamageTimeField =
        typeof(CharacterMovement).GetField("fallDamageTime", System.Reflection.BindingFlags.Instance |
                                                             System.Reflection.BindingFlags.Public |
                                                             System.Reflection.BindingFlags.NonPublic);

    private static readonly System.Reflection.FieldInfo FallDamageCapField =
        typeof(CharacterMovement).GetField("fallDamageCap", System.Reflection.BindingFlags.Instance |
                                                            System.Reflection.BindingFlags.Public |
                                                            System.Reflection.BindingFlags.NonPublic);

    private static readonly System.Reflection.FieldInfo FallDamageCapEndTimeField =
        typeof(CharacterMovement).GetField("fallDamageCapEndTime", System.Reflection.BindingFlags.Instance |
                                                                   System.Reflection.BindingFlags.Public |
                                                                   System.Reflection.BindingFlags.NonPublic);

    internal static readonly System.Reflection.FieldInfo IsInvincibleField =
        typeof(CharacterData).GetField("isInvincible", System.Reflection.BindingFlags.Instance |
                                                       System.Reflection.BindingFlags.Public |
                                                       System.Reflection.BindingFlags.NonPublic);

    /// <summary>
    /// Built once; a delegate is null when the method cannot be found, and the public wrappers then
    /// return their fallback.
    /// </summary>
    private static readonly System.Func<Character, bool> HasMeaningfulTempStatusesInvoker =
        BuildCharBoolInvoker("HasMeaningfulTempStatuses");

    private static readonly System.Func<Character, bool> NobodyIsAliveInvoker =
        BuildCharBoolInvoker("NobodyIsAlive");

    /// <summary>
    /// The outcome starts with a multiplier of 1 and IsLethal false, so a null character or null
    /// data yields a harmless, non-lethal result.
    /// </summary>
    public static FallRiskAssessment Evaluate(Character ch, bool companionHasGlider = false)
    {
        var outcome = new FallRiskAssessment { FallDamageMultiplier = 1f };

        if (ch == null || ch.data == null)
            return outcome;

        try
        {
            outcome.Ascent = Ascents.currentAscent;
        }
        catch
        {
        }

        float etcMul = 1f;
        try
        {
            // Negative multipliers clamp to 0, which then triggers the early non-lethal return. If
            // reading throws, the fall multiplier resets to 1 and etcMul keeps its initial 1.
            outcome.FallDamageMultiplier = Mathf.Max(0f, Ascents.fallDamageMultiplier);
            etcMul = Mathf.Max(0f, Ascents.etcDamageMultiplier);
        }
        catch
        {
            outcome.FallDamageMultiplier = 1f;
        }

        try
        {
            // A glider reported by the companion counts the same as the character's own parachute.
            outcome.HasParachute = ch.data.hasParachute || companionHasGlider;
        }
        catch
        {
            outcome.HasParachute = companionHasGlider;
        }

        bool invincible = false;
        try
        {
            if (IsInvincibleField != null)
            {
                object v = IsInvincibleField.GetValue(ch.data);
                if (v is bool b)
                    invincible = b;
            }
        }
        catch
        {
        }

        // Computed before any early return, so these values are reported even for falls judged
        // safe.
        outcome.PermanentStatusSum = ComputePermanentStatusSum(ch);
        outcome.GroundClearanceMeters = MeasureGroundClearance(ch, out bool hitGround);
        outcome.HitGround = hitGround;

        // In these safe cases no fall damage is added, so the projected sum equals the current
        // permanent sum.
        if (invincible || outcome.HasParachute || outcome.FallDamageMultiplier <= 0.001f ||
            etcMul <= 0.001f || outcome.GroundClearanceMeters <= 1.2f)
        {
            outcome.ProjectedPermanentSum = outcome.PermanentStatusSum;
            outcome.IsLethal = false;
            return outcome;
        }

        SimulateFallPhysics(ch, outcome.GroundClearanceMeters, out float totalSeconds, out float impactSpeed,
            out float fallDamageTime);
        outcome.EstimatedFallSeconds = totalSeconds;
        outcome.EstimatedImpactSpeed = impactSpeed;

        // For example, a simulated 2.0 s fall counts as 1.875 s of accumulated time.
        float accumulateSeconds = Mathf.Max(0f, totalSeconds - NonJumpFallTimeOffset);

        float predictedInjury = 0f;
        // Damage starts only once accumulated time exceeds fallDamageTime, which is 1.5 s by
        // default.
        if (accumulateSeconds > fallDamageTime)
        {
            // Worked example: with fallDamageTime 1.5 and 2.25 s accumulated, InverseLerp gives
            // 0.5 and 0.5^1.5 ≈ 0.354. An impact speed of 15 also gives 0.354, so baseInjury is
            // 0.354. Speeds of 10 or below give 0, so a long but slow fall deals nothing.
            float timeIncrement = Mathf.Max(0.05f, Mathf.Pow(Mathf.InverseLerp(fallDamageTime, 3f, accumulateSeconds), 1.5f));
            float speedDamage = Mathf.Pow(Mathf.InverseLerp(10f, 20f, impactSpeed), 1.5f);
            float baseInjury = Mathf.Min(timeIncrement, speedDamage);

            // Injury below 0.025 counts as none; the same threshold gates IsLethal.
            if (baseInjury >= 0.025f)
            {
                try
                {
                    var mv = ch.refs != null ? ch.refs.movement : null;
                    // Only while Time.time is before the cap end time is baseInjury limited to the
                    // cap value.
                    if (mv != null && FallDamageCapEndTimeField != null && FallDamageCapField != null)
                    {
                        object endVal = FallDamageCapEndTimeField.GetValue(mv);
                        if (endVal is float end && Time.time < end)
                        {
                            object capVal = FallDamageCapField.GetValue(mv);
                            if (capVal is float cap)
                                baseInjury = Mathf.Min(baseInjury, cap);
                        }
                    }
                }
                catch
                {
                }

                // Both ascent multipliers apply, so 0.354 × 1.5 × 1 ≈ 0.53.
                float scaled = baseInjury * outcome.FallDamageMultiplier * etcMul;

                float skeletonMul = 1f;
                try
                {
                    // A skeleton takes eight times the scaled injury.
                    if (ch.data.isSkeleton)
                        skeletonMul = 8f;
                }
                catch
                {
                }

                predictedInjury = scaled * skeletonMul;
            }
        }

        outcome.PredictedFallInjury = predictedInjury;
        outcome.ProjectedPermanentSum = outcome.PermanentStatusSum + predictedInjury;
        // For example, a permanent sum of 0.6 plus 0.53 predicted injury gives 1.13, which is
        // lethal.
        outcome.IsLethal = predictedInjury >= 0.025f && outcome.ProjectedPermanentSum >= 1f;
        return outcome;
    }

    /// <summary>
    /// AccessTools.Method looks the method up by name, and MethodDelegate binds it as an open
    /// instance delegate with the Character as its argument; the result is null when the lookup
    /// fails.
    /// </summary>
    private static Func<Character, bool> BuildCharBoolInvoker(string methodName)
    {
        var mi = AccessTools.Method(typeof(Character), methodName);
        return mi != null ? AccessTools.MethodDelegate<Func<Character, bool>>(mi) : null;
    }

    /// <summary>
    /// Returns fallback, true by default, for a null character, a missing method or a thrown
    /// exception; NobodyIsAlive below behaves the same way.
    /// </summary>
    public static bool HasMeaningfulTempStatuses(Character ch, bool fallback = true)
    {
        if (ch == null || HasMeaningfulTempStatusesInvoker == null)
            return fallback;

        try
        {
            return HasMeaningfulTempStatusesInvoker(ch);
        }
        catch
        {
            return fallback;
        }
    }

    public static bool NobodyIsAlive(Character ch, bool fallback = true)
    {
        if (ch == null || NobodyIsAliveInvoker == null)
            return fallback;

        try
        {
            return NobodyIsAliveInvoker(ch);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// statusSum minus the Drowsy, Hot, Poison and Thorns amounts, and minus Cold outside fog,
    /// clamped at 0. For example, a sum of 0.9 with 0.2 Drowsy and 0.1 Cold outside fog gives 0.6.
    /// Any missing reference or exception gives 0.
    /// </summary>
    public static float ComputePermanentStatusSum(Character ch)
    {
        if (ch == null || ch.data == null || ch.refs == null || ch.refs.afflictions == null)
            return 0f;

        try
        {
            CharacterAfflictions a = ch.refs.afflictions;
            float current = a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy)
                            + a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot)
                            + a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison)
                            + a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Thorns);

            // Inside fog, Cold is not subtracted and stays in the result.
            if (!ch.data.isInFog)
                current += a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold);

            return Mathf.Max(0f, a.statusSum - current);
        }
        catch
        {
            return 0f;
        }
    }

    /// <summary>
    /// Casts from 0.45 m below Center against the terrain mask and ignores triggers. hitGround
    /// reports whether a real surface supplied the returned distance.
    /// </summary>
    public static float MeasureGroundClearance(Character ch, out bool hitGround)
    {
        hitGround = false;
        if (ch == null || ch.data == null)
            return 0f;

        Vector3 origin = ch.Center - Vector3.up * 0.45f;
        Vector3 offset = Vector3.zero;

        // While climbing, the ray origin shifts along the horizontal part of climbNormal,
        // normalised, by 0.45 m.
        if (ch.data.climbNormal.sqrMagnitude > 0.01f)
        {
            offset = ch.data.climbNormal;
            offset.y = 0f;
            if (offset.sqrMagnitude > 0.001f)
                offset.Normalize();
        }

        int terrainMask = GetTerrainMask();
        bool hit = Physics.Raycast(origin + offset * 0.45f, Vector3.down, out RaycastHit hit1,
            MaxRayDistance, terrainMask, QueryTriggerInteraction.Ignore);

        // A first hit closer than 1 m triggers a second ray 0.85 m out, and the larger distance
        // wins, so a 0.6 m hit and a 20 m hit report 20 m. If the second ray misses,
        // MaxRayDistance is returned even though the first ray hit.
        if (hit && hit1.distance < 1f && offset.sqrMagnitude > 0.001f)
        {
            if (Physics.Raycast(origin + offset * 0.85f, Vector3.down, out RaycastHit hit2, MaxRayDistance, terrainMask,
                    QueryTriggerInteraction.Ignore))
            {
                hitGround = true;
                return Mathf.Max(hit1.distance, hit2.distance);
            }

            hitGround = false;
            return MaxRayDistance;
        }

        if (hit)
        {
            hitGround = true;
            return hit1.distance;
        }

        hitGround = false;
        return MaxRayDistance;
    }

    /// <summary>Mirrors the airborne integration loop used by <c>CharacterMovement.FallDamageUpdate</c>.</summary>
    private static void SimulateFallPhysics(Character ch,
        float dropMeters,
        out float totalSeconds,
        out float impactSpeed,
        out float fallDamageTime)
    {
        // These defaults stand when the movement component is missing or reading it throws.
        totalSeconds = 0f;
        impactSpeed = 0f;
        fallDamageTime = DefaultFallDamageTime;

        float maxGravity = -20f;
        float drag = 0.85f;
        float gravityCurveSpeed = 1f;
        float balloonMultiplier = 1f;
        AnimationCurve gravityCurve = null;

        try
        {
            var mv = ch.refs != null ? ch.refs.movement : null;
            if (mv != null)
            {
                maxGravity = mv.maxGravity;
                // Clamping keeps the per-step velocity retention between 0.5 and 1.
                drag = Mathf.Clamp(mv.drag, 0.5f, 1f);
                gravityCurve = mv.jumpGravityCurve;
                gravityCurveSpeed = mv.gravityCurveSpeed;
                balloonMultiplier = mv.balloonFloatMultiplier;

                if (FallDamageTimeField != null)
                {
                    object ft = FallDamageTimeField.GetValue(mv);
                    // Values of 0.1 or below are rejected and the default is kept.
                    if (ft is float f && f > 0.1f)
                        fallDamageTime = f;
                }
            }
        }
        catch
        {
        }

        // A maximum gravity near zero or positive would never pull the character down, so it is
        // reset to -20.
        if (maxGravity >= -0.5f)
            maxGravity = -20f;

        // With fixedDeltaTime 0.02, maxSteps is ceil(5.5 / 0.02) = 275, so the simulation covers
        // at most about 5.5 s.
        float dt = Mathf.Clamp(Time.fixedDeltaTime, 0.005f, 0.05f);
        float droppedMeters = 0f;
        // Only current downward velocity carries over; upward motion and climbing start the
        // simulation at rest.
        float yVel = ch.data != null && !ch.data.isClimbingAnything
            ? Mathf.Min(0f, ch.data.avarageVelocity.y)
            : 0f;
        float velTime = 0f;

        int maxSteps = Mathf.CeilToInt(5.5f / dt);
        for (int step = 0; step < maxSteps && droppedMeters < dropMeters; step++)
        {
            // The gravity curve is sampled at elapsed simulated time times its speed; without a
            // curve, full maxGravity applies.
            float curveF = gravityCurve != null ? gravityCurve.Evaluate(velTime * gravityCurveSpeed) : 1f;
            float gravity = Mathf.Lerp(0f, maxGravity, curveF) * balloonMultiplier;

            // Each step damps velocity by drag, adds gravity, and accumulates |yVel| × dt until
            // the drop reaches dropMeters.
            yVel = yVel * drag + gravity * dt;
            droppedMeters += Mathf.Abs(yVel) * dt;
            velTime += dt;

            // After 40 steps, near-zero velocity, such as with a balloon multiplier of 0, ends the
            // loop instead of running out the step budget.
            if (step > 40 && Mathf.Abs(yVel) < 0.05f)
                break;
        }

        totalSeconds = velTime;
        impactSpeed = Mathf.Abs(yVel);
    }

    /// <summary>
    /// Returns the terrain layer mask, or -5 if HelperFunctions throws.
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
}

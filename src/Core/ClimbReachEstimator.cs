/*
 * Estimates how high and how far a character can climb from its current stamina and climbing
 * modifiers, and returns a ClimbReachAssessment. Evaluate starts from default values and replaces
 * each with a live reading when that reading passes a small sanity threshold. It then derives
 * meters climbed per full stamina bar as speed divided by drain, and scales the usable stamina by
 * a path efficiency to get solo heights. The assisted cap, sweet-spot height and horizontal reach
 * follow from the solo height plus a pull-assist gain, each clamped to a fixed range and rounded
 * to two decimals.
 */
using System;
using UnityEngine;

namespace PeakCompanion.Core
{
    /// <summary>角色可攀爬高度评估（结合体力、攀爬速度、表面修正等状态）。</summary>
    public static class ClimbReachEstimator
    {
        /// <summary>读取失败时的默认攀爬速度。</summary>
        private const float DefaultClimbSpeedFallback = 1.6f;

        /// <summary>
        /// Used when the climbing component's stamina usage is 0.005 or less, or the component is
        /// missing.
        /// </summary>
        private const float DefaultMaxStaminaUsageFallback = 0.2f;

        /// <summary>
        /// Only this share of the ideal climb distance is counted; for example, 1 stamina × 8 m per
        /// full bar × 0.78 gives 6.24 m.
        /// </summary>
        private const float RealClimbPathEfficiency = 0.78f;

        /// <summary>地面横向跳入抓取时额外可搭的起步落差（米）。</summary>
        private const float GroundedJumpGrabBonusMeters = 1.35f;

        /// <summary>默认的拉人协助增高量（米）。</summary>
        private const float DefaultPullAssistGainMeters = 2.7f;

        /// <summary>
        /// Serves as the floor of MaxAssistedHeightMeters, the lower bound of the ledge cap, and
        /// the upper clamp on the pull-assist gain.
        /// </summary>
        private const float MinAssistedCapMeters = 3.5f;

        private const float MaxAssistedCapMeters = 9.5f;

        /// <summary>
        /// The horizontal reach is clamped to this range of 4.2 to 7.4 m.
        /// </summary>
        private const float MinHorizReachMeters = 4.2f;

        private const float MaxHorizReachMeters = 7.4f;

        public static ClimbReachAssessment Evaluate(Character ch, float pullAssistGainMeters = DefaultPullAssistGainMeters)
        {
            // Non-finite gains use the default, and the result is clamped to 1.8 to 3.5 m, so a
            // requested gain of 5 becomes 3.5.
            float assistGain = Mathf.Clamp(float.IsNaN(pullAssistGainMeters) || float.IsInfinity(pullAssistGainMeters)
                ? DefaultPullAssistGainMeters
                : pullAssistGainMeters, 1.8f, MinAssistedCapMeters);
            // These defaults are returned unchanged for a missing character, and otherwise each
            // one is overwritten below.
            var fallback = new ClimbReachAssessment
            {
                ClimbSpeed = DefaultClimbSpeedFallback,
                ClimbSpeedMod = 1f,
                MaxStaminaUsage = DefaultMaxStaminaUsageFallback,
                AscentClimbStaminaMultiplier = 1f,
                AngleUsage = 1f,
                SurfaceSpeedMultiplier = 1f,
                SurfaceStaminaMultiplier = 1f,
                PullAssistHeightGainMeters = assistGain,
                MaxAssistedHeightMeters = 6.2f,
                EffectiveLedgeCapMeters = 6.2f,
                PreferredMinHeightMeters = 1.6f,
                SweetSpotHeightMeters = 4.2f,
                MaxHorizontalReachMeters = 5.2f
            };

            if (ch == null || ch.data == null)
            {
                return fallback;
            }

            fallback.IsGrounded = ch.data.isGrounded;

            // Being on a surface means climbing while not grounded; this decides whether the wall
            // angle matters and whether only the stamina left now counts.
            bool climbingOnSurface = ch.data.isClimbing && !ch.data.isGrounded;
            CharacterClimbing climb = ch.refs?.climbing;
            if (climb != null)
            {
                // Readings at or near zero are ignored so the default stays in place.
                if (climb.climbSpeed > 0.05f)
                {
                    fallback.ClimbSpeed = climb.climbSpeed;
                }

                if (climb.climbSpeedMod > 0.05f)
                {
                    fallback.ClimbSpeedMod = climb.climbSpeedMod;
                }

                if (climb.maxStaminaUsage > 0.005f)
                {
                    fallback.MaxStaminaUsage = climb.maxStaminaUsage;
                }
            }

            try
            {
                // A negative multiplier is clamped to 0, which is then treated as infinite
                // stamina.
                fallback.AscentClimbStaminaMultiplier = Mathf.Max(0f, Ascents.climbStaminaMultiplier);
            }
            catch
            {
                fallback.AscentClimbStaminaMultiplier = 1f;
            }

            bool infiniteStam = false;
            try
            {
                infiniteStam = ch.infiniteStam || fallback.AscentClimbStaminaMultiplier <= 0.001f;
            }
            catch
            {
                // 读取失败时视为非无限体力。
            }

            fallback.HasInfiniteStamina = infiniteStam;

            float slipSpeedFactor = 1f;
            try
            {
                ClimbModifierSurface surf = ch.data.climbMod;
                if (surf != null)
                {
                    // Surfaces that only allow sliding down use a speed multiplier of 0.25,
                    // whatever their own speed value is.
                    if (surf.onlySlideDown)
                    {
                        fallback.SurfaceSpeedMultiplier = 0.25f;
                    }
                    else if (surf.speedMultiplier > 0.05f)
                    {
                        fallback.SurfaceSpeedMultiplier = surf.speedMultiplier;
                    }

                    if (surf.staminaUsageMultiplier > 0.05f)
                    {
                        fallback.SurfaceStaminaMultiplier = surf.staminaUsageMultiplier;
                    }
                }

                float slip = Mathf.Clamp01(ch.data.slippy);
                if (slip > 0.02f)
                {
                    // For example, slippy 0.6 gives a factor of 0.7, and full slip gives 0.5.
                    slipSpeedFactor = Mathf.Clamp(1f - 0.5f * slip, 0.35f, 1f);
                }
            }
            catch
            {
                // 表面修正读取失败时用默认地面系数。
            }

            // The wall angle sets stamina usage: 40° or less from vertical-up uses 0.2, 60° or
            // more uses 1, and 50° gives 0.6.
            if (climbingOnSurface && ch.data.climbNormal.sqrMagnitude > 0.01f && !ch.data.staticClimbCost)
            {
                float angle = Vector3.Angle(Vector3.up, ch.data.climbNormal);
                float t = Mathf.InverseLerp(40f, 60f, angle);
                fallback.AngleUsage = Mathf.Lerp(0.2f, 1f, t);
            }
            else
            {
                fallback.AngleUsage = 1f;
            }

            float maxStamina = 1f;
            try
            {
                maxStamina = Mathf.Clamp01(ch.GetMaxStamina());
            }
            catch
            {
                // If GetMaxStamina throws, the cap is estimated as 1 minus the sum of affliction
                // statuses.
                float statusSum = ch.refs != null && ch.refs.afflictions != null ? ch.refs.afflictions.statusSum : 0f;
                maxStamina = Mathf.Clamp01(1f - statusSum);
            }

            fallback.MaxStaminaCap = maxStamina;
            float realStamina = Mathf.Max(0f, ch.data.TotalStamina);
            float currentStamina = Mathf.Max(0f, ch.data.currentStamina);
            float extraStamina = Mathf.Max(0f, ch.data.extraStamina);
            // Off a surface, stamina counts as at least the max cap, and available stamina also
            // adds extra stamina; on a surface only the stamina left now counts.
            float effectiveSteepStamina = climbingOnSurface ? currentStamina : Mathf.Max(currentStamina, maxStamina);
            fallback.AvailableStamina = climbingOnSurface
                ? realStamina
                : Mathf.Max(realStamina, maxStamina + extraStamina);

            float metersPerFull;
            if (infiniteStam)
            {
                metersPerFull = 9f;
            }
            else
            {
                // With the defaults, 1.6 speed ÷ 0.2 drain = 8 m per full bar; the result is
                // clamped to 2.2 to 9 m.
                float speedPart = fallback.ClimbSpeed * fallback.ClimbSpeedMod * fallback.SurfaceSpeedMultiplier * slipSpeedFactor;
                float drainPart = Mathf.Max(0.01f, fallback.MaxStaminaUsage * fallback.AngleUsage * fallback.SurfaceStaminaMultiplier * fallback.AscentClimbStaminaMultiplier);
                metersPerFull = Mathf.Clamp(speedPart / drainPart, 2.2f, 9f);
            }

            fallback.MetersPerFullStamina = (float)Math.Round(metersPerFull, 2);

            float baseReach = fallback.IsGrounded ? GroundedJumpGrabBonusMeters : 0f;

            // 墙顶接檐最终以攀爬状态进入翻越；起步地面只提供跳入抓取的落差。
            float regularHeight = infiniteStam ? 7.5f : baseReach + effectiveSteepStamina * metersPerFull * RealClimbPathEfficiency;
            float totalSoloHeight = infiniteStam ? MaxAssistedCapMeters : baseReach + fallback.AvailableStamina * metersPerFull * RealClimbPathEfficiency;
            fallback.RegularSoloClimbHeightMeters = (float)Math.Round(Mathf.Clamp(regularHeight, 0f, 10f), 2);
            fallback.SoloClimbHeightMeters = (float)Math.Round(Mathf.Clamp(totalSoloHeight, 0f, 12f), 2);

            // Continuing the example, 7.59 + 2.7 gives a max assisted height of 10.29, while the
            // ledge cap is clamped to 9.5.
            float assistedPreferred = fallback.SoloClimbHeightMeters + fallback.PullAssistHeightGainMeters;
            fallback.MaxAssistedHeightMeters = (float)Math.Round(Mathf.Max(
                MinAssistedCapMeters,
                assistedPreferred), 2);
            fallback.EffectiveLedgeCapMeters = (float)Math.Round(Mathf.Clamp(
                assistedPreferred,
                MinAssistedCapMeters,
                MaxAssistedCapMeters), 2);

            // 站在地面且体力充足时起爬线更高，体力越少起爬线越低。
            fallback.PreferredMinHeightMeters = fallback.IsGrounded && effectiveSteepStamina >= 0.4f
                ? 2.45f
                : fallback.AvailableStamina >= 0.55f ? 1.85f : 0.65f;

            // Continuing the example, min(7.59 + 1.35, 9.5 − 0.45) = 8.94, which falls inside the
            // clamp range [3.05, 9.2] when PreferredMinHeightMeters is 2.45.
            float sweet = Mathf.Min(
                fallback.RegularSoloClimbHeightMeters + GroundedJumpGrabBonusMeters,
                fallback.EffectiveLedgeCapMeters - 0.45f);
            sweet = Mathf.Clamp(
                sweet,
                Mathf.Max(2.5f, fallback.PreferredMinHeightMeters + 0.6f),
                Mathf.Max(2.8f, fallback.EffectiveLedgeCapMeters - 0.3f));
            fallback.SweetSpotHeightMeters = (float)Math.Round(sweet, 2);

            // A 9.5 m ledge cap × 0.85 = 8.075, which is clamped down to 7.4.
            fallback.MaxHorizontalReachMeters = (float)Math.Round(Mathf.Clamp(
                fallback.EffectiveLedgeCapMeters * 0.85f,
                MinHorizReachMeters,
                MaxHorizReachMeters), 2);

            return fallback;
        }
    }
}

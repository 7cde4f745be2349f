namespace PeakCompanion.Core
{
    /// <summary>
    /// 玩家当前还能爬多高（单人常规 / 单人总计 / 加上拉一把），由 <see cref="ClimbReachEstimator.Evaluate"/> 填写。
    /// Heights are metres above where the player is now; stamina values are in stamina-bar units.
    /// </summary>
    public sealed class ClimbReachAssessment
    {
        // Native climbing readings (defaults when they cannot be read).
        public float ClimbSpeed;
        public float ClimbSpeedMod;
        public float MaxStaminaUsage;
        public float AscentClimbStaminaMultiplier;
        public float AngleUsage;
        public float SurfaceSpeedMultiplier;
        public float SurfaceStaminaMultiplier;

        public bool IsGrounded;
        public bool HasInfiniteStamina;
        public float MaxStaminaCap;
        public float AvailableStamina;
        /// <summary>Height one full stamina bar climbs on this surface.</summary>
        public float MetersPerFullStamina;

        /// <summary>Height on the stamina the player has now (or refills to when not on a wall).</summary>
        public float RegularSoloClimbHeightMeters;
        /// <summary>Height counting extra stamina too.</summary>
        public float SoloClimbHeightMeters;
        public float PullAssistHeightGainMeters;
        /// <summary>Solo height plus the pull, at least 3.5 m.</summary>
        public float MaxAssistedHeightMeters;
        /// <summary>The same, clamped to the single-session ledge cap of 3.5–9.5 m.</summary>
        public float EffectiveLedgeCapMeters;
        /// <summary>Ledges below this are not worth a hand.</summary>
        public float PreferredMinHeightMeters;
        public float SweetSpotHeightMeters;
        public float MaxHorizontalReachMeters;
    }
}

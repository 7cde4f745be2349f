/*
 * Declares the JSON payloads for tactical fact events: a lethal-fall risk report, a fatal-collapse
 * report with its list of surviving teammates, and a reunion notice. Each one is a flat
 * Newtonsoft.Json object whose keys come from JsonProperty. String context fields default to
 * Unknown or to empty. The nested list and the AfflictionSnapshot start as new instances, so they
 * serialize as values rather than null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PeakCompanion.Core
{
    public sealed class AliveTeammateHintDto
    {
        [JsonProperty("distanceMeters")] public float DistanceMeters;
        [JsonProperty("altitudeMeters")] public float AltitudeMeters;
        [JsonProperty("isCarryingPlayer")] public bool IsCarryingPlayer;
        [JsonProperty("name")] public string Name = string.Empty;
        /// <summary>
        /// ActorNumber defaults to -1 rather than 0, so a hint whose actor number was never
        /// assigned carries -1.
        /// </summary>
        [JsonProperty("actorNumber")] public int ActorNumber = -1;
    }

    // ========================================================================
    //  Payloads: tactical fact events
    //  Structured context the LLM can reason over when deciding to speak.
    // ========================================================================

    /// <summary>
    /// Lethal fall risk diagnostics: fall damage settings, ground clearance,
    /// stamina and the projected injury of the fall.
    /// </summary>
    public sealed class ClimbLethalRiskPayload
    {
        [JsonProperty("ascent")] public int Ascent;
        [JsonProperty("fallDamageMultiplier")] public float FallDamageMultiplier;
        [JsonProperty("altitudeMeters")] public float AltitudeMeters;
        [JsonProperty("groundClearanceMeters")] public float GroundClearanceMeters;
        [JsonProperty("hitGround")] public bool HitGround;
        [JsonProperty("stamina")] public float Stamina;
        [JsonProperty("extraStamina")] public float ExtraStamina;
        /// <summary>
        /// TotalStamina is stored as its own field and is not computed in this class from Stamina
        /// and ExtraStamina.
        /// </summary>
        [JsonProperty("totalStamina")] public float TotalStamina;
        [JsonProperty("isOutOfStamina")] public bool IsOutOfStamina;
        [JsonProperty("permanentStatusSum")] public float PermanentStatusSum;
        [JsonProperty("predictedFallInjury")] public float PredictedFallInjury;
        /// <summary>
        /// ProjectedPermanentSum is also a stored value, with no link in this class to
        /// PermanentStatusSum or PredictedFallInjury.
        /// </summary>
        [JsonProperty("projectedPermanentSum")] public float ProjectedPermanentSum;
        [JsonProperty("estimatedFallSeconds")] public float EstimatedFallSeconds;
        [JsonProperty("estimatedImpactSpeed")] public float EstimatedImpactSpeed;
        [JsonProperty("gripRescueArmed")] public bool GripRescueArmed;
        /// <summary>
        /// GripRescueArmed and CanUseGripRescue are independent flags, and this payload does not
        /// derive one from the other.
        /// </summary>
        [JsonProperty("canUseGripRescue")] public bool CanUseGripRescue;
        [JsonProperty("playerName")] public string PlayerName = string.Empty;
        [JsonProperty("biome")] public string Biome = "Unknown";
        [JsonProperty("segment")] public string Segment = "Unknown";
    }

    /// <summary>
    /// Fatal collapse payload: death timer, status sums and trends, revive
    /// options and the surviving teammates.
    /// </summary>
    public sealed class FatalCollapsePayload
    {
        [JsonProperty("altitudeMeters")] public float AltitudeMeters;
        [JsonProperty("isTrueDeath")] public bool IsTrueDeath;
        [JsonProperty("remainingSeconds")] public float RemainingSeconds;
        [JsonProperty("decisionGraceSeconds")] public float DecisionGraceSeconds;
        [JsonProperty("deathTimer")] public float DeathTimer;
        [JsonProperty("hasMeaningfulTempStatuses")] public bool HasMeaningfulTempStatuses;
        [JsonProperty("permanentStatusSum")] public float PermanentStatusSum;
        [JsonProperty("tempStatusSum")] public float TempStatusSum;
        [JsonProperty("statusSumDeltaPerSec")] public float StatusSumDeltaPerSec;
        [JsonProperty("tempStatusDeltaPerSec")] public float TempStatusDeltaPerSec;
        /// <summary>
        /// This is nullable and not marked NullValueHandling.Ignore, so an unknown recovery time is
        /// sent as JSON null under default settings; NearestAliveTeammateMeters behaves the same
        /// way.
        /// </summary>
        [JsonProperty("estimatedRecoverSeconds")] public float? EstimatedRecoverSeconds;
        [JsonProperty("willZombify")] public bool WillZombify;
        [JsonProperty("shouldPetrify")] public bool ShouldPetrify;
        [JsonProperty("playerHoldingGiveUp")] public bool PlayerHoldingGiveUp;
        [JsonProperty("hasCheckpointFlag")] public bool HasCheckpointFlag;
        [JsonProperty("isCarried")] public bool IsCarried;
        [JsonProperty("canSacrificeRevive")] public bool CanSacrificeRevive;
        [JsonProperty("sacrificeAlreadyUsedThisRun")] public bool SacrificeAlreadyUsedThisRun;
        [JsonProperty("nearestAliveTeammateMeters")] public float? NearestAliveTeammateMeters;
        [JsonProperty("playerName")] public string PlayerName = string.Empty;
        [JsonProperty("biome")] public string Biome = "Unknown";
        [JsonProperty("segment")] public string Segment = "Unknown";
        /// <summary>
        /// TriggerKind defaults to permanent_fatal and both trend fields default to stable, so a
        /// payload built without setting them reports those values.
        /// </summary>
        [JsonProperty("triggerKind")] public string TriggerKind = "permanent_fatal";
        [JsonProperty("reason")] public string Reason = string.Empty;
        [JsonProperty("statusTrend")] public string StatusTrend = "stable";
        [JsonProperty("tempStatusTrend")] public string TempStatusTrend = "stable";
        /// <summary>
        /// AliveTeammates starts as an empty list, so a collapse with no surviving teammates listed
        /// serializes as an empty array.
        /// </summary>
        [JsonProperty("aliveTeammates")] public List<AliveTeammateHintDto> AliveTeammates = new List<AliveTeammateHintDto>();
        [JsonProperty("afflictions")] public AfflictionSnapshot Afflictions = new AfflictionSnapshot();
    }

    /// <summary>Companion reunited.</summary>
    public sealed class CompanionReunitedPayload
    {
        /// <summary>
        /// Carries altitude and location context for the reunion, and CampfireName is an empty
        /// string rather than null when no name is set.
        /// </summary>
        [JsonProperty("altitudeMeters")] public float AltitudeMeters;
        [JsonProperty("biome")] public string Biome = "Unknown";
        [JsonProperty("segment")] public string Segment = "Unknown";
        [JsonProperty("campfireName")] public string CampfireName = string.Empty;
        [JsonProperty("summary")] public string Summary = string.Empty;
    }
}

/*
 * Holds the companion's state as one flat object for Newtonsoft.Json, with each field written
 * under the key named in its JsonProperty attribute. Most fields have an initializer, so a freshly
 * built instance carries those values instead of nulls, and so does one read from JSON that lacks
 * a key. When they are null, prankWatch and the helpingHand fields are dropped from the output, so
 * a reader should treat their absence as unknown rather than as zero.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PeakCompanion.Core
{
    public sealed class CompanionStateDto
    {
        [JsonProperty("name")] public string Name = string.Empty;
        [JsonProperty("visualMode")] public string VisualMode = "placeholder";
        /// <summary>
        /// Starts with the same value as VisualMode, but the two are separate fields and nothing in
        /// this class keeps them equal.
        /// </summary>
        [JsonProperty("activeVisualMode")] public string ActiveVisualMode = "placeholder";
        [JsonProperty("moveMode")] public string MoveMode = "follow";
        [JsonProperty("expression")] public string Expression = "neutral";
        [JsonProperty("interactionState")] public string InteractionState = "hovering";
        [JsonProperty("preferredSide")] public string PreferredSide = "right";
        [JsonProperty("thermalComfortActive")] public bool ThermalComfortActive;
        [JsonProperty("thermalComfortMode")] public string ThermalComfortMode = "none";
        [JsonProperty("hugSharedItem")] public string HugSharedItem = string.Empty;
        [JsonProperty("hugRegenBoost")] public bool HugRegenBoost;
        /// <summary>
        /// This is a plain int, not a nullable one, so a zero percentage is always written, even
        /// when HugRegenBoost is false.
        /// </summary>
        [JsonProperty("hugRegenBoostPct")] public int HugRegenBoostPct;
        [JsonProperty("hugAssistTier")] public string HugAssistTier = "balanced";
        [JsonProperty("balanceProfile")] public string BalanceProfile = "solo_partner";
        [JsonProperty("gripRescueArmed")] public bool GripRescueArmed;
        /// <summary>
        /// These run-scoped flags are plain bools that default to false, and this class has no
        /// logic that resets them.
        /// </summary>
        [JsonProperty("gripRescueUsedThisRun")] public bool GripRescueUsedThisRun;
        [JsonProperty("sacrificeReviveUsedThisRun")] public bool SacrificeReviveUsedThisRun;
        [JsonProperty("mergedWithPlayer")] public bool MergedWithPlayer;
        [JsonProperty("pendingFatalCollapse")] public bool PendingFatalCollapse;
        [JsonProperty("mischiefMode")] public string MischiefMode = "playful";
        [JsonProperty("activeAilment")] public string ActiveAilment = "none";
        [JsonProperty("hasGliderReady")] public bool HasGliderReady;
        [JsonProperty("ailmentRemainingSec")] public float AilmentRemainingSec;
        [JsonProperty("prankCooldownRemainingSec")] public float PrankCooldownRemainingSec;
        /// <summary>
        /// This is null unless assigned, and with NullValueHandling.Ignore the prankWatch key is
        /// then left out of the JSON entirely.
        /// </summary>
        [JsonProperty("prankWatch", NullValueHandling = NullValueHandling.Ignore)] public PrankWatchDto PrankWatch;
        [JsonProperty("nearbyPrankItems")] public List<NearbyPrankItemDto> NearbyPrankItems = new List<NearbyPrankItemDto>();
        [JsonProperty("helpingHandPhase", NullValueHandling = NullValueHandling.Ignore)] public string HelpingHandPhase;
        /// <summary>
        /// These are nullable so that an unset helping-hand value is omitted from the output
        /// instead of being sent as 0 or false.
        /// </summary>
        [JsonProperty("helpingHandWaitSec", NullValueHandling = NullValueHandling.Ignore)] public float? HelpingHandWaitSec;
        [JsonProperty("helpingHandEscortActive", NullValueHandling = NullValueHandling.Ignore)] public bool? HelpingHandEscortActive;
        [JsonProperty("helpingHandEscortRemainingUses", NullValueHandling = NullValueHandling.Ignore)] public int? HelpingHandEscortRemainingUses;
        [JsonProperty("helpingHandEscortRemainingSec", NullValueHandling = NullValueHandling.Ignore)] public float? HelpingHandEscortRemainingSec;
        [JsonProperty("helpingHandCooldownSec", NullValueHandling = NullValueHandling.Ignore)] public float? HelpingHandCooldownSec;
        [JsonProperty("helpingHandQuotaRemaining", NullValueHandling = NullValueHandling.Ignore)] public int? HelpingHandQuotaRemaining;
        [JsonProperty("helpingHandQuotaMax", NullValueHandling = NullValueHandling.Ignore)] public int? HelpingHandQuotaMax;
        /// <summary>
        /// Unlike the helpingHand fields, BagItem has no null handling, so when it is unset it is
        /// written as bagItem: null under default serializer settings.
        /// </summary>
        [JsonProperty("bagItem")] public ItemInfoDto BagItem;
    }
}

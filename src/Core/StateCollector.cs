/*
 * Defines plain data objects for game state, serialized with Newtonsoft.Json, each field mapped to
 * an explicit camelCase key. A player record holds a position vector, an affliction snapshot,
 * optional held-item details and an optional collapse diagnosis. Teammate, multiplayer, nearby
 * prank item and prank watch records stand beside it. Many strings and lists start non-null so
 * their keys carry a value even when nothing fills them. Fields marked NullValueHandling.Ignore
 * are dropped from the JSON when null, while other nullable fields are written as null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace PeakCompanion.Core;

// ---------- DTO（camelCase JSON） ----------

public sealed class Vec3Dto
{
    /// <summary>
    /// ScoutCamera also stores its rounded camera position and look direction in this type.
    /// </summary>
    [JsonProperty("x")] public float X;
    [JsonProperty("y")] public float Y;
    [JsonProperty("z")] public float Z;
}

// ──────────────────────────────────────────────────────────────────────────────
// 负面状态 afflictions 快照
// ──────────────────────────────────────────────────────────────────────────────

/// <summary>玩家负面状态的扁平化快照。</summary>
public sealed class AfflictionSnapshot
{
    [JsonProperty("injury")] public float Injury;
    [JsonProperty("hunger")] public float Hunger;
    [JsonProperty("cold")] public float Cold;
    [JsonProperty("poison")] public float Poison;
    [JsonProperty("hot")] public float Hot;
    [JsonProperty("drowsy")] public float Drowsy;
    [JsonProperty("curse")] public float Curse;

    [JsonProperty("weight")] public float Weight;

    [JsonProperty("thorns")] public float Thorns;
    [JsonProperty("spores")] public float Spores;

    /// <summary>各项状态的总和。</summary>
    [JsonProperty("statusSum")] public float StatusSum;
}

/// <summary>手持道具扁平化快照。</summary>
public sealed class ItemInfoDto
{
    /// <summary>
    /// Name and InternalName start as empty strings, so both keys serialize as strings unless they
    /// are set to null.
    /// </summary>
    [JsonProperty("name")] public string Name = "";
    [JsonProperty("internalName")] public string InternalName = "";
    [JsonProperty("itemId")] public int ItemId;
    [JsonProperty("category")] public string Category = "other"; // food/drink/tool/weapon/medical/mushroom/rope/map/bomb/other
    /// <summary>负重。</summary>
    [JsonProperty("carryWeight")] public int CarryWeight;
    /// <summary>烹饪程度。</summary>
    [JsonProperty("cookedAmount")] public int CookedAmount;
    /// <summary>
    /// This default label pairs with CookedAmount's default of 0.
    /// </summary>
    [JsonProperty("cookedLabel")] public string CookedLabel = "未烹饪/生";
    /// <summary>多用道具剩余次数。null = 不是多用道具。</summary>
    [JsonProperty("usesRemaining")] public int? UsesRemaining;
    /// <summary>
    /// TotalUses, like UsesRemaining, serializes as null when unset instead of being omitted.
    /// </summary>
    [JsonProperty("totalUses")] public int? TotalUses;
    /// <summary>耐久。<see cref="DurabilityLabel"/> 是给模型读的人话。</summary>
    [JsonProperty("fuel")] public float? Fuel;
    /// <summary>
    /// Fuel, MaxFuel and DurabilityPct are nullable without an ignore rule, so unset values appear
    /// in the JSON as null.
    /// </summary>
    [JsonProperty("maxFuel")] public float? MaxFuel;
    [JsonProperty("durabilityPct")] public int? DurabilityPct;
    [JsonProperty("durabilityLabel")] public string DurabilityLabel = "";
    /// <summary>光源是否已点燃。null = 不是光源。</summary>
    [JsonProperty("lightLit")] public bool? LightLit;
    /// <summary>是否是一次性消耗品。</summary>
    [JsonProperty("isConsumable")] public bool IsConsumable;
    /// <summary>
    /// These flags default to false when nothing sets them.
    /// </summary>
    [JsonProperty("isHelpfulAid")] public bool IsHelpfulAid;
    [JsonProperty("hasHarmfulEffect")] public bool HasHarmfulEffect;
    [JsonProperty("requiresConfirmation")] public bool RequiresConfirmation;
    /// <summary>
    /// Unlike the other nullable fields of this class, CompactEffect is left out of the JSON
    /// entirely when null.
    /// </summary>
    [JsonProperty("compactEffect", NullValueHandling = NullValueHandling.Ignore)] public string CompactEffect;
    /// <summary>英文效果标签，不进入 wire JSON。</summary>
    [JsonIgnore] public string CompactEffectEn;
    /// <summary>
    /// Tags and Effects start as empty lists, so they serialize as [] rather than null.
    /// </summary>
    [JsonProperty("tags")] public List<string> Tags = new();
    /// <summary>效果说明句子。</summary>
    [JsonProperty("effects")] public List<string> Effects = new();
}

public sealed class PlayerStateDto
{
    [JsonProperty("name")] public string Name = "";
    /// <summary>
    /// Defaults to -1 rather than 0 when nothing assigns it; the teammate and multiplayer records
    /// use the same default.
    /// </summary>
    [JsonProperty("actorNumber")] public int ActorNumber = -1;
    /// <summary>
    /// Position starts as a zero vector rather than null.
    /// </summary>
    [JsonProperty("position")] public Vec3Dto Position = new();
    /// <summary>海拔（世界坐标 Y）。</summary>
    [JsonProperty("altitudeMeters")] public float AltitudeMeters;
    /// <summary>当前体力。</summary>
    [JsonProperty("stamina")] public float Stamina;
    /// <summary>额外体力。</summary>
    [JsonProperty("extraStamina")] public float ExtraStamina;
    /// <summary>总体力。</summary>
    [JsonProperty("totalStamina")] public float TotalStamina;
    [JsonProperty("isClimbing")] public bool IsClimbing;
    [JsonProperty("isRopeClimbing")] public bool IsRopeClimbing;
    [JsonProperty("isVineClimbing")] public bool IsVineClimbing;
    [JsonProperty("isGrounded")] public bool IsGrounded;
    [JsonProperty("isFalling")] public bool IsFalling;
    [JsonProperty("fallSeconds")] public float FallSeconds;
    [JsonProperty("isInWater")] public bool IsInWater;
    /// <summary>是否装备了降落伞。</summary>
    [JsonProperty("hasParachute")] public bool HasParachute;
    /// <summary>到地面的估算距离。</summary>
    [JsonProperty("groundClearanceMeters")] public float? GroundClearanceMeters;
    /// <summary>已失去意识。</summary>
    [JsonProperty("passedOut")] public bool PassedOut;
    /// <summary>
    /// These flags are independent fields; nothing in this type keeps them consistent with
    /// PassedOut.
    /// </summary>
    [JsonProperty("fullyPassedOut")] public bool FullyPassedOut;
    [JsonProperty("dead")] public bool Dead;
    [JsonProperty("zombified")] public bool Zombified;
    /// <summary>
    /// HeldItem is a plain name string kept alongside the structured HeldItemInfo, which can be
    /// null.
    /// </summary>
    [JsonProperty("heldItem")] public string HeldItem = "";
    /// <summary>手持道具结构化信息（null 表示空手）。</summary>
    [JsonProperty("heldItemInfo")] public ItemInfoDto HeldItemInfo;
    /// <summary>负面状态快照。</summary>
    [JsonProperty("afflictions")] public AfflictionSnapshot Afflictions = new();
    /// <summary>附着在玩家身上的东西。</summary>
    [JsonProperty("attachedHazards")] public List<string> AttachedHazards = new();
    /// <summary>失去意识时的诊断。</summary>
    [JsonProperty("collapseDiagnosis")] public CollapseDiagnosisDto CollapseDiagnosis;
}

/// <summary>失去意识时的精细诊断。</summary>
public sealed class CollapseDiagnosisDto
{
    /// <summary>
    /// When not set, Kind is "stalled" and both trend strings are "stable".
    /// </summary>
    [JsonProperty("kind")] public string Kind = "stalled";
    [JsonProperty("deathTimer")] public float DeathTimer;
    [JsonProperty("remainingSeconds")] public float RemainingSeconds;
    [JsonProperty("statusTrend")] public string StatusTrend = "stable"; // rising/falling/stable
    [JsonProperty("hasMeaningfulTempStatuses")] public bool HasMeaningfulTempStatuses;
    [JsonProperty("tempStatusTrend")] public string TempStatusTrend = "stable";
    [JsonProperty("permanentStatusSum")] public float PermanentStatusSum;
    [JsonProperty("tempStatusSum")] public float TempStatusSum;
    [JsonProperty("statusSumDeltaPerSec")] public float StatusSumDeltaPerSec;
    [JsonProperty("tempStatusDeltaPerSec")] public float TempStatusDeltaPerSec;
    /// <summary>
    /// These two estimates serialize as null when unknown, because no ignore rule is set.
    /// </summary>
    [JsonProperty("cooldownRemainingSeconds")] public float? CooldownRemainingSeconds;
    [JsonProperty("estimatedRecoverSeconds")] public float? EstimatedRecoverSeconds;
    /// <summary>
    /// Both label strings start empty rather than null.
    /// </summary>
    [JsonProperty("risingHazard")] public string RisingHazard = "";
    [JsonProperty("hugRescuableLabels")] public string HugRescuableLabels = "";
}

public sealed class TeammateStateDto
{
    [JsonProperty("name")] public string Name = "";
    [JsonProperty("actorNumber")] public int ActorNumber = -1;
    /// <summary>
    /// Distance and altitude are plain floats that default to 0.
    /// </summary>
    [JsonProperty("distanceMeters")] public float DistanceMeters;
    /// <summary>队友自身海拔（米，世界坐标 Y）。</summary>
    [JsonProperty("altitudeMeters")] public float AltitudeMeters;
    [JsonProperty("heldItem")] public string HeldItem = "";
    [JsonProperty("isClimbing")] public bool IsClimbing;
    [JsonProperty("passedOut")] public bool PassedOut;
    [JsonProperty("dead")] public bool Dead;
    /// <summary>
    /// IsGhost is a separate flag from PassedOut and Dead.
    /// </summary>
    [JsonProperty("isGhost")] public bool IsGhost;
    /// <summary>附着在队友身上的东西。</summary>
    [JsonProperty("attachedHazards")] public List<string> AttachedHazards = new();
    /// <summary>队友负面状态总和。</summary>
    [JsonProperty("statusSum")] public float StatusSum;
}

public sealed class MultiplayerStateDto
{
    /// <summary>
    /// With nothing set, this reads as not connected, not in a room, zero players and actor -1.
    /// </summary>
    [JsonProperty("connected")] public bool Connected;
    [JsonProperty("inRoom")] public bool InRoom;
    [JsonProperty("playerCount")] public int PlayerCount;
    [JsonProperty("actorNumber")] public int ActorNumber = -1;
}

/// <summary>附近可用于恶作剧的道具。</summary>
public sealed class NearbyPrankItemDto
{
    [JsonProperty("name")] public string Name = "";
    /// <summary>
    /// Kind and Tier default to "throwable" and "playful"; IsSourcePile and Count are omitted from
    /// the JSON when null.
    /// </summary>
    [JsonProperty("kind")] public string Kind = "throwable";
    /// <summary>水平距离。</summary>
    [JsonProperty("distanceMeters")] public float DistanceMeters;
    [JsonProperty("tier")] public string Tier = "playful";
    [JsonProperty("isSourcePile", NullValueHandling = NullValueHandling.Ignore)] public bool? IsSourcePile;
    [JsonProperty("count", NullValueHandling = NullValueHandling.Ignore)] public int? Count;
}

/// <summary>恶作剧监视状态。</summary>
public sealed class PrankWatchDto
{
    /// <summary>
    /// The defaults describe an inactive watch aimed at the player. ArmedAtMs, UnsafeReason,
    /// ReadyItems, ItemPreference and ThrowsSinceArmed are dropped from the JSON when null, while
    /// ArmedAtClock is always written and is empty by default.
    /// </summary>
    [JsonProperty("active")] public bool Active;
    [JsonProperty("armedAtClock")] public string ArmedAtClock = "";
    [JsonProperty("armedAtMs", NullValueHandling = NullValueHandling.Ignore)] public long? ArmedAtMs;
    [JsonProperty("targetSafe")] public bool TargetSafe;
    [JsonProperty("unsafeReason", NullValueHandling = NullValueHandling.Ignore)] public string UnsafeReason;
    [JsonProperty("opportunityReady")] public bool OpportunityReady;
    [JsonProperty("readyItems", NullValueHandling = NullValueHandling.Ignore)] public List<NearbyPrankItemDto> ReadyItems;
    [JsonProperty("itemPreference", NullValueHandling = NullValueHandling.Ignore)] public string ItemPreference;
    [JsonProperty("throwsSinceArmed", NullValueHandling = NullValueHandling.Ignore)] public int? ThrowsSinceArmed;
    [JsonProperty("target")] public string Target = "player";
    /// <summary>
    /// TargetLabel is display text for Target; both default to the player.
    /// </summary>
    [JsonProperty("targetLabel")] public string TargetLabel = "玩家";
}

/*
 * Extends the companion prank controller with the types, cached reflection handles and
 * per-instance state that the rest of the class reads and writes. The static FieldInfo and
 * PropertyInfo handles are looked up once by name on game types such as Item, StickyItemComponent,
 * Bonkable, Breakable, Dynamite, Beehive, Mob and FakeItemManager; each is null if no member of
 * that name exists. ClassifyItem turns an Item into a display name plus kind, tier and priority by
 * testing components in a fixed order, so the first match wins. The remaining fields hold
 * hit-reaction timing, recent throw records, watcher settings and a cached nearby-item list, while
 * OnDestroy releases owned Unity objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Zorro.Core;

namespace PeakCompanion.Core;

/// <summary>
/// Peak 陪伴者的玩闹 / 使坏能力。
/// </summary>
public sealed partial class CompanionPrankController : MonoBehaviour
{
    /// <summary>
    /// Shared binding flags so lookups find public and private instance members alike; static
    /// members are not matched.
    /// </summary>
    private static readonly System.Reflection.BindingFlags AnyInstance =
        System.Reflection.BindingFlags.Instance |
        System.Reflection.BindingFlags.Public |
        System.Reflection.BindingFlags.NonPublic;

    /// <summary>
    /// Each handle is resolved once when the type initialises; a null handle must be checked before
    /// use.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? LastThrownTimeField = typeof(Item).GetField("lastThrownTime", AnyInstance);

    private static readonly System.Reflection.FieldInfo? LastThrownAmountField = typeof(Item).GetField("lastThrownAmount", AnyInstance);
    private static readonly System.Reflection.FieldInfo? LastThrownCharacterField = typeof(Item).GetField("lastThrownCharacter", AnyInstance);
    private static readonly System.Reflection.FieldInfo? ItemTagsField = typeof(Item).GetField("itemTags", AnyInstance);

    // 玩家被 sticky 物挂住时需要的私有字段
    private static readonly System.Reflection.FieldInfo? StickyStuckField = typeof(StickyItemComponent).GetField("stuck", AnyInstance);

    /// <summary>
    /// These handles resolve against StickyItemComponent; a null result means that field name was
    /// not found on the type.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? StickyTransformField = typeof(StickyItemComponent).GetField("stuckToTransform", AnyInstance);
    private static readonly System.Reflection.FieldInfo? StickyAddWeightField = typeof(StickyItemComponent).GetField("addWeightToStuckPlayer", AnyInstance);
    private static readonly System.Reflection.FieldInfo? StickyAddThornsField = typeof(StickyItemComponent).GetField("addThornsToStuckPlayer", AnyInstance);

    // 球/重物类物理反应需要的 bonkable 私有字段
    private static readonly System.Reflection.FieldInfo? BonkableThrownField = typeof(Bonkable).GetField("thrown", AnyInstance);

    /// <summary>
    /// These handles resolve against Bonkable; any of them may be null if the name is absent.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? BonkableMinVelField = typeof(Bonkable).GetField("minBonkVelocity", AnyInstance);
    private static readonly System.Reflection.FieldInfo? BonkableMinVelThrownField = typeof(Bonkable).GetField("minBonkVelocityThrown", AnyInstance);
    private static readonly System.Reflection.FieldInfo? BonkableDecreaseMinField = typeof(Bonkable).GetField("decreaseMinVelocityIfRecentlyThrown", AnyInstance);
    private static readonly System.Reflection.FieldInfo? BonkableRagdollTimeField = typeof(Bonkable).GetField("ragdollTime", AnyInstance);
    private static readonly System.Reflection.FieldInfo? BonkableForceField = typeof(Bonkable).GetField("bonkForce", AnyInstance);

    // Breakable 私有字段
    private static readonly System.Reflection.FieldInfo? BreakableOnCollisionField = typeof(Breakable).GetField("breakOnCollision", AnyInstance);

    /// <summary>
    /// These handles resolve against Breakable and may individually be null.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? BreakableRagdollField = typeof(Breakable).GetField("ragdollCharacterOnBreak", AnyInstance);
    private static readonly System.Reflection.FieldInfo? BreakableMinVelField = typeof(Breakable).GetField("minBreakVelocity", AnyInstance);
    private static readonly System.Reflection.FieldInfo? BreakableAlreadyBrokeField = typeof(Breakable).GetField("alreadyBroke", AnyInstance);

    // Dynamite 私有字段句柄
    private static readonly System.Reflection.FieldInfo? DynamiteSparksField = typeof(Dynamite).GetField("sparks", AnyInstance);

    /// <summary>
    /// These handles resolve against Dynamite; _hasExploded is looked up by its underscore-prefixed
    /// name.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? DynamiteFuseTimeField = typeof(Dynamite).GetField("fuseTime", AnyInstance);
    private static readonly System.Reflection.FieldInfo? DynamiteStartFuseField = typeof(Dynamite).GetField("startingFuseTime", AnyInstance);
    private static readonly System.Reflection.FieldInfo? DynamiteHasExplodedField = typeof(Dynamite).GetField("_hasExploded", AnyInstance);

    // Beehive 私有字段句柄
    private static readonly System.Reflection.FieldInfo? BeehiveCurrentBeesField = typeof(Beehive).GetField("currentBees", AnyInstance);

    // Mob 私有字段句柄
    private static readonly System.Reflection.PropertyInfo? MobStateProp = typeof(Mob).GetProperty("mobState", AnyInstance);

    /// <summary>
    /// The mobState property and the _mobState field are resolved separately, so either one may be
    /// found without the other.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? MobStateField = typeof(Mob).GetField("_mobState", AnyInstance);
    private static readonly System.Reflection.FieldInfo? MobLastFellField = typeof(Mob).GetField(name: "lastFell", AnyInstance);
    private static readonly System.Reflection.FieldInfo? MobStartFlippingTickField = typeof(Mob).GetField(name: "startFlippingTick", AnyInstance);
    private static readonly System.Reflection.FieldInfo? MobFallTickField = typeof(Mob).GetField(name: "fallTick", AnyInstance);

    /// <summary>FakeItemManager 私有列表句柄</summary>
    private static readonly System.Reflection.FieldInfo? FakeItemManagerAllItemsField =
        typeof(FakeItemManager).GetField(
            "allFakeItems",
            System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.NonPublic |
            System.Reflection.BindingFlags.Public);

    /// <summary>
    /// Starts at -999, below any non-negative time value.
    /// </summary>
    private float _nextHitReactAt = -999f;

    /// <summary>
    /// 刚被松下的道具不能立刻当成撞人接击目标。
    /// </summary>
    private readonly Dictionary<int, float> _ignoredItemIdsUntil = new();

    /// <summary>
    /// Keyed by int, the same key type as _ignoredItemIdsUntil.
    /// </summary>
    private readonly Dictionary<int, Vector3> _prevActiveItemPos = new();

    /// <summary>
    /// Holds the string "none" until another value is assigned.
    /// </summary>
    private string _activeAilment = "none";

    /// <summary>
    /// Ground-truth snapshot of recently thrown companion props.
    /// </summary>
    private sealed class RecentCompanionThrow
    {
        public int ItemInstanceId;
        public Item? Item;
        public string ItemName;
        public string ItemKind;
        public Character? IntendedTarget;
        public string TargetLabel;
        public Vector3 LaunchPos;
        public Vector3 LaunchDir;
        public Vector3 TargetStartPos;
        /// <summary>
        /// Starts at float.MaxValue so the first distance compared against it is always smaller.
        /// </summary>
        public float ClosestApproachDist = float.MaxValue;
        public float ExpectedFlightTime;
        public float LaunchedAt;
        public float ExpiresAt;
        /// <summary>
        /// Starts false and is set once an outcome is recorded for this throw.
        /// </summary>
        public bool OutcomeReported;
    }

    /// <summary>候选道具的物理载体。Item 和 FakeItem 都可提供物理原型。</summary>
    private sealed class PrankItemCandidate
    {
        public Item? Item;
        public FakeItem? SourceFakeItem;
        public string DisplayName;
        public string Kind;
        public string Tier;
        public float Distance;
        public int Priority;

        /// <summary>
        /// True whenever a fake item is attached, even if Item is also set.
        /// </summary>
        public bool IsSourcePile => SourceFakeItem != null;

        /// <summary>
        /// Prefers the live Item and falls back to the fake item's realItemPrefab; null if neither
        /// is set.
        /// </summary>
        public Item? PrototypeItem => Item != null
            ? Item
            : SourceFakeItem != null ? SourceFakeItem.realItemPrefab
            : null;

        /// <summary>
        /// Returns Vector3.zero when neither source is set, so callers cannot tell a missing source
        /// from a prop at the origin.
        /// </summary>
        public Vector3 SourcePosition => Item != null
            ? Item.transform.position
            : SourceFakeItem != null ? SourceFakeItem.transform.position
            : Vector3.zero;

        /// <summary>
        /// The Item branch takes precedence: when Item is set, SourceFakeItem is never consulted,
        /// even if the Item check fails.
        /// </summary>
        public bool IsStillAvailable()
        {
            if (Item != null)
            {
                // A live item counts only while it is active, resting on the ground and not
                // blocking interaction.
                return Item.gameObject != null
                    && Item.gameObject.activeInHierarchy
                    && Item.itemState == ItemState.Ground
                    && !Item.blockInteraction;
            }
            // A fake item counts only while it is active, not yet picked up and still linked to a
            // real prefab.
            return SourceFakeItem != null
                && SourceFakeItem.gameObject != null
                && SourceFakeItem.gameObject.activeInHierarchy
                && !SourceFakeItem.pickedUp
                && SourceFakeItem.realItemPrefab != null;
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first hit returns, so an item carrying both a
    /// StickyCactus and a Snowball is classified as cactus (92), not snowball (100).
    /// </summary>
    internal static void ClassifyItem(Item it, out string displayName, out string kind, out string tier, out int priority)
    {
        // Uses the trimmed UI name when present, otherwise the object name with "(Clone)"
        // stripped.
        displayName = it.UIData != null && !string.IsNullOrWhiteSpace(it.UIData.itemName)
            ? it.UIData.itemName.Trim()
            : it.name.Replace("(Clone)", string.Empty).Trim();
        // Lower-casing the display name joined with the object name lets the substring tests match
        // English or Chinese words in either name.
        string hay = (displayName + " " + it.name).ToLowerInvariant();
        // Protected items return kind and tier "skip" with priority 0 before any other test.
        if (IsProtectedSpecialItem(it, hay))
        {
            kind = "skip";
            tier = "skip";
            priority = 0;
            return;
        }
        // Harmful obstacles and live creatures are more precise than generic Bonkable.
        if (it.GetComponentInChildren<StickyCactus>(true) != null ||
            it.GetComponentInChildren<CactusBall>(true) != null ||
            HasHarmfulStickyItem(it))
        { kind = "cactus"; tier = "chaotic"; priority = 92; return; }
        // A Scorpion component found but disabled does not count.
        Scorpion scorpion = it.GetComponentInChildren<Scorpion>(true);
        if (scorpion != null && scorpion.enabled) { kind = "scorpion"; tier = "chaotic"; priority = 94; return; }
        if (it.GetComponentInChildren<Beehive>(true) != null)
        { kind = "beehive"; tier = "chaotic"; priority = 90; return; }
        Dynamite dynamite = it.GetComponentInChildren<Dynamite>(true);
        // Dynamite that reports as exploded falls through to the later checks.
        if (dynamite != null && !IsDynamiteExploded(dynamite))
        { kind = "dynamite"; tier = "chaotic"; priority = 88; return; }
        // Computed once here because the frisbee, basketball, coconut and generic cases all depend
        // on it.
        bool bonkable = HasEffectiveBonkable(it) || HasRagdollBreakable(it);
        if (it.GetComponentInChildren<Snowball>(true) != null)
        { kind = "snowball"; tier = "playful"; priority = 100; return; }
        // A Frisbee component is enough by itself; without one, the item must be bonkable and have
        // a frisbee word in its name.
        if (it.GetComponentInChildren<Frisbee>(true) != null ||
            (bonkable && (hay.Contains("frisbee") || hay.Contains("飞盘"))))
        { kind = "frisbee"; tier = "playful"; priority = 93; return; }
        if (it.GetComponentInChildren<Basketball>(true) != null ||
            (bonkable && (hay.Contains("basketball") || hay.Contains("篮球"))))
        { kind = "basketball"; tier = "playful"; priority = 89; return; }
        BananaPeel banana = it.GetComponentInChildren<BananaPeel>(true);
        // A BananaPeel component found but disabled does not count.
        if (banana != null && banana.enabled) { kind = "banana"; tier = "playful"; priority = 86; return; }
        // Anything that is not a bonkable coconut ends inside this block: for example a bonkable
        // rigged item weighing 3 becomes bonkable/72, while the same item weighing 6 becomes skip.
        if (!bonkable || !(hay.Contains("coconut") || hay.Contains("椰")))
        {
            if (it.rig != null && it.CarryWeight <= 5f && bonkable)
            { kind = "bonkable"; tier = "playful"; priority = 72; return; }
            { kind = "skip"; tier = "skip"; priority = 0; return; }
        }
        // Reached only for a bonkable item whose name contains "coconut" or "椰".
        kind = "coconut"; tier = "playful"; priority = 84;
    }

    /// <summary>
    /// Destroys the trigger GameObject and VFX material held by this component, then nulls the
    /// references so later null checks treat them as gone.
    /// </summary>
    private void OnDestroy()
    {
        if (_hitTriggerGo != null)
        {
            Destroy(_hitTriggerGo);
            _hitTriggerGo = null;
        }
        if (_hitVfxMat != null)
        {
            Destroy(_hitVfxMat);
            _hitVfxMat = null;
        }
    }

    /// <summary>
    /// Accepted recent throws.
    /// </summary>
    private readonly List<RecentCompanionThrow> _recentCompanionThrows = new();

    /// <summary>
    /// Latest normalized watcher target spec.
    /// </summary>
    private string _prankWatchTargetSpec = "player";

    /// <summary>Human-readable label of `_prankWatchTargetSpec`.</summary>
    private string _prankWatchTargetLabel = "玩家";

    /// <summary>
    /// Optional item selection for the watched target.
    /// </summary>
    private string _prankWatchItemPref = string.Empty;

    /// <summary>
    /// Empty string until assigned.
    /// </summary>
    private string _prankWatchArmedClock = string.Empty;

    /// <summary>Why the latest arm candidate was rejected.</summary>
    private string _prankWatchUnsafeReason = string.Empty;

    /// <summary>
    /// Nearby-item records collected for the watcher, kept separate from _cachedNearbyDtos.
    /// </summary>
    private readonly List<NearbyPrankItemDto> _prankWatchReadyItems = new();

    /// <summary>
    /// Starts at -999, below any non-negative time value.
    /// </summary>
    private float _nextPrankWatchEvalAt = -999f;

    /// <summary>
    /// Starts at -999, below any non-negative time value.
    /// </summary>
    private float _prankOpportunityCooldownUntil = -999f;

    /// <summary>
    /// Starts at -999, below any non-negative time value.
    /// </summary>
    private float _nextScanCacheAt = -999f;

    /// <summary>
    /// Reused list instance; it is readonly, so its contents change but the reference does not.
    /// </summary>
    private readonly List<NearbyPrankItemDto> _cachedNearbyDtos = new();

    /// <summary>
    /// Separate component that can sit on another GameObject and route its trigger callbacks back
    /// to the controller.
    /// </summary>
    private sealed class TriggerForwarder : MonoBehaviour
    {
        public CompanionPrankController? Owner;

        private void OnTriggerEnter(Collider other)
        {
            // Nothing happens when Owner has not been assigned.
            Owner?.HandleTriggerEnter(other);
        }
    }
}

/*
 * Holds the companion's prank state and the item-inspection helpers behind it. Static helpers read
 * and write game item and mob internals through stored field and property accessors. Most of them
 * wrap that access in try/catch, so a missing accessor or a failed read gives a neutral default
 * (0, null or false) instead of an exception. The classification helpers (bonk, ragdoll-break,
 * sticky, protected) feed ResolveMinKnockdownSpeed and ResolveMinEffectiveThrowDistance, which
 * turn an item kind into speed and distance thresholds. Companion throws are kept in a list of at
 * most eight records, pruned on each record or lookup, so a later hit on a character can be traced
 * back to the throw that caused it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using PeakCompanion.Config;
using UnityEngine;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace PeakCompanion.Core
{
    public sealed partial class CompanionPrankController : MonoBehaviour
    {
        private const float ScanRadiusMeters = 18.5f;
        private const float MaxTargetRangeMeters = 24f;
        private const float MaxPlausibleHitSpeed = 42f;
        private const float MinChargedThrowHitSpeed = 6.5f;
        private const float MinChargedThrowAmount = 0.1f;
        private const float MinUnchargedRecentDropHitSpeed = 12.5f;
        private const float MinUnchargedDropHitSpeed = 10.5f;
        /// <summary>
        /// Also serves as the banana floor in ResolveMinKnockdownSpeed, so a banana starts at 9.5
        /// instead of the 11.8 default.
        /// </summary>
        private const float MinAmbientHitSpeed = 9.5f;
        private const float PrankOpportunityMinDebounceSec = 15f;
        private const float WatchEvalIntervalSec = 1f;

        private CompanionConfig _config;
        private CompanionController _controller;
        private ManualLogSource _log;

        // ---- Hit sensing ----
        private GameObject _hitTriggerGo;
        private SphereCollider _hitTriggerCol;
        private ParticleSystem _hitVfx;
        private Material _hitVfxMat;
        private Transform _ignoredSourceFakeTf;

        // ---- Knockback ----
        private Vector3 _knockbackVel;
        private Vector3 _knockbackOffset;
        private float _knockbackSpinDeg;
        private float _knockbackSpinVel;

        // ---- Ailment ----
        private float _ailmentEndsAt;

        // ---- Pranks ----
        private bool _isExecutingPrank;
        private Vector3 _prankFlyTargetPos;
        private Vector3 _prankLookTargetPos;
        private bool _hasPrankLookTarget;
        private Item _carriedPrankItem;
        private Item _recentlyThrownPrankItem;
        private float _recentlyThrownPrankUntil;
        private float _prankCooldownUntil;

        // ---- Player prank watch ----
        private bool _prankWatchActive;
        /// <summary>
        /// Zero means no arming time is known, and BuildPrankWatchDto then reports ArmedAtMs as
        /// null.
        /// </summary>
        private long _prankWatchArmedAtUnixMs;
        /// <summary>
        /// A count of zero is reported as a null ThrowsSinceArmed in the DTO.
        /// </summary>
        private int _prankWatchThrowsSinceArmed;
        private bool _prankWatchTargetSafe;
        private bool _prankWatchOpportunityReady;
        private bool _wasOpportunityReadyLastTick;

        // ---- Deferred retaliation ----
        private bool _hasPendingOfflineRetaliation;
        private Character _pendingRetaliateTarget;
        private float _pendingRetaliateAt;
        private float _nextOfflineAutoPrankAt;

        // =================================================================
        // Ballistic flight support
        // =================================================================

        internal static void PrepareMobForBallisticFlight(Item item, bool syncNetwork = true)
        {
            // Readies an item that has a Mob child for being flung. It wakes the mob, resets its
            // state to 0 unless the state is 3, clears the fall timers, recenters the visuals and
            // frees the rigidbody constraints. A null item or no Mob returns early, and any
            // exception silently skips the remaining steps.
            if (item == null) return;
            try
            {
                var mob = item.GetComponentInChildren<Mob>(true);
                if (mob == null) return;
                if (mob.sleeping)
                {
                    mob.sleeping = false;
                    mob.UpdateSleeping();
                }
                // If the state cannot be read, oldState stays 0, so the local reset still runs but
                // no RPC is sent.
                int oldState = 0;
                if (MobStateField != null)
                {
                    var raw = MobStateField.GetValue(mob);
                    if (raw != null) oldState = Convert.ToInt32(raw);
                }
                if (oldState != 3)
                {
                    // Writing through the property is preferred when it has a setter, and the raw
                    // field is the fallback. The zero value is built from the member's own type,
                    // so SetValue receives a value of the matching enum type.
                    if (MobStateProp != null && MobStateProp.CanWrite)
                    {
                        var zero = Enum.ToObject(MobStateProp.PropertyType, 0);
                        MobStateProp.SetValue(mob, zero);
                    }
                    else if (MobStateField != null)
                    {
                        var zero = Enum.ToObject(MobStateField.FieldType, 0);
                        MobStateField.SetValue(mob, zero);
                    }
                    // Only the view's owner broadcasts, and only when the previous state was
                    // nonzero. An RPC failure is ignored, so the local reset stands.
                    if (syncNetwork && mob.photonView != null && mob.photonView.IsMine && oldState != 0)
                    {
                        try
                        {
                            mob.photonView.RPC("RPC_SyncMobState", RpcTarget.Others, 0);
                        }
                        catch { }
                    }
                }
                // Each of these writes is skipped when its accessor is null. The last-fell time
                // becomes now and the flip and fall ticks return to zero.
                MobLastFellField?.SetValue(mob, Time.time);
                MobStartFlippingTickField?.SetValue(mob, 0f);
                MobFallTickField?.SetValue(mob, 0f);
                if (mob.visuals != null)
                    mob.visuals.localPosition = Vector3.zero;
                // Removing all constraints lets the rigidbody move and rotate on every axis during
                // flight.
                if (item.rig != null)
                    item.rig.constraints = RigidbodyConstraints.None;
            }
            catch { }
        }

        internal static float GetLastThrownTime(Item item)
        {
            // Returns 0 when the item or the accessor is missing, when the stored value is not a
            // float, or when the read throws. The amount and thrower getters below follow the same
            // pattern.
            if (item == null || LastThrownTimeField == null) return 0f;
            try { return LastThrownTimeField.GetValue(item) is float f ? f : 0f; }
            catch { return 0f; }
        }

        internal static float GetLastThrownAmount(Item item)
        {
            if (item == null || LastThrownAmountField == null) return 0f;
            try { return LastThrownAmountField.GetValue(item) is float f ? f : 0f; }
            catch { return 0f; }
        }

        internal static Character GetLastThrownCharacter(Item item)
        {
            if (item == null || LastThrownCharacterField == null) return null;
            try { return LastThrownCharacterField.GetValue(item) as Character; }
            catch { return null; }
        }

        // =================================================================
        // 自动物品选择：力度压制 + 破坏性 gate + ItemTags 保护
        // =================================================================

        /// <summary>存在启用的 Bonkable，且 ragdollTime 或 force 足够</summary>
        private static bool HasEffectiveBonkable(Item item)
        {
            // Searches the Bonkables, inactive children included; the first enabled one with
            // ragdoll time above 0.05 or force above 1 returns true. An unreadable value counts as
            // 0, and an exception partway through the scan returns false even if a later component
            // would qualify.
            if (item == null) return false;
            try
            {
                var bonkables = item.GetComponentsInChildren<Bonkable>(true);
                foreach (var b in bonkables)
                {
                    if (b == null || !b.enabled) continue;
                    float rt = BonkableRagdollTimeField != null && BonkableRagdollTimeField.GetValue(b) is float r ? r : 0f;
                    float force = BonkableForceField != null && BonkableForceField.GetValue(b) is float ff ? ff : 0f;
                    if (rt > 0.05f || force > 1f) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>Breakable：onCollision&&ragdollCharacter 且未 hasAlreadyBroken</summary>
        private static bool HasRagdollBreakable(Item item)
        {
            // All three flags must hold on the same enabled Breakable. A missing accessor reads as
            // false, which for the already-broken flag counts as not broken.
            if (item == null) return false;
            try
            {
                var breakables = item.GetComponentsInChildren<Breakable>(true);
                foreach (var b in breakables)
                {
                    if (b == null || !b.enabled) continue;
                    bool onCollision = BreakableOnCollisionField != null && BreakableOnCollisionField.GetValue(b) is bool oc && oc;
                    bool ragdoll = BreakableRagdollField != null && BreakableRagdollField.GetValue(b) is bool rg && rg;
                    bool broke = BreakableAlreadyBrokeField != null && BreakableAlreadyBrokeField.GetValue(b) is bool br && br;
                    if (onCollision && ragdoll && !broke) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>存在 StickyItemComponent 且有实际伤害/重量加成（蜜蜂/仙人掌）</summary>
        private static bool HasHarmfulStickyItem(Item item)
        {
            // An enabled sticky component that adds any thorns or any weight counts as harmful.
            // Zero on both counts as harmless.
            if (item == null) return false;
            try
            {
                var stickies = item.GetComponentsInChildren<StickyItemComponent>(true);
                foreach (var s in stickies)
                {
                    if (s == null || !s.enabled) continue;
                    int thorns = StickyAddThornsField != null && StickyAddThornsField.GetValue(s) is int t ? t : 0;
                    int weight = StickyAddWeightField != null && StickyAddWeightField.GetValue(s) is int w ? w : 0;
                    if (thorns > 0 || weight > 0) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>Dynamite.hasExploded（避免重复触发）</summary>
        private static bool IsDynamiteExploded(Dynamite dyn)
        {
            // A null dynamite counts as already exploded, but a missing accessor or a failed read
            // counts as not exploded.
            if (dyn == null) return true;
            try
            {
                return DynamiteHasExplodedField != null && DynamiteHasExplodedField.GetValue(dyn) is bool he && he;
            }
            catch { return false; }
        }

        /// <summary>双保险保护：按名字关键词 + ItemTags 位掩码</summary>
        private static bool IsProtectedSpecialItem(Item item, string lowName)
        {
            // The name check comes first and sits outside the try. lowName must be non-null, and
            // because Contains is case-sensitive against these lowercase keywords, it must already
            // be lowercased.
            if (lowName.Contains("backpack") || lowName.Contains("scout_effigy") ||
                lowName.Contains("effigy") || lowName.Contains("flare") ||
                lowName.Contains("rope") || lowName.Contains("piton") ||
                lowName.Contains("luggage") || lowName.Contains("cursed") ||
                lowName.Contains("skull") || lowName.Contains("idol") ||
                lowName.Contains("bugle") || lowName.Contains("bingbong") ||
                lowName.Contains("bing_bong") || lowName.Contains("bing bong") ||
                lowName.Contains("lantern") || lowName.Contains("torch") ||
                lowName.Contains("medkit"))
                return true;

            if (item != null && ItemTagsField != null)
            {
                try
                {
                    var raw = ItemTagsField.GetValue(item);
                    if (raw != null)
                    {
                        int mask = Convert.ToInt32(raw);
                        // Any bit shared with the 849 mask protects the item. Unreadable tags fall
                        // through to false.
                        if ((mask & 849) != 0) return true;
                    }
                }
                catch { }
            }
            return false;
        }

        private static void SetThrownFields(Item item, float time, float amount, Character thrower)
        {
            if (item == null) return;
            // Each write has its own try, so a failure on one field still lets the other two be
            // written.
            try { LastThrownTimeField?.SetValue(item, time); } catch { }
            try { LastThrownAmountField?.SetValue(item, amount); } catch { }
            try { LastThrownCharacterField?.SetValue(item, thrower); } catch { }
        }

        /// <summary>标记 thrown=true 并触发 GlobalEvents</summary>
        private static void MarkBonkableAndGlobalThrown(Item item)
        {
            // Sets the thrown flag on every Bonkable and then raises the global item-thrown event.
            // The two steps have separate try blocks, so the event still fires if flagging fails.
            if (item == null) return;
            try
            {
                var bonks = item.GetComponentsInChildren<Bonkable>(true);
                for (int i = 0; i < bonks.Length; i++)
                {
                    if (bonks[i] != null)
                        BonkableThrownField?.SetValue(bonks[i], true);
                }
            }
            catch { }
            try { GlobalEvents.TriggerItemThrown(item); } catch { }
        }

        private static float ResolveMinKnockdownSpeed(Item item, string kind)
        {
            // Starts from a per-kind floor, which component data can only raise, and finally
            // clamps the result to 8.5–23.8.
            float min = 11.8f;
            switch (kind)
            {
                case "frisbee": min = 15.2f; break;
                case "coconut":
                case "basketball": min = 13.8f; break;
                case "snowball": min = 12.6f; break;
                case "banana": min = MinAmbientHitSpeed; break;
                case "beehive":
                case "scorpion":
                case "dynamite":
                case "cactus": min = 11.8f; break;
            }

            if (item != null)
            {
                try
                {
                    var bonk = item.GetComponentInChildren<Bonkable>(true);
                    if (bonk != null)
                    {
                        float baseMin = BonkableMinVelField != null && BonkableMinVelField.GetValue(bonk) is float bmn ? bmn : 0f;
                        float thrownMin = BonkableMinVelThrownField != null && BonkableMinVelThrownField.GetValue(bonk) is float bmt ? bmt : 0f;
                        bool decreaseMin = BonkableDecreaseMinField != null && BonkableDecreaseMinField.GetValue(bonk) is bool dm && dm;
                        // When the component lowers its minimum for thrown items and has a thrown
                        // value above 0.1, the smaller of the base and thrown minimums is used,
                        // and a base at or below 0.1 is replaced by the thrown value. Example:
                        // base 8, thrown 5 gives 5; base 0, thrown 5 gives 5; with decreaseMin
                        // false the gate is simply the base.
                        float thrownGateBase = decreaseMin && thrownMin > 0.1f
                            ? Mathf.Min(baseMin > 0.1f ? baseMin : thrownMin, thrownMin)
                            : baseMin;
                        if (thrownGateBase > 0.5f)
                        {
                            // A margin is added on top of the gate: 2.4 for gates of 18 or more,
                            // 3.6 otherwise. Example: gate 5 on a frisbee gives max(15.2, 8.6) =
                            // 15.2, while gate 12 on an unlisted kind gives max(11.8, 15.6) =
                            // 15.6.
                            float airDominance = thrownGateBase >= 18f ? 2.4f : 3.6f;
                            min = Mathf.Max(min, thrownGateBase + airDominance);
                        }
                    }

                    var br = item.GetComponentInChildren<Breakable>(true);
                    if (br != null && br.enabled)
                    {
                        bool breakOnCollision = BreakableOnCollisionField != null && BreakableOnCollisionField.GetValue(br) is bool oc && oc;
                        bool ragdoll = BreakableRagdollField != null && BreakableRagdollField.GetValue(br) is bool rg && rg;
                        if (breakOnCollision && ragdoll)
                        {
                            float brMin = BreakableMinVelField != null && BreakableMinVelField.GetValue(br) is float bmn ? bmn : 0f;
                            // A breakable that ragdolls on collision needs 3.2 above its own
                            // minimum. A minimum of 10 lifts the floor to 13.2 if it was lower.
                            if (brMin > 0.5f)
                                min = Mathf.Max(min, brMin + 3.2f);
                        }
                    }
                }
                catch { }
            }

            // Example: a bonk gate of 20 gives 22.4, which is kept, while a gate of 22 gives 24.4,
            // which clamps to 23.8.
            return Mathf.Clamp(min, 8.5f, 23.8f);
        }

        private static float ResolveMinEffectiveThrowDistance(Item item, string kind)
        {
            // Named kinds return before any component scan. Other items get 4.2 when they have an
            // effective bonk or a ragdoll breakable, and 3.6 otherwise.
            if (kind == "banana") return 2.8f;
            if (kind == "frisbee") return 4.6f;
            if (kind == "basketball" || kind == "coconut" || kind == "snowball" || kind == "bonkable")
                return 4.2f;
            if (HasEffectiveBonkable(item) || HasRagdollBreakable(item)) return 4.2f;
            return 3.6f;
        }

        public bool IsExecutingPrank => _isExecutingPrank;
        public Vector3 PrankFlyTargetPos => _prankFlyTargetPos;
        public bool HasPrankLookTarget => _hasPrankLookTarget;
        public Vector3 PrankLookTargetPos => _prankLookTargetPos;
        public bool IsPrankWatchActive => _prankWatchActive;

        /// <summary>
        /// Reports none once the unscaled clock passes the end time, even if _activeAilment still
        /// holds a name. Because unscaled time is used, ailment timers are unaffected by the game's
        /// time scale.
        /// </summary>
        public string ActiveAilment => Time.unscaledTime < _ailmentEndsAt ? _activeAilment : "none";

        public float AilmentRemainingSec => Mathf.Max(0f, _ailmentEndsAt - Time.unscaledTime);

        public float PrankCooldownRemainingSec => Mathf.Max(0f, _prankCooldownUntil - Time.unscaledTime);

        /// <summary>
        /// Frosted slows the companion to 68% and dizzy to 82%. Any other ailment, or an expired
        /// one, gives full speed.
        /// </summary>
        public float SpeedMultiplier
        {
            get
            {
                if (ActiveAilment == "frosted") return 0.68f;
                if (ActiveAilment == "dizzy") return 0.82f;
                return 1f;
            }
        }

        /// <summary>Clears the ailment and any knockback state.</summary>
        public void ClearAilment()
        {
            // Zeroing the end time makes ActiveAilment report none at once, and the knockback
            // motion and spin stop along with it.
            _activeAilment = "none";
            _ailmentEndsAt = 0f;
            _knockbackVel = Vector3.zero;
            _knockbackOffset = Vector3.zero;
            _knockbackSpinDeg = 0f;
            _knockbackSpinVel = 0f;
        }

        /// <summary>Item-throw prank pace in seconds. <c>PrankThrowCooldownSec ≤ 0.05</c>, NaN or infinite gives 0;
        /// larger values clamp to at most 300.</summary>
        public float ResolveOnlinePrankCooldownSec()
        {
            // A missing config or entry also gives 0. Examples: 0.05 gives 0, 12 stays 12 and 500
            // becomes 300.
            if (_config == null || _config.PrankThrowCooldownSec == null) return 0f;
            var v = _config.PrankThrowCooldownSec.Value;
            if (float.IsNaN(v) || float.IsInfinity(v)) return 0f;
            if (v <= 0.05f) return 0f;
            return Mathf.Clamp(v, 0f, 300f);
        }

        private bool ShouldAutoClearPrankWatchOnThrow()
        {
            // Off unless the config entry exists and its value is true.
            return _config != null && _config.AutoClearPrankWatchOnThrow != null && _config.AutoClearPrankWatchOnThrow.Value;
        }

        public void ClearPrankWatch(bool notify = true)
        {
            // The change event fires only if a watch was active, so repeated clears stay silent,
            // and notify=false suppresses it in any case. Target spec and label return to their
            // defaults rather than becoming empty.
            bool wasActive = _prankWatchActive;
            _prankWatchActive = false;
            _prankWatchTargetSpec = "player";
            _prankWatchTargetLabel = "玩家";
            _prankWatchItemPref = string.Empty;
            _prankWatchArmedClock = string.Empty;
            _prankWatchArmedAtUnixMs = 0L;
            _prankWatchThrowsSinceArmed = 0;
            _prankWatchTargetSafe = false;
            _prankWatchUnsafeReason = string.Empty;
            _prankWatchOpportunityReady = false;
            _wasOpportunityReadyLastTick = false;
            _prankWatchReadyItems.Clear();
            if (wasActive && notify) OnPrankWatchChanged?.Invoke();
        }

        public PrankWatchDto BuildPrankWatchDto()
        {
            // Returns null both when no watch is armed and when mischief mode normalizes to off.
            // An armed watch is therefore hidden while the mode is off, but it is not cleared.
            if (!_prankWatchActive) return null;
            if (ResolveNormalizedMischiefMode() == "off")
                return null;
            // Blank strings become defaults or null, and zero counters and timestamps become null.
            // The unsafe reason appears only while the target is unsafe, and ReadyItems is a new
            // list, so callers cannot change the live one.
            return new PrankWatchDto
            {
                Active = true,
                Target = string.IsNullOrWhiteSpace(_prankWatchTargetSpec)
                    ? "player"
                    : _prankWatchTargetSpec,
                TargetLabel = string.IsNullOrWhiteSpace(_prankWatchTargetLabel)
                    ? "玩家"
                    : _prankWatchTargetLabel,
                ItemPreference = string.IsNullOrWhiteSpace(_prankWatchItemPref)
                    ? null
                    : _prankWatchItemPref,
                ArmedAtClock = _prankWatchArmedClock ?? string.Empty,
                ArmedAtMs = _prankWatchArmedAtUnixMs > 0L ? (long?)_prankWatchArmedAtUnixMs : null,
                ThrowsSinceArmed = _prankWatchThrowsSinceArmed > 0 ? (int?)_prankWatchThrowsSinceArmed : null,
                TargetSafe = _prankWatchTargetSafe,
                UnsafeReason = (!_prankWatchTargetSafe && !string.IsNullOrWhiteSpace(_prankWatchUnsafeReason))
                    ? _prankWatchUnsafeReason
                    : null,
                OpportunityReady = _prankWatchOpportunityReady,
                ReadyItems = _prankWatchReadyItems.Count > 0
                    ? new List<NearbyPrankItemDto>(_prankWatchReadyItems)
                    : null,
            };
        }

        private RecentCompanionThrow RecordRecentCompanionThrow(
            Item item,
            string displayName,
            string kind,
            Character target,
            string targetLabel,
            Vector3 launchPos,
            Vector3 launchDir,
            float expectedFlightTime)
        {
            // Returns null for a null item. Otherwise it prunes expired records first, then
            // appends the new one. Banana throws live 22 s and other throws 5.5 s. Flight time is
            // clamped to 0.12–2.2 s, and a near-zero launch direction becomes forward. Closest
            // approach starts at float.MaxValue, so any measured distance replaces it.
            if (item == null) return null;
            float now = Time.unscaledTime;
            PruneRecentCompanionThrows(now);
            float ttl = kind == "banana" ? 22f : 5.5f;
            var rec = new RecentCompanionThrow
            {
                ItemInstanceId = item.GetInstanceID(),
                Item = item,
                ItemName = string.IsNullOrWhiteSpace(displayName) ? item.name : displayName,
                ItemKind = string.IsNullOrWhiteSpace(kind) ? "throwable" : kind,
                IntendedTarget = target,
                TargetLabel = string.IsNullOrWhiteSpace(targetLabel) ? "玩家" : targetLabel,
                LaunchPos = launchPos,
                LaunchDir = launchDir.sqrMagnitude > 0.001f ? launchDir.normalized : Vector3.forward,
                TargetStartPos = target != null ? target.Center : launchPos,
                ExpectedFlightTime = Mathf.Clamp(expectedFlightTime, 0.12f, 2.2f),
                LaunchedAt = now,
                ExpiresAt = now + ttl,
                ClosestApproachDist = float.MaxValue,
                OutcomeReported = false,
            };
            _recentCompanionThrows.Add(rec);
            // Records are appended in launch order, so index 0 is the oldest and is evicted first
            // once the list exceeds eight.
            while (_recentCompanionThrows.Count > 8)
                _recentCompanionThrows.RemoveAt(0);
            return rec;
        }

        private void PruneRecentCompanionThrows(float now)
        {
            // Walks backward so that RemoveAt does not skip entries. A record is dropped once it
            // has expired or its item reference compares equal to null.
            for (int i = _recentCompanionThrows.Count - 1; i >= 0; i--)
            {
                var rec = _recentCompanionThrows[i];
                if (rec == null || now >= rec.ExpiresAt || rec.Item == null)
                    _recentCompanionThrows.RemoveAt(i);
            }
        }

        internal bool TryMatchRecentCompanionThrow(Item item, Character victim, out string itemName, out string itemKind)
        {
            // Both outputs stay empty strings when no record matches.
            itemName = string.Empty;
            itemKind = string.Empty;
            var rec = FindRecentCompanionThrow(item, victim);
            if (rec == null) return false;
            itemName = rec.ItemName;
            itemKind = rec.ItemKind;
            return true;
        }

        internal void MarkRecentCompanionThrowOutcomeReported(Item item, Character victim)
        {
            // Only the single record the lookup finds is marked, and no match does nothing.
            var rec = FindRecentCompanionThrow(item, victim);
            if (rec != null) rec.OutcomeReported = true;
        }

        private RecentCompanionThrow FindRecentCompanionThrow(Item item, Character victim)
        {
            float now = Time.unscaledTime;
            PruneRecentCompanionThrows(now);
            // Searches in two passes, newest record first. The first pass matches the exact item
            // by reference or instance id, and the second matches by distance to the victim.
            if (_recentCompanionThrows.Count == 0) return null;

            if (item != null)
            {
                int id = item.GetInstanceID();
                for (int i = _recentCompanionThrows.Count - 1; i >= 0; i--)
                {
                    var rec = _recentCompanionThrows[i];
                    if (rec.Item == item || rec.ItemInstanceId == id)
                        return rec;
                }
            }

            if (victim != null)
            {
                var body = victim.Center;
                float hitRadius = 3.6f;
                float aimedHitRadius = 5.2f;
                for (int i = _recentCompanionThrows.Count - 1; i >= 0; i--)
                {
                    var rec = _recentCompanionThrows[i];
                    if (rec.Item == null) continue;
                    float dist = Vector3.Distance(rec.Item.transform.position, body);
                    // A record matches when its item is within 3.6 of the victim's center, or
                    // within 5.2 if the victim was the intended target and the launch was at most
                    // 3.5 s ago. Example: an item 4.5 away from its intended target matches 2 s
                    // after launch but not 4 s after.
                    if (dist <= hitRadius
                        || (rec.IntendedTarget == victim && dist <= aimedHitRadius
                            && now - rec.LaunchedAt <= 3.5f))
                        return rec;
                }
            }

            return null;
        }

        private static bool IsItemStuckToCharacter(Item item, Character ch)
        {
            if (item == null || ch == null) return false;
            try
            {
                // Only the first sticky component found is checked, and an exception counts as not
                // stuck.
                var sticky = item.GetComponentInChildren<StickyItemComponent>(true);
                if (sticky != null && sticky.stuckToCharacter == ch)
                    return true;
            }
            catch { }
            return false;
        }

        private static float DistanceToCharacterBody(Vector3 point, Character target)
        {
            // Measures to a segment running from 0.55 below the center to 0.16 above the head,
            // with the projection clamped to the segment ends. Example: with the head straight
            // above the center, a point level with the center and 1 m to the side is 1 m away. A
            // near-zero segment falls back to distance from the center.
            if (target == null) return float.MaxValue;
            var a = target.Center - Vector3.up * 0.55f;
            var b = target.Head + Vector3.up * 0.16f;
            var ab = b - a;
            float lenSqr = ab.sqrMagnitude;
            if (lenSqr < 0.0001f) return Vector3.Distance(point, target.Center);
            float t = Mathf.Clamp01(Vector3.Dot(point - a, ab) / lenSqr);
            var nearest = a + ab * t;
            return Vector3.Distance(point, nearest);
        }

        private static string FormatTargetDesc(Character target, string fallbackLabel)
        {
            // The local player gets the player wording and others get the teammate wording, each
            // with the trimmed name when one exists. The fallback label is used only when there is
            // no target or the target is a nameless remote character.
            if (target == null)
            {
                if (!string.IsNullOrWhiteSpace(fallbackLabel)) return fallbackLabel;
                return "目标";
            }
            string nm = !string.IsNullOrWhiteSpace(target.characterName) ? target.characterName.Trim() : string.Empty;
            if (target.IsLocal) return !string.IsNullOrEmpty(nm) ? ("玩家「" + nm + "」") : "玩家";
            if (!string.IsNullOrEmpty(nm)) return "队友「" + nm + "」";
            if (!string.IsNullOrWhiteSpace(fallbackLabel)) return fallbackLabel;
            return "队友";
        }
    }
}

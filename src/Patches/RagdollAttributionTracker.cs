/*
 * Works out why a character dropped into a ragdoll and reports it as a player or teammate event.
 * Harmony prefixes on bonks, banana peels, jellyfish, tumbleweeds and grab-throws store
 * short-lived per-victim cause hints. Explosions and tornado captures are kept as single shared
 * fields. Other prefixes open windows in which a fall counts as self-inflicted: emotes,
 * fall-damage checks, cannon launches, rescue hooks, waterfalls and the beach start. When the fall
 * RPC runs, HandleCharacterFallPrefix filters the fall, consumes the hint or infers a cause,
 * applies a per-victim cooldown and hands a summary plus a data dictionary to the plugin.
 */
using System.Reflection;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace PeakCompanion.Patches
{
    internal static class RagdollAttributionTracker
    {
        /// <summary>
        /// Report cooldowns per victim in unscaled seconds: 14 for the local player, 16 for
        /// teammates, and 5 after a companion hit; companion hits also ignore any cooldown still
        /// running.
        /// </summary>
        private const float LocalPlayerCooldownSec = 14f;
        private const float TeammateCooldownSec = 16f;
        private const float CompanionHitCooldownSec = 5f;
        /// <summary>
        /// Falls of non-local characters farther than this many units from the local character are
        /// not reported.
        /// </summary>
        private const float MaxTeammateObserveDist = 24f;

        /// <summary>
        /// These reflection handles read private fields of game types. Any of them is null if the
        /// field does not exist, and every use below is guarded by a null check or a
        /// null-conditional.
        /// </summary>
        private static readonly BindingFlags AnyInstance =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Owner of a CharacterAnimations, read by the emote suppression patch to find whom to
        /// suppress.
        /// </summary>
        internal static readonly FieldInfo AnimCharField =
            typeof(CharacterAnimations).GetField("character", AnyInstance);

        /// <summary>
        /// Read in IsSelfSuppressed so that a character who is emoting is not reported.
        /// </summary>
        internal static readonly FieldInfo AnimEmotingField =
            typeof(CharacterAnimations).GetField("emoting", AnyInstance);

        /// <summary>
        /// Read in IsSelfSuppressed; a value from 0 up to 2.2 counts as a recent emote and
        /// suppresses the report.
        /// </summary>
        internal static readonly FieldInfo AnimSinceEmoteField =
            typeof(CharacterAnimations).GetField("sinceEmoteStart", AnyInstance);

        /// <summary>
        /// Item behind a Bonkable, used to match companion throws and to look up the last thrower.
        /// </summary>
        internal static readonly FieldInfo BonkableItemField =
            typeof(Bonkable).GetField("item", AnyInstance);

        /// <summary>
        /// Item behind a BananaPeel, used the same way as the Bonkable item.
        /// </summary>
        internal static readonly FieldInfo BananaItemField =
            typeof(BananaPeel).GetField("item", AnyInstance);

        /// <summary>
        /// Thrower and the character it is holding, both read in the grab-throw prefix.
        /// </summary>
        internal static readonly FieldInfo GrabbingCharField =
            typeof(CharacterGrabbing).GetField("character", AnyInstance);

        internal static readonly FieldInfo DataGrabbedPlayerField =
            typeof(CharacterData).GetField("grabbedPlayer", AnyInstance);

        /// <summary>
        /// Instance ID to the unscaled time until which that character's falls count as
        /// self-inflicted; an expired entry is removed on its next lookup.
        /// </summary>
        private static readonly Dictionary<int, float> SelfSuppressUntil = new Dictionary<int, float>();
        /// <summary>
        /// Latest cause hint per victim instance ID; a newer hint overwrites an older one, and the
        /// next fall removes it.
        /// </summary>
        private static readonly Dictionary<int, CauseHint> CauseHints = new Dictionary<int, CauseHint>();
        /// <summary>
        /// Instance ID to the unscaled time before which non-companion reports for that victim are
        /// dropped.
        /// </summary>
        private static readonly Dictionary<int, float> EventCooldownUntil = new Dictionary<int, float>();

        /// <summary>
        /// Count of fall-damage checks currently running. While it is above zero, every fall is
        /// treated as self-inflicted.
        /// </summary>
        private static int _selfFallCheckDepth;
        /// <summary>
        /// The starting value of -999 keeps the 0.45 s explosion window closed until a real
        /// explosion is recorded.
        /// </summary>
        private static float _lastExplosionAt = -999f;
        private static Vector3 _lastExplosionPos;
        private static bool _lastExplosionWasCompanion;
        /// <summary>
        /// The starting value of -999 keeps the 0.45 s tornado window closed until a capture is
        /// recorded.
        /// </summary>
        private static float _lastTornadoAt = -999f;
        private static Vector3 _lastTornadoPos;

        /// <summary>
        /// Called from the fall-damage prefixes and paired with ExitSelfFallCheck in a Harmony
        /// finalizer. The finalizer runs even if the checked method throws, so the depth goes back
        /// down.
        /// </summary>
        public static void EnterSelfFallCheck()
        {
            _selfFallCheckDepth++;
        }

        public static void ExitSelfFallCheck()
        {
            // Stops at zero, so an extra exit cannot push the depth negative and hide later
            // checks.
            if (_selfFallCheckDepth > 0)
                _selfFallCheckDepth--;
        }

        public static void MarkSelfSuppressed(Character ch, float durationSec)
        {
            if (ch == null)
                return;
            int id = ch.GetInstanceID();
            // The duration is clamped to 0.2–10 s. For example, 4 s requested at unscaled time 100
            // suppresses until 104, and 30 s is cut to 10.
            float until = Time.unscaledTime + Mathf.Clamp(durationSec, 0.2f, 10f);
            // Keeps the later deadline, so a short mark cannot cut a longer window that is already
            // open.
            if (!SelfSuppressUntil.TryGetValue(id, out float cur) || until > cur)
                SelfSuppressUntil[id] = until;
        }

        /// <summary>
        /// Stores what the next fall of this victim should be blamed on. The TTL is clamped to
        /// 0.2–2 s (default 0.75), so a hint only applies to a fall that follows closely; null
        /// strings become empty strings.
        /// </summary>
        public static void RecordCauseHint(
            Character victim,
            string causeKind,
            string itemName,
            Character culprit,
            bool isCompanionThrow,
            float ttlSec = 0.75f,
            Item item = null)
        {
            if (victim == null)
                return;
            CauseHints[victim.GetInstanceID()] = new CauseHint
            {
                CauseKind = causeKind ?? string.Empty,
                ItemName = itemName ?? string.Empty,
                Item = item,
                Culprit = culprit,
                IsCompanionThrow = isCompanionThrow,
                ExpiresAt = Time.unscaledTime + Mathf.Clamp(ttlSec, 0.2f, 2f)
            };
        }

        /// <summary>
        /// Keeps only the most recent explosion. A fall is blamed on it when it comes within 0.45 s
        /// and 10.5 units.
        /// </summary>
        public static void RecordExplosion(Vector3 pos, bool isCompanion)
        {
            _lastExplosionAt = Time.unscaledTime;
            _lastExplosionPos = pos;
            _lastExplosionWasCompanion = isCompanion;
        }

        /// <summary>
        /// Keeps only the most recent capture. A fall is blamed on it when it comes within 0.45 s
        /// and 16.5 units.
        /// </summary>
        public static void RecordTornadoCapture(Vector3 pos)
        {
            _lastTornadoAt = Time.unscaledTime;
            _lastTornadoPos = pos;
        }

        /// <summary>
        /// Returns true, meaning do not report, for any of these: a null character, a running
        /// fall-damage check, an open suppression window, use of the emote wheel, an active emote,
        /// or an emote started less than 2.2 s ago.
        /// </summary>
        private static bool IsSelfSuppressed(Character ch)
        {
            if (ch == null)
                return true;
            if (_selfFallCheckDepth > 0)
                return true;

            int id = ch.GetInstanceID();
            float now = Time.unscaledTime;
            if (SelfSuppressUntil.TryGetValue(id, out float until))
            {
                if (now < until)
                    return true;
                // The deadline has passed, so the stale entry is dropped and the checks below
                // decide.
                SelfSuppressUntil.Remove(id);
            }

            try
            {
                if (ch.data != null && ch.data.usingEmoteWheel)
                    return true;
                CharacterAnimations anim = ch.refs != null ? ch.refs.animations : null;
                if (anim != null)
                {
                    bool emoting = false;
                    if (AnimEmotingField != null)
                    {
                        object v = AnimEmotingField.GetValue(anim);
                        if (v is bool b)
                            emoting = b;
                    }
                    if (emoting)
                        return true;

                    // Stays 999 if the field is missing or not a float, which fails the 2.2 s
                    // test; a negative value also fails it.
                    float since = 999f;
                    if (AnimSinceEmoteField != null)
                    {
                        object v = AnimSinceEmoteField.GetValue(anim);
                        if (v is float f)
                            since = f;
                    }
                    if (since >= 0f && since < 2.2f)
                        return true;
                }
            }
            catch
            {
            }
            // Also reached when reflection or component access throws, so an error counts as not
            // suppressed.
            return false;
        }

        /// <summary>
        /// Removes the victim's hint even when it has expired, so a hint is read at most once.
        /// Returns null when there is no hint or when unscaled time is past ExpiresAt.
        /// </summary>
        private static CauseHint ConsumeCauseHint(Character victim)
        {
            if (victim == null)
                return null;
            int id = victim.GetInstanceID();
            if (!CauseHints.TryGetValue(id, out CauseHint hint))
                return null;
            CauseHints.Remove(id);
            if (Time.unscaledTime > hint.ExpiresAt)
                return null;
            return hint;
        }

        /// <summary>
        /// Uses the UI item name if it is set, else the Unity object name with "(Clone)" removed,
        /// else the fallback; an exception also gives the fallback.
        /// </summary>
        internal static string ResolveItemDisplayName(Item item, string fallback = "道具")
        {
            if (item == null)
                return fallback;
            try
            {
                if (item.UIData != null && !string.IsNullOrWhiteSpace(item.UIData.itemName))
                    return item.UIData.itemName.Trim();
                string unityName = (item.name ?? string.Empty).Replace("(Clone)", string.Empty).Trim();
                if (!string.IsNullOrEmpty(unityName))
                    return unityName;
            }
            catch
            {
            }
            return fallback;
        }

        /// <summary>
        /// Builds display text for a character. role becomes player for the local character,
        /// teammate for anyone else and unknown for null; rawName is the trimmed character name or
        /// empty.
        /// </summary>
        private static string FormatCharacterRef(Character ch, out string role, out string rawName)
        {
            if (ch == null)
            {
                role = "unknown";
                rawName = string.Empty;
                return "未知对象";
            }
            rawName = !string.IsNullOrWhiteSpace(ch.characterName)
                ? ch.characterName.Trim()
                : string.Empty;
            if (ch.IsLocal)
            {
                role = "player";
                if (!string.IsNullOrEmpty(rawName))
                    return $"玩家「{rawName}」";
                return "玩家";
            }
            role = "teammate";
            if (!string.IsNullOrEmpty(rawName))
                return $"队友「{rawName}」";
            return "队友";
        }

        /// <summary>
        /// Fallback when there is no hint and no explosion or tornado. It looks at ground-state
        /// items within 3.25 units of the victim that were thrown in the last 4.8 s or move at
        /// speed 3.2 or more, and keeps the lowest-scoring one.
        /// </summary>
        private static bool TryInferNearbyThrownItemCause(Character victim, out string causeKind, out string itemName, out Character culprit)
        {
            causeKind = string.Empty;
            itemName = string.Empty;
            culprit = null;

            // Uses the active-items list, and falls back to all items when that list is null or
            // empty.
            IReadOnlyList<Item> items = Item.ALL_ACTIVE_ITEMS;
            if (items == null || items.Count == 0)
                items = Item.ALL_ITEMS;
            if (items == null || items.Count == 0)
                return false;

            Vector3 center = victim.Center;
            Item best = null;
            Character bestThrower = null;
            float bestScore = float.MaxValue;

            for (int i = 0; i < items.Count; i++)
            {
                Item item = items[i];
                if (item == null || !item.gameObject.activeInHierarchy)
                    continue;
                if (item.itemState != ItemState.Ground)
                    continue;

                float dist = Vector3.Distance(center, item.transform.position);
                if (dist > 3.25f)
                    continue;

                float lastThrown = PeakCompanion.Core.CompanionPrankController.GetLastThrownTime(item);
                // Throw times are compared against scaled Time.time. A stored time of 0 or less
                // means never thrown and becomes 999, which is not recent.
                float sinceThrow = lastThrown > 0f ? Time.time - lastThrown : 999f;
                // The lower bound accepts a throw time up to 0.2 s ahead of the current Time.time.
                bool recentlyThrown = sinceThrow >= -0.2f && sinceThrow <= 4.8f;

                float speed = item.rig != null ? item.rig.linearVelocity.magnitude : 0f;
                bool moving = speed >= 3.2f;
                if (!recentlyThrown && !moving)
                    continue;

                Character thrower = PeakCompanion.Core.CompanionPrankController.GetLastThrownCharacter(item);
                // Skips an item the victim threw themself within the last 1.2 s.
                if (thrower == victim && sinceThrow <= 1.2f)
                    continue;

                // An item recently thrown by someone else gets 1.8 taken off its distance. For
                // example, such an item at 3.0 scores 1.2 and beats an unowned moving item at 2.0.
                float score = dist - (recentlyThrown && thrower != null && thrower != victim ? 1.8f : 0f);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = item;
                    // A victim's own item can still win, but with no thrower, so the victim is not
                    // named as culprit.
                    bestThrower = (thrower != victim) ? thrower : null;
                }
            }

            if (best == null)
                return false;

            itemName = ResolveItemDisplayName(best, "道具");
            // With a thrower the cause is thrown_item; otherwise it is item_impact with no
            // culprit.
            if (bestThrower != null)
            {
                causeKind = "thrown_item";
                culprit = bestThrower;
                return true;
            }

            causeKind = "item_impact";
            return true;
        }

        /// <summary>
        /// Runs before the game's fall RPC. It applies the gates, then suppression, then the hint,
        /// a companion match, the explosion, the tornado, the nearby-item guess and a grounded
        /// check, then the cooldown and finally the report.
        /// </summary>
        public static void HandleCharacterFallPrefix(Character victim, float seconds)
        {
            if (victim == null || victim.data == null)
                return;
            if (!Plugin.IsRagdollTrackingReady)
                return;
            // Falls shorter than 0.4 s are ignored.
            if (seconds < 0.4f)
                return;
            if (victim.data.dead || victim.data.passedOut || victim.data.fullyPassedOut)
                return;
            // A victim whose fallSeconds is already above 0.35 is skipped.
            if (victim.data.fallSeconds > 0.35f)
                return;

            Character local = PeakCompanion.Core.StateSampler.TryGetLocalCharacter();
            if (local == null || local.data == null)
                return;
            // Nothing is reported once the end screen is showing or the run has ended.
            if (PeakCompanion.Core.StateSampler.IsEndScreenOrRunEnded(local, out _))
                return;
            // The local player is always in range; teammates must be within 24 units of the local
            // character.
            if (!victim.IsLocal)
            {
                if (Vector3.Distance(local.Center, victim.Center) > MaxTeammateObserveDist)
                    return;
            }

            // The pending hint is used up even when the fall is suppressed, so it cannot attach to
            // a later, unrelated fall.
            if (IsSelfSuppressed(victim))
            {
                ConsumeCauseHint(victim);
                return;
            }

            float now = Time.unscaledTime;
            CauseHint hint = ConsumeCauseHint(victim);
            string causeKind = hint != null ? hint.CauseKind : string.Empty;
            string itemName = hint != null ? hint.ItemName : string.Empty;
            Character culprit = hint != null ? hint.Culprit : null;
            bool isCompanionHit = hint != null && hint.IsCompanionThrow;

            // Without a hint, a companion-thrown item matched to this victim, with no specific
            // item given, counts as a companion hit.
            if (string.IsNullOrEmpty(causeKind))
            {
                if (Plugin.TryMatchCompanionThrownItem(null, victim, out string companionItem, out _))
                {
                    causeKind = "companion_prank_hit";
                    itemName = companionItem;
                    isCompanionHit = true;
                }
            }

            // The remaining fallbacks are tried in order, and the first match wins.
            if (string.IsNullOrEmpty(causeKind))
            {
                if (now - _lastExplosionAt <= 0.45f && Vector3.Distance(victim.Center, _lastExplosionPos) <= 10.5f)
                {
                    // A companion-owned explosion is reported as a companion hit and gets the
                    // companion cooldown.
                    causeKind = _lastExplosionWasCompanion ? "companion_prank_hit" : "explosion";
                    itemName = "炸药";
                    isCompanionHit = _lastExplosionWasCompanion;
                }
                else if (now - _lastTornadoAt <= 0.45f && Vector3.Distance(victim.Center, _lastTornadoPos) <= 16.5f)
                {
                    causeKind = "tornado";
                    itemName = "龙卷风";
                }
                else if (TryInferNearbyThrownItemCause(victim, out string invKind, out string invName, out Character invThrower))
                {
                    causeKind = invKind;
                    itemName = invName;
                    culprit = invThrower;
                }
                else
                {
                    // With no cause found, the fall is reported as external_knockdown only if the
                    // victim is grounded and sinceGrounded is at most 0.45; otherwise nothing is
                    // reported.
                    if (!victim.data.isGrounded || victim.data.sinceGrounded > 0.45f)
                        return;
                    causeKind = "external_knockdown";
                }
            }

            int vid = victim.GetInstanceID();
            // Companion hits skip the cooldown check, but every report restarts it. For example, a
            // local-player report at t=50 blocks others until 64; a companion hit at 55 still
            // reports and moves the limit to 60.
            if (EventCooldownUntil.TryGetValue(vid, out float until) && now < until && !isCompanionHit)
                return;

            float cd = isCompanionHit
                ? CompanionHitCooldownSec
                : (victim.IsLocal ? LocalPlayerCooldownSec : TeammateCooldownSec);
            EventCooldownUntil[vid] = now + cd;

            string victimText = FormatCharacterRef(victim, out string victimRole, out string victimName);
            // By default the culprit is the companion with its localized name for companion hits,
            // or environment with an empty name otherwise. FormatCharacterRef overwrites both when
            // another character caused the fall.
            string culpritRole = isCompanionHit ? "companion" : "environment";
            string culpritName = isCompanionHit ? PeakCompanion.UI.Loc.Name : string.Empty;
            string culpritText = string.Empty;
            if (!isCompanionHit && culprit != null && culprit != victim)
                culpritText = FormatCharacterRef(culprit, out culpritRole, out culpritName);

            string summary = BuildObjectiveSummary(
                victim.IsLocal,
                victimText,
                causeKind,
                itemName,
                isCompanionHit,
                culpritText);

            string eventCode = victim.IsLocal ? "player_ragdolled" : "teammate_ragdolled";
            // Companion hits are sent with high priority and all other reports with normal.
            string priority = isCompanionHit ? "high" : "normal";

            var data = new Dictionary<string, object>
            {
                ["victimRole"] = victimRole,
                ["victimName"] = victimName,
                ["causeKind"] = causeKind,
                ["itemName"] = itemName ?? string.Empty,
                ["culpritRole"] = culpritRole,
                ["culpritName"] = culpritName ?? string.Empty,
                ["isCompanionHit"] = isCompanionHit,
                ["fallSeconds"] = (float)System.Math.Round(seconds, 1)
            };

            // hint?.Item is null when no hint was consumed, for example when the match came from
            // TryMatchCompanionThrownItem or a companion explosion.
            if (isCompanionHit)
                Plugin.MarkCompanionThrowOutcomeReported(hint?.Item, victim);
            Plugin.NotifyCharacterRagdolled(eventCode, priority, summary, data);
        }

        /// <summary>
        /// Builds the summary sentence. Companion hits use the companion's name and only treat
        /// banana slips separately. Other cause kinds have fixed templates that add the culprit
        /// text when there is one. Any other kind, including external_knockdown, uses a default
        /// wording that differs for the local player and teammates.
        /// </summary>
        private static string BuildObjectiveSummary(
            bool victimIsLocal,
            string victimText,
            string causeKind,
            string itemName,
            bool isCompanionHit,
            string culpritText)
        {
            string companion = PeakCompanion.UI.Loc.Name;
            // An empty or whitespace item name falls back to the generic item label.
            string item = string.IsNullOrWhiteSpace(itemName) ? "道具" : itemName;
            if (isCompanionHit)
            {
                if (causeKind == "banana_slip")
                    return victimText + "踩中了" + companion + "丢出的「" + item + "」滑倒，进入布娃娃状态。";
                return companion + "刚才丢出的「" + item + "」命中了" + victimText + "，对方进入布娃娃倒地状态。";
            }

            switch (causeKind)
            {
                case "thrown_item":
                    if (!string.IsNullOrEmpty(culpritText))
                        return culpritText + "丢出的「" + item + "」砸中了" + victimText + "，" + victimText + "进入布娃娃倒地状态。";
                    return "飞来的「" + item + "」砸中了" + victimText + "，" + victimText + "进入布娃娃倒地状态。";
                case "item_impact":
                    return "「" + item + "」撞中了" + victimText + "，" + victimText + "进入布娃娃倒地状态。";
                case "banana_slip":
                    if (!string.IsNullOrEmpty(culpritText))
                        return victimText + "踩中了" + culpritText + "丢下的香蕉皮滑倒，进入布娃娃状态。";
                    return victimText + "踩中香蕉皮滑倒，进入布娃娃状态。";
                case "jellyfish_slip":
                    return victimText + "踩到滑溜水母滑倒，进入布娃娃状态。";
                case "character_throw":
                    if (!string.IsNullOrEmpty(culpritText))
                        return culpritText + "把" + victimText + "抛了出去，" + victimText + "进入布娃娃倒地状态。";
                    return victimText + "被抛飞出去，进入布娃娃倒地状态。";
                case "explosion":
                    return victimText + "被爆炸气浪掀翻，进入布娃娃倒地状态。";
                case "tumbleweed":
                    return victimText + "被风滚草撞翻，进入布娃娃倒地状态。";
                case "tornado":
                    return victimText + "被龙卷风卷起，进入布娃娃状态。";
                default:
                    if (!victimIsLocal)
                        return victimText + "因外部冲击倒地，进入布娃娃状态。";
                    return victimText + "因外部冲击意外倒地，进入布娃娃状态。";
            }
        }

        /// <summary>
        /// Pending attribution for one victim; ExpiresAt is in unscaled time.
        /// </summary>
        private sealed class CauseHint
        {
            public string CauseKind = string.Empty;
            public string ItemName = string.Empty;
            public Item Item;
            public Character Culprit;
            public bool IsCompanionThrow;
            public float ExpiresAt;
        }
    }

    /// <summary>角色播放会自行进入布娃娃的 emote 时，暂时抑制「布娃娃」播报。</summary>
    [HarmonyLib.HarmonyPatch(typeof(CharacterAnimations), nameof(CharacterAnimations.RPCA_PlayRemove))]
    internal static class CharacterEmoteSuppressPatch
    {
        /// <summary>
        /// Suppresses for 1.8 s by default, 2.8 s for the play-dead emote and 4.8 s for the back
        /// flip. The emote's owner is read through reflection.
        /// </summary>
        private static void Prefix(CharacterAnimations __instance, string emoteName)
        {
            if (__instance == null)
                return;
            try
            {
                Character ch = RagdollAttributionTracker.AnimCharField?.GetValue(__instance) as Character;
                if (ch == null)
                    return;
                float dur = 1.8f;
                if (string.Equals(emoteName, "A_Scout_Emote_PlayDead", System.StringComparison.Ordinal))
                    dur = 2.8f;
                if (string.Equals(emoteName, "A_Scout_Emote_BackFlip", System.StringComparison.Ordinal))
                    dur = 4.8f;
                RagdollAttributionTracker.MarkSelfSuppressed(ch, dur);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The prefix and finalizer wrap the movement fall-damage check, so any fall started inside it
    /// counts as self-inflicted.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.CheckFallDamage))]
    internal static class CharacterMovementFallCheckSuppressPatch
    {
        private static void Prefix()
        {
            RagdollAttributionTracker.EnterSelfFallCheck();
        }

        private static void Finalizer()
        {
            RagdollAttributionTracker.ExitSelfFallCheck();
        }
    }

    /// <summary>
    /// Same wrapping for the fall-damage check during climbing.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.CheckFallDamage))]
    internal static class CharacterClimbingFallCheckSuppressPatch
    {
        private static void Prefix()
        {
            RagdollAttributionTracker.EnterSelfFallCheck();
        }

        private static void Finalizer()
        {
            RagdollAttributionTracker.ExitSelfFallCheck();
        }
    }

    /// <summary>
    /// Suppresses the beach-start pass-out for 4 s.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.StartPassedOutOnTheBeach))]
    internal static class BeachStartSuppressPatch
    {
        private static void Prefix(Character __instance)
        {
            RagdollAttributionTracker.MarkSelfSuppressed(__instance, 4f);
        }
    }

    /// <summary>
    /// The launched character is found from its Photon view ID and suppressed for 2.5 s. A missing
    /// view gives null, which MarkSelfSuppressed ignores.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ScoutCannon), "RPCA_LaunchTarget")]
    internal static class ScoutCannonSuppressPatch
    {
        private static void Prefix(int targetID)
        {
            try
            {
                PhotonView pv = PhotonView.Find(targetID);
                Character ch = pv != null ? pv.GetComponent<Character>() : null;
                RagdollAttributionTracker.MarkSelfSuppressed(ch, 2.5f);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Suppresses the character that owns the hook, found above it in the hierarchy, for 2.2 s.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(RescueHook), nameof(RescueHook.RPCA_RescueWall))]
    internal static class RescueHookWallSuppressPatch
    {
        private static void Prefix(RescueHook __instance)
        {
            try
            {
                Character ch = __instance != null ? __instance.GetComponentInParent<Character>() : null;
                RagdollAttributionTracker.MarkSelfSuppressed(ch, 2.2f);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Suppresses the pulled character from the view passed in for 2.2 s.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(RescueHook), nameof(RescueHook.RPCA_RescueCharacter))]
    internal static class RescueHookCharSuppressPatch
    {
        private static void Prefix(PhotonView characterView)
        {
            try
            {
                Character ch = characterView != null ? characterView.GetComponent<Character>() : null;
                RagdollAttributionTracker.MarkSelfSuppressed(ch, 2.2f);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Suppresses whichever character entered the pusher for 1 s.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(WaterfallPusher), "OnTriggerEnter")]
    internal static class WaterfallPusherSuppressPatch
    {
        private static void Prefix(Collider other)
        {
            try
            {
                Character ch = other != null ? other.GetComponentInParent<Character>() : null;
                RagdollAttributionTracker.MarkSelfSuppressed(ch, 1.0f);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Runs on every physics step while a character stays inside, so the 1 s window keeps moving
    /// forward until they leave.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(WaterfallTrigger), "OnTriggerStay")]
    internal static class WaterfallTriggerSuppressPatch
    {
        private static void Prefix(Collider other)
        {
            try
            {
                Character ch = other != null ? other.GetComponentInParent<Character>() : null;
                RagdollAttributionTracker.MarkSelfSuppressed(ch, 1.0f);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Companion items are checked first, and their hint keeps the item for outcome reporting.
    /// Otherwise, a thrower other than the victim who threw within 6.5 s makes the cause
    /// thrown_item; anything else is item_impact.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Bonkable), nameof(Bonkable.Bonk))]
    internal static class BonkableAttributionPatch
    {
        private static void Prefix(Bonkable __instance, Collision coll)
        {
            if (__instance == null || coll == null || coll.gameObject == null)
                return;

            try
            {
                Character victim = coll.gameObject.GetComponentInParent<Character>();
                if (victim == null)
                    return;

                Item item = RagdollAttributionTracker.BonkableItemField?.GetValue(__instance) as Item;
                if (Plugin.TryMatchCompanionThrownItem(item, victim, out string companionItem, out _))
                {
                    RagdollAttributionTracker.RecordCauseHint(
                        victim,
                        "companion_prank_hit",
                        companionItem,
                        null,
                        true,
                        0.75f,
                        item);
                    return;
                }

                string itemName = RagdollAttributionTracker.ResolveItemDisplayName(item, "道具");
                Character thrower = PeakCompanion.Core.CompanionPrankController.GetLastThrownCharacter(item);
                float thrownAt = PeakCompanion.Core.CompanionPrankController.GetLastThrownTime(item);
                // Uses scaled time. For example, a throw at 10 is still recent for a bonk at 16
                // but not at 17.
                bool recentlyThrown = thrownAt > 0f && Time.time - thrownAt <= 6.5f;
                if (thrower != null && thrower != victim && recentlyThrown)
                {
                    RagdollAttributionTracker.RecordCauseHint(
                        victim,
                        "thrown_item",
                        itemName,
                        thrower,
                        false,
                        0.75f,
                        null);
                }
                else
                {
                    RagdollAttributionTracker.RecordCauseHint(
                        victim,
                        "item_impact",
                        itemName,
                        null,
                        false,
                        0.75f,
                        null);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// A companion-matched peel keeps the item and uses the matched name, or the peel label when
    /// that name is empty.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(BananaPeel), nameof(BananaPeel.RPCA_TriggerBanana))]
    internal static class BananaPeelAttributionPatch
    {
        private static void Prefix(BananaPeel __instance, int viewID)
        {
            if (__instance == null)
                return;

            try
            {
                PhotonView pv = PhotonView.Find(viewID);
                Character victim = pv != null ? pv.GetComponent<Character>() : null;
                if (victim == null)
                    return;

                Item item = RagdollAttributionTracker.BananaItemField?.GetValue(__instance) as Item;
                if (Plugin.TryMatchCompanionThrownItem(item, victim, out string companionItem, out _))
                {
                    RagdollAttributionTracker.RecordCauseHint(
                        victim,
                        "banana_slip",
                        string.IsNullOrEmpty(companionItem) ? "香蕉皮" : companionItem,
                        null,
                        true,
                        0.75f,
                        item);
                    return;
                }
                Character culprit = PeakCompanion.Core.CompanionPrankController.GetLastThrownCharacter(item);
                float thrownAt = PeakCompanion.Core.CompanionPrankController.GetLastThrownTime(item);
                // The 25 s window lets a peel dropped earlier still name who left it.
                bool recentlyThrown = thrownAt > 0f && Time.time - thrownAt <= 25f;
                RagdollAttributionTracker.RecordCauseHint(
                    victim,
                    "banana_slip",
                    "香蕉皮",
                    culprit != null && culprit != victim && recentlyThrown ? culprit : null,
                    false,
                    0.75f,
                    null);
            }
            catch
            {
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(SlipperyJellyfish), "Trigger")]
    internal static class SlipperyJellyfishAttributionPatch
    {
        /// <summary>
        /// Every triggered jellyfish leaves a jellyfish_slip hint with no culprit.
        /// </summary>
        private static void Prefix(int targetID)
        {
            try
            {
                PhotonView pv = PhotonView.Find(targetID);
                Character victim = pv != null ? pv.GetComponent<Character>() : null;
                if (victim != null)
                {
                    RagdollAttributionTracker.RecordCauseHint(
                        victim,
                        "jellyfish_slip",
                        "滑溜水母",
                        null,
                        false,
                        0.75f,
                        null);
                }
            }
            catch
            {
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(CharacterGrabbing), "Throw")]
    internal static class CharacterGrabbingThrowAttributionPatch
    {
        /// <summary>
        /// Runs before the original Throw, reading the held character from the thrower's data;
        /// self-throws are ignored.
        /// </summary>
        private static void Prefix(CharacterGrabbing __instance)
        {
            if (__instance == null)
                return;

            try
            {
                Character thrower = RagdollAttributionTracker.GrabbingCharField?.GetValue(__instance) as Character;
                Character victim = thrower?.data != null
                    ? RagdollAttributionTracker.DataGrabbedPlayerField?.GetValue(thrower.data) as Character
                    : null;
                if (victim != null && thrower != null && thrower != victim)
                {
                    RagdollAttributionTracker.RecordCauseHint(
                        victim,
                        "character_throw",
                        "",
                        thrower,
                        false,
                        0.75f,
                        null);
                }
            }
            catch
            {
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(TumbleWeed), "OnCollisionEnter")]
    internal static class TumbleWeedAttributionPatch
    {
        /// <summary>
        /// Any tumbleweed collision with a character leaves a hint, and it only counts if a fall
        /// follows within its TTL.
        /// </summary>
        private static void Prefix(Collision collision)
        {
            if (collision == null || collision.gameObject == null)
                return;

            try
            {
                Character victim = collision.gameObject.GetComponentInParent<Character>();
                if (victim != null)
                {
                    RagdollAttributionTracker.RecordCauseHint(
                        victim,
                        "tumbleweed",
                        "风滚草",
                        null,
                        false,
                        0.75f,
                        null);
                }
            }
            catch
            {
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Tornado), "CapturedCharacter")]
    internal static class TornadoAttributionPatch
    {
        /// <summary>
        /// Only the tornado's position is recorded; the victim is matched later by distance.
        /// </summary>
        private static void Prefix(Tornado __instance)
        {
            if (__instance == null)
                return;
            try
            {
                RagdollAttributionTracker.RecordTornadoCapture(__instance.transform.position);
            }
            catch
            {
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(AOE), nameof(AOE.Explode))]
    internal static class AoeExplodeAttributionPatch
    {
        /// <summary>
        /// Records the explosion position and whether the item above the AOE matches a companion
        /// throw, checked with no victim.
        /// </summary>
        private static void Prefix(AOE __instance)
        {
            if (__instance == null)
                return;
            try
            {
                Item item = __instance.GetComponentInParent<Item>();
                bool isCompanion = item != null && Plugin.TryMatchCompanionThrownItem(
                    item,
                    null,
                    out _,
                    out _);
                RagdollAttributionTracker.RecordExplosion(__instance.transform.position, isCompanion);
            }
            catch
            {
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.RPCA_Fall))]
    internal static class CharacterRagdollFallPatch
    {
        /// <summary>
        /// Exceptions are swallowed, so a failure in attribution cannot stop the fall itself.
        /// </summary>
        private static void Prefix(Character __instance, float seconds)
        {
            try
            {
                RagdollAttributionTracker.HandleCharacterFallPrefix(__instance, seconds);
            }
            catch
            {
            }
        }
    }
}

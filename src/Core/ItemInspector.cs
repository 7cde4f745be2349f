/*
 * Decides what a PEAK item is and how a companion may handle it by checking which game components
 * and item actions sit in the item's hierarchy, then fills an ItemInfoDto with a category, flags,
 * effect lines in Chinese and a compact summary in Chinese and English for model context.
 * InspectItem is the entry point: it reads name, cooked level and durability, walks every
 * ItemAction (and the afflictions those actions apply through DescribeAfflictionEffect) into
 * shared totals and sets, picks one category through a fixed priority chain, and only for
 * consumables hands the totals to the two summary builders. PopulateDynamicDurability and
 * IsFaerieLanternPrefab are also public, so they can refresh or test an item on their own.
 * Reflection reads the game's own ClearAll exclusions and HealAll status list, with hardcoded
 * fallbacks. ResolveTargetCharacter separately maps a target string to a Character.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using UnityEngine;
using PeakCompanion.Config;
using PeakCompanion.UI;
using Peak.Afflictions;
using Peak;

namespace PeakCompanion.Core
{
    /// <summary>
    /// 游戏道具检测器 —— 只凭原版组件与使用契约归类道具（伴侣可否代用、如何部署/投掷/使用），
    /// 并为 LLM 上下文生成中英文效果描述、生熟状态与耐久信息。
    /// </summary>
    public static class ItemInspector
    {
        // ----- ClearAll 默认豁免反射查询 -----
        private static readonly System.Reflection.BindingFlags AnyInstance = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
        /// <summary>
        /// Binding flags that match both public and non-public members, so the reflection lookups
        /// below still find the private game fields they read.
        /// </summary>
        private static readonly System.Reflection.BindingFlags AnyStatic = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
        /// <summary>
        /// Resolved once when the class initializes; null if the game type has no instance field of
        /// that name, and in that case GetClearAllStatusScope uses its fallback exclusion list.
        /// </summary>
        private static readonly System.Reflection.FieldInfo ClearAllDefaultExclusionsField = typeof(Action_ClearAllStatus).GetField("defaultExclusions", AnyInstance);
        /// <summary>
        /// A static field, so it is read later with a null target. Null when absent, which sends
        /// GetHealAllAfflictionStatuses to HealAllFallbackStatuses.
        /// </summary>
        private static readonly System.Reflection.FieldInfo HealAllStatusesField = typeof(Affliction_HealAll).GetField("statusesToHeal", AnyStatic);

        /// <summary>
        /// The eight statuses the compact summaries report on, in the order they are listed in
        /// "cleared"/"not cleared" text; Cold comes first, so it is the first name in any "不解"
        /// tail.
        /// </summary>
        private static readonly CharacterAfflictions.STATUSTYPE[] CoreAilmentOrder = new CharacterAfflictions.STATUSTYPE[]
        {
            CharacterAfflictions.STATUSTYPE.Cold,
            CharacterAfflictions.STATUSTYPE.Injury,
            CharacterAfflictions.STATUSTYPE.Poison,
            CharacterAfflictions.STATUSTYPE.Hunger,
            CharacterAfflictions.STATUSTYPE.Hot,
            CharacterAfflictions.STATUSTYPE.Drowsy,
            CharacterAfflictions.STATUSTYPE.Spores,
            CharacterAfflictions.STATUSTYPE.Cursed
        };

        /// <summary>
        /// The seven core statuses other than Cursed. A clear that covers all seven is summarized
        /// as one "clears all" phrase instead of a per-status list.
        /// </summary>
        private static readonly CharacterAfflictions.STATUSTYPE[] NonCurseCoreAilments = new CharacterAfflictions.STATUSTYPE[]
        {
            CharacterAfflictions.STATUSTYPE.Injury,
            CharacterAfflictions.STATUSTYPE.Hunger,
            CharacterAfflictions.STATUSTYPE.Cold,
            CharacterAfflictions.STATUSTYPE.Poison,
            CharacterAfflictions.STATUSTYPE.Hot,
            CharacterAfflictions.STATUSTYPE.Drowsy,
            CharacterAfflictions.STATUSTYPE.Spores
        };

        /// <summary>
        /// Used only when the HealAll static list cannot be read or is empty; Hunger is not in it.
        /// </summary>
        private static readonly CharacterAfflictions.STATUSTYPE[] HealAllFallbackStatuses = new CharacterAfflictions.STATUSTYPE[]
        {
            CharacterAfflictions.STATUSTYPE.Injury,
            CharacterAfflictions.STATUSTYPE.Spores,
            CharacterAfflictions.STATUSTYPE.Poison,
            CharacterAfflictions.STATUSTYPE.Cold,
            CharacterAfflictions.STATUSTYPE.Hot,
            CharacterAfflictions.STATUSTYPE.Drowsy
        };

        /// <summary>
        /// 反射读取 ClearAllStatus 实际会清除/排除哪些状态（与游戏原生逻辑同口径，
        /// 避免 hardcode —— 玩家改过 defaultExclusions 时同步生效）。
        /// </summary>
        public static void GetClearAllStatusScope(
            Action_ClearAllStatus clear,
            out List<CharacterAfflictions.STATUSTYPE> cleared,
            out List<CharacterAfflictions.STATUSTYPE> excluded)
        {
            // Both outputs start empty, so callers get empty lists, never null, even when clear is
            // null.
            cleared = new List<CharacterAfflictions.STATUSTYPE>();
            excluded = new List<CharacterAfflictions.STATUSTYPE>();
            if (clear == null) return;
            // A set, so a status named both in the default exclusions and in otherExclusions is
            // counted once.
            HashSet<CharacterAfflictions.STATUSTYPE> ex = new HashSet<CharacterAfflictions.STATUSTYPE>();
            try
            {
                // Every path that cannot get a usable list from the reflected field (field
                // missing, value null or not a List, or a throw) falls back to the same four
                // statuses: Weight, Petrify, Arrow and Thorns. A non-null but empty list excludes
                // nothing by default.
                if (ClearAllDefaultExclusionsField != null)
                {
                    List<CharacterAfflictions.STATUSTYPE> d = ClearAllDefaultExclusionsField.GetValue(clear) as List<CharacterAfflictions.STATUSTYPE>;
                    if (d != null) { for (int i = 0; i < d.Count; i++) ex.Add(d[i]); }
                    else { ex.Add(CharacterAfflictions.STATUSTYPE.Weight); ex.Add(CharacterAfflictions.STATUSTYPE.Petrify); ex.Add(CharacterAfflictions.STATUSTYPE.Arrow); ex.Add(CharacterAfflictions.STATUSTYPE.Thorns); }
                }
                else { ex.Add(CharacterAfflictions.STATUSTYPE.Weight); ex.Add(CharacterAfflictions.STATUSTYPE.Petrify); ex.Add(CharacterAfflictions.STATUSTYPE.Arrow); ex.Add(CharacterAfflictions.STATUSTYPE.Thorns); }
            }
            catch { ex.Add(CharacterAfflictions.STATUSTYPE.Weight); ex.Add(CharacterAfflictions.STATUSTYPE.Petrify); ex.Add(CharacterAfflictions.STATUSTYPE.Arrow); ex.Add(CharacterAfflictions.STATUSTYPE.Thorns); }
            // The curse flag and the extra exclusions are added after the default set and outside
            // the try, so they apply even when the reflection fell back.
            if (clear.excludeCurse) ex.Add(CharacterAfflictions.STATUSTYPE.Cursed);
            if (clear.otherExclusions != null) { for (int i = 0; i < clear.otherExclusions.Count; i++) ex.Add(clear.otherExclusions[i]); }
            // Each enum value lands in exactly one list, so cleared plus excluded covers the whole
            // STATUSTYPE enum in its defined order. For example, with the fallback set and
            // excludeCurse true, excluded holds Weight, Petrify, Arrow, Thorns and Cursed, and
            // everything else (including Crab, Web and FlyTrap) counts as cleared.
            foreach (CharacterAfflictions.STATUSTYPE st in Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)))
            {
                if (ex.Contains(st)) excluded.Add(st);
                else cleared.Add(st);
            }
        }

        /// <summary>
        /// 反射读取 HealAll（完美营养剂）实际会持续回复的状态清单（可能是覆盖值或默认值）。
        /// </summary>
        public static List<CharacterAfflictions.STATUSTYPE> GetHealAllAfflictionStatuses(Affliction_HealAll healAll)
        {
            // Dedupes while copying, so a repeated entry in the game array shows up once in the
            // healed-status text.
            List<CharacterAfflictions.STATUSTYPE> list = new List<CharacterAfflictions.STATUSTYPE>();
            if (HealAllStatusesField != null)
            {
                try
                {
                    // The target is null because the field is static; the list comes from the
                    // type, not from the instance passed in.
                    CharacterAfflictions.STATUSTYPE[] arr = HealAllStatusesField.GetValue(null) as CharacterAfflictions.STATUSTYPE[];
                    if (arr != null && arr.Length > 0)
                    {
                        for (int i = 0; i < arr.Length; i++) { if (!list.Contains(arr[i])) list.Add(arr[i]); }
                        return list;
                    }
                }
                catch { }
            }
            // Reached when the field is missing, the value is null, empty or not a STATUSTYPE
            // array, or reading it threw.
            list.AddRange(HealAllFallbackStatuses);
            return list;
        }

        /// <summary>
        /// One-character Chinese labels used in the compact summaries, where space is tight; any
        /// status not listed prints its enum name.
        /// </summary>
        public static string FormatStatusShort(CharacterAfflictions.STATUSTYPE st)
        {
            switch (st)
            {
                case CharacterAfflictions.STATUSTYPE.Injury: return "伤";
                case CharacterAfflictions.STATUSTYPE.Hunger: return "饥";
                case CharacterAfflictions.STATUSTYPE.Cold: return "冻";
                case CharacterAfflictions.STATUSTYPE.Poison: return "毒";
                case CharacterAfflictions.STATUSTYPE.Crab: return "蟹";
                case CharacterAfflictions.STATUSTYPE.Cursed: return "咒";
                case CharacterAfflictions.STATUSTYPE.Drowsy: return "困";
                case CharacterAfflictions.STATUSTYPE.Weight: return "重";
                case CharacterAfflictions.STATUSTYPE.Hot: return "热";
                case CharacterAfflictions.STATUSTYPE.Thorns: return "刺";
                case CharacterAfflictions.STATUSTYPE.Spores: return "孢";
                case CharacterAfflictions.STATUSTYPE.Web: return "网";
                case CharacterAfflictions.STATUSTYPE.Arrow: return "箭";
                case CharacterAfflictions.STATUSTYPE.Petrify: return "石";
                case CharacterAfflictions.STATUSTYPE.FlyTrap: return "草";
                default: return st.ToString();
            }
        }

        /// <summary>
        /// 检查指定道具，返回其描述与安全的分类结果。
        /// 注意：这个检查不消耗道具、不触发主技能 —— 仅用于给 LLM 上下文。
        /// </summary>
        public static ItemInfoDto InspectItem(Item item, ItemInstanceData? overrideData = null)
        {
            // Null item gives a null result, not an empty DTO, so callers must check.
            if (item == null) return null;
            // An explicit snapshot lets a caller describe an instance other than the live item's
            // own data; passing one is also what turns on the cooking modifiers below.
            ItemInstanceData data = overrideData ?? item.data;

            ItemInfoDto dto = new ItemInfoDto
            {
                ItemId = item.itemID,
                InternalName = CleanPrefabName(item.name),
                CarryWeight = SafeCarryWeight(item)
            };
            // The display name may depend on instance data; blank or throwing lookups fall back to
            // the prefab name with "(Clone)" removed.
            try
            {
                string sn = item.GetItemName(data);
                dto.Name = !string.IsNullOrWhiteSpace(sn) ? sn.Trim() : dto.InternalName;
            }
            catch { dto.Name = dto.InternalName; }

            // 生熟判断优先读取实例自己的数据条目；没有时回退到 ItemCooking.preCooked。
            int cooked = 0;
            try
            {
                // The instance's CookedAmount entry wins; only when that entry is absent does
                // preCooked from ItemCooking apply. Any throw leaves cooked at 0, which reads as
                // raw.
                if (data != null && data.TryGetDataEntry<IntItemData>(DataEntryKey.CookedAmount, out IntItemData cookedData) && cookedData != null)
                    cooked = cookedData.Value;
                else if (item.cooking != null)
                    cooked = item.cooking.preCooked;
            }
            catch { }
            dto.CookedAmount = cooked;
            // Maps the cooked count to a label: 1 reads as cooked, 2 well-done, 3 burnt, 4 or more
            // incinerated with the count (e.g. 5 gives "焦炭（Incinerated · 5次）"), and 0 or negative
            // as raw.
            dto.CookedLabel = cooked > 0 ? (cooked == 3 ? "烤焦（Burnt）" : (cooked == 2 ? "全熟（Well-Done）" : (cooked == 1 ? "已烤熟" : $"焦炭（Incinerated · {cooked}次）"))) : "生 / 未烹饪";

            // Runs before classification so every category, not just consumables, carries uses,
            // fuel and durability.
            PopulateDynamicDurability(dto, item, data);

            CollectTags(item.itemTags, dto.Tags);
            try
            {
                // Adds a note naming the prefab the item is secretly based on, so the model
                // context sees the underlying item.
                if (item.isSecretlyOtherItemPrefab != null)
                    dto.Effects.Add($"注意：该物品实际伪装原型为「{CleanPrefabName(item.isSecretlyOtherItemPrefab.name)}」");
            }
            catch { }

            // 只凭官方组件与固定使用契约归类所有作用（不用 name.Contains 猜物品类别）
            bool isRopeGear = item.GetComponentInChildren<RopeSpool>(true) != null || item.GetComponentInChildren<RopeShooter>(true) != null;
            bool isPitonGear = item.GetComponentInChildren<ClimbingSpikeComponent>(true) != null;
            bool isVineGear = item.GetComponentInChildren<VineShooter>(true) != null;
            bool isMagicBeanGear = item.GetComponentInChildren<MagicBean>(true) != null;
            bool isFlareGear = item.GetComponentInChildren<Flare>(true) != null;
            bool isConstructable = item.GetComponentInChildren<Constructable>(true) != null;
            bool isRescueHook = item.GetComponentInChildren<RescueHook>(true) != null;
            bool isScoutmasterCall = item.GetComponentInChildren<Action_CallScoutmaster>(true) != null;
            // A scoutmaster call item is kept out of the bugle group even if it also has bugle
            // components, so it can only reach the confirm-required scoutmaster branch.
            bool isBugle = !isScoutmasterCall && (item.GetComponentInChildren<MagicBugle>(true) != null || item.GetComponentInChildren<Action_TootMagicBugle>(true) != null || item.GetComponentInChildren<BugleSFX>(true) != null);
            bool isBlowDart = item.GetComponentInChildren<Action_RaycastDart>(true) != null;
            bool isParasol = item.GetComponentInChildren<Parasol>(true) != null || item.GetComponentInChildren<Action_Parasol>(true) != null;
            bool isParachuteItem = item.GetComponentInChildren<Peak.ParachuteItem>(true) != null;
            bool isGlider = item.GetComponentInChildren<Glider>(true) != null;
            // Parasol and parachute items share one flag; the glider component goes into the
            // player-only group instead.
            bool isParachute = isParasol | isParachuteItem;
            // 气球必须和降落伞分开：气球不是降落伞
            bool isBalloon = item.GetComponentInChildren<Balloon>(true) != null || item.GetComponentInChildren<Action_Balloon>(true) != null;
            bool isSacrificeItem = item.GetComponentInChildren<Action_SacrificeFriend>(true) != null
                                    || item.GetComponentInChildren<RitualDaggerFeedBehavior>(true) != null
                                    || item.GetComponentInChildren<Action_Die>(true) != null
                                    || item.GetComponentInChildren<CursedSkullVFX>(true) != null
                                    || item.GetComponentInChildren<Action_BecomeSkeleton>(true) != null
                                    || item.GetComponentInChildren<Action_BookOfBonesAnim>(true) != null
                                    || item.GetComponentInChildren<Action_WarpToShadowRealm>(true) != null;
            // A breakable with no main interact is treated as something to throw and smash. Magic
            // beans are excluded so they reach their own branch.
            bool isThrowableBreakable = !isMagicBeanGear && item.GetComponentInChildren<Breakable>(true) != null
                                        && (item.UIData == null || !item.UIData.hasMainInteract);
            // 只能对队友使用、自身没有主交互的道具
            bool isPureTargetFriendLifesaver = item.canUseOnFriend && item.mustUseOnFriend
                                              && item.UIData != null && !item.UIData.hasMainInteract;
            // Any pocket behaviour or amulet makes the item a candidate for the shared hug
            // category.
            bool isPocketProvider = item.GetComponentInChildren<IItemPocketBehavior>(true) != null
                                        || item.GetComponentInChildren<AmuletBase>(true) != null;
            bool isBingBongShield = item.GetComponentInChildren<BingBongShieldWhileHolding>(true) != null; // 持有时生效的被动护盾

            // 护符/持有护盾：由伴侣启停，按 C 贴贴时与玩家共享
            bool isLooseHugProvider = !isSacrificeItem && (isPocketProvider | isBingBongShield);
            // Every item matching any of these components is routed to player_only unless an
            // earlier category in the chain (sacrifice, throwable breakable, hug share) takes it
            // first.
            bool isPlayerOnlyTool = isPureTargetFriendLifesaver | isGlider
                                          || item.GetComponentInChildren<Action_Guidebook>(true) != null
                                          || item.GetComponentInChildren<Action_Passport>(true) != null
                                          || item.GetComponentInChildren<Action_ShowBinocularOverlay>(true) != null
                                          || item.GetComponentInChildren<Action_OverrideCamera>(true) != null
                                          || item.GetComponentInChildren<Peak.Action_CloneSelectedItem>(true) != null;
            // Warp-type items; sacrifice items are excluded so they stay in the stricter
            // player-only branch.
            bool isHighCostSpecial = !isSacrificeItem && (
                                         item.GetComponentInChildren<Action_WarpRandomly>(true) != null
                                         || item.GetComponentInChildren<Action_WarpToBiome>(true) != null
                                         || item.GetComponentInChildren<Action_WarpToRandomPlayer>(true) != null
                                         || item.GetComponentInChildren<WarpOnThrow>(true) != null
                                     );
            // Each throw group excludes the groups above it, so an item with both a warp component
            // and dynamite counts only as high-cost.
            bool isHazardThrow = !isSacrificeItem && !isHighCostSpecial && (
                                         item.GetComponentInChildren<Dynamite>(true) != null
                                         || item.GetComponentInChildren<Beehive>(true) != null
                                         || item.GetComponentInChildren<Mandrake>(true) != null
                                     );
            // Plain throwables exclude sacrifice, high-cost and hazard items, so hazard handling
            // wins over a harmless throw.
            bool isPlainThrowable = !isSacrificeItem && !isHighCostSpecial && !isHazardThrow && (
                                         item.GetComponentInChildren<ShelfShroom>(true) != null
                                         || item.GetComponentInChildren<BananaPeel>(true) != null
                                         || item.GetComponentInChildren<SlipperyJellyfish>(true) != null
                                         || item.GetComponentInChildren<CactusBall>(true) != null
                                         || item.GetComponentInChildren<StickyCactus>(true) != null
                                         || item.GetComponentInChildren<Scorpion>(true) != null
                                         || item.GetComponentInChildren<Snowball>(true) != null
                                         || item.GetComponentInChildren<Basketball>(true) != null
                                         || item.GetComponentInChildren<Frisbee>(true) != null
                                         || item.GetComponentInChildren<Peak.GhostBall>(true) != null
                                     );
            // Lanterns, torches and candles all qualify for the light category, but only Lantern
            // and Candle get fuel and lit state in PopulateDynamicDurability.
            bool isLightGear = item.GetComponentInChildren<Lantern>(true) != null
                               || item.GetComponentInChildren<ItemTorch>(true) != null
                               || item.GetComponentInChildren<Candle>(true) != null;

            // 一般逻辑属性
            bool isConsumableCandidate = false;
            bool hasConsumableEffect = false;
            // Set by actions that trigger a game-side behaviour; decides the native_action
            // fallback category when nothing more specific matches.
            bool anyActionApplied = false;
            bool effectsHelpful = false;
            bool effectsHarmful = false;
            bool requiresConfirm = false;

            // Totals shared with DescribeAfflictionEffect by ref. Hunger and extra stamina are
            // summed across actions; the infinite-stamina time and its drowsy cost keep the
            // maximum.
            float totalHungerRestore = 0f;
            float totalExtraStamina = 0f;
            float maxInfStaminaSec = 0f;
            float infStaminaDrowsyExtra = 0f;

            // reducedStatusAmounts sums fixed reductions per status; reducedStatusOverTime only
            // records which statuses ease over time; clearedStatusSet records statuses removed by
            // clear or heal-all effects. The summary builders read all three to decide coverage.
            Dictionary<CharacterAfflictions.STATUSTYPE, float> reducedStatusAmounts = new Dictionary<CharacterAfflictions.STATUSTYPE, float>();
            HashSet<CharacterAfflictions.STATUSTYPE> reducedStatusOverTime = new HashSet<CharacterAfflictions.STATUSTYPE>();
            HashSet<CharacterAfflictions.STATUSTYPE> clearedStatusSet = new HashSet<CharacterAfflictions.STATUSTYPE>();
            // Paired Chinese and English lists: the Chinese builder reads one list and the English
            // builder reads the other, so each branch must add to both to keep them in step.
            List<string> addedHarmfulShorts = new List<string>();
            List<string> addedHarmfulShortsEn = new List<string>();
            List<string> miscCompactNotes = new List<string>();
            List<string> miscCompactNotesEn = new List<string>();

            // Summary switches: a clear action changes how hunger is shown, chaos replaces the
            // whole summary, and thorn removal counts as a reduction.
            bool hasAnyStatusClearAction = false;
            bool hasChaosEffect = false;
            bool hasThornsRemoval = false;

            // ---------- 定制/已烤道具处理（ItemCooking）----------
            bool isCookableSession = overrideData != null && cooked > 0 && item.cooking != null && item.cooking.canBeCooked;
            // An item that is wrecked by cooking skips the standard modifiers entirely.
            bool hasWreckWhenCooked = isCookableSession && item.cooking.wreckWhenCooked;
            // ignoreDefaultCookBehavior turns off the hunger, stamina and poison adjustments below
            // for cooked items.
            bool applyStandardCookMod = isCookableSession && !hasWreckWhenCooked && !item.cooking.ignoreDefaultCookBehavior;
            bool hasExtraStaminaAction = false;
            bool hasHungerAction = false;
            // Any exception in this block is swallowed by the catch at the end, keeping whatever
            // effects and flags were set before it and still classifying the item.
            try
            {
                if (hasWreckWhenCooked)
                {
                    // wreckWhenCooked 的道具烤熟后即损毁，原有使用效果全部失效
                    effectsHarmful = true;
                    dto.Effects.Add("烤熟后已损毁（原版 ItemCooking.Wreck：原有使用效果全部失效）");
                    addedHarmfulShorts.Add("已烤坏");
                    addedHarmfulShortsEn.Add("Ruined (cooked)");
                }

                // A wrecked item is given no actions, so the only effect text is the ruined note.
                ItemAction[] actions = hasWreckWhenCooked ? Array.Empty<ItemAction>() : item.GetComponentsInChildren<ItemAction>(true);
                // Each action is matched by the first type test that fits; since "is" also matches
                // subclasses, an action deriving from an earlier-tested type is handled by that
                // earlier branch.
                foreach (ItemAction act in actions)
                {
                    if (act == null) continue;

                    if (act is Action_RestoreHunger actHunger)
                    {
                        hasHungerAction = true;
                        isConsumableCandidate = true;
                        hasConsumableEffect = true;

                        // Cooking rule for hunger: cooked 1 or 2 doubles the value, cooked 3 or
                        // more subtracts 0.05 with a floor of 0. E.g. 0.15 becomes 0.30 at cooked
                        // 1 and 0.10 at cooked 3.
                        float rest = actHunger.restorationAmount;
                        if (applyStandardCookMod)
                        {
                            rest = cooked <= 2 ? rest * 2f : Mathf.Max(0f, rest - 0.05f);
                        }
                        // Only a positive amount counts toward helpfulness and the total; the
                        // effect line is added even when it is zero.
                        if (rest > 0f)
                        {
                            effectsHelpful = true;
                            totalHungerRestore += rest;
                        }
                        // Values are fractions of a full bar, so they are multiplied by 100 for
                        // percent text with one optional decimal.
                        dto.Effects.Add($"恢复饱食度 {rest * 100f:0.#}%");
                    }
                    else if (act is Action_ModifyStatus actStatus)
                    {
                        isConsumableCandidate = true;
                        hasConsumableEffect = true;

                        // changeAmount sign decides the case: negative reduces the status,
                        // positive adds it, zero adds no text.
                        string stName = FormatStatusType(actStatus.statusType);
                        float val = actStatus.changeAmount;
                        // Skeleton-only changes still get effect text with a prefix, but are kept
                        // out of the totals and harmful shorts so they do not change the summary.
                        string skelHint = actStatus.ifSkeleton ? "仅骷髅形态：" : string.Empty;

                        if (val < 0f)
                        {
                            effectsHelpful = true;
                            float reduce = Mathf.Abs(val);
                            dto.Effects.Add($"{skelHint}减轻 {stName} {reduce * 100f:0.#}%");
                            if (!actStatus.ifSkeleton)
                            {
                                // A negative Hunger change is counted as hunger restored, not as a
                                // status reduction, so it is shown as food value.
                                if (actStatus.statusType == CharacterAfflictions.STATUSTYPE.Hunger)
                                    totalHungerRestore += reduce;
                                else
                                {
                                    // TryGetValue leaves 0 when the key is absent, so repeated
                                    // actions on one status add up: two -0.2 Injury changes store
                                    // 0.4.
                                    reducedStatusAmounts.TryGetValue(actStatus.statusType, out float r0);
                                    reducedStatusAmounts[actStatus.statusType] = r0 + reduce;
                                }
                            }
                        }
                        else if (val > 0f)
                        {
                            effectsHarmful = true;
                            dto.Effects.Add($"{skelHint}增加 {stName} +{val * 100f:0.#}%");
                            if (!actStatus.ifSkeleton)
                            {
                                addedHarmfulShorts.Add($"{FormatStatusType(actStatus.statusType)}+{val * 100f:0.#}%");
                                addedHarmfulShortsEn.Add($"{FormatStatusTypeEn(actStatus.statusType)} +{val * 100f:0.#}%");
                            }
                        }
                    }
                    else if (act is Action_GiveExtraStamina actStamina)
                    {
                        hasExtraStaminaAction = true;
                        isConsumableCandidate = true;
                        hasConsumableEffect = true;

                        // Cooking rule for stamina: cooked 1 or 2 multiplies by 1.5 with a floor
                        // of 0.1, so 0.2 becomes 0.3 and even 0 becomes 0.1; cooked 3 or more
                        // removes the bonus.
                        float gainedStamina = actStamina.amount;
                        if (applyStandardCookMod)
                        {
                            gainedStamina = cooked <= 2 ? Mathf.Max(0.1f, gainedStamina * 1.5f) : 0f;
                        }

                        if (gainedStamina > 0f)
                        {
                            effectsHelpful = true;
                            totalExtraStamina += gainedStamina;
                            dto.Effects.Add($"获得额外体力 +{gainedStamina * 100f:0.#}%");
                        }
                    }
                    else if (act is Action_ClearAllStatus actClear)
                    {
                        isConsumableCandidate = true;
                        hasConsumableEffect = true;
                        effectsHelpful = true;
                        hasAnyStatusClearAction = true;

                        // Uses the same reflection-based scope as the game so the text matches
                        // what is actually cleared.
                        GetClearAllStatusScope(actClear, out var clearedAil, out var excludedAil);
                        foreach (var c in clearedAil) clearedStatusSet.Add(c);

                        List<string> clearedShort = new List<string>();
                        // Only the eight core statuses are named in the cleared text; less common
                        // statuses that are also cleared are left out of the line.
                        for (int ci = 0; ci < clearedAil.Count; ci++)
                            if (IsCoreDisplayStatus(clearedAil[ci])) clearedShort.Add(FormatStatusType(clearedAil[ci]));

                        List<string> excludedShort = new List<string>();
                        for (int ei = 0; ei < excludedAil.Count; ei++)
                            if (IsCoreDisplayStatus(excludedAil[ei]) || excludedAil[ei] == CharacterAfflictions.STATUSTYPE.Weight || excludedAil[ei] == CharacterAfflictions.STATUSTYPE.Thorns || excludedAil[ei] == CharacterAfflictions.STATUSTYPE.Petrify) excludedShort.Add(FormatStatusType(excludedAil[ei]));

                        // Falls back to a generic phrase when no core status is cleared.
                        string cleaned = clearedShort.Count > 0 ? string.Join("/", clearedShort) : "常规负面状态";
                        string leftOver = excludedShort.Count > 0 ? $"（不含：{string.Join("/", excludedShort)}）" : string.Empty;
                        dto.Effects.Add($"清除 {cleaned}{leftOver}");
                    }
                    else if (act is Action_InflictPoison actPoison)
                    {
                        isConsumableCandidate = true;
                        hasConsumableEffect = true;
                        effectsHarmful = true;

                        // Total poison is rate times duration: 0.02 per second for 5 seconds gives
                        // 0.1, shown as "总计约 +10%".
                        float total = actPoison.poisonPerSecond * actPoison.inflictionTime;
                        dto.Effects.Add($"造成持续中毒：每秒 +{actPoison.poisonPerSecond * 100f:0.#}%，持续 {actPoison.inflictionTime:0.#}s（总计约 +{total * 100f:0.#}%）");
                        addedHarmfulShorts.Add($"毒+{total * 100f:0.#}%");
                        addedHarmfulShortsEn.Add($"Poison +{total * 100f:0.#}%");
                    }
                    else if (act is Action_ApplyInfiniteStamina actInf)
                    {
                        isConsumableCandidate = true;
                        hasConsumableEffect = true;
                        effectsHelpful = true;

                        // Keeps the longest duration, not a sum, because overlapping
                        // infinite-stamina buffs do not stack in the text.
                        if (actInf.buffTime > maxInfStaminaSec) maxInfStaminaSec = actInf.buffTime;
                        dto.Effects.Add($"短时无限体力 {actInf.buffTime:0.#}s");
                    }
                    else if (act is Action_SuperJumpAmulet actJump)
                    {
                        isConsumableCandidate = true;
                        hasConsumableEffect = true;
                        effectsHelpful = true;

                        // 0.001 is a tolerance so a zero or near-zero petrify cost is not
                        // reported. The harmful short is added before the affliction's own shorts,
                        // and its effect line after the affliction text.
                        if (actJump.petrifyPerUse > 0.001f)
                        {
                            effectsHarmful = true;
                            addedHarmfulShorts.Add($"石化+{actJump.petrifyPerUse * 100f:0.#}%");
                            addedHarmfulShortsEn.Add($"Petrify +{actJump.petrifyPerUse * 100f:0.#}%");
                        }

                        if (actJump.affliction != null)
                        {
                            DescribeAfflictionEffect(actJump.affliction, dto.Effects, reducedStatusAmounts, reducedStatusOverTime, clearedStatusSet, addedHarmfulShorts, addedHarmfulShortsEn, miscCompactNotes, miscCompactNotesEn, ref totalHungerRestore, ref totalExtraStamina, ref maxInfStaminaSec, ref infStaminaDrowsyExtra, ref effectsHelpful, ref effectsHarmful, ref hasAnyStatusClearAction, ref hasChaosEffect);
                        }

                        if (actJump.petrifyPerUse > 0.001f)
                        {
                            dto.Effects.Add($"每次激活消耗自身石化 +{actJump.petrifyPerUse * 100f:0.#}%");
                        }
                    }
                    else if (act is Action_ApplyAffliction actAffl)
                    {
                        // Collects the main affliction and every non-null extra one; if there are
                        // none, the action adds nothing and does not mark the item consumable.
                        List<Affliction> appliedAfflictions = new List<Affliction>(4);
                        if (actAffl.affliction != null) appliedAfflictions.Add(actAffl.affliction);
                        if (actAffl.extraAfflictions != null)
                        {
                            for (int i = 0; i < actAffl.extraAfflictions.Length; i++)
                                if (actAffl.extraAfflictions[i] != null) appliedAfflictions.Add(actAffl.extraAfflictions[i]);
                        }

                        for (int i = 0; i < appliedAfflictions.Count; i++)
                        {
                            isConsumableCandidate = true;
                            hasConsumableEffect = true;
                            DescribeAfflictionEffect(appliedAfflictions[i], dto.Effects, reducedStatusAmounts, reducedStatusOverTime, clearedStatusSet, addedHarmfulShorts, addedHarmfulShortsEn, miscCompactNotes, miscCompactNotesEn, ref totalHungerRestore, ref totalExtraStamina, ref maxInfStaminaSec, ref infStaminaDrowsyExtra, ref effectsHelpful, ref effectsHarmful, ref hasAnyStatusClearAction, ref hasChaosEffect);
                        }
                    }
                    else if (act is Action_MoraleBoost actMorale)
                    {
                        isConsumableCandidate = true;
                        hasConsumableEffect = true;
                        effectsHelpful = true;
                        dto.Effects.Add($"团队士气鼓舞：半径 {actMorale.boostRadius:0.#}m 恢复额外体力");
                        miscCompactNotes.Add("团队士气回体力");
                        miscCompactNotesEn.Add("Team morale stamina");
                    }
                    else if (act is Action_Numb actNumb)
                    {
                        isConsumableCandidate = true;
                        hasConsumableEffect = true;
                        effectsHelpful = true;
                        dto.Effects.Add($"止痛麻木效果 {actNumb.numbAmount:0.#}s（暂缓痛觉，不消除冻伤/饥饿/中毒）");
                        miscCompactNotes.Add($"止痛{actNumb.numbAmount:0.#}s");
                        miscCompactNotesEn.Add($"Numb {actNumb.numbAmount:0.#}s");
                    }
                    else if (act is Action_HealingGem actGem)
                    {
                        // The gem is marked both helpful and harmful because the user takes
                        // petrify, so IsHelpfulAid ends up false for it.
                        isConsumableCandidate = true;
                        hasConsumableEffect = true;
                        effectsHelpful = true;
                        effectsHarmful = true;
                        hasAnyStatusClearAction = true;

                        // The gem's heal list comes from the same static HealAll source as the
                        // perfect-nutrition affliction, and every healed status counts as cleared
                        // for coverage.
                        var healedStatuses = GetHealAllAfflictionStatuses(actGem.healingAffliction);
                        List<string> healShorts = new List<string>();
                        for (int hi = 0; hi < healedStatuses.Count; hi++)
                        {
                            clearedStatusSet.Add(healedStatuses[hi]);
                            healShorts.Add(FormatStatusType(healedStatuses[hi]));
                        }

                        // Reports the petrify range as min to max percent, e.g. 0.1 and 0.3 give
                        // "施用者石化10~30%".
                        addedHarmfulShorts.Add($"施用者石化{actGem.minPetrify * 100f:0.#}~{actGem.maxPetrify * 100f:0.#}%");
                        addedHarmfulShortsEn.Add($"User Petrify {actGem.minPetrify * 100f:0.#}-{actGem.maxPetrify * 100f:0.#}%");
                        dto.Effects.Add($"治愈宝石：强力恢复 {string.Join("/", healShorts)} 并赋予短暂无敌（施用者承受石化 {actGem.minPetrify * 100f:0.#}%~{actGem.maxPetrify * 100f:0.#}%，不含饥饿）");
                    }
                    else if (act is Action_BecomeSkeleton)
                    {
                        // Only marks harm; classification sends items with this action to
                        // player_only through the sacrifice check.
                        effectsHarmful = true;
                        dto.Effects.Add("白骨仪式：将目标转化为骷髅形态（仅限玩家亲自使用）");
                    }
                    else if (act is Action_ConsumeAndSpawn actSpawn)
                    {
                        isConsumableCandidate = true;
                        hasConsumableEffect = true;

                        // Names the spawned prefab without the "(Clone)" suffix, or a generic word
                        // if none is set.
                        string spawnedName = actSpawn.itemToSpawn != null ? CleanPrefabName(actSpawn.itemToSpawn.name) : "副产物";
                        dto.Effects.Add($"使用后在原地生成「{spawnedName}」");
                    }
                    else if (act is Action_AddOrRemoveThorns actThorns)
                    {
                        isConsumableCandidate = true;
                        hasConsumableEffect = true;

                        // Negative thornCount removes thorns and positive adds them; zero adds
                        // nothing.
                        if (actThorns.thornCount < 0)
                        {
                            effectsHelpful = true;
                            hasThornsRemoval = true;
                            dto.Effects.Add($"拔除荆棘 {-actThorns.thornCount} 根");
                        }
                        else if (actThorns.thornCount > 0)
                        {
                            effectsHarmful = true;
                            dto.Effects.Add($"扎入荆棘 +{actThorns.thornCount} 根");
                            addedHarmfulShorts.Add($"荆棘+{actThorns.thornCount}");
                            addedHarmfulShortsEn.Add($"Thorns +{actThorns.thornCount}");
                        }
                    }
                    else if (act is Action_RandomMushroomEffect)
                    {
                        // The outcome is random, so this is marked harmful, which keeps such
                        // mushrooms out of IsHelpfulAid.
                        isConsumableCandidate = true;
                        hasConsumableEffect = true;
                        effectsHarmful = true;
                        dto.Effects.Add("随机神秘蘑菇效果（可能触发有益增益，也可能中毒/吹飞等负面效果）");
                        miscCompactNotes.Add("随机蘑菇效果");
                        miscCompactNotesEn.Add("Random mushroom effect");
                    }
                    else if (act is Action_Die)
                    {
                        effectsHarmful = true;
                        dto.Effects.Add("致命献祭效果：会导致使用者死亡（仅限玩家亲自操作）");
                    }
                    else if (act is Action_Consume)
                    {
                        // Only marks a consume action; without another effect-bearing action the
                        // item does not become a consumable.
                        isConsumableCandidate = true;
                    }

                    // ---- 原版原生触发动作 ----

                    else if (act is Action_AskBingBong)
                    {
                        // Actions from here on are handed to the game's own main interact; they
                        // set anyActionApplied but do not make the item a consumable.
                        anyActionApplied = true;
                        dto.Effects.Add("向 BingBong 提问：走原版原生触发播放语音、挤压动画与悬浮字幕");
                    }
                    else if (act is Peak.Action_LightRocketPack)
                    {
                        anyActionApplied = true;
                        effectsHarmful = true;
                        dto.Effects.Add("点燃火箭背包：在地面原生点火并在引信后升空爆炸");
                    }
                    else if (act is Peak.Action_Antizooka)
                    {
                        anyActionApplied = true;
                        dto.Effects.Add("原版原生射击触发（含反冲与特效）");
                    }
                    else if (act is Action_LaunchPlayer)
                    {
                        anyActionApplied = true;
                        dto.Effects.Add("按玩家视线方向原生推射弹飞");
                    }
                    else if (act is Peak.Action_RaycastSpawnSomething || act is Action_Spawn || act is Action_SpawnGuidebookPage)
                    {
                        anyActionApplied = true;
                        dto.Effects.Add("走原版原生主交互生成对应物品/实体");
                    }
                    else if (act is Action_StrangeGem && !isPocketProvider)
                    {
                        anyActionApplied = true;
                        dto.Effects.Add("走原版原生激活/切换宝石效果");
                    }
                    else if (!(act is Action_PlayAnimation)
                        && !(act is Action_PlayItemAnimation)
                        && !(act is Action_ReduceUses)
                        && !(act is Action_ThrowAchievement)
                        && !(act is Action_IncrementSteamStat)
                        && !(act is Action_TryHotDogAchievement)
                        && !(act is Action_Guidebook)
                        && !(act is Action_Passport)
                        && !(act is Action_ShowBinocularOverlay)
                        && !(act is Action_OverrideCamera))
                    {
                        anyActionApplied = true;
                    }
                }

                // Runs after the loop because the stamina bonus depends on whether any stamina
                // action was seen.
                if (applyStandardCookMod)
                {
                    // A lightly cooked food with a hunger action but no stamina action gets a flat
                    // +10% extra stamina; e.g. cooked 2 adds 0.10 to totalExtraStamina.
                    if (cooked <= 2 && !hasExtraStaminaAction && hasHungerAction)
                    {
                        effectsHelpful = true;
                        totalExtraStamina += 0.10f;
                        dto.Effects.Add("烤熟附加额外体力 +10%");
                    }
                    // Cooked 4 or more adds a flat 10% poison unless the item turns off the
                    // default poison behaviour.
                    if (cooked >= 4 && !item.cooking.ignoreDefaultPoisonBehavior)
                    {
                        effectsHarmful = true;
                        dto.Effects.Add("烤成焦炭附加中毒 +10%");
                        addedHarmfulShorts.Add("毒+10%");
                        addedHarmfulShortsEn.Add("Poison +10%");
                    }
                }
            }
            catch { }

            // An item with no UIData is treated as usable, as is one that can be used on a friend.
            bool hasUsableInteract = item.UIData == null || item.UIData.hasMainInteract || item.canUseOnFriend;
            // Computed apart from the category chain, so the IsConsumable flag can be true even
            // when an earlier branch below picks another category.
            bool isConsumable = !isSacrificeItem && !isThrowableBreakable && !isPlayerOnlyTool && isConsumableCandidate && hasConsumableEffect && hasUsableInteract;

            // ---------- 最终分类（优先级策略：隔离玩家专用的破坏性/特殊性道具）----------
            if (isSacrificeItem)
            {
                dto.Category = "player_only";
                effectsHarmful = true;
                // No confirmation is requested because the companion never uses these items.
                requiresConfirm = false;
                dto.Effects.Add("【献祭/仪式类禁代用】" + Loc.Name + "无法替你使用此类献祭、灵魂头颅或白骨道具；尝试使用时会自动丢回你面前交由你亲自决定");
            }
            else if (isThrowableBreakable)
            {
                dto.Category = "throwable";
                dto.Effects.Add("可投掷摔开物（如整颗椰子/蛋）：" + Loc.Name + "可朝地面/岩石丢出摔开，或抛向指定目标");
            }
            else if (isLooseHugProvider)
            {
                dto.Category = "hug_share";
                effectsHelpful = true;
                // The shield relic and the amulets share the category but get different texts.
                if (isBingBongShield)
                    dto.Effects.Add("持有护盾遗物：未贴贴时不给玩家上 Buff；按 C 与" + Loc.Name + "贴贴时同步共享原版无敌护盾并承担其原版负重，松开 C 立即解除");
                else
                    dto.Effects.Add("被动护符：可由" + Loc.Name + "切换启停；开启后按 C 贴贴时同步共享原版护符能力并承担原版负重与石化代价，松开 C 立即解除");
            }
            else if (isPlayerOnlyTool)
            {
                dto.Category = "player_only";
                dto.Effects.Add("【仅限玩家亲自操作】该道具需由玩家亲自使用或专用于特定队友互动，" + Loc.Name + "无法代用；尝试使用时会自动丢回你面前");
            }
            else if (isRopeGear)
            {
                dto.Category = "rope";
                dto.Effects.Add("绳索装备：" + Loc.Name + "可在玩家或鼠标中键标记点附近部署真实攀爬绳索");
            }
            else if (isPitonGear)
            {
                dto.Category = "piton";
                dto.Effects.Add("攀爬岩钉：" + Loc.Name + "可在标记岩壁或玩家附近钉入真实可攀爬岩钉");
            }
            else if (isVineGear)
            {
                dto.Category = "vine";
                dto.Effects.Add("藤蔓/链条发射器：" + Loc.Name + "可从玩家侧向标记岩壁架设真实可攀爬桥链");
            }
            else if (isMagicBeanGear)
            {
                dto.Category = "magic_bean";
                dto.Effects.Add("魔豆：" + Loc.Name + "可在标记点或脚下种出参天攀爬豆茎");
            }
            else if (isFlareGear)
            {
                dto.Category = "flare";
                dto.Effects.Add("信号弹：" + Loc.Name + "可在标记点或玩家脚下点燃并投放照明信号弹（山顶自动呼叫救援）");
            }
            else if (isConstructable)
            {
                dto.Category = "constructable";
                // Constructables get text specific to effigy and checkpoint components, with a
                // generic deployable text otherwise.
                if (item.GetComponentInChildren<ScoutEffigy>(true) != null)
                    dto.Effects.Add("童子军雕像：" + Loc.Name + "放置后可按原版机制立即复活一名阵亡/彻底昏迷的队友");
                else if (item.GetComponentInChildren<CheckpointConstructable>(true) != null)
                    dto.Effects.Add("复活检查点旗帜：" + Loc.Name + "放置后将直接绑定为你自己的复活检查点");
                else
                    dto.Effects.Add("可部署装置：" + Loc.Name + "可在标记点或附近放置该装置（如便携炉/架子菇等）");
            }
            else if (isRescueHook)
            {
                dto.Category = "rescue_hook";
                dto.Effects.Add("救援抓钩：按原版射线与射程向岩壁或队友发射抓钩牵引");
            }
            else if (isScoutmasterCall)
            {
                // This and the high-cost branch are the only places that set requiresConfirm.
                dto.Category = "scoutmaster_bugle";
                effectsHarmful = true;
                requiresConfirm = true;
                dto.Effects.Add("【高危·须确认】侦察长号角：吹响会强行召来敌对侦察长追击！绝不自动使用，必须玩家明确确认");
            }
            else if (isBugle)
            {
                dto.Category = "bugle";
                effectsHelpful = true;
                dto.Effects.Add("号角装备：" + Loc.Name + "可在玩家/队伍身边吹响号角触发增益或士气演出");
            }
            else if (isBlowDart)
            {
                dto.Category = "blowdart";
                dto.Effects.Add("吹箭：" + Loc.Name + "可飞出瞄准指定队友或标记方向发射吹箭");
            }
            else if (isParachute)
            {
                // Parasol and parachute items both use the "glider" category string; only the text
                // tells them apart.
                dto.Category = "glider";
                effectsHelpful = true;
                dto.Effects.Add(isParasol
                    ? "阳伞（可重复）：可由" + Loc.Name + "常驻撑开；按 C 贴贴即可共享原版滑翔、烈日防晒与降温（并同步分摊原版负重），高空急坠时仍可自动紧急撑伞"
                    : "降落伞：存放在" + Loc.Name + "包里时，高空坠落优先自动为你开伞缓冲（保住每局 1 次的绝境抓手）");
            }
            else if (isBalloon)
            {
                dto.Category = "balloon";
                effectsHelpful = true;
                dto.Effects.Add("气球：" + Loc.Name + "可将气球直接系在玩家或队友身上减轻重力并提升跳跃浮力");
            }
            else if (isHighCostSpecial)
            {
                dto.Category = "high_cost_confirm";
                effectsHarmful = true;
                requiresConfirm = true;
                dto.Effects.Add("【高代价·须确认】传送/献祭/致命类特殊道具：绝不自动使用，必须玩家明确二次确认才触发");
            }
            else if (isHazardThrow)
            {
                dto.Category = "hazard_throw";
                effectsHarmful = true;
                dto.Effects.Add("高危投掷物（炸药/蜂巢/曼德拉草）：" + Loc.Name + "会飞往远处标记点安全丢出或引爆");
            }
            else if (isPlainThrowable)
            {
                dto.Category = "throwable";
                // Subtype checks pick the text; cactus balls, sticky cacti and scorpions also mark
                // the item harmful.
                bool isShelfShroom = item.GetComponentInChildren<ShelfShroom>(true) != null;
                bool isSlipTrap = item.GetComponentInChildren<BananaPeel>(true) != null || item.GetComponentInChildren<SlipperyJellyfish>(true) != null;
                if (item.GetComponentInChildren<CactusBall>(true) != null || item.GetComponentInChildren<StickyCactus>(true) != null || item.GetComponentInChildren<Scorpion>(true) != null)
                    effectsHarmful = true;
                dto.Effects.Add(isShelfShroom
                    ? "架子菇踏板：" + Loc.Name + "可朝标记岩壁或前方墙面抛掷撞击，长出可供全队踩踏的架子菇平台"
                    : isSlipTrap
                        ? "地面整蛊陷阱（香蕉皮/水母）：" + Loc.Name + "可丢在目标脚前或标记点制造滑倒陷阱"
                        : "可投掷道具（仙人球/雪球/毒蝎/球类/飞盘等）：" + Loc.Name + "可朝指定目标或标记点抛物线丢出");
            }
            else if (isLightGear)
            {
                dto.Category = "light";
                // The faerie lantern text differs from plain light gear; the test is by name or by
                // status fields.
                bool isFaerie = IsFaerieLanternPrefab(item);
                dto.Effects.Add(isFaerie
                    ? "仙子提灯：未点亮存入不耗燃料；点亮时同步触发原版多状态恢复（寒冷/过热/受伤/中毒/困倦/孢子）与迷雾安全区，按 C 抱住" + Loc.Name + "时恢复速率增至 1.28x（消耗 1.0x 原版燃料）"
                    : "照明取暖装备：未点亮存入不耗燃料；点亮时提供随身照明、原版驱寒与迷雾安全区，按 C 抱住" + Loc.Name + "时效果增至 1.28x（消耗 1.0x 原版燃料）");
            }
            else if (isConsumable)
            {
                dto.Category = "consumable";
            }
            else if (anyActionApplied && hasUsableInteract)
            {
                dto.Category = "native_action";
                // Default text is added only when the action loop produced no effect lines.
                if (dto.Effects.Count == 0)
                    dto.Effects.Add("原版原生可触发道具：" + Loc.Name + "将按《PEAK》原生主交互直接触发其原版效果");
            }
            else if (item.rig != null)
            {
                dto.Category = "throwable";
                if (dto.Effects.Count == 0)
                    dto.Effects.Add("物理可投掷道具：" + Loc.Name + "可朝指定目标或标记点抛物线丢出");
            }
            else
            {
                // Anything left is kept in the bag but handed back to the player to use.
                dto.Category = "player_only";
                if (dto.Effects.Count == 0)
                    dto.Effects.Add("非伴侣可直接使用的道具，可存入" + Loc.Name + "背包代为保管；触发使用时将直接丢回玩家面前由玩家亲自操作");
            }

            // 设置给 LLM 使用的标志位
            dto.IsConsumable = isConsumable;
            // A helpful aid must be a consumable with at least one helpful and no harmful effect;
            // harm set by a category branch, such as a hazard throw, also counts.
            dto.IsHelpfulAid = isConsumable && effectsHelpful && !effectsHarmful;
            dto.HasHarmfulEffect = effectsHarmful;
            dto.RequiresConfirmation = requiresConfirm;

            // 简洁一档位显示效果
            if (dto.Category == "consumable")
            {
                // The Chinese builder can also append a coverage line to dto.Effects, so Effects
                // may grow after classification.
                dto.CompactEffect = BuildConsumableSummaryAndCoverage(dto.Effects, totalHungerRestore, totalExtraStamina, maxInfStaminaSec, infStaminaDrowsyExtra, reducedStatusAmounts, reducedStatusOverTime, clearedStatusSet, addedHarmfulShorts, miscCompactNotes, hasAnyStatusClearAction, hasChaosEffect, hasThornsRemoval);
                dto.CompactEffectEn = BuildConsumableSummaryEn(totalHungerRestore, totalExtraStamina, maxInfStaminaSec, infStaminaDrowsyExtra, reducedStatusAmounts, reducedStatusOverTime, clearedStatusSet, addedHarmfulShortsEn, miscCompactNotesEn, hasAnyStatusClearAction, hasChaosEffect, hasThornsRemoval);
            }

            return dto;
        }

        /// <summary>
        /// The same eight statuses as CoreAilmentOrder; used to filter which cleared or excluded
        /// names appear in the clear text.
        /// </summary>
        private static bool IsCoreDisplayStatus(CharacterAfflictions.STATUSTYPE st)
        {
            switch (st)
            {
                case CharacterAfflictions.STATUSTYPE.Injury:
                case CharacterAfflictions.STATUSTYPE.Hunger:
                case CharacterAfflictions.STATUSTYPE.Cold:
                case CharacterAfflictions.STATUSTYPE.Poison:
                case CharacterAfflictions.STATUSTYPE.Cursed:
                case CharacterAfflictions.STATUSTYPE.Drowsy:
                case CharacterAfflictions.STATUSTYPE.Hot:
                case CharacterAfflictions.STATUSTYPE.Spores:
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Describes one affliction and adds its numbers into the caller's shared totals, sets and
        /// flags, which is why so many are passed in. The type tests run in order and the first
        /// match returns, so a subclass of an earlier-tested type is handled there; anything
        /// unmatched gets a generic line from its type name.
        /// </summary>
        private static void DescribeAfflictionEffect(
            Affliction? aff,
            List<string> effects,
            Dictionary<CharacterAfflictions.STATUSTYPE, float> reducedStatusAmounts,
            HashSet<CharacterAfflictions.STATUSTYPE> reducedStatusOverTime,
            HashSet<CharacterAfflictions.STATUSTYPE> clearedStatusSet,
            List<string> addedHarmfulShorts,
            List<string> addedHarmfulShortsEn,
            List<string> miscCompactNotes,
            List<string> miscCompactNotesEn,
            ref float totalHungerRestore,
            ref float totalExtraStamina,
            ref float maxInfStaminaSec,
            ref float infStaminaDrowsy,
            ref bool hasHelpful,
            ref bool hasHarmful,
            ref bool hasAnyStatusClearAction,
            ref bool hasChaosEffect)
        {
            // A null affliction adds nothing and changes no flags.
            if (aff == null) return;

            // Same sign rule as Action_ModifyStatus: negative reduces, positive harms; a hunger
            // reduction counts as food.
            if (aff is Affliction_AdjustStatus adj)
            {
                string statusNm = FormatStatusType(adj.statusType);
                if (adj.statusAmount < 0f)
                {
                    hasHelpful = true;
                    float cut = Mathf.Abs(adj.statusAmount);
                    effects.Add($"减轻 {statusNm} {cut * 100f:0.#}%");
                    if (adj.statusType == CharacterAfflictions.STATUSTYPE.Hunger) totalHungerRestore += cut;
                    else
                    {
                        reducedStatusAmounts.TryGetValue(adj.statusType, out var r0);
                        reducedStatusAmounts[adj.statusType] = r0 + cut;
                    }
                }
                else if (adj.statusAmount > 0f)
                {
                    hasHarmful = true;
                    effects.Add($"增加 {statusNm} +{adj.statusAmount * 100f:0.#}%");
                    addedHarmfulShorts.Add($"{statusNm}+{adj.statusAmount * 100f:0.#}%");
                    addedHarmfulShortsEn.Add($"{FormatStatusTypeEn(adj.statusType)} +{adj.statusAmount * 100f:0.#}%");
                }
                return;
            }

            // Unlike the Action_ClearAllStatus path, this one uses the fixed core list instead of
            // reflection, adding Cursed unless excluded and Petrify only when includePetrify is
            // set.
            if (aff is Affliction_ClearAllStatus clearAll)
            {
                hasHelpful = true;
                hasAnyStatusClearAction = true;

                for (int i = 0; i < NonCurseCoreAilments.Length; i++)
                    clearedStatusSet.Add(NonCurseCoreAilments[i]);
                if (!clearAll.excludeCurse)
                    clearedStatusSet.Add(CharacterAfflictions.STATUSTYPE.Cursed);
                if (clearAll.includePetrify)
                    clearedStatusSet.Add(CharacterAfflictions.STATUSTYPE.Petrify);

                effects.Add(clearAll.excludeCurse ? "清除 受伤/饥饿/冻伤/中毒/过热/困倦/孢子（不含诅咒/负重/荆棘）" : "清除全部负面状态（含诅咒，不含负重/荆棘）");
                return;
            }

            if (aff is Affliction_HealAll healAllA)
            {
                hasHelpful = true;
                hasAnyStatusClearAction = true;

                // Every healed status counts as cleared, and the line shows the healing cap, e.g.
                // maxHealing 0.5 gives "上限 50%".
                var statusesHealed = GetHealAllAfflictionStatuses(healAllA);
                List<string> healNamesList = new List<string>(statusesHealed.Count);
                for (int i = 0; i < statusesHealed.Count; i++)
                {
                    clearedStatusSet.Add(statusesHealed[i]);
                    healNamesList.Add(FormatStatusType(statusesHealed[i]));
                }
                effects.Add($"持续恢复 {string.Join("/", healNamesList)}（上限 {healAllA.maxHealing * 100f:0.#}%）");
                return;
            }

            // Cold and Drowsy over time are tested before the generic over-time case, so they
            // record which status eases and are counted in coverage.
            if (aff is Affliction_AdjustColdOverTime adc)
            {
                if (adc.statusPerSecond < 0f)
                {
                    hasHelpful = true;
                    reducedStatusOverTime.Add(CharacterAfflictions.STATUSTYPE.Cold);
                    // Total is rate times time with at least 0.1 seconds: -0.01 per second over 30
                    // seconds gives about 30%.
                    float coldTotal = Mathf.Abs(adc.statusPerSecond) * Mathf.Max(0.1f, adc.totalTime);
                    effects.Add($"持续减轻 冻伤（总计约 {coldTotal * 100f:0.#}%，持续 {adc.totalTime:0.#}s）");
                }
                else if (adc.statusPerSecond > 0f)
                {
                    hasHarmful = true;
                    effects.Add($"持续增加 冻伤（持续 {adc.totalTime:0.#}s）");
                    addedHarmfulShorts.Add("持续冻伤");
                    addedHarmfulShortsEn.Add("Cold over time");
                }
                return;
            }

            if (aff is Affliction_AdjustDrowsyOverTime add)
            {
                if (add.statusPerSecond < 0f)
                {
                    hasHelpful = true;
                    // Only the status is recorded, with no amount, so the summaries show it as
                    // "持续困倦" or "Eases Drowsy".
                    reducedStatusOverTime.Add(CharacterAfflictions.STATUSTYPE.Drowsy);
                    effects.Add($"持续减轻 困倦（持续 {add.totalTime:0.#}s）");
                }
                else if (add.statusPerSecond > 0f)
                {
                    hasHarmful = true;
                    effects.Add($"持续增加 困倦（持续 {add.totalTime:0.#}s）");
                    addedHarmfulShorts.Add("持续困倦");
                    addedHarmfulShortsEn.Add("Drowsy over time");
                }
                return;
            }

            if (aff is Affliction_AdjustStatusOverTime ags)
            {
                // The generic over-time case does not know the status type, so it adds only a note
                // and no coverage.
                if (ags.statusPerSecond < 0f)
                {
                    hasHelpful = true;
                    effects.Add($"持续减轻状态（持续 {ags.totalTime:0.#}s）");
                    miscCompactNotes.Add($"持续减负{ags.totalTime:0.#}s");
                    miscCompactNotesEn.Add($"Relief {ags.totalTime:0.#}s");
                }
                else if (ags.statusPerSecond > 0f)
                {
                    hasHarmful = true;
                    effects.Add($"持续增加负面状态（持续 {ags.totalTime:0.#}s）");
                    addedHarmfulShorts.Add("持续负面状态");
                    addedHarmfulShortsEn.Add("Debuff over time");
                }
                return;
            }

            // Only a positive amount is counted; zero or negative adds nothing at all.
            if (aff is Affliction_AddBonusStamina ast)
            {
                if (ast.staminaAmount > 0f)
                {
                    hasHelpful = true;
                    totalExtraStamina += ast.staminaAmount;
                    effects.Add($"获得额外体力 +{ast.staminaAmount * 100f:0.#}%");
                }
                return;
            }

            if (aff is Affliction_InfiniteStamina infSt)
            {
                hasHelpful = true;
                // Keeps the longest duration, matching the action path.
                if (infSt.totalTime > maxInfStaminaSec) maxInfStaminaSec = infSt.totalTime;

                string extrasMsgTail = string.Empty;
                // The drowsy cost after the buff is read either as a one-off amount or as rate
                // times time. E.g. 0.01 per second for 20 seconds gives 0.2, shown as "+20%". The
                // largest cost seen is kept for the summary.
                if (infSt.drowsyAffliction is Affliction_AdjustStatus drowsyAdjust && drowsyAdjust.statusAmount > 0.001f)
                {
                    if (drowsyAdjust.statusAmount > infStaminaDrowsy) infStaminaDrowsy = drowsyAdjust.statusAmount;
                    extrasMsgTail = $"（结束后困倦 +{drowsyAdjust.statusAmount * 100f:0.#}%）";
                }
                else if (infSt.drowsyAffliction is Affliction_AdjustDrowsyOverTime drowsyOverTime && drowsyOverTime.statusPerSecond > 0.001f)
                {
                    float total = drowsyOverTime.statusPerSecond * Mathf.Max(0.1f, drowsyOverTime.totalTime);
                    if (total > infStaminaDrowsy) infStaminaDrowsy = total;
                    extrasMsgTail = $"（结束后持续困倦约 +{total * 100f:0.#}%）";
                }
                effects.Add($"短时无限体力 {infSt.totalTime:0.#}s{extrasMsgTail}");
                return;
            }

            // A team-wide buff still raises maxInfStaminaSec, so the summary shows it like a
            // personal one.
            if (aff is Affliction_RadiateInfiniteStam radInf)
            {
                hasHelpful = true;
                if (radInf.totalTime > maxInfStaminaSec) maxInfStaminaSec = radInf.totalTime;
                effects.Add($"群体辐射无限体力（半径 {radInf.radius:0.#}m，持续 {radInf.totalTime:0.#}s）");
                miscCompactNotes.Add($"群体无限体力{radInf.totalTime:0.#}s");
                miscCompactNotesEn.Add($"Team Inf. Stamina {radInf.totalTime:0.#}s");
                return;
            }

            if (aff is Affliction_MassSuperJump jumpMass)
            {
                hasHelpful = true;
                effects.Add($"群体超级跳（半径 {jumpMass.radius:0.#}m，持续 {jumpMass.totalTime:0.#}s）");
                miscCompactNotes.Add("群体超级跳");
                miscCompactNotesEn.Add("Team Super Jump");
                return;
            }

            if (aff is Affliction_BingBongShield)
            {
                hasHelpful = true;
                effects.Add($"BingBong 护盾无敌（持续 {aff.totalTime:0.#}s）");
                miscCompactNotes.Add($"护盾{aff.totalTime:0.#}s");
                miscCompactNotesEn.Add($"Shield {aff.totalTime:0.#}s");
                return;
            }

            if (aff is Affliction_Numb)
            {
                hasHelpful = true;
                effects.Add($"止痛麻木（持续 {aff.totalTime:0.#}s）");
                miscCompactNotes.Add($"止痛{aff.totalTime:0.#}s");
                miscCompactNotesEn.Add($"Numb {aff.totalTime:0.#}s");
                return;
            }

            if (aff is Affliction_Glowing)
            {
                hasHelpful = true;
                effects.Add($"自身发光照明（持续 {aff.totalTime:0.#}s）");
                miscCompactNotes.Add($"发光{aff.totalTime:0.#}s");
                miscCompactNotesEn.Add($"Glow {aff.totalTime:0.#}s");
                return;
            }

            if (aff is Affliction_DoubleJumpAmulet)
            {
                hasHelpful = true;
                effects.Add("赋予二段跳能力");
                miscCompactNotes.Add("二段跳");
                miscCompactNotesEn.Add("Double Jump");
                return;
            }

            // Chaos marks the item harmful and makes both summaries return a fixed phrase.
            if (aff is Affliction_Chaos)
            {
                hasHarmful = true;
                hasChaosEffect = true;
                effects.Add("混沌效果：随机重分配全部负面状态与体力");
                return;
            }

            if (aff is Affliction_Sunscreen)
            {
                hasHelpful = true;
                effects.Add($"防晒隔热（持续 {aff.totalTime:0.#}s）");
                miscCompactNotes.Add($"防晒{aff.totalTime:0.#}s");
                miscCompactNotesEn.Add($"Sunscreen {aff.totalTime:0.#}s");
                return;
            }

            if (aff is Affliction_NoHunger)
            {
                hasHelpful = true;
                effects.Add($"暂缓饥饿增长（持续 {aff.totalTime:0.#}s）");
                miscCompactNotes.Add($"免饥{aff.totalTime:0.#}s");
                miscCompactNotesEn.Add($"No Hunger {aff.totalTime:0.#}s");
                return;
            }

            if (aff is Affliction_FasterBoi)
            {
                hasHelpful = true;
                effects.Add($"移动与攀爬加速（持续 {aff.totalTime:0.#}s）");
                miscCompactNotes.Add($"加速{aff.totalTime:0.#}s");
                miscCompactNotesEn.Add($"Speed {aff.totalTime:0.#}s");
                return;
            }

            if (aff is Affliction_Invincibility)
            {
                hasHelpful = true;
                effects.Add($"短暂无敌（持续 {aff.totalTime:0.#}s）");
                miscCompactNotes.Add($"无敌{aff.totalTime:0.#}s");
                miscCompactNotesEn.Add($"Invincible {aff.totalTime:0.#}s");
                return;
            }

            if (aff is Affliction_LowGravity)
            {
                hasHelpful = true;
                effects.Add($"低重力跳跃（持续 {aff.totalTime:0.#}s）");
                miscCompactNotes.Add("低重力");
                miscCompactNotesEn.Add("Low Gravity");
                return;
            }

            if (aff is Affliction_ClimbingChalk)
            {
                hasHelpful = true;
                effects.Add($"降低攀爬体力消耗（持续 {aff.totalTime:0.#}s）");
                miscCompactNotes.Add("省力爬壁");
                miscCompactNotesEn.Add("Climb Chalk");
                return;
            }

            // Poison over time adds only a short tag, with no amount, to the harmful list.
            if (aff is Affliction_PoisonOverTime posn)
            {
                hasHarmful = true;
                effects.Add($"造成持续中毒（持续 {posn.totalTime:0.#}s）");
                addedHarmfulShorts.Add("持续中毒");
                addedHarmfulShortsEn.Add("Poison over time");
                return;
            }

            if (aff is Affliction_Exhaustion exhaust)
            {
                hasHarmful = true;
                effects.Add($"力竭消耗体力（扣减 {exhaust.drainAmount * 100f:0.#}%，持续 {exhaust.totalTime:0.#}s）");
                addedHarmfulShorts.Add("力竭耗体");
                addedHarmfulShortsEn.Add("Exhaustion");
                return;
            }

            if (aff is Affliction_Blind)
            {
                hasHarmful = true;
                effects.Add($"致盲（持续 {aff.totalTime:0.#}s）");
                addedHarmfulShorts.Add("致盲");
                addedHarmfulShortsEn.Add("Blind");
                return;
            }

            if (aff is Affliction_ZombieBite zombieBite)
            {
                hasHarmful = true;
                effects.Add($"僵尸咬伤：持续孢子感染（持续 {zombieBite.totalTime:0.#}s）");
                addedHarmfulShorts.Add("孢子感染");
                addedHarmfulShortsEn.Add("Spores infection");
                return;
            }

            if (aff is Affliction_PreventPoisonHealing)
            {
                hasHarmful = true;
                effects.Add($"抑制解毒（持续 {aff.totalTime:0.#}s）");
                addedHarmfulShorts.Add("禁解毒");
                addedHarmfulShortsEn.Add("Blocks poison cure");
                return;
            }

            // Unmatched types are named by class name without the "Affliction_" prefix, both in
            // the effect text and as a misc note.
            string afflName = aff.GetType().Name.Replace("Affliction_", "");
            effects.Add($"附加状态效果：{afflName}（持续 {aff.totalTime:0.#}s）");
            miscCompactNotes.Add(afflName);
            miscCompactNotesEn.Add(afflName);
        }

        /// <summary>
        /// 构造消耗品的中文简洁效果，并在只能部分解除核心状态时向 <paramref name="effects"/> 追加未覆盖状态说明。
        /// </summary>
        private static string BuildConsumableSummaryAndCoverage(
            List<string> effects, float totalHungerRestore, float totalExtraStamina,
            float maxInfStaminaSec, float infStaminaDrowsy,
            Dictionary<CharacterAfflictions.STATUSTYPE, float> reducedStatusAmounts,
            HashSet<CharacterAfflictions.STATUSTYPE> reducedStatusOverTime,
            HashSet<CharacterAfflictions.STATUSTYPE> clearedStatusSet,
            List<string> addedHarmfulShorts, List<string> miscCompactNotes,
            bool hasAnyStatusClearAction, bool hasChaosEffect, bool hasThornsRemoval)
        {
            // Chaos replaces the whole summary, since no fixed coverage can be stated.
            if (hasChaosEffect) return "随机重分配状态";
            bool isReducedPresent = reducedStatusAmounts.Count > 0 || reducedStatusOverTime.Count > 0;
            // True when any clearing, reducing or thorn removal exists; it hides the first harmful
            // short at the end so a healing item's summary is not led by its side effect.
            bool isClearPresent = hasAnyStatusClearAction || isReducedPresent || hasThornsRemoval;
            List<string> allCovered = new List<string>(4);

            // Clear path: if all seven non-curse core statuses are cleared, a single phrase is
            // used. Otherwise each core status is checked against clears, reductions and hunger
            // restore, in CoreAilmentOrder.
            if (hasAnyStatusClearAction && clearedStatusSet.Count > 0)
            {
                bool allNonCurse = true;
                for (int ai = 0; ai < NonCurseCoreAilments.Length; ai++)
                    if (!clearedStatusSet.Contains(NonCurseCoreAilments[ai])) { allNonCurse = false; break; }
                bool hasCurseClear = clearedStatusSet.Contains(CharacterAfflictions.STATUSTYPE.Cursed);
                if (allNonCurse) { allCovered.Add(hasCurseClear ? "清全负面(含咒,不含重/刺/石)" : "清伤/饥/冻/毒/热/困/孢(不含咒/重/刺/石)"); }
                else
                {
                    List<string> clearedOrder = new List<string>();
                    List<string> notClearedNames = new List<string>();
                    List<string> notClearedTail = new List<string>();
                    foreach (var ail in CoreAilmentOrder)
                    {
                        bool covered = clearedStatusSet.Contains(ail)
                            || reducedStatusAmounts.ContainsKey(ail)
                            || reducedStatusOverTime.Contains(ail)
                            || (ail == CharacterAfflictions.STATUSTYPE.Hunger && totalHungerRestore > 0.01f);
                        // Uncovered names go in full into the effect line, but only the first four
                        // short labels go into the compact tail.
                        if (covered) { clearedOrder.Add(FormatStatusShort(ail)); }
                        else { notClearedNames.Add(FormatStatusType(ail)); if (notClearedTail.Count < 4) notClearedTail.Add(FormatStatusShort(ail)); }
                    }
                    // Appends a coverage note to the caller's effects list as a side effect.
                    if (notClearedNames.Count > 0)
                        effects.Add($"仅清除上述状态，无法减轻 {string.Join("/", notClearedNames)}");
                    string clearedPart = clearedOrder.Count > 0 ? $"仅清{string.Join("/", clearedOrder)}" : "局部清除";
                    string notClearedPart = notClearedTail.Count > 0 ? $",不解{string.Join("/", notClearedTail)}" : string.Empty;
                    allCovered.Add(clearedPart + notClearedPart);
                }
            }
            else if (isReducedPresent || hasThornsRemoval)
            {
                // Reduce path: lists fixed reductions with their amounts, then over-time statuses
                // without a fixed amount, then thorn removal.
                List<string> healShortsList = new List<string>();
                foreach (var r in reducedStatusAmounts) healShortsList.Add($"{FormatStatusType(r.Key)}{r.Value * 100f:0.#}%");
                foreach (var r2 in reducedStatusOverTime) if (!reducedStatusAmounts.ContainsKey(r2)) healShortsList.Add($"持续{FormatStatusType(r2)}");
                if (hasThornsRemoval) healShortsList.Add("拔荆棘");

                List<string> notReducedNames = new List<string>();
                List<string> notReducedTail = new List<string>();
                // Example: Injury reduced by 0.3 plus 0.1 hunger gives "仅减受伤30%,不解冻/毒/热/困,饱食+10%";
                // Cold, Poison, Hot, Drowsy, Spores and Cursed are uncovered, but the tail keeps
                // only the first four.
                foreach (var ail in CoreAilmentOrder)
                {
                    bool covered = reducedStatusAmounts.ContainsKey(ail) || reducedStatusOverTime.Contains(ail) || (ail == CharacterAfflictions.STATUSTYPE.Hunger && totalHungerRestore > 0.01f);
                    if (!covered) { notReducedNames.Add(FormatStatusType(ail)); if (notReducedTail.Count < 4) notReducedTail.Add(FormatStatusShort(ail)); }
                }
                if (notReducedNames.Count > 0)
                    effects.Add($"仅减轻上述状态，无法减轻 {string.Join("/", notReducedNames)}");

                string partialPart = healShortsList.Count > 0 ? $"仅减{string.Join("/", healShortsList)}" : "单项医疗";
                string notReducedPart = notReducedTail.Count > 0 ? $",不解{string.Join("/", notReducedTail)}" : string.Empty;
                allCovered.Add(partialPart + notReducedPart);
            }

            // Hunger is listed separately only without a clear action; with one, hunger already
            // counts in the coverage text.
            if (totalHungerRestore > 0.01f && !hasAnyStatusClearAction)
                allCovered.Add($"饱食+{totalHungerRestore * 100f:0.#}%");
            if (totalExtraStamina > 0.01f)
                allCovered.Add($"额外体力+{totalExtraStamina * 100f:0.#}%");
            // 0.1 seconds is the smallest duration shown; the drowsy cost is added when above
            // 0.001.
            if (maxInfStaminaSec > 0.1f)
                allCovered.Add(infStaminaDrowsy > 0.001f ? $"无限体力{maxInfStaminaSec:0.#}s,困倦+{infStaminaDrowsy * 100f:0.#}%" : $"无限体力{maxInfStaminaSec:0.#}s");
            // Misc notes are used only when nothing else was said, and at most the first two.
            if (allCovered.Count == 0 && miscCompactNotes.Count > 0)
                allCovered.Add(string.Join(",", miscCompactNotes.GetRange(0, Mathf.Min(2, miscCompactNotes.Count))));
            if (!isClearPresent && addedHarmfulShorts.Count > 0)
                allCovered.Add(addedHarmfulShorts[0]);

            // Null when nothing qualified, matching the null CompactEffect of non-consumables.
            return allCovered.Count > 0 ? string.Join(",", allCovered) : null;
        }

        /// <summary>
        /// 构造消耗品的英文简洁效果（供 LLM 上下文使用，不含中文）。
        /// </summary>
        private static string BuildConsumableSummaryEn(
            float totalHungerRestore, float totalExtraStamina,
            float maxInfStaminaSec, float infStaminaDrowsy,
            Dictionary<CharacterAfflictions.STATUSTYPE, float> reducedStatusAmounts,
            HashSet<CharacterAfflictions.STATUSTYPE> reducedStatusOverTime,
            HashSet<CharacterAfflictions.STATUSTYPE> clearedStatusSet,
            List<string> addedHarmfulShortsEn, List<string> miscCompactNotesEn,
            bool hasAnyStatusClearAction, bool hasChaosEffect, bool hasThornsRemoval)
        {
            // Mirrors the Chinese builder, but lists only what is covered, without a "not cleared"
            // tail, and never touches the effects list.
            if (hasChaosEffect) return "Randomizes afflictions & stamina";
            bool isReducedPresent = reducedStatusAmounts.Count > 0 || reducedStatusOverTime.Count > 0;
            bool isClearPresent = hasAnyStatusClearAction || isReducedPresent || hasThornsRemoval;
            List<string> allCoveredEn = new List<string>(4);

            if (hasAnyStatusClearAction && clearedStatusSet.Count > 0)
            {
                bool allNonCurseEn = true;
                for (int ai = 0; ai < NonCurseCoreAilments.Length; ai++)
                    if (!clearedStatusSet.Contains(NonCurseCoreAilments[ai])) { allNonCurseEn = false; break; }
                bool curseClearEn = clearedStatusSet.Contains(CharacterAfflictions.STATUSTYPE.Cursed);
                if (allNonCurseEn) { allCoveredEn.Add(curseClearEn ? "Clears all ailments (incl. Curse)" : "Clears main ailments"); }
                else
                {
                    List<string> clearedEngOrder = new List<string>();
                    foreach (var ail in CoreAilmentOrder)
                    {
                        bool coveredEn = clearedStatusSet.Contains(ail)
                            || reducedStatusAmounts.ContainsKey(ail)
                            || reducedStatusOverTime.Contains(ail)
                            || (ail == CharacterAfflictions.STATUSTYPE.Hunger && totalHungerRestore > 0.01f);
                        if (coveredEn) clearedEngOrder.Add(FormatStatusTypeEn(ail));
                    }
                    allCoveredEn.Add(clearedEngOrder.Count > 0 ? $"Clears {string.Join("/", clearedEngOrder)}" : "Partial ailment cure");
                }
            }
            else if (isReducedPresent || hasThornsRemoval)
            {
                List<string> healEngList = new List<string>();
                // Reductions are shown with a minus sign, e.g. Injury 0.3 gives "Injury -30%".
                foreach (var r in reducedStatusAmounts) healEngList.Add($"{FormatStatusTypeEn(r.Key)} -{r.Value * 100f:0.#}%");
                foreach (var r2 in reducedStatusOverTime) if (!reducedStatusAmounts.ContainsKey(r2)) healEngList.Add($"Eases {FormatStatusTypeEn(r2)}");
                if (hasThornsRemoval) healEngList.Add("Removes Thorns");
                allCoveredEn.Add(healEngList.Count > 0 ? string.Join(", ", healEngList) : "Targeted heal");
            }

            // Hunger is written as a reduction of the Hunger bar, e.g. 0.1 restored gives "Hunger
            // -10%".
            if (totalHungerRestore > 0.01f && !hasAnyStatusClearAction)
                allCoveredEn.Add($"Hunger -{totalHungerRestore * 100f:0.#}%");
            if (totalExtraStamina > 0.01f)
                allCoveredEn.Add($"Bonus Stamina +{totalExtraStamina * 100f:0.#}%");
            if (maxInfStaminaSec > 0.1f)
                allCoveredEn.Add(infStaminaDrowsy > 0.001f ? $"Inf. Stamina {maxInfStaminaSec:0.#}s, Drowsy +{infStaminaDrowsy * 100f:0.#}%" : $"Inf. Stamina {maxInfStaminaSec:0.#}s");
            if (allCoveredEn.Count == 0 && miscCompactNotesEn.Count > 0)
                allCoveredEn.Add(string.Join(", ", miscCompactNotesEn.GetRange(0, Mathf.Min(2, miscCompactNotesEn.Count))));
            if (!isClearPresent && addedHarmfulShortsEn.Count > 0)
                allCoveredEn.Add(addedHarmfulShortsEn[0]);

            return allCoveredEn.Count > 0 ? string.Join(", ", allCoveredEn) : null;
        }

        /// <summary>
        /// 把状态类型翻译成英文名（LLM 上下文用）。
        /// </summary>
        public static string FormatStatusTypeEn(CharacterAfflictions.STATUSTYPE st)
        {
            // English names for model context; Hot shows as "Heat" and Cursed as "Curse", while
            // unlisted statuses fall back to the enum name.
            switch (st)
            {
                case CharacterAfflictions.STATUSTYPE.Injury: return "Injury";
                case CharacterAfflictions.STATUSTYPE.Hunger: return "Hunger";
                case CharacterAfflictions.STATUSTYPE.Cold: return "Cold";
                case CharacterAfflictions.STATUSTYPE.Poison: return "Poison";
                case CharacterAfflictions.STATUSTYPE.Crab: return "Crab";
                case CharacterAfflictions.STATUSTYPE.Cursed: return "Curse";
                case CharacterAfflictions.STATUSTYPE.Drowsy: return "Drowsy";
                case CharacterAfflictions.STATUSTYPE.Weight: return "Weight";
                case CharacterAfflictions.STATUSTYPE.Hot: return "Heat";
                case CharacterAfflictions.STATUSTYPE.Thorns: return "Thorns";
                case CharacterAfflictions.STATUSTYPE.Spores: return "Spores";
                case CharacterAfflictions.STATUSTYPE.Web: return "Web";
                case CharacterAfflictions.STATUSTYPE.Arrow: return "Arrow";
                case CharacterAfflictions.STATUSTYPE.Petrify: return "Petrify";
                case CharacterAfflictions.STATUSTYPE.FlyTrap: return "Fly Trap";
                default: return st.ToString();
            }
        }

        /// <summary>
        /// 填充道具当前的剩余次数、燃料/绳长、耐久百分比、显示文字与点亮状态。
        /// </summary>
        public static void PopulateDynamicDurability(ItemInfoDto dto, Item? item, ItemInstanceData? data, bool? overrideLightLit = null)
        {
            // Null dto or item leaves the dto untouched; otherwise every field is reset first so a
            // reused dto keeps no stale values.
            if (dto == null || item == null) return;

            dto.UsesRemaining = null;
            dto.TotalUses = null;
            dto.Fuel = null;
            dto.MaxFuel = null;
            dto.DurabilityPct = null;
            dto.DurabilityLabel = string.Empty;
            dto.LightLit = null;

            try
            {
                // Only a total above 1 counts as a multi-use item; a single-use item gets no
                // TotalUses.
                bool usesExplicit = item.totalUses > 1;
                if (usesExplicit) dto.TotalUses = item.totalUses;

                // The instance's ItemUses entry wins when it has data; otherwise a multi-use item
                // is reported as full.
                if (data != null && data.TryGetDataEntry<OptionableIntItemData>(DataEntryKey.ItemUses, out OptionableIntItemData useData) && useData != null && useData.HasData)
                    dto.UsesRemaining = useData.Value;
                else if (usesExplicit)
                    dto.UsesRemaining = item.totalUses;

                // --- 燃料 / 绳索 ---
                float maxFuel = 0f;
                bool isLightItem = false;
                bool isRopeItem = false;
                // Fuel source precedence is lantern, then candle, then rope spool; only the first
                // one found is used.
                Lantern lantern = item.GetComponentInChildren<Lantern>(true);
                if (lantern != null)
                {
                    // A lantern or candle with no real starting fuel is given a 90-unit maximum so
                    // percentages can still be computed.
                    maxFuel = lantern.startingFuel > 0.1f ? lantern.startingFuel : 90f;
                    isLightItem = true;
                }
                else
                {
                    Candle candle = item.GetComponentInChildren<Candle>(true);
                    if (candle != null)
                    {
                        maxFuel = candle.startingFuel > 0.1f ? candle.startingFuel : 90f;
                        isLightItem = true;
                    }
                    else
                    {
                        RopeSpool spool = item.GetComponentInChildren<RopeSpool>(true);
                        if (spool != null)
                        {
                            // A rope spool with no start length gets 0, so no MaxFuel is set and
                            // no fuel percent is shown.
                            maxFuel = spool.ropeStartFuel > 0.1f ? spool.ropeStartFuel : 0f;
                            isRopeItem = true;
                        }
                    }
                }

                if (maxFuel > 0.01f) dto.MaxFuel = (float)Math.Round(maxFuel, 2);

                // Stored fuel is clamped at 0 and rounded to two decimals; without an entry, the
                // item is treated as full.
                if (data != null && data.TryGetDataEntry<FloatItemData>(DataEntryKey.Fuel, out FloatItemData fuelData) && fuelData != null)
                    dto.Fuel = (float)Math.Round(Mathf.Max(0f, fuelData.Value), 2);
                else if (maxFuel > 0.01f)
                    dto.Fuel = (float)Math.Round(maxFuel, 2);

                // Lit state is only set for lanterns and candles: an explicit override first, then
                // the FlareActive entry, else unlit.
                if (isLightItem)
                {
                    if (overrideLightLit.HasValue)
                        dto.LightLit = overrideLightLit.Value;
                    else if (data != null && data.TryGetDataEntry<BoolItemData>(DataEntryKey.FlareActive, out BoolItemData lightLitData) && lightLitData != null)
                        dto.LightLit = lightLitData.Value;
                    else
                        dto.LightLit = false;
                }

                // Durability ratio precedence: the UsePercentage entry, then fuel over max fuel,
                // then uses over total uses, each clamped to 0..1.
                float? baseRatio = null;

                if (data != null && data.TryGetDataEntry<FloatItemData>(DataEntryKey.UsePercentage, out FloatItemData pctData) && pctData != null)
                {
                    baseRatio = Mathf.Clamp01(pctData.Value);
                }
                else if (dto.Fuel.HasValue && dto.MaxFuel.HasValue && dto.MaxFuel.Value > 0.01f)
                {
                    float fuelRatio = Mathf.Clamp01(dto.Fuel.Value / dto.MaxFuel.Value);
                    baseRatio = fuelRatio;
                }
                else if (dto.UsesRemaining.HasValue && dto.TotalUses.HasValue && dto.TotalUses.Value > 1)
                {
                    float usesRatio = Mathf.Clamp01((float)dto.UsesRemaining.Value / (float)dto.TotalUses.Value);
                    baseRatio = usesRatio;
                }

                if (baseRatio.HasValue)
                {
                    // Rounded to a whole percent, e.g. 2 of 3 uses gives 0.667, so 67.
                    dto.DurabilityPct = Mathf.RoundToInt(baseRatio.Value * 100f);
                }

                // --- 显示文字 ---
                if (dto.UsesRemaining.HasValue && dto.TotalUses.HasValue && dto.TotalUses.Value > 1)
                {
                    dto.DurabilityLabel = $"剩余 {dto.UsesRemaining.Value}/{dto.TotalUses.Value} 次";
                }
                else if (dto.UsesRemaining.HasValue)
                {
                    dto.DurabilityLabel = $"剩余 {dto.UsesRemaining.Value} 次";
                }
                else if (dto.Fuel.HasValue && dto.MaxFuel.HasValue && dto.MaxFuel.Value > 0.01f)
                {
                    // Uses DurabilityPct when set, so a UsePercentage entry overrides the fuel
                    // ratio in the label. E.g. 45 of 90 fuel with no entry gives "燃料 50% (45/90)".
                    int pct = dto.DurabilityPct ?? Mathf.RoundToInt(Mathf.Clamp01(dto.Fuel.Value / dto.MaxFuel.Value) * 100f);
                    // Rope spools show remaining length instead of fuel.
                    dto.DurabilityLabel = isRopeItem
                        ? $"剩余长度 {dto.Fuel.Value:0.#}/{dto.MaxFuel.Value:0.#} ({pct}%)"
                        : $"燃料 {pct}% ({dto.Fuel.Value:0.#}/{dto.MaxFuel.Value:0.#})";
                }
                else if (dto.DurabilityPct.HasValue)
                {
                    dto.DurabilityLabel = $"耐久 {dto.DurabilityPct.Value}%";
                }
                else if (dto.Fuel.HasValue)
                {
                    dto.DurabilityLabel = $"剩余量 {dto.Fuel.Value:0.#}";
                }
            }
            catch { }
        }

        /// <summary>
        /// 判断物品是否是"仙子提灯"（Faerie Lantern）。
        /// 判断条件：prefab 名里含 "faerie" / "fairy" / "fey"，
        /// 或者道具树里任一 StatusFieldBase（含 additionalStatuses）会持续减少除寒冷以外的状态。
        /// </summary>
        public static bool IsFaerieLanternPrefab(Item? item)
        {
            // A null item is never a faerie lantern.
            if (item == null) return false;

            string prefabNm = (item.name ?? string.Empty).ToLowerInvariant();
            // A name check on the lower-cased prefab name comes first; any name containing one of
            // these substrings matches.
            if (prefabNm.Contains("faerie") || prefabNm.Contains("fairy") || prefabNm.Contains("fey"))
                return true;

            try
            {
                // Otherwise any status field, or any of its extra statuses, that lowers a status
                // other than Cold per second counts as a faerie lantern; a plain warming lantern
                // only lowers Cold.
                StatusFieldBase[] components = item.GetComponentsInChildren<StatusFieldBase>(true);
                for (int co = 0; co < components.Length; co++)
                {
                    StatusFieldBase statusField = components[co];
                    if (statusField == null) continue;

                    if (statusField.statusAmountPerSecond < 0f && statusField.statusType != CharacterAfflictions.STATUSTYPE.Cold)
                        return true;

                    if (statusField.additionalStatuses != null)
                    {
                        for (int i = 0; i < statusField.additionalStatuses.Count; i++)
                        {
                            StatusFieldBase.StatusFieldStatus? extraStatus = statusField.additionalStatuses[i];
                            if (extraStatus == null) continue;
                            if (extraStatus.statusAmountPerSecond < 0f && extraStatus.statusType != CharacterAfflictions.STATUSTYPE.Cold)
                                return true;
                        }
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// 将目标字符串翻译成物理 Character。
        /// 支持："player" / "teammate"(最近的队友) / 角色名称 / ActorNumber(如 actor:12)。
        /// </summary>
        public static Character ResolveTargetCharacter(string target, out string resolvedRole)
        {
            // The local character may be null; the self keywords still return it with role
            // "player".
            Character localChar = StateSampler.TryGetLocalCharacter();
            string t = (target ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(t) ||
                t.Equals("player", StringComparison.OrdinalIgnoreCase) ||
                t.Equals("self", StringComparison.OrdinalIgnoreCase) ||
                t.Equals("local", StringComparison.OrdinalIgnoreCase) ||
                t == "玩家")
            {
                resolvedRole = "player";
                return localChar;
            }

            // Tries the player handler list first and uses Character.AllCharacters only if that
            // throws or gives null.
            List<Character> chars = null;
            try { chars = PlayerHandler.GetAllPlayerCharacters(); } catch { }
            if (chars == null)
            {
                try { chars = Character.AllCharacters; } catch { }
            }
            if (chars != null)
            {
                // Teammate keywords pick the nearest living non-local player, or the nearest one
                // of any state if none is alive. Bots and scoutmasters are skipped.
                if (t.Equals("teammate", StringComparison.OrdinalIgnoreCase) ||
                    t.Equals("friend", StringComparison.OrdinalIgnoreCase) ||
                    t.Equals("ally", StringComparison.OrdinalIgnoreCase) ||
                    t == "队友")
                {
                    Character closestAlive = null;
                    float closestAliveDistance = float.MaxValue;
                    Character closestAny = null;
                    float closestAnyDistance = float.MaxValue;
                    Vector3 origin = localChar != null ? localChar.Center : Vector3.zero;
                    foreach (var ch in chars)
                    {
                        if (ch == null || ch.IsLocal || ch.isBot || ch.isScoutmaster) continue;
                        // Without a local character every distance is 0, so the first qualifying
                        // character in list order wins.
                        float distance = localChar != null ? Vector3.Distance(origin, ch.Center) : 0f;
                        if (distance < closestAnyDistance)
                        {
                            closestAnyDistance = distance;
                            closestAny = ch;
                        }
                        if (ch.data != null && !ch.data.dead && distance < closestAliveDistance)
                        {
                            closestAliveDistance = distance;
                            closestAlive = ch;
                        }
                    }
                    var bestTeammate = closestAlive ?? closestAny;
                    // If no teammate qualifies, the keyword falls through to the id and name match
                    // below.
                    if (bestTeammate != null) { resolvedRole = "teammate"; return bestTeammate; }
                }

                // Removing the "actor:" prefix lets both "actor:12" and "12" match ActorNumber 12.
                bool isNumericId = int.TryParse(t.Replace("actor:", ""), out int actNum);
                foreach (var ch in chars)
                {
                    if (ch == null || ch.isBot || ch.isScoutmaster) continue;
                    int id = -1;
                    try
                    {
                        if (ch.refs != null && ch.refs.view != null && ch.refs.view.Owner != null)
                            id = ch.refs.view.Owner.ActorNumber;
                    }
                    catch { }
                    bool matchId = isNumericId && id == actNum;
                    // Names match case-insensitively when equal or when the target is contained in
                    // the name, and the first character in list order that matches wins; the local
                    // character can match too and is then returned as "player".
                    bool matchName = !string.IsNullOrEmpty(ch.characterName) && (ch.characterName.Equals(t, StringComparison.OrdinalIgnoreCase) || ch.characterName.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (matchId || matchName)
                    {
                        resolvedRole = ch.IsLocal ? "player" : "teammate";
                        return ch;
                    }
                }
            }
            // Reached when no list could be read or nothing matched; the caller must handle a null
            // result.
            resolvedRole = "not_found";
            return null;
        }

        /// <summary>
        /// 把状态类型翻译成中文名。
        /// </summary>
        public static string FormatStatusType(CharacterAfflictions.STATUSTYPE st)
        {
            // Chinese names used in effect lines and coverage notes; any status not listed prints
            // its enum name.
            switch (st)
            {
                case CharacterAfflictions.STATUSTYPE.Injury: return "受伤";
                case CharacterAfflictions.STATUSTYPE.Hunger: return "饥饿";
                case CharacterAfflictions.STATUSTYPE.Cold: return "冻伤";
                case CharacterAfflictions.STATUSTYPE.Poison: return "中毒";
                case CharacterAfflictions.STATUSTYPE.Crab: return "螃蟹夹伤";
                case CharacterAfflictions.STATUSTYPE.Cursed: return "诅咒";
                case CharacterAfflictions.STATUSTYPE.Drowsy: return "困倦";
                case CharacterAfflictions.STATUSTYPE.Weight: return "负重";
                case CharacterAfflictions.STATUSTYPE.Hot: return "过热";
                case CharacterAfflictions.STATUSTYPE.Thorns: return "荆棘";
                case CharacterAfflictions.STATUSTYPE.Spores: return "孢子";
                case CharacterAfflictions.STATUSTYPE.Web: return "蛛网";
                case CharacterAfflictions.STATUSTYPE.Arrow: return "箭矢";
                case CharacterAfflictions.STATUSTYPE.Petrify: return "石化";
                case CharacterAfflictions.STATUSTYPE.FlyTrap: return "捕蝇草";
                default: return st.ToString();
            }
        }

        private static int SafeCarryWeight(Item item)
        {
            // Any exception reading the weight gives 0, so inspection never fails on weight.
            try { return item.CarryWeight; }
            catch { return 0; }
        }

        private static string CleanPrefabName(string name)
        {
            // Blank names become "UnknownItem"; otherwise Unity's "(Clone)" suffix is removed, so
            // "Rope(Clone)" becomes "Rope".
            if (string.IsNullOrWhiteSpace(name)) return "UnknownItem";
            return name.Replace("(Clone)", "").Trim();
        }

        private static void CollectTags(Item.ItemTags tags, List<string> dest)
        {
            // Item tags are bit flags: each defined value whose bits are all set is added by name,
            // so tags A|B add "A" and "B". None is skipped and an empty set adds nothing.
            if (tags == Item.ItemTags.None) return;
            foreach (Item.ItemTags v in Enum.GetValues(typeof(Item.ItemTags)))
            {
                if (v != Item.ItemTags.None && (tags & v) == v)
                    dest.Add(v.ToString());
            }
        }
    }
}

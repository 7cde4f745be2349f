/*
 * Turns companion config values and the detected room size into rule sets: a CompanionBalanceRules
 * covering helping-hand pulls, tool reach and other abilities, a HugAssistRules covering hug
 * relief, and localized summary text. Resolve counts players and picks a profile from BalanceMode,
 * where "auto" and unknown values choose co-op only with more than one player. It then merges the
 * tier, co-op mode and yield distance resolved by the smaller helpers. String settings are
 * trimmed, lowercased and matched against aliases with a default fallback. Numeric settings fall
 * back on NaN or infinity, then clamp. The summary formatters hardcode numbers that mirror
 * Resolve's tables.
 */
using PeakCompanion.Config;
using PeakCompanion.UI;
using UnityEngine;

namespace PeakCompanion.Core
{
    /// <summary>
    /// 多人平衡：按房间人数与配置阻止伴侣抢跑物资，「多人合作版给玩家发挥空间」时自动切换克制档。
    /// 单人暗坑/孤岛搭档需求不受影响；用 BalanceMode=auto 时双人及以上自动走平衡档。
    /// </summary>
    public static class CompanionBalancePolicy
    {
        /// <summary>
        /// Bounds of the co-op hand-placed tool reach in metres. The config value is clamped into
        /// [3.5, 8], and 5.5 is used when it is missing or not finite.
        /// </summary>
        public const float DefaultCoopHandPlacedReachMeters = 5.5f;
        public const float MinCoopHandPlacedReachMeters = 3.5f;
        public const float MaxCoopHandPlacedReachMeters = 8f;

        /// <summary>
        /// Bounds of the co-op yield distance in metres. The minimum also caps the co-op unstick
        /// yield in Resolve, and the trap-only summary quotes it as "&gt;10m".
        /// </summary>
        public const float DefaultCoopHelpingHandYieldMeters = 20f;
        public const float MinCoopHelpingHandYieldMeters = 10f;
        public const float MaxCoopHelpingHandYieldMeters = 35f;

        /// <summary>
        /// Example: a configured 12 gives 8, 2 gives 3.5, and NaN, a null config or a null entry
        /// gives 5.5.
        /// </summary>
        public static float ResolveCoopHandPlacedReachMeters(CompanionConfig config)
        {
            float raw = config != null && config.CoopHandPlacedReachMeters != null
                ? config.CoopHandPlacedReachMeters.Value
                : DefaultCoopHandPlacedReachMeters;
            // NaN has to be caught before Mathf.Clamp, which would not turn it into a usable
            // distance.
            if (float.IsNaN(raw) || float.IsInfinity(raw))
            {
                return DefaultCoopHandPlacedReachMeters;
            }

            return Mathf.Clamp(raw, MinCoopHandPlacedReachMeters, MaxCoopHandPlacedReachMeters);
        }

        /// <summary>
        /// Unknown, blank or missing values fall back to Balanced. For example, " Hardcore "
        /// becomes "hardcore" and maps to Strict.
        /// </summary>
        public static HelpingHandTier ResolveHelpingHandTier(CompanionConfig config)
        {
            string key = config != null && config.HelpingHandTier != null && !string.IsNullOrWhiteSpace(config.HelpingHandTier.Value)
                ? config.HelpingHandTier.Value.Trim().ToLowerInvariant()
                : "balanced";

            switch (key)
            {
                case "strict":
                case "hardcore":
                case "challenge":
                    return HelpingHandTier.Strict;
                case "relaxed":
                case "casual":
                case "cozy":
                    return HelpingHandTier.Relaxed;
                default:
                    return HelpingHandTier.Balanced;
            }
        }

        /// <summary>
        /// Produces the canonical id, which ResolveHelpingHandTier maps back to the same tier.
        /// </summary>
        public static string FormatHelpingHandTierId(HelpingHandTier tier)
        {
            switch (tier)
            {
                case HelpingHandTier.Strict:
                    return "strict";
                case HelpingHandTier.Relaxed:
                    return "relaxed";
                default:
                    return "balanced";
            }
        }

        /// <summary>
        /// Blank or unknown values select Stranded, the only mode that enables both ledge lifts and
        /// unsticking.
        /// </summary>
        public static CoopHelpingHandMode ResolveCoopHelpingHandMode(CompanionConfig config)
        {
            string key = config != null && config.CoopHelpingHandMode != null && !string.IsNullOrWhiteSpace(config.CoopHelpingHandMode.Value)
                ? config.CoopHelpingHandMode.Value.Trim().ToLowerInvariant()
                : "stranded";

            switch (key)
            {
                case "trap_only":
                case "trap":
                case "unstick_only":
                    return CoopHelpingHandMode.TrapOnly;
                case "off":
                case "disabled":
                case "none":
                    return CoopHelpingHandMode.Off;
                default:
                    return CoopHelpingHandMode.Stranded;
            }
        }

        public static string FormatCoopHelpingHandModeId(CoopHelpingHandMode mode)
        {
            switch (mode)
            {
                case CoopHelpingHandMode.TrapOnly:
                    return "trap_only";
                case CoopHelpingHandMode.Off:
                    return "off";
                default:
                    return "stranded";
            }
        }

        /// <summary>
        /// The value is rounded to whole metres before clamping: 17.6 gives 18, 8.2 rounds to 8 and
        /// is raised to 10, and 40 is cut to 35.
        /// </summary>
        public static float ResolveCoopHelpingHandYieldMeters(CompanionConfig config)
        {
            float raw = config != null && config.CoopHelpingHandYieldMeters != null
                ? config.CoopHelpingHandYieldMeters.Value
                : DefaultCoopHelpingHandYieldMeters;
            if (float.IsNaN(raw) || float.IsInfinity(raw))
            {
                return DefaultCoopHelpingHandYieldMeters;
            }

            return Mathf.Clamp(Mathf.Round(raw), MinCoopHelpingHandYieldMeters, MaxCoopHelpingHandYieldMeters);
        }

        /// <summary>
        /// Starts at 1, then takes the larger of the Photon room's player count and the number of
        /// loaded characters that are neither bots nor the Scoutmaster, so the result is never
        /// below 1. Outside a room, two human characters yield 2. An exception from either source
        /// is ignored, and that source adds nothing.
        /// </summary>
        public static int DetectRoomPlayerCount()
        {
            int count = 1;
            try
            {
                if (Photon.Pun.PhotonNetwork.InRoom && Photon.Pun.PhotonNetwork.CurrentRoom != null
                    && Photon.Pun.PhotonNetwork.CurrentRoom.PlayerCount > 0)
                {
                    count = Mathf.Max(count, Photon.Pun.PhotonNetwork.CurrentRoom.PlayerCount);
                }
            }
            catch
            {
            }

            try
            {
                System.Collections.Generic.List<Character> chars = PlayerHandler.GetAllPlayerCharacters();
                if (chars != null)
                {
                    int humans = 0;
                    for (int i = 0; i < chars.Count; i++)
                    {
                        if (chars[i] != null && !chars[i].isBot && !chars[i].isScoutmaster)
                        {
                            humans++;
                        }
                    }

                    if (humans > count)
                    {
                        count = humans;
                    }
                }
            }
            catch
            {
            }

            return count;
        }

        public static CompanionBalanceRules Resolve(CompanionConfig config)
        {
            int playerCount = DetectRoomPlayerCount();
            bool multiplayer = playerCount > 1;
            // A blank BalanceMode counts as "auto", which reaches the default case below just like
            // any unrecognized value.
            string configured = config != null && !string.IsNullOrWhiteSpace(config.BalanceMode.Value)
                ? config.BalanceMode.Value.Trim().ToLowerInvariant()
                : "auto";

            CompanionBalanceProfile profile;
            switch (configured)
            {
                case "solo":
                case "solo_partner":
                    profile = CompanionBalanceProfile.SoloPartner;
                    break;
                case "coop":
                case "coop_balanced":
                case "multiplayer":
                    profile = CompanionBalanceProfile.CoopBalanced;
                    break;
                case "pure":
                case "banter":
                case "banter_companion":
                    profile = CompanionBalanceProfile.BanterCompanion;
                    break;
                default:
                    // Auto selection: three players give CoopBalanced, while a lone player gives
                    // SoloPartner.
                    profile = multiplayer ? CompanionBalanceProfile.CoopBalanced : CompanionBalanceProfile.SoloPartner;
                    break;
            }

            HelpingHandTier tier = ResolveHelpingHandTier(config);
            string tierId = FormatHelpingHandTierId(tier);
            CoopHelpingHandMode coopMode = ResolveCoopHelpingHandMode(config);
            string coopModeId = FormatCoopHelpingHandModeId(coopMode);
            float coopYield = ResolveCoopHelpingHandYieldMeters(config);

            switch (profile)
            {
                case CompanionBalanceProfile.CoopBalanced:
                    // Stranded enables ledge lifts and unsticking. TrapOnly enables only
                    // unsticking, with ledge quota and escorts left at 0 and the 45 s cooldown.
                    // Off disables both.
                    bool coopStranded = coopMode == CoopHelpingHandMode.Stranded;
                    bool coopUnstickOn = coopMode != CoopHelpingHandMode.Off;
                    int ledgeQuota = 0;
                    float helpingCooldown = 45f;
                    int escortUses = 0;
                    float escortSec = 0f;
                    // Co-op stranded table: Strict allows 1 lift per segment, a 60 s cooldown and
                    // 1 escort of 45 s. Balanced allows 2, 45 s and 1 escort of 60 s. Relaxed
                    // allows 4, 25 s and 2 escorts of 75 s. FormatHelpingHandSummary repeats the
                    // quota and cooldown.
                    if (coopStranded)
                    {
                        switch (tier)
                        {
                            case HelpingHandTier.Strict:
                                ledgeQuota = 1;
                                helpingCooldown = 60f;
                                escortUses = 1;
                                escortSec = 45f;
                                break;
                            case HelpingHandTier.Relaxed:
                                ledgeQuota = 4;
                                helpingCooldown = 25f;
                                escortUses = 2;
                                escortSec = 75f;
                                break;
                            default:
                                ledgeQuota = 2;
                                helpingCooldown = 45f;
                                escortUses = 1;
                                escortSec = 60f;
                                break;
                        }
                    }

                    // Co-op pulls are weaker than solo ones: force 58 instead of 65, range 3.4 m
                    // instead of 3.6 m, and 2.2 s instead of 2.4 s. The glider auto-deploy and
                    // offline auto-aid are both turned off.
                    return new CompanionBalanceRules
                    {
                        Profile = CompanionBalanceProfile.CoopBalanced,
                        ProfileId = "coop_balanced",
                        IsMultiplayerRoom = multiplayer,
                        PlayerCount = playerCount,
                        HandPlacedToolMaxRange = ResolveCoopHandPlacedReachMeters(config),
                        AllowAutoGliderDeploy = false,
                        AllowOfflineAutoAid = false,
                        AllowTerrainTools = true,
                        SacrificeInvincibilitySec = 5f,
                        AllowHelpingHand = coopStranded || coopUnstickOn,
                        AllowHelpingHandLedge = coopStranded,
                        AllowHelpingHandUnstick = coopUnstickOn,
                        HelpingHandTier = tier,
                        HelpingHandTierId = tierId,
                        CoopHelpingHandMode = coopMode,
                        CoopHelpingHandModeId = coopModeId,
                        HelpingHandLedgeQuotaPerSegment = ledgeQuota,
                        HelpingHandPullForce = 58f,
                        HelpingHandPullRangeMeters = 3.4f,
                        HelpingHandMaxPullDurationSec = 2.2f,
                        HelpingHandAssistGainMeters = 2.5f,
                        HelpingHandCooldownSec = helpingCooldown,
                        HelpingHandUnstickCooldownSec = 25f,
                        HelpingHandEscortMaxUses = escortUses,
                        HelpingHandEscortMaxSec = escortSec,
                        HelpingHandTeammateYieldMeters = coopYield,
                        HelpingHandUnstickTeammateYieldMeters = Mathf.Min(MinCoopHelpingHandYieldMeters, coopYield),
                        HelpingHandReachingYieldBonusMeters = 5f
                    };

                // The banter profile turns off every helping-hand action, terrain tools and
                // hand-placed reach, and sets both yield distances to 999 metres.
                case CompanionBalanceProfile.BanterCompanion:
                    return new CompanionBalanceRules
                    {
                        Profile = CompanionBalanceProfile.BanterCompanion,
                        ProfileId = "banter_companion",
                        IsMultiplayerRoom = multiplayer,
                        PlayerCount = playerCount,
                        HandPlacedToolMaxRange = 0f,
                        AllowAutoGliderDeploy = false,
                        AllowOfflineAutoAid = false,
                        AllowTerrainTools = false,
                        SacrificeInvincibilitySec = 5f,
                        AllowHelpingHand = false,
                        AllowHelpingHandLedge = false,
                        AllowHelpingHandUnstick = false,
                        HelpingHandTier = tier,
                        HelpingHandTierId = tierId,
                        CoopHelpingHandMode = coopMode,
                        CoopHelpingHandModeId = coopModeId,
                        HelpingHandLedgeQuotaPerSegment = 0,
                        HelpingHandPullForce = 0f,
                        HelpingHandPullRangeMeters = 3.4f,
                        HelpingHandMaxPullDurationSec = 0f,
                        HelpingHandAssistGainMeters = 2.5f,
                        HelpingHandCooldownSec = 45f,
                        HelpingHandUnstickCooldownSec = 25f,
                        HelpingHandEscortMaxUses = 0,
                        HelpingHandEscortMaxSec = 0f,
                        HelpingHandTeammateYieldMeters = 999f,
                        HelpingHandUnstickTeammateYieldMeters = 999f,
                        HelpingHandReachingYieldBonusMeters = 5f
                    };

                // The solo partner case also catches any profile value not matched above. It
                // grants full abilities, zero yield distances and a 999 m tool reach. Its
                // sacrifice invincibility is 8 s, longer than the 5 s of the other profiles.
                default:
                    int soloQuota;
                    float soloHelpCd;
                    int soloEscortUses;
                    float soloEscortSec;
                    switch (tier)
                    {
                        case HelpingHandTier.Strict:
                            soloQuota = 2;
                            soloHelpCd = 40f;
                            soloEscortUses = 1;
                            soloEscortSec = 75f;
                            break;
                        case HelpingHandTier.Relaxed:
                            // This -1 quota is the Relaxed solo setting that
                            // FormatHelpingHandSummary shows as unlimited.
                            soloQuota = -1;
                            soloHelpCd = 15f;
                            soloEscortUses = 3;
                            soloEscortSec = 90f;
                            break;
                        default:
                            soloQuota = 4;
                            soloHelpCd = 25f;
                            soloEscortUses = 2;
                            soloEscortSec = 90f;
                            break;
                    }

                    return new CompanionBalanceRules
                    {
                        Profile = CompanionBalanceProfile.SoloPartner,
                        ProfileId = "solo_partner",
                        IsMultiplayerRoom = multiplayer,
                        PlayerCount = playerCount,
                        HandPlacedToolMaxRange = 999f,
                        AllowAutoGliderDeploy = true,
                        AllowOfflineAutoAid = true,
                        AllowTerrainTools = true,
                        SacrificeInvincibilitySec = 8f,
                        AllowHelpingHand = true,
                        AllowHelpingHandLedge = true,
                        AllowHelpingHandUnstick = true,
                        HelpingHandTier = tier,
                        HelpingHandTierId = tierId,
                        CoopHelpingHandMode = coopMode,
                        CoopHelpingHandModeId = coopModeId,
                        HelpingHandLedgeQuotaPerSegment = soloQuota,
                        HelpingHandPullForce = 65f,
                        HelpingHandPullRangeMeters = 3.6f,
                        HelpingHandMaxPullDurationSec = 2.4f,
                        HelpingHandAssistGainMeters = 2.7f,
                        HelpingHandCooldownSec = soloHelpCd,
                        HelpingHandUnstickCooldownSec = 15f,
                        HelpingHandEscortMaxUses = soloEscortUses,
                        HelpingHandEscortMaxSec = soloEscortSec,
                        HelpingHandTeammateYieldMeters = 0f,
                        HelpingHandUnstickTeammateYieldMeters = 0f,
                        HelpingHandReachingYieldBonusMeters = 0f
                    };
            }
        }

        /// <summary>
        /// Each label is passed to Loc.T as a Chinese string and an English string.
        /// </summary>
        public static string FormatProfileDisplayName(CompanionBalanceProfile profile)
        {
            switch (profile)
            {
                case CompanionBalanceProfile.CoopBalanced:
                    return Loc.T("多人平衡档（不挤压队友）", "Co-op Balanced (No Teammate Creep)");
                case CompanionBalanceProfile.BanterCompanion:
                    return Loc.T("纯伴游 / 损友预留档", "Pure Companion / Banter (Reserved)");
                default:
                    return Loc.T("单人搭档档（完整能力）", "Solo Partner (Full Abilities)");
            }
        }

        /// <summary>
        /// These aliases differ from the helping-hand tier aliases: here "strict" selects Vanilla
        /// and "relaxed" selects Casual. Blank or unknown values give Balanced.
        /// </summary>
        public static HugAssistRules ResolveHugAssist(CompanionConfig config)
        {
            string key = config != null && config.HugAssistTier != null && !string.IsNullOrWhiteSpace(config.HugAssistTier.Value)
                ? config.HugAssistTier.Value.Trim().ToLowerInvariant()
                : "balanced";

            switch (key)
            {
                case "vanilla":
                case "strict":
                case "purist":
                    // Vanilla zeroes every relief and regen bonus and leaves the lantern and
                    // shared-weight multipliers at 1.
                    return new HugAssistRules
                    {
                        Tier = HugAssistTier.Vanilla,
                        TierId = "vanilla",
                        ColdReliefPerSec = 0f,
                        HotReliefPerSec = 0f,
                        DrowsyReliefPerSec = 0f,
                        DrowsyReliefInMistPerSec = 0f,
                        GroundedRegenBonusRatio = 0f,
                        LanternEffectMultiplier = 1f,
                        SharedWeightMultiplier = 1f
                    };
                case "casual":
                case "cozy":
                case "relaxed":
                    // Casual gives roughly three times the Balanced cold relief (0.012 vs 0.0036
                    // per second) and doubles the grounded regen bonus (0.2 vs 0.1).
                    return new HugAssistRules
                    {
                        Tier = HugAssistTier.Casual,
                        TierId = "casual",
                        ColdReliefPerSec = 0.012f,
                        HotReliefPerSec = 0.015f,
                        DrowsyReliefPerSec = 0.0075f,
                        DrowsyReliefInMistPerSec = 0.0035f,
                        GroundedRegenBonusRatio = 0.2f,
                        LanternEffectMultiplier = 1.25f,
                        SharedWeightMultiplier = 0.75f
                    };
                default:
                    return new HugAssistRules
                    {
                        Tier = HugAssistTier.Balanced,
                        TierId = "balanced",
                        ColdReliefPerSec = 0.0036f,
                        HotReliefPerSec = 0.0055f,
                        DrowsyReliefPerSec = 0.0035f,
                        DrowsyReliefInMistPerSec = 0.0018f,
                        GroundedRegenBonusRatio = 0.1f,
                        LanternEffectMultiplier = 1.12f,
                        SharedWeightMultiplier = 0.88f
                    };
            }
        }

        /// <summary>
        /// Percentages are the per-second relief values times 100: ColdReliefPerSec 0.012 shows as
        /// 1.2%, 0.0036 as 0.36%. A regen ratio of 0.2 shows as +20%, a weight multiplier of 0.75
        /// as 75%. The text is fixed per tier, not computed from the rules passed in.
        /// </summary>
        public static string FormatHugAssistSummary(HugAssistRules rules)
        {
            switch (rules.Tier)
            {
                case HugAssistTier.Vanilla:
                    return Loc.T(
                        "原版还原：无空手恒温/解困/回气  |  提灯 1.00x  |  共享负重 100%（仅贴贴共享持有能力）",
                        "Vanilla: No bare hug buff  |  Lantern 1.00x  |  100% Weight (pure held-item share)");
                case HugAssistTier.Casual:
                    return Loc.T(
                        "轻松休闲：寒 1.2%  热 1.5%  睡 0.75%/s(雾内0.35%)  |  回气 +20%  |  提灯 1.25x  |  负重 75%",
                        "Casual: Cold 1.2%  Hot 1.5%  Drowsy 0.75%/s (0.35% mist)  |  Regen +20%  |  Lantern 1.25x  |  75% Wt");
                default:
                    return Loc.T(
                        "均衡探索：寒 0.36%  热 0.55%  睡 0.35%/s(雾内0.18%)  |  回气 +10%  |  提灯 1.12x  |  负重 88%",
                        "Balanced: Cold 0.36%  Hot 0.55%  Drowsy 0.35%/s (0.18% mist)  |  Regen +10%  |  Lantern 1.12x  |  88% Wt");
            }
        }

        /// <summary>
        /// Tier and mode come from the resolved rules, but the yield is re-resolved from config.
        /// Banter returns early because it has every helping-hand action off.
        /// </summary>
        public static string FormatHelpingHandSummary(CompanionConfig config, CompanionBalanceRules rules)
        {
            if (rules.Profile == CompanionBalanceProfile.BanterCompanion)
            {
                return Loc.T("纯伴游档：已关闭岩台翻坎与陷阱脱困", "Banter Profile: Ledge lift and trap unstick disabled");
            }

            string tierZh = rules.HelpingHandTier == HelpingHandTier.Strict ? "严苛挑战"
                : rules.HelpingHandTier == HelpingHandTier.Relaxed ? "轻松搭档" : "均衡探索";
            string tierEn = rules.HelpingHandTier == HelpingHandTier.Strict ? "Strict"
                : rules.HelpingHandTier == HelpingHandTier.Relaxed ? "Relaxed" : "Balanced";
            // These solo strings restate the solo table in Resolve: the quota per segment and the
            // cooldown.
            string soloZh = rules.HelpingHandTier == HelpingHandTier.Strict ? "2次/篝火 40s"
                : rules.HelpingHandTier == HelpingHandTier.Relaxed ? "不限次 15s" : "4次/篝火 25s";
            string soloEn = rules.HelpingHandTier == HelpingHandTier.Strict ? "2/fire 40s"
                : rules.HelpingHandTier == HelpingHandTier.Relaxed ? "Unlimited 15s" : "4/fire 25s";

            string coopZh;
            string coopEn;
            if (rules.CoopHelpingHandMode == CoopHelpingHandMode.Off)
            {
                coopZh = "多人关闭";
                coopEn = "Co-op Off";
            }
            else if (rules.CoopHelpingHandMode == CoopHelpingHandMode.TrapOnly)
            {
                coopZh = "多人仅脱困(>10m落单)";
                coopEn = "Co-op Trap-Only (>10m)";
            }
            else
            {
                // Quota and cooldown mirror the co-op stranded table in Resolve. With the Balanced
                // tier and the default yield, the English text reads "Co-op >20m 2/fire 45s".
                int q = rules.HelpingHandTier == HelpingHandTier.Strict ? 1
                    : rules.HelpingHandTier == HelpingHandTier.Relaxed ? 4 : 2;
                int cd = rules.HelpingHandTier == HelpingHandTier.Strict ? 60
                    : rules.HelpingHandTier == HelpingHandTier.Relaxed ? 25 : 45;
                float yield = ResolveCoopHelpingHandYieldMeters(config);
                coopZh = string.Format("多人落单 >{0:0}m {1}次/篝火 {2}s", yield, q, cd);
                coopEn = string.Format("Co-op >{0:0}m {1}/fire {2}s", yield, q, cd);
            }

            // "3.6m/F65" restates the solo pull range and force set in Resolve.
            return Loc.T(
                tierZh + "：单人 " + soloZh + " (3.6m/力65)  |  " + coopZh + "  |  脱困不扣次数",
                tierEn + ": Solo " + soloEn + " (3.6m/F65)  |  " + coopEn + "  |  Unstick free");
        }
    }
}

namespace PeakCompanion.Core
{
    /// <summary>平衡档位：单人搭档 / 多人平衡 / 纯伴游（损友预留）。</summary>
    public enum CompanionBalanceProfile
    {
        SoloPartner,
        CoopBalanced,
        BanterCompanion
    }

    /// <summary>「拉一把」松紧档：严苛挑战 / 均衡探索 / 轻松搭档。</summary>
    public enum HelpingHandTier
    {
        Strict,
        Balanced,
        Relaxed
    }

    /// <summary>多人房间里「拉一把」的范围：落单时全开 / 仅陷阱脱困 / 关闭。</summary>
    public enum CoopHelpingHandMode
    {
        Stranded,
        TrapOnly,
        Off
    }

    /// <summary>
    /// 由 <see cref="CompanionBalancePolicy.Resolve"/> 按房间人数与配置算出的一组平衡规则。
    /// A fresh object is built on every Resolve call, so callers may keep or change it freely.
    /// </summary>
    public sealed class CompanionBalanceRules
    {
        public CompanionBalanceProfile Profile;
        /// <summary>"solo_partner", "coop_balanced" or "banter_companion".</summary>
        public string ProfileId = string.Empty;
        public bool IsMultiplayerRoom;
        public int PlayerCount = 1;

        /// <summary>
        /// Reach of a hand-placed rope. Only a value above 0 and below 500 limits it (the coop
        /// profile); solo's 999 and banter's 0 leave the inventory's own defaults.
        /// </summary>
        public float HandPlacedToolMaxRange;
        public bool AllowAutoGliderDeploy;
        public bool AllowOfflineAutoAid;
        public bool AllowTerrainTools;
        public float SacrificeInvincibilitySec;

        public bool AllowHelpingHand;
        public bool AllowHelpingHandLedge;
        public bool AllowHelpingHandUnstick;
        public HelpingHandTier HelpingHandTier;
        public string HelpingHandTierId = string.Empty;
        public CoopHelpingHandMode CoopHelpingHandMode;
        public string CoopHelpingHandModeId = string.Empty;
        /// <summary>Ledge lifts per segment (refreshed at a campfire): -1 is unlimited, 0 none.</summary>
        public int HelpingHandLedgeQuotaPerSegment;
        public float HelpingHandPullForce;
        public float HelpingHandPullRangeMeters;
        public float HelpingHandMaxPullDurationSec;
        public float HelpingHandAssistGainMeters;
        public float HelpingHandCooldownSec;
        public float HelpingHandUnstickCooldownSec;
        public int HelpingHandEscortMaxUses;
        public float HelpingHandEscortMaxSec;
        /// <summary>
        /// The companion yields to a living teammate this close to the player (0.1 or less: never
        /// yields). A teammate who is reaching out counts up to this plus the reaching bonus.
        /// </summary>
        public float HelpingHandTeammateYieldMeters;
        public float HelpingHandUnstickTeammateYieldMeters;
        public float HelpingHandReachingYieldBonusMeters;
    }
}

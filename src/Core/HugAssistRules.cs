namespace PeakCompanion.Core
{
    /// <summary>贴贴辅助档位（[General] HugAssistTier）：原版还原 / 均衡探索 / 轻松休闲。</summary>
    public enum HugAssistTier
    {
        Vanilla,
        Balanced,
        Casual
    }

    /// <summary>
    /// 抱着伴侣（空手）时的辅助规则，由 <see cref="CompanionBalancePolicy.ResolveHugAssist"/> 给出。
    /// Relief rates are status units removed per second; Vanilla has all of them at 0 and both
    /// multipliers at 1.
    /// </summary>
    public sealed class HugAssistRules
    {
        public HugAssistTier Tier;
        /// <summary>"vanilla", "casual" or "balanced".</summary>
        public string TierId = string.Empty;
        public float ColdReliefPerSec;
        public float HotReliefPerSec;
        public float DrowsyReliefPerSec;
        /// <summary>Used instead of DrowsyReliefPerSec while mist keeps adding drowsiness.</summary>
        public float DrowsyReliefInMistPerSec;
        /// <summary>Extra share of grounded stamina regen while hugging (0.1 = +10%).</summary>
        public float GroundedRegenBonusRatio;
        /// <summary>Multiplies the relief of a lit lantern shared through the hug.</summary>
        public float LanternEffectMultiplier = 1f;
        /// <summary>Share of the carried item's weight that the player still bears.</summary>
        public float SharedWeightMultiplier = 1f;
    }

    /// <summary>点亮的提灯对附近玩家缓解的一种状态（同一状态只保留最强的一条）。</summary>
    public struct LanternStatusEffect
    {
        public CharacterAfflictions.STATUSTYPE StatusType;
        /// <summary>Status units removed per second (positive).</summary>
        public float ReducePerSec;
        /// <summary>Reach of the effect in metres.</summary>
        public float Radius;
    }

    /// <summary>
    /// 抱持时的冷热 / 困倦缓解速率；伴侣自己撑伞滑翔时标记为增强。
    /// </summary>
    public struct CompanionThermalCarryBonus
    {
        public float HeldColdReliefPerSec;
        public float HeldHotReliefPerSec;
        public float HeldDrowsyReliefPerSec;
        public float HeldDrowsyInMistReliefPerSec;
        public bool IsEnhanced;
        /// <summary>"hug" or "parasol"; the thermal comfort mode label starts with it.</summary>
        public string SourceLabel;
    }
}

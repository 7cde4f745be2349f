// Stand-in for the game's timed afflictions in Peak.Afflictions (the game is not available here): plain
// objects with their tuning fields; CharacterAfflictions runs them for totalTime seconds, and the status
// kinds act on its status array.
using System.Collections.Generic;
using UnityEngine;

namespace Peak.Afflictions
{
    public abstract class Affliction
    {
        public enum AfflictionType
        {
            PoisonOverTime,
            InfiniteStamina,
            FasterBoi,
            ClearAllStatus,
            AddBonusStamina,
            AdjustStatus,
            AdjustColdOverTime,
            AdjustDrowsyOverTime,
            AdjustStatusOverTime,
            HealAll,
            BingBongShield,
            Numb,
            Glowing,
            DoubleJumpAmulet,
            Chaos,
            Sunscreen,
            NoHunger,
            Invincibility,
            LowGravity,
            ClimbingChalk,
            Blind,
            ZombieBite,
            PreventPoisonHealing,
            RadiateInfiniteStam,
            MassSuperJump,
            Exhaustion
        }

        public float totalTime;
        public float timeElapsed;

        public abstract AfflictionType GetAfflictionType();

        public virtual void OnApplied(CharacterAfflictions afflictions)
        {
        }

        public virtual void UpdateEffect(CharacterAfflictions afflictions, float deltaTime)
        {
        }
    }

    public class Affliction_AdjustStatus : Affliction
    {
        public CharacterAfflictions.STATUSTYPE statusType;
        public float statusAmount;

        public override AfflictionType GetAfflictionType() => AfflictionType.AdjustStatus;

        public override void OnApplied(CharacterAfflictions afflictions)
        {
            if (statusAmount >= 0f)
            {
                afflictions.AddStatus(statusType, statusAmount);
            }
            else
            {
                afflictions.SubtractStatus(statusType, -statusAmount);
            }
        }
    }

    public class Affliction_AdjustStatusOverTime : Affliction
    {
        public CharacterAfflictions.STATUSTYPE statusType;
        public float statusPerSecond;

        public override AfflictionType GetAfflictionType() => AfflictionType.AdjustStatusOverTime;

        public override void UpdateEffect(CharacterAfflictions afflictions, float deltaTime)
        {
            Adjust(afflictions, statusType, statusPerSecond * deltaTime);
        }

        internal static void Adjust(CharacterAfflictions afflictions, CharacterAfflictions.STATUSTYPE type, float amount)
        {
            if (amount >= 0f)
            {
                afflictions.AddStatus(type, amount);
            }
            else
            {
                afflictions.SubtractStatus(type, -amount, false, false);
            }
        }
    }

    public class Affliction_AdjustColdOverTime : Affliction
    {
        public float statusPerSecond;

        public override AfflictionType GetAfflictionType() => AfflictionType.AdjustColdOverTime;

        public override void UpdateEffect(CharacterAfflictions afflictions, float deltaTime)
        {
            Affliction_AdjustStatusOverTime.Adjust(afflictions, CharacterAfflictions.STATUSTYPE.Cold, statusPerSecond * deltaTime);
        }
    }

    public class Affliction_AdjustDrowsyOverTime : Affliction
    {
        public float statusPerSecond;

        public override AfflictionType GetAfflictionType() => AfflictionType.AdjustDrowsyOverTime;

        public override void UpdateEffect(CharacterAfflictions afflictions, float deltaTime)
        {
            Affliction_AdjustStatusOverTime.Adjust(afflictions, CharacterAfflictions.STATUSTYPE.Drowsy, statusPerSecond * deltaTime);
        }
    }

    public class Affliction_PoisonOverTime : Affliction
    {
        public float statusPerSecond;

        public override AfflictionType GetAfflictionType() => AfflictionType.PoisonOverTime;

        public override void UpdateEffect(CharacterAfflictions afflictions, float deltaTime)
        {
            afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, statusPerSecond * deltaTime);
        }
    }

    public class Affliction_ClearAllStatus : Affliction
    {
        public bool excludeCurse = true;
        public bool includePetrify;

        public override AfflictionType GetAfflictionType() => AfflictionType.ClearAllStatus;

        public override void OnApplied(CharacterAfflictions afflictions)
        {
            float petrify = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Petrify);
            afflictions.ClearAllStatus(excludeCurse);
            if (!includePetrify)
            {
                afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Petrify, petrify, true);
            }
        }
    }

    public class Affliction_HealAll : Affliction
    {
        private static CharacterAfflictions.STATUSTYPE[] statusesToHeal =
        {
            CharacterAfflictions.STATUSTYPE.Injury,
            CharacterAfflictions.STATUSTYPE.Hunger,
            CharacterAfflictions.STATUSTYPE.Cold,
            CharacterAfflictions.STATUSTYPE.Poison,
            CharacterAfflictions.STATUSTYPE.Drowsy,
            CharacterAfflictions.STATUSTYPE.Hot
        };

        public float maxHealing = 1f;

        public override AfflictionType GetAfflictionType() => AfflictionType.HealAll;

        public override void UpdateEffect(CharacterAfflictions afflictions, float deltaTime)
        {
            float perSecond = totalTime > 0f ? maxHealing / totalTime : maxHealing;
            foreach (CharacterAfflictions.STATUSTYPE type in statusesToHeal)
            {
                afflictions.SubtractStatus(type, perSecond * deltaTime, false, false);
            }
        }
    }

    public class Affliction_AddBonusStamina : Affliction
    {
        public float staminaAmount;

        public override AfflictionType GetAfflictionType() => AfflictionType.AddBonusStamina;

        public override void OnApplied(CharacterAfflictions afflictions)
        {
            if (afflictions.character != null && afflictions.character.data != null)
            {
                afflictions.character.data.extraStamina += staminaAmount;
            }
        }
    }

    public class Affliction_InfiniteStamina : Affliction
    {
        public Affliction drowsyAffliction;

        /// <summary>
        /// Here the affliction only reports its type, and drowsyAffliction is never applied. In the
        /// game it keeps the character's stamina from running down while it lasts.
        /// </summary>
        public override AfflictionType GetAfflictionType() => AfflictionType.InfiniteStamina;
    }

    public class Affliction_RadiateInfiniteStam : Affliction
    {
        public float radius = 5f;

        public override AfflictionType GetAfflictionType() => AfflictionType.RadiateInfiniteStam;
    }

    public class Affliction_MassSuperJump : Affliction
    {
        public float radius = 5f;

        public override AfflictionType GetAfflictionType() => AfflictionType.MassSuperJump;
    }

    public class Affliction_Exhaustion : Affliction
    {
        public float drainAmount;

        public override AfflictionType GetAfflictionType() => AfflictionType.Exhaustion;
    }

    /// <summary>
    /// From here on the classes only report their type and add no OnApplied or UpdateEffect, so
    /// adding them changes nothing here. In the game these afflictions act on the character while
    /// they last.
    /// </summary>
    public class Affliction_ZombieBite : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.ZombieBite;
    }

    public class Affliction_BingBongShield : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.BingBongShield;
    }

    public class Affliction_Numb : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.Numb;
    }

    public class Affliction_Glowing : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.Glowing;
    }

    public class Affliction_DoubleJumpAmulet : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.DoubleJumpAmulet;
    }

    public class Affliction_Chaos : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.Chaos;
    }

    public class Affliction_Sunscreen : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.Sunscreen;
    }

    public class Affliction_NoHunger : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.NoHunger;
    }

    public class Affliction_FasterBoi : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.FasterBoi;
    }

    public class Affliction_Invincibility : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.Invincibility;
    }

    public class Affliction_LowGravity : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.LowGravity;
    }

    public class Affliction_ClimbingChalk : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.ClimbingChalk;
    }

    public class Affliction_Blind : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.Blind;
    }

    public class Affliction_PreventPoisonHealing : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.PreventPoisonHealing;
    }
}

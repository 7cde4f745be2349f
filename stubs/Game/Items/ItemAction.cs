// Stand-in for the game's item actions (the game is not available here): the effects an item runs when its use
// finishes (consume it, use up one use, feed, heal, warp...). Each action acts on the item's holder through the
// character's afflictions; actions the plug-in only tells apart by type do nothing more.
using System.Collections.Generic;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;

public class ItemAction : MonoBehaviourPun
{
    protected Item item;

    protected Character character => item != null ? item.holderCharacter : null;

    protected CharacterAfflictions Afflictions => character != null && character.refs != null ? character.refs.afflictions : null;

    protected virtual void Awake()
    {
        item = GetComponentInParent<Item>();
    }

    public virtual void RunAction()
    {
    }
}

public class Action_Consume : ItemAction
{
    public override void RunAction()
    {
        if (item != null)
        {
            item.Consume();
        }
    }
}

// One use less; an item used up is consumed when it says so.
public class Action_ReduceUses : ItemAction
{
    public bool consumeOnFullyUsed = true;

    public override void RunAction()
    {
        if (item == null)
        {
            return;
        }
        OptionableIntItemData uses = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
        if (!uses.HasData)
        {
            uses.HasData = true;
            uses.Value = item.totalUses;
        }
        uses.Value = Mathf.Max(0, uses.Value - 1);
        if (uses.Value <= 0 && consumeOnFullyUsed)
        {
            item.Consume();
        }
    }
}

public class Action_ConsumeAndSpawn : Action_Consume
{
    public Item itemToSpawn;

    public override void RunAction()
    {
        if (itemToSpawn != null && item != null)
        {
            Object.Instantiate(itemToSpawn.gameObject, item.transform.position, item.transform.rotation);
        }
        base.RunAction();
    }
}

public class Action_RestoreHunger : ItemAction
{
    public float restorationAmount = 0.1f;

    public override void RunAction() => Afflictions?.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, restorationAmount);
}

public class Action_ModifyStatus : ItemAction
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float changeAmount;
    public bool ifSkeleton;

    public override void RunAction()
    {
        CharacterAfflictions afflictions = Afflictions;
        if (afflictions == null || (ifSkeleton && !character.data.isSkeleton))
        {
            return;
        }
        if (changeAmount >= 0f)
        {
            afflictions.AddStatus(statusType, changeAmount);
        }
        else
        {
            afflictions.SubtractStatus(statusType, -changeAmount);
        }
    }
}

public class Action_GiveExtraStamina : ItemAction
{
    public float amount = 0.25f;

    public override void RunAction()
    {
        if (character != null && character.data != null)
        {
            character.data.extraStamina += amount;
        }
    }
}

public class Action_ClearAllStatus : ItemAction
{
    public bool excludeCurse = true;
    public List<CharacterAfflictions.STATUSTYPE> otherExclusions = new List<CharacterAfflictions.STATUSTYPE>();

    private List<CharacterAfflictions.STATUSTYPE> defaultExclusions = new List<CharacterAfflictions.STATUSTYPE>
    {
        CharacterAfflictions.STATUSTYPE.Weight,
        CharacterAfflictions.STATUSTYPE.Petrify,
        CharacterAfflictions.STATUSTYPE.Arrow,
        CharacterAfflictions.STATUSTYPE.Thorns
    };

    public override void RunAction()
    {
        CharacterAfflictions afflictions = Afflictions;
        if (afflictions == null)
        {
            return;
        }
        foreach (CharacterAfflictions.STATUSTYPE status in System.Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)))
        {
            if ((excludeCurse && status == CharacterAfflictions.STATUSTYPE.Cursed) || defaultExclusions.Contains(status) || otherExclusions.Contains(status))
            {
                continue;
            }
            afflictions.SetStatus(status, 0f);
        }
    }
}

public class Action_InflictPoison : ItemAction
{
    public float poisonPerSecond = 0.01f;
    public float inflictionTime = 10f;

    public override void RunAction() => Afflictions?.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, poisonPerSecond * inflictionTime);
}

public class Action_ApplyInfiniteStamina : ItemAction
{
    public float buffTime = 10f;
}

public class Action_ApplyAffliction : ItemAction
{
    public Affliction affliction;
    public Affliction[] extraAfflictions = new Affliction[0];

    public override void RunAction()
    {
        CharacterAfflictions afflictions = Afflictions;
        if (afflictions == null)
        {
            return;
        }
        afflictions.AddAffliction(affliction);
        foreach (Affliction extra in extraAfflictions)
        {
            afflictions.AddAffliction(extra);
        }
    }
}

public class Action_ApplyMassAffliction : Action_ApplyAffliction
{
}

public class Action_SuperJumpAmulet : ItemAction
{
    public float petrifyPerUse = 0.05f;
    public Affliction affliction;
}

public class Action_MoraleBoost : ItemAction
{
    public float boostRadius = 10f;
}

public class Action_Numb : ItemAction
{
    public float numbAmount = 10f;
}

public class Action_AddOrRemoveThorns : ItemAction
{
    public int thornCount;
}

public class Action_Flare : ItemAction
{
    public override void RunAction()
    {
        Flare flare = GetComponent<Flare>();
        if (flare != null)
        {
            flare.LightFlare();
        }
    }
}

public class Action_Torch : ItemAction
{
    public Light torchLight;
    public float lightIntensity = 1f;
    public AnimationCurve lightCurve;
    public float lightSpeed = 1f;
}

public class Action_RaycastDart : ItemAction
{
    public SFX_Instance shotSFX;

    // The dart hit a character (view id) at that point: it takes the afflictions the dart carries.
    [PunRPC]
    public void RPC_DartImpact(int characterViewID, Vector3 origin, Vector3 hitPoint)
    {
        PhotonView view = PhotonView.Find(characterViewID);
        Character hit = view != null ? view.GetComponent<Character>() : null;
        Action_ApplyAffliction carried = GetComponent<Action_ApplyAffliction>();
        if (hit != null && hit.refs != null && hit.refs.afflictions != null && carried != null)
        {
            hit.refs.afflictions.AddAffliction(carried.affliction);
        }
    }
}

public class Action_AskBingBong : ItemAction
{
    public AudioSource source;
    public GameObject subtitles;
}

// Warps the holder to a teammate at least minimumDistance away.
public class Action_WarpToRandomPlayer : ItemAction
{
    public float minimumDistance = 10f;
    public SFX_Instance[] warpSFX = new SFX_Instance[0];

    public override void RunAction()
    {
        Character self = character;
        if (self == null)
        {
            return;
        }
        List<Character> targets = new List<Character>();
        foreach (Character other in Character.AllCharacters)
        {
            if (other != null && other != self && other.data != null && !other.data.dead
                && Vector3.Distance(other.transform.position, self.transform.position) >= minimumDistance)
            {
                targets.Add(other);
            }
        }
        if (targets.Count > 0)
        {
            self.WarpPlayerRPC(targets[Random.Range(0, targets.Count)].transform.position, true);
        }
    }
}

// Actions the plug-in tells apart by their type.
public class Action_RandomMushroomEffect : ItemAction { }
public class Action_Die : ItemAction { }
public class Action_BecomeSkeleton : ItemAction { }
public class Action_BookOfBonesAnim : ItemAction { }
public class Action_CallScoutmaster : ItemAction { }
public class Action_TootMagicBugle : ItemAction { }
public class Action_Parasol : ItemAction { }
public class Action_Balloon : ItemAction { }
public class Action_Guidebook : ItemAction { }
public class Action_Passport : ItemAction { }
public class Action_ShowBinocularOverlay : ItemAction { }
public class Action_OverrideCamera : ItemAction { }
public class Action_WarpRandomly : ItemAction { }
public class Action_WarpToBiome : ItemAction { }
public class Action_LaunchPlayer : ItemAction { }
public class Action_Spawn : ItemAction { }
public class Action_SpawnGuidebookPage : ItemAction { }
public class Action_StrangeGem : ItemAction { }
public class Action_PlayAnimation : ItemAction { }
public class Action_PlayItemAnimation : ItemAction { }
public class Action_ThrowAchievement : ItemAction { }
public class Action_IncrementSteamStat : ItemAction { }
public class Action_TryHotDogAchievement : ItemAction { }

namespace Peak
{
    public class Action_HealingGem : ItemAction
    {
        public Affliction_HealAll healingAffliction;
        public float minPetrify = 0.1f;
        public float maxPetrify = 0.3f;
    }

    public class Action_RaycastSpawnSomething : ItemAction
    {
        public bool setShootableBasedOnRaycast;
        public float maxDistance = 25f;
        public LayerMask hitLayerMask;
        public QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.Ignore;
    }

    public class Action_LightRocketPack : ItemAction { }
    public class Action_Antizooka : ItemAction { }
    public class Action_SacrificeFriend : ItemAction { }
    public class Action_WarpToShadowRealm : ItemAction { }
    public class Action_CloneSelectedItem : ItemAction { }
}

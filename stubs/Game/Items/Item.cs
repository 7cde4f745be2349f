// Stand-in for the game's Item (the game is not available here): an item in the world or in a hand, with its
// state, rigidbody, instance data, use timing and the RPCs the plug-in sends to it. Lists of items are kept as
// items wake and go; a primary use counts up to usingTimePrimary and then runs the item's actions.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public enum ItemState
{
    Ground = 0,
    Held = 1,
    InBackpack = 2
}

public class Item : MonoBehaviourPun
{
    [Flags]
    public enum ItemTags
    {
        None = 0,
        Food = 1,
        Mystical = 2,
        Climbing = 4,
        Light = 8,
        Healing = 16,
        Weapon = 32,
        Tool = 64,
        Rope = 128,
        Valuable = 256,
        Flammable = 512
    }

    [Serializable]
    public class ItemUIData
    {
        public string itemName = "";
        public Texture2D icon;
        public bool hideFuel;
        public bool canBackpack = true;
        public bool canDrop = true;
        public bool hasMainInteract = true;

        public Texture2D GetIcon() => icon;
    }

    public static List<Item> ALL_ITEMS = new List<Item>();

    public static List<Item> ALL_ACTIVE_ITEMS = new List<Item>();

    public ushort itemID;
    public ItemUIData UIData = new ItemUIData();
    public ItemCooking cooking;
    public ItemTags itemTags;
    public Item isSecretlyOtherItemPrefab;
    public int totalUses = 1;
    public int CarryWeight = 1;
    public bool canUseOnFriend;
    public bool mustUseOnFriend;
    public float usingTimePrimary;
    public float totalSecondaryUsingTime;
    public bool blockInteraction;

    public ItemState itemState;
    public Rigidbody rig;
    public ItemInstanceData data;
    public Character overrideHolderCharacter;

    public bool isUsingPrimary;
    public bool isUsingSecondary;
    public bool finishedCast;
    public bool consuming;
    public float castProgress;
    public Action OnPrimaryCancelled;

    private Character holder;
    private float lastThrownTime;
    private float lastThrownAmount;
    private Character lastThrownCharacter;
    private readonly Dictionary<int, (int targetViewID, int itemID, float seconds)> feedData = new Dictionary<int, (int, int, float)>();

    public Character holderCharacter
    {
        get => overrideHolderCharacter != null ? overrideHolderCharacter : holder;
        set => holder = value;
    }

    private void Awake()
    {
        if (rig == null)
        {
            rig = GetComponent<Rigidbody>();
        }
        if (cooking == null)
        {
            cooking = GetComponent<ItemCooking>();
        }
        data ??= new ItemInstanceData(Guid.NewGuid());
        ALL_ITEMS.Add(this);
    }

    private void OnEnable()
    {
        if (!ALL_ACTIVE_ITEMS.Contains(this))
        {
            ALL_ACTIVE_ITEMS.Add(this);
        }
    }

    private void OnDisable()
    {
        ALL_ACTIVE_ITEMS.Remove(this);
    }

    private void OnDestroy()
    {
        ALL_ITEMS.Remove(this);
        ALL_ACTIVE_ITEMS.Remove(this);
    }

    public static bool TryGetItemFromCollider(Collider collider, ref Item item)
    {
        if (collider == null)
        {
            return false;
        }
        Item found = collider.attachedRigidbody != null ? collider.attachedRigidbody.GetComponent<Item>() : null;
        if (found == null)
        {
            found = collider.GetComponentInParent<Item>();
        }
        if (found == null)
        {
            return false;
        }
        item = found;
        return true;
    }

    public string GetItemName(ItemInstanceData data = null)
    {
        return UIData != null ? UIData.itemName : name;
    }

    // The entry of this key in the item's instance data, made when it is missing.
    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        data ??= new ItemInstanceData(Guid.NewGuid());
        if (data.TryGetDataEntry(key, out T entry))
        {
            return entry;
        }
        return data.RegisterNewEntry<T>(key);
    }

    public void SetKinematic(bool value)
    {
        if (rig != null)
        {
            rig.isKinematic = value;
        }
    }

    public void StartUsePrimary()
    {
        isUsingPrimary = true;
        finishedCast = false;
        castProgress = 0f;
        if (usingTimePrimary <= 0f)
        {
            FinishCastPrimary();
        }
    }

    public void ContinueUsePrimary()
    {
        if (!isUsingPrimary || finishedCast)
        {
            return;
        }
        castProgress += Time.deltaTime;
        if (castProgress >= usingTimePrimary)
        {
            FinishCastPrimary();
        }
    }

    public void CancelUsePrimary()
    {
        if (!isUsingPrimary)
        {
            return;
        }
        isUsingPrimary = false;
        castProgress = 0f;
        OnPrimaryCancelled?.Invoke();
    }

    public void CancelUseSecondary()
    {
        isUsingSecondary = false;
    }

    private void FinishCastPrimary()
    {
        finishedCast = true;
        isUsingPrimary = false;
        foreach (ItemAction action in GetComponents<ItemAction>())
        {
            if (action != null && action.enabled)
            {
                action.RunAction();
            }
        }
    }

    // The item is used up: it leaves the hand and the world.
    public void Consume()
    {
        if (consuming)
        {
            return;
        }
        consuming = true;
        Character character = holderCharacter;
        if (character != null && character.data != null && character.data.currentItem == this)
        {
            character.data.currentItem = null;
        }
        gameObject.SetActive(false);
        Destroy(gameObject);
    }

    [PunRPC]
    public void SetKinematicRPC(bool value, Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
        SetKinematic(value);
    }

    [PunRPC]
    public void SetKinematicAndResetSyncData(bool value, Vector3 position, Quaternion rotation)
    {
        SetKinematicRPC(value, position, rotation);
        ItemPhysicsSyncer syncer = GetComponent<ItemPhysicsSyncer>();
        if (syncer != null)
        {
            syncer.ResetRemoteValue();
        }
    }

    [PunRPC]
    public void ApplyForceRPC(Vector3 force, Vector3 torque)
    {
        if (rig != null && !rig.isKinematic)
        {
            rig.AddForce(force, ForceMode.Force);
            rig.AddTorque(torque, ForceMode.Force);
        }
    }

    [PunRPC]
    public void RPC_SetThrownData(int viewID, float amount)
    {
        lastThrownTime = Time.time;
        lastThrownAmount = amount;
        PhotonView view = PhotonView.Find(viewID);
        lastThrownCharacter = view != null ? view.GetComponent<Character>() : null;
    }

    [PunRPC]
    public void SetItemInstanceDataRPC(ItemInstanceData instanceData)
    {
        data = instanceData;
        if (instanceData != null)
        {
            ItemInstanceDataHandler.AddInstanceData(instanceData);
        }
    }

    // A friend is being fed this item: the key names the feeding until RemoveFeedDataRPC.
    [PunRPC]
    public void SendFeedDataRPC(int key, int targetViewID, int itemID, float seconds)
    {
        feedData[key] = (targetViewID, itemID, seconds);
    }

    [PunRPC]
    public void RemoveFeedDataRPC(int key)
    {
        feedData.Remove(key);
    }
}

// The item a player wears on the back.
public class Backpack : Item
{
}

// How an item takes to the campfire.
public class ItemCooking : MonoBehaviour
{
    public bool canBeCooked = true;
    public int preCooked;
    public bool wreckWhenCooked;
    public bool ignoreDefaultCookBehavior;
    public bool ignoreDefaultPoisonBehavior;

    // The tint of an item cooked that many times: each time a little darker.
    public static Color GetCookColor(int cookedAmount)
    {
        float shade = Mathf.Clamp01(1f - 0.2f * Mathf.Max(0, cookedAmount));
        return new Color(shade, shade, shade, 1f);
    }
}

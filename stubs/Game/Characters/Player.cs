// Stand-in for the game's Player (the game is not available here): one client's inventory, its slots and
// their sync; plus PlayerGhost (the look of a dead player) and PlayerHandler (the list of characters).
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

public class Player : MonoBehaviourPun
{
    public const byte BackpackSlotID = 3;
    public const byte TempFullSlotID = 250;

    public ItemSlot[] itemSlots;
    public ItemSlot backpackSlot;
    public ItemSlot tempFullSlot;

    private void Awake()
    {
        itemSlots = new ItemSlot[3];
        for (int i = 0; i < itemSlots.Length; i++)
        {
            itemSlots[i] = new ItemSlot((byte)i, this);
        }
        backpackSlot = new ItemSlot(BackpackSlotID, this);
        tempFullSlot = new ItemSlot(TempFullSlotID, this);
    }

    public ItemSlot GetItemSlot(byte slotID)
    {
        if (itemSlots != null && slotID < itemSlots.Length)
        {
            return itemSlots[slotID];
        }
        if (slotID == BackpackSlotID)
        {
            return backpackSlot;
        }
        if (slotID == TempFullSlotID)
        {
            return tempFullSlot;
        }
        return null;
    }

    // Puts the item (by id) into the first empty slot; false when the inventory is full.
    public bool AddItem(ushort itemID, ItemInstanceData instanceData, out ItemSlot slot)
    {
        slot = null;
        if (!ItemDatabase.TryGetItem(itemID, out Item prefab))
        {
            return false;
        }
        foreach (ItemSlot candidate in itemSlots)
        {
            if (candidate != null && candidate.IsEmpty())
            {
                candidate.SetItem(prefab, instanceData ?? new ItemInstanceData(Guid.NewGuid()));
                slot = candidate;
                return true;
            }
        }
        return false;
    }

    public void EmptySlot(Optionable<byte> slot, bool broadcast)
    {
        if (slot.IsNone)
        {
            return;
        }
        GetItemSlot(slot.Value)?.EmptyOut();
        if (broadcast && photonView != null)
        {
            photonView.RPC("SyncInventoryRPC", RpcTarget.Others, IBinarySerializable.ToManagedArray(new InventorySyncData(itemSlots, backpackSlot, tempFullSlot)), false);
        }
    }

    // A teammate's (or the master's) view of this inventory: slots it says are empty are emptied.
    [PunRPC]
    public void SyncInventoryRPC(byte[] data, bool forceSync)
    {
        InventorySyncData sync = new InventorySyncData();
        using (BinaryDeserializer deserializer = new BinaryDeserializer(data, Unity.Collections.Allocator.Temp))
        {
            sync.Deserialize(deserializer);
        }
        // Only the empty flags are applied here, so a slot reported as holding something is left
        // unchanged. The game's inventory sync also carries each slot's item and its data and
        // fills the slot with them.
        foreach (KeyValuePair<byte, bool> entry in sync.emptySlots)
        {
            if (entry.Value)
            {
                GetItemSlot(entry.Key)?.EmptyOut();
            }
        }
    }
}

// Which slots of an inventory hold something, written with the game's binary serializer.
public class InventorySyncData : IBinarySerializable
{
    public Dictionary<byte, bool> emptySlots = new Dictionary<byte, bool>();

    public InventorySyncData()
    {
    }

    public InventorySyncData(ItemSlot[] itemSlots, ItemSlot backpackSlot, ItemSlot tempFullSlot)
    {
        foreach (ItemSlot slot in itemSlots ?? new ItemSlot[0])
        {
            Add(slot);
        }
        Add(backpackSlot);
        Add(tempFullSlot);
    }

    private void Add(ItemSlot slot)
    {
        if (slot != null)
        {
            emptySlots[slot.itemSlotID] = slot.IsEmpty();
        }
    }

    public void Serialize(BinarySerializer serializer)
    {
        serializer.WriteInt(emptySlots.Count);
        foreach (KeyValuePair<byte, bool> entry in emptySlots)
        {
            serializer.WriteByte(entry.Key);
            serializer.WriteBool(entry.Value);
        }
    }

    public void Deserialize(BinaryDeserializer deserializer)
    {
        emptySlots.Clear();
        int count = deserializer.ReadInt();
        for (int i = 0; i < count; i++)
        {
            byte id = deserializer.ReadByte();
            emptySlots[id] = deserializer.ReadBool();
        }
    }
}

public class PlayerGhost : MonoBehaviour
{
    public Renderer[] PlayerRenderers = new Renderer[0];
}

public static class PlayerHandler
{
    public static List<Character> GetAllPlayerCharacters()
    {
        List<Character> list = new List<Character>();
        foreach (Character character in Character.AllCharacters)
        {
            if (character != null && !character.isBot)
            {
                list.Add(character);
            }
        }
        return list;
    }
}

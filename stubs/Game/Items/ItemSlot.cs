// Stand-in for the game's ItemSlot (the game is not available here): one inventory place of a player, holding an
// item prefab and its instance data; and the interface of items that act while they sit in a slot.
using UnityEngine;

public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;

    private readonly Player player;

    public ItemSlot(byte slotID, Player player)
    {
        itemSlotID = slotID;
        this.player = player;
    }

    public bool IsEmpty() => prefab == null;

    public void SetItem(Item itemPrefab, ItemInstanceData instanceData)
    {
        prefab = itemPrefab;
        data = instanceData;
    }

    public void EmptyOut()
    {
        prefab = null;
        data = null;
    }

    // Lets the pocket behaviours of the slot's item act for this frame.
    public void UpdatePocketBehaviors(bool inHand)
    {
        if (prefab == null)
        {
            return;
        }
        foreach (IItemPocketBehavior behavior in prefab.GetComponentsInChildren<IItemPocketBehavior>(true))
        {
            behavior.UpdatePocketBehavior(this, player, inHand);
        }
    }
}

public interface IItemPocketBehavior
{
    void UpdatePocketBehavior(ItemSlot slot, Player player, bool inHand);
}

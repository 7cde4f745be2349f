// Stand-in for the game's ItemDatabase (the game is not available here): the item prefabs by id and by name.
// The host adds the prefabs of its world.
using System.Collections.Generic;

public static class ItemDatabase
{
    private static readonly List<Item> items = new List<Item>();

    public static void HostAddItem(Item prefab)
    {
        if (prefab != null && !items.Contains(prefab))
        {
            items.Add(prefab);
        }
    }

    public static bool TryGetItem(ushort itemID, out Item item)
    {
        foreach (Item candidate in items)
        {
            if (candidate != null && candidate.itemID == itemID)
            {
                item = candidate;
                return true;
            }
        }
        item = null;
        return false;
    }

    public static bool TryGetItem(string itemName, out Item item)
    {
        foreach (Item candidate in items)
        {
            if (candidate != null && string.Equals(candidate.name, itemName, System.StringComparison.OrdinalIgnoreCase))
            {
                item = candidate;
                return true;
            }
        }
        item = null;
        return false;
    }
}

// Stand-in for the game's item instance data (the game is not available here): the per-item values (uses, fuel,
// cooking, colour...) kept under keys, copied and written with the game's binary serializer; and the registry of
// instance data by guid.
using System;
using System.Collections.Generic;
using UnityEngine;
using Zorro.Core.Serizalization;

public enum DataEntryKey : byte
{
    None = 0,
    CookedAmount = 1,
    ItemUses = 2,
    FlareActive = 3,
    Used = 4,
    Ammo = 5,
    Active = 6,
    Color = 7,
    Fuel = 10,
    UsePercentage = 11
}

public abstract class DataEntryValue : IBinarySerializable
{
    public abstract void Serialize(BinarySerializer serializer);

    public abstract void Deserialize(BinaryDeserializer deserializer);
}

public class IntItemData : DataEntryValue
{
    public int Value;

    public override void Serialize(BinarySerializer serializer) => serializer.WriteInt(Value);

    public override void Deserialize(BinaryDeserializer deserializer) => Value = deserializer.ReadInt();
}

public class FloatItemData : DataEntryValue
{
    public float Value;

    public override void Serialize(BinarySerializer serializer) => serializer.WriteFloat(Value);

    public override void Deserialize(BinaryDeserializer deserializer) => Value = deserializer.ReadFloat();
}

public class BoolItemData : DataEntryValue
{
    public bool Value;

    public override void Serialize(BinarySerializer serializer) => serializer.WriteBool(Value);

    public override void Deserialize(BinaryDeserializer deserializer) => Value = deserializer.ReadBool();
}

public class OptionableIntItemData : DataEntryValue
{
    public bool HasData;
    public int Value;

    public override void Serialize(BinarySerializer serializer)
    {
        serializer.WriteBool(HasData);
        serializer.WriteInt(Value);
    }

    public override void Deserialize(BinaryDeserializer deserializer)
    {
        HasData = deserializer.ReadBool();
        Value = deserializer.ReadInt();
    }
}

public class OptionableBoolItemData : DataEntryValue
{
    public bool HasData;
    public bool Value;

    public override void Serialize(BinarySerializer serializer)
    {
        serializer.WriteBool(HasData);
        serializer.WriteBool(Value);
    }

    public override void Deserialize(BinaryDeserializer deserializer)
    {
        HasData = deserializer.ReadBool();
        Value = deserializer.ReadBool();
    }
}

public class ColorItemData : DataEntryValue
{
    public Color Value = Color.white;

    public override void Serialize(BinarySerializer serializer)
    {
        serializer.WriteFloat(Value.r);
        serializer.WriteFloat(Value.g);
        serializer.WriteFloat(Value.b);
        serializer.WriteFloat(Value.a);
    }

    public override void Deserialize(BinaryDeserializer deserializer)
    {
        Value = new Color(deserializer.ReadFloat(), deserializer.ReadFloat(), deserializer.ReadFloat(), deserializer.ReadFloat());
    }
}

public class ItemInstanceData : IBinarySerializable
{
    // The kinds of entries, in the order their codes are written.
    private static readonly Type[] EntryTypes =
    {
        typeof(IntItemData), typeof(FloatItemData), typeof(BoolItemData),
        typeof(OptionableIntItemData), typeof(OptionableBoolItemData), typeof(ColorItemData)
    };

    public Guid guid;

    public Dictionary<DataEntryKey, DataEntryValue> data = new Dictionary<DataEntryKey, DataEntryValue>();

    public ItemInstanceData(Guid guid)
    {
        this.guid = guid;
    }

    public bool TryGetDataEntry<T>(DataEntryKey dataEntryKey, out T dataEntryValue) where T : DataEntryValue
    {
        if (data.TryGetValue(dataEntryKey, out DataEntryValue value) && value is T typed)
        {
            dataEntryValue = typed;
            return true;
        }
        dataEntryValue = null;
        return false;
    }

    public T RegisterNewEntry<T>(DataEntryKey dataEntryKey) where T : DataEntryValue, new()
    {
        T entry = new T();
        data[dataEntryKey] = entry;
        return entry;
    }

    // A deep copy under the same guid.
    public ItemInstanceData Copy()
    {
        byte[] bytes;
        using (BinarySerializer serializer = new BinarySerializer())
        {
            bytes = serializer.SerializeOneShot(this);
        }
        ItemInstanceData copy = new ItemInstanceData(guid);
        using (BinaryDeserializer deserializer = new BinaryDeserializer(bytes, Unity.Collections.Allocator.Temp))
        {
            copy.Deserialize(deserializer);
        }
        return copy;
    }

    public void Serialize(BinarySerializer serializer)
    {
        serializer.WriteGuid(guid);
        serializer.WriteInt(data.Count);
        foreach (KeyValuePair<DataEntryKey, DataEntryValue> entry in data)
        {
            serializer.WriteByte((byte)entry.Key);
            serializer.WriteByte((byte)Array.IndexOf(EntryTypes, entry.Value.GetType()));
            entry.Value.Serialize(serializer);
        }
    }

    public void Deserialize(BinaryDeserializer deserializer)
    {
        guid = deserializer.ReadGuid();
        data.Clear();
        int count = deserializer.ReadInt();
        for (int i = 0; i < count; i++)
        {
            DataEntryKey key = (DataEntryKey)deserializer.ReadByte();
            DataEntryValue value = (DataEntryValue)Activator.CreateInstance(EntryTypes[deserializer.ReadByte()]);
            value.Deserialize(deserializer);
            data[key] = value;
        }
    }
}

// The instance data of every item a client knows, by guid.
public static class ItemInstanceDataHandler
{
    private static readonly Dictionary<Guid, ItemInstanceData> instances = new Dictionary<Guid, ItemInstanceData>();

    public static void AddInstanceData(ItemInstanceData instanceData)
    {
        instances[instanceData.guid] = instanceData;
    }

    public static bool TryGetInstanceData(Guid guid, out ItemInstanceData instanceData)
    {
        return instances.TryGetValue(guid, out instanceData);
    }
}

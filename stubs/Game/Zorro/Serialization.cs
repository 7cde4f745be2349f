// Stand-in for the game's Zorro.Core.Serizalization (sic, the game's spelling; the game is not available here):
// a real little-endian binary writer/reader over a byte buffer, and the interface of what can be written.
using System;
using System.IO;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Zorro.Core.Serizalization
{
    public interface IBinarySerializable
    {
        void Serialize(BinarySerializer serializer);

        void Deserialize(BinaryDeserializer deserializer);

        static byte[] ToManagedArray<T>(T value) where T : IBinarySerializable
        {
            using BinarySerializer serializer = new BinarySerializer();
            return serializer.SerializeOneShot(value);
        }
    }

    public class BinarySerializer : IDisposable
    {
        private MemoryStream stream = new MemoryStream();
        private BinaryWriter writer;

        public BinarySerializer()
        {
            writer = new BinaryWriter(stream, Encoding.UTF8, true);
        }

        public byte[] SerializeOneShot<T>(T value) where T : IBinarySerializable
        {
            stream.SetLength(0);
            value.Serialize(this);
            writer.Flush();
            return stream.ToArray();
        }

        public void WriteByte(byte value) => writer.Write(value);
        public void WriteBool(bool value) => writer.Write(value);
        public void WriteInt(int value) => writer.Write(value);
        public void WriteUshort(ushort value) => writer.Write(value);
        public void WriteLong(long value) => writer.Write(value);
        public void WriteFloat(float value) => writer.Write(value);
        public void WriteString(string value) => writer.Write(value ?? string.Empty);
        public void WriteGuid(Guid value) => writer.Write(value.ToByteArray());

        public void WriteFloat3(Vector3 value)
        {
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
        }

        public void WriteBytes(byte[] value)
        {
            value ??= Array.Empty<byte>();
            writer.Write(value.Length);
            writer.Write(value);
        }

        public void Dispose()
        {
            writer?.Dispose();
            stream?.Dispose();
            writer = null;
            stream = null;
        }
    }

    public class BinaryDeserializer : IDisposable
    {
        private BinaryReader reader;

        public BinaryDeserializer(byte[] buffer, Allocator allocator)
        {
            reader = new BinaryReader(new MemoryStream(buffer ?? Array.Empty<byte>(), false), Encoding.UTF8);
        }

        public bool HasMore => reader.BaseStream.Position < reader.BaseStream.Length;

        public byte ReadByte() => reader.ReadByte();
        public bool ReadBool() => reader.ReadBoolean();
        public int ReadInt() => reader.ReadInt32();
        public ushort ReadUshort() => reader.ReadUInt16();
        public long ReadLong() => reader.ReadInt64();
        public float ReadFloat() => reader.ReadSingle();
        public string ReadString() => reader.ReadString();
        public Guid ReadGuid() => new Guid(reader.ReadBytes(16));

        public Vector3 ReadFloat3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

        public byte[] ReadBytes()
        {
            int length = reader.ReadInt32();
            return reader.ReadBytes(length);
        }

        public void Dispose()
        {
            reader?.Dispose();
            reader = null;
        }
    }
}

// Stands in for Unity Netcode's FastBufferWriter and FastBufferReader: little-endian values in a byte buffer.
using System;
using System.Buffers.Binary;
using Unity.Collections;

namespace Unity.Netcode;

public struct FastBufferWriter : IDisposable
{
    // A class behind the struct so that copies share one buffer, as copies of the real type do.
    private sealed class Buffer
    {
        public byte[] Data;
        public int Length;
        public int Max;
    }

    private readonly Buffer _b;

    public FastBufferWriter(int size, Allocator allocator, int maxSize)
    {
        // A maximum below the initial size means the buffer cannot grow.
        _b = new Buffer { Data = new byte[size], Max = Math.Max(size, maxSize) };
    }

    public byte[] ToArray() => _b.Data.AsSpan(0, _b.Length).ToArray();

    public void Dispose()
    {
        // Later writes then throw, as they would on a freed native buffer.
        if (_b == null) return;
        _b.Data = Array.Empty<byte>();
        _b.Length = _b.Max = 0;
    }

    private Span<byte> Take(long count)
    {
        if (_b.Length + count > _b.Max)
            throw new OverflowException("Writing past the end of the buffer (maximum " + _b.Max + " bytes)");
        int end = _b.Length + (int)count;
        if (end > _b.Data.Length) Array.Resize(ref _b.Data, Math.Min(_b.Max, Math.Max(end, _b.Data.Length * 2)));
        Span<byte> span = _b.Data.AsSpan(_b.Length, (int)count);
        _b.Length = end;
        return span;
    }

    public void WriteValueSafe(byte value) => Take(1)[0] = value;

    public void WriteValueSafe(bool value) => Take(1)[0] = value ? (byte)1 : (byte)0;

    public void WriteValueSafe(int value) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), value);

    public void WriteValueSafe(ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(Take(8), value);

    public void WriteValueSafe(double value) => BinaryPrimitives.WriteDoubleLittleEndian(Take(8), value);

    public void WriteValueSafe(string value, bool oneByteChars = false)
    {
        int width = oneByteChars ? 1 : 2;
        // Length and characters are taken at once, so an overflow leaves nothing half written.
        Span<byte> span = Take(4 + (long)value.Length * width);
        BinaryPrimitives.WriteInt32LittleEndian(span, value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            if (oneByteChars) span[4 + i] = (byte)value[i];
            else BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(4 + i * 2), value[i]);
        }
    }
}

public struct FastBufferReader
{
    // Shared like the writer's, so a copy passed on reads on from the same position.
    private sealed class Buffer
    {
        public byte[] Data;
        public int Position;
    }

    private readonly Buffer _b;

    public FastBufferReader(byte[] buffer, Allocator allocator)
    {
        _b = new Buffer { Data = buffer };
    }

    private ReadOnlySpan<byte> Take(long count)
    {
        if (count < 0 || _b.Position + count > _b.Data.Length)
            throw new OverflowException("Reading past the end of the buffer");
        ReadOnlySpan<byte> span = _b.Data.AsSpan(_b.Position, (int)count);
        _b.Position += (int)count;
        return span;
    }

    public void ReadValueSafe(out byte value) => value = Take(1)[0];

    public void ReadValueSafe(out bool value) => value = Take(1)[0] != 0;

    public void ReadValueSafe(out int value) => value = BinaryPrimitives.ReadInt32LittleEndian(Take(4));

    public void ReadValueSafe(out ulong value) => value = BinaryPrimitives.ReadUInt64LittleEndian(Take(8));

    public void ReadValueSafe(out double value) => value = BinaryPrimitives.ReadDoubleLittleEndian(Take(8));

    public void ReadValueSafe(out string value, bool oneByteChars = false)
    {
        int width = oneByteChars ? 1 : 2;
        int length = BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        // A negative length must throw too, so it is checked before any allocation.
        ReadOnlySpan<byte> span = Take(length < 0 ? -1 : (long)length * width);
        var chars = new char[length];
        for (int i = 0; i < length; i++)
            chars[i] = oneByteChars ? (char)span[i] : (char)BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(i * 2));
        value = new string(chars);
    }
}

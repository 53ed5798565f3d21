using MITEVEX.Common.Http;

namespace MITEVEX.Common.Interfaces;

/// <summary>An item that travels in a <see cref="MitevexStream"/> segment.</summary>
public interface IMitevexStreamSerializable<T> where T : IMitevexStreamSerializable<T>
{
    byte[] Serialize();

    static abstract T Deserialize(Memory<byte> buffer);

    static virtual T Deserialize(ref MitevexStream.MemoryReader reader) => T.Deserialize(reader.Buffer[reader.Position..]);
}

// Stand-in for the Google.Protobuf runtime, which this project may not use: the members the
// library calls, handing the work to protobuf-net.
using System.IO;
using ProtoBuf;
using ProtoBuf.Meta;

namespace Google.Protobuf
{
    /// <summary>A protocol buffer message; the class carries protobuf-net's contract.</summary>
    public interface IMessage
    {
    }

    public static class MessageExtensions
    {
        public static byte[] ToByteArray(this IMessage message)
        {
            var stream = new MemoryStream();
            RuntimeTypeModel.Default.Serialize(stream, message);
            return stream.ToArray();
        }
    }

    public sealed class MessageParser<T> where T : IMessage
    {
        public T ParseFrom(byte[] data)
        {
            return Serializer.Deserialize<T>(new MemoryStream(data));
        }
    }
}

// Stand-in for the client-info message of a shared schema that is not available here. The
// library only serializes it for the native recorder, so it declares no fields.
using Google.Protobuf;
using ProtoBuf;

namespace Google.Hpe.Shared.V1
{
    [ProtoContract]
    public sealed class BattlestarClientInfo : IMessage
    {
    }
}

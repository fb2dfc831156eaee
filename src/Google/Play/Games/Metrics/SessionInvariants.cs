using Google.Protobuf;
using ProtoBuf;

namespace Google.Play.Games.Metrics
{
    /// <summary>
    /// Fields that stay the same for a session; a merge replaces the fields that are set in the
    /// merged message.
    /// </summary>
    [ProtoContract]
    public sealed class SessionInvariants : IMessage
    {
        public static MessageParser<SessionInvariants> Parser { get; } = new MessageParser<SessionInvariants>();

        [ProtoMember(1)]
        public string? PackageName { get; set; }

        [ProtoMember(2)]
        public long? VersionCode { get; set; }
    }
}

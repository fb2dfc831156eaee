/*
 * Protobuf message for the recorder's account-wide sign-in flag and country code, with value
 * equality so that watchers of the state can tell a real change from a repeat.
 */
using Google.Protobuf;
using ProtoBuf;

namespace Google.Play.Games.Metrics
{
    /// <summary>
    /// Recorder state shared by every account; equal when every field is equal.
    /// </summary>
    [ProtoContract]
    public sealed class GlobalState : IMessage
    {
        public static MessageParser<GlobalState> Parser { get; } = new MessageParser<GlobalState>();

        [ProtoMember(1)]
        public bool? SignedIn { get; set; }

        [ProtoMember(2)]
        public string? CountryCode { get; set; }

        public override bool Equals(object? other)
        {
            // Nullable fields compare by value, so an unset SignedIn equals only another unset
            // one; a state with nothing set differs from one with SignedIn false.
            return other is GlobalState state && SignedIn == state.SignedIn && CountryCode == state.CountryCode;
        }

        public override int GetHashCode()
        {
            return (SignedIn, CountryCode).GetHashCode();
        }
    }
}

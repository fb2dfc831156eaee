using System.IO;
using Google.Protobuf;
using ProtoBuf;

namespace Google.Play.Games.Metrics
{
    /// <summary>
    /// Details sent with a logged event.
    /// </summary>
    [ProtoContract]
    public sealed class RecordDetails : IMessage
    {
        [ProtoMember(1)]
        public long? EventDescriptor { get; set; }

        [ProtoMember(2)]
        public long? MetricValue { get; set; }

        [ProtoMember(3)]
        public PackageDetails? PackageDetails { get; set; }

        [ProtoMember(4)]
        public Statistics? Statistics { get; set; }

        /// <summary>
        /// Fields set in other replace these and sub-messages merge, as parsing the two messages
        /// one after the other does; a null message is ignored.
        /// </summary>
        public void MergeFrom(RecordDetails? other)
        {
            if (other != null)
            {
                Serializer.Merge(new MemoryStream(other.ToByteArray()), this);
            }
        }
    }

    [ProtoContract]
    public sealed class PackageDetails : IMessage
    {
        [ProtoMember(1)]
        public string? PackageName { get; set; }
    }

    /// <summary>
    /// Summary of a metric's values; a summarized metric needs every field set.
    /// </summary>
    [ProtoContract]
    public sealed class Statistics : IMessage
    {
        [ProtoMember(1)]
        public long? NumValues { get; set; }

        [ProtoMember(2)]
        public double? Mean { get; set; }

        [ProtoMember(3)]
        public double? ScaledVariance { get; set; }

        [ProtoMember(4)]
        public KllSketch? KllSketch { get; set; }

        public bool HasNumValues => NumValues.HasValue;

        public bool HasMean => Mean.HasValue;

        public bool HasScaledVariance => ScaledVariance.HasValue;
    }

    /// <summary>
    /// Quantile sketch of a metric's values; only its presence is checked here.
    /// </summary>
    [ProtoContract]
    public sealed class KllSketch : IMessage
    {
    }
}

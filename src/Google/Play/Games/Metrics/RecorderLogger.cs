using System;
using Google.Play.Games.Observables;

namespace Google.Play.Games.Metrics
{
    /// <summary>
    /// Specialization of <see cref="ISimpleRecorder"/> that can communicate
    /// with Dropbox via UploadAndForgetLog() calls.
    ///
    /// <para>
    /// Most usages will not use this clas directly, but will instead use the
    /// <c>Recorder</c> object (intended mostly for tests), or one of the
    /// provided Recorders that combines logging of events with persisting or
    /// transferring SessionInvariants and GlobalState.
    /// </para>
    ///
    /// <para>
    /// The <c>RecorderLogger</c> will not stop any commiting of events.  To ensure that events
    /// are recorded and persisted subsequently call <c>Dispose()</c>.
    /// </para>
    /// </summary>
    public abstract class RecorderLogger : IRecorderLogger
    {
        /// <summary>
        /// An event handler invoked when a recorder method fails because the
        /// underlying metrics_public recorder library lost track of the account ID
        /// passed when the RecordLog instance was created.
        /// </summary>
        public abstract event EventHandler<string>? AccountIdNotFound;

        public abstract void SetAuthToken(string authToken);

        public abstract IStateObservable<string> RecorderAuthToken { get; }

        public abstract void LogInstantEvent(BattlestarEventCode eventCode, RecordDetails? recordDetails = null);

        public abstract void LogDurationEvent(BattlestarEventCode eventCode, long durationMillis);

        public abstract void IncrementHighFrequencyEvent(BattlestarEventCode eventCode);

        public abstract void IncrementHighFrequencyEventWithDescriptor(
            BattlestarEventCode eventCode, long descriptorValue);

        public abstract bool MergeSummarizedMetric(BattlestarEventCode eventCode, RecordDetails recordDetails);

        public abstract void IncrementSummarizedMetric(BattlestarEventCode eventCode, long metricValue,
            RecordDetails? recordDetails = null);

        public abstract void Dispose();

        /// <summary>
        /// Private protected, so only this assembly can derive loggers and external code gets one
        /// only through RecorderState.
        /// </summary>
        private protected RecorderLogger()
        {
        }
    }

    /// <summary>
    /// Extends the <see cref="ISimpleRecorder"/> interface to provide some
    /// convenient overloads of the Log*Event methods.
    /// </summary>
    public static class RecorderLoggerExtensions
    {
        public static void LogInstantEvent(this ISimpleRecorder recorderLogger, BattlestarEventCode eventCode,
            string packageName)
        {
            // A null or empty name sends no details at all, rather than a PackageDetails holding
            // an empty name.
            if (string.IsNullOrEmpty(packageName))
            {
                recorderLogger.LogInstantEvent(eventCode);
            }
            else
            {
                recorderLogger.LogInstantEvent(eventCode,
                    new RecordDetails
                    {
                        PackageDetails = new PackageDetails { PackageName = packageName }
                    });
            }
        }

        public static void LogInstantEventWithDescriptor(this ISimpleRecorder recorderLogger,
            BattlestarEventCode eventCode, long descriptorValue, RecordDetails? recordDetails = null)
        {
            // The descriptor is set first and the caller's details merged over it, so a descriptor
            // inside recordDetails wins. Protobuf MergeFrom ignores a null message, so a null
            // recordDetails leaves just the descriptor.
            var recordDetailsWithEvent = new RecordDetails { EventDescriptor = descriptorValue };
            recordDetailsWithEvent.MergeFrom(recordDetails);
            recorderLogger.LogInstantEvent(eventCode, recordDetailsWithEvent);
        }

        public static void LogInstantEventWithDescriptor(this ISimpleRecorder recorderLogger,
            BattlestarEventCode eventCode, long descriptorValue, string packageName)
        {
            recorderLogger.LogInstantEvent(
                eventCode,
                new RecordDetails
                {
                    EventDescriptor = descriptorValue,
                    PackageDetails = new PackageDetails { PackageName = packageName }
                });
        }

        public static void LogInstantEventWithMetric(this ISimpleRecorder recorderLogger,
            BattlestarEventCode eventCode, long metricValue, RecordDetails? recordDetails = null)
        {
            // As with the descriptor overload, a MetricValue set in recordDetails replaces
            // metricValue.
            var recordDetailsWithMetric = new RecordDetails { MetricValue = metricValue };
            recordDetailsWithMetric.MergeFrom(recordDetails);
            recorderLogger.LogInstantEvent(eventCode, recordDetailsWithMetric);
        }

        public static void LogInstantEventWithMetric(this ISimpleRecorder recorderLogger,
            BattlestarEventCode eventCode, long metricValue, string packageName)
        {
            recorderLogger.LogInstantEvent(
                eventCode,
                new RecordDetails
                {
                    MetricValue = metricValue,
                    PackageDetails = new PackageDetails { PackageName = packageName }
                });
        }

        public static void LogInstantEventWithDescriptorAndMetric(
            this ISimpleRecorder recorderLogger, BattlestarEventCode eventCode, long descriptorValue,
            long metricValue, RecordDetails? recordDetails = null)
        {
            // Both values can be overwritten by fields that are set in recordDetails, because the
            // merge comes after them.
            var recordDetailsWithAll = new RecordDetails
            {
                EventDescriptor = descriptorValue,
                MetricValue = metricValue
            };
            recordDetailsWithAll.MergeFrom(recordDetails);
            recorderLogger.LogInstantEvent(eventCode, recordDetailsWithAll);
        }
    }
}

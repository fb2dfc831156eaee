using System.Collections.Generic;
using Google.Play.Games.Observables;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.Metrics
{
    /// Interface for the recorder class. This is defined here to be able to mock metrics internally.
    public interface IRecorder : IRecorderLogger, ISimpleRecorder, IRecorderStateTestInterface,
        IRecorderState, IDisposable
    {
        /// <summary>
        /// Feeds the auth token that IRecorderLogger exposes as RecorderAuthToken.
        /// </summary>
        void SetAuthToken(string authToken);

        /**
         * Start a new session. This is called in response to game foreground notifications.
         */
        void StartNewSession();
    }

    /// Narrow interface for components to log events. IRecorder composes this and various other
    /// interfaces which are intended for more special-purpose use.
    public interface IRecorderLogger : ISimpleRecorder
    {
        /// Unlike the other methods in this interface, the auth token isn't a concern of the
        /// ISimpleRecorder, but we want to use it as a mechanism to make policy decisions about
        /// whether and how to log.
        IStateObservable<string> RecorderAuthToken { get; }

        /// <summary>
        /// Duration is in milliseconds.
        /// </summary>
        void LogDurationEvent(BattlestarEventCode eventCode, long durationMillis);
        void IncrementHighFrequencyEvent(BattlestarEventCode eventCode);
        void IncrementHighFrequencyEventWithDescriptor(BattlestarEventCode eventCode,
            long descriptorValue);
        /// <returns><code>true</code> if the GlobalState was modified by merging of the
        /// RecordDetails</returns>
        bool MergeSummarizedMetric(BattlestarEventCode eventCode, RecordDetails recordDetails);
        /// <summary>
        /// recordDetails may be left null.
        /// </summary>
        void IncrementSummarizedMetric(BattlestarEventCode eventCode, long metricValue,
            RecordDetails recordDetails = null);
    }

    /// Interface for dealing with getting and setting invariants and other session information.
    public interface IRecorderState
    {
        SessionInvariants GetSessionInvariants();
        void MergeSessionInvariants(SessionInvariants sessionInvariants);
        GlobalState GetGlobalState();
        /// Provides an asynchronous enumerable which outputs the most recent unique GlobalState our
        /// recorder state has seen. The API is very similar to
        /// IStateObservable/StandardStateProperty.LatestChangesAsync.
        AsyncStateChangeEnumerable<GlobalState> LatestMergedGlobalStateAsync(CancellationToken ct);
        /// Calls to MergeGlobalState (whether internal (this file) or external (the
        /// MetricsCoreService)) notify subscribers to LatestMergedGlobalStateAsync that the
        /// Recorder State's GlobalState has changed.
        void MergeGlobalState(GlobalState globalState);
        void SetZwiebackCookie(string cookie);
        void SetExperimentToken(int key, byte[] experimentTokenByteArray);
        void ClearExperimentToken(int key);
        void AddTestCode(int testCode);
        /// <summary>
        /// In RecorderStateImpl this returns the live list of accepted codes.
        /// </summary>
        List<int> GetTestCodes();
    }

    /// <summary>
    /// Adds a wait for pending batches so tests can check results deterministically.
    /// </summary>
    public interface IRecorderStateTestInterface : IRecorderState
    {
        /**
         * Blocks until delegate has finished processing pending batches.
         * @return Whether the queue was emptied (or exit condition was reached) within the timeout.
         */
        Task<bool> WaitUntilIdleAsync();
    }
}

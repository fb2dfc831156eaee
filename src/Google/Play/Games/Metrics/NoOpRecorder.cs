/*
 * Stands in for a working recorder. Every logging and state-setting call discards its arguments,
 * and the Get methods build a new default value on each call, so nothing is kept between calls and
 * instances share no state. Because it derives from RecorderLogger, the same class can serve both
 * as the logger a RecorderState creates and as a full IRecorder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Observables;

namespace Google.Play.Games.Metrics
{
    /// <summary>
    /// A Recorder that doesn't do anything.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class NoOpRecorder : RecorderLogger, IRecorder, IRecorderStateTestInterface
    {
        /// <summary>
        /// Completes at once with false, since there is no background work to wait for.
        /// </summary>
        async Task<bool> IRecorderStateTestInterface.WaitUntilIdleAsync()
        {
            return await Task.FromResult(false);
        }

        public SessionInvariants GetSessionInvariants()
        {
            // A new instance per call, so a caller that edits the result cannot change what later
            // calls return.
            return new SessionInvariants();
        }

        public virtual void MergeSessionInvariants(SessionInvariants sessionInvariants)
        {
        }

        public GlobalState GetGlobalState()
        {
            return new GlobalState();
        }

        public AsyncStateChangeEnumerable<GlobalState> LatestMergedGlobalStateAsync(CancellationToken ct)
        {
            // The observable is built locally and nothing else holds it, so no merge can ever push
            // a later value into this sequence.
            return new MutableObservable<GlobalState>(new GlobalState()).LatestChangesAsync(ct);
        }

        public virtual void MergeGlobalState(GlobalState globalState)
        {
        }

        public void SetZwiebackCookie(string cookie)
        {
        }

        public void SetExperimentToken(int key, byte[] experimentTokenByteArray)
        {
        }

        public void ClearExperimentToken(int key)
        {
        }

        public override event EventHandler<string>? AccountIdNotFound
        {
            // Handlers are dropped when added, so the event can never be raised.
            add { }
            remove { }
        }

        public override void SetAuthToken(string authToken)
        {
        }

        /// <summary>
        /// Created once per instance and never committed to, because SetAuthToken ignores its
        /// argument.
        /// </summary>
        public override IStateObservable<string> RecorderAuthToken { get; } =
            new MutableObservable<string>("").AsStateObservable;

        public void AddTestCode(int testCode)
        {
        }

        public override void LogInstantEvent(BattlestarEventCode eventCode, RecordDetails? recordDetails = null)
        {
        }

        public override void LogDurationEvent(BattlestarEventCode eventCode, long durationMillis)
        {
        }

        public override void IncrementHighFrequencyEvent(BattlestarEventCode eventCode)
        {
        }

        public override void IncrementHighFrequencyEventWithDescriptor(BattlestarEventCode eventCode,
            long descriptorValue)
        {
        }

        public override bool MergeSummarizedMetric(BattlestarEventCode eventCode, RecordDetails recordDetails)
        {
            return false;
        }

        public override void IncrementSummarizedMetric(BattlestarEventCode eventCode, long metricValue,
            RecordDetails? recordDetails = null)
        {
        }

        public void StartNewSession()
        {
        }

        public override void Dispose()
        {
        }

        public List<int> GetTestCodes()
        {
            return new List<int>();
        }
    }
}

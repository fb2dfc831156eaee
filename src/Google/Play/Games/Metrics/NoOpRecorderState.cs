/*
 * Gives a RecorderState whose logger factory and state operations do nothing. A Recorder built on
 * it gets a NoOpRecorder as its logger, so events are discarded, and the state getters return new
 * default objects on each call.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Google.Play.Games.Observables;

namespace Google.Play.Games.Metrics
{
    /// <summary>
    /// A RecorderState that doesn't do anything.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class NoOpRecorderState : RecorderState
    {
        public override RecorderLogger CreateRecorderLogger()
        {
            // A new logger per call. None is tracked here, and Dispose has nothing to release.
            return new NoOpRecorder();
        }

        public override SessionInvariants GetSessionInvariants()
        {
            return new SessionInvariants();
        }

        public override void MergeSessionInvariants(SessionInvariants sessionInvariants)
        {
        }

        public override GlobalState GetGlobalState()
        {
            return new GlobalState();
        }

        public override AsyncStateChangeEnumerable<GlobalState> LatestMergedGlobalStateAsync(CancellationToken ct)
        {
            // The observable exists only for this call, so merges never reach it.
            return new MutableObservable<GlobalState>(new GlobalState()).LatestChangesAsync(ct);
        }

        public override void MergeGlobalState(GlobalState globalState)
        {
        }

        public override void SetZwiebackCookie(string cookie)
        {
        }

        public override void SetExperimentToken(int key, byte[] experimentTokenByteArray)
        {
        }

        public override void ClearExperimentToken(int key)
        {
        }

        public override void AddTestCode(int testCode)
        {
        }

        internal override void StartNewSession()
        {
        }

        public override void Dispose()
        {
        }

        public override List<int> GetTestCodes()
        {
            // Empty and new on each call, since AddTestCode keeps nothing.
            return new List<int>();
        }
    }
}

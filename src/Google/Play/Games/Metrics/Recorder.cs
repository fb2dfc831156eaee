using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Observables;

namespace Google.Play.Games.Metrics
{
    /// <summary>
    /// <see cref="IRecorderLogger"/> is intended to be private to the process
    /// that creates it, i.e. is for type-safe logging calls by any process
    /// using any combination of Play Games Services SDKs and libraries.
    /// </summary>
    ///
    /// <para>
    /// <c>Recorder</c> also implements the non-logging, consuming side of
    /// the RecorderState for use by the process that creates the
    /// <see cref="RecorderState"/> instance.  Both use-cases are accessed
    /// through an instance of the RecorderState instance provided when
    /// constructing the Recorder values; that is, a Recorder doesn't own this
    /// state and must be disposed of separately.
    /// </summary>
    /// <seealso cref="IRecorderLogger"/>
    /// <seealso cref="RecorderState"/>
    public class Recorder : IRecorder, IRecorderStateTestInterface
    {
        /// <summary>
        /// Shared with any other Recorder built on the same state; disposed here only when this
        /// instance created it.
        /// </summary>
        private readonly RecorderState _recorderState;
        private readonly bool _ownsRecorderState;
        /// <summary>
        /// Nullable because CreateRecorderLogger is not bound by the type to return a value; every
        /// logging call below then becomes a no-op.
        /// </summary>
        private readonly RecorderLogger? _recorderLogger;

        /// <summary>
        /// Creates a <c>Recorder</c> along with its <c>RecorderState</c>
        /// dependency, using the provided initial values.
        /// </summary>
        ///
        /// <param name="dllDirectory">
        /// The directory where native library(s) entry points that this class
        /// calls into are found.
        /// </param>
        /// <param name="logSource">
        /// The Clearcut log source ID corresponding to this library.
        /// </param>
        /// <param name="clientInfo">
        /// The initial <see cref="BattlestarClientInfo"/> value for this
        /// instance of the library.
        /// </param>
        /// <param name="initialSessionInvariants">
        /// Fields that are constant while this library is in use.
        /// Their values can be sent as part of every log message.
        /// </param>
        public Recorder(string dllDirectory, int logSource, BattlestarClientInfo clientInfo,
            SessionInvariants initialSessionInvariants)
            : this(RecorderState.Create(dllDirectory, logSource, clientInfo, initialSessionInvariants),
                ownsRecorderState: true)
        {
        }

        /// <summary>
        /// Provides an instance of this class as <see cref="IRecorder"/> that
        /// uses an existing per-process <see cref="RecorderState"/> object.
        /// </summary>
        ///
        /// <param name="recorderState">State as described in RecorderState documentation.
        ///                                  </param>
        public Recorder(RecorderState recorderState)
            : this(recorderState, ownsRecorderState: false)
        {

        }

        // The implementation of both public constructors.
        private Recorder(RecorderState recorderState, bool ownsRecorderState)
        {
            // Fails at construction rather than on the first forwarded call.
            _recorderState = Require.NotNull(recorderState);
            _ownsRecorderState = ownsRecorderState;

            // Each Recorder gets its own logger, and with it its own account ID in the native
            // library.
            _recorderLogger = _recorderState.CreateRecorderLogger();

            // Without a logger the token stays at the empty string, so subscribers still get a
            // valid observable.
            RecorderAuthToken = _recorderLogger?.RecorderAuthToken ??
                                new MutableObservable<string>("").AsStateObservable;
        }

        async Task<bool> IRecorderStateTestInterface.WaitUntilIdleAsync()
        {
            // Waits on the shared state rather than on the logger, so only pending global state
            // merges are covered.
            return await ((IRecorderStateTestInterface)_recorderState).WaitUntilIdleAsync();
        }

        public void Dispose()
        {
            // The logger goes first so its account is removed while the state it was created from
            // still exists.
            _recorderLogger?.Dispose();

            // A state passed in by the caller is left alone; it may serve other Recorders, and its
            // owner must dispose it.
            if (_ownsRecorderState)
            {
                _recorderState.Dispose();
            }
        }

        public SessionInvariants GetSessionInvariants()
        {
            return _recorderState.GetSessionInvariants();
        }


        /// <summary>
        /// Merges the provided SessionInvariants into the current ones.
        /// </summary>
        ///
        /// <param name="sessionInvariants">
        /// The SessionInvariants values to merge. The fields that are
        /// set in this value will replace the corresponding values present in
        /// the recorder's current SessionInvariants state.
        /// </param>
        ///
        /// <remarks>
        /// MergeSessionInvariants follows the semantics defined in
        /// RecorderState.
        /// </remarks>
        public void MergeSessionInvariants(SessionInvariants? sessionInvariants)
        {
            _recorderState.MergeSessionInvariants(sessionInvariants);
        }

        public GlobalState GetGlobalState()
        {
            return _recorderState.GetGlobalState();
        }

        public AsyncStateChangeEnumerable<GlobalState> LatestMergedGlobalStateAsync(
            CancellationToken ct)
        {
            return _recorderState.LatestMergedGlobalStateAsync(ct);
        }


        /// <summary>
        /// Merges the provided GlobalState into the current ones.
        /// </summary>
        ///
        /// <param name="globalState">
        /// The GlobalState to merge. The fields that are set in this
        /// value will replace the corresponding values present in the
        /// recorder's current GlobalState state.
        /// </param>
        ///
        /// <remarks>
        /// MergeGlobalState follows the semantics defined in RecorderState.
        /// </remarks>
        public void MergeGlobalState(GlobalState globalState)
        {
            _recorderState.MergeGlobalState(globalState);
        }

        public void SetZwiebackCookie(string cookie)
        {
            _recorderState.SetZwiebackCookie(cookie);
        }

        public void SetExperimentToken(int key, byte[] experimentTokenByteArray)
        {
            _recorderState.SetExperimentToken(key, experimentTokenByteArray);
        }

        public void ClearExperimentToken(int key)
        {
            _recorderState.ClearExperimentToken(key);
        }

        public void SetAuthToken(string authToken)
        {
            // Only the logger holds the token; the shared state is not updated, so other Recorders
            // keep their own tokens.
            _recorderLogger?.SetAuthToken(authToken);
        }

        /// <see cref="RecorderLogger.RecorderAuthToken"/>
        public IStateObservable<string> RecorderAuthToken { get; }

        public void AddTestCode(int testCode)
        {
            _recorderState.AddTestCode(testCode);
        }

        public void LogInstantEvent(BattlestarEventCode eventCode, RecordDetails? recordDetails = null)
        {
            _recorderLogger?.LogInstantEvent(eventCode, recordDetails);
        }

        public void LogDurationEvent(BattlestarEventCode eventCode, long durationMillis)
        {
            _recorderLogger?.LogDurationEvent(eventCode, durationMillis);
        }

        public void IncrementHighFrequencyEvent(BattlestarEventCode eventCode)
        {
            _recorderLogger?.IncrementHighFrequencyEvent(eventCode);
        }

        public void IncrementHighFrequencyEventWithDescriptor(BattlestarEventCode eventCode,
            long descriptorValue)
        {
            _recorderLogger?.IncrementHighFrequencyEventWithDescriptor(eventCode, descriptorValue);
        }

        public bool MergeSummarizedMetric(BattlestarEventCode eventCode, RecordDetails recordDetails)
        {
            // A missing logger counts as a failed merge, the same result the logger gives on bad
            // input.
            return _recorderLogger?.MergeSummarizedMetric(eventCode, recordDetails) ?? false;
        }

        public void IncrementSummarizedMetric(BattlestarEventCode eventCode, long metricValue,
            RecordDetails? recordDetails = null)
        {
            _recorderLogger?.IncrementSummarizedMetric(eventCode, metricValue, recordDetails);
        }

        public void StartNewSession()
        {
            _recorderState.StartNewSession();
        }

        public List<int> GetTestCodes()
        {
            return _recorderState.GetTestCodes();
        }
    }
}

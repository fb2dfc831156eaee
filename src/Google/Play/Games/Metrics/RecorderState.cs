using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Observables;

namespace Google.Play.Games.Metrics
{
    /// <summary>
    /// Provides state for and creation of objects that are used to implement
    /// and use the IRecorder and IRecorderLogger interfaces.
    /// </summary>
    /// <seealso cref="IRecorder"/>
    /// <seealso cref="IRecorderLogger"/>
    ///
    /// <para>
    /// Usages of the Recorder solution should create an instance of a
    /// concrete type derived from RecorderState (or find an existing one).
    /// This allows the implementation to create and manage objects that are
    /// used for the logging and consuming parts defined in IRecorder and
    /// IRecorderLogger.
    /// </para>
    ///
    /// <para>
    /// The implementation of displaying a Help UI can be fed unfiltered,
    /// presumably authenticated SessionInvariants and GlobalState by client
    /// code that doesn't rely upon RecorderState.  Other implementations of
    /// displaying a Help UI can instead use the consuming part defined by
    /// IRecorder or one of its subinterfaces.  Either way, the app that is
    /// querying the state would need to have its own uploading and
    /// (re-)authentication scheme.
    /// </para>
    /// </remarks>
    public abstract class RecorderState : IRecorderStateTestInterface
    {
        /// Not exposed from our public interface.
        private protected readonly MutableObservable<bool> MergedGlobalStateSignal = new(false);

        /// <summary>
        /// Creates a new RecorderState object, which should be the only one
        /// per process.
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
        public static RecorderState Create(string dllDirectory, int logSource, BattlestarClientInfo clientInfo,
            SessionInvariants initialSessionInvariants)
        {
            // Always builds the real implementation backed by the native interop; disabled
            // recording needs NoOpRecorderState.
            return new RecorderStateImpl(dllDirectory, logSource, clientInfo, initialSessionInvariants,
                new MetricsRecorderInterop());
        }


        /// <summary>
        /// Creates an instance of the <see cref="IRecorderLogger"/> type that
        /// can log events.
        /// </summary>
        public abstract RecorderLogger CreateRecorderLogger();

        /// See <see cref="Recorder.GetSessionInvariants"/>.
        public abstract SessionInvariants GetSessionInvariants();

        /// See <see cref="Recorder.MergeSessionInvariants"/>.
        public abstract void MergeSessionInvariants(SessionInvariants sessionInvariants);

        /// See <see cref="Recorder.GetGlobalState"/>.
        public abstract GlobalState GetGlobalState();

        /// See <see cref="Recorder.LatestMergedGlobalStateAsync"/>.
        public abstract AsyncStateChangeEnumerable<GlobalState> LatestMergedGlobalStateAsync(
            CancellationToken ct);

        /// See <see cref="Recorder.MergeGlobalState"/>.
        public abstract void MergeGlobalState(GlobalState globalState);

        /// See <see cref="Recorder.SetZwiebackCookie"/>.
        public abstract void SetZwiebackCookie(string cookie);

        /// See <see cref="Recorder.SetExperimentToken"/>.
        public abstract void SetExperimentToken(int key, byte[] experimentTokenByteArray);

        /// See <see cref="Recorder.ClearExperimentToken"/>.
        public abstract void ClearExperimentToken(int key);

        /// See <see cref="Recorder.AddTestCode"/>.
        public abstract void AddTestCode(int testCode);


        /// <summary>
        /// Disposes of recorder state.  After further data updates, calls to
        /// CreateRecorderLogger should result in merging the updated state.
        /// </summary>
        internal abstract void StartNewSession();

        public abstract void Dispose();

        /// <see cref="Recorder.GetTestCodes"/>.
        public abstract List<int> GetTestCodes();

        async Task<bool> IRecorderStateTestInterface.WaitUntilIdleAsync()
        {
            // Idle means the merge signal has no pending work; other activity, such as native
            // logging calls, is not covered.
            return await MergedGlobalStateSignal.ForTests.WaitUntilIdleAsync();
        }

        /// <summary>
        /// Private protected, so only this assembly can supply implementations; external callers go
        /// through Create.
        /// </summary>
        private protected RecorderState()
        {
        }
    }
}

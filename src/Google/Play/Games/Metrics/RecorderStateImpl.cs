/*
 * Wraps a native recorder library behind RecorderState. The constructor finds and loads the DLL,
 * initializes it with the serialized client info, merges the starting session invariants, and only
 * then marks the recorder initialized. Session invariants and global state are read with a
 * size-then-copy exchange under a lock for each kind and parsed as protobuf messages, while merges
 * serialize a message and hand its bytes to the native side. Most setters reach the native side
 * only in the initialized state and otherwise log why they were skipped. Dispose ends global-state
 * enumerations through a shared cancellation source, shuts the native recorder down and frees the
 * loaded library.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;
using Google.Play.Games.Observables;
using Google.Protobuf;
using Logger = Google.Play.Games.Logging.Logger;
using System;
using System.IO;
using System.Threading;

namespace Google.Play.Games.Metrics
{
    /// <summary>
    /// Implementation of <see cref="RecorderState"/> backed by native code.
    /// </summary>
    internal sealed class RecorderStateImpl : RecorderState
    {
        private static readonly Logger _log =
            Logger.ForEnclosingType();


        // RecorderState isn't yet initialized
        private const int RecorderNotYetInitialized = 0;
        // RecorderState initialized succesfully
        private const int RecorderInitialized = 1;
        // RecorderState initialized succesfully, but also shutdown explicitly
        private const int RecorderShutDown = 2;

        private readonly IMetricsRecorderInterop _metricsRecorderInterop;
        private IntPtr _recorderLibHModule;
        /// <summary>
        /// Moves from not initialized to initialized only when the constructor's try block
        /// completes, and to shut down only after the native shutdown call returns; no code here
        /// moves it back.
        /// </summary>
        private AtomicInteger _initializationState;
        /// <summary>
        /// Holds the test codes passed to the native side; a code is added only after the native
        /// AddTestCode call returned without throwing.
        /// </summary>
        private List<int> _testCodes = new List<int>();
        /// <summary>
        /// Cancelled at shutdown; every enumeration from LatestMergedGlobalStateAsync is linked to
        /// it, so shutdown ends those enumerations as well as any caller token does.
        /// </summary>
        private readonly CancellationTokenSource _mergedGlobalStateCt =
            new CancellationTokenSource();

        /// <summary>
        /// A missing DLL or a failure while loading or initializing is logged rather than thrown,
        /// and the result is recorded only in _initializationState.
        /// </summary>
        internal RecorderStateImpl(string dllDirectory, int logSource,
            BattlestarClientInfo clientInfo, SessionInvariants initialSessionInvariants,
            IMetricsRecorderInterop metricsRecorderInterop)
        {
            _metricsRecorderInterop = Require.NotNull(metricsRecorderInterop);
            _initializationState.Value = RecorderNotYetInitialized;

            // Verify that we can, in fact, even find the DLL.
            string dllPath = Path.Combine(dllDirectory, "recorder_delegate_lib.dll");

            if (!File.Exists(dllPath))
            {
                // Try the directory of the current assembly
                string originalDllPath = dllPath;
                // Falls back to the directory of the executing assembly when the given directory
                // lacks the file.
                dllPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    "recorder_delegate_lib.dll");
                if (!File.Exists(dllPath))
                {
                    _log.Error(
                        $"Couldn't find Metrics Recorder DLL at {originalDllPath}",
                        $"or {dllPath}, initialization failed.");
                    // Leaves the state not initialized, so CreateRecorderLogger hands out a
                    // NoOpRecorder and the state-checked setters only log.
                    return; // We cannot initialize the recorder state
                }
            }
            
            // A zero log source is reported but does not stop initialization.
            if (logSource == 0)
            {
                _log.Error("Attempting to create Metrics Recorder without specifying LogSource.");
            }

            try
            {
                // The handle is kept so ShutdownRecorder can release it, even if a later step in
                // this block throws.
                _recorderLibHModule =
                    Kernel32NativeMethods.Instance.LoadLibrary(dllPath); // windows-only

                _log.Debug($"Recorder library loaded; HModule={_recorderLibHModule.ToInt64():X}");

                _log.Debug($"Initializing Log Source: {logSource} and BattlestarClientInfo: {clientInfo}");
                byte[] clientInfoBytes = clientInfo.ToByteArray();

                _metricsRecorderInterop.InitializeRecorder(logSource, clientInfoBytes,
                    clientInfoBytes.Length);

                // Runs while the state is still not initialized, so a failure is logged with the
                // startup wording and, being caught inside MergeSessionInvariants, does not stop
                // the recorder from becoming initialized.
                MergeSessionInvariants(initialSessionInvariants);

                // Set last, so an exception from loading, serializing or InitializeRecorder leaves
                // the recorder not initialized.
                _initializationState.Value = RecorderInitialized;
            }
            catch (Exception e)
            {
                _log.Error($"Failed to initialize metric recorder from {dllPath}: {e:full}");
            }
        }
        
        public override void Dispose()
        {
            ShutdownRecorder();
        }

        public override RecorderLogger CreateRecorderLogger()
        {
            // Covers both a recorder that never initialized and one already shut down; callers get
            // a NoOpRecorder rather than null.
            if (_initializationState.Value != RecorderInitialized)
            {
                WriteMetricsInitializationError("Failed to create RecorderLogger.");
                return new NoOpRecorder();
            }

            return new RecorderLoggerImpl(_metricsRecorderInterop);
        }
        
        /// <summary>
        /// Held across both native calls, so no merge made through this class can change the
        /// invariants between the size query and the copy.
        /// </summary>
        private readonly object _sessionInvariantMutex = new object();
        /// <summary>
        /// Does not check the initialization state, and any exception is logged and turned into a
        /// null result.
        /// </summary>
        public override SessionInvariants GetSessionInvariants()
        {
            try
            {
                using (Lock.On(_sessionInvariantMutex))
                {
                    // When the last argument is 0, the function passes back the size required for the buffer.
                    int bytesLength = (int)_metricsRecorderInterop.GetSessionInvariants(null, 0);
                    // For example, a size query answering 0 gives a zero-length array;
                    // ByteArrayIsEmpty reports it empty, so the method logs and returns null
                    // instead of parsing.
                    byte[] invariantsBuffer = new byte[bytesLength];
                    // Then we pass the allocated buffer to GetSessionInvariants
                    _metricsRecorderInterop.GetSessionInvariants(invariantsBuffer, invariantsBuffer.Length);
                    if (ByteArrayIsEmpty(invariantsBuffer))
                    {
                        _log.Error("GetSessionInvariants buffer not populated by recorder library,",
                            $"expected {invariantsBuffer.Length} bytes");
                        return null;
                    }
                    // parse into message type
                    return SessionInvariants.Parser.ParseFrom(invariantsBuffer);
                }
            }
            catch (Exception e)
            {
                _log.Error($"Encountered exception during GetSessionInvariants, {e}");
            }

            return null;
        }

        /// <summary>
        /// Like the reader, it does not check the initialization state, which lets the constructor
        /// call it before marking the recorder initialized.
        /// </summary>
        public override void MergeSessionInvariants(SessionInvariants sessionInvariants)
        {
            try
            {
                using (Lock.On(_sessionInvariantMutex))
                {
                    byte[] serializedSessionInvariants = sessionInvariants.ToByteArray();
                    if (!_metricsRecorderInterop.MergeSessionInvariants(serializedSessionInvariants, serializedSessionInvariants.Length))
                    {
                        _log.Error("merge_session_invariants failed");
                    }
                }
            }
            catch (Exception e)
            {
                if (_initializationState.Value == RecorderNotYetInitialized)
                {
                    _log.Error($"Failed to merge session invariants on startup: {e:full}");
                }
                else
                {
                    _log.Error($"Failed to merge session invariants: {e:full}");
                }
            }
        }

        /// <summary>
        /// Separate from the session-invariant lock, so global-state reads and merges wait only on
        /// each other.
        /// </summary>
        private readonly object _globalStateMutex = new object();
        public override GlobalState GetGlobalState()
        {
            try
            {
                using (Lock.On(_globalStateMutex))
                {
                    // When the last argument is 0, the function passes back the size required for the buffer.
                    int bufferSize = (int)_metricsRecorderInterop.GetGlobalState(null, 0);
                    byte[] globalStateBuffer = new byte[bufferSize];
                    // Then we pass the allocated buffer to GetGlobalState
                    _metricsRecorderInterop.GetGlobalState(globalStateBuffer, globalStateBuffer.Length);
                    if (ByteArrayIsEmpty(globalStateBuffer))
                    {
                        _log.Error("GetGlobalState buffer not populated by recorder library, ",
                            $"expected {globalStateBuffer.Length} bytes");
                        return null;
                    }

                    // parse into message type
                    return GlobalState.Parser.ParseFrom(globalStateBuffer);
                }
            }
            catch (Exception e)
            {
                _log.Error($"Encountered exception during GetGlobalState: {e:full}");
            }

            return null;
        }

        /// <inheritdoc />
        public override AsyncStateChangeEnumerable<GlobalState> LatestMergedGlobalStateAsync(
            CancellationToken ct)
        {
            // On each signal the selector ignores its argument and reads a fresh GlobalState from
            // the native side, which is null if that read fails; the linked token stops the
            // enumeration when the caller cancels or the recorder shuts down.
            return MergedGlobalStateSignal.LatestChangesOfAsync(_ => GetGlobalState(),
                LinkedCancellationToken.Create(_mergedGlobalStateCt.Token, ct));
        }
        
        public override void MergeGlobalState(GlobalState globalState)
        {
            try
            {
                using (Lock.On(_globalStateMutex))
                {
                    byte[] serializedGlobalState = globalState.ToByteArray();
                    if (!_metricsRecorderInterop.MergeGlobalState(serializedGlobalState, serializedGlobalState.Length))
                    {
                        _log.Error("merge_global_state failed");
                    }
                }
                // Signals subscribers after the lock is released and even when the native merge
                // returned false; only an exception skips the signal.
                MergedGlobalStateSignal.Commit(true);
            }
            catch (Exception e)
            {
                if (_initializationState.Value == RecorderNotYetInitialized)
                {
                    _log.Error($"Failed to merge GlobalState on startup: {e:full}");
                }
                else
                {
                    _log.Error($"Failed to merge GlobalState: {e:full}");
                }
            }
        }

        public override void SetZwiebackCookie(string cookie)
        {
            // The setters below share one pattern: call the native side only when initialized, log
            // and swallow its exceptions, and otherwise log which state blocked the call.
            if (_initializationState.Value == RecorderInitialized)
            {
                try
                {
                    _metricsRecorderInterop.SetZwiebackCookie(cookie);
                }
                catch (Exception e)
                {
                    _log.Error($"Failed to set zwieback cookie, {e}");
                }
            }
            else
            {
                WriteMetricsInitializationError("Failed to call SetZwiebackCookie");
            }
        }

        public override void SetExperimentToken(int key, byte[] experimentTokenByteArray)
        {
            if (_initializationState.Value == RecorderInitialized)
            {
                try
                {
                    // Routed to the keyed native setter; a null array throws on Length inside the
                    // try and is logged rather than passed to the caller.
                    _metricsRecorderInterop.SetKeyedExperimentToken(key,
                        experimentTokenByteArray, experimentTokenByteArray.Length);
                }
                catch (Exception e)
                {
                    _log.Error($"Failed to set experiment token, {e}");
                }
            }
            else
            {
                WriteMetricsInitializationError("Failed to call SetExperimentToken");
            }
        }

        public override void ClearExperimentToken(int key)
        {
            if (_initializationState.Value == RecorderInitialized)
            {
                try
                {
                    _metricsRecorderInterop.ClearKeyedExperimentToken(key);
                }
                catch (Exception e)
                {
                    _log.Error($"Failed to clear experiment token, {e}");
                }
            }
            else
            {
                WriteMetricsInitializationError("Failed to call ClearExperimentToken");
            }
        }

        public override void AddTestCode(int testCode)
        {
            if (_initializationState.Value == RecorderInitialized)
            {
                try
                {
                    _metricsRecorderInterop.AddTestCode(testCode);
                    // Added after the native call, so GetTestCodes lists no code whose native call
                    // threw.
                    _testCodes.Add(testCode);
                }
                catch (Exception e)
                {
                    _log.Error($"Failed to add a test code, {e}");
                }
            }
            else
            {
                WriteMetricsInitializationError("Failed to call AddTestCode");
            }
        }

        private void ShutdownRecorder()
        {
            // The token source is cancelled and disposed only on this path, before the native
            // shutdown call.
            if (_initializationState.Value == RecorderInitialized)
            {
                try
                {
                    _mergedGlobalStateCt.Cancel();
                }
                catch (Exception e)
                {
                    _log.Error($"Exception while cancelling GlobalState token: {e}");
                }
                finally
                {
                    // Disposed even if Cancel threw.
                    _mergedGlobalStateCt.Dispose();
                }

                try
                {
                    _log.Info("Shutting down recorder");
                    _metricsRecorderInterop.ShutdownRecorder();
                    _log.Info("Recorder shut down");
                    // If the native shutdown throws, this line is skipped and the state stays
                    // initialized.
                    _initializationState.Value = RecorderShutDown;
                }
                catch (Exception e)
                {
                    _log.Error($"Failed to shutdown, {e}");
                }
            }
            else
            {
                WriteMetricsInitializationError("Failed to call ShutdownRecorder");
            } 
          
            try
            {
                // Exchanging with zero gives the handle to one caller only, so a second Dispose
                // finds zero and frees nothing; this runs in every state, including after an
                // initialization that loaded the library and then failed.
                IntPtr hModule = Interlocked.Exchange(ref _recorderLibHModule, IntPtr.Zero);
                if (hModule != IntPtr.Zero)
                {
                    // FreeLibrary decrements in-process refcount, so call until it returns false to ensure
                    // no more code is running in-process for clean shutdown. Should always be 1 call.
                    var i = 0;
                    // Repeats until FreeLibrary reports failure; i counts only the calls that
                    // succeeded and is used just for the log line.
                    while (Kernel32NativeMethods.Instance.FreeLibrary(hModule))
                    {
                        i++;
                    }

                    _log.Debug($"Freed recorder lib HModule after {i} calls");
                }
            }
            catch (Exception e)
            {
                _log.Error($"Failed to free recorder lib HModule: {e}");
            }

        }

        internal override void StartNewSession()
        {
            if (_initializationState.Value == RecorderInitialized)
            {
                // Not wrapped in a try, so an exception from the native call reaches the caller,
                // unlike in the setters above.
                _metricsRecorderInterop.StartNewSession();
                _log.Info("Started New Session");
            }
            else
            {
                WriteMetricsInitializationError("Failed to call StartNewSession");
            }
        }

        private void WriteMetricsInitializationError(string failureActionMessage)
        {
            // Callers in this class reach this only when the state is not initialized, so the else
            // branch means the recorder was shut down.
            if (_initializationState.Value == RecorderNotYetInitialized)
            {
                _log.Error($"Recorder has not yet been initialized. {failureActionMessage}");
            }
            else
            {
                _log.Error($"Recorder has been shutdown. {failureActionMessage}");
            }
        }

        private bool ByteArrayIsEmpty(byte[] byteArray)
        {
            // True for a zero-length array as well as for one whose bytes are all zero.
            return byteArray.All(b => b == 0);
        }

        public override List<int> GetTestCodes()
        {
            // Returns the list itself, not a copy, so callers see later additions and can modify
            // it.
            return _testCodes;
        }
    }
}

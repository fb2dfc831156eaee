/*
 * Logs metric events for one account registered with a native recorder through
 * IMetricsRecorderInterop. The constructor obtains an account ID, every interop call passes that
 * ID, and Dispose removes the account again. Logging calls pass the event code cast to int and
 * serialize any RecordDetails to protobuf bytes. They first record the event with
 * ClearcutDiagnostics, then wrap the interop call so exceptions are logged and swallowed instead
 * of thrown. A false interop result is read as a lost account ID: CheckForAccountId logs it and
 * raises AccountIdNotFound, while MergeSummarizedMetric alone returns the result instead.
 */
using System;
using System.Runtime.CompilerServices;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Observables;
using Google.Protobuf;

namespace Google.Play.Games.Metrics
{

    /// <summary>
    /// <para>
    /// The object that can communicate with Dropbox via UploadAndForgetLog() calls.
    /// </para>
    /// </summary>
    internal sealed class RecorderLoggerImpl : RecorderLogger
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Every token and event call goes through this one interop object, always with _accountId.
        /// </summary>
        private readonly IMetricsRecorderInterop _metricsRecorderInterop;

        /// <summary>
        /// Assigned once by AddAccount in the constructor and reused by every later call, including
        /// RemoveAccount in Dispose.
        /// </summary>
        private readonly int _accountId;

        // NOTE: RecorderLogger code has legacy non-Observable state access methods which make it impossible to convert
        // from directly accessing state (which was safe mostly because single threaded use), to Observable using
        // state access (which is necessary to match other code in use by multiple threads, which includes us).  But we
        // can add our own state access using Observables.
        private readonly MutableObservable<string> _authToken = new("");

        /// <see cref="IRecorderLogger.RecorderAuthToken"/>
        public override IStateObservable<string> RecorderAuthToken => _authToken.AsStateObservable;

        /// <see cref="RecorderLogger.AccountIdNotFound"/>
        public override event EventHandler<string>? AccountIdNotFound;

        internal RecorderLoggerImpl(IMetricsRecorderInterop metricsRecorderInterop)
        {
            _metricsRecorderInterop = Require.NotNull(metricsRecorderInterop);

            // Registration happens in the constructor, so every method of the instance has an ID
            // to pass from the first call up to Dispose.
            _accountId = _metricsRecorderInterop.AddAccount();
        }

        // Comparable in behavior to Require.True, but does not fail hard in case of missing account ID, since
        // the transfer process running in a different process could delete it any time.
        private void CheckForAccountId(bool interopCallSucceeded, [CallerMemberName] string? callingMethod = null)
        {
            // On success nothing is logged or raised, so the event fires only for calls whose
            // interop result was false. Exception paths return before they reach this method.
            if (interopCallSucceeded)
            {
                return;
            }

            _log.Error($"Failed to process {callingMethod};",
                $"account ID {_accountId} not found in recorder_delegate_lib.dll.");
            // Subscribers receive the name of the public method that failed, filled in by
            // CallerMemberName, e.g. "LogDurationEvent" when called from there.
            AccountIdNotFound?.Invoke(this, callingMethod!);
        }

        /// <see cref="IMetricsRecorderInterop.RemoveAccount(int)"/>
        public override void Dispose()
        {
            // A false from RemoveAccount is reported through the same log and event as the logging
            // calls, not thrown.
            CheckForAccountId(_metricsRecorderInterop.RemoveAccount(_accountId));
        }

        /// <see cref="IMetricsRecorderInterop.SetAccessTokenForAccount"/>
        public override void SetAuthToken(string authToken)
        {
            bool interopCallSucceeded;
            try
            {
                interopCallSucceeded =
                    _metricsRecorderInterop.SetAccessTokenForAccount(_accountId, authToken);
            }
            catch (Exception e)
            {
                _log.Error($"Failed to set auth token, {e}");
                // After an exception, the event is not raised and the observable token stays
                // unchanged.
                return;
            }

            CheckForAccountId(interopCallSucceeded);

            if (interopCallSucceeded)
            {
                // Commits only after the native side accepted the token, so RecorderAuthToken
                // observers never see a value that failed to be set.
                _authToken.Commit(authToken);
            }
        }

        /// <see cref="IMetricsRecorderInterop.AddInstantEventForAccount"/>
        public override void LogInstantEvent(BattlestarEventCode eventCode, RecordDetails? recordDetails = null)
        {
            // Runs before and outside the try, so the event is counted even when the interop call
            // later fails.
            ClearcutDiagnostics.RecordEvent(eventCode);

            bool interopCallSucceeded;
            try
            {
                // Serialization sits inside the try, so a protobuf failure is logged like an
                // interop failure. Null details become an empty array with length 0.
                var bytes = recordDetails?.ToByteArray();
                bytes ??= Array.Empty<byte>();

                interopCallSucceeded =
                    _metricsRecorderInterop.AddInstantEventForAccount(_accountId, (int)eventCode, bytes, bytes.Length);
            }
            catch (Exception e)
            {
                _log.Error($"Failed to log instant event {eventCode} with details {recordDetails}, {e}");
                return;
            }

            CheckForAccountId(interopCallSucceeded);
        }

        /// <see cref="IMetricsRecorderInterop.AddDurationEventForAccount"/>
        public override void LogDurationEvent(BattlestarEventCode eventCode, long durationMillis)
        {
            ClearcutDiagnostics.RecordEvent(eventCode);

            bool interopCallSucceeded;

            try
            {
                interopCallSucceeded =
                    _metricsRecorderInterop.AddDurationEventForAccount(_accountId, (int)eventCode, durationMillis);
            }
            catch (Exception e)
            {
                _log.Error($"Failed to log duration event {eventCode} with duration {durationMillis}, {e}");
                return;
            }

            CheckForAccountId(interopCallSucceeded);
        }

        /// <see cref="IMetricsRecorderInterop.IncrementHighFrequencyEventForAccount"/>
        public override void IncrementHighFrequencyEvent(BattlestarEventCode eventCode)
        {
            ClearcutDiagnostics.RecordEvent(eventCode);

            bool interopCallSucceeded;
            try
            {
                // Each call adds exactly one, and callers cannot change that step.
                interopCallSucceeded =
                    _metricsRecorderInterop.IncrementHighFrequencyEventForAccount(_accountId, (int)eventCode, 1L);
            }
            catch (Exception e)
            {
                _log.Error($"Failed to increment high-frequency event {eventCode}, {e}");
                return;
            }

            CheckForAccountId(interopCallSucceeded);
        }

        /// <see cref="IMetricsRecorderInterop.IncrementHighFrequencyDescriptorEventForAccount"/>
        public override void IncrementHighFrequencyEventWithDescriptor(
            BattlestarEventCode eventCode, long descriptorValue)
        {
            ClearcutDiagnostics.RecordEvent(eventCode);

            bool interopCallSucceeded;
            try
            {
                // As in IncrementHighFrequencyEvent, the step is fixed at 1L, and the trailing
                // null and 0 are the same on every call.
                interopCallSucceeded = _metricsRecorderInterop.IncrementHighFrequencyDescriptorEventForAccount(
                    _accountId, (int)eventCode, descriptorValue, 1L, null, 0);
            }
            catch (Exception e)
            {
                _log.Error($"Failed to increment high-frequency event {eventCode} with descriptor ",
                    $"{descriptorValue}, {e}");
                return;
            }

            CheckForAccountId(interopCallSucceeded);
        }

        /// <see cref="IMetricsRecorderInterop.MergeSummarizedMetricForAccount"/>
        public override bool MergeSummarizedMetric(BattlestarEventCode eventCode, RecordDetails recordDetails)
        {
            ClearcutDiagnostics.RecordEvent(eventCode);
            // Unlike the other logging methods, the interop result goes back to the caller and
            // never to CheckForAccountId, so a false here raises no AccountIdNotFound.
            try
            {
                // Assert the data is actually provided.
                Require.True(recordDetails?.Statistics?.HasNumValues ?? false);
                // A null recordDetails or Statistics turns each check into Require.True(false)
                // through the ?? false fallback. If a check throws, the catch below logs it and
                // returns false.
                Require.True(recordDetails?.Statistics?.HasMean ?? false);
                Require.True(recordDetails?.Statistics?.HasScaledVariance ?? false);
                Require.NotNull(recordDetails?.Statistics?.KllSketch);

                var bytes = recordDetails.ToByteArray();
                return _metricsRecorderInterop.MergeSummarizedMetricForAccount(
                    _accountId, (int)eventCode, bytes, bytes.Length);
            }
            catch (Exception e)
            {
                _log.Error($"Failed to merge summarized metric for event {eventCode}, {e}");
                return false;
            }
        }

        /// <see cref="IMetricsRecorderInterop.IncrementSummarizedMetricForAccount"/>
        public override void IncrementSummarizedMetric(BattlestarEventCode eventCode, long metricValue,
            RecordDetails? recordDetails = null)
        {
            ClearcutDiagnostics.RecordEvent(eventCode);

            bool interopCallSucceeded;
            try
            {
                // Details are optional here too: null becomes an empty array, and metricValue
                // travels as its own argument.
                var bytes = recordDetails?.ToByteArray();
                bytes ??= Array.Empty<byte>();

                interopCallSucceeded = _metricsRecorderInterop.IncrementSummarizedMetricForAccount(
                    _accountId, (int)eventCode, metricValue, bytes, bytes.Length);
            }
            catch (Exception e)
            {
                _log.Error($"Failed to increment summarized metric for event {eventCode}, {e}");
                return;
            }

            CheckForAccountId(interopCallSucceeded);
        }
    }
}

/*
 * Tests each job of a started Recorder by reading the batch text the native side returns through
 * LastBatch. That text is a header with session, log source, cookie, tokens, test codes and
 * accounts, then one line per logged call. xUnit creates a new instance for each test and calls
 * Dispose after it, so every test gets a fresh Recorder whose batch shows log_source=77 and
 * account 1. A proxied interop covers the failure path, and direct interop calls cover the raw
 * native entry points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static Google.Play.Games.Metrics.Tests.TestNative;

namespace Google.Play.Games.Metrics.Tests
{
    /// <summary>The jobs of a started Recorder, each seen where it lands in the native stand-in.</summary>
    public class RecorderTests : IDisposable
    {
        /// <summary>
        /// Created per test instance, so no test sees another test's recorder; its invariants give
        /// the package and version that later tests check and merge over.
        /// </summary>
        private readonly Recorder _recorder =
            NewRecorder(new SessionInvariants { PackageName = "com.example", VersionCode = 1 });

        public void Dispose()
        {
            _recorder.Dispose();
        }

        [Fact]
        public void StartInitializesMergesInvariantsAndRegistersAnAccount()
        {
            Assert.Equal("com.example", _recorder.GetSessionInvariants().PackageName);
            // Start-up appears as session 1 with the recorder's log source in the header and a
            // single account 1 with no token.
            Assert.StartsWith("session=1 log_source=77 ", LastBatch());
            Assert.Contains(" accounts=1:\n", LastBatch());
        }

        [Fact]
        public void InstantEventsCarryTheirDetailsWithTheCallersMergedOver()
        {
            var code = (BattlestarEventCode)201;
            _recorder.LogInstantEvent(code);
            _recorder.LogInstantEvent(code, "com.example.app");
            // An empty package name is treated like no package: the line carries no details, as
            // the third expected line shows.
            _recorder.LogInstantEvent(code, "");
            // The caller's details are merged over a message built from the arguments, so
            // EventDescriptor 9 wins over the descriptor 5 and MetricValue 3 is kept.
            _recorder.LogInstantEventWithDescriptor(code, 5, new RecordDetails { EventDescriptor = 9, MetricValue = 3 });
            // A null details message is ignored by the merge, leaving only the metric 4.
            _recorder.LogInstantEventWithMetric(code, 4, (RecordDetails?)null);
            // Descriptor 6 stays because the caller sets none, while the caller's MetricValue 8
            // replaces the metric argument 7.
            _recorder.LogInstantEventWithDescriptorAndMetric(code, 6, 7, new RecordDetails { MetricValue = 8 });

            // Skip(1) drops the header line; the trailing empty string comes from the batch ending
            // in a newline.
            var lines = LastBatch().Split('\n').Skip(1).ToList();
            // Details are expected as the hex of the serialized message, so each line pins the
            // exact merged fields.
            string Details(RecordDetails details) => $"add_instant_event_for_account event=201 account=1 details={Hex(details)}";
            Assert.Equal(new List<string>
            {
                "add_instant_event_for_account event=201 account=1",
                Details(new RecordDetails { PackageDetails = new PackageDetails { PackageName = "com.example.app" } }),
                "add_instant_event_for_account event=201 account=1",
                Details(new RecordDetails { EventDescriptor = 9, MetricValue = 3 }),
                Details(new RecordDetails { MetricValue = 4 }),
                Details(new RecordDetails { EventDescriptor = 6, MetricValue = 8 }),
                "",
            }, lines);
        }

        [Fact]
        public void DurationEventIsLoggedForTheAccount()
        {
            _recorder.LogDurationEvent((BattlestarEventCode)202, 250);

            Assert.Contains("add_duration_event_for_account event=202 duration=250 account=1\n", LastBatch());

            // Removing account 1 on the native side makes the next duration event fail, and the
            // recorder logs the failure instead of throwing.
            new MetricsRecorderInterop().RemoveAccount(1);
            Assert.Contains("Failed to process LogDurationEvent;",
                Errors(() => _recorder.LogDurationEvent((BattlestarEventCode)202, 250)));
        }

        [Fact]
        public void HighFrequencyEventsCountOneStepEach()
        {
            // Both calls send a step of 1; the descriptor variant goes to its own native entry
            // point.
            _recorder.IncrementHighFrequencyEvent((BattlestarEventCode)203);
            _recorder.IncrementHighFrequencyEventWithDescriptor((BattlestarEventCode)203, 12);

            Assert.Contains("increment_high_frequency_event_for_account event=203 step=1 account=1\n" +
                "increment_high_frequency_descriptor_event_for_account event=203 descriptor=12 step=1 account=1\n",
                LastBatch());
        }

        [Fact]
        public void SummarizedMetricsNeedCompleteStatistics()
        {
            // A summarized metric is accepted only when NumValues, Mean, ScaledVariance and a
            // KllSketch are all present.
            var complete = new Statistics { NumValues = 3, Mean = 2.5, ScaledVariance = 0.5, KllSketch = new KllSketch() };
            var details = new RecordDetails { Statistics = complete };
            Assert.True(_recorder.MergeSummarizedMetric((BattlestarEventCode)204, details));
            // The increment carries the raw metric value and no details.
            _recorder.IncrementSummarizedMetric((BattlestarEventCode)204, 42);

            Assert.Contains($"merge_summarized_metric_for_account event=204 account=1 details={Hex(details)}\n" +
                "increment_summarized_metric_for_account event=204 metric=42 account=1\n", LastBatch());

            // Each entry lacks exactly one of the four required parts, in order: NumValues, Mean,
            // ScaledVariance, KllSketch.
            var incomplete = new[]
            {
                new Statistics { Mean = 2.5, ScaledVariance = 0.5, KllSketch = new KllSketch() },
                new Statistics { NumValues = 3, ScaledVariance = 0.5, KllSketch = new KllSketch() },
                new Statistics { NumValues = 3, Mean = 2.5, KllSketch = new KllSketch() },
                new Statistics { NumValues = 3, Mean = 2.5, ScaledVariance = 0.5 },
            };
            foreach (var statistics in incomplete)
            {
                Assert.False(_recorder.MergeSummarizedMetric((BattlestarEventCode)205,
                    new RecordDetails { Statistics = statistics }));
            }

            // Details without any Statistics are refused too, and none of the refused merges reach
            // the native side.
            Assert.False(_recorder.MergeSummarizedMetric((BattlestarEventCode)205, new RecordDetails()));
            Assert.DoesNotContain("event=205", LastBatch());
        }

        [Fact]
        public void SummarizedMetricThatThrowsReportsNoLostAccount()
        {
            // The interop is a transparent proxy, so every interface call goes through
            // ThrowingInterop.Invoke. AddAccount is the one call that returns normally, with 1.
            var logger = new RecorderLoggerImpl((IMetricsRecorderInterop)new ThrowingInterop().GetTransparentProxy());
            var lost = new List<string>();
            logger.AccountIdNotFound += (_, method) => lost.Add(method);

            // A native exception here is logged as an error and is not taken for a lost account,
            // so AccountIdNotFound never fires.
            var errors = Errors(() => logger.IncrementSummarizedMetric((BattlestarEventCode)208, 1));

            Assert.Contains("Failed to increment summarized metric for event 208", errors);
            Assert.Empty(lost);
        }

        /// <summary>A native library whose calls throw, but for AddAccount.</summary>
        private sealed class ThrowingInterop : RealProxy
        {
            public ThrowingInterop() : base(typeof(IMetricsRecorderInterop))
            {
            }

            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                // A ReturnMessage with a value makes the call return 1 with no out arguments; the
                // exception overload makes the proxied call throw instead.
                return call.MethodName == nameof(IMetricsRecorderInterop.AddAccount)
                    ? new ReturnMessage(1, null, 0, call.LogicalCallContext, call)
                    : new ReturnMessage(new InvalidOperationException("native failure"), call);
            }
        }

        [Fact]
        public async Task AuthTokenReachesTheAccountAndItsObservers()
        {
            using var cts = new CancellationTokenSource();
            // The observable yields its current value first, which is an empty string before any
            // token is set.
            var tokens = _recorder.RecorderAuthToken.LatestChangesAsync(cts.Token).GetAsyncEnumerator();
            Assert.True(await tokens.MoveNextAsync());
            Assert.Equal("", tokens.Current);

            // One call both commits the token to the observable and sets it on the native account,
            // as the next assertions show.
            _recorder.SetAuthToken("token-1");

            Assert.True(await tokens.MoveNextAsync());
            Assert.Equal("token-1", tokens.Current);
            Assert.Contains(" accounts=1:token-1\n", LastBatch());
        }

        [Fact]
        public void MergedSessionInvariantsReplaceOnlyTheFieldsTheySet()
        {
            // Only VersionCode is set in the merged message, so the PackageName from construction
            // survives.
            _recorder.MergeSessionInvariants(new SessionInvariants { VersionCode = 2 });

            var invariants = _recorder.GetSessionInvariants();
            Assert.Equal("com.example", invariants.PackageName);
            Assert.Equal(2, invariants.VersionCode);
        }

        [Fact]
        public async Task GlobalStateStreamYieldsEachNewDistinctStateAndEndsAtShutdown()
        {
            // A random country guarantees the merge changes the state, even if earlier tests in
            // the process left a state behind.
            var country = Guid.NewGuid().ToString();
            var states = _recorder.LatestMergedGlobalStateAsync(CancellationToken.None).GetAsyncEnumerator();
            Assert.True(await states.MoveNextAsync());
            Assert.Equal(_recorder.GetGlobalState(), states.Current);

            _recorder.MergeGlobalState(new GlobalState { SignedIn = true, CountryCode = country });
            Assert.True(await states.MoveNextAsync());
            var expected = new GlobalState { SignedIn = true, CountryCode = country };
            Assert.Equal(expected, states.Current);
            Assert.Equal(expected, _recorder.GetGlobalState());

            // SignedIn is already true, so the merged state is unchanged and nothing new is
            // yielded; the pending move stays open once the watchers are idle.
            _recorder.MergeGlobalState(new GlobalState { SignedIn = true });
            var next = states.MoveNextAsync();
            Assert.True(await ((IRecorderStateTestInterface)_recorder).WaitUntilIdleAsync());
            Assert.False(next.IsCompleted);

            // Disposing the recorder ends the stream, so the pending MoveNextAsync completes with
            // false.
            _recorder.Dispose();
            Assert.False(await next);
        }

        [Fact]
        public void CookieAndKeyedExperimentTokensAreSetAndCleared()
        {
            _recorder.SetZwiebackCookie("cookie-1");
            _recorder.SetExperimentToken(5, new byte[] { 1, 2 });
            _recorder.SetExperimentToken(6, new byte[] { 3 });
            // Clearing key 5 leaves only key 6 in the keyed list, with its bytes written in hex.
            _recorder.ClearExperimentToken(5);

            Assert.Contains(" cookie=cookie-1 ", LastBatch());
            Assert.Contains(" keyed=6:03 ", LastBatch());
        }

        [Fact]
        public void TestCodesAreKeptInOrder()
        {
            _recorder.AddTestCode(41);
            _recorder.AddTestCode(42);

            // Test codes come back in the order they were added and appear comma-separated in the
            // batch header.
            Assert.Equal(new List<int> { 41, 42 }, _recorder.GetTestCodes());
            Assert.Contains(" test_codes=41,42 ", LastBatch());
        }

        [Fact]
        public void NewSessionStartsANewBatch()
        {
            _recorder.LogDurationEvent((BattlestarEventCode)206, 1);
            // A new session replaces the batch, so the duration event logged before it is gone and
            // the session counter reads 2.
            _recorder.StartNewSession();

            Assert.StartsWith("session=2 ", LastBatch());
            Assert.DoesNotContain("event=206", LastBatch());
        }

        [Fact]
        public async Task WaitUntilIdleReturnsOnceTheStateWatchersCaughtUp()
        {
            var country = Guid.NewGuid().ToString();
            var seen = new List<GlobalState?>();
            using var cts = new CancellationTokenSource();
            var states = _recorder.LatestMergedGlobalStateAsync(cts.Token).GetAsyncEnumerator();
            Assert.True(await states.MoveNextAsync());
            // The watcher consumes on another task so the test can wait for idleness meanwhile;
            // idle implies it has already read the newest state.
            var watcher = Task.Run(async () =>
            {
                while (await states.MoveNextAsync())
                {
                    seen.Add(states.Current);
                }
            });

            _recorder.MergeGlobalState(new GlobalState { CountryCode = country });

            Assert.True(await ((IRecorderStateTestInterface)_recorder).WaitUntilIdleAsync());
            Assert.Equal(country, seen.Last()?.CountryCode);
            // Cancelling the token ends the enumeration so the watcher task can finish.
            cts.Cancel();
            await watcher;
        }

        [Fact]
        public void DirectNativeCallsReachTheRecorder()
        {
            // These calls go straight to the native entry points without the Recorder; the
            // account-free ones log lines with no account.
            var interop = new MetricsRecorderInterop();
            byte[] details = { 1, 2 };
            interop.AddInstantEvent(1);
            interop.AddInstantEventWithDescriptor(2, 20);
            interop.AddInstantEventWithMetric(3, 30);
            interop.AddInstantEventWithSerializedDetails(4, details, 2);
            interop.AddInstantEventWithDescriptorAndSerializedDetails(5, 50, details, 2);
            interop.AddInstantEventWithMetricAndSerializedDetails(6, 60, details, 2);
            interop.AddInstantEventWithPackageName(7, "p");
            interop.AddInstantEventWithPackageDetails(8, "p", "1.0", 10);
            interop.AddInstantEventWithDescriptorAndPackageName(9, 90, "p");
            interop.AddInstantEventWithDescriptorAndPackageDetails(10, 100, "p", "1.0", 10);
            interop.AddInstantEventWithMetricAndPackageName(11, 110, "p");
            interop.AddInstantEventWithMetricAndPackageDetails(12, 120, "p", "1.0", 10);
            interop.IncrementHighFrequencyEvent(13);
            interop.IncrementHighFrequencyEventStep(14, 3);
            interop.IncrementHighFrequencyDescriptorEvent(15, 150);
            interop.IncrementHighFrequencyDescriptorEventStep(16, 160, 3);
            interop.IncrementHistogramMetric(17, 170);
            Assert.True(interop.MergeSummarizedMetric(18, details, 2));
            interop.AddDurationEvent(19, 190);
            // The new account gets id 2, after the Recorder's account 1, as the header
            // accounts=1:,2: shows.
            int account = interop.AddAccount();
            Assert.True(interop.IncrementHistogramMetricForAccount(account, 20, 200, details, 2));
            // Start returns a handle that End consumes; a successful end logs an
            // end_duration_event line with the measured time.
            Assert.True(interop.EndDurationEvent(interop.StartDurationEvent(21)));
            Assert.True(interop.EndDurationEventForAccount(account, interop.StartDurationEventForAccount(account, 22)));
            ulong cancelled = interop.StartDurationEvent(23);
            Assert.True(interop.CancelDurationEvent(cancelled));
            // A cancelled handle can't be ended afterwards, and cancelled durations leave no line
            // in the batch.
            Assert.False(interop.EndDurationEvent(cancelled));
            ulong cancelledForAccount = interop.StartDurationEventForAccount(account, 24);
            // Cancelling through account 1 fails for a handle started on account 2; the right
            // account succeeds.
            Assert.False(interop.CancelDurationEventForAccount(1, cancelledForAccount));
            Assert.True(interop.CancelDurationEventForAccount(account, cancelledForAccount));
            interop.SetOauthToken("oauth-1");
            interop.SetExperimentToken(new byte[] { 0xab }, 1);

            // Measured durations vary from run to run, so they are replaced by N before the batch
            // is compared.
            var batch = Regex.Replace(LastBatch(), @"(?<=^end_duration_event.* duration=)\d+", "N", RegexOptions.Multiline);
            Assert.Equal(
                "session=1 log_source=77 cookie= oauth=oauth-1 experiment=ab keyed= test_codes= accounts=1:,2:\n" +
                "add_instant_event event=1\n" +
                "add_instant_event_with_descriptor event=2 descriptor=20\n" +
                "add_instant_event_with_metric event=3 metric=30\n" +
                "add_instant_event_with_serialized_details event=4 details=0102\n" +
                "add_instant_event_with_descriptor_and_serialized_details event=5 descriptor=50 details=0102\n" +
                "add_instant_event_with_metric_and_serialized_details event=6 metric=60 details=0102\n" +
                "add_instant_event_with_package_name event=7 package=p\n" +
                "add_instant_event_with_package_details event=8 package=p version=1.0 version_code=10\n" +
                "add_instant_event_with_descriptor_and_package_name event=9 descriptor=90 package=p\n" +
                "add_instant_event_with_descriptor_and_package_details event=10 descriptor=100 package=p version=1.0 version_code=10\n" +
                "add_instant_event_with_metric_and_package_name event=11 metric=110 package=p\n" +
                "add_instant_event_with_metric_and_package_details event=12 metric=120 package=p version=1.0 version_code=10\n" +
                "increment_high_frequency_event event=13\n" +
                "increment_high_frequency_event_step event=14 step=3\n" +
                "increment_high_frequency_descriptor_event event=15 descriptor=150\n" +
                "increment_high_frequency_descriptor_event_step event=16 descriptor=160 step=3\n" +
                "increment_histogram_metric event=17 metric=170\n" +
                "merge_summarized_metric event=18 details=0102\n" +
                "add_duration_event event=19 duration=190\n" +
                "increment_histogram_metric_for_account event=20 metric=200 account=2 details=0102\n" +
                "end_duration_event event=21 duration=N\n" +
                "end_duration_event_for_account event=22 duration=N account=2\n", batch);

            // Clearing empties the experiment field in the header.
            interop.ClearExperimentToken();
            Assert.Contains(" experiment= ", LastBatch());
        }

        [Fact]
        public void DiagnosticsCountEachLoggedEventCode()
        {
            var before = DateTime.UtcNow;
            _recorder.LogInstantEvent((BattlestarEventCode)207);
            _recorder.IncrementHighFrequencyEvent((BattlestarEventCode)207);

            // Single also checks that code 207 has exactly one entry, which counts both the
            // instant and the high-frequency call.
            var stats = ClearcutDiagnostics.GetStats().Single(s => s.EventCode == (BattlestarEventCode)207);
            Assert.Equal(2, stats.Count);
            // The time is checked against UTC bounds taken around the two calls.
            Assert.InRange(stats.LastLoggedTime, before, DateTime.UtcNow);
        }
    }
}

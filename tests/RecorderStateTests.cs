/*
 * Checks the lifecycle of a RecorderState through the batch text the native side reports. The
 * tests cover one account per Recorder, logger calls after the state is disposed, and shutdown by
 * the Recorder that created the state.
 */
using System.Collections.Generic;
using Google.Hpe.Shared.V1;
using Xunit;
using static Google.Play.Games.Metrics.Tests.TestNative;

namespace Google.Play.Games.Metrics.Tests
{
    /// <summary>Starting and shutting down the native recorder, and loggers that outlive it.</summary>
    public class RecorderStateTests
    {
        [Fact]
        public void ZeroLogSourceIsLoggedAndInitializationGoesOn()
        {
            Recorder? recorder = null;
            // A zero log source is reported as an error, but start-up continues; the batch still
            // shows session 1 with log_source=0 and one account.
            var errors = Errors(() => recorder = new Recorder(Folder, 0, new BattlestarClientInfo(), new SessionInvariants()));
            using (recorder)
            {
                Assert.Contains("Attempting to create Metrics Recorder without specifying LogSource.", errors);
                Assert.StartsWith("session=1 log_source=0 ", LastBatch());
                Assert.Contains(" accounts=1:\n", LastBatch());
            }
        }

        [Fact]
        public void LoggerRaisesAccountIdNotFoundOnceTheNativeRecorderForgetsItsAccount()
        {
            var state = NewState();
            var logger = state.CreateRecorderLogger();
            var lost = new List<string>();
            logger.AccountIdNotFound += (_, method) => lost.Add(method);
            logger.LogInstantEvent((BattlestarEventCode)401);
            Assert.Empty(lost);

            // After the state is disposed, every later logger call, including Dispose, raises
            // AccountIdNotFound with the calling method's name.
            state.Dispose();
            logger.LogInstantEvent((BattlestarEventCode)401);
            logger.IncrementHighFrequencyEventWithDescriptor((BattlestarEventCode)401, 1);
            logger.SetAuthToken("token");
            logger.Dispose();

            Assert.Equal(new[] { "LogInstantEvent", "IncrementHighFrequencyEventWithDescriptor", "SetAuthToken", "Dispose" }, lost);
        }

        [Fact]
        public void RecordersOnOneStateEachHaveAnAccountThatDisposeRemoves()
        {
            var state = NewState();
            var first = new Recorder(state);
            var second = new Recorder(state);
            // Accounts are listed as id:token pairs separated by commas; each Recorder on the
            // state adds one, numbered 1 then 2, with no token yet.
            Assert.Contains(" accounts=1:,2:\n", LastBatch());

            first.Dispose();
            Assert.Contains(" accounts=2:\n", LastBatch());

            second.Dispose();
            // Once disposed, the state hands out a NoOpRecorder instead of a live logger.
            state.Dispose();
            Assert.IsType<NoOpRecorder>(state.CreateRecorderLogger());
        }

        [Fact]
        public void TheRecorderThatCreatedItsStateShutsTheNativeRecorderDown()
        {
            var recorder = NewRecorder();
            var errors = Errors(() =>
            {
                // Disposing the recorder that created its state frees the native library and
                // leaves no accounts. Later calls log a shutdown error instead of throwing.
                recorder.Dispose();
                recorder.AddTestCode(1);
                recorder.StartNewSession();
            });

            Assert.Contains(" accounts=\n", LastBatch());
            Assert.Contains("Freed recorder lib HModule after 1 calls", errors);
            Assert.Contains("Recorder has been shutdown. Failed to call AddTestCode", errors);
            Assert.Contains("Recorder has been shutdown. Failed to call StartNewSession", errors);
            Assert.Empty(recorder.GetTestCodes());
        }
    }
}

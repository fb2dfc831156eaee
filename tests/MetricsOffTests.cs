/*
 * Checks the two ways a recorder ends up logging nothing: a native library path that does not
 * exist, and a Recorder built over NoOpRecorderState. Each test asserts that no codes, stats or
 * events appear. Where calls go to an uninitialized state, the test also checks the error text
 * returned by Errors.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Shared.V1;
using Xunit;
using static Google.Play.Games.Metrics.Tests.TestNative;

namespace Google.Play.Games.Metrics.Tests
{
    /// <summary>Recorders that log nothing: metrics switched off, or no native library found.</summary>
    public class MetricsOffTests
    {
        [Fact]
        public void MissingNativeLibraryLeavesTheStateUninitialized()
        {
            RecorderState? state = null;
            var errors = Errors(() =>
            {
                // The folder is absent on purpose. Creation reports the missing library, and every
                // later call reports the state as uninitialized instead of throwing.
                state = RecorderState.Create(Path.Combine(Folder, "missing"), LogSource, new BattlestarClientInfo(),
                    new SessionInvariants());
                Assert.IsType<NoOpRecorder>(state.CreateRecorderLogger());
                state.AddTestCode(1);
                state.SetZwiebackCookie("cookie");
            });

            Assert.Contains("Couldn't find Metrics Recorder DLL at", errors);
            Assert.Contains("Recorder has not yet been initialized. Failed to create RecorderLogger.", errors);
            Assert.Contains("Recorder has not yet been initialized. Failed to call AddTestCode", errors);
            Assert.Contains("Recorder has not yet been initialized. Failed to call SetZwiebackCookie", errors);
            Assert.Empty(state!.GetTestCodes());
        }

        [Fact]
        public async Task SwitchedOffMetricsDoNothing()
        {
            using var recorder = new Recorder(new NoOpRecorderState());
            recorder.SetAuthToken("token");
            recorder.AddTestCode(1);
            recorder.LogInstantEvent((BattlestarEventCode)501);

            Assert.Empty(recorder.GetTestCodes());
            Assert.DoesNotContain(ClearcutDiagnostics.GetStats(), stats => stats.EventCode == (BattlestarEventCode)501);
            var tokens = recorder.RecorderAuthToken.LatestChangesAsync(CancellationToken.None).GetAsyncEnumerator();
            Assert.True(await tokens.MoveNextAsync());
            // Even when switched off, the token observable yields its initial empty string.
            Assert.Equal("", tokens.Current);
            Assert.True(await ((IRecorderStateTestInterface)recorder).WaitUntilIdleAsync());
            // A recorder over the no-op state reports idle, while a bare NoOpRecorder returns
            // false.
            Assert.False(await ((IRecorderStateTestInterface)new NoOpRecorder()).WaitUntilIdleAsync());
        }
    }
}

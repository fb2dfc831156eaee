/*
 * Builds a Recorder over the native library in a "native" folder beside the executable, logs an
 * instant event, a duration event and two high-frequency increments, and merges new session
 * invariants and global state. It then prints what comes back: the merged invariants and state,
 * the per-code counts from ClearcutDiagnostics, and the last batch text read from the native side.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Metrics;

// Records a few events through the native recorder stand-in and prints what reached it.
internal static class Program
{
    private static void Main()
    {
        // Resolved against the executable's base directory rather than the working directory, so
        // the library is found wherever the program is started from.
        string nativeFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "native");
        // The using declaration disposes the recorder at the end of Main, after the last batch has
        // been read and printed.
        using var recorder = new Recorder(nativeFolder, 1234, new BattlestarClientInfo(),
            new SessionInvariants { PackageName = "com.example.game" });

        recorder.SetAuthToken("example-token");
        recorder.LogInstantEvent((BattlestarEventCode)101, "com.example.game");
        recorder.LogDurationEvent((BattlestarEventCode)102, 250);
        recorder.IncrementHighFrequencyEvent((BattlestarEventCode)103);
        recorder.IncrementHighFrequencyEvent((BattlestarEventCode)103);

        // Only VersionCode is set here, so the PackageName given to the constructor survives the
        // merge, as the first printed line shows.
        recorder.MergeSessionInvariants(new SessionInvariants { VersionCode = 7 });
        recorder.MergeGlobalState(new GlobalState { SignedIn = true, CountryCode = "CH" });
        SessionInvariants invariants = recorder.GetSessionInvariants();
        GlobalState state = recorder.GetGlobalState();
        Console.WriteLine($"Session invariants: package {invariants.PackageName}, version {invariants.VersionCode}");
        Console.WriteLine($"Global state: signed in {state.SignedIn}, country {state.CountryCode}");

        foreach (var stats in ClearcutDiagnostics.GetStats())
        {
            Console.WriteLine($"Event {(int)stats.EventCode}: logged {stats.Count} times, last at {stats.LastLoggedTime:O}");
        }

        Console.Write(LastBatch());
    }

    // Its own method, so that Mono resolves the native call after the Recorder has loaded the library.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string LastBatch()
    {
        var text = new StringBuilder(4096);
        new MetricsRecorderInterop().GetLastBatchDebugString(text, text.Capacity);
        return text.ToString();
    }
}

using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Google.Hpe.Shared.V1;

namespace Google.Play.Games.Metrics.Tests
{
    /// <summary>The native recorder stand-in that the build puts in native/, and what reached it.</summary>
    internal static class TestNative
    {
        internal const int LogSource = 77;

        /// <summary>In the test's output folder: xunit runs a shadow copy of the assemblies.</summary>
        internal static readonly string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "native");

        internal static Recorder NewRecorder(SessionInvariants? initial = null)
        {
            return new Recorder(Folder, LogSource, new BattlestarClientInfo(), initial ?? new SessionInvariants());
        }

        internal static RecorderState NewState()
        {
            return RecorderState.Create(Folder, LogSource, new BattlestarClientInfo(), new SessionInvariants());
        }

        /// <summary>
        /// Not inlined, so that Mono resolves the native call only once a recorder has loaded the library.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string LastBatch()
        {
            var text = new StringBuilder(8192);
            new MetricsRecorderInterop().GetLastBatchDebugString(text, text.Capacity);
            return text.ToString();
        }

        internal static string Hex(Google.Protobuf.IMessage message)
        {
            return string.Concat(Google.Protobuf.MessageExtensions.ToByteArray(message).Select(b => b.ToString("x2")));
        }

        /// <summary>What the library logged while the action ran.</summary>
        internal static string Errors(Action action)
        {
            var original = Console.Error;
            var captured = new StringWriter();
            Console.SetError(captured);
            try
            {
                action();
            }
            finally
            {
                Console.SetError(original);
            }

            return captured.ToString();
        }
    }
}

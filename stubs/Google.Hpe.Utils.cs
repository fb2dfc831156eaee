// Stand-in for the shared utility library Google.Hpe.Utils, which is not available here: the
// members the library calls.
using System;
using System.Threading;

namespace Google.Hpe.Utils
{
    public static class Require
    {
        public static T NotNull<T>(T? value) where T : class
        {
            return value ?? throw new ArgumentNullException(nameof(value));
        }

        public static void True(bool condition)
        {
            if (!condition)
            {
                throw new ArgumentException("Required condition is false");
            }
        }
    }

    /// <summary>Holds an object's monitor until disposed.</summary>
    public readonly struct Lock : IDisposable
    {
        private readonly object _target;

        private Lock(object target)
        {
            _target = target;
            Monitor.Enter(target);
        }

        public static Lock On(object target)
        {
            return new Lock(target);
        }

        public void Dispose()
        {
            Monitor.Exit(_target);
        }
    }

    /// <summary>An int whose reads and writes are seen by every thread.</summary>
    public struct AtomicInteger
    {
        private int _value;

        public int Value
        {
            get => Volatile.Read(ref _value);
            set => Volatile.Write(ref _value, value);
        }
    }

    /// <summary>A token cancelled when either of two tokens is.</summary>
    public sealed class LinkedCancellationToken
    {
        private readonly CancellationTokenSource _source;

        private LinkedCancellationToken(CancellationTokenSource source)
        {
            _source = source;
        }

        public static LinkedCancellationToken Create(CancellationToken first, CancellationToken second)
        {
            return new LinkedCancellationToken(CancellationTokenSource.CreateLinkedTokenSource(first, second));
        }

        public static implicit operator CancellationToken(LinkedCancellationToken linked)
        {
            return linked._source.Token;
        }
    }
}

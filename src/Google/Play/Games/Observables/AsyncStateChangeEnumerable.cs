using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.Observables
{
    /// <summary>
    /// Yields the current value, then after each commit the newest value when it differs from the
    /// last one yielded; commits made while the consumer is busy fold into one. Ends when its token
    /// is cancelled.
    /// </summary>
    public sealed class AsyncStateChangeEnumerable<T> : IAsyncEnumerable<T>
    {
        private readonly Func<T> _current;
        private readonly Func<Task> _nextCommit;
        private readonly List<ChangeWaiter> _waiters;
        private readonly CancellationToken _ct;

        internal AsyncStateChangeEnumerable(Func<T> current, Func<Task> nextCommit,
            List<ChangeWaiter> waiters, CancellationToken ct)
        {
            _current = current;
            _nextCommit = nextCommit;
            _waiters = waiters;
            _ct = ct;
        }

        public IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken = default)
        {
            return EnumerateAsync().GetAsyncEnumerator(cancellationToken);
        }

        private async IAsyncEnumerable<T> EnumerateAsync()
        {
            var waiter = new ChangeWaiter();
            lock (_waiters)
            {
                _waiters.Add(waiter);
            }

            try
            {
                var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                using (_ct.Register(() => cancelled.TrySetResult(true)))
                {
                    var hasLast = false;
                    T last = default!;
                    while (!_ct.IsCancellationRequested)
                    {
                        // Taken before the value, so a commit in between wakes the wait at once.
                        var nextCommit = _nextCommit();
                        var value = _current();
                        if (!hasLast || !EqualityComparer<T>.Default.Equals(value, last))
                        {
                            hasLast = true;
                            last = value;
                            yield return value;
                        }

                        waiter.AwaitedCommit = nextCommit;
                        await Task.WhenAny(nextCommit, cancelled.Task);
                        waiter.AwaitedCommit = null;
                    }
                }
            }
            finally
            {
                lock (_waiters)
                {
                    _waiters.Remove(waiter);
                }
            }
        }
    }

    /// <summary>The commit an enumeration waits for, or null while it works or yields.</summary>
    internal sealed class ChangeWaiter
    {
        internal volatile Task? AwaitedCommit;
    }
}

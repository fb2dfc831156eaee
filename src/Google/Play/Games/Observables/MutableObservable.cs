/*
 * Keeps one value under a lock and hands out enumerations of its changes. Each Commit swaps in a
 * fresh pending task and then completes the old one, so every enumeration waiting on that task
 * wakes and re-reads the value. All enumerations share one waiter list, which lets tests ask
 * whether each of them is parked on the newest commit. Outside callers get the read-only view,
 * which can only enumerate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.Observables
{
    /// <summary>A value whose commits wake every enumeration of its changes.</summary>
    public sealed class MutableObservable<T> : IAsyncObservableTestInterface<T>
    {
        /// <summary>
        /// How long WaitUntilIdleAsync keeps polling before it gives up and returns false.
        /// </summary>
        private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(5);

        private readonly object _lock = new object();
        private readonly List<ChangeWaiter> _waiters = new List<ChangeWaiter>();
        private T _value;
        /// <summary>
        /// Always pending: Commit replaces it before completing the old one, so a reader that takes
        /// it after a commit waits for the next commit.
        /// </summary>
        private TaskCompletionSource<bool> _nextCommit = NewCommit();

        public MutableObservable(T initial)
        {
            _value = initial;
            AsStateObservable = new ReadOnlyView(this);
        }

        public IStateObservable<T> AsStateObservable { get; }

        public IAsyncObservableTestInterface<T> ForTests => this;

        /// <summary>Stores the value and wakes the enumerations, even when it equals the old one.</summary>
        public void Commit(T value)
        {
            TaskCompletionSource<bool> committed;
            lock (_lock)
            {
                _value = value;
                committed = _nextCommit;
                _nextCommit = NewCommit();
            }

            // Completed after the lock is released, and with asynchronous continuations, so woken
            // enumerations never run inside this call.
            committed.SetResult(true);
        }

        public AsyncStateChangeEnumerable<T> LatestChangesAsync(CancellationToken ct)
        {
            return LatestChangesOfAsync(value => value, ct);
        }

        public AsyncStateChangeEnumerable<TOut> LatestChangesOfAsync<TOut>(Func<T, TOut> selector,
            CancellationToken ct)
        {
            // Enumerations of a selected part register in the same waiter list as whole-value
            // ones, so idleness covers all of them.
            return new AsyncStateChangeEnumerable<TOut>(() => selector(Read()), NextCommit, _waiters, ct);
        }

        public async Task<bool> WaitUntilIdleAsync()
        {
            var deadline = DateTime.UtcNow + IdleTimeout;
            while (!IsIdle())
            {
                if (DateTime.UtcNow >= deadline)
                {
                    return false;
                }

                await Task.Delay(10);
            }

            return true;
        }

        private bool IsIdle()
        {
            lock (_waiters)
            {
                // Idle means every registered enumeration waits on a commit that has not
                // completed. One that is working or yielding (null) or still holds a completed
                // commit counts as busy. With no enumerations at all, All returns true.
                return _waiters.All(waiter => waiter.AwaitedCommit is { IsCompleted: false });
            }
        }

        private T Read()
        {
            lock (_lock)
            {
                return _value;
            }
        }

        private Task NextCommit()
        {
            lock (_lock)
            {
                return _nextCommit.Task;
            }
        }

        private static TaskCompletionSource<bool> NewCommit()
        {
            return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private sealed class ReadOnlyView : IStateObservable<T>
        {
            private readonly MutableObservable<T> _observable;

            internal ReadOnlyView(MutableObservable<T> observable)
            {
                _observable = observable;
            }

            public AsyncStateChangeEnumerable<T> LatestChangesAsync(CancellationToken ct)
            {
                return _observable.LatestChangesAsync(ct);
            }
        }
    }
}

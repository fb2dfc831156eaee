using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.Observables
{
    /// <summary>A value that can be watched but not changed.</summary>
    public interface IStateObservable<T>
    {
        /// <see cref="AsyncStateChangeEnumerable{T}"/>
        AsyncStateChangeEnumerable<T> LatestChangesAsync(CancellationToken ct);
    }

    /// <summary>Lets tests wait until the watchers of an observable have caught up.</summary>
    public interface IAsyncObservableTestInterface<T>
    {
        /// <returns>Whether every live enumeration took in the newest commit and waits for the
        /// next one within a fixed timeout.</returns>
        Task<bool> WaitUntilIdleAsync();
    }
}

/*
 * Exercises MutableObservable's change enumeration: folding of commits made while the consumer is
 * busy, skipping of repeated values, and what WaitUntilIdleAsync reports.
 */
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Observables;
using Xunit;

namespace Google.Play.Games.Metrics.Tests
{
    public class ObservablesTests
    {
        [Fact]
        public async Task YieldsTheCurrentValueThenTheNewestDistinctCommit()
        {
            var observable = new MutableObservable<int>(1);
            var values = observable.LatestChangesAsync(CancellationToken.None).GetAsyncEnumerator();
            Assert.True(await values.MoveNextAsync());
            Assert.Equal(1, values.Current);

            // Both commits come while the consumer is busy, and fold into the newest.
            observable.Commit(2);
            observable.Commit(3);
            Assert.True(await values.MoveNextAsync());
            Assert.Equal(3, values.Current);

            // A commit equal to the last yielded value wakes the enumeration, which finds no
            // change and parks again. The pending MoveNextAsync therefore stays incomplete while
            // the observable counts as idle.
            observable.Commit(3);
            var next = values.MoveNextAsync();
            Assert.True(await observable.ForTests.WaitUntilIdleAsync());
            Assert.False(next.IsCompleted);

            observable.Commit(4);
            Assert.True(await next);
            Assert.Equal(4, values.Current);
        }

        [Fact]
        public async Task IsNotIdleWhileAnEnumerationHasNotTakenInTheNewestCommit()
        {
            var observable = new MutableObservable<string>("a");
            var values = observable.LatestChangesAsync(CancellationToken.None).GetAsyncEnumerator();
            Assert.True(await values.MoveNextAsync());
            observable.Commit("b");

            // After yielding "a", the enumeration waits on no commit until MoveNextAsync is called
            // again, so idleness is never reached and the wait times out.
            Assert.False(await observable.ForTests.WaitUntilIdleAsync());
        }
    }
}

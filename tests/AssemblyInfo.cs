using Xunit;

// The native recorder's state is process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

using Xunit;

// The cache keeps its state in statics: every test runs in one process, one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

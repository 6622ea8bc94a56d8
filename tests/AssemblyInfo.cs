using Xunit;

// The game keeps its tables, its world and its text table in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

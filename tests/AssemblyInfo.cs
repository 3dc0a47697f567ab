using Xunit;

// The service, its tasks and its program folder are process-wide: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

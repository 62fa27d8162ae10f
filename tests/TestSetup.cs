using Xunit;

// The parts keep their state in static fields and share one AppData folder, so the tests run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

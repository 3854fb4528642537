using Xunit;

// The stand-in engine is one process-wide scene, so tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

using Xunit;

// The parts keep process-wide state (UndoManager.Instance, the factories' containers, the current
// directory that the project manager sets), so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The domain-event bus is static: tests that add units must not run side by side.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Tests that create forms must not run side by side.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

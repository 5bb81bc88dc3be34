// The pages share MAUI's process-wide dispatcher and preferences, so the test classes run one at a time,
// each setting the host pieces it needs.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

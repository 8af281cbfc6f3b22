// The worker listens on one loopback port, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

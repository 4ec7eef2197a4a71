using Xunit;

// The tests start services on fixed loopback ports and change process-wide settings: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

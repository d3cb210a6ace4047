using Xunit;

// The tests share the user's certificate store, the registry, the SoftHSM token and port 4668.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

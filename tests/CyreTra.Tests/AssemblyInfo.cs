using Xunit;

// The plug-in keeps process-wide state (the storage root, the DI container, the host stand-in's
// documents), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

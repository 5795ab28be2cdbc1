using Xunit;

// The service tests share the machine's registry and one running service.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

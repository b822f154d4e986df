using Xunit;

// Analytics, Log and the settings are process-wide statics of the program: test classes run one after
// the other so one class's events never reach another's endpoint.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

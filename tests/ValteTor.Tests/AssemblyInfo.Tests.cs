using Xunit;

// The worlds these tests build share process-wide caches (creature lists, block registries) that
// the program fills from one thread at a time, so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

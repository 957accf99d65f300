using Xunit;

// The engine stand-in keeps static state (scenes, time, PlayerPrefs): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

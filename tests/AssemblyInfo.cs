// The plug-in keeps its state in static members and in files beside the assembly, so tests run
// one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

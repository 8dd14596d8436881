// The services share one directory, one simulation engine and the VIRTUAL_SYSTEMS variable.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

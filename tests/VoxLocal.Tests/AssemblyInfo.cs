// Some tests point the program at test servers and folders through environment variables.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

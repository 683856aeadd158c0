using Xunit;

// One host for the whole run: every test shares one world, so they run one after another.
[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly, DisableTestParallelization = true)]

using Xunit;

// The WinForms tests share one UI thread and the stand-ins, so tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

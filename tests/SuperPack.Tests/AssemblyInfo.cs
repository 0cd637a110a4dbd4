// The pages' statics (UpgradeGate, AppDialog.TestAnswer, store factories) are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The Revit stand-in keeps host-wide state (the session, schemas, the ribbon), as the host does, so
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

using Xunit;

// The engine, game and Photon stand-ins keep their state in statics, as the real ones do:
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

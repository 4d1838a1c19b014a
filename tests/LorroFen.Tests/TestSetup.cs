// The Revit stand-in keeps host-wide state (the session, schemas, the ribbon), as the host does, so
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorroFen.Tests
{
    /// <summary>The add-in's container, started once for the run as Application.OnStartup starts it.</summary>
    internal static class TestHost
    {
        private static readonly object Gate = new();
        private static bool _started;

        public static T Get<T>() where T : class
        {
            lock (Gate)
            {
                if (!_started) Host.Start();
                _started = true;
            }
            return Host.GetService<T>();
        }
    }
}

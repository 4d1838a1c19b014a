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
                if (!_started) Start();
                _started = true;
            }
            return Host.GetService<T>();
        }

        /// <summary>
        /// Host.Start opens the file log under the application data folder of that moment; a test may
        /// have pointed it at a folder it deletes, so the log gets a folder of its own for the run.
        /// </summary>
        private static void Start()
        {
            string configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string appData = Environment.GetEnvironmentVariable("APPDATA");
            string folder = Directory.CreateTempSubdirectory("lorrofen-host-").FullName;
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(folder, true);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            Environment.SetEnvironmentVariable("APPDATA", folder);
            try
            {
                Host.Start();
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
                Environment.SetEnvironmentVariable("APPDATA", appData);
            }
        }
    }
}

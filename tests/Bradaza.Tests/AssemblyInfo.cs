using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The parts keep their state in one app-data folder and static caches: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bradaza.Tests
{
    internal static class TestAppData
    {
        /// <summary>
        /// The app-data folder (ApplicationData follows XDG_CONFIG_HOME here) is a new temporary
        /// one for each test run.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            var root = Path.Combine(Path.GetTempPath(), "bradaza-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        }
    }
}

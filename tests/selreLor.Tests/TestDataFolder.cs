using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace selreLor.Tests
{
    /// <summary>
    /// Points the user's local data folder (settings, sessions, logs) at a temporary folder before
    /// any test runs, so no test touches the real one. Under Mono that folder follows XDG_DATA_HOME.
    /// Mono does not make other threads wait for a module initializer, so the tests run one at a
    /// time (xunit.runner.json).
    /// </summary>
    internal static class TestDataFolder
    {
        public static string Path { get; private set; }

        [ModuleInitializer]
        internal static void Initialize()
        {
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "selreLor-data-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", path);
            Path = path;
        }
    }
}

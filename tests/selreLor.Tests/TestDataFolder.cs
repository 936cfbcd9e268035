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
    /// </summary>
    internal static class TestDataFolder
    {
        public static string Path { get; private set; }

        [ModuleInitializer]
        internal static void Initialize()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "selreLor-data-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path);
        }
    }
}

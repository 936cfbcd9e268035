/*
 * Logs an exception with a context name, then reads that day's log file under the test data
 * folder, named by the local date, for the context, exception type and message.
 */
using System;
using System.IO;
using selreLor.Diagnostics;
using Xunit;

namespace selreLor.Tests.Diagnostics
{
    public class GardeRiaTests
    {
        [Fact]
        public void ErrorIsAppendedToTheDaysLogWithItsContext()
        {
            GardeRia.Error(new InvalidOperationException("Bağlantı koptu"), "selreLor.Tests.Context");

            var log = File.ReadAllText(Path.Combine(TestDataFolder.Path, "selreLor", "Logs", "selreLor-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log"));
            Assert.Contains("Context: selreLor.Tests.Context", log);
            Assert.Contains("Exception: System.InvalidOperationException", log);
            // The non-ASCII message must come back unchanged.
            Assert.Contains("Message: Bağlantı koptu", log);
        }
    }
}

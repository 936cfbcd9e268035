/*
 * Writes exception reports for the add-in to a log file. Error builds one entry in memory, holding
 * local and UTC time stamps, optional context, the exception type, message and stack trace, and
 * any inner exception. It then appends the entry to the day's file under a lock. Failures while
 * logging are swallowed, so callers can invoke it from catch blocks.
 */
using System;
using System.IO;
using System.Text;

namespace selreLor.Diagnostics
{
    /// <summary>
    /// Appends error entries to a per-day file under the local application data folder, for example
    /// selreLor-2024-01-31.log.
    /// </summary>
    internal static class GardeRia
    {
        private static readonly object SyncRoot = new object();

        private static readonly string LogDirectory =
            Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "selreLor",
                "Logs");

        public static void Error(
            Exception exception,
            string context = null)
        {
            // A null exception writes nothing.
            if (exception == null)
                return;

            try
            {
                // Creating the folder on each call does nothing when it already exists and
                // recreates it if it was removed.
                Directory.CreateDirectory(LogDirectory);

                var filePath = Path.Combine(
                    LogDirectory,
                    "selreLor-" +
                    DateTime.Now.ToString("yyyy-MM-dd") +
                    ".log");

                var builder = new StringBuilder();
                var localNow = DateTime.Now;
                var utcNow = DateTime.UtcNow;

                builder.AppendLine(
                    "==================================================");
                builder.AppendLine(
                    "Local: " +
                    localNow.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                builder.AppendLine(
                    "UTC:   " +
                    utcNow.ToString("yyyy-MM-dd HH:mm:ss.fff") + "Z");

                if (!string.IsNullOrWhiteSpace(context))
                    builder.AppendLine("Context: " + context);

                builder.AppendLine(
                    "Exception: " + exception.GetType().FullName);
                builder.AppendLine(
                    "Message: " + exception.Message);
                builder.AppendLine("StackTrace:");
                // The stack trace is null for an exception that was never thrown, which leaves an
                // empty line here.
                builder.AppendLine(exception.StackTrace);

                if (exception.InnerException != null)
                {
                    builder.AppendLine("InnerException:");
                    // ToString of the inner exception includes its own message, stack trace and
                    // any deeper inner exceptions.
                    builder.AppendLine(exception.InnerException.ToString());
                }

                builder.AppendLine();

                // Only the append is locked, so entries from several threads in this process are
                // each written whole and never interleaved.
                lock (SyncRoot)
                {
                    File.AppendAllText(
                        filePath,
                        builder.ToString(),
                        Encoding.UTF8);
                }
            }
            catch
            {
                // Logging must never break the add-in.
            }
        }
    }
}

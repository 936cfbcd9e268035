/*
 * Gathers version details and a tail of today's log for feedback reports. `GetDiagnosticInfo`
 * combines the app version, the host process's file version and the OS version string with up to
 * the last 51200 bytes of the day's log file. Every method catches its own exceptions and returns
 * a fallback ("Unknown" or null) instead of throwing, so building a report cannot break the
 * feedback dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace selreLor.Feedback
{
    internal static class FeedbackDiagnosticsProvider
    {
        private const string ProductVersion = "0.9.0 Preview";
        /// <summary>
        /// 51200 bytes is the 50 KB named in the truncation note that `GetRecentLog` adds.
        /// </summary>
        private const int MaxLogSizeBytes = 51200;

        public static string GetAppVersion() => ProductVersion;

        /// <summary>
        /// Reads the file version of the executable that hosts this code, i.e. the current
        /// process's main module, rather than querying any product API.
        /// </summary>
        public static string GetSsmsVersion()
        {
            try
            {
                using (var process = Process.GetCurrentProcess())
                {
                    var path = process.MainModule?.FileName;

                    if (string.IsNullOrWhiteSpace(path))
                    {
                        return "Unknown";
                    }

                    return FileVersionInfo.GetVersionInfo(path).FileVersion ?? "Unknown";
                }
            }
            catch
            {
                return "Unknown";
            }
        }

        public static string GetWindowsVersion()
        {
            try
            {
                return Environment.OSVersion.VersionString;
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// The log section is added only when the log text is not blank, and the method returns
        /// null if building the report fails.
        /// </summary>
        public static string GetDiagnosticInfo()
        {
            try
            {
                var report = new StringBuilder();

                report.AppendLine("selreLor Version: " + GetAppVersion());
                report.AppendLine("SSMS Version: " + GetSsmsVersion());
                report.AppendLine("Windows Version: " + GetWindowsVersion());

                var log = GetRecentLog();

                if (!string.IsNullOrWhiteSpace(log))
                {
                    report.AppendLine();
                    report.AppendLine("----- selreLor Log -----");
                    report.AppendLine(log);
                }

                return report.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Looks only for today's file, named with the local date in yyyy-MM-dd form under
        /// LocalApplicationData\selreLor\Logs, and returns null when the folder or file does not
        /// exist.
        /// </summary>
        private static string GetRecentLog()
        {
            try
            {
                var folder = Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    "selreLor",
                    "Logs");

                if (!Directory.Exists(folder))
                {
                    return null;
                }

                var file = Path.Combine(folder, "selreLor-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");

                if (!File.Exists(file))
                {
                    return null;
                }

                // FileShare.ReadWrite lets the file be opened while another writer still holds it
                // open.
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Worked example: an 80,000-byte file gives start 28,800, so only the final
                    // 51,200 bytes are read and the truncation note is prepended; a file of 51,200
                    // bytes or fewer is read whole.
                    var start = Math.Max(0, stream.Length - MaxLogSizeBytes);

                    stream.Seek(start, SeekOrigin.Begin);

                    // Byte-order-mark detection applies only when reading begins at offset 0; a
                    // tail read starts mid-file and is decoded as UTF-8.
                    using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                    {
                        var text = reader.ReadToEnd();

                        if (start > 0)
                        {
                            text = "[Log truncated to last 50 KB]" + Environment.NewLine + text;
                        }

                        return text;
                    }
                }
            }
            catch
            {
                return null;
            }
        }
    }
}

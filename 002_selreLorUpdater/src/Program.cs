/*
 * Launches an installer elevated once SSMS has exited, but only if the file's SHA-256 matches the
 * hash passed on the command line. Main checks both arguments, polls every second until no Ssms
 * process remains, hashes the file, then starts it with the "runas" verb. Failures end with exit
 * codes 1 through 6, and 0 means the installer started. WriteLog echoes progress to the console
 * and appends it, timestamped, to updater.log under the temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace selreLor.Updater
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: selreLor.Updater.exe <installerPath> <expectedSha256>");
                return 1;
            }

            string expectedSha256 = args[1];

            // \A and \z anchor the whole string, so it must be exactly 64 hex digits with no
            // trailing newline; letter case is free because the later comparison ignores it.
            if (!Regex.IsMatch(expectedSha256, @"\A[0-9a-fA-F]{64}\z"))
            {
                Console.Error.WriteLine("Invalid SHA-256 format.");
                return 1;
            }

            // Resolved against the current directory, so the path that is logged and launched is
            // absolute.
            string installerPath = Path.GetFullPath(args[0]);

            if (!File.Exists(installerPath))
            {
                Console.Error.WriteLine("Installer file not found.");
                return 2;
            }

            WriteLog("selreLor Update Launcher");
            WriteLog("Waiting for SSMS to close...");

            // There is no timeout, so this waits as long as any Ssms process runs.
            while (Process.GetProcessesByName("Ssms").Length > 0)
            {
                Thread.Sleep(1000);
            }

            WriteLog("SSMS has closed.");

            string actualSha256;

            // The hash is computed after the wait, so the check covers the file as it is just
            // before launch rather than at startup. The stream shares reading only and stays open
            // until Main returns, so no other process can rewrite the installer between the check
            // and its launch.
            using FileStream stream = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using (SHA256 sha256 = SHA256.Create())
            {
                // BitConverter yields uppercase byte pairs joined by hyphens, such as "AB-CD";
                // dropping the hyphens leaves 64 hex characters.
                actualSha256 = BitConverter
                    .ToString(sha256.ComputeHash(stream))
                    .Replace("-", "");
            }

            if (!string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("Installer SHA-256 verification failed.");
                return 3;
            }

            WriteLog("Installer SHA-256 verified successfully.");
            WriteLog("Installer is ready: " + installerPath);
            WriteLog("Installer execution is not enabled yet.");

            try
            {
                WriteLog("Starting installer...");

                // Verb only takes effect with UseShellExecute set, and "runas" requests elevation
                // through UAC.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = installerPath,
                    UseShellExecute = true,
                    Verb = "runas"
                };

                Process process = Process.Start(startInfo);

                if (process == null)
                {
                    WriteLog("Installer could not be started.");
                    return 4;
                }

                WriteLog("Installer started successfully. PID: " + process.Id);
                // Returns right after launch without waiting for the installer to finish.
                return 0;
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // A declined UAC prompt surfaces as this exception, as do other launch failures.
                WriteLog("Installer launch failed or UAC was cancelled: " + ex.Message);
                return 5;
            }
            catch (Exception ex)
            {
                WriteLog("Installer launch error: " + ex.Message);
                return 6;
            }
        }

        private static void WriteLog(string message)
        {
            string directory = Path.Combine(Path.GetTempPath(), "selreLor", "Logs");
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "updater.log");
            // AppendAllText adds no line break, so one is appended here.
            string line = string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}{2}", DateTime.Now, message, Environment.NewLine);
            File.AppendAllText(path, line);
            Console.WriteLine(message);
        }
    }
}

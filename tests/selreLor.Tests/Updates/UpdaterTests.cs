/*
 * Runs the built selreLor.Updater.exe under mono as a separate process and judges it by its exit
 * code. It also checks that UpdateService.DownloadInstallerAsync rejects bad input up front.
 * Sha256Of is shared with ServiceJobsTests to compute expected installer hashes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using selreLor.Updates;
using Xunit;

namespace selreLor.Tests.Updates
{
    /// <summary>
    /// The updater as its users run it: the built selreLor.Updater.exe beside selreLor.dll, under Mono.
    /// </summary>
    public sealed class UpdaterTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "selreLor-updater-" + Guid.NewGuid().ToString("N"));

        public UpdaterTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        internal static string Sha256Of(string path)
        {
            using (var sha256 = SHA256.Create())
            using (var file = File.OpenRead(path))
            {
                // BitConverter gives dash-separated uppercase pairs such as "AB-CD"; dropping the
                // dashes leaves 64 uppercase hex characters.
                return BitConverter.ToString(sha256.ComputeHash(file)).Replace("-", "");
            }
        }

        private static int RunUpdater(params string[] args)
        {
            var updater = Path.Combine(Path.GetDirectoryName(typeof(UpdateService).Assembly.Location), "selreLor.Updater.exe");
            // Each path and argument is wrapped in double quotes, so a path with spaces reaches
            // the updater as one argument.
            var startInfo = new ProcessStartInfo("mono", "\"" + updater + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using (var process = Process.Start(startInfo))
            {
                // Output is drained before waiting; otherwise a full pipe buffer could block the
                // child, and the wait would time out.
                process.StandardOutput.ReadToEnd();
                // The test fails if the updater runs longer than 60 seconds.
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void UpdaterVerifiesTheInstallerBeforeStartingIt()
        {
            var mark = Path.Combine(_folder, "installed.txt");
            var installer = Path.Combine(_folder, "setup.sh");
            // The installer is a shell script whose only effect is creating the mark file, so the
            // test can see whether it ran.
            File.WriteAllText(installer, "#!/bin/sh\necho done > '" + mark + "'\n");
            // Without execute permission the script could not be started as a program.
            Process.Start("chmod", "+x \"" + installer + "\"").WaitForExit();
            var hash = Sha256Of(installer);

            // Expected exit codes are 1 for a missing hash or a 65-character hash, 2 for a
            // nonexistent installer and 3 for a well-formed hash that does not match.
            Assert.Equal(1, RunUpdater(installer));
            Assert.Equal(1, RunUpdater(installer, hash + "0"));
            Assert.Equal(2, RunUpdater(Path.Combine(_folder, "missing.exe"), hash));
            Assert.Equal(3, RunUpdater(installer, new string('0', 64)));
            // None of the refused runs may have started the script.
            Assert.False(File.Exists(mark));

            // A lowercase hash must be accepted, so the updater's comparison is expected to ignore
            // case.
            Assert.Equal(0, RunUpdater(installer, hash.ToLowerInvariant()));
            // The script may still be running after the updater exits, so polling gives it up to
            // 100 × 100 ms, about 10 seconds.
            for (var i = 0; i < 100 && !File.Exists(mark); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(mark));
        }

        [Fact]
        public async Task DownloadRefusesAPlainHttpUrlAndAMalformedSha256BeforeDownloading()
        {
            // The http scheme is refused even though the hash is well formed.
            var http = await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.DownloadInstallerAsync(
                new UpdateInfo { DownloadUrl = "http://localhost:5080/setup.exe", Sha256 = new string('a', 64) }));
            Assert.Contains("HTTPS", http.Message);

            // Port 1 is not expected to answer, so the call must fail on the non-hex 'g'
            // characters before any connection is tried.
            var sha = await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.DownloadInstallerAsync(
                new UpdateInfo { DownloadUrl = "https://localhost:1/setup.exe", Sha256 = new string('g', 64) }));
            Assert.Contains("SHA-256", sha.Message);
        }
    }
}

/*
 * Runs the update check and the feedback submission against a local replacement server built from
 * the services.json next to the selreLor assembly. Each test gets its own temporary folder. It
 * holds a fake installer, which the server serves as release 9.4.2, and a feedback folder where
 * the server saves what it receives.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using selreLor.Feedback;
using selreLor.Stubs.UpdateServer;
using selreLor.Updates;
using Xunit;

namespace selreLor.Tests.Updates
{
    /// <summary>
    /// The update check and feedback jobs against the replacement server, started on the endpoints
    /// that the services.json beside selreLor.dll names.
    /// </summary>
    public sealed class ServiceJobsTests : IDisposable
    {
        /// <summary>
        /// The name is unique per instance, and xunit builds a new instance for each test, so tests
        /// never share installer or feedback files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "selreLor-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _installer;
        private readonly string _feedbackFolder;
        private readonly ReplacementServer _server;

        public ServiceJobsTests()
        {
            Directory.CreateDirectory(_folder);
            _installer = Path.Combine(_folder, "setup.exe");
            // The content does not matter; only its SHA-256 does, because the served release must
            // report this file's hash.
            File.WriteAllText(_installer, "installer bytes");
            _feedbackFolder = Path.Combine(_folder, "feedback");

            // Reading the same services.json that the product reads puts the server on the
            // endpoints that UpdateService and FeedbackService call.
            var services = Path.Combine(Path.GetDirectoryName(typeof(UpdateService).Assembly.Location), "services.json");
            _server = new ReplacementServer(services, _installer, "9.4.2", _feedbackFolder);
            _server.Start();
        }

        public void Dispose()
        {
            // The server is stopped before the folder it serves from is removed.
            _server.Dispose();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task CheckForUpdatesReturnsTheServedReleaseAndComparesItWithTheAssemblyVersion()
        {
            var update = await UpdateService.GetLatestAsync();

            Assert.Equal("9.4.2", update.Version);
            // Sha256Of yields uppercase hex, so this comparison ignores case.
            Assert.Equal(UpdaterTests.Sha256Of(_installer), update.Sha256, StringComparer.OrdinalIgnoreCase);
            Assert.True(UpdateService.IsNewVersionAvailable(update));

            var own = typeof(UpdateService).Assembly.GetName().Version;
            Assert.False(UpdateService.IsNewVersionAvailable(new UpdateInfo { Version = $"{own.Major}.{own.Minor}.{own.Build}" }));
        }

        [Fact]
        public async Task SendFeedbackDeliversTheRequestWithItsTypeByNameAndReportsRefusals()
        {
            await FeedbackService.SendAsync(new FeedbackRequest { Type = FeedbackType.FeatureRequest, Message = "Dark theme" });

            // Single() also checks that exactly one request was saved.
            var saved = File.ReadAllText(Directory.GetFiles(_feedbackFolder).Single());
            // The enum travels by its name, not its number.
            Assert.Contains("\"Type\":\"FeatureRequest\"", saved);
            Assert.Contains("Dark theme", saved);

            // A Bug report with no message is expected to come back as HTTP 400 and to surface as
            // an InvalidOperationException naming that status.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(
                () => FeedbackService.SendAsync(new FeedbackRequest { Type = FeedbackType.Bug }));
            Assert.Contains("HTTP 400", refused.Message);
        }
    }
}

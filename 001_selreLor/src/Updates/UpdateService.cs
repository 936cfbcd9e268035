/*
 * Fetches the latest release description from the configured endpoint and compares it with this
 * assembly's version. It can also download the installer to a temporary file that is returned only
 * after its SHA-256 hash matches. The download requires HTTPS both for the given URL and for the
 * final request after redirects. It enforces a 200 MiB cap through both Content-Length and a
 * running byte count, and bounds the whole transfer to ten minutes. Any failure deletes the
 * partial file and rethrows.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using selreLor.Configuration;
using Newtonsoft.Json;

namespace selreLor.Updates
{
    internal static class UpdateService
    {
        // Shared instances avoid repeatedly allocating HTTP pipelines for routine version checks.
        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        /// <summary>
        /// A separate client is used because the 15-second check timeout would be too short for an
        /// installer.
        /// </summary>
        private static readonly HttpClient DownloadHttpClient = new HttpClient
        {
            // Keep enough time for the installer while still preventing indefinite downloads.
            Timeout = TimeSpan.FromMinutes(10)
        };

        /// <summary>
        /// 200 × 1024 × 1024 = 209,715,200 bytes.
        /// </summary>
        private const long MaxInstallerSize = 200L * 1024 * 1024;

        public static async Task<UpdateInfo> GetLatestAsync()
        {
            var endpoint = ServiceConfigurationProvider.Current.UpdateApiEndpoint;

            if (string.IsNullOrWhiteSpace(endpoint))
                throw new InvalidOperationException(
                    "Update API endpoint is not configured.");

            // No cancellation token is passed; only the client's 15-second timeout bounds this
            // request.
            using (var response = await HttpClient.GetAsync(endpoint))
            {
                response.EnsureSuccessStatusCode();

                var content = await response.Content.ReadAsStringAsync();
                // Newtonsoft matches JSON property names to UpdateInfo properties without regard
                // to case. A body of "null" or one lacking a version is rejected below.
                var update = JsonConvert.DeserializeObject<UpdateInfo>(content);

                if (update == null || string.IsNullOrWhiteSpace(update.Version))
                    throw new InvalidOperationException(
                        "Invalid update information received from server.");

                return update;
            }
        }

        public static bool IsNewVersionAvailable(UpdateInfo updateInfo)
        {
            // Version.TryParse needs at least two parts, so a server value such as "3" throws
            // instead of returning false.
            if (updateInfo == null || !Version.TryParse(updateInfo.Version, out Version latestVersion))
                throw new InvalidOperationException("Invalid version information received from server.");

            Version currentVersion = typeof(UpdateService).Assembly.GetName().Version;

            if (currentVersion == null)
                throw new InvalidOperationException("Current application version could not be determined.");

            return latestVersion.CompareTo(new Version(
                currentVersion.Major,
                currentVersion.Minor,
                currentVersion.Build)) > 0;
        }

        public static async Task<string> DownloadInstallerAsync(
            UpdateInfo updateInfo)
        {
            if (updateInfo == null)
                throw new ArgumentNullException(nameof(updateInfo));

            if (!Uri.TryCreate(
                    updateInfo.DownloadUrl,
                    UriKind.Absolute,
                    out var installerUri)
                || installerUri.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidOperationException(
                    "A valid HTTPS download URL is required.");
            }

            // The value must be exactly 64 hexadecimal digits, in either case; \A and \z also
            // reject a trailing newline.
            if (string.IsNullOrWhiteSpace(updateInfo.Sha256)
                || updateInfo.Sha256.Length != 64
                || !Regex.IsMatch(
                    updateInfo.Sha256,
                    @"\A[0-9a-fA-F]{64}\z"))
            {
                throw new InvalidOperationException(
                    "A valid SHA-256 checksum is required.");
            }

            var downloadDirectory = Path.Combine(
                Path.GetTempPath(),
                "selreLor",
                "Updates");

            Directory.CreateDirectory(downloadDirectory);

            // The "N" format gives 32 hex digits without hyphens. Combined with FileMode.CreateNew
            // below, each download writes a fresh file and never overwrites an existing one.
            var installerPath = Path.Combine(
                downloadDirectory,
                "selreLor-Setup-" +
                Guid.NewGuid().ToString("N") +
                ".exe");

            try
            {
                // With ResponseHeadersRead, the body is streamed after GetAsync returns. This
                // token also bounds those reads and writes, not just the request.
                using (var cancellation = new CancellationTokenSource(
                    TimeSpan.FromMinutes(10)))
                using (var response = await DownloadHttpClient.GetAsync(
                    installerUri,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellation.Token))
                {
                    response.EnsureSuccessStatusCode();

                    // RequestMessage.RequestUri reflects the final address after automatic
                    // redirects, so a redirect to plain HTTP is rejected here.
                    if (response.RequestMessage?.RequestUri?.Scheme
                        != Uri.UriSchemeHttps)
                    {
                        throw new InvalidOperationException(
                            "Installer download must use HTTPS.");
                    }

                    var contentLength = response.Content.Headers.ContentLength;

                    // Content-Length can be absent. In that case only the running count in the
                    // loop enforces the cap.
                    if (contentLength.HasValue
                        && contentLength.Value > MaxInstallerSize)
                    {
                        throw new InvalidOperationException(
                            "Installer exceeds the maximum allowed size.");
                    }

                    using (var source = await response.Content.ReadAsStreamAsync())
                    using (var destination = new FileStream(
                        installerPath,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None,
                        81920,
                        true))
                    {
                        var buffer = new byte[81920];
                        long totalBytes = 0;
                        int bytesRead;

                        while ((bytesRead = await source.ReadAsync(
                            buffer,
                            0,
                            buffer.Length,
                            cancellation.Token)) > 0)
                        {
                            totalBytes += bytesRead;

                            // The check runs before writing, so the chunk that crosses the cap is
                            // never written to disk.
                            if (totalBytes > MaxInstallerSize)
                            {
                                throw new InvalidOperationException(
                                    "Installer exceeds the maximum allowed size.");
                            }

                            await destination.WriteAsync(
                                buffer,
                                0,
                                bytesRead,
                                cancellation.Token);
                        }
                    }
                }

                string actualHash;

                using (var sha256 = SHA256.Create())
                using (var file = File.OpenRead(installerPath))
                {
                    // BitConverter yields uppercase pairs such as "AB-CD"; with hyphens removed,
                    // the case-insensitive comparison below accepts a lowercase expected hash.
                    actualHash = BitConverter.ToString(
                        sha256.ComputeHash(file))
                        .Replace("-", string.Empty);
                }

                if (!string.Equals(
                        actualHash,
                        updateInfo.Sha256,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "Installer checksum verification failed.");
                }

                return installerPath;
            }
            catch
            {
                // The partial or mismatched file is removed before the original exception is
                // rethrown.
                if (File.Exists(installerPath))
                    File.Delete(installerPath);

                throw;
            }
        }
    }
}

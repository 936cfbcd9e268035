/*
 * Code-behind for the update dialog. It shows the installed and latest versions and lets the user
 * download a newer installer and pass it to a separate updater program. ShowUpdateResult or
 * ShowError fills the display and sets _availableUpdate, which the button's click handler depends
 * on. On click, the installer is fetched through UpdateService and the updater executable is
 * copied to a fresh temporary folder. That copy is then started with the installer path and the
 * expected hash as arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Text.RegularExpressions;


namespace selreLor.Updates
{
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// This is set only when a newer version was reported. Otherwise it is null, and then the
        /// click handler returns at once.
        /// </summary>
        private UpdateInfo _availableUpdate;

        public UpdateWindow()
        {
            InitializeComponent();
        }

        internal void ShowUpdateResult(UpdateInfo updateInfo)
        {
            Version currentVersion = typeof(UpdateWindow).Assembly.GetName().Version;

            CurrentVersionText.Text = currentVersion == null ? "Unknown" : string.Format("{0}.{1}.{2}", currentVersion.Major, currentVersion.Minor, currentVersion.Build);

            // A null result only fills the text fields and the icon before returning. The download
            // button and _availableUpdate are left as they were.
            if (updateInfo == null)
            {
                StatusText.Text = "Unable to retrieve update information.";
                LatestVersionText.Text = "-";
                ReleaseNotesText.Text = "Update information is unavailable.";
                SetStatusIcon("!", Colors.IndianRed);
                return;
            }

            LatestVersionText.Text = updateInfo.Version;

            bool isNewVersionAvailable = UpdateService.IsNewVersionAvailable(updateInfo);

            StatusText.Text = isNewVersionAvailable ? "A new version of selreLor is available!" : "You are using the latest version of selreLor.";

            if (isNewVersionAvailable)
            {
                SetStatusIcon("i", Colors.DodgerBlue);
            }
            else
            {
                SetStatusIcon("✓", Colors.ForestGreen);
            }

            _availableUpdate = isNewVersionAvailable ? updateInfo : null;

            DownloadInstallButton.Visibility = isNewVersionAvailable ? Visibility.Visible : Visibility.Collapsed;

            // The button is enabled only for an absolute https URL plus a SHA-256 value of exactly
            // 64 hex digits. \A and \z anchor the whole string, so even a trailing newline fails
            // the match.
            bool hasValidDownloadUrl =
                !string.IsNullOrWhiteSpace(updateInfo.DownloadUrl) &&
                Uri.TryCreate(updateInfo.DownloadUrl, UriKind.Absolute, out var downloadUri) &&
                downloadUri.Scheme == Uri.UriSchemeHttps;

            bool hasValidHash =
                !string.IsNullOrWhiteSpace(updateInfo.Sha256) &&
                Regex.IsMatch(updateInfo.Sha256, @"\A[0-9a-fA-F]{64}\z");

            DownloadInstallButton.IsEnabled =
                isNewVersionAvailable &&
                hasValidDownloadUrl &&
                hasValidHash;

            ReleaseNotesText.Text = string.IsNullOrWhiteSpace(updateInfo.ReleaseNotes) ? "No release notes available." : updateInfo.ReleaseNotes;
        }

        public void ShowError(string message)
        {
            Version currentVersion = typeof(UpdateWindow).Assembly.GetName().Version;

            CurrentVersionText.Text = currentVersion == null ? "Unknown" : string.Format("{0}.{1}.{2}", currentVersion.Major, currentVersion.Minor, currentVersion.Build);

            LatestVersionText.Text = "-";

            StatusText.Text = "Unable to check for updates.";

            ReleaseNotesText.Text = message;

            SetStatusIcon("!", Colors.IndianRed);

            DownloadInstallButton.Visibility = Visibility.Collapsed;

            _availableUpdate = null;

            DownloadInstallButton.IsEnabled = false;
        }

        /// <summary>
        /// One brush colours both the circle outline and the symbol.
        /// </summary>
        private void SetStatusIcon(string symbol, Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);

            StatusIconCircle.Stroke = brush;
            StatusIconSymbol.Foreground = brush;
            StatusIconSymbol.Text = symbol;
        }

        private async void DownloadInstallButton_Click(object sender, RoutedEventArgs e)
        {
            if (_availableUpdate == null)
                return;

            // The button is disabled while the download is awaited, so a second click cannot start
            // another one.
            DownloadInstallButton.IsEnabled = false;
            DownloadInstallButton.Content = "Downloading...";

            StatusText.Text = "Downloading update installer...";

            try
            {
                string installerPath = await UpdateService.DownloadInstallerAsync(_availableUpdate);

                StatusText.Text = "Update downloaded and verified successfully.";

                // The updater is copied only after the download returns, so a failed download
                // never copies it.
                string updaterPath = PrepareUpdater();

                ProcessStartInfo processInfo = new ProcessStartInfo();

                processInfo.FileName = updaterPath;
                // Both the installer path and the hash are wrapped in double quotes, so a path
                // containing spaces arrives as a single argument.
                processInfo.Arguments = "\"" + installerPath + "\" \"" + _availableUpdate.Sha256 + "\"";
                // With shell execute off, the copied executable is started directly as a process.
                processInfo.UseShellExecute = false;

                Process.Start(processInfo);

                MessageBox.Show(
                    this,
                    "Updater started successfully.\n\n" +
                    "Please close SSMS to continue.",
                    "selreLor Update",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );

                Close();
            }
            catch (Exception ex)
            {
                // Failures in downloading, copying or starting the updater all end up here, and
                // the exception message is shown to the user.
                StatusText.Text = "Update download failed.";

                MessageBox.Show(
                    this,
                    ex.Message,
                    "selreLor Update Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
            finally
            {
                DownloadInstallButton.Content = "Download & Install";

                // The label is restored and the enabled state recomputed with the same URL and
                // hash checks. This runs after success as well as after failure.
                DownloadInstallButton.IsEnabled =
                    _availableUpdate != null &&
                    Uri.TryCreate(_availableUpdate.DownloadUrl, UriKind.Absolute, out var uri) &&
                    uri.Scheme == Uri.UriSchemeHttps &&
                    !string.IsNullOrWhiteSpace(_availableUpdate.Sha256) &&
                    Regex.IsMatch(_availableUpdate.Sha256, @"\A[0-9a-fA-F]{64}\z");
            }
        }

        private static string PrepareUpdater()
        {
            string sourcePath = Path.Combine(
                Path.GetDirectoryName(typeof(UpdateWindow).Assembly.Location),
                "selreLor.Updater.exe");

            // The updater must sit next to this assembly. If it is missing, the exception carries
            // the expected path.
            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException(
                    "selreLor Update Launcher was not found.\n\n" +
                    "Expected location:\n" + sourcePath,
                    sourcePath);
            }

            // Each call uses a new folder named by a GUID in N format (32 hex digits, no hyphens).
            // That way the copy never collides with an earlier one, and the running updater is a
            // separate file from the one beside the assembly.
            string tempDirectory = Path.Combine(
                Path.GetTempPath(),
                "selreLor",
                "Updater",
                Guid.NewGuid().ToString("N"));

            Directory.CreateDirectory(tempDirectory);

            string targetPath = Path.Combine(tempDirectory, "selreLor.Updater.exe");

            File.Copy(sourcePath, targetPath);

            return targetPath;
        }
    }
}

/*
 * Holds the release data that UpdateService deserializes from the update endpoint's JSON response.
 */
namespace selreLor.Updates
{
    internal sealed class UpdateInfo
    {
        public string Version { get; set; }

        public string ReleaseNotes { get; set; }

        public string DownloadUrl { get; set; }

        public string Sha256 { get; set; }

        public bool Mandatory { get; set; }
    }
}

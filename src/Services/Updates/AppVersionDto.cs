/*
 * Carries one version reply from the update service. VersionName and FileSize are aliases for
 * LatestVersion and FileSizeBytes whose setters only fill an empty value, so either JSON name can
 * be mapped onto the same field.
 */
using System.Text.Json.Serialization;

namespace IxveRo.Services.Updates
{
    public class AppVersionDto
    {
        [JsonPropertyName("latestVersion")]
        public string LatestVersion { get; set; } = string.Empty;

        [JsonPropertyName("versionName")]
        public string VersionName
        {
            get => LatestVersion;
            set
            {
                // A non-blank name is stored only while LatestVersion is blank, and reading always
                // returns LatestVersion; a later LatestVersion assignment still replaces it.
                if (!string.IsNullOrWhiteSpace(value) && string.IsNullOrWhiteSpace(LatestVersion))
                {
                    LatestVersion = value;
                }
            }
        }

        [JsonPropertyName("versionCode")]
        public int VersionCode { get; set; }

        [JsonPropertyName("downloadUrl")]
        public string DownloadUrl { get; set; } = string.Empty;

        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = string.Empty;

        [JsonPropertyName("releaseNotes")]
        public string ReleaseNotes { get; set; } = string.Empty;

        [JsonPropertyName("isMandatory")]
        public bool IsMandatory { get; set; }

        [JsonPropertyName("fileSizeBytes")]
        public long FileSizeBytes { get; set; }

        [JsonPropertyName("fileSize")]
        public long FileSize
        {
            get => FileSizeBytes;
            set
            {
                // Example: with FileSizeBytes at 0, a fileSize of 2048 is stored; if FileSizeBytes
                // is already 4096, the alias value is ignored.
                if (value > 0 && FileSizeBytes <= 0)
                {
                    FileSizeBytes = value;
                }
            }
        }
    }
}

/*
 * Server-supplied launcher settings. JSON carries the version and download strings, and
 * FormatCalculatedFields turns them into the JSON-ignored VersionSeldavex and Uri properties. The
 * constructor runs before any values are set, so it fills nothing; FormatCalculatedFields has to
 * be called again with a base Uri after deserializing. IsValid then checks the minimum fields an
 * update needs.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Data.Standard.Models
{
    public class DrasaTraSettings
    {
        public string WebURL { get; set; } = string.Empty;

        public bool WebApiIsInMaintnance { get; set; }

        public Guid SeldavexDesktopID { get; set; }

        [JsonIgnore]
        public Uri SeldavexWebUri { get; set; }

        public string SeldavexDesktopSharedDownloadURL { get; set; } = string.Empty;
        [JsonIgnore]
        public Uri? SeldavexDesktopSharedDownloadUri { get; set; }

        public string SeldavexDesktopDownloadURL { get; set; } = string.Empty;
        [JsonIgnore]
        public Uri? SeldavexDesktopDownloadUri { get; set; }

        public string SeldavexLauncherDownloadURL { get; set; } = string.Empty;
        [JsonIgnore]
        public Uri? SeldavexLauncherDownloadUri { get; set; }

        public string SeldavexLauncherZipDownloadUrl { get; set; } = string.Empty;
        [JsonIgnore]
        public Uri? SeldavexLauncherZipDownloadUri { get; set; }

        [JsonIgnore]
        public VersionSeldavex? SeldavexLauncherVersion { get; set; }

        /// <summary>
        /// JSON reads and writes the string, not the parsed object, under the name
        /// SeldavexLauncherVersion; the desktop version below follows the same pairing.
        /// </summary>
        [JsonPropertyName("SeldavexLauncherVersion")]
        public string SeldavexLauncherVersionString { get; set; } = string.Empty;

        [JsonIgnore]
        public VersionSeldavex? SeldavexDesktopVersion { get; set; }

        [JsonPropertyName("SeldavexDesktopVersion")]
        public string SeldavexDesktopVersionString { get; set; } = string.Empty;

        public List<string> CertificateFingerprints { get; set; } = new List<string>
        {
            "435E4C426587C21DF0A0D26A67459F9163E48AFF",
            "D8AE857F2B9D852D72063A4506806554D65AAC20",
            "21CFADD5FFC36CA541D74143446783083C93585A",
            "3A43850D6237104C100A688A3CA746521816205C"
        };

        /// <summary>
        /// Properties still hold their empty defaults here, so this call parses no version and,
        /// with no base Uri, builds no links.
        /// </summary>
        public DrasaTraSettings()
        {
            FormatCalculatedFields();
        }

        public void FormatCalculatedFields(Uri? baseUri = null)
        {
            if (!string.IsNullOrEmpty(this.SeldavexLauncherVersionString))
            {
                this.SeldavexLauncherVersion = new VersionSeldavex(this.SeldavexLauncherVersionString);
            }

            if (!string.IsNullOrEmpty(this.SeldavexDesktopVersionString))
            {
                this.SeldavexDesktopVersion = new VersionSeldavex(this.SeldavexDesktopVersionString);
            }

            if (baseUri != null)
            {
                SeldavexWebUri = baseUri;

                if (this.SeldavexDesktopSharedDownloadURL != null)
                {
                    this.SeldavexDesktopSharedDownloadUri = new Uri(baseUri, SeldavexDesktopSharedDownloadURL);
                }

                if (SeldavexDesktopDownloadURL != null)
                {
                    this.SeldavexDesktopDownloadUri = new Uri(baseUri, this.SeldavexDesktopDownloadURL);
                }

                if (this.SeldavexLauncherDownloadURL != null)
                {
                    this.SeldavexLauncherDownloadUri = new Uri(baseUri, this.SeldavexLauncherDownloadURL);
                }

                if (this.SeldavexLauncherZipDownloadUrl != null)
                {
                    this.SeldavexLauncherZipDownloadUri = new Uri(baseUri, this.SeldavexLauncherZipDownloadUrl);
                }
            }
        }

        /// <summary>
        /// Returns true only when the desktop download URL, the launcher version string and the
        /// launcher download URL are all non-empty; no other field is checked.
        /// </summary>
        public bool IsValid()
        {
            if (string.IsNullOrEmpty(SeldavexDesktopDownloadURL))
            {
                return false;
            }

            if (string.IsNullOrEmpty(SeldavexLauncherVersionString))
            {
                return false;
            }

            if (string.IsNullOrEmpty(SeldavexLauncherDownloadURL))
            {
                return false;
            }

            return true;
        }
    }
}

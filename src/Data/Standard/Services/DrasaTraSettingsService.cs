namespace Data.Standard.Services;

using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Data.Standard.Extensions;
using Data.Standard.Models;
using System.Net;

public class DrasaTraSettingsService : IDrasaTraSettingsService
{
    public static readonly Uri RelativeSettingsFileTextUri = new Uri("api/Clients/Version.txt", UriKind.Relative);
    protected readonly HttpClient _httpClient;

    public DrasaTraSettingsService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Get SeldavexDesktopServer website settings from version file - something like http://SERVER/api/Clients/Version.txt
    /// With that settings files client can see if he is compatible with server, if his files should be updated and other.
    /// If SeldavexWebUri uri is not correct then you get an exception.
    /// </summary>
    /// <param name="settings">to get for example SeldavexWebUri (server) to download version file</param>
    /// <returns>downloaded settings or null</returns>
    public async Task<DrasaTraSettings> GetDrasaTraSettingsAsync(
        DrasaTraSettings settings, CancellationToken cancellationToken = default)
    {
        Uri? uri = settings.SeldavexWebUri;
        if (uri == null)
        {
            // The parameter name in this exception is the local "uri", not the settings property.
            throw new ArgumentNullException(nameof(uri));
        }

        return await GetDrasaTraSettingsAsync(uri, cancellationToken);
    }

    /// <summary>
    /// Get SeldavexDesktopServer website settings from version file - something like http://SERVER/api/Clients/Version.txt
    /// With that settings files client can see if he is compatible with server, if his files should be updated and other.
    /// If SeldavexWebUri uri is not correct then you get an exception.
    /// </summary>
    /// <param name="seldavexWebUri">server to download version file from</param>
    /// <returns>downloaded settings or null</returns>
    public async Task<DrasaTraSettings> GetDrasaTraSettingsAsync(Uri seldavexWebUri,
        CancellationToken cancellationToken = default)
    {
        var loggerPrefix = "DrasaTraSettings.GetDrasaTraSettingsAsync";

        if (seldavexWebUri == null)
        {
            // Argument problems raise VersionJsonException instead of the argument exception
            // types, so callers can catch one type.
            throw new VersionJsonException(loggerPrefix + ": argument seldavexWebUri was null.");
        }

        if (!seldavexWebUri.IsAbsoluteUri)
        {
            throw new VersionJsonException(loggerPrefix + ": argument seldavexWebUri is not an absolute uri path (missing http:// or https://).");
        }

        var settingsFileUri = new Uri(seldavexWebUri, RelativeSettingsFileTextUri);

        Logger.LogInfo(loggerPrefix + $": Fetching settings file from {settingsFileUri}.");
        var settingsJson = "";
        try
        {
            settingsJson = await _httpClient.GetStringAsync(settingsFileUri, cancellationToken);
        }
        catch (HttpClientExtensionException ex)
        {
            if (ex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
            {
                throw new VersionJsonException($"Version file was not found on the server. Make sure that Version.txt file exists on {settingsFileUri}. If missing, then contact your local IT department or Seldavex.");
            }
            else
            {
                // Other HTTP status codes are rethrown as HttpRequestException, keeping the
                // original exception as the inner one.
                throw new HttpRequestException(ex.Message, ex);
            }
        }

        if (string.IsNullOrEmpty(settingsJson))
        {
            throw new VersionJsonException(loggerPrefix + ": No data in settings file. This might indicate wrong setup on the server.");
        }

        Logger.LogInfo(loggerPrefix + ": Deserializing settings file.");
        // Invalid JSON throws here. A literal "null" body gives null, and the next line would then
        // fail.
        var settings = JsonSerializer.Deserialize<DrasaTraSettings>(settingsJson);

        Logger.LogInfo(loggerPrefix + ": Calculating some properties from settings file..");
        // Derived fields are filled in from the requested server address before validation, so
        // IsValid sees them.
        settings.FormatCalculatedFields(seldavexWebUri);

        Logger.LogInfo(loggerPrefix + ": Check validity of settings file.");

        if (!settings.IsValid())
        {
            // Invalid settings return null instead of throwing. Callers have to check for null.
            return null;
        }
        else
        {
            Logger.LogInfo(loggerPrefix + ": Settings file is valid.");
        }

        return settings;
    }

    /// <summary>
    /// Check if client launcher "current settings" (derived from local database) is compatible with remote server version.
    /// Using this method webrequest is made to remote server settings file.
    /// In this version only platform and version is checked.
    /// </summary>
    /// <param name="currentSettings">settings holding the server uri and the current desktop version</param>
    /// <param name="cancellationToken">token to cancel the request</param>
    /// <returns>true if the current version is compatible with the remote version</returns>
    /// <exception cref="ArgumentNullException">server uri or desktop version is missing</exception>
    public async Task<bool> IsRemoteVersionCompatible(DrasaTraSettings currentSettings,
        CancellationToken cancellationToken = default)
    {
        if (currentSettings.SeldavexWebUri == null)
        {
            throw new ArgumentNullException("SeldavexWebUri");
        }

        var webUri = currentSettings.SeldavexWebUri;

        if (currentSettings.SeldavexDesktopVersion == null)
        {
            throw new ArgumentNullException("SeldavexDesktopVersion");
        }

        var currentDesktopVersion = currentSettings.SeldavexDesktopVersion;

        return await this.IsRemoteVersionCompatible(webUri, currentDesktopVersion.Value, cancellationToken);
    }

    /// <summary>
    /// Check if client launcher version (which comes from app database) is compatible with version on Seldavex web.
    /// Using this method webrequest is made to remote server version file.
    /// In this version only platform and version is checked.
    /// </summary>
    /// <param name="seldavexWebUri">server to download version file from</param>
    /// <param name="currentDesktopVersion">version of the client</param>
    /// <param name="cancellationToken">token to cancel the request</param>
    /// <returns>true if the current version is compatible with the remote version</returns>
    public async Task<bool> IsRemoteVersionCompatible(Uri seldavexWebUri,  VersionSeldavex currentDesktopVersion,
        CancellationToken cancellationToken = default)
    {
        DrasaTraSettings? seldavexSettings = await this.GetDrasaTraSettingsAsync(
            seldavexWebUri,
            cancellationToken
        );

        // A missing or invalid remote file, or one without a desktop version, counts as not
        // compatible. Network errors still throw.
        if (seldavexSettings == null || seldavexSettings.SeldavexDesktopVersion == null)
        {
            return false;
        }

        var remoteVersion = seldavexSettings.SeldavexDesktopVersion.Value;

        // The result is decided by IsDatabaseCompatible on the local version with the remote one
        // as its argument.
        return currentDesktopVersion.IsDatabaseCompatible(remoteVersion);
    }

    public class VersionJsonException : Exception
    {
        public VersionJsonException(string message) : base(message)
        {
        }
    }
}

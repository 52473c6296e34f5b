/*
 * Keeps a JSON file of previously used installations, keyed by the installation URL text, in the
 * configured cache directory. Each public method takes one static lock and then calls an Internal
 * helper; the helpers do the file I/O and call each other, so they assume the caller already holds
 * the lock. Every read goes through InternalGetLastRunInstallations, which creates the file when
 * missing and rewrites it after reading, and every change saves the whole dictionary back. Upgrade
 * is a separate static step that converts an older .db file into this JSON file.
 */
namespace Data.Standard.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

using Data.Standard.Models;

using Microsoft.Extensions.Options;

public class LastUsedInstallationsService : ILastUsedInstallationsService
{
    public static readonly string StorageFileName = "LastUsedInstalls.json";

    /// <summary>
    /// Static, so all instances in the process share one lock, even instances whose cache paths
    /// differ.
    /// </summary>
    private static readonly object _lockobject = new();
    protected readonly ApplicationOptions _applicationOptions;

    public string StorageFilePath { get; private set; }

    public LastUsedInstallationsService(IOptions<ApplicationOptions> options)
    {
        _applicationOptions = options.Value;
        // The path is fixed at construction, so later changes to CacheDirectoryPath are not seen
        // by this instance.
        StorageFilePath = Path.Combine(_applicationOptions.CacheDirectoryPath, StorageFileName);
    }

    public void UpdateLastRunDate(System.Uri installationUri, System.DateTime? updatedDate = null)
    {
        lock (_lockobject)
        {
            // The key is installationUri.ToString(), the same form AddOrUpdate stores, so a Uri
            // argument matches entries added through AddOrUpdate.
            InternalUpdateLastRunDate(installationUri.ToString(), updatedDate);
        }
    }

    public void UpdateLastRunDate(string installationUrl, System.DateTime? updatedDate = null)
    {
        lock (_lockobject)
        {
            InternalUpdateLastRunDate(installationUrl, updatedDate);
        }
    }

    public void AddOrUpdate(DrasaTraSettings settings)
    {
        lock (_lockobject)
        {
            // Name comes from the host and LastUsed is local now; a null SeldavexWebUri throws on
            // Host before the URL null check in InternalAddOrUpdate is reached.
            InternalAddOrUpdate(new LastRunInstallation()
            {
                LastUsed = System.DateTime.Now,
                Name = settings.SeldavexWebUri.Host,
                URL = settings.SeldavexWebUri
            });
        }
    }

    public void AddOrUpdate(LastRunInstallation installation)
    {
        lock (_lockobject)
        {
            InternalAddOrUpdate(installation);
        }
    }

    /// <summary>
    /// Replaces the whole file with the given dictionary instead of merging with what is stored.
    /// </summary>
    public void Save(Dictionary<string, LastRunInstallation> lastRunInstallations)
    {
        lock (_lockobject)
        {
            InternalSave(lastRunInstallations);
        }
    }

    public Dictionary<string, LastRunInstallation> GetLastRunInstallations()
    {
        lock (_lockobject)
        {
            return InternalGetLastRunInstallations();
        }
    }

    private void InternalSave(Dictionary<string, LastRunInstallation> lastRunInstallations)
    {
        // Overwrites the file with indented JSON; I/O exceptions propagate to the caller.
        File.WriteAllText(
            this.StorageFilePath,
            JsonSerializer.Serialize(
                lastRunInstallations,
                new JsonSerializerOptions
                {
                    WriteIndented = true
                }
            )
        );
    }

    private void InternalAddOrUpdate(LastRunInstallation installation)
    {
        // An installation without a URL is ignored and nothing is written.
        if (installation.URL == null)
        {
            return;
        }

        var lastInstalls = InternalGetLastRunInstallations();
        if (lastInstalls == null)
        {
            return;
        }

        // Update existing item on seldavexUrl
        if (lastInstalls.ContainsKey(installation.URL.ToString()))
        {
            // The stored entry is replaced whole, so fields of the old entry such as its Name are
            // not kept.
            lastInstalls[installation.URL.ToString()] = installation;
        }

        // Insert new
        else
        {
            lastInstalls.Add(installation.URL.ToString(), installation);
        }

        InternalSave(lastInstalls);
    }

    private void InternalUpdateLastRunDate(string installationUrl, System.DateTime? updatedDate = null)
    {
        // A missing date means the current local time.
        if (!updatedDate.HasValue)
        {
            updatedDate = System.DateTime.Now;
        }

        var lastInstalls = InternalGetLastRunInstallations();
        if (lastInstalls == null)
        {
            return;
        }

        // An unknown URL changes nothing, but the file is still rewritten below.
        if (lastInstalls.TryGetValue(installationUrl, out LastRunInstallation value))
        {
            value.LastUsed = updatedDate;
        }

        InternalSave(lastInstalls);
    }

    private Dictionary<string, LastRunInstallation> InternalGetLastRunInstallations()
    {
        // A missing file is created empty so later writes and reads find it.
        if (!File.Exists(StorageFilePath))
        {
            InternalSave(new Dictionary<string, LastRunInstallation>());
            return new Dictionary<string, LastRunInstallation>();
        }

        // Because the result is saved straight back, even a plain read needs write access to the
        // cache directory.
        var result = FromJson(File.ReadAllText(StorageFilePath));
        InternalSave(result);            // update created file format if it is old for example with null properties
        return result;
    }

    public static Dictionary<string, LastRunInstallation> FromJson(string text)
    {
        // Empty text gives an empty dictionary; text that is not valid JSON makes Deserialize
        // throw.
        if (string.IsNullOrEmpty(text))
        {
            return new Dictionary<string, LastRunInstallation>();
        }

        Dictionary<string, LastRunInstallation> result = JsonSerializer.Deserialize<Dictionary<string, LastRunInstallation>>(text);
        // The JSON literal null deserializes to null, which is also turned into an empty
        // dictionary.
        if (result == null)
        {
            return new Dictionary<string, LastRunInstallation>();
        }

        // Entries without a URL are dropped, then relative URLs are rebuilt as absolute from their
        // original text, which throws if that text cannot parse as absolute; the keys are left
        // unchanged.
        result = result.Where(x => x.Value.URL != null).ToDictionary(x => x.Key, x => x.Value);
        foreach (var item in result)
        {
            if (item.Value.URL != null && !item.Value.URL.IsAbsoluteUri)
            {
                item.Value.URL = new Uri(item.Value.URL.OriginalString, UriKind.Absolute);
            }
        }

        return result;
    }

    /// <summary>
    /// The new file goes to appDataPath, so it only feeds this service when appDataPath equals the
    /// cache directory.
    /// </summary>
    public static void Upgrade(string appDataPath)
    {
        ChangeOldDbToJson(appDataPath);
    }

    private static void ChangeOldDbToJson(string appDataPath)
    {
        var nameInOldVersion = "LastUsedInstalls.db";
        var lastInstallsPathOldVersion = Path.Combine(appDataPath, nameInOldVersion);

        try
        {
            if (!File.Exists(lastInstallsPathOldVersion))
            {
                return;
            }

            Logger.LogInfo($"Convert old {nameInOldVersion} to new JSON file");
            var lastInstallsTextOldFormat = File.ReadAllText(lastInstallsPathOldVersion);
            // Returning here still runs the finally block, so an empty old file is deleted.
            if (string.IsNullOrEmpty(lastInstallsTextOldFormat))
            {
                return;
            }

            var areEntriesComplete = true;
            var lastInstallsNewFormat = JsonSerializer.Deserialize<Dictionary<string, LastRunInstallation>>(lastInstallsTextOldFormat);
            if (lastInstallsNewFormat != null)
            {
                foreach (var item in lastInstallsNewFormat)
                {
                    if (areEntriesComplete)
                    {
                        // Once one entry lacks a URL, Name or LastUsed the flag stays false, and
                        // the whole old content is replaced by an empty dictionary below.
                        areEntriesComplete = item.Value.URL != null && item.Value.Name != null && item.Value.LastUsed.HasValue;
                    }
                }
            }

            var lastInstallsPathNewFormat = Path.Combine(appDataPath, LastUsedInstallationsService.StorageFileName);
            if (areEntriesComplete)
            {
                File.WriteAllText(
                    lastInstallsPathNewFormat,
                    JsonSerializer.Serialize(
                        lastInstallsNewFormat,
                        new JsonSerializerOptions
                        {
                            WriteIndented = true
                        }
                    )
                );
            }
            else
            {
                File.WriteAllText(
                    lastInstallsPathNewFormat,
                    JsonSerializer.Serialize(
                        new Dictionary<string, LastRunInstallation>(),
                        new JsonSerializerOptions
                        {
                            WriteIndented = true
                        }
                    )
                );
            }

            return;
        }
        catch (System.Exception ex)
        {
            Logger.LogException(ex);
            // After logging, the exception is rethrown; the finally block still deletes the old
            // file, so its data is gone even when conversion fails.
            throw;
        }
        finally
        {
            // Runs on every path, including the early return for a missing file, where File.Delete
            // does nothing.
            File.Delete(lastInstallsPathOldVersion);
        }
    }
}

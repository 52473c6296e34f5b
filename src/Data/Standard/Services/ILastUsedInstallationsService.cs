/*
 * Keeps the remembered installations keyed by URI text, fed from settings or directly, and
 * UpdateLastRunDate stamps an entry when it is used.
 */
namespace Data.Standard.Services;

using System;
using System.Collections.Generic;

using Data.Standard.Models;

public interface ILastUsedInstallationsService
{
    void AddOrUpdate(LastRunInstallation installation);

    void AddOrUpdate(DrasaTraSettings settings);

    void UpdateLastRunDate(Uri installationUri, DateTime? updatedDate = null);

    Dictionary<string, LastRunInstallation> GetLastRunInstallations();
}

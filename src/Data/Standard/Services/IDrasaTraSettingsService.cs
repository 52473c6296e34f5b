/*
 * Fetches an installation's launcher settings; MainWindow treats a null result as an invalid
 * settings file.
 */
namespace Data.Standard.Services;

using System;
using System.Threading;
using System.Threading.Tasks;

using Data.Standard.Models;

public interface IDrasaTraSettingsService
{
    Task<DrasaTraSettings> GetDrasaTraSettingsAsync(Uri seldavexWebUri, CancellationToken cancellationToken = default);
}

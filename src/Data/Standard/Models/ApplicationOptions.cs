/*
 * Holds process-wide settings: the running version, the working and cache directory paths, the
 * application name, and the lowest event-log entry type to record, which defaults to Error.
 */
using System.Diagnostics;

namespace Data.Standard.Models
{
    public class ApplicationOptions
    {
        public VersionSeldavex ApplicationVersion { get; set; }

        public string CurrentWorkingDirectoryPath { get; set; } = string.Empty;

        public string CacheDirectoryName { get; set; } = string.Empty;

        public string CacheDirectoryPath { get; set; } = string.Empty;

        public string ApplicationName { get; set; } = string.Empty;

        public EventLogEntryType LogLevel { get; set; } = EventLogEntryType.Error;
    }
}

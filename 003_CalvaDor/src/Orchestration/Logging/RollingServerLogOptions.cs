/*
 * Settings for log rotation: the archive interval and the number of archive slots LogArchiver
 * keeps.
 */
using System;

namespace CalvaDor.Orchestration.Logging
{
    public class RollingServerLogOptions
    {
        public TimeSpan ArchiveInterval { get; set; }
        public int ArchivesToKeep { get; set; }
    }
}

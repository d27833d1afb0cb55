/*
 * Decides which log entries a tree node keeps, and carries the buffer cap and line ranges the node
 * uses when hiding lines.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts.Diagnostics;

namespace Octopus.Core.Model.Logging
{
    public class ActivityLogOptions
    {
        static readonly HashSet<ActivityLogEntryCategory> DefaultDisplayedCategories = new()
        {
            ActivityLogEntryCategory.Info,
            ActivityLogEntryCategory.Wait,
            ActivityLogEntryCategory.Retry,
            ActivityLogEntryCategory.Highlight,
            ActivityLogEntryCategory.Gap,
            ActivityLogEntryCategory.Alert,
            ActivityLogEntryCategory.Warning,
            ActivityLogEntryCategory.Error,
            ActivityLogEntryCategory.Fatal
        };

        /// <summary>
        /// The verbose set is the default set plus Verbose and Trace.
        /// </summary>
        static readonly HashSet<ActivityLogEntryCategory> VerboseDisplayedCategories = [
            ..DefaultDisplayedCategories,
            ActivityLogEntryCategory.Verbose,
            ActivityLogEntryCategory.Trace
        ];

        /// <summary>
        /// Caps the lookback buffer of held-back lines; when null the lifted comparison is false,
        /// so the buffer is never trimmed.
        /// </summary>
        public int? MaxEntriesPerNode { get; init; }
        public bool? IncludeVerbose { get; init; }
        public bool IncludeDetails { get; init; }

        public bool ShouldDisplay(ActivityLogEntry entry)
        {
            // Null IncludeVerbose counts as false; categories in neither set, such as Finished,
            // Planned or Abandoned, are dropped after a node's first message.
            return (IncludeVerbose ?? false ? VerboseDisplayedCategories : DefaultDisplayedCategories).Contains(entry.Category);
        }

        /// <summary>
        /// Each node copies only the ranges whose Id matches its own.
        /// </summary>
        public IReadOnlyList<ActivityLogOptionsRange> Ranges { get; init; } = [];
    }
}

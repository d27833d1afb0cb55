/*
 * Holds the outcome of writing one export batch: the AutoIds of the events written, which are
 * deleted afterwards, and whether more events remain beyond the batch. The constructor is private,
 * so instances come only from the three factory methods.
 */
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.EventRetention
{
    public class EventExportResult
    {
        EventExportResult(bool hasMoreEventsToExport, IReadOnlyList<long> exportedEventAutoIds)
        {
            HasMoreEventsToExport = hasMoreEventsToExport;
            ExportedEventAutoIds = exportedEventAutoIds;
        }

        public bool HasMoreEventsToExport { get; }
        public IReadOnlyList<long> ExportedEventAutoIds { get; }

        public static EventExportResult NothingWasExported()
        {
            return new EventExportResult(false, Array.Empty<long>());
        }

        public static EventExportResult FinishedWithMoreEventToExport(IReadOnlyList<long> exportedEventIds)
        {
            return new EventExportResult(true, exportedEventIds);
        }

        public static EventExportResult FinishedWithNoMoreEventToExport(IReadOnlyList<long> exportedEventIds)
        {
            return new EventExportResult(false, exportedEventIds);
        }

        /// <summary>
        /// ExportBatch checks this to skip deletion entirely and report that no work remains.
        /// </summary>
        public bool IsEmpty()
        {
            return !ExportedEventAutoIds.Any();
        }
    }
}

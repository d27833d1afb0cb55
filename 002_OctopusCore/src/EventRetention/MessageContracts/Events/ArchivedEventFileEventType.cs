/*
 * Audit event types for downloading or deleting an archived event file.
 */
namespace Octopus.Core.EventRetention.MessageContracts.Events
{
    public enum ArchivedEventFileEventType
    {
        ArchivedEventFileDownloaded,
        ArchivedEventFileDeleted
    }
}
